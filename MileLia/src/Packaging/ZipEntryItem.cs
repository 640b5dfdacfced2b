/*
 * Holds the state of one packaged item: a file name, a property dictionary, start and end times,
 * several flags, a byte buffer, text fields and a queue of SharpZipLib zip entries. Almost every
 * member is a plain getter or setter over one field. The constructor fills in defaults, and the
 * Name and Identifier properties read their values from the property dictionary. ToString shows
 * the item by its Name.
 */
namespace Packaging
{
  using Microsoft.Win32;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Runtime;
  using System.Runtime.CompilerServices;
  using System.Runtime.Versioning;
  using System.Security.Cryptography;

  internal class ZipEntryItem
  {
    private bool isChecked;

    private Dictionary<object, object> properties;

    /// <summary>
    /// The constructor sets this and endTime to -1.0, and they keep that value until SetStartTime
    /// or SetEndTime is called.
    /// </summary>
    private double startTime;

    private double endTime;

    /// <summary>
    /// The constructor creates this queue empty. SetPendingEntries can replace it with another
    /// queue or with null.
    /// </summary>
    private Queue<ICSharpCode.SharpZipLib.Zip.ZipEntry> pendingEntries;

    private bool isHidden;

    private string fileName;

    private string description;

    private bool isBusy;

    private string comment;

    private byte[] content;

    private string remarks;

    public string Identifier
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        // There is no check here. A null dictionary throws a NullReferenceException, a missing key
        // throws a KeyNotFoundException, and a null stored value makes ToString throw.
        return this.GetProperties()[ResourceStrings.StringLookup.GetString(13480)].ToString();
      }
    }

    public string Name
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        // This looked-up default is returned when the dictionary is null or holds neither of the
        // two keys below.
        string e = ResourceStrings.StringLookup.GetString(15666);
        if (this.GetProperties() != null)
        {
          // The first key wins. The second key is checked only when the first is absent.
          if (this.GetProperties().ContainsKey(ResourceStrings.StringLookup.GetString(13612)))
          {
            // Because of the as string cast, a value under the key that is not a string gives
            // null, not the default. For example, an int stored under the key makes Name null.
            e = (this.GetProperties()[ResourceStrings.StringLookup.GetString(13612)] as string);
          }
          else if (this.GetProperties().ContainsKey(ResourceStrings.StringLookup.GetString(13694)))
          {
            e = (this.GetProperties()[ResourceStrings.StringLookup.GetString(13694)] as string);
          }
        }
        return e;
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetFileName()
    {
      return this.fileName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFileName(string e)
    {
      this.fileName = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetIsChecked()
    {
      return this.isChecked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIsChecked(bool e)
    {
      this.isChecked = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Dictionary<object, object> GetProperties()
    {
      return this.properties;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProperties(Dictionary<object, object> value)
    {
      this.properties = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetStartTime()
    {
      return this.startTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStartTime(double e)
    {
      this.startTime = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetDescription()
    {
      return this.description;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetDescription(string e)
    {
      this.description = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetEndTime()
    {
      return this.endTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEndTime(double e)
    {
      this.endTime = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal Queue<ICSharpCode.SharpZipLib.Zip.ZipEntry> GetPendingEntries()
    {
      return this.pendingEntries;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetPendingEntries(Queue<ICSharpCode.SharpZipLib.Zip.ZipEntry> value)
    {
      this.pendingEntries = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool GetIsBusy()
    {
      return this.isBusy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetIsBusy(bool e)
    {
      this.isBusy = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetIsHidden()
    {
      return this.isHidden;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIsHidden(bool e)
    {
      this.isHidden = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetComment()
    {
      return this.comment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetComment(string e)
    {
      this.comment = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetContent()
    {
      return this.content;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetContent(byte[] e)
    {
      this.content = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetRemarks()
    {
      return this.remarks;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetRemarks(string e)
    {
      this.remarks = e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZipEntryItem(string e)
    {
      this.SetFileName(e);
      this.isChecked = false;
      this.SetComment(string.Empty);
      this.startTime = -1.0;
      this.endTime = -1.0;
      this.pendingEntries = new Queue<ICSharpCode.SharpZipLib.Zip.ZipEntry>();
      this.SetIsBusy(false);
      this.SetIsHidden(false);
      this.SetRemarks(string.Empty);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString()
    {
      // Uses the same key and fallback rules as Name, so this can return null when the stored
      // value is not a string.
      return this.Name;
    }
  }
}

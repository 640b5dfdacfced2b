/*
 * Holds what is known about a package: two dictionaries of plist and metadata entries, artwork,
 * several flags, a path, a signing type and a Dsid string. Most members simply store a value, and
 * several setters are internal, so only this assembly can fill them. Version, Identifier and Name
 * are worked out on each read from PlistInfo, using keys fetched by id from the resource string
 * table. ReadPlistStringArray turns one plist entry into a list of strings. PlistInfo has to be
 * set before any of these are read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace MileLia
{
	public class IPAInfo
	{
		[CompilerGenerated]
		private Dictionary<object, object> plistInfo;

		[CompilerGenerated]
		private Dictionary<object, object> _iTunesMetaDataInfo;

		[CompilerGenerated]
		private Image _iTunesArtwork;

		[CompilerGenerated]
		private bool isPxlPackage;

		[CompilerGenerated]
		private bool containArchive;

		[CompilerGenerated]
		private string path;

		[CompilerGenerated]
		private string extraValue;

		[CompilerGenerated]
		private bool hasMobileProvision;

		[CompilerGenerated]
		private iOSSoftwareSigningType signingType;

		[CompilerGenerated]
		private string dsid;

		public Dictionary<object, object> PlistInfo
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.plistInfo;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.plistInfo = value;
			}
		}

		public Dictionary<object, object> iTunesMetaDataInfo
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this._iTunesMetaDataInfo;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this._iTunesMetaDataInfo = value;
			}
		}

		public Image iTunesArtwork
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this._iTunesArtwork;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this._iTunesArtwork = value;
			}
		}

		public bool IsPxlPackage
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.isPxlPackage;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal set
			{
				this.isPxlPackage = value;
			}
		}

		public bool ContainArchive
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.containArchive;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal set
			{
				this.containArchive = value;
			}
		}

		public string Path
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.path;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal set
			{
				this.path = value;
			}
		}

		/// <summary>
		/// extraValue has no property; this getter and SetExtraValue are both internal, so code
		/// outside the assembly can neither read nor write it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal string GetExtraValue()
		{
			return this.extraValue;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void SetExtraValue(string value)
		{
			this.extraValue = value;
		}

		public string Version
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// With no plist loaded this throws, instead of returning the fallback string at
				// the end.
				if (this.PlistInfo == null)
				{
					throw new Exception(ResourceStrings.StringLookup.GetString(15592));
				}
				// Two keys are tried in order and the first one present wins. Its value goes
				// through ToString, so a value that is not a string still gives text. If neither
				// key is present, a fixed resource string is returned.
				if (this.PlistInfo.ContainsKey(ResourceStrings.StringLookup.GetString(13756)))
				{
					return this.PlistInfo[ResourceStrings.StringLookup.GetString(13756)].ToString();
				}
				if (this.PlistInfo.ContainsKey(ResourceStrings.StringLookup.GetString(13722)))
				{
					return this.PlistInfo[ResourceStrings.StringLookup.GetString(13722)].ToString();
				}
				return ResourceStrings.StringLookup.GetString(15648);
			}
		}

		public string Identifier
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// This getter does no checks, unlike Version and Name. A null PlistInfo or a null
				// value throws NullReferenceException, and a missing key throws
				// KeyNotFoundException.
				return this.PlistInfo[ResourceStrings.StringLookup.GetString(13480)].ToString();
			}
		}

		public string Name
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// This default is returned when PlistInfo is null or has neither key.
				string result = ResourceStrings.StringLookup.GetString(15666);
				if (this.PlistInfo != null)
				{
					if (this.PlistInfo.ContainsKey(ResourceStrings.StringLookup.GetString(13612)))
					{
						// The first key takes priority over the second. "as string" gives null for
						// a value that is not a string, so Name can be null even when the key
						// exists.
						result = (this.PlistInfo[ResourceStrings.StringLookup.GetString(13612)] as string);
					}
					else if (this.PlistInfo.ContainsKey(ResourceStrings.StringLookup.GetString(13694)))
					{
						result = (this.PlistInfo[ResourceStrings.StringLookup.GetString(13694)] as string);
					}
				}
				return result;
			}
		}

		public bool HasMobileProvision
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.hasMobileProvision;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.hasMobileProvision = value;
			}
		}

		public iOSSoftwareSigningType SigningType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.signingType;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal set
			{
				this.signingType = value;
			}
		}

		public string Dsid
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.dsid;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal set
			{
				this.dsid = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal List<string> ReadPlistStringArray()
		{
			// This is the same guard, with the same message id, as in Version.
			if (this.PlistInfo == null)
			{
				throw new Exception(ResourceStrings.StringLookup.GetString(15592));
			}
			List<string> list = new List<string>();
			if (this.PlistInfo.ContainsKey(ResourceStrings.StringLookup.GetString(13904)))
			{
				// Only an object[] value is read. Any other type gives null here and leaves the
				// list empty, the same as a missing key.
				object[] array = this.PlistInfo[ResourceStrings.StringLookup.GetString(13904)] as object[];
				if (array != null)
				{
					for (int i = 0; i < array.Length; i++)
					{
						object obj = array[i];
						// Each element is converted with ToString, so a null element throws
						// NullReferenceException.
						list.Add(obj.ToString());
					}
				}
			}
			// The list can be empty but is never null.
			return list;
		}
	}
}

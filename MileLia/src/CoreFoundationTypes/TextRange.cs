/*
 * A location-and-length pair laid out to match CoreFoundation's range struct, passed by value to
 * CFStringFind and CFDataGetBytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CoreFoundationTypes;

/// <summary>
/// Two sequential 32-bit ints, location then length, make up the fixed 8-byte size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct TextRange
{
    private int location;

    private int length;

    public int Location
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return location;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLength()
    {
        return length;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TextRange(int location, int length)
    {
        this.location = location;
        this.length = length;
    }
}

/*
 * Each field's type, width and order must match the Win32 struct, since values are read through
 * native pointers; LOGPEN nests POINT and LOGFONTW nests an inline face-name buffer.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Win32 GDI structs in their native layout, as the drawing calls pass them by pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct tagRGBQUAD
{
    public byte rgbBlue;
    public byte rgbGreen;
    public byte rgbRed;
    public byte rgbReserved;
}

[StructLayout(LayoutKind.Sequential)]
struct tagPOINT
{
    public int x;
    public int y;
}

[StructLayout(LayoutKind.Sequential)]
struct tagLOGPEN
{
    public uint lopnStyle;
    /// <summary>
    /// GDI takes the pen width from x alone.
    /// </summary>
    public tagPOINT lopnWidth;
    public uint lopnColor;
}

[StructLayout(LayoutKind.Sequential)]
struct tagLOGBRUSH
{
    public uint lbStyle;
    public uint lbColor;
    /// <summary>
    /// Pointer-sized, as Win32 ULONG_PTR, so the struct is 12 bytes in 32-bit processes and 16 in
    /// 64-bit ones.
    /// </summary>
    public nuint lbHatch;
}

/// <summary>LF_FACESIZE (32) UTF-16 characters held inline.</summary>
[StructLayout(LayoutKind.Sequential)]
unsafe struct tagFACENAME
{
    /// <summary>
    /// Held inline, so tagLOGFONTW is 92 bytes, as in Win32.
    /// </summary>
    public fixed char chars[32];
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
struct tagLOGFONTW
{
    public int lfHeight;
    public int lfWidth;
    public int lfEscapement;
    public int lfOrientation;
    public int lfWeight;
    public byte lfItalic;
    public byte lfUnderline;
    public byte lfStrikeOut;
    public byte lfCharSet;
    public byte lfOutPrecision;
    public byte lfClipPrecision;
    public byte lfQuality;
    public byte lfPitchAndFamily;
    public tagFACENAME lfFaceName;
}

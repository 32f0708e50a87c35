// Stand-in for the DirectWrite part of the Vortice.Direct2D1 package (3.8.3, namespace Vortice.DirectWrite),
// which the package registry here does not serve: the DirectWrite interfaces, members and enums that 003
// uses, with the real signatures and values. Compile-only: every body throws PlatformNotSupportedException;
// 003 runs only on Windows, where the real package is used.
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

public enum FontWeight
{
    Thin = 100, ExtraLight = 200, UltraLight = 200, Light = 300, SemiLight = 350, Normal = 400, Regular = 400,
    Medium = 500, DemiBold = 600, SemiBold = 600, Bold = 700, ExtraBold = 800, UltraBold = 800, Black = 900,
    Heavy = 900, ExtraBlack = 950, UltraBlack = 950,
}
public enum FontStyle { Normal = 0, Oblique = 1, Italic = 2 }
public enum FontStretch
{
    Undefined = 0, UltraCondensed = 1, ExtraCondensed = 2, Condensed = 3, SemiCondensed = 4, Normal = 5, Medium = 5,
    SemiExpanded = 6, Expanded = 7, ExtraExpanded = 8, UltraExpanded = 9,
}
public enum WordWrapping { Wrap = 0, NoWrap = 1, EmergencyBreak = 2, WholeWord = 3, Character = 4 }

public struct TextMetrics
{
    public float Left;
    public float Top;
    public float Width;
    public float WidthIncludingTrailingWhitespace;
    public float Height;
    public float LayoutWidth;
    public float LayoutHeight;
    public uint MaxBidiReorderingDepth;
    public uint LineCount;
}

internal static class StandIn
{
    internal static PlatformNotSupportedException Fail() =>
        new("Vortice.DirectWrite stand-in: DirectWrite needs the real package on Windows.");
}

public enum FactoryType { Shared = 0, Isolated = 1 }

public static class DWrite
{
    /// <summary>
    /// Vortice's DWriteCreateFactory creates a DirectWrite factory of the requested type. This stub
    /// ignores factoryType and throws, so no factory, font collection or text layout can be
    /// obtained from it.
    /// </summary>
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : ComObject => throw StandIn.Fail();
}

public class IDWriteFactory5 : ComObject
{
    public IDWriteFactory5(nint nativePtr) : base(nativePtr) { }
    public IDWriteFontSetBuilder1 CreateFontSetBuilder() => throw StandIn.Fail();
    public IDWriteFontFile CreateFontFileReference(string filePath) => throw StandIn.Fail();
    public IDWriteFontCollection1 CreateFontCollectionFromFontSet(IDWriteFontSet fontSet) => throw StandIn.Fail();
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName) => throw StandIn.Fail();
    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight) => throw StandIn.Fail();
}

public class IDWriteFontFile : ComObject
{
    public IDWriteFontFile(nint nativePtr) : base(nativePtr) { }
}

public class IDWriteFontSet : ComObject
{
    public IDWriteFontSet(nint nativePtr) : base(nativePtr) { }
}

public class IDWriteFontSetBuilder1 : ComObject
{
    public IDWriteFontSetBuilder1(nint nativePtr) : base(nativePtr) { }
    public void AddFontFile(IDWriteFontFile fontFile) => throw StandIn.Fail();
    public IDWriteFontSet CreateFontSet() => throw StandIn.Fail();
}

public class IDWriteFontCollection : ComObject
{
    public IDWriteFontCollection(nint nativePtr) : base(nativePtr) { }
    public bool FindFamilyName(string familyName, out uint index) => throw StandIn.Fail();
}

public class IDWriteFontCollection1 : IDWriteFontCollection
{
    public IDWriteFontCollection1(nint nativePtr) : base(nativePtr) { }
}

public class IDWriteTextFormat : ComObject
{
    public IDWriteTextFormat(nint nativePtr) : base(nativePtr) { }
    public WordWrapping WordWrapping { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
}

public class IDWriteTextLayout : IDWriteTextFormat
{
    public IDWriteTextLayout(nint nativePtr) : base(nativePtr) { }
    /// <summary>
    /// In Vortice, Metrics returns the laid-out text's measured size and line count from
    /// DirectWrite. This stub throws and measures nothing.
    /// </summary>
    public TextMetrics Metrics => throw StandIn.Fail();
}

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Interop;

/// <summary>Шрифты, установленные в системе (GDI): по ним проверяются имена шрифтов, которые передаются
/// КОМПАС. Список читается один раз при первом обращении.</summary>
[SupportedOSPlatform("windows")]
public static class InstalledFonts
{
    /// <summary>
    /// LF_FACESIZE counts the terminating null, so a face name holds at most 31 characters.
    /// </summary>
    private const int LfFaceSize = 32;
    private const byte DefaultCharset = 1;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int EnumFontFamiliesExW(nint hdc, ref LogFontW logFont, EnumFontProc proc, nint lParam, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hdc);

    /// <summary>
    /// The thread-safe Lazy runs Load once. Load never throws, so a failed enumeration caches an
    /// empty set for the process lifetime and Warn stays silent until restart.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Families = new(Load, true);

    // сравнение без учёта регистра
    public static bool IsKnown(string family)
        => !string.IsNullOrWhiteSpace(family) && Families.Value.Contains(family.Trim());

    /// <summary>Готовый текст предупреждения о шрифте вне списка GDI; null — шрифт найден, имя пустое или
    /// проверить не из чего (список пуст).</summary>
    public static string? Warn(string fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName)) return null;
        var families = Families.Value;
        // With no list, it is better to stay silent than to warn about every font.
        if (families.Count == 0) return null;

        var name = fontName.Trim();
        return families.Contains(name)
            ? null
            : "⚠ шрифт «" + name + "» не найден среди установленных в Windows — КОМПАС молча подставит другой, "
              + "и надпись уедет по ширине; проверьте имя семейства (начертание Bold/Italic в имя не входит) "
              + "или установите шрифт";
    }

    private static HashSet<string> Load()
    {
        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var dc = GetDC(nint.Zero);
            if (dc == nint.Zero) return families;

            // контекст экрана и DEFAULT_CHARSET — перечисляются все семейства
            try
            {
                var font = new LogFontW { lfCharSet = DefaultCharset, lfFaceName = "" };
                EnumFontProc callback = (logFontPtr, _, _, _) =>
                {
                    // The enumerated ENUMLOGFONTEX starts with a LOGFONTW, so reading only that
                    // head is enough to get the face name.
                    var entry = Marshal.PtrToStructure<LogFontW>(logFontPtr).lfFaceName?.Trim();
                    // DEFAULT_CHARSET reports a family once per charset. The case-insensitive set
                    // collapses those repeats.
                    if (!string.IsNullOrEmpty(entry) && entry[0] != '@') families.Add(entry); // «@» — вертикальные варианты
                    return 1;
                };
                if (EnumFontFamiliesExW(dc, ref font, callback, nint.Zero, 0) == 0) families.Clear(); // ноль — сбой
                GC.KeepAlive(callback); // делегат жив до конца перечисления — иначе его коллектит на середине
            }
            finally
            {
                // The handle goes back with the same null window handle it was obtained with.
                ReleaseDC(nint.Zero, dc);
            }
        }
        catch
        {
            families.Clear(); // сбой Windows API — пустой список значит «проверить не из чего»
        }
        return families;
    }

    /// <summary>
    /// This signature must match the GDI callback. Returning nonzero continues the enumeration.
    /// </summary>
    private delegate int EnumFontProc(nint logFont, nint textMetric, uint fontType, nint lParam);

    /// <summary>
    /// The layout must match LOGFONTW field for field: 5 ints + 8 bytes + 32 UTF-16 chars = 20 + 8
    /// + 64 = 92 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LogFontW
    {
        public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
        public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet;
        public byte lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = LfFaceSize)]
        public string lfFaceName;
    }
}

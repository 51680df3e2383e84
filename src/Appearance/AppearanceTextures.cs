using System.Globalization;

namespace Kompas.Mcp.Core.Appearance;

/// <summary>
/// Текстуры и рельефы КОМПАСа (<c>&lt;exe&gt;\Sys\Appearance\</c>): графическая картинка — на грани модели, рельефная — тиснение под ней; вырезы берутся из <c>Cutouts\</c>.
/// </summary>
public static class AppearanceTextures
{
    /// <summary>Снять текстуру/рельеф/вырез и вернуться к цвету материала — слово <c>texture</c> по значению.</summary>
    public const string None = "none";

    /// <summary>Корень библиотек внутри папки установки КОМПАСа: <c>Textures\</c> (картинки), <c>Reliefs\</c> (рельефы), <c>Cutouts\</c> (вырезы).</summary>
    public static string LibraryRoot(string installDirectory) => Path.Combine(installDirectory, "Sys", "Appearance");

    /// <summary>Вырезы библиотеки: отображаемое имя (как его пишут на входе) и путь к маске. Отсутствующая библиотека — пустой список.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> CutoutLibrary(string? libraryRoot)
    {
        // A null root yields no folder, so the caller gets an empty list instead of an exception;
        // display keys drop the "_cutout" suffix, e.g. "mesh_cutout.png" lists as "mesh".
        var folder = libraryRoot is null ? null : Path.Combine(libraryRoot, "Cutouts");
        return folder is not null && Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.png")
                .Select(f => new KeyValuePair<string, string>(
                    Path.GetFileNameWithoutExtension(f).Replace("_cutout", "", StringComparison.OrdinalIgnoreCase), f))
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];
    }

    /// <summary>
    /// Текст из MCP — имя из библиотеки, полный путь или <see cref="None"/> — в готовый путь к маске. Свой файл проверяется на расширение и наличие, имя сверяется с библиотекой.
    /// </summary>
    public static CutoutRequest ResolveCutout(string text, double? size, string? libraryRoot)
    {
        // Size is checked before the "none" branch, so "none" with an out-of-range size still
        // fails, while "none" with a valid size is accepted and the size discarded.
        ArgumentNullException.ThrowIfNull(text);
        var value = text.Trim();
        if (value.Length == 0)
            throw new ArgumentException("cutout пуст: имя выреза из библиотеки, путь к маске или none.", "cutout");
        CheckSize(size);
        if (string.Equals(value, None, StringComparison.OrdinalIgnoreCase))
            return new CutoutRequest(null, null, false);
        if (OwnFile(value, "cutout") is { } file)
            return new CutoutRequest(file, size, false);
        var library = CutoutLibrary(libraryRoot);
        if (library.Count == 0)
            throw new ArgumentException("Библиотека вырезов КОМПАС не найдена (Sys\\Appearance\\Cutouts) — укажите полный путь к маске.", "cutout");
        // Only a ".png" suffix is stripped from the input; "mesh.jpg" stays as the whole key and
        // will not match a library entry.
        var key = Normalize(Path.GetExtension(value).Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(value) : value).Replace("_cutout", "");
        // Both sides go through Normalize, so "Wire Mesh", "wire-mesh" and "WIRE_MESH" all match a
        // file listed as "wire_mesh".
        var hit = library.FirstOrDefault(kv => Normalize(kv.Key) == key);
        // The default KeyValuePair has a null Key, which marks a miss.
        return hit.Key is null
            ? throw new ArgumentException($"Выреза «{value}» в библиотеке нет. Есть: {string.Join(", ", library.Select(kv => kv.Key))} — или полный путь к маске.", "cutout")
            : new CutoutRequest(hit.Value, size, true);
    }

    /// <summary>Сдвиг и угол из MCP — в <see cref="TextureLayout"/>; оба проверяются здесь.</summary>
    public static TextureLayout? ParseLayout(IReadOnlyList<double>? offset, double? angle)
    {
        if (offset is null && angle is null)
            return null;
        // Offset must be exactly two finite numbers within ±10000 mm; one or three values are
        // rejected, not padded or truncated.
        if (offset is not null && (offset.Count != 2 || offset.Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000)))
            throw new ArgumentException("textureOffset — два числа [dx, dy], мм модели (|значение| ≤ 10000): сдвиг рисунка вдоль грани.", "textureOffset");
        // Negative angles are rejected rather than wrapped, because KOMPAS keeps only the
        // magnitude; for a pattern symmetric under 180° rotation, −30 is entered as 150.
        if (angle is { } a && (!double.IsFinite(a) || a is < 0 or > 180))
            throw new ArgumentException(
                string.Create(CultureInfo.InvariantCulture, $"textureAngle={a} вне [0; 180]°: КОМПАС хранит поворот без знака (−30 он прочёл бы как 30). ") +
                "Узору, симметричному при повороте на 180° (дерево, сетка, накатка), поворот на −a даёт 180−a.", "textureAngle");
        return new TextureLayout(offset?[0], offset?[1], angle);
    }

    private static void CheckSize(double? size)
    {
        // NaN is named explicitly because it fails every comparison and would otherwise pass;
        // infinity is caught by the upper bound.
        if (size is { } s && (double.IsNaN(s) || s <= 0 || s > 10000))
            throw new ArgumentException(string.Create(CultureInfo.InvariantCulture, $"textureSize={s} вне (0; 10000] мм — это размер одной плитки картинки на модели."), "textureSize");
    }

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp"];

    /// <summary>Путь к своей картинке из MCP — готовый файл рисунка; null — текст не путь (слово вида <c>oak</c>). Неверное расширение или отсутствующий файл — ошибка здесь, до открытия модели.</summary>
    private static string? OwnFile(string raw, string parameter)
    {
        // A bare word such as "oak" is a library name and returns null; anything partly path-like,
        // e.g. "pics\oak.png" or "\oak.png", is rejected so it is never searched in the library.
        if (!Path.IsPathFullyQualified(raw))
        {
            if (Path.IsPathRooted(raw) || raw.IndexOfAny(['\\', '/']) >= 0)
                throw new ArgumentException($"{parameter} «{raw}»: нужен полный путь (например D:\\pics\\oak.png) или имя из библиотеки.", parameter);
            return null;
        }
        // The extension is checked before existence, so a missing ".tif" reports the wrong type,
        // not the missing file.
        if (!ImageExtensions.Contains(Path.GetExtension(raw), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"{parameter} «{raw}»: нужна картинка ({string.Join(", ", ImageExtensions)}).", parameter);
        return File.Exists(raw) ? Path.GetFullPath(raw)
            : throw new ArgumentException($"{parameter}: файла «{raw}» нет.", parameter);
    }

    /// <summary>Имена графических текстур библиотеки без расширения; отсутствующая библиотека — пустой список.</summary>
    public static IReadOnlyList<string> LibraryNames(string? libraryRoot)
    {
        var folder = libraryRoot is null ? null : Path.Combine(libraryRoot, "Textures");
        return folder is not null && Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.png").Select(Path.GetFileNameWithoutExtension).OfType<string>().Order(StringComparer.OrdinalIgnoreCase).ToList()
            : [];
    }

    /// <summary>
    /// Текст из MCP — в готовые пути к PNG. Своя картинка и библиотека; имя без файла в библиотеке — ошибка. Рельеф — парный из библиотеки, у своей картинки его нет.
    /// </summary>
    public static TextureRequest Resolve(string text, double? size, string? libraryRoot)
    {
        ArgumentNullException.ThrowIfNull(text);
        var value = text.Trim();
        if (value.Length == 0)
            throw new ArgumentException("texture пуст: имя из библиотеки, путь к картинке или none.", "texture");
        CheckSize(size);
        // For textures, unlike cutouts, "none" together with a size is an error.
        if (string.Equals(value, None, StringComparison.OrdinalIgnoreCase))
            return size is null ? new TextureRequest(null, null, null, false)
                : throw new ArgumentException("texture=none снимает текстуру — textureSize вместе с ним не задаётся.", "textureSize");
        if (OwnFile(value, "texture") is { } file)
            return new TextureRequest(file, null, size, false);
        var library = LibraryNames(libraryRoot);
        if (library.Count == 0)
            throw new ArgumentException("Библиотека текстур КОМПАС не найдена (Sys\\Appearance в каталоге установки) — укажите полный путь к картинке.", "texture");
        var key = Normalize(Path.GetExtension(value).Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(value) : value);
        // The canonical library name is returned, not the user's spelling, so the built paths use
        // the file's own casing.
        var name = library.FirstOrDefault(n => Normalize(n) == key)
            ?? throw new ArgumentException($"Текстуры «{value}» в библиотеке нет. Есть: {string.Join(", ", library)} — или полный путь к картинке.", "texture");
        // Library is non-empty here, so libraryRoot is non-null. The relief is optional: a texture
        // without "Reliefs\<name>_relief.png" gets null Relief, not an error.
        var relief = Path.Combine(libraryRoot!, "Reliefs", name + "_relief.png");
        return new TextureRequest(Path.Combine(libraryRoot!, "Textures", name + ".png"), File.Exists(relief) ? relief : null, size, true);
    }

    /// <summary>Имя файла для отчёта: файл из библиотеки — отображаемое имя, иначе — путь как есть.</summary>
    public static string DisplayName(string file, string? libraryRoot = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Trailing separators are trimmed on both sides so "…\Textures\" and "…\Textures" compare
        // equal.
        var dir = Path.GetDirectoryName(file)?.TrimEnd('\\', '/') ?? "";
        // With a root, the directory must equal a library subfolder exactly; without one, any path
        // ending in Sys\Appearance\<sub> counts, whatever the install folder.
        if (!(libraryRoot is not null
            ? new[] { "Textures", "Reliefs", "Cutouts" }.Any(sub => string.Equals(dir, Path.Combine(libraryRoot, sub).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            : new[] { "Textures", "Reliefs", "Cutouts" }.Any(sub => dir.EndsWith(Path.Combine("Sys", "Appearance", sub), StringComparison.OrdinalIgnoreCase))))
            return file;
        return Path.GetFileNameWithoutExtension(file)
            .Replace("_cutout", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_relief", "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Текстура, рельеф и вырез для отчёта: имя, размер плитки, сдвиг и поворот.</summary>
    public static string Describe(TextureState t, string? libraryRoot = null)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Square tiles print one number, e.g. 50 → "50"; otherwise "50×25". Values round to two
        // decimals.
        string Tile(double w, double h) => Math.Abs(w - h) < 1e-9 ? w.ToString("0.##", CultureInfo.InvariantCulture)
            : string.Create(CultureInfo.InvariantCulture, $"{w:0.##}×{h:0.##}");
        string Layout(double dx, double dy, double angle, TextureState? picture)
        {
            bool Differs(double v, double r) => Math.Abs(v - r) > 1e-6;
            // With a reference picture, only a difference from it is printed; without one, only a
            // difference from zero.
            var s = (picture is null ? Differs(dx, 0) || Differs(dy, 0) : Differs(dx, picture.OffsetX) || Differs(dy, picture.OffsetY))
                ? string.Create(CultureInfo.InvariantCulture, $", сдвиг ({dx:0.##}; {dy:0.##}) мм") : "";
            return s + ((picture is null ? Differs(angle, 0) : Differs(angle, picture.Angle))
                ? string.Create(CultureInfo.InvariantCulture, $", поворот {angle:0.##}°") : "");
        }
        var lines = new List<string>();
        // An empty File means no texture picture is applied.
        if (t.File.Length > 0)
        {
            var relief = "";
            if (t.ReliefFile is not null)
            {
                var reliefSize = Tile(t.ReliefWidth, t.ReliefHeight);
                var sizesDiffer = reliefSize != Tile(t.Width, t.Height);
                var tilt = Layout(t.ReliefOffsetX, t.ReliefOffsetY, t.ReliefAngle, t); // рисунок один — отдельный наклон дописываем только сверх картинки
                relief = sizesDiffer || tilt.Length > 0 ? $" + рельеф {reliefSize} мм{tilt}" : " + рельеф";
            }
            lines.Add($"текстура {DisplayName(t.File, libraryRoot)} {Tile(t.Width, t.Height)} мм{Layout(t.OffsetX, t.OffsetY, t.Angle, null)}{relief}");
        }
        else if (t.ReliefFile is not null)
            lines.Add("только рельеф " + DisplayName(t.ReliefFile, libraryRoot));
        if (t.CutoutFile is not null)
            lines.Add($"вырез {DisplayName(t.CutoutFile, libraryRoot)} {Tile(t.CutoutWidth, t.CutoutHeight)} мм" + Layout(t.CutoutOffsetX, t.CutoutOffsetY, t.CutoutAngle, t.File.Length > 0 ? t : null));
        return string.Join(", ", lines);
    }

    /// <summary>Из MCP пришло <see cref="None"/> — текстура/вырез снимается.</summary>
    public static bool IsNone(string? text) => string.Equals(text?.Trim(), None, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Spaces and hyphens both become underscores and case is folded, e.g. "Dark-Oak Wood" →
    /// "dark_oak_wood".
    /// </summary>
    private static string Normalize(string s) => s.Replace(' ', '_').Replace('-', '_').ToLowerInvariant();
}

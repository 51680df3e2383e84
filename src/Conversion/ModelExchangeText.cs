using System.IO;
using Kompas.Mcp.Core.Appearance;

namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Тексты ответов обмена моделями на экспорт/импорт/проверку: что ни в один формат не легло, почему у импорта
/// ноль тел, о чём предупредить вызывающего.
/// </summary>
/// <remarks>
/// Здесь нет ни одного обращения к API КОМПАС — только сведения, собранные службами обмена, поэтому тексты
/// проверяются без сессии.
/// </remarks>
public static class ModelExchangeText
{
    private const string SwitchMissing =
        "⚠ Переключатель «создавать файлы компонентов» недоступен в этой редакции КОМПАС — конвертер " +
        "отработал по своему умолчанию";

    /// <summary>
    /// Сведения о записанном файле (сетка STL или цвета STEP) в скобках; пустая строка, если сказать нечего.
    /// </summary>
    public static string MeshFacts(string path, ModelExportFormat format)
    {
        // STL files are summarised as a mesh; every other format is summarised as STEP colours.
        string facts = ModelExportFormats.IsMesh(format)
            ? StlFile.Summarize(path)
            : StepColors.Summarize(path);
        // Empty facts give "", so callers can append the result unconditionally. Otherwise the
        // result starts with a space, as in " (facts)".
        return facts is { Length: > 0 } ? " (" + facts + ")" : "";
    }

    /// <summary>
    /// Оговорка об оформлении, которого обмен не унёс: текстуры и вырезы в STEP не входят, а в STL нет ничего,
    /// кроме сетки — ни цвета, ни прозрачности.
    /// </summary>
    /// <returns>
    /// <c>""</c>, если терять нечего и оговаривать нечего.
    /// </returns>
    public static string AppearanceLoss(ModelAppearance? model, ModelExportFormat format)
    {
        if (model is null)
            return "";

        // В модели без детали (сборка) оформление самой детали не добавляется.
        IEnumerable<AppearanceState> states =
            model.Bodies.Concat(model.Features).Concat(model.Faces).Concat(model.Components).Select(i => i.State);
        // The list is built once because it is enumerated several times below.
        var realized = states.ToList();
        // The part's own state is added only when Part is set; an assembly contributes only its
        // items.
        var carried = model.Part is null ? realized : realized.Prepend(model.Part).ToList();

        // The texture File is preferred, and ReliefFile is used only when File is empty. Names
        // drops the null and empty entries.
        List<string> textures = Names(carried.Select(s => s.Texture is { } t
            ? t.File.Length > 0 ? t.File : t.ReliefFile
            : null));
        List<string> cutouts = Names(carried.Select(s => s.Texture?.CutoutFile));

        var lost = new List<string>();
        if (textures.Count > 0)
            lost.Add("текстуры (" + string.Join(", ", textures) + ")");
        if (cutouts.Count > 0)
            lost.Add("вырезы (" + string.Join(", ", cutouts) + ")");

        string sentence;
        if (ModelExportFormats.IsMesh(format))
        {
            // Any colour other than AppearanceColor.KompasDefault, or any opacity below 0.999999,
            // counts as appearance lost in STL.
            if (carried.Any(s => s.Color != AppearanceColor.KompasDefault || s.Opacity < 0.999999))
                lost.Insert(0, "цвета и прозрачность");
            sentence = lost.Count == 0
                ? ""
                : "⚠ В STL не попало оформление: " + string.Join(", ", lost) +
                  " — сетка несёт только геометрию, вид остаётся в модели КОМПАС.";
        }
        else
        {
            // AP203 gets no clause about colours reaching other CAD systems.
            string elsewhere = format == ModelExportFormat.Ap203
                ? ""
                : "; другая САПР получит цвета и прозрачность";
            sentence = lost.Count == 0
                ? ""
                : $"⚠ В STEP не попали {string.Join(" и ", lost)} — их несёт только модель КОМПАС{elsewhere}.";
        }

        // Оформление внутри деталей компонентов сборки не читается — об этом оговорка.
        var caveats = new List<string>();
        if (model.IsAssembly)
            caveats.Add("оформление ВНУТРИ деталей компонентов (грани, операции) не проверялось — только цвет и текстура компонентов целиком");
        if (model.Unreadable > 0)
            caveats.Add($"оформление {model.Unreadable} объект(ов) не прочиталось");
        // Caveats are attached only to an existing loss sentence or to an assembly. A part with
        // only unreadable objects still returns "".
        if (caveats.Count > 0 && (sentence.Length > 0 || model.IsAssembly))
            sentence = (sentence.Length > 0 ? sentence + " " : "⚠ ") +
                       "Оговорка: " + string.Join("; ", caveats) + ".";
        return sentence;
    }

    /// <summary>
    /// The display name is used when it differs from the raw file; otherwise the file name without
    /// extension is used. Duplicates are removed case-insensitively.
    /// </summary>
    private static List<string> Names(IEnumerable<string?> files) =>
        files.Where(f => !string.IsNullOrEmpty(f))
             .Select(f => AppearanceTextures.DisplayName(f!) is var name && name != f
                 ? name
                 : Path.GetFileNameWithoutExtension(f)!)
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .ToList();

    /// <summary>
    /// Пояснение к импорту сетки: у сетки нет тел по построению, и ноль для неё — не провал разбора.
    /// Возвращает пустую строку там, где пояснять нечего.
    /// </summary>
    public static string MeshImportNote(ModelImportFormat format, string path)
    {
        if (!ModelImportFormats.IsMesh(format))
            return "";

        // Only STL is summarised; other mesh formats get the note without file facts, since a null
        // summary fails the length pattern.
        string stl = format == ModelImportFormat.Stl ? StlFile.Summarize(path) : null!;
        string facts = stl is { Length: > 0 } ? " В исходном файле: " + stl + "." : "";
        return "Пришла триангулированная СЕТКА, а не тело: у сетки нет ни тел, ни объёма, поэтому «тел 0» и " +
               "«объём 0.0» ниже — норма для " + ModelImportFormats.Describe(format) +
               ", а не провал импорта; габарит при этом настоящий." + facts;
    }

    /// <summary>
    /// Что сказать о переключателе «создавать файлы компонентов» после экспорта, если его не удалось
    /// применить. Возвращает пустую строку, если оговорка неуместна.
    /// </summary>
    public static string ComponentSwitchNote(bool switchApplied, bool requested, SideFileReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The order matters: once the switch is applied nothing is said, and a request alone
        // yields one message whatever the report holds.
        if (switchApplied)
            return "";
        if (requested)
            return SwitchMissing + " (файлов компонентов может не быть).";

        if (report.Failure is { Length: > 0 })
            return SwitchMissing + ", и рядом с исходным файлом могли появиться .m3d, которых " +
                   "вы не просили; проверить каталог не удалось.";
        if (report.KompasModels.Count <= 0)
            return SwitchMissing + ", но каталог исходника сверён до и после: файлов моделей " +
                   "КОМПАС (.m3d/.a3d) в нём не прибавилось.";
        return SwitchMissing + ", и рядом с исходником действительно легли файлы моделей КОМПАС, " +
               "которых вы не просили — перечень ниже.";
    }

    /// <summary>
    /// Что сказать, если сборка сдана без файлов компонентов, хотя их просили (<c>createComponentFiles</c>).
    /// Пустая строка, если вызывающий их не просил, каталог не прочитался, компонентов нет или файлы нашлись.
    /// </summary>
    public static string MissingComponentFiles(bool requested, SideFileReport report, int? components)
    {
        ArgumentNullException.ThrowIfNull(report);

        if (!requested)
            return "";
        // Неизвестное — не провал: каталог не прочитался до экспорта, сказать об удаче или неудаче нечем.
        // An unreadable directory returns "" even when files were requested, so no failure is
        // claimed.
        if (report.Failure is { Length: > 0 })
            return "";
        // Only a count of exactly zero suppresses the message; a null count (unknown) does not.
        if (components == 0)
            return "";
        if (report.KompasModels.Count > 0)
            return "";
        return "Файлов компонентов (.m3d/.a3d) рядом с исходником не появилось, хотя их просили " +
               "(createComponentFiles=true).";
    }
}

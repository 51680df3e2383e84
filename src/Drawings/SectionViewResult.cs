using System.Globalization;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Итог построения разреза/сечения: вид сечения, его положение на листе и базовый вид
/// с линией разреза.
/// </summary>
public sealed record SectionViewResult
{
    /// <summary>Построенный <b>новый</b> вид — вид сечения (НЕ базовый).</summary>
    public required DrawingViewInfo View { get; init; }

    /// <summary>Буквенное обозначение сечения (например, "А").</summary>
    public required string Label { get; init; }

    public required SectionKind Kind { get; init; }

    /// <summary>Базовый вид (родитель сечения, где проведена линия разреза).</summary>
    public required int BaseViewNumber { get; init; }

    /// <summary>Число штриховок на виде сечения.</summary>
    public required int HatchCount { get; init; }

    /// <summary>Всего разрезов/сечений на базовом виде после построения.</summary>
    public required int SectionsOnBaseView { get; init; }

    /// <summary>
    /// Formats with the invariant culture so the decimal separator is always '.', whatever the OS
    /// locale; at most three decimals, rounded, e.g. 12.5 → "12.5", 1.23456 → "1.235".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Пояснение результата, с предупреждением про несколько разрезов на базовом виде.</summary>
    public string Describe()
    {
        string kindLabel = SectionKinds.Describe(Kind);
        var lines = new List<string>
        {
            $"Построен {kindLabel} {Label}-{Label}: вид {View.Number} «{View.Name}» на листе " +
            $"({F(View.Origin.X)}, {F(View.Origin.Y)}) мм, масштаб {F(View.Scale)}; линия разреза — " +
            $"на базовом виде {BaseViewNumber}. Штриховок на виде: {HatchCount} (плоскость действительно " +
            "прошла по материалу).",
            View.Describe()
        };
        // The count includes the section just built, so 1 means it is the only one and no warning
        // is added.
        if (SectionsOnBaseView > 1)
        {
            lines.Add(
                $"ВНИМАНИЕ: на базовом виде {BaseViewNumber} теперь {SectionsOnBaseView} разрезов/сечений. " +
                "Замерено: после правки модели перестроение подхватывает только ПЕРВЫЙ из них, остальные молча " +
                "остаются со старой геометрией (Rebuild при этом отвечает TRUE). Стройте разрезы, когда модель " +
                "готова, либо пересоздавайте их после каждой правки (drawing_delete(target=view) сносит разрез " +
                "вместе с его линией разреза).");
        }
        // Lines are joined with '\n' and there is no trailing newline.
        return string.Join("\n", lines);
    }
}

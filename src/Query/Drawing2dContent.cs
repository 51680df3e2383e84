/*
 * Turns a collected summary of a 2D drawing or fragment into readable Russian text. Describe
 * writes a header from the document type, view scope, object total and the DescribeGabarit box. It
 * follows with the per-kind counts, then any fragment insertions and the listed objects, joined by
 * newlines. Address and DescribeDetail format each listed item, and F prints every number with the
 * invariant culture and at most three decimals.
 */
using System.Globalization;
using Kompas.Mcp.Core.Documents;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Сводка чертежа или фрагмента — ответ <c>describe_drawing</c>.
///
/// Это сводка, а не геометрия: виды, семейства объектов и их число, габарит, вставки фрагментов.
/// Объекты отдельных семейств перечисляются только по явной просьбе.
/// </summary>
public sealed record Drawing2dContent(
    KompasDocumentType DocumentType,
    int ViewCount,
    IReadOnlyList<int> ViewNumbers,
    int Total,
    IReadOnlyList<DrawingObjectSummary> Summary,
    IReadOnlyList<DrawingInsertionDetail> Insertions,
    IReadOnlyList<DrawingObjectDetail> Details,
    (double Left, double Top, double Right, double Bottom)? Gabarit,
    int DetailsTruncated)
{
    /// <summary>Габарит под произнесение: «ШИРИНА × ВЫСОТА мм».</summary>
    public string DescribeGabarit()
    {
        if (Gabarit is not { } box) return "габарит не снят";
        // Width is Right − Left and height is Bottom − Top, so the box (10, 5, 110, 55) reads as
        // "100 × 50 мм (X 10…110, Y 5…55)"; F makes 12.3456 print as 12.346 and 5.0 as 5.
        return $"{F(box.Right - box.Left)} × {F(box.Bottom - box.Top)} мм (X {F(box.Left)}…{F(box.Right)}, Y {F(box.Top)}…{F(box.Bottom)})";
    }

    /// <summary>Состав под произнесение.</summary>
    public string Describe()
    {
        // A view counts as explicitly chosen only when fewer view numbers were collected than the
        // document holds, for example view 2 out of 3. A one-view document reads as the whole
        // document even when that view was requested.
        var explicitView = ViewNumbers.Count > 0 && ViewNumbers.Count < ViewCount;

        if (Total == 0)
        {
            // With no objects, the text names the requested view, or says the whole document is
            // empty, using the singular form when it has exactly one view.
            return explicitView
                ? $"В виде {ViewNumbers[0]} нет графических объектов (всего видов в документе: {ViewCount})."
                : $"Документ ({DocumentType}) пуст: ни одного графического объекта в {(ViewCount == 1 ? "виде" : $"{ViewCount} видах")}.";
        }

        var scope = explicitView ? $"вид {ViewNumbers[0]} из {ViewCount}" : $"видов: {ViewCount}";
        var lines = new List<string>
        {
            $"Документ ({DocumentType}), {scope}. Объектов: {Total}. Габарит {DescribeGabarit()}.",
            "Состав: " + string.Join(", ", Summary.Select(s => $"{s.Kind} — {s.Count}")) + ".",
        };

        if (Insertions.Count > 0)
        {
            lines.Add("Вставки фрагментов:");
            lines.AddRange(Insertions.Select(i =>
                $"  {Address(i.ViewNumber, i.Index)} «{i.Name}» ← {i.FileName} ({i.InsertionType}), " +
                $"в ({F(i.X)}, {F(i.Y)}), угол {F(i.Angle)}°, масштаб {F(i.Scale)}" +
                (i.Mirror ? ", зеркально" : "") +
                (i.Valid ? "" : " — ССЫЛКА НЕДЕЙСТВИТЕЛЬНА (файл не найден или повреждён)")));
        }

        if (Details.Count > 0)
        {
            // Kinds are deduplicated by ordinal comparison. When more than one kind is listed,
            // each line is prefixed with its kind so lines of different kinds stay
            // distinguishable.
            var kinds = Details.Select(d => d.Kind).Distinct(StringComparer.Ordinal).ToList();
            lines.Add("Объекты типа " + string.Join(", ", kinds) + ":");

            lines.AddRange(Details.Select(d =>
            {
                var head = kinds.Count > 1 ? d.Kind + " " : "";
                return $"  {Address(d.ViewNumber, d.Index)} {head}{DescribeDetail(d)}";
            }));

            // DetailsTruncated is the number of matching objects beyond the limit, so the reader
            // learns how many were left out.
            if (DetailsTruncated > 0) lines.Add($"  … ещё {DetailsTruncated} — показаны не все, поднимите limit.");
        }

        return string.Join("\n", lines);
    }

    // Адрес объекта: при одном виде — просто «[индекс]»; при нескольких — «[вид N, индекс]»:
    // одинаковые индексы разных видов иначе неразличимы.
    private string Address(int viewNumber, int index) =>
        ViewCount <= 1 ? $"[{index}]" : $"[вид {viewNumber}, {index}]";

    // Подпись объекта данных: содержимое текста, якорь аннотации либо габарит геометрии.
    private static string DescribeDetail(DrawingObjectDetail d)
    {
        var parts = new List<string>();
        if (d.Text is { Length: > 0 } text) parts.Add($"«{text}»");
        if (d.Anchor is { } anchor) parts.Add($"в ({F(anchor.X)}, {F(anchor.Y)})");

        if (parts.Count > 0) return string.Join(" ", parts);
        // Geometry is shown only when the object has neither non-empty text nor an anchor; an
        // empty text counts as absent.
        return d.Gabarit is not { } box ? "габарит не снят" : $"X {F(box.X0)}…{F(box.X1)}, Y {F(box.Y0)}…{F(box.Y1)}";
    }

    // Число под произнесение.
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

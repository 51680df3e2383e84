/*
 * Builds the explanation shown when the program reports that a fillet or chamfer Create() returned
 * FALSE, from the operation kind, the requested size and the edge lengths. Finite lengths are
 * compared with the size. If any edge is shorter, the short ones are listed shortest first, with
 * advice to pick a size below the shortest. Otherwise the shortest measured length is reported,
 * and the advice depends on whether there is one edge or a group, and on the operation. Helper
 * methods pick the wording and format millimetres.
 */
using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Что написать, когда КОМПАС отверг скругление или фаску: причина и совет по длинам переданных рёбер.
/// </summary>
public static class EdgeSizeCheck
{
    /// <summary>
    /// Limits how many short edges are named. For example, 11 short edges give 8 names and then "…
    /// (ещё 3)".
    /// </summary>
    private const int Listed = 8;

    /// <summary>
    /// Причина отказа и совет, оба — из данных. Для фаски размер называется «катет», для скругления —
    /// «радиус». Совет для одиночного ребра иной, чем для группы рёбер.
    /// </summary>
    public static string Failure(EdgeSizeOperation op, double size, IReadOnlyList<EdgeLength> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);
        var head = $"Create() {Genitive(op)} вернул FALSE ({SizeName(op)} {Mm(size)} мм, рёбер: {edges.Count}). ";
        // Null, NaN and infinite lengths are dropped, so they are never counted as short.
        var measured = edges.Where(e => e.Length is { } l && double.IsFinite(l)).ToList();
        // Ascending order puts the shortest edge at index 0 and lists the shortest edges first.
        var tooShort = measured.Where(e => e.Length!.Value < size).OrderBy(e => e.Length!.Value).ToList();

        if (tooShort.Count > 0)
        {
            var shortest = tooShort[0].Length!.Value;
            var names = string.Join(", ", tooShort.Take(Listed).Select(e => $"{e.Label} {Mm(e.Length!.Value)}"));
            var tail = tooShort.Count > Listed ? $" … (ещё {tooShort.Count - Listed})" : "";
            // Counts every edge whose length is not null, so a non-finite length is included here
            // even though it was left out of measured.
            var count = edges.Count(e => e.Length is not null);
            return head
                 + $"{SizeName(op)} больше длины {tooShort.Count} из {count} переданных рёбер: {names}{tail} (мм). "
                 + "На контуре это самая частая причина отказа, но не единственно возможная: размер откладывается ПОПЕРЁК ребра, и короткое ребро между широкими гранями его иногда принимает — если правка ниже не помогла, причина в другом. "
                 + $"Что пробовать: взять {SizeName(op)} меньше {Mm(shortest)} мм либо убрать короткие сегменты "
                 + "ИЗ КОНТУРА эскиза, сомкнув соседей (sketch_update с чищеной геометрией). Исключить короткие рёбра из edgeIndices недостаточно: ребро остаётся в теле, и соседние притупления упираются в него сбоку.";
        }

        // Среди измеренных рёбер короткого нет: совет формулируется условием, а не заключением,
        // если часть длин не прочиталась.
        var readable = edges.Where(e => e.Length is { } l && double.IsFinite(l)).Select(e => e.Length!.Value).ToList();
        // Null and non-finite lengths both count as unread. For example, 5 edges with 3 readable
        // give 2 unread, and the "not their length" conclusion is left out.
        var unread = edges.Count - readable.Count;
        var unreadNote = unread > 0 ? $" У {unread} рёбер длина не прочиталась — среди них могло быть и короткое." : "";
        // With no readable lengths, the other branch is taken, so Min() is never called on an
        // empty list.
        var measuredNote = readable.Count > 0
            ? $"Все ИЗМЕРЕННЫЕ рёбра ({readable.Count} из {edges.Count}) длиннее размера — самое короткое {Mm(readable.Min())} мм.{unreadNote} {(unread == 0 ? "Значит дело не в их длине. " : "")}"
            : "Длины рёбер КОМПАС не отдал, проверить их было нечем. ";

        // Only exactly one edge gets the single-edge advice. An empty list falls through to the
        // group advice.
        if (edges.Count == 1)
        {
            return head + measuredNote + "На одиночном ребре остаётся одна причина: размер не вмещает соседняя геометрия — попробуйте меньший.";
        }

        return head + measuredNote + (op == EdgeSizeOperation.Fillet
            ? "Известное поведение (замерено на рельефе надписи, 135 рёбер): скругление ПАКЕТОМ по контуру рельефа не строится ни при каком радиусе — соседние скругления конфликтуют между собой. Рабочие пути: притупить кромки фаской (chamfer_edge по тем же индексам — проходит там, где скругление отказывает) либо скруглять меньшими группами."
            : "Рабочий диапазон катета задаётся всей группой рёбер, а не отдельным ребром (замерено: на чищеном контуре проходит МЕНЬШИЙ катет, а больший отказывает). Уменьшайте катет, а не увеличивайте, и снимайте фаску меньшими группами рёбер. Если рёбра порождены выдавленным контуром эскиза — почистите его от коротких сегментов (sketch_update); тела, собранного из примитивов и операций, этот совет не касается.");
    }

    private static string Genitive(EdgeSizeOperation op) => op == EdgeSizeOperation.Fillet ? "скругления" : "фаски";
    private static string SizeName(EdgeSizeOperation op) => op == EdgeSizeOperation.Fillet ? "радиус" : "катет";
    /// <summary>
    /// Prints up to three decimals with no trailing zeros and always uses a decimal point: 2.50
    /// gives "2.5" and 0.12345 gives "0.123".
    /// </summary>
    private static string Mm(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

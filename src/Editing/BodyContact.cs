using System.Globalization;

namespace Kompas.Mcp.Core.Editing;

/// <summary>
/// The axis-aligned bounds a document measures for one body.
/// </summary>
/// <remarks>
/// Without the bounds a planner cannot tell the difference between bodies
/// that overlap and ones that miss; the bounds tell how far apart two
/// solids are.
/// </remarks>
public sealed record BodyBox
{
    public required int Index { get; init; }
    public required double MinX { get; init; }
    public required double MinY { get; init; }
    public required double MinZ { get; init; }
    public required double MaxX { get; init; }
    public required double MaxY { get; init; }
    public required double MaxZ { get; init; }

    /// <summary>
    /// False when the bounds could not be read for this body — which is not
    /// the same as being empty: treating such a body as a point at the origin
    /// would let the diagnosis place it somewhere it is not.
    /// </summary>
    public bool Measured { get; init; } = true;

    /// <summary>
    /// Abs keeps sizes non-negative even when a box's min and max arrive swapped.
    /// </summary>
    public double SizeX => Math.Abs(MaxX - MinX);

    public double SizeY => Math.Abs(MaxY - MinY);

    public double SizeZ => Math.Abs(MaxZ - MinZ);
}

/// <summary>
/// Whether a model's bodies can be combined, and by how much if they cannot.
/// </summary>
/// <remarks>
/// Bodies whose bounding boxes are apart cannot share material, so the gap
/// between boxes explains a union that found nothing to combine. Boxes that
/// touch or overlap leave the question open, and then only an exact
/// measurement can answer it.
/// </remarks>
public static class BodyContact
{
    /// <summary>A gap under a micron is contact; beyond that the bodies are separate.</summary>
    private const double Touch = 1e-6;

    /// <summary>Enough bodies to show how the part came apart without flooding the answer.</summary>
    private const int Listed = 6;

    /// <summary>
    /// The reason a boolean found nothing to combine, when the bounds explain it.
    /// </summary>
    public static string Describe(IReadOnlyList<BodyBox> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);

        if (boxes.Count < 2)
        {
            return $"Тел для объединения меньше двух (найдено {boxes.Count}) — объединять нечего.";
        }

        // Unread boxes are left out entirely rather than given default bounds, so they neither
        // link nor separate groups.
        var measured = boxes.Where(b => b.Measured).ToList();
        var unread = boxes.Count - measured.Count;
        var note = unread > 0 ? $" У {unread} тел габарит не прочитался — они в этот вывод не входят." : "";

        if (measured.Count < 2)
        {
            return $"Габарит прочитался только у {measured.Count} тел из {boxes.Count}, " +
                   "поэтому по нему причину не назвать. Замерьте зазор точно — " +
                   "measure(kind1=body, index1=…, kind2=body, index2=…).";
        }

        // Grouping is transitive: if A touches B and B touches C, all three share a group even
        // when A and C are far apart.
        var groups = Components(measured);

        // One group only proves the boxes are linked. The solids inside them may still miss each
        // other, so no cause is named.
        if (groups.Count < 2)
        {
            return $"Габариты всех {measured.Count} тел образуют одну связную группу, поэтому по ним причину " +
                   "не назвать: пересечение рамок ещё не касание. Замерьте зазор точно — " +
                   "measure(kind1=body, index1=…, kind2=body, index2=…) — и сведите тела (move_body / move_face) до соприкосновения." +
                   note;
        }

        // Only the first six groups are spelled out. For example, nine groups show six and then
        // "(ещё 3)".
        var parts = groups.Take(Listed)
            .Select(g => "{" + string.Join(", ", g.Select(b => $"[{b.Index}]")) + "}");
        var more = groups.Count > Listed ? $" … (ещё {groups.Count - Listed})" : "";
        // Picks the smallest box-to-box gap over all pairs whose bodies lie in different groups.
        var narrowest = NarrowestGapBetweenGroups(groups);

        var certainty = unread > 0
            ? "между ними нет общего материала — но вывод НЕ окончателен: неизмеренное тело могло бы их соединять"
            : "между ними нет общего материала";

        return $"Тела распадаются на {groups.Count} несвязных групп(ы) ({certainty}): " +
               $"{string.Join(" | ", parts)}{more}.{narrowest} " +
               "Объединение требует общего материала: сведите группы (move_body на величину зазора " +
               "или move_face — нарастить грань реза), затем повторите boolean." +
               note;
    }

    /// <summary>Groups the boxes into sets linked by touching or overlapping bounds.</summary>
    private static List<List<BodyBox>> Components(IReadOnlyList<BodyBox> boxes)
    {
        // Breadth-first search. A box is marked when it is queued, so it joins exactly one group.
        // Each dequeued box is compared with every box, about n² gap checks in all.
        var visited = new bool[boxes.Count];
        var groups = new List<List<BodyBox>>();

        for (var start = 0; start < boxes.Count; start++)
        {
            if (visited[start])
            {
                continue;
            }

            var group = new List<BodyBox>();
            var queue = new Queue<int>();
            queue.Enqueue(start);
            visited[start] = true;

            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                group.Add(boxes[i]);

                for (var j = 0; j < boxes.Count; j++)
                {
                    // A null gap means touching or overlapping bounds, which puts both boxes in
                    // one group.
                    if (!visited[j] && Gap(boxes[i], boxes[j]) is null)
                    {
                        visited[j] = true;
                        queue.Enqueue(j);
                    }
                }
            }

            groups.Add(group);
        }

        return groups;
    }

    private static string NarrowestGapBetweenGroups(IReadOnlyList<List<BodyBox>> groups)
    {
        var smallest = double.MaxValue;
        var where = "";
        var pair = (0, 0);

        for (var i = 0; i < groups.Count; i++)
        {
            for (var j = i + 1; j < groups.Count; j++)
            {
                foreach (var a in groups[i])
                {
                    foreach (var b in groups[j])
                    {
                        if (Gap(a, b) is { } g && g.Value < smallest)
                        {
                            smallest = g.Value;
                            where = g.Axes;
                            pair = (a.Index, b.Index);
                        }
                    }
                }
            }
        }

        // Stays empty only when fewer than two groups are passed. Boxes in different groups always
        // have a gap.
        return smallest == double.MaxValue
            ? ""
            : $" Ближе всего [{pair.Item1}]↔[{pair.Item2}]: {F(smallest)} мм между габаритами (по осям: {where}).";
    }

    /// <summary>
    /// The 3-D gap between two boxes, with the axes that contribute to it.
    /// Null when the boxes touch or overlap.
    /// </summary>
    private static (double Value, string Axes)? Gap(BodyBox a, BodyBox b)
    {
        // Overlap on an axis gives a negative gap, clamped to zero, so the value is the straight
        // distance between boxes. Gaps of X 3, Y 4 and overlapping Z give 5 mm, listed as "X 3, Y
        // 4".
        var dx = Math.Max(AxisGap(a.MinX, a.MaxX, b.MinX, b.MaxX), 0);
        var dy = Math.Max(AxisGap(a.MinY, a.MaxY, b.MinY, b.MaxY), 0);
        var dz = Math.Max(AxisGap(a.MinZ, a.MaxZ, b.MinZ, b.MaxZ), 0);
        var value = Math.Sqrt(dx * dx + dy * dy + dz * dz);

        // Up to a micron counts as contact, so float noise in touching faces does not split a
        // group.
        if (value <= Touch)
        {
            return null;
        }

        var axes = new List<string>(3);

        if (dx > Touch)
        {
            axes.Add("X " + F(dx));
        }

        if (dy > Touch)
        {
            axes.Add("Y " + F(dy));
        }

        if (dz > Touch)
        {
            axes.Add("Z " + F(dz));
        }

        return (value, string.Join(", ", axes));
    }

    private static double AxisGap(double min1, double max1, double min2, double max2)
    {
        // Positive is separation, negative is overlap depth. [0,10] against [12,20] gives 2, and
        // [0,10] against [5,20] gives −5. Min/Max on each pair tolerates swapped bounds.
        return Math.Max(Math.Min(min2, max2) - Math.Max(min1, max1), Math.Min(min1, max1) - Math.Max(min2, max2));
    }

    /// <summary>
    /// At most three decimals with an invariant dot. A gap just over the micron threshold, such as
    /// 0.0004, prints as "0".
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

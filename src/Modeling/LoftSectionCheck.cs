/*
 * Turns measurements of loft sections, read after the operation failed, into a text report and
 * leaves the sketches unchanged. Aspect reduces each scan's bounding box to a long-to-short side
 * ratio. Suspects compares each flat enough section with the median of the other measured ones.
 * Diagnose builds one row per section through Row, then a verdict through Verdict. The verdict
 * checks for empty sketches, then degenerate boxes, then suspects, and adds caveats, other causes
 * and a hint about splitting the list. All methods are static and share only the three thresholds.
 */
namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Замер сечений, по которым отказала операция по сечениям (loft/evolution).
/// Только формы: эскизы прочитаны после отказа, и эта проверка в них ничего не меняет.
/// </summary>
public static class LoftSectionCheck
{
    /// <summary>Аспект (длинная сторона контура к короткой), с которого сечение — подозреваемое:
    /// операция над такой лентой почти никогда не сходится.</summary>
    public const double SuspectAspect = 3.0;

    /// <summary>Во сколько раз аспект сечения должен быть больше, чем у ближайших соседей,
    /// чтобы счесть его виновником, а не частью общего профиля.</summary>
    public const double SuspectFactor = 2.0;

    /// <summary>Сторона габарита, меньше которой считается, что сечение вырождено
    /// (контур схлопнулся в линию).</summary>
    public const double Degenerate = 1e-6;

    /// <summary>Аспект габарита сечения, либо null, если посчитать его нельзя
    /// (габарит не прочитан или вырожден).</summary>
    public static double? Aspect(LoftSectionScan? scan)
    {
        // A null scan or a missing dimension yields null, so unread sections never get a ratio.
        if (scan?.Width is not { } width || scan.Height is not { } height)
            return null;

        var shorter = Math.Min(width, height);
        var longer = Math.Max(width, height);
        // Example: 30×5 mm gives 6.0, and 5×30 gives the same because of Min/Max. A shorter side
        // at or below Degenerate, zero or negative included, returns null instead of dividing.
        return shorter <= Degenerate ? null : longer / shorter;
    }

    /// <summary>Позиции подозреваемых сечений по возрастанию — пустой массив, если их нет.</summary>
    public static IReadOnlyList<int> Suspects(IReadOnlyList<LoftSectionScan> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        var aspects = Measured(sections);
        // With fewer than two measurable sections there is nothing to compare against, so no
        // suspects are reported.
        if (aspects.Count < 2)
            return Array.Empty<int>();

        var suspects = new List<int>();
        foreach (var (position, aspect) in aspects)
        {
            // Only sections at least SuspectAspect flat are candidates. A profile that is flat
            // throughout is then filtered out by the median comparison below.
            if (aspect < SuspectAspect)
                continue;

            // Neighbours are all other measured sections, not only adjacent ones, and every entry
            // with the same position is excluded.
            var neighbours = aspects.Where(m => m.Position != position).Select(m => m.Aspect).ToList();
            // The Count check keeps Median from indexing an empty list when all entries share one
            // position. Example: aspects 1.5, 1.8, 7.0. For 7.0 the median of the rest is 1.65 and
            // 2×1.65 = 3.3 ≤ 7.0, so it is added. Results follow input order.
            if (neighbours.Count > 0 && aspect >= SuspectFactor * Median(neighbours))
                suspects.Add(position);
        }

        return suspects;
    }

    /// <summary>
    /// Sections without a computable aspect, null entries included, are dropped, so this list
    /// covers only measured sections.
    /// </summary>
    private static List<(int Position, double Aspect)> Measured(IReadOnlyList<LoftSectionScan> sections) =>
        sections.Where(s => Aspect(s) is not null).Select(s => (s.Position, Aspect(s)!.Value)).ToList();

    /// <summary>
    /// Строки отчёта об отказе операции по сечениям: замер каждого сечения и вывод о вероятной причине.
    /// </summary>
    public static string Diagnose(IReadOnlyList<LoftSectionScan> sections, bool cut)
    {
        ArgumentNullException.ThrowIfNull(sections);

        if (sections.Count == 0)
            return "";

        // The pattern also matches null entries, so this branch runs when no entry was read at
        // all. Rows are appended only if some entry is non-null.
        if (sections.All(s => s is not { Read: true }))
        {
            var reads = sections.Any(s => s is not null)
                ? "\n" + string.Join("\n", sections.Select(Row))
                : "";
            return " Содержимое сечений прочитать не удалось — сверьте их через sketch_describe." + reads;
        }

        var rows = string.Join("\n", sections.Select(Row));
        var verdict = Verdict(sections, cut);
        return "\nЗамер сечений (эскизы прочитаны после отказа, ничего в них не менялось):\n" + rows + "\n" + verdict;
    }

    private static string Row(LoftSectionScan? scan)
    {
        if (scan is null)
            return "  ?. прочитать не удалось";

        if (!scan.Read)
            return $"  {scan.Position}. {scan.SketchId} — прочитать не удалось (sketch_describe)";

        var head = $"  {scan.Position}. {scan.SketchId} — примитивов {scan.Total}";
        if (scan.Total == 0)
            return head + ", ЭСКИЗ ПУСТ";

        if (scan.Width is not { } width || scan.Height is not { } height)
            return head + ", габарит не прочитан";

        var gabarit = $", габарит {F(width)}×{F(height)} мм";
        var incomplete = scan.GabaritComplete ? "" : " (неполный: часть объектов КОМПАС в рамку не отдал)";
        // The degenerate text appears only when both dimensions exist but the shorter one is at or
        // below Degenerate.
        var ratio = Aspect(scan) is { } aspect
            ? $", аспект {A(aspect)}:1"
            : ", габарит вырожден (сечение — линия, а не контур)";
        return head + gabarit + incomplete + ratio;
    }

    /// <summary>Главная часть отчёта: вероятная причина отказа по замеру сечений.</summary>
    private static string Verdict(IReadOnlyList<LoftSectionScan> sections, bool cut)
    {
        // Causes are checked in priority order, and the first match returns alone: empty sketches,
        // then degenerate boxes, then shape suspects.
        var empty = sections.Where(s => s is { Total: 0 }).Select(s => s.Position).ToList();
        if (empty.Count > 0)
            return "Сечения " + Positions(empty) + " ПУСТЫ — операция по сечениям строится только по контурам. "
                 + "Наполните их (sketch_update при закрытом эскизе) и повторите.";

        // A degenerate box needs a read, non-empty sketch with a complete box and both dimensions,
        // so an incomplete or missing box is never reported as a line.
        var degenerate = sections
            .Where(s => s is { Read: true, GabaritComplete: true, Total: > 0 } && s.Width.HasValue && s.Height.HasValue && Aspect(s) is null)
            .Select(s => s.Position).ToList();
        if (degenerate.Count > 0)
            return "Габарит сечений " + Positions(degenerate) + " вырожден: одна сторона нулевая, то есть там линия, а не замкнутый контур. "
                 + "Сверьте геометрию через sketch_describe.";

        var suspects = Suspects(sections);
        var otherCauses = OtherCauses(cut);
        var caveats = Caveats(sections);

        if (suspects.Count == 0)
        {
            var aspects = Measured(sections).Select(m => m.Aspect).ToList();
            // With no suspects, the wording depends on how many aspects were measured: none, one,
            // or a min–max range.
            var reading = aspects.Count switch
            {
                0 => "Аспект ни у одного сечения не посчитался — судить о форме нечем. ",
                1 => "Аспект посчитался только у одного сечения (" + A(aspects[0]) + ":1) — сравнивать не с чем. ",
                _ => "Аспекты сечений сопоставимы (от " + A(aspects.Min()) + ":1 до " + A(aspects.Max())
                     + ":1), выбивающегося замер не нашёл — дело, похоже, не в форме отдельного сечения. "
            };
            return reading + caveats + otherCauses + " " + SplitHint(sections.Count);
        }

        // Each suspect is shown as its position followed by its sketch id in parentheses.
        var listed = string.Join(", ", suspects.Select(p => $"{p} ({Id(sections, p)})"));
        return $"ПОДОЗРЕВАЕМОЕ сечение: {listed} — оно заметно площе остальных, а резкая смена пропорций между соседними сечениями и есть то, на чём операция чаще всего "
             + $"отказывается вести поверхность. {caveats}{SplitHint(sections.Count)} {otherCauses}";
    }

    private static string Caveats(IReadOnlyList<LoftSectionScan> sections)
    {
        var notes = new List<string>();

        // Null entries match neither pattern here, so they never appear in the caveats.
        var incomplete = sections.Where(s => s is { Read: true, GabaritComplete: false }).Select(s => s.Position).ToList();
        if (incomplete.Count > 0)
            notes.Add("у сечений " + Positions(incomplete) + " габарит неполный — аспект по ним не считался");

        var unread = sections.Where(s => s is { Read: false }).Select(s => s.Position).ToList();
        if (unread.Count > 0)
            notes.Add("сечения " + Positions(unread) + " прочитать не удалось — в расчёт они не вошли");

        return notes.Count == 0 ? "" : "Оговорка: " + string.Join("; ", notes) + ". ";
    }

    private static string SplitHint(int count)
    {
        // count is the whole list length, including null and unread entries. Splitting into two
        // lofts that share one section needs at least three.
        if (count < 3)
            return "Сечений всего два — делить список не на что: правьте геометрию самих сечений.";

        return "Расщепите список на два loft по ОБЩЕМУ сечению (последнее в первом = первое во втором): "
             + "форма получится та же, а отказавшая половина назовёт виновника.";
    }

    private static string OtherCauses(bool cut)
    {
        var causes = new List<string>
        {
            "порядок сечений в списке (loft ведёт поверхность строго по нему)",
            "разное число замкнутых контуров в сечениях"
        };
        // The cause about the cut not crossing material is added only in cut mode.
        if (cut)
            causes.Add("вырез не пересекает материал (mode=cut строит форму и вычитает её)");

        return "Остальные причины: " + string.Join("; ", causes) + ".";
    }

    /// <summary>
    /// Takes the first entry with that position, or "?" when none matches.
    /// </summary>
    private static string Id(IReadOnlyList<LoftSectionScan> sections, int position) =>
        sections.FirstOrDefault(s => s is not null && s.Position == position)?.SketchId ?? "?";

    private static string Positions(IReadOnlyList<int> positions) => string.Join(", ", positions);

    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var middle = sorted.Count / 2;
        // Even counts average the two middle values, so {1.5, 1.8} gives 1.65, while {2, 3, 9}
        // gives 3. The list must not be empty.
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. F keeps up to three decimals (0.1234
    /// → 0.123), and A always shows one (6 → 6.0).
    /// </summary>
    private static string F(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    private static string A(double value) => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
}

using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>Подобранный размер резьбы: номинал, шаг, признак стандартного номинала и пояснение.</summary>
public sealed record ThreadSize(double Diameter, double Pitch, bool Standard, string? Note);

/// <summary>
/// Подбор диаметра и шага модельной резьбы: номинал — из запроса, иначе ближайший стандартный
/// номинал к Ø грани (для отверстия — к Ø грани + k·P); шаг — из запроса, иначе крупный шаг
/// из метрических таблиц КОМПАС по номиналу.
/// </summary>
public static class ThreadSizing
{
    /// <summary>Допуск совпадения Ø грани со стандартным номиналом, мм.</summary>
    public const double SnapTolerance = 0.3;

    /// <summary>
    /// Коэффициент k по умолчанию для внутренних резьб (грань — отверстие): номинал = Ø грани + k·P.
    /// </summary>
    public const double DefaultInternalCoefficient = 1.082531755;

    /// <summary>
    /// Допуск подбора номинала для отверстия: не меньше <see cref="SnapTolerance"/> и 0,15·P.
    /// </summary>
    public static double InternalSnapTolerance(double pitch) => Math.Max(SnapTolerance, 0.15 * pitch);

    /// <summary>Разрешает номинал и шаг резьбы по запросу, Ø грани и ряду стандартных номиналов.</summary>
    /// <param name="faceDiameter">Ø грани, мм</param>
    /// <param name="isInternal">Грань — внутренняя поверхность отверстия</param>
    /// <param name="request">Заявленный диаметр и шаг берутся как есть.</param>
    /// <param name="diameters">Стандартные номиналы из <c>IThreadPattern.SelectDiameters</c></param>
    /// <param name="coarsePitch">Крупный шаг для номинала из <c>IThreadPattern.SelectP</c></param>
    /// <param name="k">Коэффициент внутренней ΔD = k·P; неположительное или нечисловое значение
    /// заменяется на <see cref="DefaultInternalCoefficient"/>.</param>
    public static ThreadSize Resolve(
        double faceDiameter,
        bool isInternal,
        ThreadRequest request,
        IReadOnlyList<double> diameters,
        Func<double, double?> coarsePitch,
        double k = DefaultInternalCoefficient)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(diameters);
        ArgumentNullException.ThrowIfNull(coarsePitch);

        // Face diameter is required even when the request gives a diameter, because the notes and
        // the hole search depend on it.
        if (!double.IsFinite(faceDiameter) || faceDiameter <= 0)
            throw new ArgumentOutOfRangeException(nameof(faceDiameter), "Диаметр грани не прочитан.");
        // Any non-positive or non-finite k quietly falls back to the default instead of failing.
        if (!double.IsFinite(k) || k <= 0)
            k = DefaultInternalCoefficient;

        double diameter;
        bool standard;
        string? note;

        if (request.Diameter is { } requested)
        {
            diameter = requested;
            // A requested diameter is never snapped. It counts as standard only if it matches a
            // list entry within 1e-6; an empty list gives false.
            standard = Nearest(diameters, requested) is { } hit && Math.Abs(hit - requested) < 1e-6;
            note = null;
        }
        else if (!isInternal)
        {
            (diameter, standard) = Snap(diameters, faceDiameter);
            note = $"Ø грани {Mm(faceDiameter)}{(standard ? " → номинал " + Mm(diameter) : " — стандартного номинала рядом нет")}";
        }
        else if (request.Pitch is { } p)
        {
            // Номинал = Ø отверстия + k·P.
            var guess = faceDiameter + k * p;
            (diameter, standard) = Snap(diameters, guess, InternalSnapTolerance(p));
            // Worked example: hole 8.5, pitch 1.5, default k gives 8.5 + 1.624 = 10.124. The
            // tolerance is max(0.3, 0.225) = 0.3, so a nominal of 10 snaps.
            note = $"Ø отверстия {Mm(faceDiameter)} + {Mm(k * p)} (шаг {Mm(p)}) = {Mm(guess)}" +
                   (standard ? " → номинал " + Mm(diameter) : " — стандартного номинала рядом нет");
        }
        else
        {
            // Под отверстие всегда крупный шаг: ищем номинал, чей (Ø_отверстия + k·P_крупный) в порогах.
            var best = double.NaN;
            var bestDiff = double.MaxValue;
            var bestPitch = 0.0;
            foreach (var nominal in diameters)
            {
                // Search window: nominal strictly above the hole and at most 1.3·Ø + 1. A hole of
                // 8.5 gives (8.5, 12.05].
                if (nominal <= faceDiameter || nominal > faceDiameter * 1.3 + 1.0)
                    continue;
                var nominalPitch = coarsePitch(nominal);
                // Nominals with no coarse pitch in the tables are skipped, not treated as errors.
                if (nominalPitch is not { } coarse) continue;
                var diff = Math.Abs(faceDiameter + k * coarse - nominal);
                // Strict < keeps the first of equally good nominals, in list order.
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = nominal;
                    bestPitch = coarse;
                }
            }
            // The NaN test must come first. With no match bestPitch is still 0 and would give a
            // meaningless tolerance.
            if (double.IsNaN(best) || bestDiff > InternalSnapTolerance(bestPitch))
                throw new InvalidOperationException(
                    $"К отверстию Ø{Mm(faceDiameter)} не подобрать стандартную метрическую резьбу с крупным шагом " +
                    "(под M-резьбу отверстие сверлят Ø≈D−1.08·P). Задайте diameter и pitch явно.");
            diameter = best;
            standard = true;
            note = $"Ø отверстия {Mm(faceDiameter)} → номинал {Mm(diameter)} (под крупный шаг)";
        }

        double pitch;
        // An explicit pitch always wins. In the hole-search branch the table is queried again for
        // the chosen nominal.
        if (request.Pitch is { } explicitPitch)
            pitch = explicitPitch;
        else if (coarsePitch(diameter) is { } fromTable)
            pitch = fromTable;
        else
            throw new InvalidOperationException(
                $"Для номинала Ø{Mm(diameter)} в метрических таблицах КОМПАС нет стандартного шага — задайте pitch явно" +
                (request.Diameter == null ? $" (или diameter: {note})." : "."));

        // Тот же порог валидности, что и в ThreadRequest.Validate: шаг меньше половины диаметра.
        if (pitch >= diameter / 2)
            throw new ArgumentOutOfRangeException(nameof(request),
                $"Шаг {Mm(pitch)} мм несоразмерен номиналу {Mm(diameter)} мм: шаг должен быть меньше половины диаметра.");

        return new ThreadSize(diameter, pitch, standard, note);
    }

    /// <summary>Ближайший номинал в пределах допуска, иначе исходное значение, округлённое до 0,001.</summary>
    private static (double Diameter, bool Standard) Snap(
        IReadOnlyList<double> diameters, double guess, double tolerance = SnapTolerance)
    {
        // An empty list makes Nearest return null, so Snap returns the rounded guess as
        // non-standard.
        if (Nearest(diameters, guess) is { } hit && Math.Abs(hit - guess) <= tolerance)
            return (hit, true);
        return (Math.Round(guess, 3), false);
    }

    private static double? Nearest(IReadOnlyList<double> diameters, double value)
    {
        double? best = null;
        foreach (var d in diameters)
        {
            // Strict < keeps the earliest entry on ties, so list order decides between equidistant
            // nominals.
            if (best == null || Math.Abs(d - value) < Math.Abs(best.Value - value))
                best = d;
        }
        return best;
    }

    /// <summary>Диагностический формат мм.</summary>
    private static string Mm(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

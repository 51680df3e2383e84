/*
 * Turns a section result into Russian plain text for the agent: Render writes the area, the
 * world-space centroid, the bounding box, central and principal moments, optional section moduli
 * and per-body areas, then appends the lines from Notes. Notes always starts with the accuracy
 * note and the principal-axis note, then adds warnings for several summed bodies, a plane lying on
 * a planar face and skipped surface bodies. Every number goes through Inv, so the output reads the
 * same under any thread culture.
 */
using System.Globalization;

namespace Kompas.Mcp.Core.Query;

public static class SectionText
{
    public static string Render(SectionResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var p = r.Request.Plane;
        var props = r.Properties;
        var aName = p.AName;
        var bName = p.BName;
        // Lower-case copies of the axis names label the moment subscripts and integrands, while
        // the original names label the axes and ranges.
        var aName2 = aName.ToLowerInvariant();
        var bName2 = bName.ToLowerInvariant();
        // The centroid comes in plane coordinates A and B, and ToWorld maps it back to model X, Y,
        // Z for printing.
        var origin = p.ToWorld(props.CentroidA, props.CentroidB);
        var (i1, i2) = props.Principal;
        var sb = new System.Text.StringBuilder();
        // The offset uses the 0.### format, so trailing zeros vanish: 12.5 prints as 12.5 and 3
        // prints as 3.
        sb.AppendLine(Inv($"Сечение плоскостью {p.Plane} ({p.NormalName} = {p.Offset:0.###} мм), тел: {r.Bodies.Count}"));
        sb.AppendLine(Inv($"  площадь: {props.Area:F3} мм²"));
        sb.AppendLine(Inv($"  центр тяжести: ({origin.X:F3}, {origin.Y:F3}, {origin.Z:F3})"));
        // Each size is max minus min on its axis; for example, A from −5 to 15 gives 20.000.
        sb.AppendLine(Inv($"  габарит: {aName}[{props.MinA:F3}; {props.MaxA:F3}] × {bName}[{props.MinB:F3}; {props.MaxB:F3}] = {props.MaxA - props.MinA:F3} × {props.MaxB - props.MinB:F3} мм"));
        sb.AppendLine("  моменты инерции относительно ЦЕНТРАЛЬНЫХ осей, параллельных осям СК, мм⁴:");
        sb.AppendLine(Inv($"    I{aName2} = {props.Iaa:F3} (ось ∥{aName} через центр тяжести: ∫({bName2}−{bName2}c)² dA)"));
        sb.AppendLine(Inv($"    I{bName2} = {props.Ibb:F3} (ось ∥{bName}: ∫({aName2}−{aName2}c)² dA)"));
        sb.AppendLine(Inv($"    I{aName2}{bName2} = {props.Iab:F3} (центробежный)"));
        sb.AppendLine(Inv($"    главные: I1 = {i1:F3} (наибольший), I2 = {i2:F3}"));
        sb.AppendLine(Inv($"    полярный Ip = I{aName2} + I{bName2} = {props.Polar:F3}"));
        // The moduli line appears only when at least one modulus is present, and it lists just the
        // ones present.
        if (props.Waa.HasValue || props.Wbb.HasValue)
        {
            var modParts = new List<string>();
            if (props.Waa.HasValue)
            {
                var w = props.Waa.Value;
                modParts.Add(Inv($"W{aName2} = {w:F3}"));
            }
            if (props.Wbb.HasValue)
            {
                var w = props.Wbb.Value;
                modParts.Add(Inv($"W{bName2} = {w:F3}"));
            }
            sb.AppendLine("  моменты сопротивления изгибу (I / расстояние до крайнего волокна), мм³: " + string.Join(", ", modParts));
        }
        // Per-body areas are listed only when more than one body was cut.
        if (r.Bodies.Count > 1)
        {
            sb.AppendLine("  по телам: " + string.Join(", ", r.Bodies.Select(x => Inv($"[{x.Index}] {x.Area:F3} мм²"))));
        }
        foreach (var note in Notes(r))
        {
            sb.AppendLine("  " + note);
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
    public static IReadOnlyList<string> Notes(SectionResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var notes = new List<string>();
        notes.Add(AccuracyNote(r.Accuracy));
        notes.Add(PrincipalNote(r));
        if (r.Bodies.Count > 1)
        {
            notes.Add("ℹ Сечения нескольких тел СЛОЖЕНЫ. Если тела пересекаются, общая часть посчитана дважды — меряйте по одному (bodyIndex) или объедините тела.");
        }
        if (r.TouchesPlanarFace)
        {
            notes.Add("⚠ Плоскость совпала с плоской гранью тела: это предел сечения изнутри тела, и у противоположной крайней грани его не будет вовсе. Для однозначного ответа сместите плоскость внутрь на 0.001 мм.");
        }
        if (r.SkippedSurfaceBodies.Count > 0)
        {
            notes.Add("ℹ Поверхностные (не твёрдые) тела пропущены: [" + string.Join(", ", r.SkippedSurfaceBodies) + "].");
        }
        return notes;
    }
    public static string AccuracyNote(SectionAccuracy a)
    {
        ArgumentNullException.ThrowIfNull(a);
        if (a.Exact)
        {
            return "ℹ Плоскость пересекла только плоские грани: кромки сечения — настоящие рёбра, значения точные.";
        }
        // built starts with the two-character "ℹ " prefix, and the fully refined case returns it
        // unchanged.
        var built = Inv($"ℹ Плоскость пересекла кривых граней: {a.CurvedFacesCut}; их кромки сняты хордами сетки, ")
            + Inv($"из {a.CurvedChords} хорд по самой поверхности проверено {a.RefinedChords} (добавлено точек кривой: {a.RefinedPoints}).");
        if (a.UnrefinedChords == 0)
        {
            return built + " Пример точности: кольцо Ø20/Ø10 сошлось с аналитикой до −0.002 % площади и −0.004 % момента — это замер, а не гарантия.";
        }
        var reasons = new List<string>();
        // Only non-zero failure counts become reasons.
        if (a.CurvedFacesWithoutSurface > 0)
            reasons.Add(Inv($"у {a.CurvedFacesWithoutSurface} граней не прочиталась поверхность"));
        if (a.ProjectionFailures > 0)
            reasons.Add(Inv($"отказов проекции на поверхность: {a.ProjectionFailures}"));
        // built[2..] cuts "ℹ " (one UTF-16 character plus a space), so the same sentence can carry
        // the ⚠ prefix when some chords were left unrefined.
        return "⚠ " + built[2..]
            + Inv($" {a.UnrefinedChords} хорд остались хордами (")
            + string.Join("; ", reasons) + ") — там значения несут погрешность сетки, и знак её не гарантирован: хорда наружной кромки срезает материал, хорда отверстия — добавляет (на кольце без уточнения вышло −0.1 % площади и −0.3 % момента).";
    }
    public static string PrincipalNote(SectionResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var p = r.Request.Plane;
        switch (r.Properties.PrincipalAngleDeg)
        {
            // A non-null angle matches here; null falls to default, which stands for equal
            // principal moments.
            case { } angleDeg:
                return Inv($"ℹ Главные оси: ось I1 (наибольший момент) повёрнута от оси {p.AName} к оси {p.BName} на {angleDeg:F2}° ")
                    + Inv($"(угол principalAngleDeg отсчитывается от {p.AName}, положительный — в сторону {p.BName}); ось I2 ей перпендикулярна.");
            default:
                return Inv($"ℹ Главные моменты равны (I1 = I2): любая центральная ось главная, угла нет.");
        }
    }
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot, so 0.5 never prints as 0,5.
    /// </summary>
    static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}

/*
 * Builds a human-readable summary of one measurement between two targets. Render writes lines in a
 * fixed order: minimum distance, contact or nearest points, optional maximum and normal distances,
 * angle, mutual position, and finally each note from Notes. Notes is public too, so the same note
 * list can be used without the text.
 */
namespace Kompas.Mcp.Core.Query;

/// <summary>Человекочитаемая сводка результата измерения.</summary>
public static class MeasureText
{
    public static string Render(MeasureTarget t1, MeasureTarget t2, MeasureResult m)
    {
        ArgumentNullException.ThrowIfNull(t1);
        ArgumentNullException.ThrowIfNull(t2);
        ArgumentNullException.ThrowIfNull(m);
        var sb = new System.Text.StringBuilder();
        // F3 under the invariant culture gives three decimals with a dot; for example, 0.5 is
        // written as "0.500".
        sb.Append(Inv($"{t1.Describe()} ↔ {t2.Describe()}: минимальное расстояние {m.MinDistance:F3} мм"));
        // The comparison is exact, so a gap of 1e-9 mm gets no touching remark.
        if (m.MinDistance == 0) sb.Append(" — объекты касаются или взаимопроникают");
        sb.AppendLine();
        // A contact point takes priority. Without one, a zero gap is reported as an unknown
        // location. Nearest points are shown only when both are present.
        if (MeasureContact.Point(m) is (var cx, var cy, var cz))
            sb.AppendLine(Inv($"  точка контакта: ({cx:F3}, {cy:F3}, {cz:F3})"));
        else if (m.MinDistance == 0)
            sb.AppendLine("  точки контакта измеритель не отдал — где именно объекты сошлись, неизвестно");
        else if (m.MinPoint1 is { } p1 && m.MinPoint2 is { } p2)
            sb.AppendLine(Inv($"  ближайшие точки: ({p1.X:F3}, {p1.Y:F3}, {p1.Z:F3}) ↔ ({p2.X:F3}, {p2.Y:F3}, {p2.Z:F3})"));
        if (m.MaxDistance is { } max)
        {
            sb.Append(Inv($"  максимальное расстояние: {max:F3} мм"));
            // The endpoints are appended only when both points exist; otherwise the line ends
            // after the value.
            if (m.MaxPoint1 is { } c1 && m.MaxPoint2 is { } c2)
                sb.Append(Inv($", между точками ({c1.X:F3}, {c1.Y:F3}, {c1.Z:F3}) и ") +
                          Inv($"({c2.X:F3}, {c2.Y:F3}, {c2.Z:F3})"));
            sb.AppendLine();
        }
        if (m.NormalDistance is { } norm)
        {
            sb.Append(Inv($"  расстояние по нормали: {norm:F3} мм"));
            if (m.NormalPoint1 is { } n1 && m.NormalPoint2 is { } n2)
                sb.Append(Inv($", основания ({n1.X:F3}, {n1.Y:F3}, {n1.Z:F3}) и ({n2.X:F3}, {n2.Y:F3}, {n2.Z:F3})"));
            sb.AppendLine();
        }
        if (m.AngleValid) sb.AppendLine(Inv($"  угол: {m.Angle:F2}°"));
        if (MeasureRelations.Describe(m.Relation) is { } relation)
            sb.AppendLine($"  взаимное положение: {relation}");
        foreach (var note in Notes(m)) sb.AppendLine("  " + note);
        // TrimEnd drops the line break left by the final AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Примечания результата с производным выводом о нулевом зазоре. Измеритель один и тот
    /// же у касания и взаимопроникновения — различить их может только детектор коллизий КОМПАС.</summary>
    public static IReadOnlyList<string> Notes(MeasureResult m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The extra slot is for the derived zero-gap note.
        var notes = new List<string>(m.Notes.Count + 1);
        // The derived note always comes before the measurer's own notes.
        if (m.MinDistance == 0)
            notes.Add("Нулевой зазор одинаково означает и касание, и взаимопроникновение — " +
                      "различает их только assembly_check_interference(componentIndex1, componentIndex2).");
        notes.AddRange(m.Notes);
        return notes;
    }

    private static string Inv(FormattableString fs) => FormattableString.Invariant(fs);
}

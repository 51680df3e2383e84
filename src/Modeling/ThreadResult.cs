/*
 * Holds the outcome of placing a thread on a cylindrical face, and Describe turns it into a
 * one-line report. The report is built piece by piece: the citation or a notice that no
 * designation exists, then the kind and hand, diameter, pitch and length, then the optional size
 * note, axis and node handle. Every number in it goes through Mm.
 */
using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Итог постановки резьбы на цилиндрическую грань.
/// </summary>
public sealed record ThreadResult(
    string? Handle,
    string Name,
    string? Designation,
    string? Standard,
    double Diameter,
    double Pitch,
    double Length,
    bool FullLength,
    bool Internal,
    bool Left,
    double FaceDiameter,
    string? SizeNote,
    Point3d? Start,
    Point3d? End)
{
    public string Describe()
    {
        var kind = Internal ? "внутренняя" : "наружная";
        // A designation in guillemets gets the standard in parentheses only when one is known.
        var cite = string.IsNullOrEmpty(Designation)
            ? "без обозначения — в таблицах КОМПАС такого сочетания номинала и шага нет"
            : "«" + Designation + "»" + (string.IsNullOrEmpty(Standard) ? "" : " (" + Standard + ")");

        var text = $"Резьба {cite}: {kind}{(Left ? ", ЛЕВАЯ" : "")}, Ø{Mm(Diameter)} шаг {Mm(Pitch)} мм, " +
                   $"длина {Mm(Length)} мм{(FullLength ? " (на всю грань)" : "")}; грань Ø{Mm(FaceDiameter)}.";

        if (SizeNote is not null)
            text += " Номинал подобран: " + SizeNote + ".";

        // The axis is printed only when both endpoints are present. One endpoint without the other
        // adds nothing.
        if (Start is { } s && End is { } e)
            text += $" Ось: ({Mm(s.X)}; {Mm(s.Y)}; {Mm(s.Z)}) → ({Mm(e.X)}; {Mm(e.Y)}; {Mm(e.Z)}).";

        // A null handle points the reader to the tree index instead.
        text += Handle is null
            ? " Узел «" + Name + "»; хендл выдать не удалось — адресуйте по индексу из describe_model(sections=tree)."
            : $" Узел «{Name}», хендл {Handle}.";
        return text;
    }

    /// <summary>
    /// Uses invariant culture and at most three decimals with trailing zeros dropped, so 12.5
    /// prints as "12.5", 1.0 as "1", and 0.12345 as "0.123", always with a dot.
    /// </summary>
    private static string Mm(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

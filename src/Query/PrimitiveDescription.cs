/*
 * Builds Russian phrases for primitive bodies with sizes in mm and substitutes such phrases into a
 * feature list. Each builder includes only the dimensions that were supplied. Values are formatted
 * with at most two decimals, and a builder returns null when no dimension is given. Apply takes a
 * name-to-phrase map and relabels features of kind "other" as "primitive".
 */
namespace Kompas.Mcp.Core.Query;


/// <summary>Phrases describing primitive bodies (block, cylinder, sphere, cone) with sizes in mm.</summary>
public static class PrimitiveDescription
{
    /// <summary>
    /// Example: Block(10, null, 2.5) gives "блок длина 10, высота 2.5 мм", and Block(null, null,
    /// null) gives null.
    /// </summary>
    public static string? Block(double? length, double? width, double? height)
    {
        var parts = new List<string>();
        if (length is { } l)  parts.Add(Inv($"длина {l:0.##}"));
        if (width  is { } w)  parts.Add(Inv($"ширина {w:0.##}"));
        if (height is { } h)  parts.Add(Inv($"высота {h:0.##}"));
        return parts.Count is 0 ? null : "блок " + string.Join(", ", parts) + " мм";
    }

    public static string? Cylinder(double? diameter, double? height)
    {
        var parts = new List<string>();
        // The Ø sign is joined to the number with no space, e.g. Cylinder(20, 5) gives "цилиндр
        // Ø20, высота 5 мм".
        if (diameter is { } d) parts.Add(Inv($"Ø{d:0.##}"));
        if (height   is { } h) parts.Add(Inv($"высота {h:0.##}"));
        return parts.Count is 0 ? null : "цилиндр " + string.Join(", ", parts) + " мм";
    }

    /// <summary>
    /// Example: Sphere(12.3456) gives "сфера Ø12.35 мм".
    /// </summary>
    public static string? Sphere(double? diameter)
        => diameter is { } d ? Inv($"сфера Ø{d:0.##} мм") : null;

    public static string? Cone(double? baseDiameter, double? topDiameter, double? height)
    {
        var parts = new List<string>();
        if (baseDiameter is { } bd) parts.Add(Inv($"Ø основания {bd:0.##}"));
        if (topDiameter  is { } td) parts.Add(Inv($"Ø вершины {td:0.##}"));
        if (height       is { } h)  parts.Add(Inv($"высота {h:0.##}"));
        return parts.Count is 0 ? null : "конус " + string.Join(", ", parts) + " мм";
    }

    /// <summary>A feature of kind 'other' whose name occurs exactly once and has a non-null entry in sizes
    ///   becomes kind 'primitive' with that entry as its detail; all other features are returned unchanged.</summary>
    public static IReadOnlyList<FeatureInfo> Apply(
        IReadOnlyList<FeatureInfo> features,
        IReadOnlyDictionary<string, string> sizes)
    {
        // Names are counted over the whole list first, using ordinal comparison, so names that
        // differ only in case count separately.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var f in features) counts[f.Name] = counts.GetValueOrDefault(f.Name) + 1;

        // Features whose name repeats stay unchanged even when sizes has an entry for it. Order is
        // preserved, and a matching feature is replaced by a modified copy.
        return features.Select(f =>
                f.Kind == "other"
                && counts[f.Name] == 1
                && sizes.TryGetValue(f.Name, out var d) && d is not null
                    ? f with { Kind = "primitive", Detail = d }
                    : f)
            .ToList();
    }

    /// <summary>
    /// The invariant culture keeps the decimal separator a dot whatever the current culture is.
    /// </summary>
    private static string Inv(FormattableString s) => FormattableString.Invariant(s);
}

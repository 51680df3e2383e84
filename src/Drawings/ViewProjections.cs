/*
 * Parses view-projection names, in English or Russian, into ViewProjection values and builds the
 * projection list for a drawing. ToKompas then turns that list into a boxed int array. ParseList
 * puts Front first in every list it returns.
 */
namespace Kompas.Mcp.Core.Drawings;

public static class ViewProjections
{
    public static string Known => "front | back | top | bottom | left | right | iso";

    public static ViewProjection Parse(string value) => EnumInput.Key(value, "orientation") switch
    {
        "front" or "main" or "спереди" => ViewProjection.Front,
        "сзади" or "back" or "rear" => ViewProjection.Back,
        "top" or "up" or "сверху" => ViewProjection.Top,
        "снизу" or "down" or "bottom" => ViewProjection.Bottom,
        "слева" or "left" => ViewProjection.Left,
        "right" or "справа" => ViewProjection.Right,
        "iso" or "isometry" or "изометрия" => ViewProjection.Iso,
        _ => throw new ArgumentException(
            $"Неизвестная проекция вида '{value}'. Допустимо: {Known}.", nameof(value))
    };

    /// <summary>
    /// The list returned when no projection list is given: front, top and left.
    /// </summary>
    public static readonly IReadOnlyList<ViewProjection> Standard =
        [ViewProjection.Front, ViewProjection.Top, ViewProjection.Left];

    public static IReadOnlyList<ViewProjection> ParseList(IReadOnlyList<string>? values)
    {
        if (values is null)
        {
            return Standard;
        }

        // An empty list differs from null: it yields only the front view.
        if (values.Count == 0)
        {
            return [ViewProjection.Front];
        }

        // Front is seeded first, and later entries keep their input order without duplicates;
        // [top, front, top] gives [Front, Top]. The extra slot covers the seeded Front.
        var result = new List<ViewProjection>(values.Count + 1) { ViewProjection.Front };
        foreach (var value in values)
        {
            // Blank entries are ignored, but any other unknown name throws from Parse.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var projection = Parse(value);
            if (!result.Contains(projection))
            {
                result.Add(projection);
            }
        }

        return result;
    }

    /// <summary>
    /// Each projection's underlying integer value is boxed into the object array.
    /// </summary>
    public static object[] ToKompas(IReadOnlyList<ViewProjection> projections) =>
        projections.Select(projection => (object)(int)projection).ToArray();
}

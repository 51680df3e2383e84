/*
 * Converts raw sketch-entity coordinates (numbers, JSON elements or strings) into finite doubles,
 * and handles coordinates written as expressions in two passes. Collect walks the entities and
 * records each expression with its path. Substitute walks them again the same way and replaces
 * each expression with the next value from a list. Because both passes share Walk's fixed visiting
 * order, the values must follow Collect's order.
 */
using System.Globalization;
using System.Text.Json;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>Скруглить угол в точке пересечения двух линий.</summary>
/// <param name="First"><c>Id</c> первой линии.</param>
/// <param name="Second"><c>Id</c> второй линии.</param>
/// <param name="Radius">Радиус закругления, мм.</param>
public sealed record SketchFilletOf(int First, int Second, double Radius);

/// <summary>
/// Выражения в координатах примитива.
/// </summary>
public static class SketchEntityExpressions
{
    /// <summary>
    /// Разобрать сырое JSON-значение координаты как конечное число.
    /// </summary>
    public static double? Number(object? raw, string name) => Finite(raw switch
    {
        null => null,
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        decimal m => (double)m,
        JsonElement e => e.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.String => Text(e.GetString(), name),
            _ => throw new ArgumentException(name + ": ожидается число или выражение, а не " + raw.GetType().Name + ".")
        },
        string s => Text(s, name),
        _ => throw new ArgumentException(name + ": ожидается число или выражение, а не " + raw.GetType().Name + ".")
    }, name);

    /// <summary>
    /// Null passes through as "no value". NaN or infinity is rejected with the coordinate name,
    /// whatever its source, including the string "NaN".
    /// </summary>
    private static double? Finite(double? v, string name)
    {
        if (v is { } value && !double.IsFinite(value)) throw new ArgumentException($"{name}: {value} — не конечное число.");
        return v;
    }

    private static double? Text(string? s, string name)
    {
        // Blank text means the coordinate is unset. Invariant culture lets "12.5" parse to 12.5,
        // while "1,5" or "w/2" fail and throw, because expressions are not evaluated here.
        if (string.IsNullOrWhiteSpace(s)) return null;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new ArgumentException(name + ": выражение «" + s + "» здесь не вычисляется — выражения в координатах принимают sketch_create и sketch_update (там есть деталь с переменными); здесь задайте число.");
    }

    /// <summary>Является ли сырое значение выражением — непустой строкой, не разбираемой как число.</summary>
    private static bool IsExpression(object? raw) => raw switch
    {
        string s => !string.IsNullOrWhiteSpace(s) && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
        JsonElement { ValueKind: JsonValueKind.String } e => IsExpression(e.GetString()),
        _ => false
    };

    /// <summary>Выявить выражения примитива: путь вида <c>entities[0].points[1].x</c> и сырое выражение.</summary>
    public static IReadOnlyList<(string Path, ParameterInput Input)> Collect(IReadOnlyList<SketchEntityInput>? inputs, string source = "entities")
    {
        var found = new List<(string, ParameterInput)>();
        Walk(inputs, source, (path, raw) =>
        {
            // Every value is returned unchanged, so the clones Walk builds are discarded and only
            // the found list matters.
            if (IsExpression(raw)) found.Add((path, ParameterInputs.Parse(raw, path, 0d)));
            return raw;
        });
        return found;
    }

    /// <summary>Подставить разобранные значения выражений в примитивы — той же прогулкой, что и
    /// <see cref="Collect"/>, — чтобы нумерация совпала.</summary>
    public static SketchEntityInput[]? Substitute(IReadOnlyList<SketchEntityInput>? inputs, IReadOnlyList<double> values)
    {
        if (inputs is null) return null;
        // The counter advances once per expression, so the k-th expression in walk order gets
        // values[k]. For example, expressions at entities[0].radius and entities[1].points[0].x
        // receive values[0] and values[1].
        int next = 0;
        return Walk(inputs, "", (_, raw) => IsExpression(raw) ? values[next++] : raw)!;
    }

    private static SketchEntityInput[]? Walk(IReadOnlyList<SketchEntityInput>? inputs, string source, Func<string, object?, object?> visit)
    {
        // Null input gives an empty array instead of null, so Collect can run on it. Substitute
        // checks for null first and returns null itself.
        if (inputs is null) return Array.Empty<SketchEntityInput>();
        var result = new SketchEntityInput[inputs.Count];
        for (int i = 0; i < inputs.Count; i++)
        {
            var shape = inputs[i];
            // A null entry is skipped and stays null in the result, so indexes still match the
            // input.
            if (shape is null) continue;
            var clone = shape.Clone();
            string at = $"{source}[{i}]";
            // Each point's x is visited before its y, and all points come before the centre,
            // radius and angle fields. This order defines the numbering both passes share. Null
            // points are kept as null.
            if (shape.Points is { } points) clone.Points = points.Select((p, k) => p is null ? p : new SketchPoint(visit($"{at}.points[{k}].x", p.X), visit($"{at}.points[{k}].y", p.Y))).ToArray();
            clone.CenterX = visit(at + ".centerX", shape.CenterX);
            clone.CenterY = visit(at + ".centerY", shape.CenterY);
            clone.Radius = visit(at + ".radius", shape.Radius);
            clone.StartAngle = visit(at + ".startAngle", shape.StartAngle);
            clone.EndAngle = visit(at + ".endAngle", shape.EndAngle);
            result[i] = clone;
        }
        return result;
    }
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Эскиз и плоскость в файле детали:
// система координат (начало, нормаль, ось X) и геометрия рисунка эскиза — отрезки, дуги, окружности, точки,
// кривые по точкам и надписи в кривых со стилем линии. Размеры, ограничения и переменные эскиза не пишутся:
// прочитанная геометрия стоит там, где была записана.
using System.Text.Json.Nodes;
using KompasStandIn.Model;

namespace KompasStandIn;

internal static class SketchStore
{
    public static JsonNode Of(Frame frame) =>
        new JsonArray(frame.Origin.X, frame.Origin.Y, frame.Origin.Z, frame.Z.X, frame.Z.Y, frame.Z.Z, frame.X.X, frame.X.Y, frame.X.Z);

    public static Frame? Frame(JsonNode? data)
    {
        if (data is not JsonArray { Count: 9 } a) return null;
        double V(int i) => (double?)a[i] ?? 0;
        try
        {
            return Model.Frame.Create(new Vec3(V(0), V(1), V(2)), new Vec3(V(3), V(4), V(5)), new Vec3(V(6), V(7), V(8)));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static JsonArray Numbers(params double[] values) => [.. values.Select(v => (JsonNode)v)];

    private static JsonArray Points(IEnumerable<(double X, double Y)> points) => [.. points.SelectMany(p => new[] { p.X, p.Y }).Select(v => (JsonNode)v)];

    public static JsonArray Items(StandInSketchDocument drawing) => [.. drawing.Items.Select(Item).OfType<JsonNode>()];

    private static JsonObject? Item(SketchItem item)
    {
        JsonObject? data = item switch
        {
            SketchLine l => new() { ["t"] = "line", ["p"] = Numbers(l.X1, l.Y1, l.X2, l.Y2) },
            SketchCircle c => new() { ["t"] = "circle", ["p"] = Numbers(c.Xc, c.Yc, c.Radius) },
            SketchArc a => new() { ["t"] = "arc", ["p"] = Numbers(a.Xc, a.Yc, a.Radius, a.Start, a.End), ["ccw"] = a.Ccw },
            SketchPoint p => new() { ["t"] = "point", ["p"] = Numbers(p.X, p.Y) },
            SketchPolyCurve c => new()
            {
                ["t"] = "curve", ["kind"] = c.Kind, ["type"] = c.Type, ["p"] = Points(c.Points), ["closed"] = c.Closed,
                ["freedom"] = c.Freedom, ["geometry"] = c.Describe().Item2,
            },
            SketchTextCurves t => new()
            {
                ["t"] = "text", ["text"] = t.Source.Text, ["p"] = Numbers(t.Source.X, t.Source.Y, t.Source.Angle, t.Source.Height,
                    t.Source.WidthFactor, t.Shift.X, t.Shift.Y), ["bold"] = t.Source.Bold,
            },
            _ => null,
        };
        if (data is not null) data["s"] = item.LineStyle;
        return data;
    }

    public static void Load(StandInSketchDocument drawing, JsonArray? items)
    {
        foreach (var node in items ?? [])
        {
            if (node is not JsonObject data || data["p"] is not JsonArray p) continue;
            double V(int i) => i < p.Count ? (double?)p[i] ?? 0 : 0;
            var style = (int?)data["s"] ?? SketchItem.MainStyle;
            SketchItem? item = (string?)data["t"] switch
            {
                "line" => new SketchLine(drawing, V(0), V(1), V(2), V(3)) { LineStyle = style },
                "circle" => new SketchCircle(drawing, V(0), V(1), V(2)) { LineStyle = style },
                "arc" => new SketchArc(drawing, V(0), V(1), V(2), V(3), V(4), (bool?)data["ccw"] ?? true) { LineStyle = style },
                "point" => new SketchPoint(drawing, V(0), V(1)),
                "curve" => new SketchPolyCurve(drawing, (int?)data["type"] ?? SketchItem.NurbsType, (string?)data["kind"] ?? "spline",
                    [.. Enumerable.Range(0, p.Count / 2).Select(i => (V(2 * i), V(2 * i + 1)))], (bool?)data["closed"] ?? false,
                    (int?)data["freedom"] ?? 0, (string?)data["geometry"] ?? "") { LineStyle = style },
                "text" => new SketchTextCurves(drawing, new SketchText(drawing, V(0), V(1), V(2), (string?)data["text"] ?? "", V(3), V(4),
                    (bool?)data["bold"] ?? false)) { Shift = (V(5), V(6)), LineStyle = style },
                _ => null,
            };
            if (item is not null) drawing.Items.Add(item);
        }
    }
}

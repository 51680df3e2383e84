using System.Globalization;
using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Задания эскиза, которых нет в прочих частях: эскиз на грани, чтение эскиза для ответа (sketch_describe),
/// вычисление выражений в координатах примитивов (sketch_create, sketch_update) и замер надписи до
/// размещения (measure_text) — на STA.
/// </summary>
public sealed partial class PartModeler
{
    /// <summary>Типы объектов рисунка, которые описываются как примитивы (размеры и проекции опор — нет).</summary>
    private static readonly (int Type, string Name)[] DescribedTypes =
    [
        (LineSegObj, "line"), (CircleObj, "circle"), (ArcObj, "arc"), (PointObj, "point"), (TextObj, "text"),
        (EllipseObj, "ellipse"), (EllipseArcObj, "ellipseArc"), (PolylineObj, "polyline"), (RectangleObj, "rectangle"),
        (NurbsObj, "spline"), (BezierObj, "bezier"), (ContourObj, "contour"),
    ];

    /// <summary>
    /// Эскиз <paramref name="sketchId"/>: примитивы рисунка по порядку с геометрией и габарит
    /// (<see cref="SketchDescription"/>), замер контура (<see cref="SketchContourCheck.Scan"/>: свободные концы,
    /// осевые) и определённость. Открытый эскиз читается как есть, закрытый открывается на чтение и закрывается.
    /// </summary>
    public Task<(SketchDescription Description, SketchContourCheck.Scan Contour, SketchConstraintState? ConstraintsState)>
        DescribeSketchAsync(string sketchId, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            var sketch = RequireSketch(sketchId);
            var wasClosed = sketch.Editor is null;
            var description = ReadSketch(sketch, editor => DescribeDrawing(editor, wasClosed))
                ?? throw new InvalidOperationException($"Рисунок эскиза {sketchId} прочитать не удалось.");
            return (description, TryScanContour(sketch), ReadConstraintsState(sketch));
        }, ct);

    /// <summary>Значения выражений (<see cref="SketchEntityExpressions.Collect"/>) над переменными детали — в том же порядке.</summary>
    public Task<IReadOnlyList<double>> ResolveExpressionsAsync(
        IReadOnlyList<(string Path, ParameterInput Input)> expressions, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync<IReadOnlyList<double>>(() =>
        {
            if (expressions.Count == 0) return Array.Empty<double>();
            var part = GetTopPart();
            try
            {
                return expressions.Select(e => FeatureParameterBinder.Resolve(part, e.Input, e.Path)).ToArray();
            }
            finally { ReleaseCom(part); }
        }, ct);

    /// <summary>Эскиз на плоской грани <paramref name="faceIndex"/> (индекс из list_faces) — на STA.</summary>
    public string CreateSketchOnFace(int faceIndex, string? name)
    {
        using ComScope g = new();
        ksPart part = g.Own<ksPart>(GetTopPart());
        ksEntity face = g.Own<ksEntity>(SelectFaceByIndex(part, faceIndex));
        return CreateSketchOn(part, face, name, null, null);
    }

    /// <summary>
    /// Замер надписи <paramref name="text"/> до размещения: строится в невидимом фрагменте в точке (0, 0),
    /// переводится в кривые и меряется; фрагмент закрывается без сохранения.
    /// </summary>
    public Task<TextMetrics> MeasureTextAsync(SketchEntity text, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            ArgumentNullException.ThrowIfNull(text);
            object raw = _session.Kompas.Document2D();
            if (raw is not ksDocument2D doc2d)
            {
                ReleaseCom(raw);
                throw new InvalidOperationException("Document2D() вернул не ksDocument2D — мерить надпись негде.");
            }
            ksDocumentParam? param = null;
            var created = false;
            try
            {
                param = NewParam<ksDocumentParam>(Kompas6Constants.StructType2DEnum.ko_DocumentParam);
                param.Init();
                param.type = DocTypeFragment;
                param.regime = DocRegimeBlind;
                if (!doc2d.ksCreateDocument(param))
                    throw new InvalidOperationException("ksCreateDocument(фрагмент) вернул FALSE — мерить надпись негде.");
                created = true;
                return TextCore(doc2d, (0d, 0d), text);
            }
            finally
            {
                // The blind fragment is never saved: it exists only for the measurement.
                if (created)
                {
                    try { doc2d.ksCloseDocument(); } catch (COMException) { }
                }
                ReleaseCom(param);
                ReleaseCom(doc2d);
            }
        }, ct);

    private SketchDescription DescribeDrawing(ksDocument2D editor, bool wasClosed)
    {
        var named = new Dictionary<int, (int Type, string Name)>();
        foreach (var (type, name) in DescribedTypes)
            foreach (var reference in ObjectsOfType(editor, type))
                named.TryAdd(reference, (type, name));

        var primitives = new List<SketchPrimitive>();
        var boxes = new List<(double MinX, double MinY, double MaxX, double MaxY)?>();
        foreach (var reference in ObjectsOfType(editor, AllObjects).Where(named.ContainsKey))
        {
            var box = GabaritOf(editor, reference);
            primitives.Add(Primitive(editor.reference, reference, named[reference], box));
            boxes.Add(box);
        }
        var (minX, minY, maxX, maxY, complete) = GabaritUnion(boxes);
        return new SketchDescription(primitives.Count, primitives, minX, minY, maxX, maxY, complete, wasClosed);
    }

    /// <summary>Примитив для сводки: отрезок, окружность, дуга и точка — своей геометрией, прочие — габаритом.</summary>
    private SketchPrimitive Primitive(int docRef, int reference, (int Type, string Name) kind,
        (double MinX, double MinY, double MaxX, double MaxY)? box)
    {
        static string F(double v) => Math.Round(v, 3) is var r && r == 0 ? "0" : r.ToString("0.###", CultureInfo.InvariantCulture);
        string P(double x, double y) => $"({F(x)}; {F(y)})";
        if (kind.Type is LineSegObj or CircleObj or ArcObj or PointObj)
        {
            var obj = DrawingObjectOf(docRef, reference);
            try
            {
                switch (obj)
                {
                    case KompasAPI7.ILineSegment line:
                        var type = line.Style switch
                        {
                            AxisLineStyle => "axis",
                            ConstructionLineStyle => "line (вспомогательный)",
                            _ => "line",
                        };
                        return new SketchPrimitive(type, $"{P(line.X1, line.Y1)} – {P(line.X2, line.Y2)}");
                    case KompasAPI7.ICircle circle:
                        return new SketchPrimitive("circle", $"центр {P(circle.Xc, circle.Yc)}, R{F(circle.Radius)}");
                    case KompasAPI7.IArc arc:
                        return new SketchPrimitive("arc", $"центр {P(arc.Xc, arc.Yc)}, R{F(arc.Radius)}, {P(arc.X1, arc.Y1)} → {P(arc.X2, arc.Y2)}");
                    case KompasAPI7.IPoint point:
                        return new SketchPrimitive("point", P(point.X, point.Y));
                }
            }
            finally { ReleaseCom(obj); }
        }
        return new SketchPrimitive(kind.Name, box is { } b ? $"габарит {P(b.MinX, b.MinY)} – {P(b.MaxX, b.MaxY)}" : "габарит не прочитан");
    }
}

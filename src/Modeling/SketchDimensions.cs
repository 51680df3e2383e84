namespace Kompas.Mcp.Core.Modeling;

using System.Globalization;
using System.Runtime.CompilerServices;

/// Размеры и связи эскиза: разбор входа, группы примитивов, закрепление и описание результата.
public static class SketchDimensions
{
    /// Точность совпадения вершин примитивов.
    public const double CoordinateError = 1e-4;

    /// Сколько звеньев у отрезка/прямоугольника/ломаной; у окружности 0.
    public static int SegmentCount(SketchEntity e) => e.Kind switch
    {
        SketchEntityKind.Line => 1,
        SketchEntityKind.Rectangle => 4,
        SketchEntityKind.Polyline => Math.Max(0, e.Points.Count - 1) + (e.Closed ? 1 : 0),
        _ => 0,
    };

    /// Окружность или дуга — у них один размерный радиус/диаметр, без сегментов.
    public static bool IsCurve(SketchEntity e) => e.Kind
        is SketchEntityKind.Circle or SketchEntityKind.Arc or SketchEntityKind.Arc3Points;

    /// Можно ставить ограничения (совпадение, симметрия) — у точки тоже, иначе точку к оси не посадить.
    public static bool IsConstrainable(SketchEntity e) => SegmentCount(e) > 0 || IsCurve(e) || e.Kind == SketchEntityKind.Point;

    /// entities — примитивы эскиза по порядку вызовов; без них обратная ссылка (entity) и проверка segment невозможны.
    public static IReadOnlyList<SketchDimension> Parse(
        IReadOnlyList<SketchDimensionInput>? inputs, IReadOnlyList<SketchEntity> entities)
    {
        if (inputs is null || inputs.Count == 0) return Array.Empty<SketchDimension>();
        ArgumentNullException.ThrowIfNull(entities);
        var result = new List<SketchDimension>(inputs.Count);
        // Два управляющих размера на одном объекте переопределяют эскиз; тест — на РАЗМЕЩЕНИИ, не на значении.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < inputs.Count; i++)
        {
            var d = inputs[i] ?? throw new ArgumentException($"dimensions[{i}]: пустой объект.", "dimensions");
            var where = $"dimensions[{i}]";
            var kind = ParseKind(d.Kind, where);
            if (kind == SketchDimensionKind.Tangent)
            {
                var tan = ParseTangent(d, entities, where);
                if (!seen.Add($"tangent {tan.Target} {tan.To}") || !seen.Add($"tangent {tan.To} {tan.Target}"))
                    throw new ArgumentException($"{where}: это касание уже задано выше.", "dimensions");
                result.Add(tan);
                continue;
            }
            if (kind is SketchDimensionKind.Coincident or SketchDimensionKind.Symmetric)
            {
                var cns = ParseConstraint(d, kind, entities, where);
                if (!seen.Add($"{kind} {cns.Target} {cns.To} {cns.Axis}"))
                    throw new ArgumentException($"{where}: это ограничение уже задано выше.", "dimensions");
                result.Add(cns);
                continue;
            }
            if (d.Axis is not null)
                throw new ArgumentException($"{where}: axis задаётся только у symmetric.", "dimensions");
            var value = ParameterInputs.Parse(d.Value
                ?? throw new ArgumentException($"{where}: не задан value — число или выражение от переменных детали.", "dimensions"),
                $"{where}.value");
            // Ноль допустим только у horizontal/vertical при to: «эти вершины на одной вертикали/горизонтали».
            if (!value.IsExpression && value.Value <= 0 && !(value.Value == 0 && d.To is not null
                && kind is SketchDimensionKind.Horizontal or SketchDimensionKind.Vertical))
                throw new ArgumentException($"{where}: размер должен быть > 0, задано {value}. Ноль допустим только у horizontal/vertical с to — это «на одной вертикали/горизонтали».", "dimensions");
            if (kind == SketchDimensionKind.Angle && !value.IsExpression && value.Value >= 180)
                throw new ArgumentException($"{where}: угол между отрезками — меньше 180°, задано {value}.", "dimensions");
            var dim = kind switch
            {
                SketchDimensionKind.Distance => ParseLineDistance(d, entities, where, value),
                SketchDimensionKind.Angle => ParseAngle(d, entities, where, value),
                _ when d.To is null => ParseSize(d, kind, entities, where, value),
                _ => ParseDistance(d, kind, entities, where, value),
            };
            var key = $"{(dim.Kind == SketchDimensionKind.Radius ? SketchDimensionKind.Diameter : dim.Kind)} " +
                (dim.Kind == SketchDimensionKind.Angle && string.CompareOrdinal(dim.Target.ToString(), dim.To!.ToString()) > 0
                    ? $"{dim.To} {dim.Target}" : $"{dim.Target} {dim.To}");
            if (!seen.Add(key))
                throw new ArgumentException($"{where}: этот размер уже задан выше — два управляющих размера на одном объекте переопределяют эскиз.", "dimensions");
            result.Add(dim);
        }
        for (var i = 0; i < inputs.Count; i++) if (inputs[i].FromFillet) result[i] = result[i] with { FromFillet = true };
        return result;
    }

    /// Размер одного примитива: длина стороны или звена, диаметр или радиус окружности/дуги.
    private static SketchDimension ParseSize(
        SketchDimensionInput d, SketchDimensionKind kind, IReadOnlyList<SketchEntity> entities, string where, ParameterInput value)
    {
        var e = Entity(entities, d.Entity, where);
        if (d.Point is not null) throw new ArgumentException($"{where}: point задаётся только вместе с to (расстояние между точками).", "dimensions");
        var typeName = TypeName(e);
        if (kind is SketchDimensionKind.Diameter or SketchDimensionKind.Radius)
        {
            if (!IsCurve(e)) throw new ArgumentException($"{where}: kind={Name(kind)} — у окружности или дуги, а примитив {d.Entity} — {typeName}.", "dimensions");
            if (d.Segment is not null and not 0) throw new ArgumentException($"{where}: segment у окружности/дуги не задаётся.", "dimensions");
            return new SketchDimension(kind, new SketchAnchor(d.Entity, 0, null), null, value);
        }
        var segmentIndex = ResolveSegment(e, kind, d.Segment, where, d.Entity);
        return new SketchDimension(kind, new SketchAnchor(d.Entity, segmentIndex, null), null, value);
    }

    /// Размер между двумя точками — точкой примитива и точкой другого примитива или началом координат.
    private static SketchDimension ParseDistance(
        SketchDimensionInput d, SketchDimensionKind kind, IReadOnlyList<SketchEntity> entities, string where, ParameterInput value)
    {
        if (kind is SketchDimensionKind.Diameter or SketchDimensionKind.Radius)
            throw new ArgumentException($"{where}: to задаётся у length | horizontal | vertical (расстояние) и angle, не у {Name(kind)}.", "dimensions");
        var from = PointAnchor(entities, d.Entity, d.Segment, d.Point, where, "");
        var to = Target(d.To!, entities, where);
        if (to.Ref is SketchRef.XAxis or SketchRef.YAxis)
            throw new ArgumentException($"{where}: расстояние до оси задаётся от начала координат — to:{{ref:\"origin\"}} с horizontal (до оси Y) или vertical (до оси X). Точку НА оси ставит kind=coincident.", "dimensions");
        if (from == to)
            throw new ArgumentException($"{where}: обе стороны размера — одна и та же точка {from}.", "dimensions");
        return new SketchDimension(kind, from, to, value);
    }

    /// Сторона в размере, совпадении, симметрии и касании — точка примитива или ссылка на ось/начало координат.
    private static SketchAnchor Target(SketchDimensionTargetInput to, IReadOnlyList<SketchEntity> entities, string where)
    {
        if (to.Ref is null)
        {
            if (to.Entity is not { } toEntity)
                throw new ArgumentException($"{where}: в to задайте entity (номер примитива) или ref.", "dimensions");
            return PointAnchor(entities, toEntity, to.Segment, to.Point, where, "to.");
        }
        if (to.Entity is not null || to.Segment is not null || to.Point is not null)
            throw new ArgumentException($"{where}: to.ref задаётся без entity, segment и point.", "dimensions");
        return SketchAnchor.Of(ParseRef(to.Ref, where, "to.ref"));
    }

    /// Ссылка на началo координат, ось X или Y эскиза.
    private static SketchRef ParseRef(string value, string where, string field, bool origin = true) =>
        value.Trim().ToLowerInvariant() switch
        {
            "origin" when origin => SketchRef.Origin,
            "xaxis" or "x" => SketchRef.XAxis,
            "yaxis" or "y" => SketchRef.YAxis,
            var other => throw new ArgumentException($"{where}: {field}=«{other}» неизвестна — {(origin ? "origin | xAxis | yAxis" : "x | y")}.", "dimensions"),
        };

    /// Ограничения совпадения и симметрии — значения нет, две точки и ничего больше.
    private static SketchDimension ParseConstraint(
        SketchDimensionInput d, SketchDimensionKind kind, IReadOnlyList<SketchEntity> entities, string where)
    {
        if (d.Value is not null)
            throw new ArgumentException($"{where}: у {Name(kind)} значения нет — это ограничение, а не размер.", "dimensions");
        if (d.To is null)
            throw new ArgumentException($"{where}: kind={Name(kind)} — задайте to: точку другого примитива" +
                (kind == SketchDimensionKind.Coincident ? " или ref (origin | xAxis | yAxis)." : "."), "dimensions");
        var target = PointAnchor(entities, d.Entity, d.Segment, d.Point, where);
        // Для совпадения to.point «curve» — точка на кривой целиком, а не на её вершине.
        var to = kind == SketchDimensionKind.Coincident && IsCurvePoint(d.To.Point)
            ? CurveTarget(d.To, entities, where) : Target(d.To, entities, where);
        if (to.Point == SketchPointKind.Curve && to.Entity == target.Entity && to.Segment == target.Segment)
            throw new ArgumentException($"{where}: точка на своей же кривой лежит и так.", "dimensions");
        if (target == to)
            throw new ArgumentException($"{where}: обе стороны — одна и та же точка {target}.", "dimensions");
        var fix = ParameterInputs.Parse(0, $"{where}.value");
        if (kind == SketchDimensionKind.Coincident)
        {
            if (d.Axis is not null) throw new ArgumentException($"{where}: axis задаётся только у symmetric.", "dimensions");
            return new SketchDimension(kind, target, to, fix);
        }
        if (to.IsRef) throw new ArgumentException($"{where}: symmetric — между двумя точками примитивов; to.ref здесь не годится.", "dimensions");
        if (d.Axis is null) throw new ArgumentException($"{where}: symmetric — задайте axis: x | y (ось эскиза).", "dimensions");
        return new SketchDimension(kind, target, to, fix) { Axis = ParseRef(d.Axis, where, "axis", origin: false) };
    }

    /// Расстояние от точки примитива до прямой отрезка, звена или стороны контура: сам отрезок — line | rectangle | polyline
    /// с тем же `segment`, что у угла.
    private static SketchDimension ParseLineDistance(
        SketchDimensionInput d, IReadOnlyList<SketchEntity> entities, string where, ParameterInput value)
    {
        var line = Entity(entities, d.Entity, where);
        if (SegmentCount(line) == 0)
            throw new ArgumentException($"{where}: kind=distance — от прямой отрезка (line, rectangle, polyline), а прим.{d.Entity} — {TypeName(line)}.", "dimensions");
        if (d.Point is not null)
            throw new ArgumentException($"{where}: у distance сторона entity — отрезок целиком, point не задаётся.", "dimensions");
        if (d.To is null)
            throw new ArgumentException($"{where}: kind=distance — задайте to: точку примитива или ref:\"origin\".", "dimensions");
        var point = Target(d.To, entities, where);
        if (point.Ref is SketchRef.XAxis or SketchRef.YAxis)
            throw new ArgumentException($"{where}: distance — от точки до прямой; расстояние до оси — horizontal/vertical от to:{{ref:\"origin\"}}.", "dimensions");
        var segmentIndex = ResolveSegment(line, SketchDimensionKind.Length, d.Segment, where, d.Entity);
        if (!point.IsRef && point.Entity == d.Entity && point.Segment == segmentIndex)
            throw new ArgumentException($"{where}: точка лежит на этом же отрезке — расстояние до своей прямой нулевое.", "dimensions");
        return new SketchDimension(SketchDimensionKind.Distance, new SketchAnchor(d.Entity, segmentIndex, null), point, value);
    }

    /// Касание двух кривых: вторая кривая — to.entity, у отрезка/ломаной — звено to.segment.
    private static SketchDimension ParseTangent(
        SketchDimensionInput d, IReadOnlyList<SketchEntity> entities, string where)
    {
        if (d.Value is not null)
            throw new ArgumentException($"{where}: у tangent значения нет — это ограничение.", "dimensions");
        if (d.Point is not null)
            throw new ArgumentException($"{where}: у tangent точек нет — касаются кривые целиком.", "dimensions");
        if (d.To is null)
            throw new ArgumentException($"{where}: kind=tangent — задайте to.entity второй кривой.", "dimensions");
        var from = CurveTarget(new SketchDimensionTargetInput { Entity = d.Entity, Segment = d.Segment }, entities, where);
        var to = CurveTarget(d.To, entities, where);
        if (to.Entity == from.Entity && to.Segment == from.Segment)
            throw new ArgumentException($"{where}: кривая не касается сама себя.", "dimensions");
        if (!IsCurve(entities[from.Entity]) && !IsCurve(entities[to.Entity]))
            throw new ArgumentException($"{where}: касание двух отрезков — это совпадение прямых; tangent ставят, когда хотя бы одна сторона — окружность или дуга.", "dimensions");
        return new SketchDimension(SketchDimensionKind.Tangent, from, to, ParameterInputs.Parse(0, $"{where}.value"));
    }

    /// to.point = «curve» — кривая целиком, а не её вершина.
    private static bool IsCurvePoint(string? point) =>
        string.Equals(point?.Trim(), "curve", StringComparison.OrdinalIgnoreCase);

    /// Кривая целиком: у окружности/дуги segment=0, у отрезка, прямоугольника и ломаной segment — номер звена.
    private static SketchAnchor CurveTarget(SketchDimensionTargetInput to, IReadOnlyList<SketchEntity> entities, string where)
    {
        if (to.Ref is not null || to.Entity is not { } en)
            throw new ArgumentException($"{where}: to.point=curve — у примитива: задайте to.entity.", "dimensions");
        var e = Entity(entities, en, where + ".to.entity");
        if (IsCurve(e))
        {
            if (to.Segment is not null and not 0) throw new ArgumentException($"{where}: to.segment у окружности/дуги не задаётся.", "dimensions");
            return new SketchAnchor(en, 0, SketchPointKind.Curve);
        }
        if (SegmentCount(e) == 0)
            throw new ArgumentException($"{where}: to.point=curve — на отрезке, звене, окружности или дуге, а прим.{en} — {TypeName(e)}.", "dimensions");
        var segment = to.Segment ?? 0;
        if (segment < 0 || segment >= SegmentCount(e))
            throw new ArgumentException($"{where}: to.segment {segment} вне [0; {SegmentCount(e) - 1}] у прим.{en}.", "dimensions");
        return new SketchAnchor(en, segment, SketchPointKind.Curve);
    }

    /// Угол между отрезками или между отрезком и осью эскиза.
    private static SketchDimension ParseAngle(
        SketchDimensionInput d, IReadOnlyList<SketchEntity> entities, string where, ParameterInput value)
    {
        if (d.To is null)
            throw new ArgumentException($"{where}: kind=angle — угол со вторым отрезком, задайте to.", "dimensions");
        if (d.Point is not null || d.To.Point is not null)
            throw new ArgumentException($"{where}: у angle точек нет — сторонами служат отрезки целиком.", "dimensions");
        var first = Entity(entities, d.Entity, where);
        if (d.To.Ref is not null)
        {
            if (d.To.Entity is not null || d.To.Segment is not null)
                throw new ArgumentException($"{where}: to.ref задаётся без entity и segment.", "dimensions");
            var axis = ParseRef(d.To.Ref, where, "to.ref", origin: false);
            if (first.Kind == SketchEntityKind.Rectangle)
                throw new ArgumentException($"{where}: angle на стороне прямоугольника не задаётся — его стороны параллельны осям. Наклонная сторона — ломаная (polyline) или отрезок.", "dimensions");
            var side = new SketchAnchor(d.Entity, ResolveSegment(first, SketchDimensionKind.Angle, d.Segment, where, d.Entity), null);
            return new SketchDimension(SketchDimensionKind.Angle, side, SketchAnchor.Of(axis), value);
        }
        if (d.To.Entity is not { } secondIndex)
            throw new ArgumentException($"{where}: kind=angle — задайте to.entity второго отрезка или to.ref оси (xAxis | yAxis).", "dimensions");
        var second = Entity(entities, secondIndex, where + ".to");
        if (first.Kind == SketchEntityKind.Rectangle || second.Kind == SketchEntityKind.Rectangle)
            throw new ArgumentException($"{where}: angle на стороне прямоугольника не задаётся — его углы прямые. Нужна наклонная сторона — нарисуйте контур ломаной (polyline) или отрезками.", "dimensions");
        var a = new SketchAnchor(d.Entity, ResolveSegment(first, SketchDimensionKind.Angle, d.Segment, where, d.Entity), null);
        var b = new SketchAnchor(secondIndex, ResolveSegment(second, SketchDimensionKind.Angle, d.To.Segment, where + ".to", secondIndex), null);
        if (a == b)
            throw new ArgumentException($"{where}: угол отрезка {a} с самим собой.", "dimensions");
        return new SketchDimension(SketchDimensionKind.Angle, a, b, value);
    }

    /// Точка примитива: point — start | end | center; segment — номер звена у прямоугольника и ломаной.
    private static SketchAnchor PointAnchor(
        IReadOnlyList<SketchEntity> entities, int index, int? segment, string? point, string where, string prefix = "")
    {
        var e = Entity(entities, index, where + "." + prefix + "entity");
        var typeName = TypeName(e);
        var kind = (point ?? "").Trim().ToLowerInvariant() switch
        {
            "" => IsCurve(e) ? SketchPointKind.Center : SketchPointKind.Start,
            "start" => SketchPointKind.Start,
            "end" => SketchPointKind.End,
            "center" => SketchPointKind.Center,
            var other => throw new ArgumentException($"{where}: {prefix}point=«{other}» неизвестна — start | end | center.", "dimensions"),
        };
        if (e.Kind == SketchEntityKind.Point)
        {
            if (segment is not null and not 0) throw new ArgumentException($"{where}: {prefix}segment у точки не задаётся.", "dimensions");
            return new SketchAnchor(index, Segment: 0, SketchPointKind.Center);
        }
        // Окружность и дуга — одна кривая целиком: center | start | end.
        if (IsCurve(e))
        {
            if (segment is not null and not 0) throw new ArgumentException($"{where}: {prefix}segment у окружности/дуги не задаётся.", "dimensions");
            if (e.Kind == SketchEntityKind.Circle && kind is not SketchPointKind.Center)
                throw new ArgumentException($"{where}: у окружности (прим.{index}) есть только center.", "dimensions");
            return new SketchAnchor(index, 0, kind);
        }
        var segmentCount = SegmentCount(e);
        if (segmentCount == 0)
            throw new ArgumentException($"{where}: {prefix}entity — у отрезка, прямоугольника, ломаной, окружности, дуги или точки, " +
                $"а примитив {index} — {typeName}.{AxisHint(e)}", "dimensions");
        if (kind is SketchPointKind.Center)
            throw new ArgumentException($"{where}: у {typeName} (прим.{index}) нет центра — start | end.", "dimensions");
        var seg = segment ?? 0;
        if (seg < 0 || seg >= segmentCount)
            throw new ArgumentException($"{where}: {prefix}segment={seg} вне 0…{segmentCount - 1} у примитива {index} ({typeName}).", "dimensions");
        return new SketchAnchor(index, seg, kind);
    }

    private static SketchEntity Entity(IReadOnlyList<SketchEntity> entities, int index, string where)
    {
        if (index < 0 || index >= entities.Count)
            throw new ArgumentException($"{where}: примитива {index} нет — в пакете их {entities.Count} (номера с 0).", "dimensions");
        return entities[index];
    }

    /// Короткое имя примитива для диагностики.
    private static string TypeName(SketchEntity e) => e.Kind.ToString().ToLowerInvariant();

    /// Подсказка для оси: точку к оси эскиза привязывают ссылкой to.ref, а не номером примитива.
    private static string AxisHint(SketchEntity e) => e.Kind != SketchEntityKind.Axis ? ""
        : " Ось вращения на базовой плоскости — это ось эскиза: привязывайтесь к ней to:{ref:\"xAxis\"|\"yAxis\"} (точка на оси — coincident) или horizontal/vertical от to:{ref:\"origin\"}.";

    private static string Name(SketchDimensionKind k) => k.ToString().ToLowerInvariant();

    private static SketchDimensionKind ParseKind(string kind, string where) => (kind ?? "").Trim().ToLowerInvariant() switch
    {
        "length" => SketchDimensionKind.Length,
        "horizontal" => SketchDimensionKind.Horizontal,
        "vertical" => SketchDimensionKind.Vertical,
        "diameter" => SketchDimensionKind.Diameter,
        "radius" => SketchDimensionKind.Radius,
        "angle" => SketchDimensionKind.Angle,
        "distance" => SketchDimensionKind.Distance,
        "coincident" => SketchDimensionKind.Coincident,
        "tangent" => SketchDimensionKind.Tangent,
        "symmetric" => SketchDimensionKind.Symmetric,
        var other => throw new ArgumentException($"{where}: kind=«{other}» неизвестен — length | horizontal | vertical | diameter | radius | angle | distance | coincident | tangent | symmetric.", "dimensions"),
    };

    /// Куда у этого примитива привязан размер: у ломаной номер звена обязателен, у прямоугольника по умолчанию —
    /// нижняя сторона, а для vertical — правая.
    private static int ResolveSegment(SketchEntity e, SketchDimensionKind kind, int? segment, string where, int index)
    {
        var segmentCount = SegmentCount(e);
        if (segmentCount == 0)
            throw new ArgumentException($"{where}: kind={Name(kind)} — у отрезка, прямоугольника или ломаной, " +
                $"а примитив {index} — {TypeName(e)}.{AxisHint(e)}", "dimensions");
        var seg = segment ?? (e.Kind == SketchEntityKind.Rectangle && kind == SketchDimensionKind.Vertical ? 1 : 0);
        if (segment is null && e.Kind == SketchEntityKind.Polyline)
            throw new ArgumentException($"{where}: у ломаной укажите segment — номер звена (0…{segmentCount - 1}).", "dimensions");
        if (seg < 0 || seg >= segmentCount)
            throw new ArgumentException($"{where}: segment={seg} вне 0…{segmentCount - 1} у примитива {index} ({TypeName(e)}).", "dimensions");
        return seg;
    }

    /// Концы примитива — вершины, которыми он может стыковаться с соседями.
    public static IEnumerable<(double X, double Y)> Endpoints(SketchEntity e)
    {
        switch (e.Kind)
        {
            case SketchEntityKind.Line or SketchEntityKind.Rectangle or SketchEntityKind.Polyline:
                foreach (var (from, to) in SegmentPoints(e)) { yield return from; yield return to; }
                break;
            case SketchEntityKind.Arc:
                yield return OnCircle(e, e.StartAngle);
                yield return OnCircle(e, e.EndAngle);
                break;
            case SketchEntityKind.Arc3Points when e.Points.Count >= 3:
                yield return e.Points[0];
                yield return e.Points[2];
                break;
        }
    }

    /// Те же размеры с новыми значениями, по порядку.
    public static IReadOnlyList<SketchDimension> WithValues(IReadOnlyList<SketchDimension> dims, IReadOnlyList<double> values) =>
        dims.Select((d, i) => d with { Value = d.Value with { Value = values[i] } }).ToList();

    /// Сторона отрезка идёт вдоль оси X или Y с точностью tolerance.
    public static bool IsAxisAligned(IReadOnlyList<SketchEntity> entities, SketchAnchor side, double tolerance)
    {
        if (side.IsRef || SegmentCount(entities[side.Entity]) == 0) return false;
        var (from, to) = SegmentPoints(entities[side.Entity])[side.Segment];
        return Math.Abs(to.Y - from.Y) < tolerance || Math.Abs(to.X - from.X) < tolerance;
    }

    public static IReadOnlyList<((double X, double Y) From, (double X, double Y) To)> SegmentPoints(SketchEntity e)
    {
        var p = e.Points;
        switch (e.Kind)
        {
            case SketchEntityKind.Line when p.Count >= 2:
                return [(p[0], p[1])];
            case SketchEntityKind.Rectangle when p.Count >= 2:
                var (a, b) = (p[0], p[1]);
                return
                [
                    ((a.X, a.Y), (b.X, a.Y)),
                    ((b.X, a.Y), (b.X, b.Y)),
                    ((b.X, b.Y), (a.X, b.Y)),
                    ((a.X, b.Y), (a.X, a.Y)),
                ];
            case SketchEntityKind.Polyline:
                var segments = new List<((double, double), (double, double))>();
                for (var i = 0; i + 1 < p.Count; i++) segments.Add((p[i], p[i + 1]));
                if (e.Closed && p.Count > 2) segments.Add((p[^1], p[0]));
                return segments;
        }
        return [];
    }

    private static (double X, double Y) OnCircle(SketchEntity e, double degrees)
    {
        var r = degrees * Math.PI / 180d;
        return (e.CenterX + e.Radius * Math.Cos(r), e.CenterY + e.Radius * Math.Sin(r));
    }

    /// Группы примитивов, сшитых общими концами; у примитивов без вершин (оси) группа -1.
    public static int[] Groups(IReadOnlyList<SketchEntity> entities, double tolerance = 1e-6)
    {
        var parent = Enumerable.Range(0, entities.Count).ToArray();
        int Root(int o) { while (parent[o] != o) o = parent[o] = parent[parent[o]]; return o; }
        var endpoints = new List<(int Entity, double X, double Y)>();
        for (var i = 0; i < entities.Count; i++)
            if (SegmentCount(entities[i]) > 0 || IsCurve(entities[i]) || entities[i].Kind == SketchEntityKind.Point)
                foreach (var (x, y) in Endpoints(entities[i])) endpoints.Add((i, x, y));
        for (var i = 0; i < endpoints.Count; i++)
            for (var j = i + 1; j < endpoints.Count; j++)
                if (endpoints[i].Entity != endpoints[j].Entity
                    && Math.Abs(endpoints[i].X - endpoints[j].X) <= tolerance
                    && Math.Abs(endpoints[i].Y - endpoints[j].Y) <= tolerance)
                    parent[Root(endpoints[i].Entity)] = Root(endpoints[j].Entity);
        var ids = new Dictionary<int, int>();
        var groups = new int[entities.Count];
        for (var i = 0; i < entities.Count; i++)
        {
            if (SegmentCount(entities[i]) == 0 && !IsCurve(entities[i]) && entities[i].Kind != SketchEntityKind.Point) { groups[i] = -1; continue; }
            var root = Root(i);
            if (!ids.TryGetValue(root, out var id)) ids[root] = id = ids.Count;
            groups[i] = id;
        }
        return groups;
    }

    /// Где закрепить эскиз — по одному примитиву в каждой группе, которую не двигают ни размеры, ни ссылки.
    /// Группа, привязанная размером к самой себе или углом к оси, закрепляется точкой, остальные — целиком.
    public static IReadOnlyList<SketchFix> EntitiesToFix(
        IReadOnlyList<SketchEntity> entities, int[] groups, IReadOnlyList<SketchDimension> dims)
    {
        var firstVisible = Array.FindIndex(groups, g => g >= 0);
        if (firstVisible < 0) return Array.Empty<SketchFix>();
        var referenced = ReferencedGroups(groups, dims);
        var loose = new HashSet<int>(referenced);
        var pointOnly = new HashSet<int>();
        for (var i = 0; i < dims.Count; i++)
        {
            if (dims[i].FromFillet) continue;
            var target = groups[dims[i].Target.Entity];
            if (dims[i].Kind == SketchDimensionKind.Angle && dims[i].To is { IsRef: true }) { pointOnly.Add(target); continue; }
            if (dims[i].To is { IsRef: true } || dims[i].Kind == SketchDimensionKind.Symmetric) continue;
            var to = dims[i].To;
            if (to is null || groups[to.Entity] == target) { pointOnly.Add(target); continue; }
            var toGroup = groups[to.Entity];
            var toAnchor = toGroup == groups[firstVisible] && !referenced.Contains(toGroup);
            if (dims[i].Kind is SketchDimensionKind.Coincident or SketchDimensionKind.Tangent
                && to.Point == SketchPointKind.Curve && toAnchor) { loose.Add(target); continue; }
            if (toAnchor) throw new ArgumentException(
                $"dimensions[{i}]: to указывает на опору (прим.{to.Entity} сшит с прим.{firstVisible}) — первый " + "примитив стоит на месте, двигать его нечем. Поменяйте стороны размера местами или поставьте первым в entities то, что должно стоять.", "dimensions");
            loose.Add(toGroup);
        }
        var result = new List<SketchFix>();
        var done = new HashSet<int>();
        for (var i = 0; i < entities.Count; i++)
        {
            var g = groups[i];
            if (g >= 0 && !loose.Contains(g) && done.Add(g)) result.Add(new SketchFix(g, i, !pointOnly.Contains(g)));
        }
        return result;
    }

    /// Группы, привязанные ссылкой на начало координат или ось либо симметрией.
    public static HashSet<int> ReferencedGroups(int[] groups, IReadOnlyList<SketchDimension> dims)
    {
        var referenced = new HashSet<int>();
        foreach (var d in dims)
        {
            if (d.To is { } to && to.IsRef && d.Kind != SketchDimensionKind.Angle) referenced.Add(groups[d.Target.Entity]);
            else if (d.Kind == SketchDimensionKind.Symmetric) { referenced.Add(groups[d.Target.Entity]); referenced.Add(groups[d.To!.Entity]); }
        }
        return referenced;
    }

    /// Сводка о закреплении эскиза.
    public static string DescribeAnchoring(IReadOnlyList<SketchFix> fixes, bool usesRefs)
    {
        if (fixes.Count == 0) return "";
        var list = string.Join(", ", fixes.Select(f => $"прим.{f.Entity}{(f.Rigid ? " целиком" : " точкой")}"));
        return " Закреплено там, где нарисовано: " + list + (usesRefs ? "." : " — к началу координат и осям эскиз не привязан.")
            + " Привязка к модели — размер или coincident с to:{ref:\"origin\"|\"xAxis\"|\"yAxis\"}, symmetric с axis: help(topic=\"sketch-dimensions\").";
    }

    /// Подсказка о стыке с малым изломом (меньше 1°), на котором касание не поставлено.
    public static string? NearTangentHint(int first, int second, double? kinkDegrees, double x = double.NaN, double y = double.NaN)
        => kinkDegrees is { } kink && kink < 1
           ? FormattableString.Invariant($"стык прим.{first}/прим.{second}{(double.IsFinite(x) ? $" в ({x:0.###}; {y:0.###})" : "")}: излом {kink:0.###}° — касание не поставлено; нужно — нарисуйте стык точно или задайте kind=tangent")
           : null;

    /// Излом на стыке в градусах; null, если направления не определены.
    public static double? JointKinkDegrees(double dx, double dy, double rx, double ry)
    {
        var denom = Math.Sqrt(dx * dx + dy * dy) * Math.Sqrt(rx * rx + ry * ry);
        return !double.IsFinite(denom) || denom < 1e-12 ? null
            : Math.Asin(Math.Min(1, Math.Abs(dx * rx + dy * ry) / denom)) * 180 / Math.PI;
    }

    /// Стык касательный: направление почти перпендикулярно радиусу, допуск зависит от размера стыка.
    public static bool IsTangentJoint(double dx, double dy, double rx, double ry, double radius)
        => double.IsFinite(dx) && double.IsFinite(dy) && double.IsFinite(rx) && double.IsFinite(ry) && double.IsFinite(radius)
        && Math.Sqrt(dx * dx + dy * dy) is var length
        && Math.Min(radius, length) is >= 1e-3 and var keep
        && length * Math.Sqrt(rx * rx + ry * ry) is var denom && double.IsFinite(denom) && denom >= 1e-12
        && Math.Clamp(0.0004 / keep, CoordinateError, 1e-3) is var limit
        && Math.Abs(dx * rx + dy * ry) / denom <= limit;

    /// Описание размеров эскиза и состояния его определённости.
    public static string Describe(
        IReadOnlyList<SketchDimension> dims, IReadOnlyList<(string Name, double? Value)> applied,
        SketchConstraintState? state = null) => dims.Count == 0 ? "" : DescribeValues(dims, applied, state) + DescribeState(state);

    public static string DescribeState(SketchConstraintState? state) => state switch
    {
        SketchConstraintState.Full => " Эскиз полностью определён: при смене переменных контур меняется только размерами.",
        SketchConstraintState.Under => " ⚠ Эскиз НЕДООПРЕДЕЛЁН: часть геометрии не задана ни размером, ни ограничением, и при смене переменной решатель вправе её сдвинуть или раздуть. Чего не хватает, КОМПАС внешнему клиенту не называет — обычно радиуса дуги, угла наклонного отрезка или положения примитива: help(topic=\"sketch-dimensions\").",
        SketchConstraintState.Redundant => " ⚠ В эскизе избыточные ограничения, которые КОМПАС не разрешил.",
        _ => "",
    };

    private static string DescribeValues(
        IReadOnlyList<SketchDimension> dims, IReadOnlyList<(string Name, double? Value)> applied, SketchConstraintState? state)
    {
        string Shown(SketchDimension k, double? value) => value is { } v
            ? v.ToString("G6", CultureInfo.InvariantCulture) + (k.Kind == SketchDimensionKind.Angle ? "°" : "")
            : "? (значение не прочиталось)";
        var withExpression = new List<string>();
        var numeric = new List<string>();
        var constraints = new List<string>();
        for (var i = 0; i < dims.Count; i++)
        {
            var k = dims[i];
            if (k.IsConstraint) { constraints.Add(k.Label); continue; }
            var (name, value) = applied[i];
            if (k.Value.IsExpression) withExpression.Add($"{k.Label}: {name} ← {k.Value.Expression} = {Shown(k, value)}");
            else numeric.Add(name + "=" + Shown(k, value));
        }
        var parts = new List<string>();
        if (withExpression.Count > 0) parts.Add(string.Join(", ", withExpression));
        if (numeric.Count > 0) parts.Add($"числами ({numeric.Count}): {string.Join(", ", numeric)}");
        if (constraints.Count > 0) parts.Add(state == SketchConstraintState.Full ? $"связей {constraints.Count}" : string.Join(", ", constraints));
        return " Размеры эскиза: " + string.Join("; ", parts) + ".";
    }
}

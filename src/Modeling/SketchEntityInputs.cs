/*
 * Turns sketch primitive inputs, plus an optional second list read from a file, into SketchEntity
 * objects, checking the required parameters for each type and rejecting zero-size geometry.
 * ParseList walks each list and sends fillet records into one shared list, leaving a placeholder
 * entity at their position so that indexes run continuously across both lists. ParseOne resolves
 * the type, converts points through SketchEntityExpressions.Number, validates per kind and fills
 * unset fields with defaults. The combined list and the fillets then go to SketchFillets.Apply,
 * and any ArgumentException is re-thrown with the input list name and position.
 */
namespace Kompas.Mcp.Core.Modeling;

public static class SketchEntityInputs
{
    /// <summary>Допустимые имена типов примитива — для сообщения об ошибке.</summary>
    private const string KnownTypes =
        "line | circle | rectangle | arc | arc3points | ellipse | polyline | polygon | spline | point | axis | text | fillet";

    /// <summary>Допуск, при котором ДВЕ заданные точки примитива считаются одной: разница координат
    /// меньше 1e-9 мм — это не размер, а ошибка набора.</summary>
    private const double CoincidenceTolerance = 1e-9;

    /// <summary>
    /// Разбирает <see cref="SketchEntityInput"/> во внутреннюю модель, проверяя обязательные параметры.
    /// Объект без type, опорных точек или обязательных параметров даёт ошибку с указанием его места во вводе.
    /// Записи type=fillet собираются отдельно и применяются к готовому списку примитивов.
    /// </summary>
    public static IReadOnlyList<SketchEntity> Parse(IReadOnlyList<SketchEntityInput> entities)
    {
        // Fillet records from the whole input land here, separate from the geometry, and are
        // applied once the entity list is complete.
        var fillets = new List<SketchFillet>();
        var linear = ParseList(entities, "entities", offset: 0, fillets);

        // The list passed on still contains the placeholders that stand in for fillet records.
        return SketchFillets.Apply(linear, fillets);
    }

    /// <summary>Как <see cref="Parse(IReadOnlyList{SketchEntityInput})"/>, но дополнительно читает примитивы
    /// из файла entitiesFile, если он задан; они добавляются после entities.</summary>
    public static IReadOnlyList<SketchEntity> Parse(IReadOnlyList<SketchEntityInput> entities, string? entitiesFile)
        => Parse(entities, string.IsNullOrWhiteSpace(entitiesFile)
            ? null
            : SketchEntityFile.Read(entitiesFile));

    /// <summary>Общий разбор: <paramref name="fileEntities"/> — примитивы из файла, они идут после
    /// <paramref name="entities"/>. Индексы записей файла сдвигаются на число примитивов в первом списке,
    /// чтобы нумерация была сквозной.</summary>
    public static IReadOnlyList<SketchEntity> Parse(
        IReadOnlyList<SketchEntityInput> entities, IReadOnlyList<SketchEntityInput>? fileEntities)
    {
        // The same fillet list is passed to both ParseList calls, so Apply sees fillets from
        // entities and from the file together.
        var fillets = new List<SketchFillet>();
        var listed = ParseList(entities, "entities", offset: 0, fillets);
        // With no file list this gives the same result as the single-list overload.
        if (fileEntities is null)
            return SketchFillets.Apply(listed, fillets);

        // The offset is the full count of the first list, placeholders included: with 3 records in
        // entities, file record 0 gets index 3.
        var fromFile = ParseList(fileEntities, "entitiesFile", offset: listed.Count, fillets);

        // Entities come first and file records second, matching the offset used above.
        var all = new List<SketchEntity>(listed.Count + fromFile.Count);
        all.AddRange(listed);
        all.AddRange(fromFile);

        return SketchFillets.Apply(all, fillets);
    }

    /// <summary>Разбирает список ввода; сквозной индекс — position + offset (имя source — для ошибок).</summary>
    private static IReadOnlyList<SketchEntity> ParseList(
        IReadOnlyList<SketchEntityInput>? entities, string source, int offset, List<SketchFillet> fillets)
    {
        // A null or empty list yields nothing, so an empty file adds no entries and leaves the
        // indexes unchanged.
        if (entities is null || entities.Count == 0)
            return [];

        var entity = new List<SketchEntity>(entities.Count);
        for (var i = 0; i < entities.Count; i++)
        {
            // A null record is rejected before the try block, so its message gets the source
            // prefix only once.
            var input = entities[i] ?? throw new ArgumentException($"{source}[{i}]: пустой объект.");
            try
            {
                if (IsFillet(input)) // скругление: запоминается со сквозным индексом, на его месте — заглушка.
                {
                    // Only the count of between is checked here; the two numbers are stored as
                    // given for Apply to resolve.
                    var between = input.Between;
                    if (between is null || between.Length != 2)
                        throw new ArgumentException("type=fillet требует between — ровно два номера примитивов.");
                    // A radius that yields no number counts as missing.
                    var radius = SketchEntityExpressions.Number(input.Radius, "radius")
                        ?? throw new ArgumentException("type=fillet требует параметр radius.");

                    // Index is the continuous position, while Where uses the local one: file
                    // record 1 with offset 3 gets Index 4 and Where "entitiesFile[1]".
                    fillets.Add(new SketchFillet(offset + i, between[0], between[1], radius, $"{source}[{i}]"));
                    // The placeholder keeps the output the same length as the input, so every
                    // later continuous index still points at its own record.
                    entity.Add(new SketchEntity { Kind = SketchEntityKind.Arc3Points }); // заглушка, см. Apply
                    continue;
                }

                entity.Add(ParseOne(input));
            }
            catch (ArgumentException ex)
            {
                // Only the message carries over, prefixed with its place in the input, for example
                // "entities[2]: type=line требует points…".
                throw new ArgumentException($"{source}[{i}]: {ex.Message}");
            }
        }

        return entity;
    }

    private static SketchEntity ParseOne(SketchEntityInput e)
    {
        // An unknown type throws here; "fillet" never arrives because ParseList diverts it first.
        var kind = ParseKind(e.Type);
        // Missing points count as an empty list, and a null point fails with "нет x" for its
        // position k.
        var points = (e.Points ?? [])
            .Select((p, k) =>
            {
                var px = SketchEntityExpressions.Number(p?.X, $"points[{k}].x") ?? throw new ArgumentException($"points[{k}]: нет x.");
                var py = SketchEntityExpressions.Number(p?.Y, $"points[{k}].y") ?? throw new ArgumentException($"points[{k}]: нет y.");

                return (px, py);
            })
            .ToList();

        // Each kind checks only its own required inputs; fields it does not use are still copied
        // below with defaults.
        switch (kind)
        {
            case SketchEntityKind.Line:
            case SketchEntityKind.Axis:
                RequirePoints(points, 2, kind, "начало и конец");
                // Both coordinates must lie within the tolerance for the two ends to count as one
                // point.
                if (Coincide(points[0], points[1]))
                    throw new ArgumentException($"type={Name(kind)}: начало и конец совпадают ({points[0].Item1}; {points[0].Item2}) — " +
                                                "нулевой отрезок не строится.");
                break;
            case SketchEntityKind.Rectangle:
                RequirePoints(points, 2, kind, "два противоположных угла");
                // Either axis alone is enough to reject: corners (0,0) and (10,0) differ by 0 in Y
                // and give a zero-height rectangle.
                if (Math.Abs(points[0].Item1 - points[1].Item1) < CoincidenceTolerance || Math.Abs(points[0].Item2 - points[1].Item2) < CoincidenceTolerance)
                    throw new ArgumentException("type=rectangle: углы совпадают по X или по Y — прямоугольник нулевой ширины/высоты не строится, углы должны быть противоположными.");
                break;
            case SketchEntityKind.Arc3Points:
                // Only the count of three points is checked here.
                RequirePoints(points, 3, kind, "начало, промежуточную точку на дуге и конец");
                break;
            case SketchEntityKind.Point:
                RequirePoints(points, 1, kind, "одну точку");
                break;
            case SketchEntityKind.Polyline:
                RequirePoints(points, 2, kind, "список точек");
                // Only neighbouring points are compared: (0,0),(5,0),(0,0) passes this loop.
                for (var i = 1; i < points.Count; i++)
                    if (Coincide(points[i - 1], points[i]))
                        throw new ArgumentException($"type=polyline: точки [{i - 1}] и [{i}] совпадают " +
                                                    $"({points[i].Item1}; {points[i].Item2}) — нулевой сегмент не строится, уберите дубль.");
                // Requires more than two points: closed (0,0),(5,0),(5,5),(0,0) is rejected, while
                // a two-point loop back is already caught by the loop above.
                if (e.Closed == true && points.Count > 2 && Coincide(points[0], points[^1]))
                    throw new ArgumentException("type=polyline с closed=true замыкается сам: последняя точка повторяет первую — уберите её, замыкающий сегмент строится автоматически.");
                break;
            case SketchEntityKind.Spline:
                RequirePoints(points, 2, kind, "список точек");
                break;
            case SketchEntityKind.Circle:
                RequireCenter(e, kind);
                // Radius goes through the object overload, which requires that an expression
                // actually yields a number.
                Require(e.Radius, "radius", kind);
                break;
            case SketchEntityKind.Arc:
                RequireCenter(e, kind);
                Require(e.Radius, "radius", kind);
                Require(e.StartAngle, "startAngle", kind);
                Require(e.EndAngle, "endAngle", kind);
                break;
            case SketchEntityKind.Ellipse:
                RequireCenter(e, kind);
                // The half-axes are nullable values, so the generic overload checks only that they
                // are present.
                Require(e.SemiMajor, "semiMajor", kind);
                Require(e.SemiMinor, "semiMinor", kind);
                break;
            case SketchEntityKind.Polygon:
                RequireCenter(e, kind);
                Require(e.Radius, "radius", kind);
                Require(e.VertexCount, "vertexCount", kind);
                break;
            case SketchEntityKind.Text:
                RequirePoints(points, 1, kind, "точку вставки (левый край базовой линии)");
                // IsNullOrEmpty lets a whitespace-only string pass.
                if (string.IsNullOrEmpty(e.Text))
                    throw new ArgumentException("type=text требует параметр text (непустую строку).");
                Require(e.Height, "height", kind);
                break;
        }

        // construction допустим только у line, circle, arc, arc3points и polyline;
        // у остальных типов флаг даёт ошибку, а не пропускается молча.
        if (e.Construction == true)
        {
            // This check runs after the per-kind checks, so missing parameters are reported before
            // a misplaced construction flag.
            var constructionApplies = kind switch
            {
                SketchEntityKind.Line or SketchEntityKind.Circle or SketchEntityKind.Arc
                    or SketchEntityKind.Arc3Points or SketchEntityKind.Polyline => true,
                _ => false,
            };

            if (!constructionApplies)
                throw new ArgumentException($"type={kind.ToString().ToLowerInvariant()}: construction=true — только у line, circle, arc, arc3points и polyline.");
        }

        // Numeric inputs are evaluated again for storage; unset values become 0, except
        // CounterClockwise and Inscribed, which default to true, and WidthFactor, which defaults
        // to 1. A failing align value also surfaces as ArgumentException.
        return new SketchEntity
        {
            Kind = kind,
            Points = points,
            CenterX = OptionalNumber(e.CenterX, "centerX") ?? 0,
            CenterY = OptionalNumber(e.CenterY, "centerY") ?? 0,
            Radius = OptionalNumber(e.Radius, "radius") ?? 0,
            StartAngle = OptionalNumber(e.StartAngle, "startAngle") ?? 0,
            EndAngle = OptionalNumber(e.EndAngle, "endAngle") ?? 0,
            SemiMajor = e.SemiMajor ?? 0,
            SemiMinor = e.SemiMinor ?? 0,
            Angle = e.Angle ?? 0,
            VertexCount = e.VertexCount ?? 0,
            Closed = e.Closed ?? false,
            Construction = e.Construction ?? false,
            CounterClockwise = e.CounterClockwise ?? true,
            Inscribed = e.Inscribed ?? true,
            Text = e.Text,
            FontName = e.FontName,
            Height = e.Height ?? 0,
            WidthFactor = e.WidthFactor ?? 1,
            Bold = e.Bold ?? false,
            Italic = e.Italic ?? false,
            Align = TextAligns.Parse(e.Align, "align"),
            VAlign = TextAligns.ParseVertical(e.VAlign, "vAlign"),
        };
    }

    /// <summary>type равен «fillet» — скругление между двумя примитивами, без своей геометрии.</summary>
    private static bool IsFillet(SketchEntityInput e)
        => string.Equals((e.Type ?? "").Trim(), "fillet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case and surrounding spaces are ignored, and rect and arc3 are accepted as aliases; a null
    /// type becomes "" and lands in the error branch.
    /// </summary>
    private static SketchEntityKind ParseKind(string? type) => (type ?? "").Trim().ToLowerInvariant() switch
    {
        "line" => SketchEntityKind.Line,
        "circle" => SketchEntityKind.Circle,
        "rect" or "rectangle" => SketchEntityKind.Rectangle,
        "arc" => SketchEntityKind.Arc,
        "arc3" or "arc3points" => SketchEntityKind.Arc3Points,
        "ellipse" => SketchEntityKind.Ellipse,
        "polyline" => SketchEntityKind.Polyline,
        "polygon" => SketchEntityKind.Polygon,
        "spline" => SketchEntityKind.Spline,
        "point" => SketchEntityKind.Point,
        "axis" => SketchEntityKind.Axis,
        "text" => SketchEntityKind.Text,
        _ => throw new ArgumentException($"неизвестный тип примитива '{type}'. Допустимо: {KnownTypes}."),
    };

    /// <summary>
    /// The difference must be strictly below the tolerance: 1e-10 counts as the same point, 1e-9
    /// does not.
    /// </summary>
    private static bool Coincide((double X, double Y) a, (double X, double Y) b)
        => Math.Abs(a.X - b.X) < CoincidenceTolerance && Math.Abs(a.Y - b.Y) < CoincidenceTolerance;

    /// <summary>
    /// Only a lower bound is enforced, so extra points are kept.
    /// </summary>
    private static void RequirePoints(IReadOnlyList<(double, double)> points, int min, SketchEntityKind kind, string what)
    {
        if (points.Count < min)
            throw new ArgumentException($"type={Name(kind)} требует points — {what} (минимум {min}), передано {points.Count}.");
    }

    private static void RequireCenter(SketchEntityInput e, SketchEntityKind kind)
    {
        Require(e.CenterX, "centerX", kind);
        Require(e.CenterY, "centerY", kind);
    }

    /// <summary>
    /// Presence check for value-typed parameters; no expression is evaluated.
    /// </summary>
    private static void Require<T>(T? value, string name, SketchEntityKind kind) where T : struct
    {
        if (value is null)
            throw new ArgumentException($"type={Name(kind)} требует параметр {name}.");
    }

    /// <summary>Обязательный параметр примитива — число или выражение; проверяется, что из него
    /// получается значение.</summary>
    private static void Require(object? value, string name, SketchEntityKind kind)
    {
        if (SketchEntityExpressions.Number(value, name) is null)
            throw new ArgumentException($"type={Name(kind)} требует параметр {name}.");
    }

    private static string Name(SketchEntityKind kind) => kind == SketchEntityKind.Arc3Points
        ? "arc3points" : kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Returns null when the raw value gives no number, and the callers above substitute their
    /// defaults.
    /// </summary>
    internal static double? OptionalNumber(object? raw, string name) => SketchEntityExpressions.Number(raw, name);
}

/*
 * Tests the rules applied to sketch input. Entity and dimension JSON, `entitiesFile` reading,
 * fillets and contour cleanup are checked by calling the parsers and geometry helpers directly,
 * with no server. The distance transform behind silhouette measurement is checked against brute
 * force and a hand-built dumbbell raster. Auxiliary-plane and point-list validation, the handle
 * grammar and rib sides are also covered. Two tests go through a part server (`PartAsync`,
 * `Sketch`, imported statically) to check that dimensions place a sketch and that failed calls
 * leave nothing behind.
 */
using System.Text.Json;
using Kompas.Mcp.Core.Modeling;
using static Kompas.Mcp.Tests.FeatureJobsTests;
using static Kompas.Mcp.Tests.SketchJobsTests;

namespace Kompas.Mcp.Tests;

/// <summary>Правила классов эскиза: ввод примитивов (JSON и entitiesFile),
/// поле расстояний силуэта, сторона ребра; размер от начала координат, откат неудавшегося эскиза.</summary>
public sealed class SketchRulesTests : IDisposable
{
    /// <summary>
    /// A per-instance folder for the `entitiesFile` tests.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("sketch-rules-").FullName;

    public void Dispose()
    {
        // Only IO and access errors are swallowed, so a failed cleanup does not fail a test that
        // already passed.
        try { Directory.Delete(_temp, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Web defaults read camelCase property names case-insensitively and accept numbers written as
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task DimensionsFromTheOriginPlaceTheRectangle()
    {
        await using var server = await PartAsync();
        // `@ref` is needed because `ref` is a C# keyword; the object becomes the `"ref": "origin"`
        // target of the horizontal and vertical dimensions.
        var origin = new { @ref = "origin" };
        var id = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "XOY", entities = new[] { Rectangle(10, 5, 50, 35) },
            dimensions = new object[]
            {
                new { entity = 0, kind = "length", segment = 0, value = 40 }, new { entity = 0, kind = "length", segment = 1, value = 30 },
                new { entity = 0, kind = "horizontal", to = origin, value = 12 }, new { entity = 0, kind = "vertical", to = origin, value = 7 },
            },
        }));

        var described = await server.OkAsync("sketch_describe", new { sketchId = id });
        Assert.Contains("\"geometry\": \"(12; 7) – (52; 7)\"", described);
        // Two sizes plus two offsets from the origin leave the rectangle no freedom, so the sketch
        // reports itself fully defined.
        Assert.Contains("Эскиз полностью определён", described);
    }

    [Fact]
    public async Task RefusedEntityOrNameLeavesNoSketchBehind()
    {
        await using var server = await PartAsync();
        // The negative radius is rejected after the sketch was started, so the reply says the
        // sketch of this call was removed from the tree.
        var refused = await server.FailAsync("sketch_create", new
        {
            plane = "XOY", offset = 10, entities = new[] { new { type = "circle", centerX = 0, centerY = 0, radius = -1 } },
        });
        Assert.Contains("Эскиз этого вызова удалён из дерева", refused);
        // No handle from the failed call survives in the build session.
        Assert.Equal("Живых объектов в сессии построения сейчас нет.", await server.OkAsync("build_handles"));
        // A 101-character name exceeds the 100-character limit.
        Assert.Contains("Имя операции длиннее 100 символов",
            await server.FailAsync("sketch_create", new { plane = "XOY", offset = 10, name = new string('Э', 101) }));
        // Both calls used `offset = 10`, yet no offset plane remains in the model tree, so the
        // plane is rolled back with the sketch.
        Assert.DoesNotContain("Смещённая плоскость", await server.OkAsync("describe_model", new { sections = "tree" }));
    }

    [Fact]
    public void EntityInputJsonTakesNumbersAndNumericStringsAndKeepsDefaults()
    {
        // The numbers "5", "90" and "10.5" arrive as strings and are still read as numbers.
        var inputs = JsonSerializer.Deserialize<SketchEntityInput[]>("""
            [{"type":"arc","centerX":"5","centerY":2,"radius":3,"startAngle":0,"endAngle":"90"},
             {"type":"line","points":[{"x":0,"y":0},{"x":"10.5","y":0}],"construction":true}]
            """, Web)!;

        var entities = SketchEntityInputs.Parse(inputs);

        var arc = entities[0];
        Assert.Equal((SketchEntityKind.Arc, 5d, 2d, 3d, 90d), (arc.Kind, arc.CenterX, arc.CenterY, arc.Radius, arc.EndAngle));
        // `counterClockwise` is absent from the JSON, so this checks its default.
        Assert.True(arc.CounterClockwise);
        Assert.Equal([(0d, 0d), (10.5, 0d)], entities[1].Points);
        Assert.True(entities[1].Construction);
    }

    [Fact]
    public void EntitiesFileEntriesFollowTheRequestAndFilletsReachAcrossBoth()
    {
        // The file's entries are appended after the request's. The request line is index 0, the
        // file's line is 1 and the fillet is 2, so `between [0, 1]` spans both sources.
        var file = Path.Combine(_temp, "more.json");
        File.WriteAllText(file, """
            [{"type":"line","points":[{"x":10,"y":0},{"x":10,"y":10}]},
             {"type":"fillet","between":[0,1],"radius":2}]
            """);
        var request = new[] { new SketchEntityInput { Type = "line", Points = [new SketchPoint(0, 0), new SketchPoint(10, 0)] } };

        var entities = SketchEntityInputs.Parse(request, file);

        Assert.Equal(3, entities.Count);
        // A radius-2 fillet at the corner (10, 0) trims the first line's end from x = 10 to 8 and
        // the second line's start from y = 0 to 2.
        Assert.Equal(8, entities[0].Points[1].X, 9);
        Assert.Equal(2, entities[1].Points[0].Y, 9);
        Assert.Equal(new SketchFilletOf(0, 1, 2), entities[2].FilletOf);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("""{"type":"line"}""")]
    [InlineData("[{\"type\":")]
    public void EntitiesFileThatIsMissingOrNotAnArrayIsRejectedByName(string? content)
    {
        // The null case writes nothing, so the file is missing; the other two cases are an object
        // instead of an array and JSON cut off mid-token.
        var file = Path.Combine(_temp, "entities.json");
        if (content is not null) File.WriteAllText(file, content);

        var error = Assert.Throws<ArgumentException>(() => SketchEntityFile.Read(file));

        // Every failure is reported against the `entitiesFile` parameter and names the file path.
        Assert.Equal("entitiesFile", error.ParamName);
        Assert.Contains(file, error.Message);
    }

    [Fact]
    public void DistanceFieldMatchesBruteForceWithTheBorderOutside()
    {
        // The fixed seed makes the roughly 80 % filled mask the same on every run.
        var random = new Random(5);
        const int w = 23, h = 17;
        var mask = new byte[w * h];
        // 1 marks a pixel inside the silhouette and 0 marks one outside.
        for (var i = 0; i < mask.Length; i++) mask[i] = (byte)(random.NextDouble() < 0.8 ? 1 : 0);

        var field = DistanceTransform.Compute(mask, w, h);

        for (var i = 0; i < mask.Length; i++)
        {
            int x = i % w, y = i / w;
            // The nearest outside pixel may be a virtual one just beyond the raster edge.
            var best = (double)Math.Min(Math.Min(x + 1, w - x), Math.Min(y + 1, h - y));
            for (var j = 0; j < mask.Length; j++)
                if (mask[j] == 0) best = Math.Min(best, Math.Sqrt(Math.Pow(j % w - x, 2) + Math.Pow(j / w - y, 2)));
            // Outside pixels hold 0, and inside pixels hold the distance to the nearest outside
            // pixel centre minus 0.5, measured to the pixel edge. A pixel touching an outside
            // neighbour therefore holds 0.5.
            Assert.Equal(mask[i] == 0 ? 0 : best - 0.5, field[i], 4);
        }
    }

    /// <summary>Два блока 9×9 с перемычкой 10×3 между ними и отдельная точка 2×2.</summary>
    private static (float[] Field, int Width, int Height) Dumbbell()
    {
        // The blocks cover x 1–9 and 20–28 over rows 1–9, the bridge covers x 10–19 over rows 4–6,
        // and the speck covers x 31–32 over rows 1–2. Row 0, column 0 and the last row stay empty
        // so every shape has an outside border.
        const int w = 34, h = 11;
        var mask = new byte[w * h];
        void Fill(int x0, int x1, int y0, int y1)
        {
            for (var y = y0; y <= y1; y++) for (var x = x0; x <= x1; x++) mask[y * w + x] = 1;
        }
        Fill(1, 9, 1, 9);
        Fill(20, 28, 1, 9);
        Fill(10, 19, 4, 6);
        Fill(31, 32, 1, 2);
        return (DistanceTransform.Compute(mask, w, h), w, h);
    }

    [Fact]
    public void RegionsSkipSpecksBelowTheMinimum()
    {
        var (field, w, h) = Dumbbell();

        // With a minimum of 9, the 4-pixel speck is dropped and one region of 81 + 81 + 30 = 192
        // pixels remains. Its peak of 4.5 is a block centre, 5 pixels from the empty rows 0 and
        // 10, minus 0.5.
        Assert.Equal([new DistanceRegion(192, 4.5f)], DistanceTransform.Regions(field, w, h, 9));
        // Lowering the minimum to 1 lets the speck count as a second region.
        Assert.Equal(2, DistanceTransform.Regions(field, w, h, 1).Count);
    }

    [Fact]
    public void NeckIsTheSaddleWhereTheSilhouetteSplits()
    {
        var (field, w, h) = Dumbbell();

        var neck = DistanceTransform.FindNeck(field, w, h, 1.0, 9);

        Assert.NotNull(neck);
        // The bridge's middle row 5 is 2 pixels from the empty rows 3 and 7, so its value is 2 −
        // 0.5 = 1.5.
        Assert.Equal(1.5f, neck.HalfWidth);
        Assert.Equal(5, neck.Index / w);
        Assert.InRange(neck.Index % w, 10, 19);
        // Erosion at 1.0 keeps the bridge's middle row (1.5) and so one component; at 1.5 that row
        // goes too and the blocks separate. At 4.5 nothing is left, so a pixel survives only above
        // the threshold.
        Assert.Equal(1, DistanceTransform.Erode(field, w, h, 1.0, 9).Components);
        Assert.Equal(2, DistanceTransform.Erode(field, w, h, 1.5, 9).Components);
        Assert.Equal(new ErosionResult(0, 0), DistanceTransform.Erode(field, w, h, 4.5, 1));
    }

    [Fact]
    public void ABlockWithoutBridgesHasNoNeck()
    {
        // A solid 12×6 block has no narrowing, so no neck is reported.
        var mask = Enumerable.Repeat((byte)1, 12 * 6).ToArray();

        Assert.Null(DistanceTransform.FindNeck(DistanceTransform.Compute(mask, 12, 6), 12, 6, 1.0, 9));
    }

    [Fact]
    public void SilhouetteMeasureFindsTheBarOfADumbbellContour()
    {
        // Two 10×10 squares joined by a 10×2 bar give an area of 100 + 100 + 20 = 220, an
        // inscribed radius of 5 (half a square) and a narrowest width of 2 (the bar).
        var outline = new (double X, double Y)[] { (0, 0), (10, 0), (10, 4), (20, 4), (20, 0), (30, 0), (30, 10), (20, 10), (20, 6), (10, 6), (10, 10), (0, 10) };
        var entities = new[] { new SketchEntity { Kind = SketchEntityKind.Polyline, Points = outline, Closed = true } };

        var measured = SilhouetteMeasure.Measure(entities, resolution: 0.05);

        Assert.Equal(220, measured.Area, 0);
        Assert.Equal(5, measured.InscribedRadius, 1);
        Assert.Equal(2, measured.NarrowWidth!.Value, 1);
        Assert.Equal(1, measured.Regions);
    }

    [Theory]
    [InlineData("Left")]
    [InlineData("down")]
    public void RibSideCheckAcceptsWhatRibSideMaps(string side) => SketchGeometry.RequireSide(side);

    [Fact]
    public void RibSideCheckRejectsOtherSides() =>
        Assert.Throws<ArgumentException>(() => SketchGeometry.RequireSide("sideways"));

    // ——— правила работ эскиза ———

    private static IReadOnlyList<SketchEntity> Entities(string json) =>
        SketchEntityInputs.Parse(JsonSerializer.Deserialize<SketchEntityInput[]>(json, Web)!);

    /// <summary>
    /// Builds a plain two-point line for the cleanup, outline and dimension tests.
    /// </summary>
    private static SketchEntity Line(double x1, double y1, double x2, double y2) =>
        new() { Kind = SketchEntityKind.Line, Points = [(x1, y1), (x2, y2)] };

    [Theory]
    [InlineData("""{"type":"blob"}""", "неизвестный тип примитива 'blob'")]
    [InlineData("""{"type":"line","points":[{"x":1,"y":1},{"x":1,"y":1}]}""", "начало и конец совпадают")]
    [InlineData("""{"type":"rectangle","points":[{"x":0,"y":0},{"x":0,"y":5}]}""", "углы совпадают по X или по Y")]
    [InlineData("""{"type":"polyline","closed":true,"points":[{"x":0,"y":0},{"x":5,"y":0},{"x":5,"y":5},{"x":0,"y":0}]}""", "замыкается сам")]
    [InlineData("""{"type":"text","points":[{"x":0,"y":0}],"height":5}""", "требует параметр text")]
    [InlineData("""{"type":"point","construction":true,"points":[{"x":0,"y":0}]}""", "construction=true — только у")]
    [InlineData("""{"type":"fillet","between":[0],"radius":1}""", "ровно два номера")]
    [InlineData("""{"type":"line","points":[{"x":"W","y":0},{"x":1,"y":1}]}""", "выражение «W» здесь не вычисляется")]
    public void EntityInputIsRejectedWithItsPlaceAndCause(string entity, string cause)
    {
        // Wrapping one entity in an array puts it at index 0, so every message must start with
        // `entities[0]: `. The "W" case shows that expressions are not evaluated in entity
        // coordinates.
        var error = Assert.Throws<ArgumentException>(() => Entities($"[{entity}]"));
        Assert.StartsWith("entities[0]: ", error.Message);
        Assert.Contains(cause, error.Message);
    }

    [Fact]
    public void FilletTrimsBothNeighboursToTheTangentPointsAndOwesItsDimensions()
    {
        // The fillet's centre is (8, 2), and its middle point sits at 45° from it, so x = 8 +
        // 2·cos 45° = 10 − 2 + √2.
        var entities = Entities("""
            [{"type":"line","points":[{"x":0,"y":0},{"x":10,"y":0}]},
             {"type":"line","points":[{"x":10,"y":0},{"x":10,"y":10}]},
             {"type":"fillet","between":[0,1],"radius":2}]
            """);

        Assert.Equal(8, entities[0].Points[1].X, 9);
        Assert.Equal(2, entities[1].Points[0].Y, 9);
        var arc = entities[2];
        Assert.Equal(SketchEntityKind.Arc3Points, arc.Kind);
        Assert.Equal(10 - 2 + Math.Sqrt(2), arc.Points[1].X, 9);
        // Given no dimensions, `WithDimensions` adds what the fillet needs: a tangency to each
        // neighbour and its radius.
        var owed = SketchFillets.WithDimensions(entities, []);
        Assert.Equal(["tangent", "tangent", "radius"], owed.Select(d => d.Kind));
    }

    [Theory]
    [InlineData("""{"entity":0,"kind":"length","value":0}""", "размер должен быть > 0")]
    [InlineData("""{"entity":0,"kind":"angle","value":190,"to":{"ref":"xAxis"}}""", "меньше 180°")]
    [InlineData("""{"entity":0,"kind":"length"}""", "не задан value")]
    [InlineData("""{"entity":0,"kind":"length","value":5,"axis":"x"}""", "axis задаётся только у symmetric")]
    [InlineData("""{"entity":0,"kind":"bulge","value":5}""", "bulge")]
    public void DimensionInputIsCheckedAgainstTheEntities(string dimension, string cause)
    {
        // One horizontal 10 mm line is the only target; the rows reject a zero value, an angle of
        // 180° or more, a missing value, `axis` on a non-symmetric kind and an unknown kind.
        var entities = new[] { Line(0, 0, 10, 0) };
        var inputs = JsonSerializer.Deserialize<SketchDimensionInput[]>($"[{dimension}]", Web)!;

        var error = Assert.Throws<ArgumentException>(() => SketchDimensions.Parse(inputs, entities));
        Assert.Contains("dimensions[0]", error.Message);
        Assert.Contains(cause, error.Message);
    }

    [Fact]
    public void SecondDrivingDimensionOnTheSameObjectIsRejected()
    {
        // The second length on the same line is refused as a duplicate even though its value is
        // the expression "W"; the error names index 1.
        var inputs = JsonSerializer.Deserialize<SketchDimensionInput[]>(
            """[{"entity":0,"kind":"length","value":5},{"entity":0,"kind":"length","value":"W"}]""", Web)!;
        var error = Assert.Throws<ArgumentException>(() => SketchDimensions.Parse(inputs, [Line(0, 0, 10, 0)]));
        Assert.Contains("dimensions[1]: этот размер уже задан выше", error.Message);
    }

    [Fact]
    public void CleanupDropsAShortPieceAndExtendsItsNeighboursToMeet()
    {
        // The piece from (10, 0) to (10.05, 0.05) is about 0.07 long, below the 0.1 minimum, and
        // is dropped. The line along y = 0 and the line along x = 10.05 are then extended to meet
        // at (10.05, 0).
        var construction = Line(0, 0, 5, 5) with { Construction = true };
        var result = ContourCleanup.Apply([Line(0, 0, 10, 0), construction, Line(10, 0, 10.05, 0.05), Line(10.05, 0.05, 10.05, 10)], 0.1);

        // The count falls from 4 to 3, the construction line included.
        Assert.Equal((4, 3), (result.Before, result.After));
        Assert.Equal((10.05, 0d), result.Entities[0].Points[1]);
        Assert.Equal((10.05, 0d), result.Entities[1].Points[0]);
        // The construction line is not merged into the contour; the very same object ends up last
        // in the result.
        Assert.Same(construction, result.Entities[^1]);
        Assert.StartsWith("Чистка контура (minSegment=0.1 мм): примитивов 4 → 3", result.Describe());
    }

    [Fact]
    public void OutlinesCloseLoopsAndTheCrossingOfABowTieIsFound()
    {
        // Four lines meeting end to end within 0.01 form one closed loop with no open chains and
        // no self-crossing.
        var square = ContourGeometry.Outlines(ContourGeometry.Read(
            [Line(0, 0, 10, 0), Line(10, 0, 10, 10), Line(10, 10, 0, 10), Line(0, 10, 0, 0)]), 0.01);
        Assert.Single(square.Loops);
        Assert.Empty(square.Open);
        Assert.Null(ContourGeometry.FindCrossing(square.Loops));

        // The bow tie's diagonals from (0, 0) to (10, 10) and from (10, 0) to (0, 10) cross at (5,
        // 5).
        var bowTie = ContourGeometry.Outlines(ContourGeometry.Read(
            [Line(0, 0, 10, 10), Line(10, 10, 10, 0), Line(10, 0, 0, 10), Line(0, 10, 0, 0)]), 0.01);
        var crossing = ContourGeometry.FindCrossing(bowTie.Loops);
        Assert.Equal((5d, 5d), (Math.Round(crossing!.Value.X, 6), Math.Round(crossing.Value.Y, 6)));

        var open = ContourGeometry.Outlines(ContourGeometry.Read([Line(0, 0, 10, 0), Line(10, 0, 10, 10)]), 0.01);
        // A chain of two lines that never returns to its start is reported with its entity indexes
        // and the loose end.
        Assert.StartsWith("примитивы [0, 1]: конец (10, 10) не сходится", Assert.Single(open.Open));
    }

    [Fact]
    public void SilhouetteRefusesTextAndMeasuresAHoleAsPartOfTheArea()
    {
        var text = TextMeasureInput.For("A", 5);
        // Text has no outline here, so measuring it fails and points to `measure_text` instead.
        Assert.Contains("measure_text", Assert.Throws<ArgumentException>(() => SilhouetteMeasure.Measure([text])).Message);

        var plate = SilhouetteMeasure.Measure(
            [new SketchEntity { Kind = SketchEntityKind.Rectangle, Points = [(0, 0), (40, 20)] },
             new SketchEntity { Kind = SketchEntityKind.Circle, CenterX = 20, CenterY = 10, Radius = 5 }], resolution: 0.05);
        // The 40×20 plate with a radius-5 hole gives 800 − 25π ≈ 721.5 within 1, and two loops.
        Assert.Equal(800 - Math.PI * 25, plate.Area, tolerance: 1);
        Assert.Equal(2, plate.Loops);
    }

    /// <summary>
    /// Each row pairs a validation call with the message fragment its `ArgumentException` must
    /// contain. Among them, a Z axis on the XOY plane, a −180° angle that gives back the base
    /// plane, three collinear points, points only 0.001 apart and a zero offset are rejected.
    /// </summary>
    public static TheoryData<Action, string> AuxPlaneChecks => new()
    {
        { () => SketchAuxPlane.ParseAxis("W"), "Неизвестная ось «W»" },
        { () => SketchAuxPlane.ParseAxis("edge:-1"), "не может быть отрицательным" },
        { () => SketchAuxPlane.ValidateAxis(BasePlane.XOY, new AuxPlaneAxis(AuxAxisKind.Z)), "перпендикулярна плоскости XOY" },
        { () => SketchAuxPlane.ValidateAngle(new ParameterInput(-180, null)), "даёт саму базовую плоскость" },
        { () => SketchAuxPlane.ValidatePoints([new(0, 0, 0), new(5, 0, 0), new(10, 0, 0)]), "лежат на одной прямой" },
        { () => SketchAuxPlane.ValidatePoints([new(0, 0, 0), new(0, 0, 0.001), new(10, 0, 0)]), "точки [0] и [1] совпадают" },
        { () => SketchAuxPlane.CheckAngleInputs(false, true, true, false), "задайте plane" },
        { () => SketchAuxPlane.CheckAngleInputs(true, true, true, true), "offset и planeAngle вместе не работают" },
        { () => SketchAuxPlane.CheckOffsetBase(true, false, true), "offset задан вместе с planePoints" },
        { () => SketchOffsetPlane.Validate(new ParameterInput(0, null)), "Смещение 0" },
    };

    [Theory]
    [MemberData(nameof(AuxPlaneChecks))]
    public void AuxPlaneInputsAreCheckedBeforeKompasIsAsked(Action check, string cause) =>
        Assert.Contains(cause, Assert.Throws<ArgumentException>(check).Message);

    [Fact]
    public void AuxPlaneAcceptsEdgeAxesAndGivesTheNormalOfThreePoints()
    {
        // Spaces around the kind and the number are ignored.
        Assert.Equal(new AuxPlaneAxis(AuxAxisKind.Edge, 5), SketchAuxPlane.ParseAxis(" edge: 5 "));
        // (4, 0, 0) × (0, 3, 0) = (0, 0, 12), which normalises to (0, 0, 1).
        Assert.Equal(new Point3d(0, 0, 1), SketchAuxPlane.NormalOf(new(0, 0, 0), new(4, 0, 0), new(0, 3, 0)));
    }

    [Fact]
    public void PointListsKeepOrderAndRejectEmptyOrInfinitePoints()
    {
        // A null list parses to an empty list rather than failing.
        Assert.Empty(Point3dInputs.Parse(null));
        Assert.Equal([new Point3d(1, 2, 3)], Point3dInputs.Parse([new Point3dInput { X = 1, Y = 2, Z = 3 }]));
        // The null entry is reported by its index, 1.
        Assert.Contains("Точка [1] пустая", Assert.Throws<ArgumentException>(() => Point3dInputs.Parse([new(), null!], "planePoints")).Message);
        Assert.Contains("Точка [0]: координаты должны быть конечными",
            Assert.Throws<ArgumentException>(() => Point3dInputs.Parse([new() { X = double.NaN }])).Message);
    }

    [Theory]
    [InlineData("42", "Адресация по числовым id заменена хендлами: sketchId=42")]
    [InlineData("\"42\"", "Адресация по числовым id заменена хендлами")]
    [InlineData("""["sk_7c1e5aa3f1_1_2"]""", "sk_7c1e5aa3f1_1_2")]
    [InlineData("""{"id":"sk_7c1e5aa3f1_1_2"}""", "sk_7c1e5aa3f1_1_2")]
    [InlineData("null", "Параметр sketchId не задан")]
    public void HandleInputTakesOneStringAndExplainsEverythingElse(string json, string cause)
    {
        // `Clone` detaches the element from the `JsonDocument`, which is disposed at the end of
        // the test. `ThrowsAny` also accepts exceptions derived from `ArgumentException`.
        using var doc = JsonDocument.Parse(json);
        Assert.Contains(cause, Assert.ThrowsAny<ArgumentException>(() => BuildHandleInputs.Parse(doc.RootElement.Clone(), "sketchId")).Message);
    }

    /// <summary>
    /// Valid handles have an `sk` or `op` prefix and four underscore-separated parts; outer spaces
    /// are trimmed, while a missing part, a sign or another prefix fails.
    /// </summary>
    [Theory]
    [InlineData("sk_7c1e5aa3f1_1_2", true)]
    [InlineData(" op_ab_3_14 ", true)]
    [InlineData("sk_7c1e5aa3f1_1", false)]
    [InlineData("sk_7c1e5aa3f1_1_+2", false)]
    [InlineData("xx_7c1e5aa3f1_1_2", false)]
    public void HandleGrammarIsStrict(string text, bool valid) => Assert.Equal(valid, BuildHandles.TryParse(text, out _));
}

/*
 * Tests drive the server's sketch tools through ServerHarness and check the text of each reply.
 * Each test gets a fresh harness with a part named Плита, then calls tools such as sketch_create,
 * sketch_update, sketch_describe, sketch_aux_plane, measure_text and build_handles with anonymous
 * objects as arguments. OkAsync is used where a call must succeed and FailAsync where it must
 * fail, so both normal replies and error wording are pinned with Assert.Contains, Matches or
 * Equal. Rectangle, Point and Sketch come from FeatureJobsTests through the static using, and
 * Sketch's result is passed back as sketchId.
 */
using static Kompas.Mcp.Tests.FeatureJobsTests;

namespace Kompas.Mcp.Tests;

/// <summary>Работы эскиза через сервер: создание на плоскостях, наполнение с размерами и чисткой, описание,
/// вспомогательная плоскость, замеры, хендлы сессии построения.</summary>
public sealed class SketchJobsTests
{
    /// <summary>
    /// Two-point line entity in the argument shape the sketch tools take: type "line" plus a points
    /// array.
    /// </summary>
    private static object Line(double x1, double y1, double x2, double y2) =>
        new { type = "line", points = new[] { Point(x1, y1), Point(x2, y2) } };

    /// <summary>
    /// Every test here needs an open part document first; the caller owns the returned harness and
    /// disposes it with await using.
    /// </summary>
    internal static async Task<ServerHarness> PartAsync()
    {
        var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", name = "Плита" });
        return server;
    }

    [Fact]
    public async Task SketchesStandOnBaseOffsetAndAngledPlanes()
    {
        await using var server = await PartAsync();
        var onBase = await server.OkAsync("sketch_create", new
        {
            plane = "XOY",
            entities = new object[] { Rectangle(0, 0, 80, 40), new { type = "circle", centerX = 20, centerY = "10+10", radius = 5 } },
        });
        // The pattern pins one-based numbering across all entities in order: the rectangle takes
        // #1–#4 and the circle #5. centerY, given as the expression "10+10", must be accepted.
        Assert.Matches(@"^Эскиз sk_\w+ на плоскости XOY\. Примитивы \(2\): rectangle #1, #2, #3, #4; circle #5\.$", onBase);

        var offset = await server.OkAsync("sketch_create", new
        {
            plane = "XOZ", offset = 10,
            entities = new object[] { Line(0, 0, 50, 0), Line(50, 0, 50, 30), new { type = "fillet", between = new[] { 0, 1 }, radius = 5 } },
        });
        Assert.Contains("на плоскости XOZ, смещение 10 мм.", offset);
        // The fillet between zero-based entities 0 and 1 comes back as a third primitive of type
        // arc3points.
        Assert.Contains("arc3points #3", offset);

        var angled = await server.OkAsync("sketch_create", new
        {
            plane = "XOY", planeAngle = 30, planeAxis = "X",
            entities = new object[] { new { type = "arc", centerX = 0, centerY = 0, radius = 10, startAngle = 0, endAngle = 90 } },
        });
        // The expected normal is the Z axis turned 30° about X: (0; −sin 30°; cos 30°) = (0; −0.5;
        // 0.866).
        Assert.Contains("под углом 30° к XOY вокруг оси X. Нормаль эскиза (0; -0.5; 0.866)", angled);
    }

    [Fact]
    public async Task SketchUpdateDrivesADimensionByAVariableAndCleansShortPieces()
    {
        await using var server = await PartAsync();
        // The variable must exist before sketch_update, because the horizontal dimension takes its
        // value from W.
        await server.OkAsync("set_variable", new { variables = new[] { new { name = "W", expression = "60" } } });
        var id = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY" }));

        // W = 60 replaces the drawn width of 50. With the end (50; 0) kept, the start moves to 50
        // − 60 = −10, which the describe check below expects. The vertical value 20 replaces the
        // drawn height of 30.
        var dimensioned = await server.OkAsync("sketch_update", new
        {
            sketchId = id, entities = new[] { Rectangle(0, 0, 50, 30) },
            dimensions = new object[] { new { entity = 0, kind = "horizontal", value = "W" }, new { entity = 0, kind = "vertical", value = 20 } },
        });
        // On adding, the rectangle counts as one entity, but on removal its four sides count
        // separately (see the next update).
        Assert.Contains("удалено 0, добавлено 1", dimensioned);
        Assert.Contains("horizontal прим.0: v1 ← W = 60", dimensioned);
        Assert.Contains("Эскиз полностью определён", dimensioned);
        // Стоит конец первой стороны (50; 0) — размер двигает её начало.
        Assert.Contains("\"geometry\": \"(-10; 0) – (50; 0)\"", await server.OkAsync("sketch_describe", new { sketchId = id }));

        // The second line, from (10; 0) to (10.05; 0.05), is about 0.071 mm long, below minSegment
        // 0.1, so cleanup drops it and 4 primitives become 3.
        var cleaned = await server.OkAsync("sketch_update", new
        {
            sketchId = id, minSegment = 0.1,
            entities = new[] { Line(0, 0, 10, 0), Line(10, 0, 10.05, 0.05), Line(10.05, 0.05, 10.05, 10), Line(10.05, 10, 0, 0) },
        });
        // Прежние 4 стороны и 2 размера удалены, после чистки добавлено 3 отрезка.
        Assert.Contains("удалено 6, добавлено 3", cleaned);
        Assert.Contains("Чистка контура (minSegment=0.1 мм): примитивов 4 → 3", cleaned);
    }

    [Fact]
    public async Task CleanupKeepsTheCallersNumbersForDimensions()
    {
        await using var server = await PartAsync();
        // The second piece, from (30; 0) to (30.3; 0.2), is √0.13 ≈ 0.36 mm long, below minSegment
        // 1, so cleanup removes it.
        object[] outline = [Line(0, 0, 30, 0), Line(30, 0, 30.3, 0.2), Line(30.3, 0.2, 30.3, 20), Line(30.3, 20, 0, 20), Line(0, 20, 0, 0)];
        var id = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "XOY", minSegment = 1, entities = outline, dimensions = new[] { new { entity = 3, kind = "length", value = 50 } },
        }));
        // Dimension entity 3 still means the caller's fourth line, not the primitive now at index
        // 3. Length 50 with the start (30.3; 20) kept puts the end at 30.3 − 50 = −19.7.
        Assert.Contains("\"geometry\": \"(30.3; 20) – (-19.7; 20)\"", await server.OkAsync("sketch_describe", new { sketchId = id }));
        // A dimension on the piece that cleanup removed fails the whole sketch_create and names
        // the dimension's index.
        Assert.Contains("dimensions[0]: примитив 1 убран чисткой контура (minSegment=1 мм)", await server.FailAsync("sketch_create", new
        {
            plane = "XOY", minSegment = 1, entities = outline, dimensions = new[] { new { entity = 1, kind = "length", value = 5 } },
        }));
    }

    [Fact]
    public async Task UnderDefinedNotesFollowThePrimitivesUncounted()
    {
        await using var server = await PartAsync();
        var created = await server.OkAsync("sketch_create", new
        {
            plane = "XOY", dimensions = new[] { new { entity = 0, kind = "length", value = 20 } },
            entities = new object[] { Line(0, 0, 20, 0), new { type = "arc3points", points = new[] { Point(20, 0), Point(27.1, 2.8581), Point(30.0995, 9.8995) } } },
        });
        // The note about the kink at the joint follows the primitive list, and the count stays
        // (2).
        Assert.Contains("Примитивы (2): line #1; arc3points #2. стык прим.0/прим.1 в (20; 0): излом 0.573°", created);
    }

    [Fact]
    public async Task SketchDescribeListsPrimitivesBoxContourAndState()
    {
        await using var server = await PartAsync();
        var id = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "YOZ", entities = new object[] { Rectangle(0, 0, 80, 40), Line(0, 50, 10, 50) },
        }));

        var described = await server.OkAsync("sketch_describe", new { sketchId = id });

        // Four rectangle sides plus the extra line give 5.
        Assert.Contains("\"total\": 5", described);
        Assert.Contains("\"geometry\": \"(80; 0) – (80; 40)\"", described);
        // maxY comes from the extra line at y = 50, above the rectangle's top at 40.
        Assert.Contains("\"maxY\": 50", described);
        // The two open ends are those of the free line; the rectangle adds none.
        Assert.Contains("\"openEnds\": 2", described);
        Assert.Contains("\"wasClosed\": true", described);
        // Nothing is dimensioned here, so the state is under-defined.
        Assert.Contains("НЕДООПРЕДЕЛЁН", described);
    }

    [Fact]
    public async Task SketchDescribeLeavesConstructionLinesAndArcsOutOfTheContour()
    {
        await using var server = await PartAsync();
        var id = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "XOY",
            entities = new object[]
            {
                Rectangle(0, 0, 40, 20), new { type = "line", construction = true, points = new[] { Point(-10, 10), Point(50, 10) } },
                new { type = "arc", construction = true, centerX = 20, centerY = 10, radius = 30, startAngle = 0, endAngle = 90 },
            },
        }));
        var described = await server.OkAsync("sketch_describe", new { sketchId = id });
        // Only the rectangle's four sides count. The construction line's free ends add nothing to
        // openEnds.
        Assert.Contains("\"segments\": 4", described);
        Assert.Contains("\"openEnds\": 0", described);
    }

    [Fact]
    public async Task AuxPlaneSketchAnswersWithItsNormalAndChecksItsInputs()
    {
        await using var server = await PartAsync();
        var created = await server.OkAsync("sketch_aux_plane", new { plane = "XOY", planeAngle = 90, planeAxis = "Y" });
        // Turning the Z axis 90° about Y gives (1; 0; 0).
        Assert.Matches(@"^Эскиз sk_\w+ на плоскости под углом 90° к XOY вокруг оси Y\. Нормаль эскиза \(1; 0; 0\)", created);
        // An angle without an axis is rejected, not defaulted.
        Assert.Contains("planeAngle задан без planeAxis", await server.FailAsync("sketch_aux_plane", new { plane = "XOY", planeAngle = 45 }));
    }

    [Fact]
    public async Task MeasureTextGivesTheGlyphBoxAndMeasuresASilhouette()
    {
        await using var server = await PartAsync();
        // For "AB" at height 10 the glyph box spans 14 × 10 mm from the origin.
        Assert.Equal("надпись «AB» — глифы X 0.00…14.00, Y 0.00…10.00 (14.00 × 10.00 мм), ширина ячейки 14.00 мм",
            await server.OkAsync("measure_text", new { text = "AB", height = 10 }));
        // With center and middle alignment, the same 14 × 10 box is centred on (0; 0).
        Assert.Contains("глифы X -7.00…7.00, Y -5.00…5.00", await server.OkAsync("sketch_create", new
        {
            plane = "XOY",
            entities = new object[] { new { type = "text", points = new[] { new { x = 0, y = 0 } }, text = "AB", height = 10, align = "center", vAlign = "middle" } },
        }));
        var silhouette = await server.OkAsync("measure_text", new
        {
            entities = new object[] { Rectangle(0, 0, 80, 40), new { type = "circle", centerX = 20, centerY = 20, radius = 5 } },
        });
        // The circle (20 ± 5) lies inside the 80 × 40 rectangle: two closed contours forming one
        // region.
        Assert.Contains("замкнутых контуров 2, несвязанных областей 1", silhouette);
    }

    [Fact]
    public async Task BuildHandlesAreListedAndDroppedWhenTheDocumentSwitches()
    {
        await using var server = await PartAsync();
        var id = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Rectangle(0, 0, 5, 5) } }));
        Assert.Equal($"Живые хендлы сессии: {id}.", await server.OkAsync("build_handles"));

        // Creating another document drops the session's handles, so the earlier sketch id stops
        // working.
        await server.OkAsync("document_create", new { type = "part", name = "Плита" });

        Assert.Equal("Живых объектов в сессии построения сейчас нет.", await server.OkAsync("build_handles"));
        Assert.Contains($"Хендл «{id}» здесь не действует", await server.FailAsync("sketch_describe", new { sketchId = id }));
    }

    [Fact]
    public async Task OpenContourAndUnknownEntityTypeComeBackAsTheCodeOwnErrors()
    {
        await using var server = await PartAsync();
        // The two lines run from (0; 0) to (10; 10) and never return to the start, so there is no
        // silhouette.
        Assert.Contains("Контур не замкнут, а силуэт есть только у замкнутого",
            await server.FailAsync("measure_text", new { entities = new[] { Line(0, 0, 10, 0), Line(10, 0, 10, 10) } }));
        // An unknown type is reported by name and fails the whole call.
        Assert.Contains("неизвестный тип примитива 'blob'",
            await server.FailAsync("sketch_create", new { plane = "XOY", entities = new[] { new { type = "blob" } } }));
    }
}

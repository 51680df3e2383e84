/*
 * Drives part-modelling tools end to end through ServerHarness. Each test starts a server, builds
 * geometry with sketch_create and feature tools, then checks handles, messages and the volume the
 * server reports after each operation. The helpers shape anonymous objects into the JSON arguments
 * the tools take, and pull sk_/op_ handles and the last reported volume out of reply text.
 * PlateAsync and HoleAsync build the shared 100×60×10 plate and Ø10 through holes. Expected
 * volumes are worked out by hand from the geometry and compared with a relative tolerance of 1e-3.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Kompas.Mcp.Tests;

/// <summary>Операции дерева через сервер: выдавливание и вырез, вращение, кинематика, сечения, скругление и фаска,
/// оболочка, уклон, ребро, массивы и зеркала, удаление, переименование, исключение, перестроение, фрагменты.</summary>
public sealed class FeatureJobsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory for saved parts and fragments; Dispose
    /// removes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-features").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Property names of these anonymous objects become the JSON keys the tools read, so renaming a
    /// parameter here changes the request.
    /// </summary>
    internal static object Point(double x, double y) => new { x, y };

    internal static object Rectangle(double x1, double y1, double x2, double y2) =>
        new { type = "rectangle", points = new[] { Point(x1, y1), Point(x2, y2) } };

    internal static object Circle(double x, double y, double r) => new { type = "circle", centerX = x, centerY = y, radius = r };

    /// <summary>
    /// A handle is a prefix, a hex part and two numbers; Regex.Match gives the first hit, or an
    /// empty string when the reply has none.
    /// </summary>
    internal static string Sketch(string text) => Regex.Match(text, @"sk_[0-9a-f]+_\d+_\d+").Value;

    internal static string Op(string text) => Regex.Match(text, @"op_[0-9a-f]+_\d+_\d+").Value;

    /// <summary>Объём из сводки авто-проверки («объём 59214.6 мм³»).</summary>
    internal static double Volume(string text) =>
        double.Parse(Regex.Matches(text, @"объём (\d+(?:\.\d+)?) мм³")[^1].Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>Объёмы — с допуском в тысячную долю: пересечения дуг считаются по хордам.</summary>
    internal static void Near(double expected, double actual) =>
        Assert.InRange(actual, expected - Math.Abs(expected) * 1e-3, expected + Math.Abs(expected) * 1e-3);

    /// <summary>Деталь с плитой 100×60×10 по центру начала координат; хендлы эскиза и выдавливания.</summary>
    internal static async Task<(ServerHarness Server, string Sketch, string Plate)> PlateAsync()
    {
        // The caller receives the harness and owns its disposal, which is why every test binds it
        // with await using.
        var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", name = "Плита" });
        var sketch = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Rectangle(-50, -30, 50, 30) } }));
        var plate = await server.OkAsync("extrude", new { sketchId = sketch, depth = 10 });
        // 100 × 60 × 10 = 60000 mm³ is checked up front, so every later volume in the tests is a
        // known change from this base.
        Near(60000, Volume(plate));
        return (server, sketch, Op(plate));
    }

    /// <summary>Сквозное отверстие Ø10 в (x, y); хендл выреза.</summary>
    internal static async Task<string> HoleAsync(ServerHarness server, double x, double y)
    {
        // Radius 5 makes a Ø10 hole of area 25π; cut through the 10 mm plate it removes 250π mm³.
        var sketch = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Circle(x, y, 5) } }));
        return Op(await server.OkAsync("extrude", new { sketchId = sketch, cut = true, throughAll = true }));
    }

    [Fact]
    public async Task ExtrudeGrowsAPrismUpToAFaceAndAsAThinWall()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        // The variable t = 2 is later passed by name as thinThickness, so expressions are accepted
        // where numbers are.
        await server.OkAsync("set_variable", new { variables = new[] { new { name = "t", expression = "2" } } });
        // The circle sits at offset 10, on the plate's top, so the wall grows upward from the
        // existing body.
        var ring = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", offset = 10, entities = new[] { Circle(0, 0, 10) } }));
        var thin = await server.OkAsync("extrude", new { sketchId = ring, depth = 15, thinThickness = "t", thinSide = "inward" });
        Assert.Contains("Толщина стенки 2", thin);
        // An inward wall of 2 on radius 10 leaves a ring between radii 8 and 10, giving π(10² −
        // 8²)·15 = π·36·15 on top of the plate.
        Near(60000 + Math.PI * (100 - 64) * 15, Volume(thin));

        var top = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", offset = 40, entities = new[] { Circle(30, 0, 5) } }));
        // Extruding backward from height 40 up to face 1 adds π·25·30, a column 30 long, which
        // ends at z = 10, the plate's top.
        var until = await server.OkAsync("extrude", new { sketchId = top, untilFace = 1, forward = false });
        Near(Volume(thin) + Math.PI * 25 * 30, Volume(until));
        Assert.Contains("Тел: 1", until);
    }

    [Fact]
    public async Task CutThroughAllRemovesTheHole()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        var sketch = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Circle(0, 0, 5) } }));
        var cut = await server.OkAsync("extrude", new { sketchId = sketch, cut = true, throughAll = true });
        Near(60000 - Math.PI * 250, Volume(cut));
        Assert.DoesNotContain("⚠", cut);
        // A boss from the same circle with depth 10 refills the hole exactly, so the volume
        // returns to 60000.
        var boss = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Circle(0, 0, 5) } }));
        Near(60000, Volume(await server.OkAsync("extrude", new { sketchId = boss, depth = 10 })));
    }

    [Fact]
    public async Task RevolveTurnsARectangleAboutTheAxisIntoATube()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        // The rectangle spans x 10…20 beside an axis on x = 0, so a full turn gives a tube with
        // volume π(20² − 10²)·30.
        var sketch = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "XOY",
            entities = new object[] { Rectangle(10, 0, 20, 30), new { type = "axis", points = new[] { Point(0, 0), Point(0, 30) } } },
        }));
        var tube = await server.OkAsync("revolve", new { sketchId = sketch });
        Near(Math.PI * (400 - 100) * 30, Volume(tube));
        var half = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "XOY",
            entities = new object[] { Rectangle(10, 0, 15, 30), new { type = "axis", points = new[] { Point(0, 0), Point(0, 30) } } },
        }));
        // A half turn of the x 10…15 strip cuts half of π(15² − 10²)·30 out of the tube's inner
        // part.
        var cut = await server.OkAsync("revolve", new { sketchId = half, angle = 180, cut = true });
        Near(Volume(tube) - Math.PI * (225 - 100) * 30 / 2, Volume(cut));
    }

    [Fact]
    public async Task SweepMovesTheProfileAlongThePath()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        var profile = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Circle(0, 0, 5) } }));
        // The path runs 50 mm on a plane perpendicular to the profile's plane, so the sweep is a
        // cylinder of volume π·25·50.
        var path = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "XOZ", entities = new[] { new { type = "line", points = new[] { Point(0, 0), Point(0, -50) } } },
        }));
        var swept = await server.OkAsync("sweep", new { profileId = profile, pathId = path });
        Near(Math.PI * 25 * 50, Volume(swept));
        // Passing one sketch as both profile and path is rejected before anything is built.
        Assert.Contains("Профиль и траектория должны быть разными", await server.FailAsync("sweep", new { profileId = profile, pathId = profile }));
    }

    [Fact]
    public async Task LoftJoinsSectionsInOrder()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        var low = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Rectangle(0, 0, 20, 20) } }));
        var high = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", offset = 30, entities = new[] { Rectangle(0, 0, 20, 20) } }));
        // Two 20×20 squares 30 apart give a straight prism, 20·20·30 = 12000.
        var loft = await server.OkAsync("loft", new { sketchIds = new[] { low, high } });
        // The success reply is pretty-printed JSON with "handle" as its first key.
        Assert.StartsWith("{\n  \"handle\": \"op_", loft);
        Near(12000, Volume(loft));
        // The same sketch given twice counts as one section, so the loft is refused for having
        // fewer than two.
        Assert.Contains("минимум 2 сечения", await server.FailAsync("loft", new { sketchIds = new[] { low, low } }));
    }

    [Fact]
    public async Task FilletAndChamferTakeEdgesByIndexAndByPoint()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        // (−50, −30, 5) lies on the plate's vertical corner edge, 10 long. A radius-5 fillet
        // removes (1 − π/4)·25 per unit length of that edge.
        var fillet = await server.OkAsync("fillet_edge", new { radius = 5, x = -50, y = -30, z = 5 });
        Near(60000 - 25 * (1 - Math.PI / 4) * 10, Volume(fillet));
        // (0, 30, 10) lies on the top long edge of length 100; a 2×2 chamfer removes 2·2/2·100 =
        // 200.
        var chamfer = await server.OkAsync("chamfer_edge", new { distance = 2, points = new[] { new { x = 0, y = 30, z = 10 } } });
        Near(Volume(fillet) - 2 * 100, Volume(chamfer));
        Assert.Contains("Индекс ребра вне диапазона", await server.FailAsync("chamfer_edge", new { distance = 1, edgeIndex = 999 }));
        // Giving an edge index together with point coordinates is an error rather than a choice
        // between them.
        Assert.Contains("задан несколькими способами сразу (edgeIndex, x, y, z)", await server.FailAsync("fillet_edge", new { radius = 1, edgeIndex = 0, x = 1 }));
    }

    [Fact]
    public async Task ShellHollowsThePlateAndDraftRecordsItself()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        // Removing face 1 with wall 2 hollows out a cavity of 96 × 56 × 8: walls take 2 from each
        // side and the floor takes 2.
        var shell = await server.OkAsync("shell", new { faceIndices = new[] { 1 }, thickness = 2 });
        Near(60000 - 96 * 56 * 8, Volume(shell));
        var draft = await server.OkAsync("draft", new { faceIndices = new[] { 2 }, angle = 5, neutralPlane = "XOY", outward = true });
        // The reported volume is expected to stay within tolerance of the shell's.
        Near(Volume(shell), Volume(draft));
        var path = Path.Combine(_dir, "draft.m3d");
        await server.OkAsync("document_save", new { path });
        // outward = true is expected to be written into the saved file as "direction":true next to
        // the angle.
        Assert.Contains("\"angle\":5,\"direction\":true", File.ReadAllText(path));
        // The angle range is open, so 90 itself is refused.
        Assert.Contains("Угол уклона должен быть в (0; 90)", await server.FailAsync("draft", new { faceIndices = new[] { 2 }, angle = 90, neutralPlane = "XOY" }));
    }

    [Fact]
    public async Task RibStandsOnItsSketch()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        var sketch = Sketch(await server.OkAsync("sketch_create", new
        {
            plane = "XOZ", entities = new[] { new { type = "line", points = new[] { Point(-40, -10), Point(0, -30) } } },
        }));
        // Only the new op_ handle is checked here, not the rib's volume.
        Assert.Matches(@"""handle"": ""op_\w+""", await server.OkAsync("rib", new { sketchId = sketch, thickness = 2, angle = 1 }));
    }

    [Fact]
    public async Task PatternsAndMirrorsRepeatTheHole()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        // The hole at (−30, 10) lies clear of the plate edges and of its own copies below, so each
        // copy removes a full 250π.
        var hole = await HoleAsync(server, -30, 10);
        var one = Math.PI * 250;
        // Count 3 includes the source, so two copies are added (x = −5, 20) and three holes are
        // cut in all.
        var linear = await server.OkAsync("pattern", new { kind = "linear", featureIds = new[] { hole }, axis = "X", count = 3, step = 25 });
        Near(60000 - 3 * one, Volume(linear));
        // Two instances at 180° add one copy, at (30, −10), making four holes.
        var circular = await server.OkAsync("pattern", new { kind = "circular", featureIds = new[] { hole }, axis = "Z", count = 2, step = 180 });
        Near(60000 - 4 * one, Volume(circular));
        // Mirroring the source across XOZ adds one at (−30, −10), making five.
        var mirror = await server.OkAsync("pattern", new { kind = "mirror", featureIds = new[] { hole }, plane = "XOZ" });
        Near(60000 - 5 * one, Volume(mirror));
        // Mirroring the body across XOY doubles it downward and merges it into one body, so the
        // box spans Z −10…10.
        var body = await server.OkAsync("mirror_body", new { plane = "XOY" });
        Assert.Contains("Тел: 1", body);
        Assert.Contains("Z -10.00…10.00", await server.OkAsync("describe_model", new { sections = "box" }));
    }

    [Fact]
    public async Task DeleteByHandleAndByTreeIndexReportsTheCascade()
    {
        var (server, _, plate) = await PlateAsync();
        await using var _server = server;
        var hole = await HoleAsync(server, 0, 0);
        await server.OkAsync("pattern", new { kind = "linear", featureIds = new[] { hole }, axis = "X", count = 2, step = 20 });
        // Deleting the hole also removes the pattern built on it, and the reply names it; the
        // volume returns to the plain plate.
        var cascade = await server.OkAsync("feature_delete", new { id = hole });
        Assert.Contains("Каскадом удалено ещё 1: «Массив по сетке:1»", cascade);
        Near(60000, Volume(cascade));
        Assert.Single(server.Asked);
        var byIndex = await server.OkAsync("feature_delete", new { featureIndices = new[] { 2 } });
        Assert.Contains("\"deleted\": 1", byIndex);
        // The sketch goes on face 1, the plate's top, so it and its extrusion depend on the plate.
        // Deleting the plate later removes both.
        var top = Sketch(await server.OkAsync("sketch_create", new { face = 1, entities = new[] { Rectangle(-5, -5, 5, 5) } }));
        await server.OkAsync("extrude", new { sketchId = top, depth = 10 });
        Assert.Contains($"Операция {plate} «Элемент выдавливания:1» Каскадом удалено ещё 2: «Эскиз:3», «Элемент выдавливания:2»",
            await server.OkAsync("feature_delete", new { ids = new[] { plate } }));
        // Once the plate is deleted, its handle no longer resolves.
        Assert.Contains("не найден(а)", await server.FailAsync("feature_delete", new { id = plate }));
    }

    [Fact]
    public async Task DeletedNodesTakeTheirHandlesAlong()
    {
        var (server, sketch, plate) = await PlateAsync();
        await using var _server = server;
        await HoleAsync(server, 0, 0);
        // Tree node 2 is the hole's sketch; deleting it removes the cut as well, so only the
        // plate's sketch and extrusion keep live handles.
        await server.OkAsync("feature_delete", new { featureIndex = 2 });
        Assert.Equal($"Живые хендлы сессии: {sketch}, {plate}.", await server.OkAsync("build_handles"));
        // The plate extrusion stands on this sketch, so deleting the sketch also invalidates the
        // plate's handle, and the rename below fails.
        await server.OkAsync("feature_delete", new { id = sketch });
        Assert.Contains("не найден(а)", await server.FailAsync("rename_feature", new { id = plate, name = "X" }));
    }

    [Fact]
    public async Task RenameByHandleAndByTreeIndexReadsTheNameBack()
    {
        var (server, sketch, plate) = await PlateAsync();
        await using var _server = server;
        // The reply gives both names and says the new one was read back from the model.
        Assert.Contains($"Операция {plate} переименована в «Плита» (было «Элемент выдавливания:1»); имя перечитано из модели.",
            await server.OkAsync("rename_feature", new { id = plate, name = "Плита" }));
        // Tree node 0 is the plate's sketch.
        Assert.Contains("Узел #0 «Эскиз:1» переименована в «Контур»", await server.OkAsync("rename_feature", new { featureIndex = 0, name = "Контур" }));
        Assert.Contains("[0] «Контур»", await server.OkAsync("describe_model", new { sections = "tree" }));
        Assert.Contains("Новое имя не задано", await server.FailAsync("rename_feature", new { id = sketch, name = " " }));
    }

    [Fact]
    public async Task SuppressedFeatureLeavesTheBodyUntilItReturns()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        var hole = await HoleAsync(server, 0, 0);
        // Suppressing the hole restores the full 60000.
        var off = await server.OkAsync("suppress_features", new { id = hole });
        Assert.Contains("исключён из расчёта", off);
        Near(60000, Volume(off));
        Assert.Contains("[исключена из расчёта]", await server.OkAsync("describe_model", new { sections = "tree" }));
        // Node 3 is the hole's cut (after sketch 0, extrusion 1 and hole sketch 2); bringing it
        // back restores the hole.
        var on = await server.OkAsync("suppress_features", new { featureIndex = 3, suppress = false });
        Near(60000 - Math.PI * 250, Volume(on));
        Assert.Contains("Деталь перестроена.", await server.OkAsync("rebuild_model"));
    }

    [Fact]
    public async Task SavedPartReopensWithItsTreeAndBodies()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        var hole = await HoleAsync(server, -30, 10);
        // The mirror adds one hole at (−30, −10) as tree node 4, which is then suppressed before
        // saving.
        await server.OkAsync("pattern", new { kind = "mirror", featureIds = new[] { hole }, plane = "XOZ" });
        await server.OkAsync("suppress_features", new { featureIndex = 4 });
        var path = Path.Combine(_dir, "plate.m3d");
        await server.OkAsync("document_save", new { path });
        // The part is closed and reopened, so the tree mark and the volume below come from the
        // saved file rather than the session.
        await server.OkAsync("document_close");
        await server.OkAsync("document_open", new { path });
        var model = await server.OkAsync("describe_model", new { sections = "tree,box" });
        Assert.Contains("[4] «Зеркальный массив:1» [исключена из расчёта]", model);
        // Unsuppressed after reopening, two holes of 250π each are cut.
        Near(60000 - Math.PI * 500, Volume(await server.OkAsync("suppress_features", new { featureIndex = 4, suppress = false })));
    }

    [Fact]
    public async Task FragmentIsBuiltFromPrimitivesAndPlacedIntoADrawing()
    {
        await using var server = await ServerHarness.StartAsync();
        var path = Path.Combine(_dir, "frag", "plate.frw");
        // The reply reports the path, the primitive count and the bounds of all primitives; the
        // circle lies inside the rectangle, so the bounds are the rectangle's.
        var built = await server.OkAsync("create_fragment", new { path, entities = new[] { Rectangle(0, 0, 40, 20), Circle(10, 10, 4) } });
        Assert.Equal($"Фрагмент «{path}»: примитивов 2, габарит 40 × 20 мм (X 0…40, Y 0…20).", built);
        await server.OkAsync("document_create", new { type = "drawing" });
        var placed = await server.OkAsync("place_fragment", new { path, x = 100, y = 50, angle = 30, mirror = true });
        // A mirrored insert at 30° is expected to be reported as 150° (180 − 30).
        Assert.Contains("вставлен как копия в (100, 50), угол 150°, зеркально, имя «plate»", placed);
        // X spans from 100 − 40·cos 30° = 65.359 to 110. Y spans 40·sin 30° + 20·cos 30° = 37.321
        // above y = 50.
        Assert.Contains("(X 65.359…110, Y 50…87.321)", placed);
        Assert.Contains("Состав: insertion — 1.", placed);
        var exploded = await server.OkAsync("place_fragment", new { path, x = 0, y = 0, mode = "explode" });
        // Explode mode places the primitives one by one, so the rectangle turns up as four lines.
        Assert.Contains("line — 4", exploded);
        // Mirroring is refused in explode mode.
        Assert.Contains("Зеркалить россыпь нечем", await server.FailAsync("place_fragment", new { path, mode = "explode", mirror = true }));
    }
}

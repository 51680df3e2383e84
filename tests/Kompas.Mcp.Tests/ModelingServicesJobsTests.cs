/*
 * Runs the modelling tools end to end through ServerHarness: variables across save and reopen,
 * variable deletion, parameter linking, the hole kinds, primitives and threads. Replies are
 * checked by their text and by the body volume they report. Sketch, Rectangle, Near, Volume and
 * PlateAsync come from the static import of FeatureJobsTests. Each test starts and disposes its
 * own server. Files go to a per-instance temporary directory.
 */
using static Kompas.Mcp.Tests.FeatureJobsTests;

namespace Kompas.Mcp.Tests;

/// <summary>Переменные, параметры операций, отверстия, элементарные тела и резьбы через сервер.</summary>
public sealed class ModelingServicesJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates one class instance per test, so each test gets its own fresh directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-services").FullName;

    /// <summary>
    /// A recursive delete also removes the .m3d files that tests save there.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Builds the {variables: [{name, expression}]} payload that set_variable takes, in one call
    /// for any number of pairs.
    /// </summary>
    private static object Vars(params (string Name, string Expression)[] items) =>
        new { variables = items.Select(v => new { name = v.Name, expression = v.Expression }).ToArray() };

    /// <summary>
    /// Maps tuples to the x/y/z objects that the hole tools expect in their points array.
    /// </summary>
    private static object Points(params (double X, double Y, double Z)[] points) => points.Select(p => new { x = p.X, y = p.Y, z = p.Z }).ToArray();

    [Fact]
    public async Task VariablesDriveTheDepthAndSurviveSaveAndReopen()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        // With w = 40, t = w/4 evaluates to 10, which is the value the reply must show.
        var set = await server.OkAsync("set_variable", Vars(("w", "40"), ("t", "w/4")));
        Assert.Contains("\"value\": 10", set);
        var sketch = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Rectangle(0, 0, 40, 30) } }));
        // The depth is given as a variable name, so the extrusion distance is bound to t rather
        // than to a number.
        var extrude = await server.OkAsync("extrude", new { sketchId = sketch, depth = "t" });
        Assert.Contains("«Расстояние 1» ← t = 10", extrude);
        // The 40×30 rectangle extruded by t = 10 gives 12000 mm³.
        Near(12000, Volume(extrude));
        // Raising w to 80 makes t = 20, and the volume follows: 40·30·20 = 24000.
        Near(24000, Volume(await server.OkAsync("set_variable", Vars(("w", "80")))));
        // The bad expression rolls back the whole batch, and a non-Latin name is refused before
        // anything is applied.
        Assert.Contains("Пакет откачен", await server.FailAsync("set_variable", Vars(("w", "nope*2"))));
        Assert.Contains("имя может содержать только латинские буквы", await server.FailAsync("set_variable", Vars(("ширина", "3"))));

        var path = Path.Combine(_dir, "vars.m3d");
        await server.OkAsync("document_save", new { path });
        await server.OkAsync("document_close");
        await server.OkAsync("document_open", new { path });
        // A request with only a name reads the variable back. After reopening, t is still 20, so w
        // = 80 and the formula were saved.
        Assert.Contains("\"value\": 20", await server.OkAsync("set_variable", new { name = "t" }));
        // Setting t = 30 replaces its formula: 40·30·30 = 36000.
        Near(36000, Volume(await server.OkAsync("set_variable", Vars(("t", "30")))));
    }

    [Fact]
    public async Task DeleteVariablesOneBatchAndUnused()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        // b refers to a, which is why deleting a below is refused.
        await server.OkAsync("set_variable", Vars(("a", "1"), ("b", "a*2"), ("c", "3"), ("d", "4"), ("e", "5")));
        Assert.Contains("на неё ссылаются", await server.FailAsync("delete_variable", new { name = "a" }));
        Assert.StartsWith("Переменная 'e' удалена.", await server.OkAsync("delete_variable", new { name = "e" }));
        Assert.Contains("\"name\": \"d\"", await server.OkAsync("delete_variable", new { names = new[] { "d" } }));
        // unused = true reports b as deleted, and a heads the list of variables that remain.
        var unused = await server.OkAsync("delete_variable", new { unused = true });
        Assert.Contains("\"name\": \"b\"", unused);
        Assert.Contains("\"remaining\": [\n    \"a\"", unused);
        // Asked records the confirmation requests made during the test; its count is pinned at
        // four.
        Assert.Equal(4, server.Asked.Count);
    }

    [Fact]
    public async Task InformationFlagOnFormulaIsApplied()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        // The information flag is set on a formula variable, and the reply must not carry the
        // informationNotApplied marker.
        var set = await server.OkAsync("set_variable", new { variables = new object[]
            { new { name = "w", expression = "40" }, new { name = "ref", expression = "w*0.5", information = true } } });
        Assert.DoesNotContain("informationNotApplied", set);
    }

    [Fact]
    public async Task ParametersListedAndLinkedAllOrNothing()
    {
        // Only the server from PlateAsync is used here. The separate await using disposes it.
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        await server.OkAsync("set_variable", Vars(("h", "25"), ("spare", "1")));
        var list = await server.OkAsync("list_parameters", new { feature = "1" });
        Assert.Contains("\"parameter\": \"Расстояние 1\"", list);
        var linked = await server.OkAsync("link_parameter", new { links = new[] { new { feature = "1", parameter = "Расстояние 1", expression = "h" } } });
        Assert.Contains("\"applied\": true", linked);
        Assert.Contains("\"unused\": [\n    \"spare\"", linked);
        // With h = 25 the plate is 150000 mm³. The plate's sketch area is therefore 6000 mm²,
        // matching the 60000 the hole test starts from at depth 10.
        Near(150000, Volume(linked));
        // The first link is valid and the second has a broken expression. The whole batch fails,
        // and the check below shows that "Расстояние 1" still reads h, not spare.
        Assert.Contains("Пакет откачен", await server.FailAsync("link_parameter", new
        {
            links = new[]
            {
                new { feature = "1", parameter = "Расстояние 1", expression = "spare" },
                new { feature = "1", parameter = "Расстояние 2", expression = "h+" },
            },
        }));
        // The feature can be addressed by its number or by its full tree name.
        Assert.Contains("\"expression\": \"h\"", await server.OkAsync("list_parameters", new { feature = "Элемент выдавливания:1" }));
    }

    [Fact]
    public async Task EachKindOfHoleRemovesItsVolume()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        await server.OkAsync("set_variable", Vars(("d", "5")));
        // Two Ø5 holes 6 deep remove 2·π·2.5²·6 = 2·π·6.25·6. The name Крепёж is numbered per hole
        // in the series.
        var simple = await server.OkAsync("create_hole", new { points = Points((-40, 0, 10), (-30, 0, 10)), diameter = "d", depth = 6, name = "Крепёж" });
        Assert.Contains("«Диаметр отверстия» ← d = 5", simple);
        Near(60000 - 2 * Math.PI * 6.25 * 6, Volume(simple));
        var before = Volume(simple);
        var spot = await server.OkAsync("create_counterbore_hole", new { points = Points((-10, 0, 10)), diameter = 6, spotDiameter = 11, spotDepth = 3, throughAll = true });
        // The counterbore removes π·5.5²·3 (Ø11, 3 deep) plus π·3²·7 (Ø6 through the remaining 7
        // mm of the 10 mm plate).
        Near(before - Math.PI * (30.25 * 3 + 9 * 7), Volume(spot));
        var sink = await server.OkAsync("create_countersink_hole", new { points = Points((10, 0, 10)), diameter = 6, sinkDiameter = 12, sinkAngle = 90, throughAll = true });
        // A 90° countersink from Ø12 down to Ø6 is a frustum 3 deep: π·3/3·(36+18+9) = 63π. The Ø6
        // bore then runs through the remaining 7 mm.
        Near(Volume(spot) - Math.PI * (63 + 9 * 7), Volume(sink));
        var cone = await server.OkAsync("create_conic_hole", new { points = Points((30, 0, 10)), diameter = 8, conicAngle = 90, depth = 8 });
        // The expected removal is π·4²·4/3, a cone of radius 4 and height 4, which is where a 90°
        // cone from Ø8 closes.
        Near(Volume(sink) - Math.PI * 4 * 16 / 3, Volume(cone));
        Assert.Contains("«Крепёж 2»", await server.OkAsync("describe_model", new { sections = "tree" }));
    }

    [Fact]
    public async Task EachPrimitiveAddsItsNominalVolume()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        await server.OkAsync("set_variable", Vars(("L", "40")));
        // The block is 40·30·20 = 24000, and the reply reports that its length is tied to L.
        var block = await server.OkAsync("create_primitive", new { kind = "block", x = 0, y = 0, z = 0, length = "L", width = 30, height = 20 });
        Assert.Contains("«Длина» ← L = 40", block);
        Near(24000, Volume(block));
        // The cylinder stands on the block's top face (z = 20), so the union adds its full π·5²·25
        // = 625π.
        var cylinder = await server.OkAsync("create_primitive", new { kind = "cylinder", x = 20, y = 15, z = 20, diameter = 10, height = 25, result = "union" });
        Near(24000 + Math.PI * 625, Volume(cylinder));
        // The sphere at x = 100 is apart from the other bodies and adds 4/3·π·10³ = 4000π/3.
        var sphere = await server.OkAsync("create_primitive", new { kind = "sphere", x = 100, y = 0, z = 0, diameter = 20 });
        Near(Volume(cylinder) + 4000 * Math.PI / 3, Volume(sphere));
        // The cone has Ø20 and height 30 along X, giving π·10²·30/3 = 1000π; its reply must carry
        // no warning mark.
        var cone = await server.OkAsync("create_primitive", new { kind = "cone", x = -50, y = 0, z = 0, diameter = 20, height = 30, axis = "X" });
        Near(Volume(sphere) + 1000 * Math.PI, Volume(cone));
        Assert.DoesNotContain("⚠", cone);
        // 40+10*2/1.5^0 evaluates to 60, so the block grows by 20·30·20 = 12000.
        Near(Volume(cone) + 12000, Volume(await server.OkAsync("set_variable", Vars(("L", "40+10*2/1.5^0")))));
    }

    [Fact]
    public async Task ThreadOnShaftByPointAndInHoleByIndex()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        await server.OkAsync("create_primitive", new { kind = "cylinder", x = 0, y = 0, z = 0, diameter = 10, height = 30 });
        // The point (5, 0, 15) lies on the side of the Ø10 cylinder, so the thread takes that
        // face: M10, coarse pitch, full 30 mm.
        var shaft = await server.OkAsync("create_thread", new { x = 5, y = 0, z = 15 });
        Assert.Contains("Резьба «M10»: наружная, Ø10 шаг 1.5 мм, длина 30 мм (на всю грань)", shaft);
        Assert.Contains("Ось: (0; 0; 0) → (0; 0; 30)", shaft);
        await server.OkAsync("create_primitive", new { kind = "block", x = 20, y = 0, z = 0, length = 30, width = 30, height = 10 });
        await server.OkAsync("create_hole", new { points = Points((35, 15, 10)), diameter = 8.5, throughAll = true });
        var faces = await server.OkAsync("list_faces", new { type = "cylinder" });
        // Takes the last "index" in the list_faces reply as the face of the Ø8.5 hole.
        var hole = System.Text.RegularExpressions.Regex.Matches(faces, "\"index\": (\\d+)")[^1].Groups[1].Value;
        var inner = await server.OkAsync("create_thread", new { faceIndex = int.Parse(hole), length = 6 });
        // An explicit length of 6 limits the thread, and the Ø8.5 hole is sized up to nominal M10.
        Assert.Contains("Резьба «M10»: внутренняя, Ø10 шаг 1.5 мм, длина 6 мм; грань Ø8.5. Номинал подобран: Ø отверстия 8.5 → номинал 10", inner);
        // (0, 0, 30) is the centre of the cylinder's flat top, which is not cylindrical, so the
        // thread is refused.
        Assert.Contains("а резьба ставится только на ЦИЛИНДРИЧЕСКУЮ грань", await server.FailAsync("create_thread", new { x = 0, y = 0, z = 30 }));
    }
}

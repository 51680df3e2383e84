/*
 * Runs the assembly tools end to end through a started server. AssemblyAsync saves two one-feature
 * parts into the per-instance temporary folder and opens an assembly that holds both. Each test
 * then adds components, mates, fixes or deletions and checks substrings of the JSON or text
 * replies. Open documents keep their creation order, with the plate as [0], the bush as [1] and
 * the assembly as [2], so tests switch between them with document_activate by those indexes.
 * Component indexes follow insertion order.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Работы со сборкой через сервер: вставка компонентов из сохранённых деталей, сопряжения, перевод точек,
/// столкновения, фиксация, удаление.</summary>
public sealed class AssembliesJobsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so plate.m3d and bush.m3d never collide between
    /// tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-assembly").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Plate => Path.Combine(_dir, "plate.m3d");

    /// <summary>
    /// Both paths point inside this instance's folder, and SavePartAsync writes the files to them.
    /// </summary>
    private string Bush => Path.Combine(_dir, "bush.m3d");

    /// <summary>Деталь из одного выдавленного эскиза, сохранённая в <paramref name="path"/>.</summary>
    private static async Task SavePartAsync(ServerHarness server, string name, string marking, object entity, double depth, string path)
    {
        // The name and marking given here reappear in component names and embodiment markings
        // checked later.
        await server.OkAsync("document_create", new { type = "part", name, marking });
        var sketch = await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { entity } });
        // Extrude depth sets the part's height along Z above its sketch on XOY.
        await server.OkAsync("extrude", new { sketchId = FeatureJobsTests.Sketch(sketch), depth });
        await server.OkAsync("document_save", new { path });
    }

    /// <summary>Сборка (документ [2]) из плиты 100×60×10 (plate.m3d, документ [0]) в начале координат — компонент [0] —
    /// и втулки Ø30×40 (bush.m3d, документ [1]) с началом в (50, 30, 30) — компонент [1].</summary>
    private async Task<ServerHarness> AssemblyAsync()
    {
        // The server is returned undisposed, and callers own it through await using.
        var server = await ServerHarness.StartAsync();
        await SavePartAsync(server, "Плита", "ПЛ.001", FeatureJobsTests.Rectangle(0, 0, 100, 60), 10, Plate);
        // Radius 15 gives the Ø30 bush, and depth 40 its height.
        await SavePartAsync(server, "Втулка", "ВТ.002", new { type = "circle", centerX = 0, centerY = 0, radius = 15 }, 40, Bush);
        await server.OkAsync("document_create", new { type = "assembly", name = "Узел" });
        await server.OkAsync("assembly_add_component", new { path = Plate });
        // With its origin at (50, 30, 30) the bush stands over the plate's centre and spans z 30
        // to 70, leaving a 20 mm gap above the plate's top at z 10.
        await server.OkAsync("assembly_add_component", new { path = Bush, x = 50, y = 30, z = 30 });
        return server;
    }

    [Fact]
    public async Task ComponentIsInsertedWithPositionRotationAndEmbodiment()
    {
        await using var server = await AssemblyAsync();
        // The embodiment is added in the plate document [0] and saved, so plate.m3d contains it
        // before it is inserted.
        await server.OkAsync("document_activate", new { index = 0 });
        await server.OkAsync("embodiment", new { action = "add", number = "01" });
        await server.OkAsync("document_save");
        await server.OkAsync("document_activate", new { index = 2 });
        // This is the third component, hence index 2. The embodiment is asked for by its full
        // marking.
        var added = await server.OkAsync("assembly_add_component", new { path = Plate, x = 100, rz = 90, embodiment = "ПЛ.001-01" });
        Assert.Contains("\"index\": 2", added);
        Assert.Contains("\"marking\": \"ПЛ.001-01\"", added);
        Assert.Contains("\"x\": 100", await server.OkAsync("assembly_transform_point", new { componentIndex = 2 }));
        // Embodiment "-05" is not in the file, and the server refuses once it sees the base
        // marking inserted in its place.
        Assert.Contains("Просили исполнение «-05», а вставилось «ПЛ.001» — КОМПАС подменил его базовым",
            await server.FailAsync("assembly_add_component", new { path = Plate, embodiment = "-05" }));
        Assert.Contains("Файл компонента не найден", await server.FailAsync("assembly_add_component", new { path = Path.Combine(_dir, "none.m3d") }));
        // Three components exist, so the valid range is [0; 2].
        Assert.Contains("Индекс компонента 3 вне диапазона [0; 2]", await server.FailAsync("assembly_fix_component", new { componentIndex = 3 }));
    }

    [Fact]
    public async Task RotationComesBackAsItWasGiven()
    {
        await using var server = await AssemblyAsync();
        await server.OkAsync("assembly_add_component", new { path = Plate, rx = 30, rz = 45 });
        // Angles come back exactly as given, and the unset ry is reported as 0.
        Assert.Contains("\"rotationX\": 30,\n      \"rotationY\": 0,\n      \"rotationZ\": 45", await server.OkAsync("list_components"));
    }

    [Fact]
    public async Task SavedAssemblyIsInsertedAsOneComponent()
    {
        await using var server = await AssemblyAsync();
        var unit = Path.Combine(_dir, "unit.a3d");
        // The current assembly is saved so the next one can insert it whole.
        await server.OkAsync("document_save", new { path = unit });
        await server.OkAsync("document_create", new { type = "assembly", name = "Изделие" });
        // The saved assembly is inserted as one component named after the assembly, "Узел".
        Assert.Contains("\"name\": \"Узел\"", await server.OkAsync("assembly_add_component", new { path = unit, x = 10 }));
        // This plate spans z -10 to 0, and the inserted unit's plate starts at z 0, so the two
        // only touch.
        await server.OkAsync("assembly_add_component", new { path = Plate, x = 10, z = -10 });
        Assert.Contains("касание", await server.OkAsync("assembly_check_interference", new { componentIndex1 = 0, componentIndex2 = 1 }));
        // The unit component reaches from its plate's bottom at z 0 to the bush top at z 70.
        Assert.Contains("\"sizeZ\": 70", await server.OkAsync("list_components"));
        // The point (30, 20, 10) lies on the top face of the plate inside the unit, so that face
        // is named as side 1.
        Assert.Contains("\"side1\": \"Плита, грань plane\"", await server.OkAsync("assembly_add_mate",
            new { mateType = "coincidence", x1 = 30, y1 = 20, z1 = 10, componentIndex1 = 0, componentIndex2 = 1, faceIndex2 = 0 }));
    }

    [Fact]
    public async Task PointsGoBetweenComponentAndAssembly()
    {
        await using var server = await AssemblyAsync();
        // This plate is turned 90° about Z and moved to x 100.
        await server.OkAsync("assembly_add_component", new { path = Plate, x = 100, rz = 90 });
        // The component point (10, 0, 0) turns to (0, 10, 0), and the shift of 100 along X gives
        // (100, 10, 0).
        Assert.Equal("{\n  \"x\": 100,\n  \"y\": 10,\n  \"z\": 0\n}",
            await server.OkAsync("assembly_transform_point", new { componentIndex = 2, x = 10, y = 0, z = 0 }));
        // toWorld=false goes the other way: (55, 35, 35) minus the bush origin (50, 30, 30) is (5,
        // 5, 5).
        Assert.Contains("\"z\": 5", await server.OkAsync("assembly_transform_point", new { componentIndex = 1, x = 55, y = 35, z = 35, toWorld = false }));
        // Bush face 1 is at its top, 30 + 40 = 70.
        Assert.Contains("\"z\": 70", await server.OkAsync("assembly_transform_point", new { componentIndex = 1, faceIndex = 1 }));
        Assert.Contains("Индекс компонента 7 вне диапазона [0; 2]", await server.FailAsync("assembly_transform_point", new { componentIndex = 7 }));
    }

    [Fact]
    public async Task MatesByPointFaceIndexAndDatumPlaceTheFreeComponent()
    {
        await using var server = await AssemblyAsync();
        // Face 0 of the bush is laid onto the plate's top at z 10, so the bush origin drops from z
        // 30 to 10.
        var onTop = await server.OkAsync("assembly_add_mate",
            new { mateType = "совпадение", x1 = 20, y1 = 20, z1 = 10, componentIndex1 = 0, componentIndex2 = 1, faceIndex2 = 0 });
        Assert.Contains("\"side1\": \"Плита [0], грань plane\"", onTop);
        Assert.Contains("\"z\": 10", await server.OkAsync("assembly_transform_point", new { componentIndex = 1 }));
        // The bush's cylinder face 2 is made coaxial with the assembly Z axis, which moves its
        // origin to x 0.
        var coaxial = await server.OkAsync("assembly_add_mate", new { mateType = "concentric", datum1 = "axis_z", componentIndex2 = 1, faceIndex2 = 2 });
        Assert.Contains("\"side1\": \"ось Z сборки\"", coaxial);
        Assert.Contains("\"side2\": \"Втулка [1], грань cylinder r15.00\"", coaxial);
        Assert.Contains("\"x\": 0", await server.OkAsync("assembly_transform_point", new { componentIndex = 1 }));
        // When the mate's Update returns false the server reports failure instead of a mate.
        Assert.Contains("Update сопряжения 'Concentric' вернул FALSE — связь не наложена",
            await server.FailAsync("assembly_add_mate", new { mateType = "concentric", componentIndex1 = 0, datum1 = "xy", componentIndex2 = 1, faceIndex2 = 0 }));
        Assert.Contains("Неизвестный/неподдерживаемый тип сопряжения 'glue'",
            await server.FailAsync("assembly_add_mate", new { mateType = "glue", datum1 = "xy", componentIndex2 = 1, datum2 = "xy" }));
        // The concentric mate is stored under the name "Соосность:1".
        Assert.Contains("\"name\": \"Соосность:1\"", await server.OkAsync("list_components"));
    }

    [Fact]
    public async Task InterferenceClearanceAndTouchOfTwoComponents()
    {
        await using var server = await AssemblyAsync();
        // Bush bottom at z 30 minus plate top at z 10 is a 20 mm clearance, within the 25 mm gap
        // asked for. The clearance point on the bush is its origin.
        var apart = await server.OkAsync("assembly_check_interference", new { componentIndex1 = 0, componentIndex2 = 1, gap = 25 });
        Assert.Contains("пересечения нет, зазор 20 мм", apart);
        Assert.Contains("\"clearancePoint2\": {\n    \"x\": 50,\n    \"y\": 30,\n    \"z\": 30\n  }", apart);
        // This plate at x 50, z 5 overlaps the first over x 50 to 100, y 0 to 60 and z 5 to 10, so
        // 50 × 60 × 5 = 15000 mm³.
        await server.OkAsync("assembly_add_component", new { path = Plate, x = 50, z = 5 });
        Assert.Contains("ВЗАИМОПРОНИКНОВЕНИЕ, общий объём 15000 мм³", await server.OkAsync("assembly_check_interference", new { componentIndex1 = 0, componentIndex2 = 2 }));
        // Setting the bush's XY plane 10 mm from the plate's XY plane puts the bush bottom on the
        // plate top at z 10, so the two only touch.
        await server.OkAsync("assembly_add_mate", new { mateType = "distance", value = 10, componentIndex1 = 0, datum1 = "xy", componentIndex2 = 1, datum2 = "xy" });
        Assert.Contains("касание (общая граница, общего объёма нет)", await server.OkAsync("assembly_check_interference", new { componentIndex1 = 1, componentIndex2 = 0 }));
        Assert.Contains("Компонент [1] проверяется сам с собой", await server.FailAsync("assembly_check_interference", new { componentIndex1 = 1, componentIndex2 = 1 }));
    }

    [Fact]
    public async Task InterferenceCountsEveryBodyOfBothComponents()
    {
        await using var server = await AssemblyAsync();
        await server.OkAsync("document_activate", new { index = 0 });
        // A 10 mm block far out at x 200 gives the plate a second body, and saving writes it into
        // plate.m3d.
        await server.OkAsync("create_primitive", new { kind = "block", x = 200, length = 10, width = 10, height = 10 });
        await server.OkAsync("document_save");
        await server.OkAsync("document_activate", new { index = 2 });
        await server.OkAsync("assembly_add_component", new { path = Plate });
        // The new plate component has 2 bodies and the bush 1, so 2 × 1 = 2 body pairs are
        // checked.
        Assert.Contains("\"bodyPairs\": 2,\n  \"bodies1\": 2,\n  \"bodies2\": 1",
            await server.OkAsync("assembly_check_interference", new { componentIndex1 = 2, componentIndex2 = 1 }));
    }

    [Fact]
    public async Task FixedComponentStaysAndSurvivesSaveAndOpen()
    {
        await using var server = await AssemblyAsync();
        // Fixing the bush makes the next mate move the plate instead.
        Assert.Contains("\"rebuilt\": true", await server.OkAsync("assembly_fix_component", new { componentIndex = 1 }));
        // With componentIndex1 omitted, the point (20, 20, 10) still picks the plate's top face.
        // Laying that face onto the fixed bush's bottom at z 30 puts the plate origin at 30 - 10 =
        // 20.
        await server.OkAsync("assembly_add_mate", new { mateType = "coincidence", x1 = 20, y1 = 20, z1 = 10, componentIndex2 = 1, faceIndex2 = 0 });
        Assert.Contains("\"z\": 20", await server.OkAsync("assembly_transform_point", new { componentIndex = 0 }));
        await server.OkAsync("assembly_fix_component", new { componentIndex = 0 });
        // Fixing and then unfixing the plate checks that the flag can be cleared. The file is
        // saved with the plate free and the bush fixed.
        await server.OkAsync("assembly_fix_component", new { componentIndex = 0, @fixed = false });
        var path = Path.Combine(_dir, "unit.a3d");
        await server.OkAsync("document_save", new { path });
        // All documents close, so the checks below see only what was saved in unit.a3d.
        await server.OkAsync("document_close", new { all = true });
        await server.OkAsync("document_open", new { path });
        var list = await server.OkAsync("list_components");
        // Components are listed in index order, so the plate reads false before the bush reads
        // true.
        Assert.Matches("(?s)\"isFixed\": false,.*\"isFixed\": true", list);
        Assert.Contains("\"originZ\": 20", list);
        Assert.Contains("\"name\": \"Совпадение:1\"", list);
    }

    [Fact]
    public async Task MateAndComponentAreDeletedAfterConfirmation()
    {
        await using var server = await AssemblyAsync();
        // Two mates exist before any deletion: a distance mate at index 0 and a parallel mate at
        // index 1.
        await server.OkAsync("assembly_add_mate", new { mateType = "distance", value = 20, componentIndex1 = 0, datum1 = "xy", componentIndex2 = 1, datum2 = "xy" });
        await server.OkAsync("assembly_add_mate", new { mateType = "parallel", componentIndex1 = 0, datum1 = "xz", componentIndex2 = 1, datum2 = "xz" });
        Assert.Contains("\"name\": \"На расстоянии:1\"", await server.OkAsync("assembly_delete", new { target = "mate", index = 0 }));
        // Exactly one confirmation question was recorded for the mate deletion.
        Assert.Single(server.Asked);
        // Deleting the bush also removes the parallel mate that still referred to it.
        Assert.Contains("\"removedMates\": 1", await server.OkAsync("assembly_delete", new { target = "component", index = 1 }));
        // With both mates gone, deleting a mate is refused.
        Assert.Contains("В сборке нет ни одного сопряжения", await server.FailAsync("assembly_delete", new { target = "mate", index = 0 }));
        Assert.Contains("Неизвестное значение target='body'", await server.FailAsync("assembly_delete", new { target = "body", index = 0 }));
    }
}

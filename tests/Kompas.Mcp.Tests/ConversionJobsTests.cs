/*
 * Runs the server's exchange tools end to end and checks both the reply text and the files left in
 * a temporary directory. Each test starts its own harness. Most tests build it with BlockAsync and
 * dispose it with await using, so every test begins with a fresh server and a 100×60×10 plate.
 * Paths go through At, so a file exported in a test can be fed straight back to an import tool in
 * the same test. Dispose then removes everything the tools wrote.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Обмен через сервер: экспорт бруска в STEP и STL, импорт модели, превью сеток открытых документов,
/// импорт чертежа DXF.</summary>
public sealed class ConversionJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and never
    /// sees another test's exports.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-exchange").FullName;

    /// <summary>
    /// Recursive delete is needed because the tools write several files here, such as exports,
    /// component files and drawings.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Every path a tool receives is rooted in the per-test directory, so the final directory
    /// listing in the DXF test can check exactly what was written.
    /// </summary>
    private string At(string name) => Path.Combine(_dir, name);

    /// <summary>Сервер с активной деталью «Плита»: брусок 100×60×10.</summary>
    private static async Task<ServerHarness> BlockAsync()
    {
        // The harness must be started before the plate can be built on it. The caller owns the
        // returned server and disposes it.
        var server = await ServerHarness.StartAsync();
        await AppearanceJobsTests.PlateAsync(server);
        return server;
    }

    [Fact]
    public async Task BlockIsExportedToStepAndStl()
    {
        await using var server = await BlockAsync();
        var step = await server.OkAsync("export_model", new { path = At("plate.step") });
        // The STEP reply is compared in full: the path plus the colour summary read back from the
        // file. The plate carries a single colour here, so the count is 1.
        Assert.Equal($"Экспортировано в STEP: {At("plate.step")} (цветов в файле: 1 (#909090))", step);
        Assert.Contains("CSG_SOLID", File.ReadAllText(At("plate.step")));
        // Format comes from the .stl extension alone, and the default is binary. A box has 6 faces
        // of 2 triangles each, giving 12.
        Assert.Contains("(двоичный STL, 12 треугольник(ов))", await server.OkAsync("export_model", new { path = At("plate.stl") }));
        // After the plate gets a colour and half opacity, the text STL reply must warn that STL
        // kept only geometry.
        await server.OkAsync("set_appearance", new { color = "red", opacity = 0.5 });
        var text = await server.OkAsync("export_model", new { path = At("text.stl"), binary = false });
        Assert.Contains("(текстовый STL, 12 треугольник(ов))", text);
        Assert.Contains("⚠ В STL не попало оформление: цвета и прозрачность", text);
        // The explicit AP242 format wins over the .stp extension. The half-opacity style set above
        // appears as one transparent style in the reply.
        var ap242 = await server.OkAsync("export_model", new { path = At("plate242.stp"), format = "AP242" });
        Assert.Contains("Экспортировано в STEP AP242", ap242);
        Assert.Contains("прозрачных стилей: 1", ap242);
        Assert.Contains("AP242_MANAGED_MODEL_BASED_3D_ENGINEERING", File.ReadAllText(At("plate242.stp")));
        // An unknown format name is refused, and the reply lists every accepted name.
        Assert.Contains("Неизвестный формат экспорта 'iges'. Допустимо: auto, 203, 214, 242, ap203, ap214, ap242, step, stl, stp.",
            await server.FailAsync("export_model", new { path = At("plate.igs"), format = "iges" }));
    }

    [Fact]
    public async Task StepIsImportedAsNewPartWithTheSameBody()
    {
        await using var server = await BlockAsync();
        await server.OkAsync("export_model", new { path = At("plate.step") });
        // Importing the plate's own STEP opens a new part document. The body volume traces to 100
        // × 60 × 10 = 60000 mm³.
        var imported = await server.OkAsync("import_model", new { path = At("plate.step"), format = "step", type = "part" });
        Assert.StartsWith($"Импортирован STEP «{At("plate.step")}» в новый документ (part).", imported);
        Assert.EndsWith("Тел: 1, объём 60000.0 мм³.", imported);
        // The source plate is still listed after the import, so importing did not replace the open
        // documents.
        Assert.Contains("\"name\": \"Плита\"", await server.OkAsync("document_list"));
        // The imported body keeps the box's 6 faces.
        Assert.Contains("\"count\": 6", await server.OkAsync("list_faces"));
        Assert.Contains("Файл STEP не найден", await server.FailAsync("import_model", new { path = At("none.step"), format = "step" }));
    }

    [Fact]
    public async Task StlIsImportedAsMeshWithoutBodies()
    {
        await using var server = await BlockAsync();
        await server.OkAsync("export_model", new { path = At("plate.stl") });
        // STL import yields a triangulated mesh with no bodies. The reply explains this, repeats
        // the source file summary, and still calls the build clean.
        var mesh = await server.OkAsync("import_model", new { path = At("plate.stl"), format = "stl", type = "part" });
        Assert.Contains("Пришла триангулированная СЕТКА, а не тело", mesh);
        Assert.Contains("В исходном файле: двоичный STL, 12 треугольник(ов).", mesh);
        Assert.EndsWith("Построение чистое. Тел: 0.", mesh);
        // Even without bodies, the box section reports the true extents of the plate: 0…100, 0…60
        // and 0…10.
        Assert.Contains("[X 0.00…100.00; Y 0.00…60.00; Z 0.00…10.00]", await server.OkAsync("describe_model", new { sections = "box" }));
        // Asking for iges on this file makes the harness's KOMPAS refuse with its converter
        // message.
        Assert.Contains("Подставной КОМПАС: конвертера «-4» нет.",
            await server.FailAsync("import_model", new { path = At("plate.stl"), format = "iges" }));
    }

    [Fact]
    public async Task AssemblyImportWritesComponentFilesOnRequest()
    {
        await using var server = await BlockAsync();
        await server.OkAsync("export_model", new { path = At("plate.step") });
        // With createComponentFiles set, the import writes plate_1.m3d next to the source.
        var imported = await server.OkAsync("import_model", new { path = At("plate.step"), format = "step", createComponentFiles = true });
        Assert.Contains("Рядом с исходником легли: plate_1.m3d", imported);
        // The reply carries no warning sign, so neither the missing-files note nor the
        // unexpected-files note was added.
        Assert.DoesNotContain("⚠", imported);
        Assert.True(File.Exists(At("plate_1.m3d")));
        // The single component is the imported body, with the plate's extents.
        Assert.Contains("[0] деталь «Тело1», габарит 100.0×60.0×10.0 мм", await server.OkAsync("describe_model", new { sections = "components" }));
    }

    [Fact]
    public async Task OpenDocumentsGiveMeshPreviewAndActivityReturns()
    {
        await using var server = await BlockAsync();
        // A second, empty part is created so that the preview has two open documents to cover.
        await server.OkAsync("document_create", new { type = "part", name = "Пустая" });
        // The preview lists both documents: 12 triangles for the plate and 0 for the empty part.
        // One of them is marked active, and no warning field appears.
        var preview = await server.OkAsync("mesh_preview");
        Assert.Contains("\"triangles\": 12", preview);
        Assert.Contains("\"triangles\": 0", preview);
        Assert.Contains("\"active\": true", preview);
        Assert.DoesNotContain("\"warning\"", preview);
        Assert.Contains("\"name\": \"Пустая\"", await server.OkAsync("document_list"));
    }

    [Fact]
    public async Task DxfIsImportedBesideItsSource()
    {
        await using var server = await ServerHarness.StartAsync();
        // DXF group-code pairs for one LINE, one CIRCLE and one ARC, which is why the replies
        // below report a total of 3.
        const string Entities = "0\nLINE\n10\n0\n20\n0\n11\n100\n21\n0\n0\nCIRCLE\n10\n50\n20\n25\n40\n10\n0\nARC\n10\n0\n20\n0\n40\n5\n50\n0\n51\n90\n";
        File.WriteAllText(At("plan.dxf"), $"0\nSECTION\n2\nENTITIES\n{Entities}0\nENDSEC\n0\nEOF\n");
        var imported = await server.OkAsync("import_drawing", new { path = At("plan.dxf") });
        Assert.Contains("\"total\": 3", imported);
        // Line endings are normalised so this two-line match holds whatever newline the JSON
        // serialiser emits.
        Assert.Contains("\"item3\": 100,\n      \"item4\": 35", imported.ReplaceLineEndings("\n"));
        // By default the import writes plan.frw next to the source. Opening it and describing it
        // confirms the 3 objects were kept.
        await server.OkAsync("document_open", new { path = At("plan.frw") });
        Assert.Contains("\"total\": 3", await server.OkAsync("describe_drawing_2d"));
        // target=drawing writes plan.cdw instead, and the reply names that path.
        Assert.Contains(At("plan.cdw"), await server.OkAsync("import_drawing", new { path = At("plan.dxf"), target = "drawing" }));
        // A file with an .frw extension but DXF content is read when format=dxf is given, so the
        // explicit format overrides the extension.
        File.Copy(At("plan.dxf"), At("copy.frw"));
        Assert.Contains("\"total\": 3", await server.OkAsync("import_drawing", new { path = At("copy.frw"), format = "dxf" }));
        File.WriteAllText(At("empty.dxf"), "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
        // A DXF whose ENTITIES section is empty is refused, because no object reached the
        // document.
        Assert.Contains("в документ не попало ни одного объекта", await server.FailAsync("import_drawing", new { path = At("empty.dxf") }));
        File.WriteAllBytes(At("plan.dwg"), [0x41, 0x43, 0x31, 0]);
        // A .dwg file is refused with a message that only DXF is accepted.
        Assert.Contains("только DXF (3)", await server.FailAsync("import_drawing", new { path = At("plan.dwg") }));
        Assert.Contains("Файл DWG не найден", await server.FailAsync("import_drawing", new { path = At("none.dwg") }));
        // A .step path is refused and redirected to import_model, even though the file does not
        // exist.
        Assert.Contains("Для 3D-моделей (.step, .iges, …) — import_model",
            await server.FailAsync("import_drawing", new { path = At("plate.step") }));
        // Besides the files this test wrote itself, only plan.frw and plan.cdw were added. Failed
        // calls left nothing behind.
        Assert.Equal(["copy.frw", "empty.dxf", "plan.cdw", "plan.dwg", "plan.dxf", "plan.frw"], Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
    }
}

/*
 * Runs the appearance tools end to end through a started ServerHarness and checks substrings of
 * the text each call returns. Every test first builds the same 100×60×10 plate with PlateAsync. It
 * then calls set_appearance, which reports each touched object as "before → after", and reads the
 * result back with describe_model, list_translucent_bodies or model_snapshot. Accepted calls go
 * through OkAsync and refused ones through FailAsync. Saved documents and copied textures go into
 * a per-instance temporary folder that Dispose removes.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Вид модели через сервер: деталь, грани, операции, тела и компоненты; текстуры; полупрозрачное и снимок.</summary>
public sealed class AppearanceJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder for the
    /// files it saves.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-look").FullName;

    /// <summary>
    /// The delete is recursive because tests leave .m3d and .a3d files and copied PNGs in the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Деталь-плита 100×60×10; хендл её операции выдавливания.</summary>
    internal static async Task<string> PlateAsync(ServerHarness server)
    {
        // Later calls name no document, so they work on this newly created part.
        await server.OkAsync("document_create", new { type = "part", name = "Плита", marking = "ПЛ.001" });
        // Sketch pulls the sketch id out of the sketch_create reply, and the rectangle spans 100
        // by 60 on the XOY plane.
        var sketch = FeatureJobsTests.Sketch(await server.OkAsync("sketch_create",
            new { plane = "XOY", entities = new[] { FeatureJobsTests.Rectangle(0, 0, 100, 60) } }));
        // Depth 10 gives the plate its thickness. Op returns the extrusion handle, which tests
        // pass in ids.
        return FeatureJobsTests.Op(await server.OkAsync("extrude", new { sketchId = sketch, depth = 10 }));
    }

    [Fact]
    public async Task PaintsPartFaceAndFeatureAndKeepsThemThroughSaveAndOpen()
    {
        await using var server = await ServerHarness.StartAsync();
        var extrusion = await PlateAsync(server);
        // With no target the whole part is painted. The part starts at #909090 glossy, and a
        // #RRGGBB colour is echoed back unchanged.
        Assert.Contains("Деталь: #909090, glossy, свой → #C0392B, glossy, свой", await server.OkAsync("set_appearance", new { color = "#C0392B" }));
        // Face [2] reports the part's new red as inherited before its own override. The name
        // "blue" is written back as #0000FF.
        Assert.Contains("Грань [2]: #C0392B, glossy, унаследован → #0000FF, metal, свой",
            await server.OkAsync("set_appearance", new { target = "face", indices = new[] { 2 }, color = "blue", finish = "metal" }));
        // The feature is addressed by the handle from PlateAsync, and it also inherits the red
        // part colour before the change.
        Assert.Contains($"Операция {extrusion}: #C0392B, glossy, унаследован → #008000, glossy, свой",
            await server.OkAsync("set_appearance", new { target = "feature", ids = new[] { extrusion }, color = "green" }));
        // Tree node #0 is the sketch, which has no body colour, so addressing it by index is
        // refused.
        Assert.Contains("Узел #0 «Эскиз:1» не несёт цвета тела",
            await server.FailAsync("set_appearance", new { target = "feature", indices = new[] { 0 }, color = "green" }));
        // Saving, closing and reopening proves that the overrides are stored in the .m3d file.
        var path = Path.Combine(_dir, "plate.m3d");
        await server.OkAsync("document_save", new { path });
        await server.OkAsync("document_close");
        await server.OkAsync("document_open", new { path });

        var model = await server.OkAsync("describe_model", new { sections = "appearance" });
        Assert.Contains("деталь: #C0392B, glossy, свой", model);
        Assert.Contains("#1 «Элемент выдавливания:1»: #008000, glossy, свой", model);
        // The plate box has 6 faces, and only face [2] carries its own colour.
        Assert.Contains("грани со своим цветом (1 из 6):\n    [2]: #0000FF, metal, свой", model);
        // Index 1 is the extrusion, the same node painted earlier by handle. Resetting it leaves
        // no feature with its own colour.
        Assert.Contains("Собственный вид снят: 1 объект(ов)", await server.OkAsync("set_appearance", new { target = "feature", indices = new[] { 1 }, reset = true }));
        Assert.Contains("операции со своим цветом: нет", await server.OkAsync("describe_model", new { sections = "appearance" }));
    }

    [Fact]
    public async Task TranslucentBodyIsListedAndNotedOnTheSnapshot()
    {
        await using var server = await ServerHarness.StartAsync();
        await PlateAsync(server);
        // Passing only opacity keeps the colour and finish. The before side shows no opacity
        // because the body was opaque.
        Assert.Contains("Тело [0]: #909090, glossy, унаследован → #909090, непрозрачность 0.4, glossy, свой",
            await server.OkAsync("set_appearance", new { target = "body", indices = new[] { 0 }, opacity = 0.4 }));
        Assert.Contains("\"тело [0] 0.4\"", await server.OkAsync("list_translucent_bodies"));
        // The snapshot warns that translucent bodies are drawn as solid and lists each one with
        // its opacity.
        Assert.Contains("⚠ Прозрачность снимок не рисует — полупрозрачное выглядит на нём сплошным: тело [0] 0.4", await server.OkAsync("model_snapshot"));
        await server.OkAsync("set_appearance", new { target = "body", indices = new[] { 0 }, reset = true });
        // Once the body's own appearance is reset it is opaque again, so the warning disappears.
        Assert.DoesNotContain("Прозрачность", await server.OkAsync("model_snapshot"));
    }

    [Fact]
    public async Task TexturesComeFromTheLibraryOrAFileAndUnknownOnesAreRefused()
    {
        await using var server = await ServerHarness.StartAsync();
        await PlateAsync(server);
        // The library name "Brick" is reported in lower case. "+ рельеф" shows that a relief map
        // was picked up with the texture.
        Assert.Contains("текстура brick 50 мм, поворот 30° + рельеф, вырез mesh 50 мм, свой",
            await server.OkAsync("set_appearance", new { texture = "Brick", cutout = "mesh", textureSize = 50, textureAngle = 30 }));
        var own = Path.Combine(_dir, "oak.png");
        // Copying a library PNG to a path outside the library makes the server treat it as an
        // external file.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Sys", "Appearance", "Textures", "oak.png"), own);
        var linked = await server.OkAsync("set_appearance", new { target = "face", indices = new[] { 0 }, texture = own, textureSize = 20 });
        Assert.Contains($"текстура {own} 20 мм, свой", linked);
        // An external texture is reported by its full path and flagged as a link to that file.
        Assert.Contains($"⚠ Текстура — ССЫЛКА на «{own}»", linked);
        // Splitting on '→' keeps only the after part of the report, which must hold no texture
        // once both maps are set to none.
        Assert.DoesNotContain("текстура", (await server.OkAsync("set_appearance", new { texture = "none", cutout = "none" })).Split('→')[1]);
        Assert.Contains("Текстуры «walnut» в библиотеке нет. Есть: brick, knurl, oak", await server.FailAsync("set_appearance", new { texture = "walnut" }));
        Assert.Contains("Не понимаю цвет «bordeaux»", await server.FailAsync("set_appearance", new { color = "bordeaux" }));
        // The plate has faces 0 to 5, so index 6 is out of range.
        Assert.Contains("Индекс грани 6 вне диапазона [0; 5]", await server.FailAsync("set_appearance", new { target = "face", indices = new[] { 6 }, color = "red" }));
        // The active document is a part, so target=component is refused.
        Assert.Contains("target=component применим только к сборке", await server.FailAsync("set_appearance", new { target = "component", indices = new[] { 0 }, color = "red" }));
    }

    [Fact]
    public async Task ComponentsArePaintedInTheAssemblyOverTheirFiles()
    {
        await using var server = await ServerHarness.StartAsync();
        await PlateAsync(server);
        // The red colour is saved into plate.m3d, so both components start out inheriting it.
        await server.OkAsync("set_appearance", new { color = "#C0392B" });
        var plate = Path.Combine(_dir, "plate.m3d");
        await server.OkAsync("document_save", new { path = plate });
        await server.OkAsync("document_create", new { type = "assembly" });
        await server.OkAsync("assembly_add_component", new { path = plate });
        // The second copy of the same file is lifted 50 mm so the two plates are separate
        // components.
        await server.OkAsync("assembly_add_component", new { path = plate, z = 50 });
        // Only component [1] is overridden, with yellow written back as #FFD700 and opacity 0.5.
        Assert.Contains("Компонент [1] «Плита»: #C0392B, glossy, унаследован → #FFD700, непрозрачность 0.5, glossy, свой",
            await server.OkAsync("set_appearance", new { target = "component", indices = new[] { 1 }, color = "yellow", opacity = 0.5 }));
        // Translucent components are listed as "компонент [n]", not as bodies.
        Assert.Contains("\"компонент [1] 0.5\"", await server.OkAsync("list_translucent_bodies"));
        var unit = Path.Combine(_dir, "unit.a3d");
        await server.OkAsync("document_save", new { path = unit });
        await server.OkAsync("document_close");
        await server.OkAsync("document_open", new { path = unit });
        // After reopening, [0] still inherits the file's red while [1] keeps its own look. The
        // override is therefore stored in unit.a3d, and plate.m3d keeps its own colour.
        Assert.Contains("[0] «Плита»: #C0392B, glossy, унаследован\n    [1] «Плита»: #FFD700, непрозрачность 0.5, glossy, свой",
            await server.OkAsync("describe_model", new { sections = "appearance" }));
    }
}

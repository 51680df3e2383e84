/*
 * Drives the MCP server end to end through ServerHarness: each test starts a server, builds a
 * model with modelling tools and checks fragments of the text or JSON that the query tools return.
 * SteppedAsync builds the shared stepped block, so the face and edge indices, sizes and volumes
 * asserted below all follow from its three extrusions. Parts that must be reopened as components
 * or drawing views are first saved to step.m3d in a temporary folder that lives as long as the
 * test class instance. Failing calls go through FailAsync and are checked only by a piece of their
 * message.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Осмотр и измерения через сервер: паспорт модели, компоненты, грани и рёбра с отбором, одна грань и одно
/// ребро, измерения, сечение, состав чертежа, выделение.</summary>
public sealed class QueryJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and saved
    /// files never carry over between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-query").FullName;

    /// <summary>
    /// Runs after the test method, when await using has already disposed the harness that used the
    /// saved files.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Step => Path.Combine(_dir, "step.m3d");

    /// <summary>
    /// Ступенчатый блок: 40×30×10 от начала координат и на нём 20×30×10 у X = 0, со сквозным отверстием Ø8 в (30; 15).
    /// Грани: [0] низ, [1] верх нижней ступени, [6] низ и [7] верх верхней, [12] отверстие; ребро [24] — его кромка снизу.
    /// </summary>
    private static async Task<ServerHarness> SteppedAsync()
    {
        var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", name = "Ступень" });
        // Lower step: a 40×30 rectangle on XOY extruded 10 mm, giving 12000 mm³.
        var lower = await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { FeatureJobsTests.Rectangle(0, 0, 40, 30) } });
        await server.OkAsync("extrude", new { sketchId = FeatureJobsTests.Sketch(lower), depth = 10 });
        // The sketch is offset 10 mm, onto the top of the lower step, so the 20×30 upper step adds
        // 6000 mm³ and the total height becomes 20 mm.
        var upper = await server.OkAsync("sketch_create", new { plane = "XOY", offset = 10, entities = new[] { FeatureJobsTests.Rectangle(0, 0, 20, 30) } });
        await server.OkAsync("extrude", new { sketchId = FeatureJobsTests.Sketch(upper), depth = 10 });
        // The radius 4 circle at (30; 15) lies outside the upper step (X 0…20), so the through cut
        // removes only π·4²·10 ≈ 502.65 mm³ from the lower step, leaving 17497.35 mm³.
        var hole = await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { FeatureJobsTests.Circle(30, 15, 4) } });
        await server.OkAsync("extrude", new { sketchId = FeatureJobsTests.Sketch(hole), cut = true, throughAll = true });
        return server;
    }

    [Fact]
    public async Task PassportHasEverySectionAsTextAndJson()
    {
        await using var server = await SteppedAsync();
        await server.OkAsync("set_variable", new { variables = new[] { new { name = "L", expression = "40" } } });

        // The expectations below are the stepped block's own numbers: a 40×30×20 box, 17497.3 mm³,
        // and 13 faces of which 12 are planar and one is cylindrical.
        var text = await server.OkAsync("describe_model", new { sections = "box,mass,bodies,topology,tree,variables,errors,components,mates,embodiments,selection,appearance" });
        Assert.StartsWith("Документ: «Деталь 1» (деталь) — наименование «Ступень»", text);
        Assert.Contains("Габарит (Д×Ш×В): 40.00 × 30.00 × 20.00 мм", text);
        Assert.Contains("МЦХ: объём 17497.3 мм³", text);
        Assert.Contains("Тела: 1 — тело #0 (твёрдое), граней 13", text);
        Assert.Contains("Топология: граней 13 (12 plane, 1 cylinder); рёбер 26 (24 line, 2 circle)", text);
        Assert.Contains("[1] «Элемент выдавливания:1» — глубина 10.00 мм", text);
        Assert.Contains("L = 40 (= 40)", text);
        Assert.Contains("Построение: чистое", text);
        Assert.Contains("Компоненты: активный документ не сборка", text);
        Assert.Contains("Исполнения: 1", text);
        Assert.Contains("Выделение: ничего не выделено.", text);
        Assert.Contains("Внешний вид:", text);

        // Only the three requested sections appear in JSON, so the tree key must be absent, and an
        // empty selection comes out as an empty array.
        var json = await server.OkAsync("describe_model", new { sections = "box,mass,selection", json = true });
        Assert.Contains("\"sizeZ\": 20", json);
        Assert.Contains("\"principalJ1\"", json);
        Assert.Contains("\"gyrationRadiusMm\": 15.1086", json);
        Assert.Contains("\"selection\": []", json);
        Assert.DoesNotContain("\"tree\"", json);
        Assert.Contains("Неизвестный раздел 'boxes'", await server.FailAsync("describe_model", new { sections = "boxes" }));
    }

    [Fact]
    public async Task ComponentsAndTheirPassports()
    {
        await using var server = await SteppedAsync();
        await server.OkAsync("document_save", new { path = Step });
        await server.OkAsync("document_create", new { type = "assembly" });
        await server.OkAsync("assembly_add_component", new { path = Step });
        // The second copy is raised 50 mm and turned 90° about Z; the component list and the
        // passport of component 1 must reflect that placement.
        await server.OkAsync("assembly_add_component", new { path = Step, z = 50, rz = 90 });

        var list = await server.OkAsync("list_components");
        Assert.Contains("\"originZ\": 50", list);
        Assert.Contains("\"rotationZ\": 90", list);
        Assert.Contains("\"mates\": []", list);
        // The assembly sums both copies: 2 × 17497.35 ≈ 34994.7 mm³.
        Assert.Contains("МЦХ: объём 34994.7 мм³, масса 274.71 г", await server.OkAsync("describe_model", new { sections = "mass" }));
        var component = await server.OkAsync("describe_model", new { component = 1, sections = "box,bodies,mass" });
        Assert.Contains("Паспорт КОМПОНЕНТА [1] — не всей сборки.", component);
        Assert.Contains("Z 50.00…70.00", component);
        // Traced: the local centre of mass along X is (12000·20 + 6000·10 − 502.65·30)/17497.35 ≈
        // 16.28, Y is 15 and Z is 8.43; turning 90° about Z maps (x, y) to (−y, x), giving (−15,
        // 16.28), and the 50 mm lift gives Z 58.43.
        Assert.Contains("центр масс (-15.00, 16.28, 58.43)", component);
        // The body box stays in the part's own coordinates, unlike the world Z range 50…70
        // asserted above.
        Assert.Contains("габарит X 0.00…40.00, Y 0.00…30.00, Z 0.00…20.00", component);
        Assert.Contains("\"count\": 1", await server.OkAsync("list_faces", new { component = 0, type = "cylinder" }));
        Assert.DoesNotContain("\"components\"", await server.OkAsync("describe_model", new { component = 1, sections = "components", json = true }));
        // Faces of different components are measured by giving a component index for each object;
        // for this pair no angle line may be printed.
        Assert.DoesNotContain("угол", await server.OkAsync("measure", new { kind1 = "face", index1 = 3, componentIndex1 = 0, kind2 = "face", index2 = 3, componentIndex2 = 1 }));
    }

    [Fact]
    public async Task ComponentOfAPrimitiveKeepsItsSizesAndEmbodiments()
    {
        await using var server = await ServerHarness.StartAsync();
        // A part built from a primitive, carrying a marking and an added embodiment, is saved so
        // the component passport must read the primitive's sizes and the embodiment list back from
        // the file.
        await server.OkAsync("document_create", new { type = "part", marking = "Б.001" });
        await server.OkAsync("create_primitive", new { kind = "block", length = 40, width = 30, height = 10 });
        await server.OkAsync("embodiment", new { action = "add", number = "01" });
        await server.OkAsync("document_save", new { path = Step });
        await server.OkAsync("document_create", new { type = "assembly" });
        await server.OkAsync("assembly_add_component", new { path = Step });

        var component = await server.OkAsync("describe_model", new { component = 0, sections = "tree,embodiments" });
        Assert.Contains("[0] «Блок:1» — блок длина 40, ширина 30, высота 10 мм", component);
        Assert.Contains("[1] -01", component);
    }

    [Fact]
    public async Task FacesFilteredByTypeNormalAndBox()
    {
        await using var server = await SteppedAsync();
        // Two planar faces point up: the top of the lower step at Z 10 and index 7, the top of the
        // upper step at Z 20.
        var up = await server.OkAsync("list_faces", new { type = "plane", normal = "+Z" });
        Assert.Contains("\"count\": 2", up);
        Assert.Contains("\"index\": 7", up);
        // A normal may also be given as a vector; the minZ bound of 15 leaves only the top of the
        // upper step.
        Assert.Contains("\"count\": 1", await server.OkAsync("list_faces", new { normal = "0,0,1", minZ = 15 }));
        // Ten faces pass the area bound, more than the geometryLimit of 2, so only indices come
        // back and the details are withheld.
        var brief = await server.OkAsync("list_faces", new { minArea = 300, geometryLimit = 2 });
        Assert.Contains("\"detailsShown\": false", brief);
        Assert.Contains("Граней 10 — подробности не показаны", brief);
        Assert.Contains("Не разобрано направление нормали 'up'", await server.FailAsync("list_faces", new { normal = "up" }));
    }

    [Fact]
    public async Task EdgesFilteredByConvexityTypeAndFace()
    {
        await using var server = await SteppedAsync();
        // The top of the upper step is a 20×30 rectangle; all four of its edges are convex and
        // meet the side faces at 90°.
        var top = await server.OkAsync("list_edges", new { faceIndex = 7, convexity = "convex" });
        Assert.Contains("\"count\": 4", top);
        Assert.Contains("\"facesAngle\": 90", top);
        // The two ends of the hole are the only circular edges.
        Assert.Contains("\"circle\": 2", await server.OkAsync("list_edges", new { type = "circle" }));
        Assert.Contains("convexity=\"sharp\" неизвестно", await server.FailAsync("list_edges", new { convexity = "sharp" }));
    }

    [Fact]
    public async Task OneFaceAndOneEdgeInDetail()
    {
        await using var server = await SteppedAsync();
        // Cylinder area 2π·4·10 ≈ 251.33 mm², bounded by the two circular edges of the hole.
        var face = await server.OkAsync("describe_face", new { index = 12 });
        Assert.StartsWith("Грань [12]: cylinder, площадь 251.33 мм², ограничивающих рёбер: 2", face);
        Assert.Contains("\"radius\": 4", face);
        var edge = await server.OkAsync("describe_edge", new { index = 24 });
        // Length 2π·4 ≈ 25.13 mm; the centre sits on the hole axis at the bottom face, Z 0.
        Assert.StartsWith("Ребро [24]: circle, длина 25.13 мм, радиус 4.000 мм, центр (30.000, 15.000, 0.000)", edge);
        Assert.Contains("\"adjacentFace1\": \"cylinder\"", edge);
        // 13 faces give the valid range 0…12, so index 13 is one past the end.
        Assert.Contains("Индекс грани вне диапазона [0; 12]. Сверьтесь с list_faces.", await server.FailAsync("describe_face", new { index = 13 }));
    }

    [Fact]
    public async Task DistanceAngleAndContactBetweenObjects()
    {
        await using var server = await SteppedAsync();
        // The bottom face at Z 0 and the top of the upper step at Z 20 are 20 mm apart with
        // opposite normals, hence 180°.
        var faces = await server.OkAsync("measure", new { kind1 = "face", index1 = 0, kind2 = "face", index2 = 7 });
        Assert.StartsWith("face[0] ↔ face[7]: минимальное расстояние 20.000 мм", faces);
        Assert.Contains("угол: 180.00°", faces);
        Assert.Contains("поверхности параллельны", faces);
        // Face 12 is the only cylinder; paired with a plane it gives no angle, so the angle line
        // is omitted altogether.
        Assert.DoesNotContain("угол", await server.OkAsync("measure", new { kind1 = "face", index1 = 12, kind2 = "face", index2 = 3 }));

        var byPoint = await server.OkAsync("measure_distance", new { kind1 = "face", x1 = 10, y1 = 15, z1 = 20, kind2 = "face", index2 = 0 });
        Assert.Contains("\"normalDistance\": 20", byPoint);
        // 53.852 = √(40² + 30² + 20²), the span between opposite corners of the two faces, so the
        // maximum is taken over the whole picked face and not from the pick point.
        Assert.Contains("\"maxDistance\": 53.852", byPoint);
        // The hole axis is at X 30 with radius 4, so the cylinder comes within 30 − 4 = 26 mm of
        // the YZ plane.
        Assert.Contains("\"minDistance\": 26", await server.OkAsync("measure_distance", new { kind1 = "face", index1 = 12, kind2 = "plane_yz" }));

        // Face 6, the underside of the upper step, lies on face 1, the top of the lower step, at Z
        // 10, so the gap is zero and a contact point is reported.
        var contact = await server.OkAsync("measure_contact", new { kind1 = "face", index1 = 6, kind2 = "face", index2 = 1 });
        Assert.Contains("\"gap\": 0", contact);
        Assert.Contains("\"contactPoint\"", contact);
        // With a 40 mm gap the contactPoint key is left out rather than written empty.
        var apart = await server.OkAsync("measure_contact", new { kind1 = "face", index1 = 3, kind2 = "plane_yz" });
        Assert.Contains("\"gap\": 40", apart);
        Assert.DoesNotContain("contactPoint", apart);
        Assert.Contains("неизмерима", await server.FailAsync("measure", new { kind1 = "edge", index1 = 0, kind2 = "body", index2 = 0 }));
    }

    [Fact]
    public async Task FaceByIndexCoveredByAnotherBodyIsRefused()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        await server.OkAsync("create_primitive", new { kind = "block", length = 10, width = 30, height = 30 });
        // The first block spans X 0…10 and the second X 10…20, so the two share the plane X 10.
        await server.OkAsync("create_primitive", new { kind = "block", x = 10, length = 10, width = 10, height = 10 });
        // The point (10, 5, 5) lies on that shared plane; the indexed face is looked up again by
        // its own point, and the call is refused when that lookup does not return it.
        Assert.Contains("Грань[11] не нашлась по своей же точке (10, 5, 5) — возможно, она скрыта другим телом",
            await server.FailAsync("measure_distance", new { kind1 = "face", index1 = 11, kind2 = "face", x2 = 20, y2 = 5, z2 = 5 }));
    }

    [Fact]
    public async Task SectionOfTheSolidByABasePlane()
    {
        await using var server = await SteppedAsync();
        // At Z 5 only the lower step is cut: 40·30 − π·4² ≈ 1149.738 mm², centroid X = (1200·20 −
        // 50.27·30)/1149.74 ≈ 19.563.
        var text = await server.OkAsync("section_properties", new { plane = "XOY", offset = 5 });
        Assert.Contains("площадь: 1149.738 мм²", text);
        Assert.Contains("центр тяжести: (19.563, 15.000, 5.000)", text);
        // At Y 15 the plane runs through the hole axis: the L-shaped section of 400 + 200 mm²
        // minus the 8×10 slot of the hole gives 520.
        var json = await server.OkAsync("section_properties", new { plane = "XOZ", offset = 15, json = true });
        Assert.Contains("\"area\": 520", json);
        Assert.Contains("\"principalAngleDeg\"", json);
        // Z 30 is above the 20 mm tall block, so the section is empty and the call fails.
        Assert.Contains("не пересекает ни одного твёрдого тела", await server.FailAsync("section_properties", new { plane = "XOY", offset = 30 }));
    }

    [Fact]
    public async Task DrawingWithViewsIsDescribed()
    {
        await using var server = await SteppedAsync();
        await server.OkAsync("document_save", new { path = Step });
        Assert.Contains("не двумерный", await server.FailAsync("describe_drawing"));
        await server.OkAsync("document_create", new { type = "drawing" });
        // Standard views of the saved part go into a new drawing, and view 1 then gets a text
        // label.
        await server.OkAsync("drawing_create_standard_views", new { path = Step, x = 60, y = 200 });
        await server.OkAsync("drawing_add_text", new { viewNumber = 1, x = 10, y = 10, text = "Ступень" });

        var text = await server.OkAsync("describe_drawing", new { kind = "text" });
        Assert.StartsWith("Документ (Drawing), видов: 4.", text);
        Assert.Contains("[вид 1, 0] «Ступень» в (10, 10)", text);
        var json = await server.OkAsync("describe_drawing_2d", new { viewNumber = 1 });
        // The JSON is indented, so the expected array text includes the newlines and spaces.
        Assert.Contains("\"viewNumbers\": [\n    1\n  ]", json);
        Assert.Contains("Вида с номером 9 в документе нет", await server.FailAsync("describe_drawing", new { viewNumber = 9 }));
    }

    [Fact]
    public async Task SelectionIsOnlyRead()
    {
        await using var server = await SteppedAsync();
        Assert.Equal("Выделение: ничего не выделено.", await server.OkAsync("get_selection"));
        await server.OkAsync("document_create", new { type = "fragment" });
        // A fragment is neither a part nor an assembly, so reading its selection fails.
        Assert.Contains("Выделение читается только у детали или сборки", await server.FailAsync("get_selection"));
    }
}

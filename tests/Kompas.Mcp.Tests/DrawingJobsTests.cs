/*
 * Runs the drawing tools end to end against one fixture. DrawingAsync saves a 50 mm cube part to
 * val.m3d, then opens a drawing holding its three standard views. Most tests then add or change
 * views, sections, dimensions, annotations, the title block and sheets, and check fragments of the
 * text or JSON reply. The two image tests call the client directly so they can inspect the
 * separate text and image content blocks from ModelContextProtocol.Protocol.
 */
using ModelContextProtocol.Protocol;

namespace Kompas.Mcp.Tests;

/// <summary>Работы с чертежом через сервер: виды сохранённой детали, разрезы, размеры, обозначения, штамп, растр.</summary>
public sealed class DrawingJobsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, so saved parts and exported images never collide
    /// between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-drawing").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Views are built from this saved file, so the part has to be saved before any view refers to
    /// it.
    /// </summary>
    private string Part => Path.Combine(_dir, "val.m3d");

    /// <summary>Сервер с сохранённой деталью (куб 50 мм) и чертежом с её стандартными видами 1 (спереди), 2 (сверху), 3 (слева).</summary>
    private async Task<ServerHarness> DrawingAsync()
    {
        var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", name = "Вал" });
        // A 50×50 rectangle extruded by 50 gives the cube. The sketch id is taken from the
        // sketch_create reply.
        var sketch = FeatureJobsTests.Sketch(await server.OkAsync("sketch_create",
            new { plane = "XOY", entities = new[] { FeatureJobsTests.Rectangle(0, 0, 50, 50) } }));
        await server.OkAsync("extrude", new { sketchId = sketch, depth = 50 });
        await server.OkAsync("document_save", new { path = Part });
        await server.OkAsync("document_create", new { type = "drawing" });
        // The standard views must come last: they read the saved part while the new drawing is
        // active.
        await server.OkAsync("drawing_create_standard_views", new { path = Part, x = 60, y = 200 });
        return server;
    }

    [Fact]
    public async Task StandardViewsAndOneOrientedViewOfASavedPart()
    {
        await using var server = await DrawingAsync();
        // A second set of views is added at half scale with hidden lines, and the reply reports
        // the counts and the hidden-line flag.
        var views = await server.OkAsync("drawing_create_standard_views",
            new { path = Part, x = 300, y = 200, scale = 0.5, projections = new[] { "left", "iso" }, hiddenLines = true });
        Assert.Contains("\"created\": 3", views);
        Assert.Contains("\"total\": 3", views);
        Assert.Contains("\"hiddenLinesApplied\": true", views);
        Assert.Contains("Неизвестная проекция вида 'aside'",
            await server.FailAsync("drawing_create_standard_views", new { path = Part, x = 0, y = 0, projections = new[] { "aside" } }));
        // The orientation may be given by its Russian name, and the reply marks the new view as
        // associative.
        var view = await server.OkAsync("drawing_add_view", new { path = Part, orientation = "сверху", x = 100, y = 60 });
        Assert.Contains("ассоциативный (#Сверху)", view);
    }

    [Fact]
    public async Task SectionFromAPolylineCutLine()
    {
        await using var server = await DrawingAsync();
        // points are x,y pairs: (-10,10), (20,10), (20,40), (60,40). This stepped cut line crosses
        // the 50 mm square, and the label Б yields section Б-Б.
        var section = await server.OkAsync("drawing_add_section", new
        {
            baseViewNumber = 1, x = 200, y = 60, label = "Б", kind = "section", arrowSide = "right",
            points = new[] { -10.0, 10, 20, 10, 20, 40, 60, 40 },
        });
        Assert.Contains("Построен сечение Б-Б", section);
        Assert.Contains("Штриховок на виде: 3", section);
        // A straight line at y=90 lies outside the 50 mm square, crosses no geometry, and is
        // refused.
        Assert.Contains("не пересекла геометрию",
            await server.FailAsync("drawing_add_section", new { baseViewNumber = 1, x = 200, y = 60, x1 = -10, y1 = 90, x2 = 60, y2 = 90 }));
        Assert.Contains("Неизвестный вид разреза 'slice'",
            await server.FailAsync("drawing_add_section", new { baseViewNumber = 1, x = 200, y = 60, kind = "slice" }));
    }

    [Fact]
    public async Task ViewReadAndModelPointProjected()
    {
        await using var server = await DrawingAsync();
        var view = await server.OkAsync("read_drawing", new { sections = "view", viewNumber = 2 });
        Assert.Contains("Вид 2 «Сверху»", view);
        // In the top view, the model's +Z axis maps to the direction (0,-1) on the sheet.
        Assert.Contains("+Z → (0, -1)", view);
        Assert.Contains("\"x\": 30", await server.OkAsync("drawing_project_point", new { viewNumber = 3, x = 10, y = 20, z = 30 }));
        // View 0 is refused as not associative, so a point cannot be projected there.
        Assert.Contains("не ассоциативный", await server.FailAsync("drawing_project_point", new { viewNumber = 0, x = 0, y = 0, z = 0 }));
    }

    [Fact]
    public async Task MoveAndDeleteViewsAndObjects()
    {
        await using var server = await DrawingAsync();
        // View 2 is reported as moving from (60,180) to (60,150).
        Assert.Contains("переставлен с (60, 180) в (60, 150)", await server.OkAsync("drawing_move_view", new { viewNumber = 2, x = 60, y = 150 }));
        await server.OkAsync("drawing_add_text", new { x = 0, y = 60, text = "Метка" });
        // The text added without a viewNumber is then found as text 0 of view 1. The reply gives
        // its shift and the new lower-left corner of its box.
        Assert.Contains("сдвинут на (5, -3) мм. Новый левый-нижний угол габарита: (65, 257)",
            await server.OkAsync("drawing_move_object", new { viewNumber = 1, kind = "text", index = 0, dx = 5, dy = -3 }));
        Assert.Contains("Удалён объект [0] типа text «Метка»",
            await server.OkAsync("drawing_delete", new { target = "object", viewNumber = 1, kind = "text", index = 0 }));
        // The section becomes view 4. Deleting that view also removes its cut line A-A from the
        // base view and leaves views 1 to 3.
        await server.OkAsync("drawing_add_section", new { baseViewNumber = 1, x = 200, y = 60, x1 = -10, y1 = 25, x2 = 60, y2 = 25 });
        var deleted = await server.OkAsync("drawing_delete", new { target = "view", viewNumber = 4 });
        Assert.Contains("Линия разреза «А-А» на базовом виде удалена", deleted);
        Assert.Contains("было видов: 4", deleted);
        Assert.Contains("Остались виды: 1, 2, 3.", deleted);
        // After the deletion, the next added view takes number 4 again. A text placed in it can be
        // moved like any other object.
        Assert.Contains("Вид 4", await server.OkAsync("drawing_add_view", new { path = Part, orientation = "iso", x = 300, y = 100, scale = 0.5 }));
        await server.OkAsync("drawing_add_text", new { viewNumber = 4, x = 0, y = 0, text = "Изо" });
        Assert.Contains("сдвинут на (4, 2) мм", await server.OkAsync("drawing_move_object", new { viewNumber = 4, kind = "text", index = 0, dx = 4, dy = 2 }));
        Assert.Equal(2, server.Asked.Count);
    }

    [Fact]
    public async Task SheetFormatAndAddedSheet()
    {
        await using var server = await DrawingAsync();
        // A3 in landscape is 420 mm wide, and the drawing still has one sheet.
        var a3 = await server.OkAsync("drawing_sheet_format", new { format = "A3", landscape = true });
        Assert.Contains("\"width\": 420", a3);
        Assert.Contains("\"landscape\": true", a3);
        Assert.Contains("\"sheetCount\": 1", a3);
        // A user-sized sheet is added as sheet 2. The custom format without sizes is refused with
        // a request for width and height.
        var added = await server.OkAsync("drawing_add_sheet", new { format = "user", width = 500, height = 300 });
        Assert.Contains("\"sheetNumber\": 2", added);
        Assert.Contains("Для format=user ширина", await server.FailAsync("drawing_add_sheet", new { format = "custom" }));
    }

    [Fact]
    public async Task TitleBlockFilledAndReadBack()
    {
        await using var server = await DrawingAsync();
        // Surrounding spaces in the name are trimmed, so the read-back text is Вал. No column is
        // reported as not accepted.
        var filled = await server.OkAsync("drawing_fill_title_block", new { name = " Вал ", designation = "АБВ.001", developer = "Иванов" });
        Assert.Contains("\"columnId\": 110", filled);
        Assert.DoesNotContain("\"accepted\": false", filled);
        var read = await server.OkAsync("read_drawing", new { sections = "title_block" });
        Assert.Contains("\"label\": \"разработал\"", read);
        Assert.Contains("\"text\": \"Вал\"", read);
        // A call whose only column is blank is refused, because at least one column is required.
        Assert.Contains("хотя бы одну графу", await server.FailAsync("drawing_fill_title_block", new { name = " " }));
    }

    [Fact]
    public async Task DimensionsWithToleranceAndAddress()
    {
        await using var server = await DrawingAsync();
        // Measured horizontally from (0,0) to (50,0), the dimension is 50, and the deviations are
        // read back in words.
        var linear = await server.OkAsync("drawing_add_linear_dimension",
            new { x1 = 0, y1 = 0, x2 = 50, y2 = 0, x3 = 25, y3 = -10, orientation = "horizontal", tolerance = "+0.2/-0.1", prefix = "2x" });
        Assert.Contains("\"value\": 50", linear);
        Assert.Contains("\"toleranceReadBack\": \"отклонения +0.2/-0.1\"", linear);
        // Points (10,0) and (10,20) share x, so a horizontal dimension would be zero and is
        // refused.
        Assert.Contains("нулевое значение", await server.FailAsync("drawing_add_linear_dimension",
            new { x1 = 10, y1 = 0, x2 = 10, y2 = 20, x3 = 0, y3 = 0, orientation = "horizontal" }));
        // A radius of 10 gives a diametral value of 20 and a radial value of 10. Addressing an arc
        // by index fails because the view has no arcs.
        Assert.Contains("\"value\": 20", await server.OkAsync("drawing_add_diametral_dimension", new { xc = 25, yc = 25, radius = 10, tolerance = "H7" }));
        Assert.Contains("\"value\": 10", await server.OkAsync("drawing_add_radial_dimension", new { xc = 25, yc = 25, radius = 10 }));
        Assert.Contains("На виде объектов типа arc: 0", await server.FailAsync("drawing_add_radial_dimension", new { objectKind = "arc", objectIndex = 0 }));
        // The rays from (0,0) run through (50,0) at 0° and through (-50,50) at 135°, so the result
        // is 135.
        Assert.Contains("\"value\": 135", await server.OkAsync("drawing_add_angular_dimension",
            new { xc = 0, yc = 0, x1 = 50, y1 = 0, x2 = -50, y2 = 50, x3 = 10, y3 = 10, angleType = "max" }));
    }

    [Fact]
    public async Task AnnotationsAndTheirCounts()
    {
        await using var server = await DrawingAsync();
        Assert.Contains("\"value\": \"Ra 3.2\"", await server.OkAsync("drawing_add_rough", new { x = 50, y = 50, value = "Ra 3.2", signType = "delete" }));
        await server.OkAsync("drawing_add_text", new { x = 0, y = 60, text = "Надпись" });
        // Text made only of whitespace is refused as empty.
        Assert.Contains("Текст не должен быть пустым", await server.FailAsync("drawing_add_text", new { x = 0, y = 60, text = " " }));
        Assert.Contains("\"x\": 70", await server.OkAsync("drawing_add_leader", new { x = 50, y = 25, textX = 70, textY = 40, text = "2 отв.", shelfDirection = "right" }));
        // The axis runs from y=-5 to y=55, which is 60 mm, and its start point is echoed back.
        var axis = await server.OkAsync("drawing_add_axis", new { x1 = 25, y1 = -5, x2 = 25, y2 = 55 });
        Assert.Contains("длина 60 мм", axis);
        Assert.Contains("\"y\": -5", axis);
        // kind=center draws a centre mark at (25,25) from one point and a size.
        var centre = await server.OkAsync("drawing_add_axis", new { kind = "center", x1 = 25, y1 = 25, size = 8 });
        Assert.Contains("центровая в (25,25)", centre);
        Assert.Contains("\"x\": 25", centre);
        Assert.Contains("IsCreated=True", await server.OkAsync("drawing_unspecified_rough", new { value = "Ra 6.3" }));
        // The object counts confirm that the rough, the text and the leader were added.
        var counts = await server.OkAsync("read_drawing", new { sections = "objects" });
        Assert.Contains("\"roughs\": 1", counts);
        Assert.Contains("\"texts\": 1", counts);
        Assert.Contains("\"leaders\": 1", counts);
    }

    [Fact]
    public async Task RequirementsSetAndRead()
    {
        await using var server = await DrawingAsync();
        // A leading newline and mixed CRLF/LF endings still yield 2 lines, with no empty item.
        Assert.Contains("строк 2", await server.OkAsync("drawing_set_requirements", new { text = "\n1. Кромки притупить.\r\n2. Радиусы 1 мм.\n" }));
        // sections takes a comma list with spaces, while an unknown section name is refused.
        var read = await server.OkAsync("read_drawing", new { sections = "requirements, view" });
        Assert.Contains("\"summary\": \"2 пункт(ов)\"", read);
        Assert.Contains("Вид 1 «Спереди»", read);
        Assert.Contains("Неизвестный раздел 'stamp'", await server.FailAsync("read_drawing", new { sections = "stamp" }));
    }

    [Fact]
    public async Task DrawingExportedAsImage()
    {
        await using var server = await DrawingAsync();
        // The out subfolder does not exist beforehand; the file is read back after the call.
        var path = Path.Combine(_dir, "out", "drawing.png");
        var result = await server.Client.CallToolAsync("drawing_export_image", new Dictionary<string, object?> { ["path"] = path, ["resolution"] = 48 });
        Assert.Contains("PNG 397×561", result.Content.OfType<TextContentBlock>().Single().Text);
        // The image block returned to the client carries exactly the bytes written to disk.
        Assert.Equal(File.ReadAllBytes(path), result.Content.OfType<ImageContentBlock>().Single().DecodedData.ToArray());
    }

    [Fact]
    public async Task PartSnapshotComesBackAsImage()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        var file = Path.Combine(_dir, "snap.png");
        // The snapshot of an empty part uses the iso view with Z up, gives an 800×600 PNG, and is
        // also saved to file.
        var result = await server.Client.CallToolAsync("model_snapshot",
            new Dictionary<string, object?> { ["view"] = "iso", ["up"] = "Z", ["saveToFile"] = file });
        Assert.StartsWith("Снимок 3D-модели: ракурс iso, вверх Z, PNG 800×600", result.Content.OfType<TextContentBlock>().Single().Text);
        Assert.Equal("image/png", result.Content.OfType<ImageContentBlock>().Single().MimeType);
        Assert.True(File.Exists(file));
        // up without a named view is refused.
        Assert.Contains("up задаёт «вверх» для именованного ракурса", await server.FailAsync("model_snapshot", new { up = "Z" }));
        await server.OkAsync("document_create", new { type = "drawing" });
        // Once a drawing is active, the snapshot is refused and points to drawing_export_image.
        Assert.Contains("его картинку делает drawing_export_image", await server.FailAsync("model_snapshot"));
    }
}

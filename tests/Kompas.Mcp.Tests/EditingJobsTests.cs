/*
 * Drives face and body editing tools end to end through ServerHarness on a 40×20×10 block, built
 * by sketching a rectangle and extruding it, optionally with a through hole. Each test starts its
 * own server and runs tools in sequence on the same active part, so each volume depends on the
 * edits before it. OkAsync returns the tool's text and FailAsync its error text. Edit results end
 * with the build verdict, body count and total volume, and turning AutoValidation off drops that
 * tail.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Правки граней и тел и проверка построения через сервер: блок 40×20×10 из эскиза и выдавливания.</summary>
public sealed class EditingJobsTests
{
    /// <summary>Сервер с деталью-блоком 40×20×10 (и, по желанию, сквозным отверстием Ø6 в (10; 10)).</summary>
    private static async Task<ServerHarness> BlockAsync(bool hole = false)
    {
        var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        // The rectangle from (0,0) to (40,20), extruded 10, gives 8000 mm³.
        await ExtrudeAsync(server, new { type = "rectangle", points = new[] { new { x = 0, y = 0 }, new { x = 40, y = 20 } } }, false);
        if (hole)
            await ExtrudeAsync(server, new { type = "circle", centerX = 10, centerY = 10, radius = 3 }, true);
        return server;
    }

    private static async Task ExtrudeAsync(ServerHarness server, object entity, bool cut)
    {
        var sketch = await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { entity } });
        // The id that extrude needs is taken from the sketch_create output by
        // FeatureJobsTests.Sketch.
        var id = FeatureJobsTests.Sketch(sketch);
        // A cut goes through all, and a plain extrusion uses depth 10. The cast to object is
        // needed because the two anonymous types differ.
        await server.OkAsync("extrude", cut ? new { sketchId = id, cut, throughAll = true } : (object)new { sketchId = id, depth = 10 });
    }

    /// <summary>
    /// A single point in the middle of the top face (z = 10) addresses that face.
    /// </summary>
    private static readonly object[] TopFace = [new { x = 20, y = 10, z = 10 }];

    [Fact]
    public async Task MoveFaceByPointAndByIndexWithExpression()
    {
        await using var server = await BlockAsync();
        // A move of -15 is refused, and the failure text reports FaceMover.Update returning FALSE.
        Assert.Contains("FaceMover.Update вернул FALSE для заданного направления",
            await server.FailAsync("move_face", new { points = TopFace, distance = -15 }));
        // Moving the top face up by 5 gives 40×20×15 = 12000 mm³.
        Assert.Equal("Сдвинуто граней: 1 на 5 мм. Построение чистое. Тел: 1, объём 12000.0 мм³.",
            await server.OkAsync("move_face", new { points = TopFace, distance = 5 }));
        await server.OkAsync("set_variable", new { variables = new[] { new { name = "h", expression = "2" } } });
        // Distance may name a variable. Face 1 behaves as the 40×20 top face here: h = 2 adds
        // 40×20×2 = 1600, reaching 13600.
        var bound = await server.OkAsync("move_face", new { faceIndices = new[] { 1 }, distance = "h" });
        Assert.Contains("Ведомые параметры: «Расстояние» ← h = 2.", bound);
        Assert.Contains("объём 13600.0 мм³", bound);
        // Neither points nor faceIndices are given, so the move is refused.
        Assert.Contains("Не задана ни одна грань", await server.FailAsync("move_face", new { distance = 1 }));
    }

    [Fact]
    public async Task MoveFaceByIndexFindsAFaceWithAHoleInItsMiddle()
    {
        await using var server = await BlockAsync();
        // Subtracting a Ø6 cylinder at (20,10) leaves a hole in the middle of face 1, and moving
        // that face by index still succeeds.
        await server.OkAsync("create_primitive", new { kind = "cylinder", x = 20, y = 10, diameter = 6, height = 10, result = "subtract" });
        Assert.Contains("Сдвинуто граней: 1 на 5 мм", await server.OkAsync("move_face", new { faceIndices = new[] { 1 }, distance = 5 }));
    }

    [Fact]
    public async Task ResizeRemoveAndReplaceFaces()
    {
        await using var server = await BlockAsync(hole: true);
        // Face 6 is the hole wall. Its previous size is 6, and widening it to 10 leaves 8000 −
        // π·5²·10 ≈ 7214.6 mm³.
        var resized = await server.OkAsync("resize_face", new { faceIndices = new[] { 6 }, size = 10 });
        Assert.Contains("\"previousSize\": 6", resized);
        Assert.Contains("Построение чистое. Тел: 1, объём 7214.6 мм³.", resized);
        // Face 0 cannot be resized, and the error reports the resizer type as Unknown.
        Assert.Contains("FaceResizerType = Unknown", await server.FailAsync("resize_face", new { faceIndices = new[] { 0 }, size = 10 }));
        // Removing face 6 closes the hole, and the volume returns to the full 8000 mm³.
        Assert.Contains("объём 8000.0 мм³", await server.OkAsync("remove_face", new { faceIndices = new[] { 6 } }));
        // Replacing the top face with XOY offset by 25 makes the block 25 tall: 40×20×25 = 20000
        // mm³.
        var replaced = await server.OkAsync("replace_face", new { points = TopFace, targetPlane = "XOY", offset = 25 });
        Assert.Contains("\"targetPosition\": 25", replaced);
        Assert.Contains("объём 20000.0 мм³", replaced);
    }

    [Fact]
    public async Task SplitMoveAndUniteBodies()
    {
        await using var server = await BlockAsync();
        // A split at z = 4 gives two bodies with the total volume unchanged.
        Assert.Contains("Тел: 2, объём 8000.0 мм³", await server.OkAsync("split_solid_by_plane", new { plane = "XOY", offset = 4 }));
        Assert.Equal("Тело [1] перенесено на (0; 0; 10) мм. Построение чистое. Тел: 2, объём 8000.0 мм³.",
            await server.OkAsync("move_body", new { bodyIndex = 1, dz = 10 }));
        // Body [0] spans z 0…4 and body [1] now spans z 14…20, so union is refused and the 10 mm
        // gap is reported.
        Assert.Contains("Ближе всего [0]↔[1]: 10 мм между габаритами (по осям: Z 10)", await server.FailAsync("boolean", new { op = "union" }));
        // Moving body [1] down 10 and across 5 in X makes the two bodies touch again at z = 4.
        await server.OkAsync("move_body", new { bodyIndex = 1, dx = 5, dz = -10 });
        // With no op, union is used, and one body remains afterwards.
        Assert.Contains("\"after\": 1", await server.OkAsync("boolean", new { }));
    }

    [Fact]
    public async Task FailedSplitLeavesTheTreeUnchanged()
    {
        await using var server = await BlockAsync();
        // A name containing a line break is refused.
        await server.FailAsync("split_solid_by_plane", new { plane = "XOY", offset = 4, name = "a\nb" });
        // Offset 50 lies outside the 10 mm block, so the split cannot be built.
        Assert.Contains("SplitSolid.Update вернул FALSE", await server.FailAsync("split_solid_by_plane", new { plane = "XOY", offset = 50 }));
        // Neither failed split leaves an offset plane behind in the tree.
        Assert.DoesNotContain("Смещённая плоскость", await server.OkAsync("describe_model", new { sections = "tree" }));
    }

    [Fact]
    public async Task ScaleBodyAboutCentreAndAxes()
    {
        await using var server = await BlockAsync();
        // Uniform scale 2 about the origin multiplies the volume by 8: 8000 → 64000.
        var scaled = await server.OkAsync("scale_body", new { scale = 2 });
        Assert.Contains("\"anchor\": \"начала координат\"", scaled);
        Assert.Contains("объём 64000.0 мм³", scaled);
        // scaleZ 0.5 about a given centre halves the volume, 64000 → 32000. The other axes default
        // to 1.
        Assert.Contains("объём 32000.0 мм³", await server.OkAsync("scale_body", new { scaleZ = 0.5, center = new { x = 1, y = 2, z = 3 } }));
        Assert.Contains("не оба", await server.FailAsync("scale_body", new { scale = 2, scaleX = 3 }));
    }

    [Fact]
    public async Task BuildErrorsOfTheTree()
    {
        await using var server = await BlockAsync();
        await server.OkAsync("split_solid_by_plane", new { plane = "XOY", offset = 4 });
        await server.OkAsync("move_body", new { bodyIndex = 1, dz = 10 });
        // Deleting feature 3 leaves the body move pointing at a missing object.
        await server.OkAsync("feature_delete", new { featureIndex = 3 });
        var errors = await server.OkAsync("validate_model");
        // validate_model opens with a warning line naming the broken operation and code 185, and
        // the JSON repeats the code as errorCode.
        Assert.StartsWith("⚠ Внимание: 1 операц. в ошибке: \"Перемещение тела:1\" (код 185: объект не найден)", errors);
        Assert.Contains("\"errorCode\": 185", errors);
    }

    [Fact]
    public async Task AutoValidationOffDropsTheVerdict()
    {
        await using var server = await BlockAsync();
        // AutoValidation lives on the server's shared services, so switching it off drops the
        // verdict sentence from later tool results.
        server.Services.AutoValidation.Enabled = false;
        Assert.Equal("Сдвинуто граней: 1 на 5 мм.", await server.OkAsync("move_face", new { points = TopFace, distance = 5 }));
    }
}

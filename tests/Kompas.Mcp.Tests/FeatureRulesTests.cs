/*
 * Covers the feature rules that can be checked without building geometry: handle parsing,
 * extrude-end and thin-side validation, pattern parameters, cascade text, rename confirmation,
 * loft-section suspicion, edge-size advice and suppression input. Several tests use the server
 * helpers from FeatureJobsTests to show that argument checks run before the model is touched.
 * Others show the server explaining a failed loft or fillet.
 */
using System.Text.Json;
using Kompas.Mcp.Core.Modeling;
using static Kompas.Mcp.Tests.FeatureJobsTests;

namespace Kompas.Mcp.Tests;

/// <summary>Правила операций: разбор хендлов и входа, проверки тонкой стенки, ребра и массивов, выбор ребра по
/// ближайшей точке, текст каскада, вердикт переименования, сторона обратного вращения, объяснения отказа операции по
/// сечениям и скругления.</summary>
public sealed class FeatureRulesTests
{
    [Theory]
    [InlineData(null, 0)]
    [InlineData("""["op_ab_1_2", " sk_ab_1_3 "]""", 2)]
    public void HandleListsParseEachElementAsOneHandle(string? json, int count)
    {
        // Clone detaches each element from the parsed document, so the array holds values that
        // stand on their own. A null array yields no handles rather than an error.
        object?[]? raw = json is null ? null : [.. JsonDocument.Parse(json).RootElement.EnumerateArray().Select(e => (object?)e.Clone())];
        // The second element has spaces around it and still counts as one handle.
        Assert.Equal(count, BuildHandleInputs.ParseMany(raw, "ids").Count);
    }

    [Theory]
    [InlineData("""["op_ab_1_2", ""]""", "Элемент ids[1] пуст")]
    [InlineData("""["op_ab_1_2", 7]""", "ids[1]=7")]
    public void HandleListsNameTheBadElement(string json, string cause)
    {
        // Errors name the array and the element index, and show a non-string value as it was
        // given.
        object?[] raw = [.. JsonDocument.Parse(json).RootElement.EnumerateArray().Select(e => (object?)e.Clone())];
        Assert.Contains(cause, Assert.ThrowsAny<ArgumentException>(() => BuildHandleInputs.ParseMany(raw, "ids")).Message);
    }

    /// <summary>
    /// The arguments are: depth given, throughAll given, face index. Any two end conditions
    /// together are rejected, and a negative face index is rejected even on its own.
    /// </summary>
    [Theory]
    [InlineData(true, false, 2, "untilFace и depth исключают друг друга")]
    [InlineData(false, true, 2, "untilFace и throughAll исключают друг друга")]
    [InlineData(false, false, -1, "Индекс грани не может быть отрицательным")]
    [InlineData(true, true, null, "throughAll и depth исключают друг друга")]
    public void ExtrudeEndsExcludeEachOther(bool depth, bool throughAll, int? face, string cause) =>
        Assert.Contains(cause, Assert.ThrowsAny<ArgumentException>(() => ExtrudeUntilFace.Validate(depth, throughAll, face)).Message);

    /// <summary>
    /// Parsing trims and ignores case; "middle" maps to Both, and a missing side defaults to
    /// Outward.
    /// </summary>
    [Theory]
    [InlineData("in", ThinSide.Inward)]
    [InlineData(" Middle ", ThinSide.Both)]
    [InlineData(null, ThinSide.Outward)]
    public void ThinSideTakesItsAliases(string? text, ThinSide side) => Assert.Equal(side, ThinSides.Parse(text));

    /// <summary>
    /// Step is left null only for circular, which together with the missing axis produces "axis,
    /// step". The other cases get step 5, so each fails on just the parameter named.
    /// </summary>
    [Theory]
    [InlineData("mirror", 1, "X", null, "XOY", "kind=mirror не принимает axis")]
    [InlineData("linear", 0, "X", 3, null, "нужны featureIds")]
    [InlineData("circular", 1, null, 3, null, "не заданы axis, step")]
    [InlineData("linear", 1, "X", 3, "XOY", "kind=linear не принимает plane")]
    [InlineData("spiral", 1, "X", 3, null, "Неизвестный kind 'spiral'")]
    public void PatternKindChecksParametersByKind(string kind, int sources, string? axis, object? count, string? plane, string cause) =>
        Assert.Contains(cause, Assert.Throws<ArgumentException>(() =>
            PatternKinds.Parse(kind, sources, axis!, count, kind == "circular" ? null : 5, plane)).Message);

    /// <summary>Числа тонкой стенки, ребра и массивов проверяются на сервере тем же кодом, что и строят.</summary>
    [Theory]
    [InlineData("extrude", "thinThickness", "Толщина стенки должна быть >= 0")]
    [InlineData("extrude", "thinSide", "Неизвестная сторона стенки")]
    [InlineData("rib", "thickness", "Значение должно быть > 0")]
    [InlineData("rib", "side", "Неизвестное направление ребра")]
    [InlineData("pattern", "count", "число экземпляров должно быть целым")]
    [InlineData("pattern", "count1", "Значение должно быть >= 2")]
    [InlineData("pattern", "step", "Значение должно быть > 0")]
    public async Task ThinRibAndPatternNumbersAreChecked(string tool, string wrong, string cause)
    {
        // The plate's sketch and extrusion serve as valid sources, so each case fails only on the
        // one wrong number.
        var (server, sketch, plate) = await PlateAsync();
        await using var _server = server;
        // Each case makes exactly one value invalid: a negative wall, an unknown side, zero
        // thickness, a fractional or too-small count, or a zero step.
        object args = (tool, wrong) switch
        {
            ("extrude", "thinThickness") => new { sketchId = sketch, depth = 5, thinThickness = -1 },
            ("extrude", _) => new { sketchId = sketch, depth = 5, thinThickness = 1, thinSide = "sideways" },
            ("rib", "thickness") => new { sketchId = sketch, thickness = 0 },
            ("rib", _) => new { sketchId = sketch, thickness = 2, side = "diagonal" },
            (_, "count") => new { kind = "linear", featureIds = new[] { plate }, axis = "X", count = 2.5, step = 10 },
            (_, "count1") => new { kind = "linear", featureIds = new[] { plate }, axis = "X", count = 1, step = 10 },
            _ => new { kind = "circular", featureIds = new[] { plate }, axis = "Z", count = 3, step = 0 },
        };
        Assert.Contains(cause, await server.FailAsync(tool, args));
    }

    /// <summary>Точка на ребре — в допуске 0,1 мм; в углу — стык рёбер; вдали — ближайшее ребро с расстоянием.</summary>
    [Theory]
    [InlineData(0, 30.05, 10, null)]
    [InlineData(-50, -30, 10, "точка на стыке рёбер")]
    [InlineData(0, 5, 8, "ближайшее ребро #")]
    [InlineData(0, 30.2, 10, "в 0.2 мм")]
    public async Task EdgeIsPickedByTheNearestPoint(double x, double y, double z, string? miss)
    {
        // The plate's top edge y = 30 lies at z = 10.
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        // CallAsync returns the error flag instead of failing, so both outcomes can be checked in
        // one test.
        var (text, isError) = await server.CallAsync("chamfer_edge", new { distance = 1, x, y, z });
        // 30.05 is within the 0.1 mm tolerance of the top edge and succeeds. The corner point
        // touches two edges and fails. (0, 5, 8) is inside the plate, away from every edge. 30.2
        // misses by 0.2 mm, and the error gives the distance.
        Assert.Equal(miss is not null, isError);
        if (miss is not null) Assert.Contains(miss, text);
    }

    /// <summary>
    /// Arguments are names before, names after, own node name and whether a helper went too. Case
    /// 2: the helper "Точка:1" went with the node, so nothing extra is reported. Case 3: one "A" is
    /// the node itself, so only the unnamed node counts as cascade.
    /// </summary>
    [Theory]
    [InlineData(new[] { "Эскиз:2", "Выдавливание:1", "Массив:1" }, new[] { "Выдавливание:1" }, "Эскиз:2", false,
        " Каскадом удалено ещё 1: «Массив:1» — они опирались на удалённый объект; их хендлы больше не действуют.")]
    [InlineData(new[] { "Отверстие:1", "Точка:1", "Фаска:1" }, new[] { "Фаска:1" }, "Отверстие:1", true, "")]
    [InlineData(new[] { "A", "A", "" }, new[] { "A" }, "A", false, " Каскадом удалено ещё 1: узлы без имени — они опирались на удалённый объект; их хендлы больше не действуют.")]
    public void CascadeTextNamesWhatWentBesidesTheNodeAndItsHelper(string[] before, string[] after, string own, bool helper, string text) =>
        Assert.Equal(text, PartModeler.CascadeText(before, after, own, helper));

    [Fact]
    public void CascadeTextIsSilentWithoutBothTrees() => Assert.Equal("", PartModeler.CascadeText(null, ["A"], "A", false));

    /// <summary>
    /// Arguments are label, old name, new name, name read from the entity, name read from the tree.
    /// A matching tree name confirms even when the entity says otherwise. With no tree name, a
    /// matching entity is enough but carries EchoOnlyNote. With neither, the rename passes
    /// unconfirmed with its note.
    /// </summary>
    [Theory]
    [InlineData("Плита", "Чужое", true, null)]
    [InlineData(null, "Плита", true, FeatureRename.EchoOnlyNote)]
    [InlineData(null, null, false, FeatureRename.UnconfirmedNote)]
    public void RenameIsConfirmedByTheTreeFirst(string? tree, string? entity, bool confirmed, string? note)
    {
        var result = FeatureRename.Confirm("Операция op_1", "Старое", "Плита", entity, tree);
        Assert.Equal((confirmed, note), (result.Confirmed, result.Note));
        Assert.Contains("переименована в «Плита» (было «Старое»)", FeatureRename.SuccessText(result));
    }

    /// <summary>
    /// A tree name that differs only in case is a failure. An empty entity name with no tree name
    /// also fails.
    /// </summary>
    [Theory]
    [InlineData("плита", null, "осталось «плита»")]
    [InlineData(null, "", "имя оказалось пустым")]
    public void RenameThatDidNotStickIsAnError(string? tree, string? entity, string cause) =>
        Assert.Contains(cause, Assert.Throws<InvalidOperationException>(() =>
            FeatureRename.Confirm("Операция op_1", "Старое", "Плита", entity, tree)).Message);

    [Fact]
    public async Task RevolveBackwardSweepsToTheOtherSide()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        var axis = new { type = "axis", points = new[] { Point(0, 0), Point(0, 30) } };
        var sketch = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new object[] { Rectangle(10, 0, 20, 30), axis } }));
        // A backward 90° turn of the x 10…20 strip about the Y axis moves it onto one side of the
        // Z axis. The box is expected to span Z 0…20.
        await server.OkAsync("revolve", new { sketchId = sketch, angle = 90, forward = false });
        Assert.Contains("Z 0.00…20.00]", await server.OkAsync("describe_model", new { sections = "box" }));
    }

    [Fact]
    public async Task LoftFailureMeasuresTheSections()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        var low = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", entities = new[] { Rectangle(0, 0, 20, 20) } }));
        // The second section is a sketch with no entities, at offset 30.
        var empty = Sketch(await server.OkAsync("sketch_create", new { plane = "XOY", offset = 30 }));
        var text = await server.FailAsync("loft", new { sketchIds = new[] { low, empty } });
        // The loft's refusal is turned into a report: each section's primitive count and size,
        // with the empty one called out.
        Assert.Contains("Create() операции по сечениям вернул FALSE.", text);
        Assert.Contains($"1. {low} — примитивов 4, габарит 20×20 мм", text);
        Assert.Contains("Сечения 2 ПУСТЫ", text);
    }

    /// <summary>
    /// Each scan gets width 10·aspect and height 10. With 1.2, 1.5 and 6.0, section 3 stands out
    /// against its neighbours. With 3.5, 3.5 and 4.0, no section does.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1.2, 1.5, 6.0 }, new[] { 3 })]
    [InlineData(new[] { 3.5, 3.5, 4.0 }, new int[0])]
    public void LoftSuspectIsTheSectionFarNarrowerThanItsNeighbours(double[] aspects, int[] suspects) =>
        Assert.Equal(suspects, LoftSectionCheck.Suspects(
            [.. aspects.Select((a, i) => new LoftSectionScan($"sk_{i}", i + 1, 4, 10 * a, 10, true))]));

    [Fact]
    public async Task FilletTooLargeForTheWallIsExplainedByEdgeLengths()
    {
        var (server, _, _) = await PlateAsync();
        await using var _server = server;
        // A radius of 20 cannot fit the 10 mm plate at its top edge. The failure reports the
        // radius and edge count, and notes that the one measured edge is longer than the radius.
        var text = await server.FailAsync("fillet_edge", new { radius = 20, x = 0, y = 30, z = 10 });
        Assert.Contains("Create() скругления вернул FALSE (радиус 20 мм, рёбер: 1).", text);
        Assert.Contains("Все ИЗМЕРЕННЫЕ рёбра (1 из 1) длиннее размера", text);
    }

    /// <summary>
    /// A 2 mm chamfer with edges 1.5 and 10 names the short edge. A fillet where both edges are
    /// longer than 2 gets advice to fillet them as a group.
    /// </summary>
    [Theory]
    [InlineData(EdgeSizeOperation.Chamfer, new[] { 1.5, 10.0 }, "катет больше длины 1 из 2 переданных рёбер: [0] 1.5")]
    [InlineData(EdgeSizeOperation.Fillet, new[] { 10.0, 12.0 }, "скругление ПАКЕТОМ")]
    public void EdgeSizeFailureNamesShortEdgesOrTheGroupAdvice(EdgeSizeOperation op, double[] lengths, string advice) =>
        Assert.Contains(advice, EdgeSizeCheck.Failure(op, 2, [.. lengths.Select((l, i) => new EdgeLength($"[{i}]", l))]));

    /// <summary>
    /// Arguments are the count of handles, the count of indices, and the indices. Mixing the two
    /// kinds, giving neither, or giving negative indices fails; every negative index is listed.
    /// </summary>
    [Theory]
    [InlineData(new[] { "op_a" }, new[] { 1 }, "Смешивать адресацию нельзя")]
    [InlineData(new string[0], new int[0], "Не задано, что исключать")]
    [InlineData(new string[0], new[] { -1, 2, -3 }, "не может быть отрицательным: -1, -3")]
    public void SuppressTakesOneAddressing(string[] ids, int[] indices, string cause) =>
        Assert.Contains(cause, Assert.ThrowsAny<ArgumentException>(() =>
            FeatureSuppressInput.Validate(ids.Length, indices.Length, indices)).Message);
}

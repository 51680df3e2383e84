/*
 * Tests the appearance rules in Kompas.Mcp.Core.Appearance directly, with no server. It covers
 * AppearanceRequest.Parse and its refusals, AppearanceColor parsing and formatting, finish names
 * and how a finish is recognised from optics, and how AppearanceTextures finds library textures,
 * reliefs and cutouts. The constructor lays out a small fake library under a temporary root.
 * Texture tests pass that root in place of the real library folder, and Dispose deletes it.
 */
using Kompas.Mcp.Core.Appearance;

namespace Kompas.Mcp.Tests;

/// <summary>Правила вида без КОМПАС: разбор запроса и его отказы, цвет, отделка, имена текстур и вырезов.</summary>
public sealed class AppearanceRulesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, so the fake library never leaks between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kompas-look").FullName;

    public AppearanceRulesTests()
    {
        // The mixed names are deliberate: Dark_Oak has a matching _relief file, steel has none,
        // and the cutout carries a _cutout suffix. The lookups below depend on exactly these
        // names.
        foreach (var file in new[] { "Textures/Dark_Oak.png", "Textures/steel.png", "Reliefs/Dark_Oak_relief.png", "Cutouts/mesh_cutout.png" })
        {
            // GetDirectoryName yields the Textures, Reliefs or Cutouts subfolder, which must exist
            // before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, file))!);
            // Only the files' existence matters to these tests, so each one holds just four bytes.
            File.WriteAllBytes(Path.Combine(_root, file), [0x89, (byte)'P', (byte)'N', (byte)'G']);
        }
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void RequestKeepsWhatItWasGiven()
    {
        // The arguments are target, indices, ids, color, opacity, finish and reset. Upper-case
        // "FACE" is accepted, and the duplicate index collapses, so [2, 2, 5] becomes [2, 5] with
        // Count 2.
        var request = AppearanceRequest.Parse("FACE", [2, 2, 5], null, "#C0392B", 0.4, "glossy", false);
        Assert.Equal(AppearanceTarget.Face, request.Target);
        Assert.Equal([2, 5], request.Indices);
        Assert.Equal(2, request.Count);
        // The colour value reverses the byte order of the hex text: "#C0392B" becomes 0x2B39C0,
        // with red C0 in the low byte.
        Assert.Equal((0x2B39C0, 0.4, AppearanceFinish.Glossy), (request.Color!.Value, request.Opacity!.Value, request.Finish!.Value));
        // TouchesMaps is false because no texture or cutout was given.
        Assert.False(request.TouchesMaps);
        // "operation" is accepted as an alias of Feature, and a repeated handle is accepted too.
        Assert.Equal(AppearanceTarget.Feature, AppearanceRequest.Parse("operation", null, ["op_1", "op_1"], null, null, "matte", false) is var f ? f.Target : default);
        // Reset alone is a complete request for a body.
        Assert.True(AppearanceRequest.Parse("body", [0], null, null, null, null, true).Reset);
    }

    /// <summary>
    /// Each row makes Parse throw an ArgumentException whose message contains the last column. The
    /// rows cover an unknown target, bad or misplaced indices, mixed addressing, missing handles or
    /// indices, opacity outside (0; 1], an unknown finish, reset combined with a change, reset of
    /// the whole part, and an empty request.
    /// </summary>
    [Theory]
    [InlineData("mesh", new int[0], null, "red", null, null, false, "Неизвестная цель «mesh»")]
    [InlineData("part", new[] { -1 }, null, "red", null, null, false, "Индексы не могут быть отрицательными")]
    [InlineData("part", new[] { 1 }, null, "red", null, null, false, "target=part красит деталь целиком")]
    [InlineData("feature", new[] { 1 }, "op_1", "red", null, null, false, "Смешивать адресацию нельзя")]
    [InlineData("feature", new int[0], null, "red", null, null, false, "target=feature: передайте хендлы")]
    [InlineData("body", new int[0], "op_1", "red", null, null, false, "ids (хендлы) адресуют только операции")]
    [InlineData("component", new int[0], null, "red", null, null, false, "индексы компонентов из describe_model(sections=components)")]
    [InlineData("face", new[] { 0 }, null, null, 0.0, null, false, "opacity=0 вне (0; 1]")]
    [InlineData("face", new[] { 0 }, null, null, null, "chrome", false, "Неизвестная отделка «chrome»")]
    [InlineData("face", new[] { 0 }, null, "red", null, null, true, "reset=true снимает собственный вид целиком")]
    [InlineData("part", new int[0], null, null, null, null, true, "У детали наследовать цвет не от кого")]
    [InlineData("face", new[] { 0 }, null, null, null, null, false, "Нечего менять")]
    public void RequestRejections(string target, int[] indices, string? id, string? color, double? opacity, string? finish, bool reset, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() =>
            AppearanceRequest.Parse(target, indices, id is null ? null : [id], color, opacity, finish, reset)).Message);

    [Fact]
    public void LayoutGoesOnlyWithAMapAndWithinItsBounds()
    {
        // A layout argument is refused without a real map, even when texture is given as "none".
        Assert.Contains("задаются вместе с texture или cutout", Assert.Throws<ArgumentException>(() =>
            AppearanceRequest.Parse("part", null, null, null, null, null, false, texture: "none", textureAngle: 30)).Message);
        Assert.Contains("textureAngle=-30 вне [0; 180]", Assert.Throws<ArgumentException>(() =>
            AppearanceTextures.ParseLayout(null, -30)).Message);
        Assert.Contains("textureOffset — два числа", Assert.Throws<ArgumentException>(() => AppearanceTextures.ParseLayout([1], null)).Message);
        // The positional arguments after reset are texture "steel", size 20 and the library root.
        // The layout keeps offset (5, -5) and angle 90.
        Assert.Equal(new TextureLayout(5, -5, 90), AppearanceRequest.Parse("part", null, null, null, null, null, false,
            "steel", 20, _root, textureOffset: [5, -5], textureAngle: 90).Layout);
    }

    /// <summary>
    /// The expected values show the reversed byte order. "#f80" expands to FF8800 and is stored as
    /// 0x0088FF, "RED" as 0x0000FF, and bare "909090" needs no '#' because it reads the same both
    /// ways.
    /// </summary>
    [Theory]
    [InlineData("#C0392B", 0x2B39C0)]
    [InlineData(" #f80 ", 0x0088FF)]
    [InlineData("RED", 0x0000FF)]
    [InlineData("чёрный", 0x202020)]
    [InlineData("909090", 0x909090)]
    public void ColourParses(string text, int colorRef)
    {
        Assert.Equal(colorRef, AppearanceColor.Parse(text));
        // Format must produce text that parses back to the same value.
        Assert.Equal(AppearanceColor.Parse(text), AppearanceColor.Parse(AppearanceColor.Format(colorRef)));
    }

    /// <summary>
    /// A five-digit hex string, an unknown name and blank text are all refused with ParamName
    /// "color".
    /// </summary>
    [Theory]
    [InlineData("#12345")]
    [InlineData("bordeaux")]
    [InlineData(" ")]
    public void UnknownColourIsRefused(string text) =>
        Assert.Equal("color", Assert.Throws<ArgumentException>(() => AppearanceColor.Parse(text)).ParamName);

    [Theory]
    [InlineData("Matte", AppearanceFinish.Matte)]
    [InlineData("полуматовый", AppearanceFinish.Satin)]
    [InlineData("metallic", AppearanceFinish.Metal)]
    [InlineData("", null)]
    public void FinishParsesAndIsRecognisedFromOptics(string text, AppearanceFinish? finish)
    {
        // Russian and alias names map to a finish, and an empty string means no finish.
        Assert.Equal(finish, AppearanceRequest.ParseFinish(text));
        if (finish is { } f)
            Assert.Equal(f, new AppearanceState(0, 1, AppearanceOptics.For(f, new AppearanceOptics(0.5, 0.5, 0.5, 0.5, 0)), 0).Finish);
    }

    [Fact]
    public void LibraryTexturesAreFoundByLooseNameWithTheirRelief()
    {
        // "dark-oak" finds Dark_Oak.png despite the case and the hyphen, takes its _relief file
        // and is marked as a library texture.
        var oak = AppearanceTextures.Resolve("dark-oak", 50, _root);
        Assert.Equal((Path.Combine(_root, "Textures", "Dark_Oak.png"), Path.Combine(_root, "Reliefs", "Dark_Oak_relief.png"), true),
            (oak.File, oak.Relief, oak.FromLibrary));
        // A name with an extension is accepted too. steel has no relief file, so Relief is null.
        Assert.Null(AppearanceTextures.Resolve("Steel.png", null, _root).Relief);
        // Cutouts are looked up in the Cutouts folder under the _cutout suffix, and "MESH" in
        // upper case still matches.
        Assert.Equal(Path.Combine(_root, "Cutouts", "mesh_cutout.png"), AppearanceTextures.ResolveCutout("MESH", null, _root).File);
        // "none", even padded with spaces, gives an empty request with every field null.
        Assert.Equal(new TextureRequest(null, null, null, false), AppearanceTextures.Resolve(" None ", null, _root));
        // Only the Textures folder is listed, by file name without extension, so reliefs and
        // cutouts do not appear.
        Assert.Equal(["Dark_Oak", "steel"], AppearanceTextures.LibraryNames(_root));
    }

    /// <summary>
    /// Each row is one refusal: an unknown name lists the library, a relative path needs a full
    /// one, a non-image extension is refused, and a missing file is named.
    /// </summary>
    [Theory]
    [InlineData("walnut", "Текстуры «walnut» в библиотеке нет. Есть: Dark_Oak, steel")]
    [InlineData("pics/oak.png", "нужен полный путь")]
    [InlineData("/tmp/oak.tif", "нужна картинка")]
    [InlineData("/nowhere/oak.png", "файла «/nowhere/oak.png» нет")]
    public void UnknownTexturesAreRefused(string text, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => AppearanceTextures.Resolve(text, null, _root)).Message);

    [Fact]
    public void TextureNamesInReportsDropTheLibraryPath()
    {
        var file = Path.Combine(_root, "Cutouts", "mesh_cutout.png");
        // A library file is shown by its bare name, with the folder, the _cutout suffix and the
        // extension dropped. A path outside the root is shown unchanged.
        Assert.Equal("mesh", AppearanceTextures.DisplayName(file, _root));
        Assert.Equal("/home/pics/oak.png", AppearanceTextures.DisplayName("/home/pics/oak.png", _root));
        // The texture is 50 by 50 and the cutout 10 by 20. The expected text prints equal sides as
        // "50 мм" and unequal ones as "10×20 мм", and the unset cutout angle appears as 0°.
        var state = new TextureState(Path.Combine(_root, "Textures", "steel.png"), 50, 50, null) { Angle = 30, CutoutFile = file, CutoutWidth = 10, CutoutHeight = 20 };
        Assert.Equal("текстура steel 50 мм, поворот 30°, вырез mesh 10×20 мм, поворот 0°", AppearanceTextures.Describe(state, _root));
    }
}

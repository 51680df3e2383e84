/*
 * Checks the exchange rules that need no running KOMPAS. These cover how format names and file
 * extensions map to export and drawing formats, the notes ModelExchangeText appends to exchange
 * replies, parsing VRML for mesh previews, and the summaries of STL and STEP files. Tests that
 * read files first write small fixtures into a per-instance temporary directory, which Dispose
 * deletes. VRML inputs are assembled from the Vrml header and the Quad helper.
 */
using System.Text;
using Kompas.Mcp.Core.Appearance;
using Kompas.Mcp.Core.Conversion;

namespace Kompas.Mcp.Tests;

/// <summary>Правила обмена без КОМПАС: разбор форматов экспорта и чертежа, VRML превью, сводки STL- и STEP-файлов,
/// оговорки ответов обмена.</summary>
public sealed class ConversionRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("exchange-rules").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Parsing needs this header; the V1.0 case below shows text without it being rejected.
    /// </summary>
    private const string Vrml = "#VRML V2.0 utf8\n";

    /// <summary>
    /// A unit square given as one four-point polygon. extra is inserted before coord, so a test can
    /// add fields such as ccw FALSE.
    /// </summary>
    private static string Quad(string extra = "") =>
        "Shape { geometry IndexedFaceSet { " + extra +
        " coord Coordinate { point [ 0 0 0, 1 0 0, 1 1 0, 0 1 0 ] } coordIndex [ 0, 1, 2, 3, -1 ] } }";

    [Theory]
    [InlineData(null, "a.STEP", ModelExportFormat.Step)]
    [InlineData(" Auto ", "a.stp", ModelExportFormat.Step)]
    [InlineData("", "mesh.stl", ModelExportFormat.Stl)]
    [InlineData("AP214", "a.stl", ModelExportFormat.Ap214)]
    [InlineData("242", null, ModelExportFormat.Ap242)]
    public void ExportFormatComesFromNameOrExtension(string? format, string? path, ModelExportFormat expected) =>
        Assert.Equal(expected, ModelExportFormats.Parse(format, path));

    /// <summary>
    /// The four refusals are: an unknown name, auto on a path with no extension, an unmapped
    /// extension, and a JSON argument object passed inside format.
    /// </summary>
    [Theory]
    [InlineData("iges", "a.step", "Неизвестный формат экспорта 'iges'. Допустимо: auto, 203, 214, 242, ap203, ap214, ap242, step, stl, stp.")]
    [InlineData("auto", "model", "У файла «model» нет расширения — формат не определить.")]
    [InlineData(null, "a.obj", "Расширение .obj не сопоставлено ни одному формату экспорта")]
    [InlineData("{\"format\":\"stl\"}", "a.stl", "в format пришёл JSON с аргументами")]
    public void UnknownExportFormatIsRefused(string? format, string? path, string message) =>
        Assert.Contains(message, Assert.ThrowsAny<ArgumentException>(() => ModelExportFormats.Parse(format, path)).Message);

    /// <summary>
    /// auto resolves PLAN.DWG by its upper-case extension, while an explicit DXF overrides .dwg.
    /// Each format also maps to the import command number checked here.
    /// </summary>
    [Theory]
    [InlineData("auto", "PLAN.DWG", DrawingExchangeFormat.Dwg, 7)]
    [InlineData(null, "plan.dxf", DrawingExchangeFormat.Dxf, 3)]
    [InlineData("DXF", "plan.dwg", DrawingExchangeFormat.Dxf, 3)]
    public void DrawingFormatComesFromNameOrExtension(string? format, string path, DrawingExchangeFormat expected, int command)
    {
        Assert.Equal(expected, DrawingExchangeFormats.Parse(format, path));
        Assert.Equal(command, DrawingExchangeFormats.ImportCommand(expected));
    }

    /// <summary>
    /// Here the exact ArgumentException type is required, unlike the ThrowsAny used for export
    /// formats.
    /// </summary>
    [Theory]
    [InlineData("svg", "plan.dxf", "Неизвестный формат чертежа 'svg'. Допустимо: auto, dxf, dwg.")]
    [InlineData("auto", "part.step", "Расширение «.step» не читается как чертёж: import_drawing принимает .dxf и .dwg. Для 3D-моделей (.step, .iges, …) — import_model.")]
    public void UnknownDrawingFormatIsRefused(string format, string path, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => DrawingExchangeFormats.Parse(format, path)).Message);

    /// <summary>
    /// The STL fixture holds only the solid and endsolid lines, so it has zero facets.
    /// </summary>
    [Fact]
    public void MeshFactsAndMeshImportNoteSpeakOnlyForTheirFormats()
    {
        string stl = Path.Combine(_dir, "m.stl");
        File.WriteAllText(stl, "solid m\nendsolid m\n");
        // Facts are framed with a leading space and parentheses. A STEP-family format checks for
        // the STEP header instead, and an empty path yields an empty string.
        Assert.Equal(" (текстовый STL, 0 треугольник(ов))", ModelExchangeText.MeshFacts(stl, ModelExportFormat.Stl));
        Assert.Equal(" (содержимое не похоже на STEP: нет заголовка ISO-10303-21)", ModelExchangeText.MeshFacts(stl, ModelExportFormat.Ap203));
        Assert.Equal("", ModelExchangeText.MeshFacts("", ModelExportFormat.Step));
        // Only mesh formats get the import note. For STL the note ends with the file summary, OBJ
        // has no summary appended, and STEP gets no note at all.
        Assert.EndsWith("норма для STL, а не провал импорта; габарит при этом настоящий. В исходном файле: текстовый STL, 0 треугольник(ов).",
            ModelExchangeText.MeshImportNote(ModelImportFormat.Stl, stl));
        Assert.EndsWith("норма для OBJ, а не провал импорта; габарит при этом настоящий.", ModelExchangeText.MeshImportNote(ModelImportFormat.Obj, stl));
        Assert.Equal("", ModelExchangeText.MeshImportNote(ModelImportFormat.Step, stl));
    }

    /// <summary>
    /// The optics values are fixed. A texture state exists only when a texture or cutout is given;
    /// otherwise it stays null, with null! silencing the nullable warning.
    /// </summary>
    private static AppearanceState Look(int color = AppearanceColor.KompasDefault, double opacity = 1, string? texture = null, string? cutout = null) =>
        new(color, opacity, new AppearanceOptics(0.5, 0.6, 0.8, 0.8, 0.5), 0)
        {
            Texture = texture is null && cutout is null ? null! : new TextureState(texture ?? "", 100, 100, null) { CutoutFile = cutout },
        };

    /// <summary>
    /// The part itself always uses the default Look, so only the body's settings vary. Default
    /// colour at opacity 1 loses nothing. A colour on STL warns. Colour and transparency survive
    /// STEP. A texture is named by its file stem, oak, and the AP203 message leaves out the clause
    /// about colours and transparency reaching the other CAD.
    /// </summary>
    [Theory]
    [InlineData(ModelExportFormat.Stl, AppearanceColor.KompasDefault, 1, null, "")]
    [InlineData(ModelExportFormat.Stl, 255, 1, null, "⚠ В STL не попало оформление: цвета и прозрачность — сетка несёт только геометрию, вид остаётся в модели КОМПАС.")]
    [InlineData(ModelExportFormat.Step, 255, 0.5, null, "")]
    [InlineData(ModelExportFormat.Step, AppearanceColor.KompasDefault, 1, "/t/oak.png", "⚠ В STEP не попали текстуры (oak) — их несёт только модель КОМПАС; другая САПР получит цвета и прозрачность.")]
    [InlineData(ModelExportFormat.Ap203, AppearanceColor.KompasDefault, 1, "/t/oak.png", "⚠ В STEP не попали текстуры (oak) — их несёт только модель КОМПАС.")]
    public void AppearanceLossNamesWhatTheFormatDropped(ModelExportFormat format, int color, double opacity, string? texture, string expected) =>
        Assert.Equal(expected, ModelExchangeText.AppearanceLoss(new ModelAppearance
        {
            IsAssembly = false,
            Part = Look(),
            Bodies = [new AppearanceItem(0, "Тело1", Look(color, opacity, texture))],
        }, format));

    [Fact]
    public void AppearanceLossOfAssemblyCarriesItsCaveat()
    {
        // For an assembly, the cutout is named by its stem, and the reply gains the caveat that
        // appearance inside component parts was not checked.
        var assembly = new ModelAppearance { IsAssembly = true, Components = [new AppearanceItem(0, "Плита", Look(cutout: "/c/mesh_cutout.png"))] };
        Assert.Equal("⚠ В STEP не попали вырезы (mesh_cutout) — их несёт только модель КОМПАС; другая САПР получит цвета и прозрачность. " +
                     "Оговорка: оформление ВНУТРИ деталей компонентов (грани, операции) не проверялось — только цвет и текстура компонентов целиком.",
            ModelExchangeText.AppearanceLoss(assembly, ModelExportFormat.Step));
        // A null appearance produces no note.
        Assert.Equal("", ModelExchangeText.AppearanceLoss(null, ModelExportFormat.Stl));
    }

    /// <summary>
    /// When the switch was applied, nothing is said. Requested but not applied warns that files may
    /// be missing. Otherwise the note follows the report: a scan failure, no new files, or new
    /// files that were not asked for.
    /// </summary>
    [Theory]
    [InlineData(true, true, "", 0, "")]
    [InlineData(false, true, "", 0, "(файлов компонентов может не быть).")]
    [InlineData(false, false, "нет доступа", 0, "проверить каталог не удалось.")]
    [InlineData(false, false, "", 0, "файлов моделей КОМПАС (.m3d/.a3d) в нём не прибавилось.")]
    [InlineData(false, false, "", 2, "которых вы не просили — перечень ниже.")]
    public void ComponentSwitchNoteFollowsTheReport(bool applied, bool requested, string failure, int files, string expected)
    {
        var note = ModelExchangeText.ComponentSwitchNote(applied, requested, new SideFileReport([.. Enumerable.Repeat("a_1.m3d", files)], failure));
        if (expected.Length == 0) Assert.Equal("", note);
        else Assert.EndsWith(expected, note);
    }

    /// <summary>
    /// The note speaks only when files were requested, the scan did not fail, and no files
    /// appeared. An explicit component count of 0 also keeps it silent, while null or 3 do not.
    /// </summary>
    [Theory]
    [InlineData(false, "", null, 0, false)]
    [InlineData(true, "нет доступа", null, 0, false)]
    [InlineData(true, "", 0, 0, false)]
    [InlineData(true, "", null, 1, false)]
    [InlineData(true, "", null, 0, true)]
    [InlineData(true, "", 3, 0, true)]
    public void MissingComponentFilesSpeaksOnlyWhenFilesWereDueAndAbsent(bool requested, string failure, int? components, int files, bool speaks) =>
        Assert.Equal(speaks ? "Файлов компонентов (.m3d/.a3d) рядом с исходником не появилось, хотя их просили (createComponentFiles=true)." : "",
            ModelExchangeText.MissingComponentFiles(requested, new SideFileReport([.. Enumerable.Repeat("a_1.m3d", files)], failure), components));

    [Fact]
    public void VrmlPolygonIsFannedAndMaterialRead()
    {
        // Comment lines are skipped, and the Box shape gives no group; only IndexedFaceSet
        // geometry counts. The trailing 3 4 has no closing -1 and adds no triangle.
        var groups = VrmlMesh.Parse(Vrml + "# комментарий\nShape { appearance Appearance { material Material {" +
            " diffuseColor 1 0.5 0 transparency 0.25 } } geometry IndexedFaceSet {" +
            " coord Coordinate { point [ 0 0 0, 1 0 0, 1 1 0, 0 1 0, 2 2 2 ] } coordIndex [ 0 1 2 3 -1 3 4 ] } }\n" +
            "Shape { geometry Box { size 1 1 1 } }");

        var g = Assert.Single(groups);
        // The quad is fanned from its first vertex into (0,1,2) and (0,2,3), giving 2 triangles.
        Assert.Equal([0, 1, 2, 0, 2, 3], g.Indices);
        Assert.Equal(2, g.Triangles);
        Assert.Equal([1, 0.5, 0], g.Color!);
        Assert.Equal(0.25, g.Transparency);
    }

    [Fact]
    public void VrmlTransformsNestAndDefUseInstances()
    {
        // whichChoice 1 selects the Group, so the first Quad under Switch is skipped. USE Q
        // re-instantiates the defined shape without the outer transforms.
        var groups = VrmlMesh.Parse(Vrml +
            "Transform { translation 10 0 0 children [ Transform { rotation 0 0 1 1.5707963267948966 scale 2 2 2 children [ DEF Q " + Quad() + " ] } ] }\n" +
            "Switch { whichChoice 1 choice [ " + Quad() + " Group { children USE Q } ] }");

        // One group comes from the DEF instance and one from the USE instance.
        Assert.Equal(2, groups.Count);
        // Точка (1, 0, 0): ×2, поворот на 90° вокруг Z, перенос на 10 по X.
        Assert.Equal([10, 2, 0], groups[0].Positions.Skip(3).Take(3).Select(v => Math.Round(v, 9)));
        // The USE instance keeps raw coordinates and carries no material colour.
        Assert.Equal([1, 0, 0], groups[1].Positions.Skip(3).Take(3));
        Assert.Null(groups[1].Color);
    }

    /// <summary>
    /// Both ccw FALSE and a mirroring scale of -1 reverse the winding. The fan then becomes (0,2,1)
    /// and (0,3,2), so the faces point the way they would by default.
    /// </summary>
    [Theory]
    [InlineData("ccw FALSE", "Transform { children [ {0} ] }")]
    [InlineData("", "Transform { scale -1 1 1 children [ {0} ] }")]
    public void VrmlReversedWindingIsFlipped(string ccw, string wrap)
    {
        var g = Assert.Single(VrmlMesh.Parse(Vrml + wrap.Replace("{0}", Quad(ccw))));
        Assert.Equal([0, 2, 1, 0, 3, 2], g.Indices);
    }

    [Theory]
    [InlineData("#VRML V1.0 ascii\nSeparator { }", "Файл не VRML 2.0")]
    [InlineData(Vrml + "Shape { geometry IndexedFaceSet { coord Coordinate { point [ 0 0 0 ] } coordIndex [ 0 0 1 -1 ] } }", "номер вершины 1 вне списка из 1 точек")]
    [InlineData(Vrml + "Group { children [ USE Missing ] }", "строка 2: USE Missing без предшествующего DEF")]
    [InlineData(Vrml + "Group { children [\n Shape { }", "строка 3: список не закрыт")]
    public void VrmlBrokenTextIsRejectedWithPlace(string text, string message)
    {
        var ex = Assert.Throws<FormatException>(() => VrmlMesh.Parse(text));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void StlKindIsDetectedAndTrianglesCounted()
    {
        // Двоичный узнаётся по длине, даже если его заголовок начинается со «solid».
        var binary = new byte[84 + 2 * 50];
        Encoding.ASCII.GetBytes("solid exported").CopyTo(binary, 0);
        BitConverter.GetBytes(2u).CopyTo(binary, 80);
        File.WriteAllBytes(Path.Combine(_dir, "b.stl"), binary);
        string facet = "facet normal 0 0 1\n outer loop\n vertex 0 0 0\n vertex 1 0 0\n vertex 0 1 0\n endloop\nendfacet\n";
        File.WriteAllText(Path.Combine(_dir, "t.stl"), "solid t\n" + facet + facet + facet + "endsolid t\n");
        // This text file has one facet but no endsolid line, so the summary reports it as
        // truncated.
        File.WriteAllText(Path.Combine(_dir, "cut.stl"), "solid t\n" + facet);
        // STEP header text in an .stl file is rejected as not STL.
        File.WriteAllText(Path.Combine(_dir, "x.stl"), "ISO-10303-21;");

        Assert.Equal("двоичный STL, 2 треугольник(ов)", StlFile.Summarize(Path.Combine(_dir, "b.stl")));
        Assert.Equal("текстовый STL, 3 треугольник(ов)", StlFile.Summarize(Path.Combine(_dir, "t.stl")));
        Assert.EndsWith("без завершающего «endsolid» — файл оборван", StlFile.Summarize(Path.Combine(_dir, "cut.stl")));
        Assert.StartsWith("содержимое не похоже на STL", StlFile.Summarize(Path.Combine(_dir, "x.stl")));
        // A missing file reports a read failure, while a blank path yields an empty string.
        Assert.StartsWith("файл не прочитался", StlFile.Summarize(Path.Combine(_dir, "none.stl")));
        Assert.Equal("", StlFile.Summarize(" "));
    }

    [Fact]
    public void StepColorsAreListedOnceWithTransparency()
    {
        string head = "ISO-10303-21;\nHEADER;\nENDSEC;\nDATA;\n";
        // #1 and #3 differ in precision but both give 0.5647 × 255 ≈ 144, which is 0x90, so
        // #909090 is listed once. #2 gives #FF0000, and the predefined colour is listed by name.
        // Only the non-zero transparency 0.4 is counted, making one transparent style.
        File.WriteAllText(Path.Combine(_dir, "c.step"), head +
            "#1=COLOUR_RGB('',0.56470588,0.56470588,0.56470588);\n#2=COLOUR_RGB('x', 1., 0.E+00, 0.);\n" +
            "#3=COLOUR_RGB('',0.5647,0.5647,0.5647);\n#4=DRAUGHTING_PRE_DEFINED_COLOUR('green');\n" +
            "#5=SURFACE_STYLE_TRANSPARENT(0.4);\n#6=SURFACE_STYLE_TRANSPARENT(0.);\nENDSEC;");
        File.WriteAllText(Path.Combine(_dir, "plain.step"), head + "#1=CARTESIAN_POINT('',(0.,0.,0.));\nENDSEC;");
        File.WriteAllText(Path.Combine(_dir, "x.step"), "solid x");

        Assert.Equal("цветов в файле: 3 (#909090, #FF0000, green), прозрачных стилей: 1",
            StepColors.Summarize(Path.Combine(_dir, "c.step")));
        // A STEP file with no colour entities says there are none.
        Assert.Equal("цветов в файле нет", StepColors.Summarize(Path.Combine(_dir, "plain.step")));
        Assert.StartsWith("содержимое не похоже на STEP", StepColors.Summarize(Path.Combine(_dir, "x.step")));
    }
}

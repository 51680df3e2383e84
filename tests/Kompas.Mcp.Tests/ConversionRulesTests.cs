using System.Text;
using Kompas.Mcp.Core.Conversion;

namespace Kompas.Mcp.Tests;

/// <summary>Правила обмена без КОМПАС: разбор VRML превью, сводки STL- и STEP-файлов.</summary>
public sealed class ConversionRulesTests
{
    private const string Vrml = "#VRML V2.0 utf8\n";

    private static string Quad(string extra = "") =>
        "Shape { geometry IndexedFaceSet { " + extra +
        " coord Coordinate { point [ 0 0 0, 1 0 0, 1 1 0, 0 1 0 ] } coordIndex [ 0, 1, 2, 3, -1 ] } }";

    [Fact]
    public void VrmlPolygonIsFannedAndMaterialRead()
    {
        var groups = VrmlMesh.Parse(Vrml + "# комментарий\nShape { appearance Appearance { material Material {" +
            " diffuseColor 1 0.5 0 transparency 0.25 } } geometry IndexedFaceSet {" +
            " coord Coordinate { point [ 0 0 0, 1 0 0, 1 1 0, 0 1 0, 2 2 2 ] } coordIndex [ 0 1 2 3 -1 3 4 ] } }\n" +
            "Shape { geometry Box { size 1 1 1 } }");

        var g = Assert.Single(groups);
        Assert.Equal([0, 1, 2, 0, 2, 3], g.Indices);
        Assert.Equal(2, g.Triangles);
        Assert.Equal([1, 0.5, 0], g.Color!);
        Assert.Equal(0.25, g.Transparency);
    }

    [Fact]
    public void VrmlTransformsNestAndDefUseInstances()
    {
        var groups = VrmlMesh.Parse(Vrml +
            "Transform { translation 10 0 0 children [ Transform { rotation 0 0 1 1.5707963267948966 scale 2 2 2 children [ DEF Q " + Quad() + " ] } ] }\n" +
            "Switch { whichChoice 1 choice [ " + Quad() + " Group { children USE Q } ] }");

        Assert.Equal(2, groups.Count);
        // Точка (1, 0, 0): ×2, поворот на 90° вокруг Z, перенос на 10 по X.
        Assert.Equal([10, 2, 0], groups[0].Positions.Skip(3).Take(3).Select(v => Math.Round(v, 9)));
        Assert.Equal([1, 0, 0], groups[1].Positions.Skip(3).Take(3));
        Assert.Null(groups[1].Color);
    }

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
        string dir = Directory.CreateTempSubdirectory("stl-rules").FullName;
        try
        {
            // Двоичный узнаётся по длине, даже если его заголовок начинается со «solid».
            var binary = new byte[84 + 2 * 50];
            Encoding.ASCII.GetBytes("solid exported").CopyTo(binary, 0);
            BitConverter.GetBytes(2u).CopyTo(binary, 80);
            File.WriteAllBytes(Path.Combine(dir, "b.stl"), binary);
            string facet = "facet normal 0 0 1\n outer loop\n vertex 0 0 0\n vertex 1 0 0\n vertex 0 1 0\n endloop\nendfacet\n";
            File.WriteAllText(Path.Combine(dir, "t.stl"), "solid t\n" + facet + facet + facet + "endsolid t\n");
            File.WriteAllText(Path.Combine(dir, "cut.stl"), "solid t\n" + facet);
            File.WriteAllText(Path.Combine(dir, "x.stl"), "ISO-10303-21;");

            Assert.Equal("двоичный STL, 2 треугольник(ов)", StlFile.Summarize(Path.Combine(dir, "b.stl")));
            Assert.Equal("текстовый STL, 3 треугольник(ов)", StlFile.Summarize(Path.Combine(dir, "t.stl")));
            Assert.EndsWith("без завершающего «endsolid» — файл оборван", StlFile.Summarize(Path.Combine(dir, "cut.stl")));
            Assert.StartsWith("содержимое не похоже на STL", StlFile.Summarize(Path.Combine(dir, "x.stl")));
            Assert.StartsWith("файл не прочитался", StlFile.Summarize(Path.Combine(dir, "none.stl")));
            Assert.Equal("", StlFile.Summarize(" "));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void StepColorsAreListedOnceWithTransparency()
    {
        string dir = Directory.CreateTempSubdirectory("step-rules").FullName;
        try
        {
            string head = "ISO-10303-21;\nHEADER;\nENDSEC;\nDATA;\n";
            File.WriteAllText(Path.Combine(dir, "c.step"), head +
                "#1=COLOUR_RGB('',0.56470588,0.56470588,0.56470588);\n#2=COLOUR_RGB('x', 1., 0.E+00, 0.);\n" +
                "#3=COLOUR_RGB('',0.5647,0.5647,0.5647);\n#4=DRAUGHTING_PRE_DEFINED_COLOUR('green');\n" +
                "#5=SURFACE_STYLE_TRANSPARENT(0.4);\n#6=SURFACE_STYLE_TRANSPARENT(0.);\nENDSEC;");
            File.WriteAllText(Path.Combine(dir, "plain.step"), head + "#1=CARTESIAN_POINT('',(0.,0.,0.));\nENDSEC;");
            File.WriteAllText(Path.Combine(dir, "x.step"), "solid x");

            Assert.Equal("цветов в файле: 3 (#909090, #FF0000, green), прозрачных стилей: 1",
                StepColors.Summarize(Path.Combine(dir, "c.step")));
            Assert.Equal("цветов в файле нет", StepColors.Summarize(Path.Combine(dir, "plain.step")));
            Assert.StartsWith("содержимое не похоже на STEP", StepColors.Summarize(Path.Combine(dir, "x.step")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}

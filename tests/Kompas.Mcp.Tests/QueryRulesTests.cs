using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;

namespace Kompas.Mcp.Tests;

/// <summary>Правила осмотра без КОМПАС: срез треугольника плоскостью, выбор измерителя, фильтр граней по
/// параллелепипеду, строка о файле документа.</summary>
public sealed class QueryRulesTests
{
    // Единичный куб: грани — четырёхугольники, обход против часовой снаружи (нормали наружу).
    private static readonly Point3d[][] CubeQuads =
    [
        [new(0, 0, 0), new(0, 1, 0), new(1, 1, 0), new(1, 0, 0)],
        [new(0, 0, 1), new(1, 0, 1), new(1, 1, 1), new(0, 1, 1)],
        [new(0, 0, 0), new(1, 0, 0), new(1, 0, 1), new(0, 0, 1)],
        [new(0, 1, 0), new(0, 1, 1), new(1, 1, 1), new(1, 1, 0)],
        [new(0, 0, 0), new(0, 0, 1), new(0, 1, 1), new(0, 1, 0)],
        [new(1, 0, 0), new(1, 1, 0), new(1, 1, 1), new(1, 0, 1)],
    ];

    private static IEnumerable<(Point3d, Point3d, Point3d)> Triangles(Point3d shift, double size, bool inward)
    {
        Point3d At(Point3d p) => new(shift.X + p.X * size, shift.Y + p.Y * size, shift.Z + p.Z * size);
        foreach (var q in CubeQuads)
        {
            // Обратный обход — нормали внутрь, как у грани полости.
            var (a, b, c, d) = inward ? (q[0], q[3], q[2], q[1]) : (q[0], q[1], q[2], q[3]);
            yield return (At(a), At(b), At(c));
            yield return (At(a), At(c), At(d));
        }
    }

    private static SectionAccumulator Slice(SectionPlane plane, IEnumerable<(Point3d, Point3d, Point3d)> mesh)
    {
        var acc = new SectionAccumulator();
        foreach (var (p0, p1, p2) in mesh)
            if (SectionGeometry.TrySlice(plane, p0, p1, p2, 1e-6, out var a, out var b))
                acc.Add(plane.A(a), plane.B(a), plane.A(b), plane.B(b));
        return acc;
    }

    [Theory]
    [InlineData(BasePlane.XOY, 0.5)]
    [InlineData(BasePlane.XOZ, 0.25)]
    [InlineData(BasePlane.YOZ, 0.75)]
    public void TrySliceOfClosedMeshGivesOneClosedOutlineOfOneSign(BasePlane basePlane, double offset)
    {
        var acc = Slice(new SectionPlane(basePlane, offset), Triangles(new(0, 0, 0), 1, inward: false));

        Assert.Equal(0, acc.CheckClosure(1e-7).Unclosed);
        Assert.Equal(1, Math.Abs(acc.SignedArea), 9);
    }

    [Fact]
    public void TrySliceOrientsCavityOutlineAgainstTheBody()
    {
        var plane = new SectionPlane(BasePlane.XOY, 0.5);
        var outer = Slice(plane, Triangles(new(-1, -1, -1), 3, inward: false));
        var cavity = Slice(plane, Triangles(new(0, 0, 0), 1, inward: true));
        var both = Slice(plane, Triangles(new(-1, -1, -1), 3, inward: false).Concat(Triangles(new(0, 0, 0), 1, inward: true)));

        Assert.Equal(-Math.Sign(outer.SignedArea), Math.Sign(cavity.SignedArea));
        Assert.Equal(8, Math.Abs(both.SignedArea), 9);
        Assert.Equal(0, both.CheckClosure(1e-7).Unclosed);
    }

    [Fact]
    public void TrySliceTakesAFaceLyingInThePlaneOnceAndSkipsAVertexTouch()
    {
        // Плоскость по нижней грани (в пределах eps): вершины на плоскости — на неположительной стороне.
        var acc = Slice(new SectionPlane(BasePlane.XOY, 1e-9), Triangles(new(0, 0, 0), 1, inward: false));
        Assert.Equal(0, acc.CheckClosure(1e-7).Unclosed);
        Assert.Equal(1, Math.Abs(acc.SignedArea), 9);

        var plane = new SectionPlane(BasePlane.XOY, 0);
        Assert.False(SectionGeometry.TrySlice(plane, new(0, 0, 0), new(1, 0, 1), new(0, 1, 1), 1e-6, out _, out _));
        Assert.False(SectionGeometry.TrySlice(plane, new(0, 0, 1), new(1, 0, 1), new(0, 1, 2), 1e-6, out _, out _));
    }

    [Theory]
    [InlineData("body", 0, null, true)]
    [InlineData("face", null, 1.0, true)]
    [InlineData("face", 0, null, false)]
    [InlineData("edge", 0, null, false)]
    [InlineData("plane_xy", null, null, false)]
    public void MeasurerApi7IsNeededForBodiesAndPointPicks(string kind, int? index, double? x, bool api7)
    {
        var target = MeasureTarget.Parse(kind, index, x, x, x, "1");
        var face = MeasureTarget.Parse("face", 3, null, null, null, "2");

        Assert.Equal(api7, target.NeedsApi7);
        Assert.Equal(api7, MeasureTarget.RequiresApi7(target, face));
    }

    [Fact]
    public void EdgeAgainstBodyIsRejectedAsUnmeasurable()
    {
        var edge = MeasureTarget.Parse("edge", 0, null, null, null, "1");
        var body = MeasureTarget.Parse("body", 0, null, null, null, "2");

        var error = Assert.Throws<ArgumentException>(() => MeasureTarget.EnsureMeasurable(edge, body));
        Assert.Contains("неизмерима", error.Message);
    }

    [Fact]
    public void FaceFilterWithOneBoxBoundNeedsGeometryAndDropsFacesWithoutCenter()
    {
        var filter = new FaceFilter { MaxZ = 5 };
        var plain = new FaceInfo { Index = 0, Type = "plane", Area = 1 };

        Assert.True(filter.HasBox);
        Assert.True(filter.NeedsGeometry);
        Assert.False(filter.IsEmpty);
        Assert.False(filter.Matches(plain));
        Assert.True(filter.Matches(plain with { Center = (0, 0, 5) }));
        Assert.False(new FaceFilter { Type = "plane" }.HasBox);
    }

    [Theory]
    [InlineData(true, "C:\\m\\part.m3d", null, "Файл документа: C:\\m\\part.m3d")]
    [InlineData(true, "", null, "Файл документа: нет — документ ещё не сохранён на диск.")]
    [InlineData(false, "", null, "Файл документа: прочитать не удалось.")]
    [InlineData(true, "C:\\m\\asm.a3d", 2, "Файл сборки-владельца: C:\\m\\asm.a3d")]
    public void DocumentFileTextTellsSavedUnsavedAndUnreadApart(bool read, string path, int? component, string expected)
    {
        var d = new ModelDescription
        {
            Name = "Деталь",
            DocumentPath = path,
            DocumentIdentityRead = read,
            ComponentIndex = component,
            IsEmpty = true, Imported = false,
            Bodies = [], FaceTypes = [], EdgeTypes = [], Features = [], Variables = [],
        };

        Assert.Equal(expected, InspectionText.DocumentFileText(d));
    }
}

/*
 * Tests the query rules in Kompas.Mcp.Core without KOMPAS, calling the rule classes directly on
 * hand-made inputs. Section tests triangulate a cube, slice each triangle with
 * SectionGeometry.TrySlice, feed the segments in the section plane's own A and B coordinates to a
 * SectionAccumulator and check its signed area and closure. The remaining tests check
 * measure-target parsing, face and edge filters, placement angle decomposition, section moments,
 * face mesh helpers, and the sections and key order of text and JSON answers built from the sample
 * description returned by Block.
 */
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;

namespace Kompas.Mcp.Tests;

/// <summary>Правила осмотра без КОМПАС: срез треугольника плоскостью, моменты сечения, выбор измерителя и разбор
/// объектов измерения, фильтры граней и рёбер, углы Эйлера, сетка грани, строка о файле документа, формы текстового
/// и JSON-ответов.</summary>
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

    /// <summary>
    /// Yields the 12 triangles of a cube with the given corner shift and edge size: each quad (a,
    /// b, c, d) splits along its a–c diagonal into (a, b, c) and (a, c, d), so both halves keep the
    /// quad's winding.
    /// </summary>
    private static IEnumerable<(Point3d, Point3d, Point3d)> Triangles(Point3d shift, double size, bool inward)
    {
        // Scales a unit-cube corner by size and moves it by shift, so size 3 with shift (−1, −1,
        // −1) gives the cube −1…2.
        Point3d At(Point3d p) => new(shift.X + p.X * size, shift.Y + p.Y * size, shift.Z + p.Z * size);
        foreach (var q in CubeQuads)
        {
            // Обратный обход — нормали внутрь, как у грани полости.
            var (a, b, c, d) = inward ? (q[0], q[3], q[2], q[1]) : (q[0], q[1], q[2], q[3]);
            yield return (At(a), At(b), At(c));
            yield return (At(a), At(c), At(d));
        }
    }

    /// <summary>
    /// Projects each slice segment's 3D ends onto the plane's A and B axes before adding them;
    /// triangles the plane misses add nothing.
    /// </summary>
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
        // Any axis plane strictly inside the unit cube cuts a 1×1 square; the sign of the area
        // depends on the plane's axes, so only its absolute value is checked.
        var acc = Slice(new SectionPlane(basePlane, offset), Triangles(new(0, 0, 0), 1, inward: false));

        Assert.Equal(0, acc.CheckClosure(1e-7).Unclosed);
        Assert.Equal(1, Math.Abs(acc.SignedArea), 9);
    }

    [Fact]
    public void TrySliceOrientsCavityOutlineAgainstTheBody()
    {
        var plane = new SectionPlane(BasePlane.XOY, 0.5);
        // Outer cube −1…2 gives a 3×3 section, area 9.
        var outer = Slice(plane, Triangles(new(-1, -1, -1), 3, inward: false));
        // The unit-cube cavity has reversed winding, so its outline must take the opposite sign to
        // the body's.
        var cavity = Slice(plane, Triangles(new(0, 0, 0), 1, inward: true));
        var both = Slice(plane, Triangles(new(-1, -1, -1), 3, inward: false).Concat(Triangles(new(0, 0, 0), 1, inward: true)));

        Assert.Equal(-Math.Sign(outer.SignedArea), Math.Sign(cavity.SignedArea));
        // 9 − 1 = 8: the cavity's opposite sign subtracts its area from the outer outline.
        Assert.Equal(8, Math.Abs(both.SignedArea), 9);
        Assert.Equal(0, both.CheckClosure(1e-7).Unclosed);
    }

    [Fact]
    public void TrySliceTakesAFaceLyingInThePlaneOnceAndSkipsAVertexTouch()
    {
        // Плоскость по нижней грани (в пределах eps): вершины на плоскости — на неположительной стороне.
        var acc = Slice(new SectionPlane(BasePlane.XOY, 1e-9), Triangles(new(0, 0, 0), 1, inward: false));
        // The four side faces close the square, and the area stays 1, so the bottom face lying in
        // the plane is not counted on top of them.
        Assert.Equal(0, acc.CheckClosure(1e-7).Unclosed);
        Assert.Equal(1, Math.Abs(acc.SignedArea), 9);

        var plane = new SectionPlane(BasePlane.XOY, 0);
        // Only the vertex (0, 0, 0) touches Z 0 while the rest lie above, so no segment is
        // produced.
        Assert.False(SectionGeometry.TrySlice(plane, new(0, 0, 0), new(1, 0, 1), new(0, 1, 1), 1e-6, out _, out _));
        // A triangle wholly above the plane is not sliced either.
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
        // The same value goes to x, y and z, so a non-null x makes a complete point pick and a
        // null x makes none.
        var target = MeasureTarget.Parse(kind, index, x, x, x, "1");
        var face = MeasureTarget.Parse("face", 3, null, null, null, "2");

        Assert.Equal(api7, target.NeedsApi7);
        // The second target is a face by index, which needs no API7 on its own, so the pair's
        // requirement follows the first target.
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
        // A face without a centre cannot be placed in the box, so it is dropped rather than
        // passed.
        Assert.False(filter.Matches(plain));
        // The bound is inclusive: a centre exactly at Z 5 passes MaxZ 5.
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
        var d = Block() with { DocumentPath = path, DocumentIdentityRead = read, ComponentIndex = component };

        // A component index switches the wording to the owning assembly's file; an empty path
        // reads as unsaved only when the identity was read.
        Assert.Equal(expected, InspectionText.DocumentFileText(d));
    }

    [Theory]
    [InlineData("Plane ", null, null, 15.0, true)]
    [InlineData("cylinder", null, null, 15.0, false)]
    [InlineData(null, 10.0, null, 15.0, false)]
    [InlineData(null, null, "+Z", 15.0, true)]
    [InlineData(null, null, "0,0,1", 5.0, false)]
    [InlineData(null, null, "-Z", 180.0, true)]
    public void FaceFilterChecksTypeAreaAndNormalWithinTolerance(string? type, double? minArea, string? normal, double tolerance, bool passes)
    {
        // Грань 5 мм² с нормалью, отклонённой от +Z на 10°.
        var tilt = 10 * Math.PI / 180;
        // The normal (0, sin 10°, cos 10°) is a unit vector tipped toward +Y.
        var face = new FaceInfo { Index = 0, Type = "plane", Area = 5, Normal = (0, Math.Sin(tilt), Math.Cos(tilt)) };
        var filter = new FaceFilter { Type = type, MinArea = minArea, Normal = normal is null ? null : FaceNormals.Parse(normal), NormalTolerance = tolerance };

        // Case by case: 'Plane ' matches after trimming and ignoring case; a 10 mm² minimum fails
        // a 5 mm² face; the 10° tilt is within 15° of +Z but not within 5°; −Z is 170° away,
        // inside 180°.
        Assert.Equal(passes, filter.Matches(face));
        // Type and area are known without geometry, so only a normal filter sets NeedsGeometry.
        Assert.Equal(normal is not null, filter.NeedsGeometry);
    }

    [Theory]
    [InlineData("0,0,0", "конечным и ненулевым")]
    [InlineData("up", "Не разобрано направление")]
    public void FaceNormalRejectsZeroAndUnknownDirections(string value, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => FaceNormals.Parse(value)).Message);

    [Theory]
    [InlineData(null, " Convex ", null, true)]
    [InlineData(null, "concave", null, false)]
    [InlineData("LINE", null, null, true)]
    [InlineData("circle", null, null, false)]
    [InlineData(null, null, 5.0, true)]
    [InlineData(null, null, 4.0, false)]
    public void EdgeFilterChecksTypeConvexityAndBothEndsInBox(string? type, string? convexity, double? maxX, bool passes)
    {
        // A straight convex edge 5 mm long along X, from 0 to 5.
        var edge = new EdgeInfo { Index = 0, Type = "line", Length = 5, Start = (0, 0, 0), End = (5, 0, 0), Convexity = EdgeConvexity.Convex };
        var filter = new EdgeFilter { Type = type, Convexity = convexity, MaxX = maxX };

        // Type and convexity compare after trimming and ignoring case; MaxX 5 passes because the
        // end at X 5 is inclusive, while MaxX 4 fails.
        Assert.Equal(passes, filter.Matches(edge));
        // With a box bound both ends are required, so an edge without a start is dropped.
        Assert.False(new EdgeFilter { MaxX = 1 }.Matches(edge with { Start = null }));
        // An unknown convexity word is rejected when Matches runs, not when the filter is built.
        Assert.Contains("convex | concave | smooth", Assert.Throws<ArgumentException>(() => new EdgeFilter { Convexity = "sharp" }.Matches(edge)).Message);
    }

    [Theory]
    [InlineData("hole", 0, null, null, "Неизвестный тип объекта kind1='hole'")]
    [InlineData("plane_xy", 0, null, null, "вспомогательная геометрия системы координат")]
    [InlineData("face", null, 1.0, null, "Точка задана не полностью")]
    [InlineData("face", null, null, null, "Не задан объект 1")]
    [InlineData("face", 2, 1.0, 1.0, "Объект 1 задан дважды")]
    [InlineData("edge", null, 1.0, 1.0, "выбирается только индексом")]
    [InlineData("face", -1, null, null, "index1 не может быть отрицательным")]
    public void MeasureTargetParsingRejectsIncompleteOrContradictoryObjects(string kind, int? index, double? x, double? z, string message)
    {
        // y is 1 whenever x is given and z comes separately, so the third row leaves only z
        // missing and the point is incomplete.
        var error = Assert.Throws<ArgumentException>(() => MeasureTarget.Parse(kind, index, x, x is null ? null : 1.0, z, "1"));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void MeasureTargetCanonicalisesDatumsAndDescribesComponents()
    {
        // The kind is trimmed and lower-cased, and the component index becomes a prefix of the
        // description.
        var datum = MeasureTarget.Parse(" Plane_XY ", null, null, null, null, "1", componentIndex: 2);
        var point = MeasureTarget.Parse("face", null, 1.5, 0, -3, "2");

        Assert.Equal("компонент[2].plane_xy", datum.Describe());
        Assert.True(datum.IsInfiniteDatum);
        // Coordinates print without trailing zeros: 1.5, 0, −3.
        Assert.Equal("face(1.5, 0, -3)", point.Describe());
    }

    /// <summary>
    /// Rows: identity; X and Y swapped at scale 2, read as 90° about Z, so scale is divided out;
    /// 90° about X; a combined turn giving rx 90 and ry −90; Z flipped, a mirrored triple flagged
    /// degenerate with zero angles; a zero X axis, not ok.
    /// </summary>
    [Theory]
    [InlineData(1, 0, 0, 0, 1, 0, 0, 0, 1, true, false, 0, 0, 0)]
    [InlineData(0, 2, 0, -2, 0, 0, 0, 0, 2, true, false, 0, 0, 90)]
    [InlineData(1, 0, 0, 0, 0, 1, 0, -1, 0, true, false, 90, 0, 0)]
    [InlineData(0, -1, 0, 0, 0, 1, -1, 0, 0, true, false, 90, -90, 0)]
    [InlineData(1, 0, 0, 0, 1, 0, 0, 0, -1, true, true, 0, 0, 0)]
    [InlineData(0, 0, 0, 0, 1, 0, 0, 0, 1, false, false, 0, 0, 0)]
    public void PlacementAnglesDecomposeRotationsAndRefuseMirrorsAndZeroAxes(
        double xx, double xy, double xz, double yx, double yy, double yz, double zx, double zy, double zz,
        bool ok, bool degenerate, double rx, double ry, double rz)
    {
        // Axes are passed as X, Y and Z direction triples; the result tuple is (ok, degenerate,
        // rx, ry, rz).
        var angles = PlacementAngles.Decompose((xx, xy, xz), (yx, yy, yz), (zx, zy, zz));
        Assert.Equal((ok, degenerate, rx, ry, rz), angles);
    }

    [Fact]
    public void SectionPropertiesOfAnOffsetRectangleAndMohrCircle()
    {
        // Прямоугольник 4 × 2 с углом в (1; 1), обход против часовой.
        var acc = new SectionAccumulator();
        (double A, double B)[] corners = [(1, 1), (5, 1), (5, 3), (1, 3)];
        // Edge i runs from corner i to corner i + 1, and the modulo makes the fourth edge close
        // back to (1, 1).
        for (var i = 0; i < 4; i++)
            acc.Add(corners[i].A, corners[i].B, corners[(i + 1) % 4].A, corners[(i + 1) % 4].B);
        var p = acc.Result()!;

        // Area 4·2 = 8, centroid at the rectangle's middle (3, 2).
        Assert.Equal((8.0, 3.0, 2.0), (p.Area, p.CentroidA, p.CentroidB));
        // About the centroid Iaa = 4·2³/12 = 32/12, from distances along B; Ibb = 2·4³/12 =
        // 128/12, from distances along A.
        Assert.Equal(32.0 / 12, p.Iaa, 9);
        Assert.Equal(128.0 / 12, p.Ibb, 9);
        Assert.Equal(0, p.Iab, 9);
        // With Iab 0 and Ibb larger than Iaa, the principal angle comes out as 90°.
        Assert.Equal(90, p.PrincipalAngleDeg!.Value, 9);
        // Section moduli divide by the farthest fibre: Waa = (32/12)/1 with half-height 1, Wbb =
        // (128/12)/2 with half-width 2.
        Assert.Equal(32.0 / 12, p.Waa!.Value, 9);
        Assert.Equal(64.0 / 12, p.Wbb!.Value, 9);

        // Mohr circle centre (3 + 1)/2 = 2, radius √(((3 − 1)/2)² + 1²) = √2, so the principal
        // moments are 2 ± √2.
        var mohr = new SectionProperties { Iaa = 3, Ibb = 1, Iab = 1 };
        Assert.Equal(2 + Math.Sqrt(2), mohr.Principal.Max, 9);
        Assert.Equal(2 - Math.Sqrt(2), mohr.Principal.Min, 9);
        // ½·atan(2·1/(3 − 1)) = 22.5°, reported here with a negative sign.
        Assert.Equal(-22.5, mohr.PrincipalAngleDeg!.Value, 9);
        // Equal moments with no product give no single principal direction, so the angle is null.
        Assert.Null(new SectionProperties { Iaa = 2, Ibb = 2 }.PrincipalAngleDeg);
    }

    [Fact]
    public void FaceMeshTakesTheLargestFacetAndTellsPointsOnTheMesh()
    {
        // Малый треугольник (0…1) и большой (10…14) в плоскости z = 0.
        double[] points = [0, 0, 0, 1, 0, 0, 0, 1, 0, 10, 0, 0, 14, 0, 0, 10, 3, 0];
        int[] indexes = [0, 1, 2, 3, 4, 5];

        // Areas are 0.5 and 6, so the larger triangle wins, with centroid ((10 + 14 + 10)/3, (0 +
        // 0 + 3)/3, 0) = (34/3, 1, 0).
        Assert.Equal((34.0 / 3, 1.0, 0.0), FaceMesh.LargestFacetCentroid(points, indexes));
        Assert.True(FaceMesh.OnMesh(points, indexes, (11, 1, 0)));
        // A point 0.5 off the plane is not on the mesh, even though its projection falls inside
        // the triangle.
        Assert.False(FaceMesh.OnMesh(points, indexes, (11, 1, 0.5)));
        // Index 9 is past the six vertices; OnMesh answers false instead of throwing.
        Assert.False(FaceMesh.OnMesh(points, [0, 1, 9], (0, 0, 0)));
    }

    /// <summary>
    /// Sample part for the text and JSON tests: a 40×30×20 box, one solid body, one extrusion, and
    /// a variable L that is listed as unused.
    /// </summary>
    private static ModelDescription Block() => new()
    {
        Name = "Блок", DocumentPath = "/m/blok.m3d", IsEmpty = false, Imported = false,
        Box = new BoundingBox { MinX = 0, MinY = 0, MinZ = 0, MaxX = 40, MaxY = 30, MaxZ = 20 },
        Bodies = [new BodyInfo { Index = 0, IsSolid = true, FaceCount = 10, Box = (0, 0, 0, 40, 30, 20) }],
        FaceTypes = ["plane", "plane", "cylinder"], EdgeTypes = ["line", "circle"],
        Features = [new FeatureInfo { Index = 0, Name = "Элемент выдавливания:1", Kind = "extrusion", Detail = "глубина 10.00 мм" }],
        Variables = [new VariableInfo { Name = "L", Expression = "40", Value = 40, External = false, Information = false }], UnusedVariables = ["L"],
    };

    [Fact]
    public void ModelTextAndJsonCarryOnlyTheRequestedSections()
    {
        // Section names may be split by semicolons or commas and are read without regard to case.
        var sections = InspectionText.ParseSections("box; Tree,variables");
        var text = InspectionText.Render(Block(), sections);
        var json = InspectionJson.Model(Block(), sections);

        Assert.StartsWith("Документ: «Блок» (деталь) — деталь без наименования", text);
        Assert.Contains("Габарит (Д×Ш×В): 40.00 × 30.00 × 20.00 мм", text);
        Assert.Contains("[0] «Элемент выдавливания:1» — глубина 10.00 мм", text);
        // L is in UnusedVariables, so its line carries the warning that it drives nothing.
        Assert.Contains("L = 40 (= 40) ⚠ ничего не ведёт", text);
        Assert.DoesNotContain("Тела:", text);
        // JSON keys keep a fixed order: the document header keys first, then the requested
        // sections, with imported travelling alongside tree.
        Assert.Equal(["documentType", "isAssembly", "isEmpty", "document", "documentHasFile", "documentPath", "documentFile",
            "notes", "box", "tree", "imported", "variables"], json.Select(p => p.Key));
        // All does not include Selection, which has to be named separately.
        Assert.Equal(InspectionText.ModelSections.All | InspectionText.ModelSections.Selection, InspectionText.ParseSections("all, selection"));
        // One unknown name fails the whole list, even after valid names and all.
        Assert.Contains("Неизвестный раздел 'nonsense'", Assert.Throws<ArgumentException>(() => InspectionText.ParseSections("tree, all, nonsense")).Message);
    }

    [Fact]
    public void APartOfPrimitivesIsBuiltNotImported() =>
        Assert.False(InspectionText.IsImported([new FeatureInfo { Index = 0, Name = "Блок:1", Kind = "primitive" }], 1));

    [Fact]
    public void ComponentPassportSaysWhichSectionsItSkipsAndWhichAxesItUses()
    {
        var d = Block() with { ComponentIndex = 1, Variables = [], UnusedVariables = [] };
        var text = InspectionText.Render(d, InspectionText.ParseSections("box,bodies,errors,variables"));

        Assert.Contains("Паспорт КОМПОНЕНТА [1] — не всей сборки.", text);
        // Document-wide sections such as errors are named as skipped, and their own text, such as
        // the build line, is not printed.
        Assert.Contains("Разделы errors относятся к документу целиком", text);
        Assert.Contains("bodies[].box — в ЛОКАЛЬНОЙ СК", text);
        Assert.Contains("Переменные: Своих переменных у экземпляра в сборке нет", text);
        Assert.DoesNotContain("Построение:", text);
        // In JSON a component's box is declared in world coordinates.
        Assert.Equal("world", InspectionJson.Model(d, InspectionText.ModelSections.Box)["coordinateSystems"]!["box"]!.GetValue<string>());
    }

    [Fact]
    public void MeasurementTextAndJsonShowContactAndOnlyMeasuredValues()
    {
        var t1 = MeasureTarget.Parse("face", 0, null, null, null, "1");
        var t2 = MeasureTarget.Parse("body", 1, null, null, null, "2");
        // MinPoint2 is 0.0005 above MinPoint1 in Z, and AngleValid false keeps the angle out of
        // both answers.
        var touching = new MeasureResult
        {
            MinDistance = 0, Angle = 0, AngleValid = false, Relation = 9, ViaApi7 = true,
            MinPoint1 = (1, 2, 3), MinPoint2 = (1, 2, 3.0005), MaxDistance = 50, MaxPoint1 = (0, 0, 0), MaxPoint2 = (30, 40, 0),
        };

        var text = MeasureText.Render(t1, t2, touching);
        var json = InspectionJson.Measurement(touching, t1.Describe(), t2.Describe());

        Assert.StartsWith("face[0] ↔ body[1]: минимальное расстояние 0.000 мм — объекты касаются или взаимопроникают", text);
        Assert.Contains("точка контакта: (1.000, 2.000, 3.000)", text);
        Assert.Contains("максимальное расстояние: 50.000 мм", text);
        Assert.Contains("поверхности совпадают", text);
        Assert.Contains(MeasureContact.ZeroGapNote, text);
        // No angle key appears because AngleValid is false; contactPoint and notes follow the
        // minimum points.
        Assert.Equal(["minDistance", "object1", "object2", "relation", "minPoint1", "minPoint2", "contactPoint", "notes",
            "maxDistance", "maxPoint1", "maxPoint2"], json.Select(p => p.Key));
        // A 0.01 spread between the minimum points is too large for a contact point, unlike the
        // 0.0005 above.
        Assert.Null(MeasureContact.Point(touching with { MinPoint2 = (1, 2, 3.01) }));
    }

    [Fact]
    public void FaceListJsonListsOnlyIndicesWhenDetailsAreNotShown()
    {
        IReadOnlyList<FaceInfo> faces =
        [
            new() { Index = 3, Type = "plane", Area = 12.346, Normal = (0, 0, 1) },
            new() { Index = 7, Type = "cylinder", Area = 50, Radius = 4 },
        ];

        // With details hidden, only the indices and a count per type are written, with the type
        // keys sorted.
        var brief = InspectionJson.Faces(faces, detailsShown: false, hint: "сузьте");
        var full = InspectionJson.Faces(faces, detailsShown: true);

        Assert.Equal("[3,7]", brief["indices"]!.ToJsonString());
        Assert.Equal("{\"cylinder\":1,\"plane\":1}", brief["byType"]!.ToJsonString());
        Assert.Null(brief["faces"]);
        // Area is rounded to two decimals: 12.346 becomes 12.35.
        Assert.Equal(12.35, full["faces"]![0]!["area"]!.GetValue<double>());
        Assert.Equal(1, full["faces"]![0]!["normal"]!["z"]!.GetValue<double>());
        // A face without a normal gets no normal key.
        Assert.Null(full["faces"]![1]!["normal"]);
    }
}

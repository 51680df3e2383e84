/*
 * Checks the helpers behind part building without a server. BuildScope hands out handles and
 * describes itself. EdgePicker.ClosestDistance measures how far a point lies from a parametric
 * curve. SketchContourCheck counts open ends and turns a sketch scan into the first failure cause
 * for extrude or revolve.
 */
using Kompas.Mcp.Core.Modeling;

namespace Kompas.Mcp.Tests;

/// <summary>Правила классов построения детали: инкарнация сессии и её хендлы,
/// поиск ребра по точке, замер контура эскиза для пояснения отказа операции.</summary>
public sealed class PartModelerRulesTests
{
    [Fact]
    public void BuildScopeIssuesParsableHandlesFromOneCounterForSketchesAndFeatures()
    {
        // Generation 3 is fixed at construction, and Bind ties the scope to the document name that
        // later handles carry.
        var scope = new PartModeler.BuildScope(3);
        scope.Bind("Корпус");

        // Sketches and features draw from one counter, so the feature after the first sketch gets
        // index 2.
        var sketch = scope.Next(BuildHandleKind.Sketch);
        var feature = scope.Next(BuildHandleKind.Feature);

        Assert.True(BuildHandles.TryParse(sketch.Text, out var s));
        Assert.True(BuildHandles.TryParse(feature.Text, out var f));
        Assert.Equal((BuildHandleKind.Sketch, BuildHandles.ScopeToken("Корпус"), 3, 1), (s.Kind, s.Scope, s.Generation, s.Index));
        Assert.Equal((BuildHandleKind.Feature, s.Scope, 2), (f.Kind, f.Scope, f.Index));
        Assert.StartsWith("sk_", sketch.Text);
        Assert.StartsWith("op_", feature.Text);
        // The scope token parsed back from a handle is recognised as belonging to this process.
        Assert.True(BuildHandles.IsOwnProcess(s.Scope));
        Assert.Equal("инкарнация 3, документ «Корпус»", scope.Describe());
    }

    [Fact]
    public void BuildScopeWithoutDocumentNameTakesTheScopeOfNoDocument()
    {
        var scope = new PartModeler.BuildScope(1);
        Assert.False(scope.Bound);
        Assert.Equal("инкарнация 1, хендлов ещё не выдавала", scope.Describe());

        // A blank name binds the same scope as no name at all, i.e. ScopeToken(null).
        scope.Bind("  ");

        Assert.True(scope.Bound);
        Assert.Equal(BuildHandles.ScopeToken(null), scope.Scope);
        Assert.Equal("инкарнация 1, документ без имени", scope.Describe());
    }

    [Fact]
    public void ClosestDistanceFindsTheFootOnTheCurveAndStopsAtItsEnds()
    {
        // Segment (0,0,0)–(10,0,0) over t in [0; 1].
        Point3d? Segment(double t) => new Point3d(10 * t, 0, 0);

        // For (3,4,0) the foot is (3,0,0), at distance 4. For (−3,4,0) the search stops at the
        // start (0,0,0), at distance 5.
        Assert.Equal(4, PartModeler.EdgePicker.ClosestDistance(Segment, 0, 1, new Point3d(3, 4, 0)), 9);
        Assert.Equal(5, PartModeler.EdgePicker.ClosestDistance(Segment, 0, 1, new Point3d(-3, 4, 0)), 9);

        // Circle of radius 5 about the origin over the angle.
        Point3d? Circle(double t) => new Point3d(5 * Math.Cos(t), 5 * Math.Sin(t), 0);
        // (1,1,0) lies √2 from the centre, so the nearest point on the radius-5 circle is 5 − √2
        // away; the check uses six digits.
        Assert.Equal(5 - Math.Sqrt(2), PartModeler.EdgePicker.ClosestDistance(Circle, 0, 2 * Math.PI, new Point3d(1, 1, 0)), 6);
    }

    [Fact]
    public void ClosestDistanceOfACurveWithoutPointsIsInfinite()
    {
        // A curve whose evaluator returns null everywhere is infinitely far away.
        Assert.Equal(double.PositiveInfinity,
            PartModeler.EdgePicker.ClosestDistance(_ => null, 0, 1, new Point3d(0, 0, 0)));
    }

    [Fact]
    public void OpenEndsCountsEndsThatMeetNoOtherCurve()
    {
        var triangle = new[] { ((0d, 0d), (10d, 0d)), ((10d, 0d), (0d, 5d)), ((0d, 5d), (0d, 0d)) };
        var chain = new[] { ((0d, 0d), (10d, 0d)), ((10d, 0.00005), (10d, 5d)) };

        // The closed triangle has no open ends. In the chain, the 0.00005 gap is below the 1e-4
        // tolerance, so only (0,0) and (10,5) stay open. A zero-length segment meets no other
        // curve and counts two open ends.
        Assert.Equal(0, SketchContourCheck.OpenEnds(triangle, 1e-4));
        Assert.Equal(2, SketchContourCheck.OpenEnds(chain, 1e-4));
        Assert.Equal(2, SketchContourCheck.OpenEnds([((0d, 0d), (0d, 0d))], 1e-4));
    }

    [Fact]
    public void ExtrudeDiagnosisNamesTheFirstCauseTheScanShows()
    {
        // Diagnose reports the first cause in order: a scan it could not read, an empty sketch, no
        // contour (only an axis and a point), then an open contour.
        var open = new SketchContourCheck.Scan(Total: 3, Segments: 3, OpenEnds: 2, Axes: 0, Points: 0, Texts: 0);

        Assert.Contains("прочитать не удалось", SketchContourCheck.Diagnose("sk_a_1_1", SketchContourCheck.Scan.Unread, false, false));
        Assert.Contains("ПУСТ", SketchContourCheck.Diagnose("sk_a_1_1", open with { Total = 0, Segments = 0 }, false, false));
        Assert.Contains("нет контура", SketchContourCheck.Diagnose("sk_a_1_1", new(2, 0, 0, 1, 1, 0), false, false));
        Assert.Contains("не замкнут", SketchContourCheck.Diagnose("sk_a_1_1", open, false, false));

        // A thin wall takes an open contour, so the diagnosis moves on to the remaining causes.
        var thin = SketchContourCheck.Diagnose("sk_a_1_1", open, cut: true, thin: true);
        Assert.DoesNotContain("не замкнут", thin);
        Assert.Contains("толщина стенки", thin);
        Assert.Contains("вырез не пересекает", thin);
    }

    [Fact]
    public void RevolveDiagnosisWantsExactlyOneAxisAndAClosedContour()
    {
        // Revolve wants exactly one axis and no open ends. When the scan passes, the remaining
        // cause named is the contour crossing the axis.
        var closed = new SketchContourCheck.Scan(Total: 5, Segments: 4, OpenEnds: 0, Axes: 1, Points: 0, Texts: 0);

        Assert.Contains("нет осевой линии", SketchContourCheck.DiagnoseRevolve("sk_a_1_1", closed with { Axes = 0, Total = 4 }, false));
        Assert.Contains("осевых линий 2", SketchContourCheck.DiagnoseRevolve("sk_a_1_1", closed with { Axes = 2, Total = 6 }, false));
        Assert.Contains("не замкнут", SketchContourCheck.DiagnoseRevolve("sk_a_1_1", closed with { OpenEnds = 1 }, false));
        Assert.Contains("пересекает ось вращения", SketchContourCheck.DiagnoseRevolve("sk_a_1_1", closed, false));
    }
}

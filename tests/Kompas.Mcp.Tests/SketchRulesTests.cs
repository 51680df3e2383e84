using System.Text.Json;
using Kompas.Mcp.Core.Modeling;

namespace Kompas.Mcp.Tests;

/// <summary>Правила классов эскиза, написанных в issue 5: ввод примитивов (JSON и entitiesFile),
/// поле расстояний силуэта, сторона ребра.</summary>
public sealed class SketchRulesTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("sketch-rules-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_temp, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void EntityInputJsonTakesNumbersAndNumericStringsAndKeepsDefaults()
    {
        var inputs = JsonSerializer.Deserialize<SketchEntityInput[]>("""
            [{"type":"arc","centerX":"5","centerY":2,"radius":3,"startAngle":0,"endAngle":"90"},
             {"type":"line","points":[{"x":0,"y":0},{"x":"10.5","y":0}],"construction":true}]
            """, Web)!;

        var entities = SketchEntityInputs.Parse(inputs);

        var arc = entities[0];
        Assert.Equal((SketchEntityKind.Arc, 5d, 2d, 3d, 90d), (arc.Kind, arc.CenterX, arc.CenterY, arc.Radius, arc.EndAngle));
        Assert.True(arc.CounterClockwise);
        Assert.Equal([(0d, 0d), (10.5, 0d)], entities[1].Points);
        Assert.True(entities[1].Construction);
    }

    [Fact]
    public void EntitiesFileEntriesFollowTheRequestAndFilletsReachAcrossBoth()
    {
        var file = Path.Combine(_temp, "more.json");
        File.WriteAllText(file, """
            [{"type":"line","points":[{"x":10,"y":0},{"x":10,"y":10}]},
             {"type":"fillet","between":[0,1],"radius":2}]
            """);
        var request = new[] { new SketchEntityInput { Type = "line", Points = [new SketchPoint(0, 0), new SketchPoint(10, 0)] } };

        var entities = SketchEntityInputs.Parse(request, file);

        Assert.Equal(3, entities.Count);
        Assert.Equal(8, entities[0].Points[1].X, 9);
        Assert.Equal(2, entities[1].Points[0].Y, 9);
        Assert.Equal(new SketchFilletOf(0, 1, 2), entities[2].FilletOf);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("""{"type":"line"}""")]
    [InlineData("[{\"type\":")]
    public void EntitiesFileThatIsMissingOrNotAnArrayIsRejectedByName(string? content)
    {
        var file = Path.Combine(_temp, "entities.json");
        if (content is not null) File.WriteAllText(file, content);

        var error = Assert.Throws<ArgumentException>(() => SketchEntityFile.Read(file));

        Assert.Equal("entitiesFile", error.ParamName);
        Assert.Contains(file, error.Message);
    }

    [Fact]
    public void DistanceFieldMatchesBruteForceWithTheBorderOutside()
    {
        var random = new Random(5);
        const int w = 23, h = 17;
        var mask = new byte[w * h];
        for (var i = 0; i < mask.Length; i++) mask[i] = (byte)(random.NextDouble() < 0.8 ? 1 : 0);

        var field = DistanceTransform.Compute(mask, w, h);

        for (var i = 0; i < mask.Length; i++)
        {
            int x = i % w, y = i / w;
            // The nearest outside pixel may be a virtual one just beyond the raster edge.
            var best = (double)Math.Min(Math.Min(x + 1, w - x), Math.Min(y + 1, h - y));
            for (var j = 0; j < mask.Length; j++)
                if (mask[j] == 0) best = Math.Min(best, Math.Sqrt(Math.Pow(j % w - x, 2) + Math.Pow(j / w - y, 2)));
            Assert.Equal(mask[i] == 0 ? 0 : best - 0.5, field[i], 4);
        }
    }

    /// <summary>Два блока 9×9 с перемычкой 10×3 между ними и отдельная точка 2×2.</summary>
    private static (float[] Field, int Width, int Height) Dumbbell()
    {
        const int w = 34, h = 11;
        var mask = new byte[w * h];
        void Fill(int x0, int x1, int y0, int y1)
        {
            for (var y = y0; y <= y1; y++) for (var x = x0; x <= x1; x++) mask[y * w + x] = 1;
        }
        Fill(1, 9, 1, 9);
        Fill(20, 28, 1, 9);
        Fill(10, 19, 4, 6);
        Fill(31, 32, 1, 2);
        return (DistanceTransform.Compute(mask, w, h), w, h);
    }

    [Fact]
    public void RegionsSkipSpecksBelowTheMinimum()
    {
        var (field, w, h) = Dumbbell();

        Assert.Equal([new DistanceRegion(192, 4.5f)], DistanceTransform.Regions(field, w, h, 9));
        Assert.Equal(2, DistanceTransform.Regions(field, w, h, 1).Count);
    }

    [Fact]
    public void NeckIsTheSaddleWhereTheSilhouetteSplits()
    {
        var (field, w, h) = Dumbbell();

        var neck = DistanceTransform.FindNeck(field, w, h, 1.0, 9);

        Assert.NotNull(neck);
        Assert.Equal(1.5f, neck.HalfWidth);
        Assert.Equal(5, neck.Index / w);
        Assert.InRange(neck.Index % w, 10, 19);
        Assert.Equal(1, DistanceTransform.Erode(field, w, h, 1.0, 9).Components);
        Assert.Equal(2, DistanceTransform.Erode(field, w, h, 1.5, 9).Components);
        Assert.Equal(new ErosionResult(0, 0), DistanceTransform.Erode(field, w, h, 4.5, 1));
    }

    [Fact]
    public void ABlockWithoutBridgesHasNoNeck()
    {
        var mask = Enumerable.Repeat((byte)1, 12 * 6).ToArray();

        Assert.Null(DistanceTransform.FindNeck(DistanceTransform.Compute(mask, 12, 6), 12, 6, 1.0, 9));
    }

    [Fact]
    public void SilhouetteMeasureFindsTheBarOfADumbbellContour()
    {
        var outline = new (double X, double Y)[] { (0, 0), (10, 0), (10, 4), (20, 4), (20, 0), (30, 0), (30, 10), (20, 10), (20, 6), (10, 6), (10, 10), (0, 10) };
        var entities = new[] { new SketchEntity { Kind = SketchEntityKind.Polyline, Points = outline, Closed = true } };

        var measured = SilhouetteMeasure.Measure(entities, resolution: 0.05);

        Assert.Equal(220, measured.Area, 0);
        Assert.Equal(5, measured.InscribedRadius, 1);
        Assert.Equal(2, measured.NarrowWidth!.Value, 1);
        Assert.Equal(1, measured.Regions);
    }

    [Theory]
    [InlineData("Left")]
    [InlineData("down")]
    public void RibSideCheckAcceptsWhatRibSideMaps(string side) => SketchGeometry.RequireSide(side);

    [Fact]
    public void RibSideCheckRejectsOtherSides() =>
        Assert.Throws<ArgumentException>(() => SketchGeometry.RequireSide("sideways"));
}

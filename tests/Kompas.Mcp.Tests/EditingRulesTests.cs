/*
 * Tests the pure editing rules without a server. BodyContact.Describe explains from axis-aligned
 * boxes whether bodies can be united. SolidEditService.ScaleFactors turns uniform or per-axis
 * input into three factors and a uniform flag. BooleanOps.Parse reads operation words and their
 * synonyms. Box fixes Z to 0…10, so contact between boxes is decided by X and Y only.
 */
using Kompas.Mcp.Core.Editing;

namespace Kompas.Mcp.Tests;

/// <summary>Правила правки тел: объяснение несоприкасающихся тел, коэффициенты масштаба, вид булевой операции.</summary>
public sealed class EditingRulesTests
{
    /// <summary>
    /// measured: false marks a body whose box was not read. Y defaults to 0…10.
    /// </summary>
    private static BodyBox Box(int index, double minX, double maxX, double minY = 0, double maxY = 10, bool measured = true) =>
        new() { Index = index, MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY, MinZ = 0, MaxZ = 10, Measured = measured };

    /// <summary>
    /// The diagonal row traces the distance: the X gap is 13 − 10 = 3 and the Y gap is 14 − 10 = 4,
    /// so the gap between boxes is √(9 + 16) = 5. Touching boxes (10 and 10) share material, while
    /// a 5 mm X gap splits the bodies into separate groups.
    /// </summary>
    public static TheoryData<BodyBox[], string> Contacts => new()
    {
        { [Box(0, 0, 10)], "Тел для объединения меньше двух (найдено 1)" },
        { [Box(0, 0, 10), Box(1, 20, 30, measured: false)], "Габарит прочитался только у 1 тел из 2" },
        // Касание переходит по цепочке: [0] и [2] далеко, но связаны через [1].
        { [Box(0, 0, 10), Box(1, 9, 20), Box(2, 19, 30)], "Габариты всех 3 тел образуют одну связную группу" },
        { [Box(0, 0, 10), Box(1, 10, 20), Box(2, 25, 30)], "Тела распадаются на 2 несвязных групп(ы) (между ними нет общего материала): {[0], [1]} | {[2]}. Ближе всего [1]↔[2]: 5 мм между габаритами (по осям: X 5)" },
        { [Box(0, 0, 10), Box(1, 13, 20, minY: 14, maxY: 20)], "Ближе всего [0]↔[1]: 5 мм между габаритами (по осям: X 3, Y 4)" },
        { [Box(0, 0, 10), Box(1, 30, 40), Box(2, 10, 30, measured: false)], "вывод НЕ окончателен: неизмеренное тело могло бы их соединять" },
    };

    [Theory]
    [MemberData(nameof(Contacts))]
    public void ContactGroupsBodiesByTheirBoxes(BodyBox[] boxes, string expected) =>
        Assert.Contains(expected, BodyContact.Describe(boxes));

    /// <summary>
    /// One scale value fills all three axes and sets the uniform flag. With per-axis input, any
    /// axis left unset defaults to 1.
    /// </summary>
    [Theory]
    [InlineData(2.0, null, null, null, 2.0, 2.0, 2.0, true)]
    [InlineData(null, 2.0, null, null, 2.0, 1.0, 1.0, false)]
    [InlineData(null, null, 0.5, 3.0, 1.0, 0.5, 3.0, false)]
    public void ScaleFactorsAreUniformOrPerAxis(double? scale, double? sx, double? sy, double? sz,
        double kx, double ky, double kz, bool uniform) =>
        Assert.Equal((kx, ky, kz, uniform), SolidEditService.ScaleFactors(scale, sx, sy, sz));

    /// <summary>
    /// Mixing scale with per-axis values is refused before anything else. Each non-positive or
    /// infinite factor is refused by name with its value echoed.
    /// </summary>
    [Theory]
    [InlineData(2.0, 1.0, null, null, "Задайте либо scale (равномерно), либо scaleX/scaleY/scaleZ — не оба.")]
    [InlineData(null, null, null, null, "Не задан коэффициент: нужен scale либо хотя бы одна из scaleX/scaleY/scaleZ.")]
    [InlineData(0.0, null, null, null, "scale должен быть больше нуля (получено 0).")]
    [InlineData(null, -1.0, null, null, "scaleX должен быть больше нуля (получено -1).")]
    [InlineData(null, null, null, double.PositiveInfinity, "scaleZ должен быть больше нуля")]
    public void ScaleFactorsRefuseMixedMissingAndNonPositive(double? scale, double? sx, double? sy, double? sz, string message) =>
        Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => SolidEditService.ScaleFactors(scale, sx, sy, sz)).Message);

    /// <summary>
    /// Null or blank means union. Words are trimmed and case-folded, and difference and
    /// intersection are synonyms.
    /// </summary>
    [Theory]
    [InlineData(null, BooleanOp.Union)]
    [InlineData(" ", BooleanOp.Union)]
    [InlineData("Union", BooleanOp.Union)]
    [InlineData(" SUBTRACT ", BooleanOp.Subtract)]
    [InlineData("difference", BooleanOp.Subtract)]
    [InlineData("intersect", BooleanOp.Intersect)]
    [InlineData("intersection", BooleanOp.Intersect)]
    public void BooleanOpNamesItsSynonyms(string? op, BooleanOp expected) =>
        Assert.Equal(expected, BooleanOps.Parse(op));

    /// <summary>
    /// A JSON object in op gets a hint to pass its members as separate fields.
    /// </summary>
    [Theory]
    [InlineData("xor", "op=«xor» неизвестен — union | subtract | intersect.")]
    [InlineData("{\"op\":\"union\"}", "в op пришёл JSON с аргументами — передайте их отдельными полями: op=\"union\".")]
    public void BooleanOpRefusesUnknownWords(string op, string message) =>
        Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => BooleanOps.Parse(op)).Message);
}

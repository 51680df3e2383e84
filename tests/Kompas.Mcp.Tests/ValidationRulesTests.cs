/*
 * Table-driven tests for the checks run after a build step. Each `BuildExpectation` compares a
 * `PartBuildState` before and after an edit and returns a warning only when the result misses the
 * request. `Errors3d` turns error codes into text, and `AutoValidation` summarises operation
 * errors and describes the body count and volume. `AutoValidationSettings` parses the switch that
 * turns the automatic check on or off. `Box`, `State` and `Error` keep the table rows short.
 */
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Validation;

namespace Kompas.Mcp.Tests;

/// <summary>Правила проверки построения: ожидания операций, коды ошибок, сводка, включатель авто-проверки.</summary>
public sealed class ValidationRulesTests
{
    /// <summary>
    /// Only Z and the Y maximum vary; X always spans 0–10, so growth along other axes shows up only
    /// through `maxY`.
    /// </summary>
    private static BoundingBox Box(double minZ, double maxZ, double maxY = 10) =>
        new() { MinX = 0, MinY = 0, MinZ = minZ, MaxX = 10, MaxY = maxY, MaxZ = maxZ };

    /// <summary>
    /// Reorders the arguments so most rows pass just a volume, with one body and no box or face
    /// count.
    /// </summary>
    private static PartBuildState State(double? volume, BoundingBox? box = null, int bodies = 1, int? faces = null) =>
        new(bodies, volume, box, faces);

    /// <summary>
    /// Each row holds an expectation, the state before (null when none was recorded), the state
    /// after, and the expected warning fragment or null. Worked cases: extruding 10 from nothing
    /// warns at 10.05 but not at 10.005. A ×2 scale on all axes expects 1000 × 8 = 8000 and accepts
    /// 8030, which is off by 0.375 %. A volume of 1e6 that gains 0.05 passes the relative
    /// tolerance, while 100 → 101 does not.
    /// </summary>
    public static TheoryData<BuildExpectation, PartBuildState?, PartBuildState, string?> Expectations => new()
    {
        // Выдавливание: глубина с нуля, обратная сторона, перелёт, нет базы, от плоскости над телом.
        { new AxialExtrusion(CoordinateAxis.Z, true, 10), State(null, bodies: 0), State(1000, Box(0, 10.05)), "тело выросло вдоль Z на 10.05 мм при запрошенной глубине 10 мм" },
        { new AxialExtrusion(CoordinateAxis.Z, true, 10), State(null, bodies: 0), State(1000, Box(0, 10.005)), null },
        { new AxialExtrusion(CoordinateAxis.Z, true, 5), State(1000, Box(0, 10)), State(1500, Box(-5, 10)), "материал добавился со стороны −Z" },
        { new AxialExtrusion(CoordinateAxis.Z, true, 5), State(1000, Box(0, 20)), State(1500, Box(0, 25.3)), "габарит вырос вдоль +Z на 5.3 мм при запрошенной глубине 5 мм" },
        { new AxialExtrusion(CoordinateAxis.Z, true, 5), null, State(1500, Box(0, 25.3)), null },
        { new AxialExtrusion(CoordinateAxis.Z, false, 10, 30), State(1000, Box(0, 20)), State(1500, Box(0, 30)), null },
        // Вырез: рост объёма, без изменения, убрал.
        { new VolumeRemoval(), State(100), State(120), "вырез УВЕЛИЧИЛ объём с 100.0 до 120.0 мм³" },
        { new VolumeRemoval(), State(100), State(100), "вырез не убрал материала (объём остался 100.0 мм³)" },
        { new VolumeRemoval(), State(100), State(80), null },
        // По сечениям: не накрыл, вышел вбок, вышел за крайнее сечение (кроме замкнутого).
        { new SectionCoverage(Box(0, 30), CoordinateAxis.Z, false), null, State(1, Box(0, 20)), "результат не накрывает сечения по оси Z: тело 0…20, сечения 0…30" },
        { new SectionCoverage(Box(0, 30), CoordinateAxis.Z, false), State(1, Box(-5, 0)), State(2, Box(-5, 30, maxY: 13)), "тело вышло за габарит сечений на 3 мм в сторону +Y (порог 0.5 мм)" },
        { new SectionCoverage(Box(0, 30), CoordinateAxis.Z, false), State(1, Box(-5, 0)), State(2, Box(-5, 32)), "тело вышло за крайние сечения на 2 мм в сторону +Z" },
        { new SectionCoverage(Box(0, 30), CoordinateAxis.Z, true), State(1, Box(-5, 0)), State(2, Box(-5, 32)), null },
        // Грань до плоскости: дошла, не дошла, внутренняя грань.
        { new FaceOnPlane(CoordinateAxis.Z, 25, 20), State(1, Box(0, 20)), State(1, Box(0, 25.0005)), null },
        { new FaceOnPlane(CoordinateAxis.Z, 25, 20), State(1, Box(0, 20)), State(1, Box(0, 22)), "грань просили довести до 25 мм по Z, а край детали там теперь 22 мм — расхождение 3 мм" },
        { new FaceOnPlane(CoordinateAxis.Z, 25, 10), State(1, Box(0, 20)), State(1, Box(0, 22)), null },
        // Размер грани: объём не сдвинулся, сдвинулся, просили тот же.
        { new FaceResized(10, 12), State(100), State(100), "размер грани просили изменить с 10 на 12 мм, а объём детали не изменился (100.0 мм³)" },
        { new FaceResized(10, 12), State(100), State(110), null },
        { new FaceResized(12, 12), State(100), State(100), null },
        // Масштаб: точно, в пределах 0.5 %, не применился.
        { new BodyScaled(2, 2, 2), State(1000), State(8000), null },
        { new BodyScaled(2, 2, 2), State(1000), State(8030), null },
        { new BodyScaled(2, 1, 0.5), State(1000), State(1000), null },
        { new BodyScaled(2, 2, 2), State(1000), State(1000), "объём после масштабирования 1000.0 мм³, а ожидалось 8000.0 мм³ (1000.0 × 8)" },
        // Удаление граней: открытая оболочка (только при SaveBody), без изменений по граням и без их числа.
        { new FaceRemoved(), State(100), State(0), "тело перестало быть твёрдым: объём 0" },
        { new FaceRemoved(false), State(100), State(0), null },
        { new FaceRemoved(), State(100, faces: 6), State(100, faces: 6), "грани удалены, а ни объём (100.0 мм³), ни число граней (6) не изменились" },
        { new FaceRemoved(), State(100, faces: 7), State(100, faces: 6), null },
        { new FaceRemoved(), State(100), State(100), "так бывает у грани-отпечатка" },
        // Неизменная геометрия: число тел, относительный допуск, объём.
        { new GeometryUnchanged("Перенос тела"), State(100), State(100, bodies: 2), "Перенос тела не должна менять тела, а их стало 2 вместо 1" },
        { new GeometryUnchanged("Перенос тела"), State(1e6), State(1e6 + 0.05), null },
        { new GeometryUnchanged("Перенос тела"), State(100), State(101), "объём детали изменился: 100.0 → 101.0 мм³" },
    };

    [Theory]
    [MemberData(nameof(Expectations))]
    public void ExpectationWarnsOnlyWhenTheEditMissed(BuildExpectation expectation, PartBuildState? before, PartBuildState after, string? warning)
    {
        // `Check` returns null when the edit matched the request, otherwise the warning text.
        var verdict = expectation.Check(before, after);
        if (warning is null)
            Assert.Null(verdict);
        else
        {
            // Every warning opens with a space, the warning sign and `BuildVerification.Marker`,
            // so it can be appended to a tool reply and recognised there.
            Assert.StartsWith($" ⚠ {BuildVerification.Marker}: ", verdict);
            Assert.Contains(warning, verdict);
        }
    }

    [Theory]
    [InlineData(0, true, "ошибки нет")]
    [InlineData(34, false, "ошибка в булевой операции")]
    [InlineData(-7, false, "документ не активизирован или не является деталью/сборкой")]
    [InlineData(7, false, "ошибка построения #7")]
    public void Errors3dNamesKnownCodesAndNumbersTheRest(int code, bool ok, string text)
    {
        // Only code 0 counts as success. Codes with a known meaning get their text, and any other
        // code is shown by number, as 7 shows.
        Assert.Equal(ok, Errors3d.IsOk(code));
        Assert.Equal(text, Errors3d.Describe(code));
    }

    /// <summary>
    /// The description comes from `Errors3d`, so the summary quotes the same text as the code
    /// table. A component gets index 0 and anything else gets null.
    /// </summary>
    private static OperationError Error(string name, int code = 0, bool valid = true, bool rebuild = false,
        bool undefined = false, bool component = false) => new()
    {
        Name = name, ErrorCode = code, Description = Errors3d.Describe(code), Valid = valid, NeedsRebuild = rebuild,
        Undefined = undefined, IsComponent = component, ComponentIndex = component ? 0 : null,
    };

    /// <summary>
    /// A sketch that is undefined but valid still counts as clean. An invalid operation with a code
    /// is a warning, while needing a rebuild, an unplaced component and an undefined invalid sketch
    /// are informational lines with their own hints.
    /// </summary>
    public static TheoryData<OperationError[], string> Summaries => new()
    {
        { [], " Построение чистое." },
        { [Error("Эскиз:1", undefined: true, valid: true)], " Построение чистое." },
        { [Error("Булева операция:1", 34, valid: false)], "⚠ Внимание: 1 операц. в ошибке: \"Булева операция:1\" (код 34: ошибка в булевой операции)" },
        { [Error("Элемент выдавливания:1", rebuild: true)], "ℹ Требуется перестроение (1): \"Элемент выдавливания:1\" — вызовите rebuild" },
        { [Error("Вал", valid: false, undefined: true, component: true)], "ℹ Не определено положение (1): \"Вал\" [компонент 0] — не хватает сопряжений (assembly_add_mate)" },
        { [Error("Эскиз:2", valid: false, undefined: true)], "ℹ Не определён эскиз (1): \"Эскиз:2\"" },
    };

    [Theory]
    [MemberData(nameof(Summaries))]
    public void SummarySeparatesRealErrorsFromRebuildAndUndefined(OperationError[] errors, string expected) =>
        Assert.Contains(expected, AutoValidation.Summarize(errors));

    /// <summary>
    /// The volume is shown to one decimal (1234.56 → 1234.6), and a null volume drops the volume
    /// part.
    /// </summary>
    [Theory]
    [InlineData(2, 1234.56, " Тел: 2, объём 1234.6 мм³.")]
    [InlineData(1, null, " Тел: 1.")]
    public void StateLineShowsBodiesAndVolume(int bodies, double? volume, string expected) =>
        Assert.Equal(expected, AutoValidation.DescribeState(new PartBuildState(bodies, volume)));

    /// <summary>
    /// The switch is on unless the value is an off word. Null and blank count as on, and case and
    /// outer spaces are ignored, as " OFF " and "False" show.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("  ", true)]
    [InlineData("1", true)]
    [InlineData("on", true)]
    [InlineData("0", false)]
    [InlineData(" OFF ", false)]
    [InlineData("False", false)]
    [InlineData("no", false)]
    [InlineData("disabled", false)]
    public void AutoValidateSwitchIsOnUnlessSaidOff(string? value, bool enabled) =>
        Assert.Equal(enabled, AutoValidationSettings.ParseEnabled(value));
}

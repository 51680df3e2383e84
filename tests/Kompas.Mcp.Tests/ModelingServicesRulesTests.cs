/*
 * Checks the pure rules behind the modelling tools without a server. Covered are name extraction
 * from expressions, finding unused variables, parsing variable, parameter and link input,
 * comparing requested flags with applied ones, thread sizing, primitive volumes and their checks,
 * and series naming for holes. The last test does start a plate through
 * FeatureJobsTests.PlateAsync, to see that a failed hole series keeps the holes drilled before the
 * failure.
 */
using System.Text.Json;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Validation;

namespace Kompas.Mcp.Tests;

/// <summary>Правила переменных, параметров, отверстий, элементарных тел и резьб: имена выражений, неиспользуемые
/// переменные, разбор ввода, подбор резьбы, объёмы примитивов, имена серии.</summary>
public sealed class ModelingServicesRulesTests
{
    /// <summary>
    /// Collect returns every identifier, function names included. Functions returns only names
    /// followed by "(", even across a space. "2d" yields nothing, a Cyrillic name is kept, "a.b"
    /// splits in two, and blank input gives no names.
    /// </summary>
    [Theory]
    [InlineData("width*2+5", "width", "")]
    [InlineData("abs(t5) + sin (a)*cos(b)", "a,abs,b,cos,sin,t5", "abs,cos,sin")]
    [InlineData("2d + _x1 - длина", "_x1,длина", "")]
    [InlineData("a.b", "a,b", "")]
    [InlineData("  ", "", "")]
    public void ExpressionNamesAndCalls(string expression, string names, string calls)
    {
        // Sorting ordinally makes the check independent of the order in which the helpers return
        // names.
        Assert.Equal(names, string.Join(",", ExpressionNames.Collect(expression).Order(StringComparer.Ordinal)));
        Assert.Equal(calls, string.Join(",", ExpressionNames.Functions(expression).Order(StringComparer.Ordinal)));
    }

    /// <summary>
    /// Numbers, exponent notation and function calls on literals count as constant, and any
    /// variable name makes an expression non-constant.
    /// </summary>
    [Theory]
    [InlineData("8", true)]
    [InlineData("10*2.5e3", true)]
    [InlineData("abs(-3)", true)]
    [InlineData("w*2", false)]
    public void ConstantExpressions(string expression, bool constant) =>
        Assert.Equal(constant, VariableUsage.IsConstant(expression));

    [Fact]
    public void UnusedVariablesSkipExemptSelfReferenceAndCase()
    {
        VariableUsageEntry[] vars =
        [
            new("w", "30", false), new("h", "w*2", false), new("t", "t+1", false), new("ext", "5", true),
            new("Len", "4", false), new("d", "7", false),
        ];
        // With usage text "len + d": w is used by h, and d is used. h is used by nothing, t refers
        // only to itself, and "len" does not count as a use of Len, so all three are reported. ext
        // is left out by its true flag. The result keeps input order.
        Assert.Equal(["h", "t", "Len"], VariableUsage.FindUnused(vars, ["len + d"]));
        Assert.True(VariableUsage.IsExempt(null, false));
        Assert.True(VariableUsage.IsExempt(false, true));
        Assert.False(VariableUsage.IsExempt(false, false));
        Assert.True(VariableUsage.IsReference(true, ""));
        Assert.False(VariableUsage.IsReference(true, "w*2"));
    }

    /// <summary>
    /// Each case holds one fault: an empty list, a non-Latin name, a leading digit, a blank
    /// expression, or a name that repeats an earlier one differing only in case.
    /// </summary>
    public static TheoryData<VariableInput[], string> BadVariables => new()
    {
        { [], "Список variables пуст" },
        { [new() { Name = "длина", Expression = "3" }], "имя может содержать только латинские буквы" },
        { [new() { Name = "2x", Expression = "3" }], "первым символом — букву или «_»" },
        { [new() { Name = "w", Expression = " " }], "'w': выражение не может быть пустым" },
        { [new() { Name = "w", Expression = "3" }, new() { Name = "W", Expression = "4" }], "уже задана в позиции [0] как 'w': регистр КОМПАС не различает" },
    };

    [Theory]
    [MemberData(nameof(BadVariables))]
    public void VariableInputRejections(VariableInput[] input, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => VariableInputs.Parse(input)).Message);

    [Fact]
    public void VariableFlagsComparedWithRequest()
    {
        VariableSpec[] specs = [new("a", "1", Information: true), new("b", "2", External: true), new("c", "3")];
        VariableResult[] applied = [new("a", "1", 1, true), new("b", "2", 2, true, External: true), new("c", "3", 3, true)];
        // a asked for Information and is reported as not applied. b's External flag matches its
        // result, so the external check finds nothing.
        Assert.Equal(["a"], VariableFlagCheck.NotApplied(specs, applied));
        Assert.Empty(VariableFlagCheck.ExternalNotApplied(specs, applied));
    }

    /// <summary>
    /// A JSON number is used as is, and a quoted number is read with a dot as the separator. Any
    /// other string is trimmed and kept as an expression with Value NaN, so "3,5" stays an
    /// expression.
    /// </summary>
    [Theory]
    [InlineData("12.5", 12.5, null)]
    [InlineData("\"3.5\"", 3.5, null)]
    [InlineData("\" w*2 \"", double.NaN, "w*2")]
    [InlineData("\"3,5\"", double.NaN, "3,5")]
    public void ParameterInputFromJson(string json, double value, string? expression)
    {
        var input = ParameterInputs.Parse(JsonDocument.Parse(json).RootElement, "depth");
        Assert.Equal(expression, input.Expression);
        Assert.Equal(value, input.Value);
    }

    /// <summary>
    /// An empty string is refused, and so is any non-number, non-string JSON kind, whose kind name
    /// appears in the message.
    /// </summary>
    [Theory]
    [InlineData("\"\"", "задан пустой строкой")]
    [InlineData("true", "неподдерживаемый тип (True)")]
    public void ParameterInputRejections(string json, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => ParameterInputs.Parse(JsonDocument.Parse(json).RootElement, "depth")).Message);

    [Fact]
    public void AbsentParameterIsNotGiven()
    {
        // A default JsonElement counts as not given. Parse with a null element falls back to the
        // supplied default of 4.
        Assert.Null(ParameterInputs.ParseOptional(default(JsonElement), "length"));
        Assert.Equal(4, ParameterInputs.Parse(null, "x", 4).Value);
    }

    /// <summary>
    /// The feature must be non-empty and must not be a build-session handle such as op_…; parameter
    /// and expression must be present.
    /// </summary>
    [Theory]
    [InlineData("", "Радиус", "w", "операция не задана")]
    [InlineData("op_1a2b3c_1_1", "Радиус", "w", "это хендл сессии построения")]
    [InlineData("2", "", "w", "параметр не задан")]
    [InlineData("2", "Радиус", "", "выражение не может быть пустым")]
    public void LinkInputRejections(string feature, string parameter, string expression, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => ParameterLinkInputs.Parse(
            [new ParameterLinkInput { Feature = feature, Parameter = parameter, Expression = expression }])).Message);

    /// <summary>
    /// Duplicates are found after trimming and ignoring case in both feature and parameter.
    /// </summary>
    [Fact]
    public void LinkInputRepeatIsCaseBlind() =>
        Assert.Contains("уже задана в позиции [0]", Assert.Throws<ArgumentException>(() => ParameterLinkInputs.Parse(
        [
            new ParameterLinkInput { Feature = "Выдавливание:1", Parameter = "Расстояние 1", Expression = "h" },
            new ParameterLinkInput { Feature = " выдавливание:1", Parameter = "расстояние 1", Expression = "h2" },
        ])).Message);

    /// <summary>
    /// A small nominal series and its coarse pitches for the sizing cases; any other diameter has
    /// no pitch.
    /// </summary>
    private static readonly double[] Nominals = [6, 8, 10, 12];

    private static double? Coarse(double d) => d switch { 6 => 1, 8 => 1.25, 10 => 1.5, 12 => 1.75, _ => null };

    /// <summary>
    /// External Ø9.9 rounds to nominal 10. Internal Ø8.5 also gives 10 with the coarse pitch, or,
    /// when a pitch is given, by adding the allowance shown in the note. A fully given size of 10 ×
    /// 1 is accepted with no note.
    /// </summary>
    [Theory]
    [InlineData(9.9, false, null, null, 10, 1.5, true, "Ø грани 9.9 → номинал 10")]
    [InlineData(8.5, true, null, null, 10, 1.5, true, "Ø отверстия 8.5 → номинал 10 (под крупный шаг)")]
    [InlineData(8.5, true, null, 1.5, 10, 1.5, true, "Ø отверстия 8.5 + 1.624 (шаг 1.5) = 10.124 → номинал 10")]
    [InlineData(20, false, 10.0, 1.0, 10, 1, true, null)]
    public void ThreadSizeResolved(double face, bool isInternal, double? diameter, double? pitch,
        double wantDiameter, double wantPitch, bool standard, string? note)
    {
        var size = ThreadSizing.Resolve(face, isInternal, new(diameter, pitch), Nominals, Coarse);
        Assert.Equal((wantDiameter, wantPitch, standard), (size.Diameter, size.Pitch, size.Standard));
        if (note is null) Assert.Null(size.Note);
        else Assert.Contains(note, size.Note);
    }

    /// <summary>
    /// External Ø9 keeps nominal 9, for which Coarse has no pitch. Internal Ø3 fits no nominal in
    /// the series. Both throw.
    /// </summary>
    [Theory]
    [InlineData(9.0, false, "Для номинала Ø9 в метрических таблицах КОМПАС нет стандартного шага — задайте pitch явно (или diameter: Ø грани 9")]
    [InlineData(3.0, true, "К отверстию Ø3 не подобрать стандартную метрическую резьбу с крупным шагом")]
    public void ThreadSizeNotFound(double face, bool isInternal, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(
            () => ThreadSizing.Resolve(face, isInternal, new(), Nominals, Coarse)).Message);

    /// <summary>
    /// Validate throws for a zero diameter, for a pitch of 5 on Ø10 (not below half the diameter),
    /// and for a zero length.
    /// </summary>
    [Theory]
    [InlineData(0.0, null, null, "Диаметр резьбы должен быть больше нуля")]
    [InlineData(10.0, 5.0, null, "шаг должен быть меньше половины диаметра")]
    [InlineData(null, null, 0.0, "на всю грань — не задавайте length")]
    public void ThreadRequestRejections(double? diameter, double? pitch, double? length, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentOutOfRangeException>(() => new ThreadRequest(diameter, pitch, length).Validate()).Message);

    /// <summary>
    /// Block 10·20·30 = 6000. Cylinder r5 h20 = 500π. Sphere Ø6 = 4/3·π·27 = 36π. Cone r5 h30 =
    /// π·25·30/3 = 250π. A cylinder without height has no nominal.
    /// </summary>
    [Theory]
    [InlineData(PrimitiveKind.Block, 10.0, 20.0, 30.0, null, 6000.0)]
    [InlineData(PrimitiveKind.Cylinder, null, null, 20.0, 10.0, 500 * Math.PI)]
    [InlineData(PrimitiveKind.Sphere, null, null, null, 6.0, 36 * Math.PI)]
    [InlineData(PrimitiveKind.Cone, null, null, 30.0, 10.0, 250 * Math.PI)]
    [InlineData(PrimitiveKind.Cylinder, null, null, null, 10.0, null)]
    public void PrimitiveNominalVolume(PrimitiveKind kind, double? length, double? width, double? height, double? diameter, double? volume)
    {
        var nominal = PrimitiveVolumeCheck.Nominal(kind, length, width, height, diameter);
        Assert.Equal(volume is null, nominal is null);
        if (volume is { } v) Assert.Equal(v, nominal!.Value, 6);
    }

    /// <summary>
    /// A new body of 1000 may read 1003 but not 900. A union may grow by 700 but not by 1100, which
    /// is more than the body itself. Removing 200 or keeping 200 from a 100 primitive draws a
    /// warning.
    /// </summary>
    [Theory]
    [InlineData(PrimitiveResult.NewBody, 1000, 0, 1003, null)]
    [InlineData(PrimitiveResult.NewBody, 1000, 0, 900, "должно было дать ровно такой прирост")]
    [InlineData(PrimitiveResult.Union, 1000, 500, 1200, null)]
    [InlineData(PrimitiveResult.Union, 1000, 500, 1600, "больше, чем объём самого примитива")]
    [InlineData(PrimitiveResult.Subtract, 100, 5000, 4800, "вычитание убрало 200.0 мм³")]
    [InlineData(PrimitiveResult.Intersect, 100, 5000, 200, "после пересечения осталось")]
    public void PrimitiveVolumeChangeJudged(PrimitiveResult result, double nominal, double before, double after, string? warning)
    {
        var note = PrimitiveVolumeCheck.Compare(result, nominal, before, after);
        if (warning is null) Assert.Null(note);
        else Assert.Contains(warning, note);
    }

    /// <summary>
    /// A null width triggers the "requires width" message, and a height of −1 triggers the finite
    /// and positive message.
    /// </summary>
    [Theory]
    [InlineData(PrimitiveKind.Block, "width", "kind=block требует параметр width")]
    [InlineData(PrimitiveKind.Cone, "height", "kind=cone: height должен быть конечным числом > 0")]
    public void PrimitiveSizesRequired(PrimitiveKind kind, string missing, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => Primitives.Validate(kind,
            10, missing == "width" ? null : 10, missing == "height" ? -1 : 10, 10)).Message);

    /// <summary>
    /// Codes are trimmed and case-blind; box means block, cut means subtract, and an empty result
    /// means a new body.
    /// </summary>
    [Theory]
    [InlineData("box", "cut", PrimitiveKind.Block, PrimitiveResult.Subtract)]
    [InlineData(" Cone ", "", PrimitiveKind.Cone, PrimitiveResult.NewBody)]
    public void PrimitiveCodes(string kind, string result, PrimitiveKind wantKind, PrimitiveResult wantResult) =>
        Assert.Equal((wantKind, wantResult), (Primitives.ParseKind(kind), Primitives.ParseResult(result)));

    [Theory]
    [InlineData(PrimitiveKind.Sphere, "у сферы нет оси")]
    [InlineData(PrimitiveKind.Block, "ось задаётся размерами")]
    public void PrimitiveAxisOnlyForRoundBodies(PrimitiveKind kind, string message)
    {
        // A cone along X passes. A sphere or block refuses any axis.
        Primitives.ValidateAxis(PrimitiveKind.Cone, CoordinateAxis.X);
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => Primitives.ValidateAxis(kind, CoordinateAxis.Y)).Message);
    }

    /// <summary>
    /// A number is appended only when the series has more than one hole. The name is trimmed, and a
    /// null name stays null.
    /// </summary>
    [Theory]
    [InlineData("Крепёж", 2, 3, "Крепёж 2")]
    [InlineData(" Крепёж ", 1, 1, "Крепёж")]
    [InlineData(null, 2, 3, null)]
    public void HoleSeriesNames(string? name, int ordinal, int total, string? want) =>
        Assert.Equal(want, FeatureName.Series(name, ordinal, total));

    [Fact]
    public void HoleSeriesNameMustFitWithItsNumber() =>
        Assert.Contains("Сократите имя на 1", Assert.Throws<ArgumentException>(() => FeatureName.Series(new string('а', 98), 10, 12)).Message);

    [Fact]
    public async Task HoleSeriesKeepsTheHolesDrilledBeforeTheFailure()
    {
        var (server, _, _) = await FeatureJobsTests.PlateAsync();
        await using var _server = server;
        // The first point is on the plate and the second at x = 200 is not. The first hole stays,
        // and the error says so.
        var failed = await server.FailAsync("create_hole", new { points = new[] { new { x = 0, y = 0, z = 10 }, new { x = 200, y = 0, z = 10 } }, diameter = 4, throughAll = true });
        Assert.Contains("Отверстие [1] серии (точка (200, 0, 10)) не построено", failed);
        Assert.Contains("Просверлено до отказа: 1 — эти отверстия ОСТАЮТСЯ в детали", failed);
        Assert.Contains("«Отверстие:1»", await server.OkAsync("describe_model", new { sections = "tree" }));
        // A series whose only point fails leaves nothing built.
        Assert.Contains("Ни одно отверстие серии не создано",
            await server.FailAsync("create_hole", new { points = new[] { new { x = 0, y = 50, z = 10 } }, diameter = 4, throughAll = true }));
    }
}

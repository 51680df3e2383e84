/*
 * Tests the assembly rules in Kompas.Mcp.Core.Assemblies without KOMPAS running. It checks Mates
 * parsing of type and alignment aliases and their mapping to and from the enums in
 * Kompas6Constants3D, and MateDatums names and object types. It also covers the AssemblyValidation
 * argument guards and AssemblyDeleteTargets parsing. Guard rows share AssertGuard, so a null
 * refusal means the call must not throw and a text means the message must start with it.
 */
using Kompas.Mcp.Core.Assemblies;
using Kompas6Constants3D;

namespace Kompas.Mcp.Tests;

/// <summary>Правила сборок без КОМПАС: словари сопряжений и объектов, проверки аргументов, цель удаления.</summary>
public sealed class AssembliesRulesTests
{
    [Theory]
    [InlineData("coincident", MateType.Coincidence)]
    [InlineData("  Расстояние ", MateType.Distance)]
    [InlineData("coaxial", MateType.Concentric)]
    [InlineData("параллельность", MateType.Parallel)]
    [InlineData("PERPENDICULAR", MateType.Perpendicular)]
    [InlineData("угол", MateType.Angle)]
    [InlineData("tangent", MateType.Tangency)]
    public void MateTypeAliasesParseAndMapToTheConstraintAndBack(string input, MateType expected)
    {
        // The aliases allow surrounding spaces, upper case, Russian and English.
        var type = Mates.Parse(input);
        Assert.Equal(expected, type);
        // Mapping to the constraint type and back must return the same MateType.
        Assert.Equal(type, Mates.FromConstraintType(Mates.ToConstraintType(type)));
        Assert.Equal(type.ToString().ToLowerInvariant(), Mates.DescribeConstraintType(Mates.ToConstraintType(type)));
        // Only distance and angle need a value, in mm and degrees.
        Assert.Equal(type is MateType.Distance or MateType.Angle, Mates.RequiresValue(type));
        Assert.Equal(type switch { MateType.Distance => "мм", MateType.Angle => "°", _ => "" }, Mates.ValueUnit(type));
    }

    /// <summary>
    /// An unknown type lists the supported types, starting with coincidence. JSON passed in
    /// mateType gets a hint to pass its fields separately.
    /// </summary>
    [Theory]
    [InlineData("symmetric", "Неизвестный/неподдерживаемый тип сопряжения 'symmetric'. Поддержаны: coincidence")]
    [InlineData("{\"mateType\":\"angle\"}", "в mateType пришёл JSON с аргументами — передайте их отдельными полями: mateType=\"angle\"")]
    public void UnknownMateTypeIsRefusedWithTheSupportedList(string input, string message)
        => Assert.StartsWith(message, Assert.ThrowsAny<ArgumentException>(() => Mates.Parse(input)).Message);

    /// <summary>
    /// These constraint types can be named but have no MateType. -1 is reported as unnamed, and 99
    /// as outside the enum.
    /// </summary>
    [Theory]
    [InlineData(MateConstraintType.mc_SymmetricalPlanes, "symmetric (симметрия; создать нельзя)")]
    [InlineData(MateConstraintType.mc_CamGear, "cam_gear (кулачковый механизм; создать нельзя)")]
    [InlineData((MateConstraintType)(-1), "неизвестное (КОМПАС не назвал тип)")]
    [InlineData((MateConstraintType)99, "вне схемы (99)")]
    public void ConstraintTypesThatCannotBeCreatedAreNamedButNotMapped(MateConstraintType type, string described)
    {
        Assert.Null(Mates.FromConstraintType(type));
        Assert.Equal(described, Mates.DescribeConstraintType(type));
    }

    /// <summary>
    /// A null or blank orientation defaults to Closest.
    /// </summary>
    [Theory]
    [InlineData(null, MateAlignment.Closest, ksMateConstraintAlignmentEnum.ksMCA_Closest)]
    [InlineData("  ", MateAlignment.Closest, ksMateConstraintAlignmentEnum.ksMCA_Closest)]
    [InlineData("Сонаправленно", MateAlignment.Same, ksMateConstraintAlignmentEnum.ksMCA_Same)]
    [InlineData("reverse", MateAlignment.Opposite, ksMateConstraintAlignmentEnum.ksMCA_Opposite)]
    public void OrientationParsesToAlignment(string? input, MateAlignment expected, ksMateConstraintAlignmentEnum mapped)
    {
        Assert.Equal(expected, Mates.ParseAlignment(input));
        Assert.Equal(mapped, Mates.ToAlignmentEnum(expected));
    }

    [Fact]
    public void UnknownOrientationIsRefused()
        => Assert.StartsWith("Неизвестная ориентация сопряжения 'sideways'",
            Assert.Throws<ArgumentException>(() => Mates.ParseAlignment("sideways")).Message);

    /// <summary>
    /// Datum names allow spaces, case, a plane_ or axis prefix, or a bare axis letter, and "point"
    /// means the origin.
    /// </summary>
    [Theory]
    [InlineData(" Plane_XZ ", MateDatum.PlaneXZ, Obj3dType.o3d_planeXOZ, ksObj3dTypeEnum.o3d_planeXOZ)]
    [InlineData("yz", MateDatum.PlaneYZ, Obj3dType.o3d_planeYOZ, ksObj3dTypeEnum.o3d_planeYOZ)]
    [InlineData("axisx", MateDatum.AxisX, Obj3dType.o3d_axisOX, ksObj3dTypeEnum.o3d_axisOX)]
    [InlineData("z", MateDatum.AxisZ, Obj3dType.o3d_axisOZ, ksObj3dTypeEnum.o3d_axisOZ)]
    [InlineData("point", MateDatum.Origin, Obj3dType.o3d_pointCS, ksObj3dTypeEnum.o3d_pointCS)]
    public void DatumNamesParseAndMapToTheSameObjectTypeInBothEnums(string input, MateDatum datum, Obj3dType type, ksObj3dTypeEnum ksType)
    {
        Assert.Equal(datum, MateDatums.Parse(input));
        Assert.Equal(type, MateDatums.ToObj3dType(datum));
        Assert.Equal(ksType, MateDatums.ToKsObj3dType(datum));
        // Name must produce text that Parse accepts for the same datum.
        Assert.Equal(datum, MateDatums.Parse(MateDatums.Name(datum)));
        // Planes and axes are infinite, and only the origin is not.
        Assert.Equal(datum != MateDatum.Origin, MateDatums.IsInfinite(datum));
    }

    [Theory]
    [InlineData("plane xy")]
    [InlineData(null)]
    public void UnknownDatumIsRefusedWithTheNames(string? input)
    {
        // Parse's message must end with the full list of allowed names.
        Assert.False(MateDatums.TryParse(input, out _));
        Assert.EndsWith("Допустимо: " + MateDatums.Names + ".", Assert.Throws<ArgumentException>(() => MateDatums.Parse(input)).Message);
    }

    /// <summary>
    /// The angle must lie strictly between 0 and 180, and the distance must be finite and above 0.
    /// A coincidence mate ignores its value, even NaN.
    /// </summary>
    [Theory]
    [InlineData(MateType.Angle, 90, null)]
    [InlineData(MateType.Angle, 180, "Угол сопряжения (value) должен быть конечным и лежать строго между 0 и 180")]
    [InlineData(MateType.Angle, 0, "Угол сопряжения (value)")]
    [InlineData(MateType.Distance, 0.5, null)]
    [InlineData(MateType.Distance, 0, "Значение сопряжения (расстояние) должно быть конечным и > 0")]
    [InlineData(MateType.Distance, double.PositiveInfinity, "Значение сопряжения (расстояние)")]
    [InlineData(MateType.Coincidence, double.NaN, null)]
    public void MateValueGuard(MateType type, double value, string? refusal)
        => AssertGuard(() => AssemblyValidation.RequireMateValue(type, value), refusal);

    /// <summary>
    /// 3600° is still accepted, while -3600.1° is refused. A NaN rotation is refused naming rx, the
    /// first bad axis.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 3600, null)]
    [InlineData(0, -3600.1, 0, "Угол поворота ry=-3600.1° вне разумных пределов (±3600°)")]
    [InlineData(double.NaN, double.NaN, 0, "Угол поворота rx должен быть конечным числом")]
    public void RotationGuard(double rx, double ry, double rz, string? refusal)
        => AssertGuard(() => AssemblyValidation.RequireFiniteRotation(rx, ry, rz), refusal);

    /// <summary>
    /// The valid range is [0; count - 1], so 3 of 3 and -1 fail. A count of 0 gets its own
    /// nothing-to-delete message.
    /// </summary>
    [Theory]
    [InlineData(2, 3, null)]
    [InlineData(3, 3, "Индекс компонента 3 вне диапазона [0; 2].")]
    [InlineData(-1, 3, "Индекс компонента -1 вне диапазона [0; 2].")]
    [InlineData(0, 0, "В сборке нет ни одного компонента — удалять нечего.")]
    public void IndexGuard(int index, int count, string? refusal)
        => AssertGuard(() => AssemblyValidation.RequireIndexInRange(index, count, "компонента", "componentIndex"), refusal);

    /// <summary>
    /// A null owner means the assembly itself. Two datums with the same owner are refused, while
    /// different owners or a side not given by datum pass.
    /// </summary>
    [Theory]
    [InlineData(true, null, true, null, "Обе стороны — объекты одного и того же сборки")]
    [InlineData(true, 1, true, 1, "Обе стороны — объекты одного и того же компонента [1]")]
    [InlineData(true, 1, true, null, null)]
    [InlineData(false, 1, true, 1, null)]
    public void DatumOwnersGuard(bool byDatum1, int? owner1, bool byDatum2, int? owner2, string? refusal)
        => AssertGuard(() => AssemblyValidation.RequireDistinctDatumOwners(byDatum1, owner1, byDatum2, owner2), refusal);

    [Fact]
    public void ComponentIsNotCheckedAgainstItself()
    {
        // Two different indexes pass without throwing.
        AssemblyValidation.RequireDistinctComponents(0, 1);
        AssertGuard(() => AssemblyValidation.RequireDistinctComponents(2, 2), "Компонент [2] проверяется сам с собой");
        AssertGuard(() => AssemblyValidation.RequireFinitePosition(0, double.NaN, 0), "Координаты должны быть конечными числами");
    }

    /// <summary>
    /// The path is trimmed, the extension is matched without regard to case, and only .m3d or .a3d
    /// is allowed. A blank path is refused.
    /// </summary>
    [Theory]
    [InlineData(" parts/Корпус.M3D ", null)]
    [InlineData("sub.a3d", null)]
    [InlineData("plate.stp", "Недопустимое расширение файла компонента '.stp'. Ожидается .m3d (деталь) или .a3d (сборка).")]
    [InlineData("  ", "Путь к файлу компонента не задан.")]
    public void ComponentPathGuard(string path, string? refusal)
    {
        AssertGuard(() => AssemblyValidation.NormalizeComponentPath(path), refusal);
        if (refusal is null)
            Assert.Equal(Path.GetFullPath(path.Trim()), AssemblyValidation.NormalizeComponentPath(path));
    }

    /// <summary>
    /// "Part" maps to a component and "constraint" to a mate, alongside the Russian names.
    /// </summary>
    [Theory]
    [InlineData("Part", AssemblyDeleteTarget.Component)]
    [InlineData("компонент", AssemblyDeleteTarget.Component)]
    [InlineData(" constraint", AssemblyDeleteTarget.Mate)]
    [InlineData("сопряжение", AssemblyDeleteTarget.Mate)]
    public void DeleteTargetParses(string input, AssemblyDeleteTarget expected)
        => Assert.Equal(expected, AssemblyDeleteTargets.Parse(input));

    /// <summary>
    /// An unknown target lists both supported values, and an empty one gets its own message.
    /// </summary>
    [Theory]
    [InlineData("body", "Неизвестное значение target='body'. Поддержаны: component (компонент), mate (сопряжение).")]
    [InlineData("", "Не задано, что удалять: target='component' (компонент) или target='mate' (сопряжение).")]
    public void UnknownDeleteTargetIsRefused(string input, string message)
        => Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => AssemblyDeleteTargets.Parse(input)).Message);

    /// <summary>
    /// With no refusal the check must run cleanly. Otherwise any exception type counts, as long as
    /// its message starts with the refusal.
    /// </summary>
    private static void AssertGuard(Action check, string? refusal)
    {
        if (refusal is null)
        {
            check();
            return;
        }
        Assert.StartsWith(refusal, Assert.ThrowsAny<Exception>(check).Message);
    }
}

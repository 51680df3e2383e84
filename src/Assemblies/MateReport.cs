using System.Globalization;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Атрибуты грани, участвующей в сопряжении: от какого компонента, какая грань, каков её радиус.
/// </summary>
public sealed record MateFaceInfo
{
    /// <summary>Индекс детали сборки (-1 — не определён).</summary>
    public required int ComponentIndex { get; init; }

    /// <summary>Идентификатор детали (0 — не определён).</summary>
    public int ComponentRef { get; init; }

    /// <summary>Сравнение двух ссылок на ОДИН И ТОТ ЖЕ компонент: если у обеих ссылок известен
    /// <see cref="ComponentRef"/> (≠ 0) — по нему; иначе — по совпадению неотрицательного
    /// <see cref="ComponentIndex"/>.</summary>
    public bool SameComponentAs(MateFaceInfo other)
    {
        // A null other throws rather than counting as a different component.
        ArgumentNullException.ThrowIfNull(other);
        // The ref is used only when both sides know it. With refs 5 and 0 and indexes 2 and 2, the
        // indexes decide and the result is true.
        if (ComponentRef != 0 && other.ComponentRef != 0)
            return ComponentRef == other.ComponentRef;
        // An undetermined index (-1) never matches, even against another -1.
        return ComponentIndex >= 0 && ComponentIndex == other.ComponentIndex;
    }

    /// <summary>Имя детали (для отчёта).</summary>
    public required string ComponentName { get; init; }

    /// <summary>Тип грани (для отчёта).</summary>
    public required string FaceType { get; init; }

    /// <summary>Радиус — только для цилиндрической/конической/торической грани; 0 — не задан.</summary>
    public required double Radius { get; init; }

    /// <summary>Описание грани для отчёта: компонент, тип грани и радиус, если он задан.</summary>
    public string Describe()
    {
        // There are three forms: "name [2]", "компонент [2]" when the name is empty, and the bare
        // name or "компонент не определён" when there is no index.
        var component = ComponentIndex < 0
            ? (ComponentName.Length > 0 ? ComponentName : "компонент не определён")
            : $"{(ComponentName.Length > 0 ? ComponentName : "компонент")} [{ComponentIndex}]";
        // Invariant culture keeps the decimal point as '.', so 12.5 becomes " r12.50". A zero or
        // negative radius is left out.
        var radius = Radius > 0 ? " r" + Radius.ToString("F2", CultureInfo.InvariantCulture) : "";
        return component + ", грань " + FaceType + radius;
    }
}

/// <summary>
/// Сторона сопряжения: точка, грань компонента или именованная плоскость/ось.
/// </summary>
public sealed record MateSide
{
    /// <summary>Координата по X.</summary>
    public double X { get; init; }

    /// <summary>Координата по Y.</summary>
    public double Y { get; init; }

    /// <summary>Координата по Z.</summary>
    public double Z { get; init; }

    /// <summary>Индекс грани, если сторона задана гранью, иначе <c>null</c>.</summary>
    public int? FaceIndex { get; init; }

    /// <summary>Индекс компонента, которому принадлежит грань или объект.</summary>
    public int? ComponentIndex { get; init; }

    /// <summary>Именованная плоскость/ось, иначе <c>null</c>.</summary>
    public MateDatum? Datum { get; init; }

    /// <summary>Сторона задана именованной плоскостью/осью (<see cref="Datum"/>).</summary>
    public bool ByDatum => Datum is not null;

    /// <summary>Сторона задана индексом грани компонента (<see cref="FaceIndex"/>).</summary>
    public bool ByFaceIndex => FaceIndex is not null;

    /// <summary>
    /// A point side leaves FaceIndex, ComponentIndex and Datum null.
    /// </summary>
    public static MateSide AtPoint(double x, double y, double z) => new() { X = x, Y = y, Z = z };

    public static MateSide OnFace(int componentIndex, int faceIndex)
        => new() { ComponentIndex = componentIndex, FaceIndex = faceIndex };

    /// <summary>
    /// A null componentIndex makes the datum the assembly's own, which is how
    /// RequireDistinctDatumOwners reads it.
    /// </summary>
    public static MateSide OnDatum(MateDatum datum, int? componentIndex = null)
        => new() { Datum = datum, ComponentIndex = componentIndex };
}

/// <summary>
/// Именованные плоскости, оси и начало системы координат, на которые можно ссылаться
/// при сопряжении.
/// </summary>
public static class MateDatums
{
    /// <summary>Допустимые имена объектов для текста сообщений.</summary>
    public const string Names = "plane_xy | plane_xz | plane_yz | axis_x | axis_y | axis_z | origin";

    /// <summary>Каноническое написание имён объектов.</summary>
    public static readonly string[] CanonicalNames = new[]
    {
        "plane_xy", "plane_xz", "plane_yz", "axis_x", "axis_y", "axis_z", "origin",
    };

    /// <summary>
    /// Every unlisted value, including out-of-range enum values, reads as "origin". Keep this in
    /// step with Names and CanonicalNames.
    /// </summary>
    public static string Name(MateDatum datum) => datum switch
    {
        MateDatum.PlaneXY => "plane_xy",
        MateDatum.PlaneXZ => "plane_xz",
        MateDatum.PlaneYZ => "plane_yz",
        MateDatum.AxisX => "axis_x",
        MateDatum.AxisY => "axis_y",
        MateDatum.AxisZ => "axis_z",
        _ => "origin",
    };

    /// <summary>Регистронезависимый разбор (<c>"Plane_XZ"</c> — то же, что <c>"plane_xz"</c>).</summary>
    public static bool TryParse(string? value, out MateDatum datum)
    {
        // Null becomes empty and fails. Only case and outer whitespace are normalised, so "plane
        // xy" fails while the short forms "xy", "x" and "point" pass.
        switch ((value ?? "").Trim().ToLowerInvariant())
        {
            case "plane_xy" or "planexy" or "xy": datum = MateDatum.PlaneXY; return true;
            case "plane_xz" or "planexz" or "xz": datum = MateDatum.PlaneXZ; return true;
            case "plane_yz" or "planeyz" or "yz": datum = MateDatum.PlaneYZ; return true;
            case "axis_x" or "axisx" or "x": datum = MateDatum.AxisX; return true;
            case "axis_y" or "axisy" or "y": datum = MateDatum.AxisY; return true;
            case "axis_z" or "axisz" or "z": datum = MateDatum.AxisZ; return true;
            case "origin" or "point": datum = MateDatum.Origin; return true;
            // On failure datum is still set to Origin, so callers must check the return value.
            default: datum = MateDatum.Origin; return false;
        }
    }

    /// <summary>
    /// The exception lists Names so the caller sees every accepted spelling.
    /// </summary>
    public static MateDatum Parse(string? value)
        => TryParse(value, out var datum) ? datum : throw new ArgumentException(
            $"Неизвестный объект '{value}'. Допустимо: {Names}.");

    /// <summary>
    /// Тип объекта КОМПАС для именованного объекта: плоскости — 1/2/3, оси — 71/72/73,
    /// начало координат — 4.
    /// </summary>
    public static Obj3dType ToObj3dType(MateDatum datum) => datum switch
    {
        MateDatum.PlaneXY => Obj3dType.o3d_planeXOY,
        MateDatum.PlaneXZ => Obj3dType.o3d_planeXOZ,
        MateDatum.PlaneYZ => Obj3dType.o3d_planeYOZ,
        MateDatum.AxisX => Obj3dType.o3d_axisOX,
        MateDatum.AxisY => Obj3dType.o3d_axisOY,
        MateDatum.AxisZ => Obj3dType.o3d_axisOZ,
        _ => Obj3dType.o3d_pointCS,
    };

    /// <summary>Тот же тип объекта как <c>ksObj3dTypeEnum</c>.</summary>
    public static ksObj3dTypeEnum ToKsObj3dType(MateDatum datum) => (ksObj3dTypeEnum)ToObj3dType(datum);

    /// <summary>
    /// Плоскости и оси бесконечны; начало координат — точка.
    /// </summary>
    public static bool IsInfinite(MateDatum datum) => datum != MateDatum.Origin;

    /// <summary>Человеко-читаемое название для описания сопряжения.</summary>
    public static string Describe(MateDatum datum) => datum switch
    {
        MateDatum.PlaneXY => "плоскость XY",
        MateDatum.PlaneXZ => "плоскость XZ",
        MateDatum.PlaneYZ => "плоскость YZ",
        MateDatum.AxisX => "ось X",
        MateDatum.AxisY => "ось Y",
        MateDatum.AxisZ => "ось Z",
        _ => "начало координат",
    };
}

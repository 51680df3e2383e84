using Kompas6API5;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Соответствия базовой плоскости координатам и нормали:
/// координаты в плоскости — местная система эскиза, третья ось — нормаль.
/// </summary>
public static class BasePlanes
{
    /// <summary>Библиотечный тип базовой плоскости.</summary>
    public static Obj3dType ToObj3dType(BasePlane plane) => plane switch
    {
        BasePlane.XOY => Obj3dType.o3d_planeXOY,
        BasePlane.XOZ => Obj3dType.o3d_planeXOZ,
        BasePlane.YOZ => Obj3dType.o3d_planeYOZ,
        _ => throw new ArgumentOutOfRangeException(nameof(plane), plane, "Неизвестная плоскость.")
    };

    /// <summary>Объект базовой плоскости детали (<c>ksPart.GetDefaultEntity</c>) — опора операции.</summary>
    public static object Select(this BasePlane plane, ksPart part) =>
        part.GetDefaultEntity((short)ToObj3dType(plane))
        ?? throw new InvalidOperationException($"Не удалось получить базовую плоскость {plane}.");

    /// <summary>Ось нормали: у XOY — Z, у XOZ — Y, у YOZ — X.</summary>
    public static CoordinateAxis ToNormalAxis(BasePlane plane) => plane switch
    {
        BasePlane.XOY => CoordinateAxis.Z,
        BasePlane.XOZ => CoordinateAxis.Y,
        BasePlane.YOZ => CoordinateAxis.X,
        _ => throw new ArgumentOutOfRangeException(nameof(plane), plane, "Неизвестная плоскость.")
    };

    /// <summary>Нормаль совпадает с положительным направлением оси (у YOZ — отрицательным).</summary>
    public static bool NormalIsPositive(BasePlane plane) => plane switch
    {
        BasePlane.XOY => true,
        BasePlane.XOZ => true,
        BasePlane.YOZ => false,
        _ => throw new ArgumentOutOfRangeException(nameof(plane), plane, "Неизвестная плоскость.")
    };

    /// <summary>Точка эскиза (u вправо, v вверх) и координата по нормали — в мировые координаты.</summary>
    public static (double X, double Y, double Z) ToWorld(BasePlane plane, double u, double v, double n) => plane switch
    {
        BasePlane.XOY => (u, v, n),
        BasePlane.XOZ => (u, n, -v),
        BasePlane.YOZ => (n, -v, -u),
        _ => throw new ArgumentOutOfRangeException(nameof(plane), plane, "Неизвестная плоскость.")
    };

    /// <summary>Строгий разбор строки из контракта MCP: "XOY", "XOZ", "YOZ" (и укороченные "XY" и т.п.).</summary>
    public static BasePlane Parse(string value)
    {
        // Only the exact keys below are accepted, short forms included: "XY" and "XOY" give the
        // same plane. The message quotes the caller's original value, not the normalised key, so
        // the user sees exactly what was sent.
        return EnumInput.KeyUpper(value, "plane") switch
        {
            "XOY" or "XY" => BasePlane.XOY,
            "XOZ" or "XZ" => BasePlane.XOZ,
            "YOZ" or "YZ" => BasePlane.YOZ,
            _ => throw new ArgumentException(
                $"Неизвестная плоскость '{value}'. Допустимо: XOY, XOZ, YOZ.", nameof(value))
        };
    }
}

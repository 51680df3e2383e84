using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Соответствия координатной оси детали библиотечным типам осей — то же, что
/// <see cref="BasePlanes.ToObj3dType"/> для плоскостей.
/// </summary>
public static class CoordinateAxes
{
    /// <summary>Библиотечный тип оси (API5, <c>ksPart.GetDefaultEntity</c>).</summary>
    public static Obj3dType ToObj3dType(CoordinateAxis axis) => axis switch
    {
        CoordinateAxis.X => Obj3dType.o3d_axisOX,
        CoordinateAxis.Y => Obj3dType.o3d_axisOY,
        CoordinateAxis.Z => Obj3dType.o3d_axisOZ,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, "Неизвестная ось.")
    };

    /// <summary>Тип оси для объектов по умолчанию API7 (<c>IPart7.DefaultObject</c>).</summary>
    public static ksObj3dTypeEnum ToKsObj3dType(CoordinateAxis axis) => (ksObj3dTypeEnum)ToObj3dType(axis);
}

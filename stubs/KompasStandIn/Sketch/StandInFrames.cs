// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Что нужно от объектов модели, чтобы
// строить на них эскизы и вспомогательные плоскости: плоскость (система координат), прямая, точка. Системы
// координат базовых плоскостей — как src/Modeling/BasePlanes.ToWorld.
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Объект модели, на котором можно строить эскиз (плоскость, плоская грань).</summary>
internal interface IStandInPlanar
{
    /// <summary>Плоскость объекта: XY — плоскость, Z — нормаль; null — объект не плоский (или не построен).</summary>
    Frame? PlaneFrame { get; }
}

/// <summary>Объект модели, задающий прямую (ось, прямолинейное ребро).</summary>
internal interface IStandInLinear
{
    /// <summary>Точка прямой и её направление; null — объект не прямой.</summary>
    (Vec3 Point, Vec3 Direction)? Line { get; }
}

/// <summary>Объект модели, задающий точку (начало координат, вершина).</summary>
internal interface IStandInPointLike
{
    Vec3 Point { get; }
}

/// <summary>Системы координат базовых плоскостей детали: у XOY оси эскиза — X и Y детали; у XOZ ось Y эскиза —
/// −Z детали (нормаль +Y); у YOZ ось X эскиза — −Z, ось Y — −Y (нормаль −X).</summary>
internal static class BasePlaneFrames
{
    public static readonly Frame XOY = Frame.Create(Vec3.Zero, Vec3.UnitZ, Vec3.UnitX);
    public static readonly Frame XOZ = Frame.Create(Vec3.Zero, Vec3.UnitY, Vec3.UnitX);
    public static readonly Frame YOZ = Frame.Create(Vec3.Zero, -Vec3.UnitX, -Vec3.UnitZ);

    /// <summary>Точка эскиза (u, v) в осях детали.</summary>
    public static Vec3 ToWorld(this Frame frame, double u, double v) => frame.ToWorld(new Vec2(u, v));

    /// <summary>Точка детали в осях эскиза (проекция на его плоскость).</summary>
    public static (double U, double V) ToPlane(this Frame frame, Vec3 world) => frame.ToLocal(world) is var l ? (l.X, l.Y) : default;
}

// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Система координат (эскиза, призмы) и плоскость.
namespace KompasStandIn.Model;

/// <summary>
/// Правая ортонормированная система координат: начало и оси X, Y, Z в мировых координатах.
/// Плоскость XY — плоскость эскиза, Z — нормаль (направление выдавливания).
/// </summary>
internal sealed record Frame
{
    private Frame(Vec3 origin, Vec3 x, Vec3 y, Vec3 z) => (Origin, X, Y, Z) = (origin, x, y, z);

    public Vec3 Origin { get; }
    public Vec3 X { get; }
    public Vec3 Y { get; }
    public Vec3 Z { get; }

    /// <summary>Мировая система координат.</summary>
    public static readonly Frame World = new(Vec3.Zero, Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ);

    /// <summary>Система по началу, нормали и направлению оси X (ось X ортогонализуется к нормали).</summary>
    public static Frame Create(Vec3 origin, Vec3 normal, Vec3 xDirection)
    {
        var z = normal.Normalized();
        var x = (xDirection - z * xDirection.Dot(z)).Normalized();
        if (!double.IsFinite(x.X) || x.Length < 0.5)
            throw new ArgumentException("Ось X системы координат параллельна нормали.");
        return new(origin, x, z.Cross(x), z);
    }

    /// <summary>Система по началу и нормали; ось X выбирается сама (мировая X, если она не вдоль нормали).</summary>
    public static Frame FromNormal(Vec3 origin, Vec3 normal)
    {
        var n = normal.Normalized();
        return Create(origin, n, Math.Abs(n.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY);
    }

    /// <summary>Мировая точка по локальным координатам.</summary>
    public Vec3 ToWorld(Vec3 local) => Origin + X * local.X + Y * local.Y + Z * local.Z;

    /// <summary>Мировая точка по координатам на плоскости XY и высоте <paramref name="z"/>.</summary>
    public Vec3 ToWorld(Vec2 p, double z = 0) => Origin + X * p.X + Y * p.Y + Z * z;

    /// <summary>Локальные координаты мировой точки.</summary>
    public Vec3 ToLocal(Vec3 world)
    {
        var d = world - Origin;
        return new(d.Dot(X), d.Dot(Y), d.Dot(Z));
    }

    /// <summary>Мировое направление по локальному.</summary>
    public Vec3 DirectionToWorld(Vec3 local) => X * local.X + Y * local.Y + Z * local.Z;

    /// <summary>Локальное направление по мировому.</summary>
    public Vec3 DirectionToLocal(Vec3 world) => new(world.Dot(X), world.Dot(Y), world.Dot(Z));

    /// <summary>Плоскость XY этой системы.</summary>
    public Plane3 PlaneXY => new(Origin, Z);

    public Frame Translated(Vec3 offset) => new(Origin + offset, X, Y, Z);

    /// <summary>Поворот вокруг оси через точку <paramref name="point"/> с направлением <paramref name="axis"/> на угол (рад).</summary>
    public Frame Rotated(Vec3 point, Vec3 axis, double angle)
    {
        var k = axis.Normalized();
        return new(point + (Origin - point).RotatedAbout(k, angle),
            X.RotatedAbout(k, angle), Y.RotatedAbout(k, angle), Z.RotatedAbout(k, angle));
    }

    /// <summary>То же направление осей, другое начало.</summary>
    public Frame WithOrigin(Vec3 origin) => new(origin, X, Y, Z);
}

/// <summary>Плоскость: точка и единичная нормаль. Полупространство «под» плоскостью — где расстояние ≤ 0.</summary>
internal readonly record struct Plane3
{
    public Plane3(Vec3 point, Vec3 normal) => (Point, Normal) = (point, normal.Normalized());

    public Vec3 Point { get; }
    public Vec3 Normal { get; }

    /// <summary>Знаковое расстояние точки до плоскости (положительно со стороны нормали).</summary>
    public double SignedDistance(Vec3 p) => (p - Point).Dot(Normal);

    /// <summary>Проекция точки на плоскость.</summary>
    public Vec3 Project(Vec3 p) => p - Normal * SignedDistance(p);

    public Plane3 Flipped() => new(Point, -Normal);

    public Plane3 Translated(Vec3 offset) => new(Point + offset, Normal);

    public Plane3 Rotated(Vec3 point, Vec3 axis, double angle)
    {
        var k = axis.Normalized();
        return new(point + (Point - point).RotatedAbout(k, angle), Normal.RotatedAbout(k, angle));
    }

    /// <summary>Масштаб по мировым осям относительно центра: нормаль преобразуется обратно-транспонированно.</summary>
    public Plane3 Scaled(Vec3 centre, Vec3 factors) =>
        new(centre + (Point - centre).Times(factors), new(Normal.X / factors.X, Normal.Y / factors.Y, Normal.Z / factors.Z));
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Проверка столкновений компонентов
// сборки по их габаритам в осях сборки: общий объём габаритов — взаимопроникновение, общая грань габаритов —
// касание, иначе зазор между габаритами (с точками на каждом), если его просили искать и он не больше заданного.
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Проверки столкновений сборки.</summary>
internal sealed class StandInCollisions(StandInPart top) : ICollisions
{
    public ICollision? Add() => new StandInCollision(top);
}

/// <summary>Одна проверка: два набора компонентов.</summary>
internal sealed class StandInCollision(StandInPart top) : ICollision
{
    private const double Tolerance = 1e-9;

    public object Objects1 { get; set; } = Array.Empty<object>();
    public object Objects2 { get; set; } = Array.Empty<object>();
    public ksCollisionRegimeEnum Regime { get; set; }
    public bool AssemblyAsOneObject { get; set; }
    public bool CheckTangent { get; set; }
    public bool CheckGaps { get; set; }
    public double GapValue { get; set; }

    /// <summary>Проверка в дереве не остаётся: узла у неё нет.</summary>
    public IFeature7? Owner => null;

    /// <summary>Годится, когда оба набора — непустые компоненты этой сборки.</summary>
    public bool Update() => Components(Objects1).Count > 0 && Components(Objects2).Count > 0;

    public ICollisionResult? CalculateCollisions()
    {
        if (!Update()) return null;
        var found = new List<(double Value, Vec3? Point1, Vec3? Point2)>();
        foreach (var first in Components(Objects1))
            foreach (var second in Components(Objects2))
                if (first != second && first.AssemblyBox() is { } box1 && second.AssemblyBox() is { } box2 && Pair(box1, box2) is { } entry)
                    found.Add(entry);
        return new StandInCollisionResult(found);
    }

    private List<StandInPart> Components(object set) =>
        set is object[] items ? [.. items.OfType<StandInPart>().Where(p => p.Assembly == top)] : [];

    /// <summary>Пара габаритов: объём общей части, касание (0) или зазор с его концами; null — зазор не ищется или больше заданного.</summary>
    private (double, Vec3?, Vec3?)? Pair(Box3 a, Box3 b)
    {
        var overlap = a.Intersect(b).Max - a.Intersect(b).Min;
        if (overlap.X > Tolerance && overlap.Y > Tolerance && overlap.Z > Tolerance)
            return (overlap.X * overlap.Y * overlap.Z, null, null);
        if (overlap.X >= -Tolerance && overlap.Y >= -Tolerance && overlap.Z >= -Tolerance)
            return CheckTangent ? (0, null, null) : null;
        var (x1, x2) = Closest(a.Min.X, a.Max.X, b.Min.X, b.Max.X);
        var (y1, y2) = Closest(a.Min.Y, a.Max.Y, b.Min.Y, b.Max.Y);
        var (z1, z2) = Closest(a.Min.Z, a.Max.Z, b.Min.Z, b.Max.Z);
        var (point1, point2) = (new Vec3(x1, y1, z1), new Vec3(x2, y2, z2));
        var gap = point1.DistanceTo(point2);
        return CheckGaps && gap <= GapValue ? (gap, point1, point2) : null;
    }

    /// <summary>Ближайшие координаты двух отрезков оси: концы зазора, либо середина общей части.</summary>
    private static (double, double) Closest(double min1, double max1, double min2, double max2) =>
        max1 < min2 ? (max1, min2)
        : max2 < min1 ? (min1, max2)
        : ((Math.Max(min1, min2) + Math.Min(max1, max2)) / 2) is var middle ? (middle, middle) : default;
}

/// <summary>Итог проверки: по записи на пару компонентов, что пересеклась, коснулась или сошлась с зазором.</summary>
internal sealed class StandInCollisionResult(List<(double Value, Vec3? Point1, Vec3? Point2)> found) : ICollisionResult
{
    public int CollisionsCount => found.Count;

    public double get_CollisionValue(int index) => found[index].Value;

    public bool GetGapPoint(int index, bool first, ref double x, ref double y, ref double z)
    {
        if ((first ? found[index].Point1 : found[index].Point2) is not { } point) return false;
        (x, y, z) = (point.X, point.Y, point.Z);
        return true;
    }
}

internal sealed partial class StandInBody
{
    /// <summary>
    /// Пересечение с телом (тоже по габаритам в осях сборки, если тела — компонентов одной сборки): общий объём —
    /// пересекаются; общая грань габаритов — только при <paramref name="checkTangent"/>. null — не пересекаются.
    /// </summary>
    public object? CheckIntersectionWithBody(Body7 body, bool checkTangent)
    {
        if (body is not StandInBody other) return null;
        var common = Part.ToAssemblyBox(Box).Intersect(other.Part.ToAssemblyBox(other.Box));
        var size = common.Max - common.Min;
        var touching = size.X >= -1e-9 && size.Y >= -1e-9 && size.Z >= -1e-9;
        var overlapping = size.X > 1e-9 && size.Y > 1e-9 && size.Z > 1e-9;
        return overlapping || (checkTangent && touching) ? new object[] { other } : null;
    }
}

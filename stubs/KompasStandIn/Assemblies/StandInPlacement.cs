// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Положение компонента в сборке:
// система координат компонента (ядра геометрии, Model.Frame) в осях сборки. Поворот вращает всё положение
// (и начало, и оси) вокруг прямой, заданной в осях сборки; точки переводятся из компонента в сборку и обратно.
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Положение компонента: начало и оси его СК в осях сборки.</summary>
internal sealed class StandInPlacement(Action changed) : IPlacement3D
{
    /// <summary>СК компонента в осях сборки.</summary>
    public Frame Frame { get; private set; } = Frame.World;

    public bool SetOrigin(double x, double y, double z)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) return false;
        Frame = Frame.WithOrigin(new Vec3(x, y, z));
        changed();
        return true;
    }

    /// <summary>Повернуть положение на <paramref name="angle"/> градусов вокруг прямой через (x0, y0, z0) в осях сборки.</summary>
    public bool Rotate(double x0, double y0, double z0, double axisX, double axisY, double axisZ, double angle)
    {
        var axis = new Vec3(axisX, axisY, axisZ);
        if (!double.IsFinite(angle) || !(axis.Length > 0)) return false;
        var turned = Frame.Rotated(new Vec3(x0, y0, z0), axis, angle * Math.PI / 180);
        Frame = Frame.Create(Snap(turned.Origin), Snap(turned.Z), Snap(turned.X));
        changed();
        return true;
    }

    /// <summary>Без хвостов счёта синусов: 29.999999999999996 → 30, 1.2e-16 → 0.</summary>
    private static Vec3 Snap(Vec3 v) => new(Math.Round(v.X, 12) + 0.0, Math.Round(v.Y, 12) + 0.0, Math.Round(v.Z, 12) + 0.0);

    /// <summary>Сдвинуть компонент на вектор в осях сборки (так его переставляет сопряжение).</summary>
    public void Move(Vec3 shift)
    {
        Frame = Frame.Translated(shift);
        changed();
    }

    public bool GetOrigin(out double x, out double y, out double z) => new StandInFramePlacement(Frame).GetOrigin(out x, out y, out z);

    public bool GetVector(ksObj3dTypeEnum axis, out double x, out double y, out double z) =>
        new StandInFramePlacement(Frame).GetVector((short)axis, out x, out y, out z);

    /// <summary>Габарит компонента (в его осях) в осях сборки: наименьший параллелепипед вокруг восьми углов.</summary>
    public Box3 BoxToWorld(Box3 box) => box.IsEmpty ? box : Box3.Of(box.Corners().Select(Frame.ToWorld));

    public JsonArray Store() => [.. new[] { Frame.Origin, Frame.X, Frame.Y, Frame.Z }.SelectMany(v => new[] { v.X, v.Y, v.Z }).Select(n => (JsonNode)n)];

    public void Load(JsonArray? data)
    {
        if (data is not { Count: 12 }) return;
        var v = data.Select(n => (double?)n ?? 0).ToArray();
        Frame = Frame.Create(new Vec3(v[0], v[1], v[2]), new Vec3(v[9], v[10], v[11]), new Vec3(v[3], v[4], v[5]));
    }
}

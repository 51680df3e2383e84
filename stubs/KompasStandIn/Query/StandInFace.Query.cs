// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть осмотра граней и рёбер: поверхность
// грани (плоскость или цилиндр ядра) с параметрами (u, v) по её габариту, триангуляция грани — треугольники ядра
// (грань сама отвечает за ksTessellation: GetFacetPoints — её открытый метод, код зовёт его поздним связыванием),
// параметры окружности и дуги ребра. Чего у плоской модели нет (параметры поверхности плоскости, кривой отрезка),
// отвечает COMException.
using System.Runtime.InteropServices;
using Kompas6API5;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed partial class StandInFace : ksTessellation
{
    public object? GetSurface() => new StandInSurface(this);

    /// <summary>Триангуляция грани — сама грань.</summary>
    public object? GetTessellation() => this;

    /// <summary>Сетка подставной грани постоянна — пересчитывать нечего.</summary>
    public bool refresh() => true;

    /// <summary>
    /// Сетка грани: точки x, y, z подряд и индексы вершин по три на треугольник (обход наружу, как нормаль).
    /// Открытый метод: код зовёт его поздним связыванием (InvokeMember) с двумя out-параметрами.
    /// </summary>
    public bool GetFacetPoints(out double[] points, out int[] indexes)
    {
        var triangles = Geometry.Triangles;
        points = new double[triangles.Count * 9];
        indexes = new int[triangles.Count * 3];
        var k = 0;
        foreach (var t in triangles)
            foreach (var p in new[] { t.A, t.B, t.C })
            {
                points[k * 3] = p.X;
                points[k * 3 + 1] = p.Y;
                points[k * 3 + 2] = p.Z;
                indexes[k] = k;
                k++;
            }
        return triangles.Count > 0;
    }
}

/// <summary>
/// Поверхность грани. Плоскость: (u, v) — координаты в её системе (начало в центре грани, Z — нормаль грани).
/// Цилиндр: u — угол от направления на точку грани, радианы; v — высота вдоль оси. Область (u, v) — габарит
/// сетки грани в этих координатах; нормаль — из материала (у отверстия — к оси).
/// </summary>
internal sealed class StandInSurface : ksSurface
{
    private readonly ModelFace _face;
    private readonly Frame _frame;
    private readonly double _u0, _u1, _v0, _v1, _outward = 1;

    public StandInSurface(StandInFace face)
    {
        _face = face.Geometry;
        if (_face.Kind == FaceKind.Cylindrical && _face.Axis is { } axis)
        {
            var radial = _face.Point - axis.Origin;
            _frame = Frame.Create(axis.Origin, axis.Direction, radial);
            if (_face.Normal.Dot(radial - axis.Direction * radial.Dot(axis.Direction)) < 0) _outward = -1;
        }
        else _frame = Frame.FromNormal(_face.Centre, _face.Normal);

        (_u0, _u1, _v0, _v1) = (double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity);
        foreach (var t in _face.Triangles)
            foreach (var p in new[] { t.A, t.B, t.C })
            {
                var (u, v) = Parameters(p);
                (_u0, _u1, _v0, _v1) = (Math.Min(_u0, u), Math.Max(_u1, u), Math.Min(_v0, v), Math.Max(_v1, v));
            }
        if (_u0 > _u1) (_u0, _u1, _v0, _v1) = (0, 0, 0, 0);
    }

    private bool Cylinder => _face.Kind == FaceKind.Cylindrical && _face.Axis is not null;

    private (double U, double V) Parameters(Vec3 p)
    {
        var local = _frame.ToLocal(p);
        return Cylinder ? (Math.Atan2(local.Y, local.X), local.Z) : (local.X, local.Y);
    }

    private Vec3 At(double u, double v) => Cylinder
        ? _frame.ToWorld(new Vec3(_face.Radius * Math.Cos(u), _face.Radius * Math.Sin(u), v))
        : _frame.ToWorld(new Vec3(u, v, 0));

    public double GetParamUMin() => _u0;
    public double GetParamUMax() => _u1;
    public double GetParamVMin() => _v0;
    public double GetParamVMax() => _v1;

    public bool GetNormal(double u, double v, out double x, out double y, out double z)
    {
        var n = Cylinder ? _frame.DirectionToWorld(new Vec3(Math.Cos(u), Math.Sin(u), 0)) * _outward : _face.Normal;
        (x, y, z) = (n.X, n.Y, n.Z);
        return true;
    }

    public bool GetPoint(double u, double v, out double x, out double y, out double z)
    {
        var p = At(u, v);
        (x, y, z) = (p.X, p.Y, p.Z);
        return true;
    }

    public bool NearPointProjection(double x, double y, double z, out double u, out double v, bool onlyInside)
    {
        (u, v) = Parameters(new Vec3(x, y, z));
        return !onlyInside || (u >= _u0 - 1e-9 && u <= _u1 + 1e-9 && v >= _v0 - 1e-9 && v <= _v1 + 1e-9);
    }

    public bool IsCylinder() => Cylinder;
    public bool IsCone() => false;
    public bool IsTorus() => false;
    public bool IsSphere() => false;

    public object? GetSurfaceParam() => Cylinder
        ? new StandInCylinderParam(_face.Radius, new StandInFramePlacement(_frame))
        : throw new COMException("Подставной КОМПАС: параметров плоской поверхности нет.");
}

/// <summary>Параметры цилиндрической поверхности: радиус и система координат (ось Z — ось цилиндра).</summary>
internal sealed class StandInCylinderParam(double r, StandInFramePlacement placement) : ksCylinderParam
{
    public double radius => r;

    public object? GetPlacement() => placement;
}

/// <summary>Параметры окружности ребра: радиус и система координат (начало в центре, ось Z — нормаль).</summary>
internal sealed class StandInCircleParam(double r, StandInFramePlacement placement) : ksCircle3dParam
{
    public double radius => r;

    public object? GetPlacement() => placement;
}

/// <summary>Параметры дуги ребра: радиус и система координат (начало в центре, ось Z — нормаль).</summary>
internal sealed class StandInArcParam(double r, StandInFramePlacement placement) : ksArc3dParam
{
    public double radius => r;

    public object? GetPlacement() => placement;
}

/// <summary>Локальная система координат API5: начало и оси X, Y, Z (тип оси — o3d_axisOX/OY/OZ).</summary>
internal sealed class StandInFramePlacement(Frame frame) : ksPlacement
{
    public bool GetOrigin(out double x, out double y, out double z)
    {
        (x, y, z) = (frame.Origin.X, frame.Origin.Y, frame.Origin.Z);
        return true;
    }

    public bool GetVector(short axisType, out double x, out double y, out double z)
    {
        Vec3? axis = axisType switch
        {
            (short)Kompas6Constants3D.Obj3dType.o3d_axisOX => frame.X,
            (short)Kompas6Constants3D.Obj3dType.o3d_axisOY => frame.Y,
            (short)Kompas6Constants3D.Obj3dType.o3d_axisOZ => frame.Z,
            _ => null,
        };
        (x, y, z) = axis is { } a ? (a.X, a.Y, a.Z) : (0, 0, 0);
        return axis is not null;
    }
}

internal sealed partial class StandInCurve
{
    /// <summary>Параметры окружности или дуги ребра; у отрезка их нет.</summary>
    public object? GetCurveParam()
    {
        if (Edge.Centre is not { } centre || Edge.Axis is not { } axis || Edge.Kind == EdgeKind.Line)
            throw new COMException("Подставной КОМПАС: параметров кривой у прямолинейного ребра нет.");
        var frame = Frame.Create(centre, axis, Edge.Start - centre);
        return Edge.Kind == EdgeKind.Circle
            ? new StandInCircleParam(Edge.Radius, new StandInFramePlacement(frame))
            : new StandInArcParam(Edge.Radius, new StandInFramePlacement(frame));
    }
}

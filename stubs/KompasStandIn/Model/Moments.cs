// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Интегралы площади и объёма (моменты нулевого, первого и второго порядка) и масса-инерция по ним.
namespace KompasStandIn.Model;

/// <summary>
/// Интегралы по плоской области в её координатах: площадь, ∫x, ∫y, ∫x², ∫y², ∫xy.
/// Складываются и вычитаются (область с дыркой — разность).
/// </summary>
internal readonly record struct AreaMoments(double Area, double Sx, double Sy, double Sxx, double Syy, double Sxy)
{
    public static AreaMoments operator +(AreaMoments a, AreaMoments b) =>
        new(a.Area + b.Area, a.Sx + b.Sx, a.Sy + b.Sy, a.Sxx + b.Sxx, a.Syy + b.Syy, a.Sxy + b.Sxy);
    public static AreaMoments operator -(AreaMoments a, AreaMoments b) => a + b * -1;
    public static AreaMoments operator *(AreaMoments a, double k) =>
        new(a.Area * k, a.Sx * k, a.Sy * k, a.Sxx * k, a.Syy * k, a.Sxy * k);

    public Vec2 Centroid => new(Sx / Area, Sy / Area);

    /// <summary>Интегралы многоугольника (вершины по порядку, без повтора первой; знак — по обходу).</summary>
    public static AreaMoments OfPolygon(IReadOnlyList<Vec2> p)
    {
        double a = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
        for (var i = 0; i < p.Count; i++)
        {
            var (x0, y0) = p[i];
            var (x1, y1) = p[(i + 1) % p.Count];
            var c = x0 * y1 - x1 * y0;
            a += c;
            sx += (x0 + x1) * c;
            sy += (y0 + y1) * c;
            sxx += (x0 * x0 + x0 * x1 + x1 * x1) * c;
            syy += (y0 * y0 + y0 * y1 + y1 * y1) * c;
            sxy += (x0 * y1 + 2 * x0 * y0 + 2 * x1 * y1 + x1 * y0) * c;
        }
        return new(a / 2, sx / 6, sy / 6, sxx / 12, syy / 12, sxy / 24);
    }

    /// <summary>
    /// Интегралы той же области в других координатах: точка (x, y) переходит в
    /// <paramref name="origin"/> + x·<paramref name="ex"/> + y·<paramref name="ey"/> (ex, ey — ортонормированные).
    /// </summary>
    public AreaMoments Mapped(Vec2 origin, Vec2 ex, Vec2 ey)
    {
        // S' = A·t + R·S;  M' = A·t·tᵀ + t·(R·S)ᵀ + (R·S)·tᵀ + R·M·Rᵀ, столбцы R — ex и ey.
        var rs = ex * Sx + ey * Sy;
        var (sxx, syy, sxy) = (Sxx, Syy, Sxy);
        double M(Vec2 u, Vec2 v) =>
            u.X * v.X * sxx + (u.X * v.Y + u.Y * v.X) * sxy + u.Y * v.Y * syy;
        var rowX = new Vec2(ex.X, ey.X);
        var rowY = new Vec2(ex.Y, ey.Y);
        return new(Area,
            Area * origin.X + rs.X,
            Area * origin.Y + rs.Y,
            Area * origin.X * origin.X + 2 * origin.X * rs.X + M(rowX, rowX),
            Area * origin.Y * origin.Y + 2 * origin.Y * rs.Y + M(rowY, rowY),
            Area * origin.X * origin.Y + origin.X * rs.Y + origin.Y * rs.X + M(rowX, rowY));
    }
}

/// <summary>
/// Интегралы по телу: объём, ∫p dV, ∫p·pᵀ dV (мировые или локальные координаты — как сказано у источника).
/// </summary>
internal readonly record struct VolumeMoments(double Volume, Vec3 First, Tensor3 Second)
{
    /// <summary>Пустое тело.</summary>
    public static readonly VolumeMoments Zero = new(0, Vec3.Zero, default);

    public static VolumeMoments operator +(VolumeMoments a, VolumeMoments b) =>
        new(a.Volume + b.Volume, a.First + b.First, a.Second + b.Second);
    public static VolumeMoments operator *(VolumeMoments a, double k) =>
        new(a.Volume * k, a.First * k, a.Second * k);

    public Vec3 Centroid => First / Volume;

    /// <summary>Интегралы призмы: плоская область, вытянутая по локальной оси Z от <paramref name="z0"/> до <paramref name="z1"/>.</summary>
    public static VolumeMoments Extrusion(AreaMoments a, double z0, double z1)
    {
        var h = z1 - z0;
        var z2 = (z1 * z1 - z0 * z0) / 2;
        var z3 = (z1 * z1 * z1 - z0 * z0 * z0) / 3;
        return new(a.Area * h, new(a.Sx * h, a.Sy * h, a.Area * z2),
            new(a.Sxx * h, a.Syy * h, a.Area * z3, a.Sxy * h, a.Sx * z2, a.Sy * z2));
    }

    /// <summary>Перевод интегралов из локальных координат системы <paramref name="frame"/> в мировые.</summary>
    public VolumeMoments ToWorld(Frame frame)
    {
        var o = frame.Origin;
        var rf = frame.DirectionToWorld(First);
        return new(Volume, o * Volume + rf,
            Tensor3.Outer(o) * Volume + Tensor3.SymOuter(o, rf) + Second.Rotated(frame.X, frame.Y, frame.Z));
    }

    /// <summary>
    /// Масса и тензор инерции при плотности <paramref name="density"/> г/см³ (длины в мм):
    /// масса в граммах, моменты инерции в г·мм² относительно центра масс и мировых осей.
    /// </summary>
    public MassProperties Mass(double density)
    {
        var rho = density / 1000; // г/мм³
        var c = Centroid;
        var central = Second - Tensor3.Outer(c) * Volume;
        var inertia = new Tensor3(
            central.Yy + central.Zz, central.Xx + central.Zz, central.Xx + central.Yy,
            -central.Xy, -central.Xz, -central.Yz) * rho;
        return new(Volume, Volume * rho, c, inertia);
    }
}

/// <summary>
/// Масса-инерция тела: объём (мм³), масса (г), центр масс (мм) и тензор инерции (г·мм²) относительно центра
/// масс по мировым осям (диагональ — осевые моменты, вне диагонали — со знаком минус центробежные).
/// </summary>
internal sealed record MassProperties(double Volume, double Mass, Vec3 Centroid, Tensor3 Inertia);

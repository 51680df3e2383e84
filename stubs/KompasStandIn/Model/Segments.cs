// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Отрезки и дуги контура на плоскости эскиза.
using System.Runtime.InteropServices;

namespace KompasStandIn.Model;

/// <summary>Звено контура на плоскости: отрезок или дуга, параметр t от 0 (начало) до 1 (конец).</summary>
internal abstract record Segment2
{
    public abstract Vec2 Start { get; }
    public abstract Vec2 End { get; }
    public abstract double Length { get; }

    public abstract Vec2 PointAt(double t);

    /// <summary>Производная dP/dt.</summary>
    public abstract Vec2 Derivative(double t);

    public Vec2 TangentAt(double t) => Derivative(t).Normalized();

    /// <summary>Внешняя нормаль в точке: справа от направления обхода (материал контура — слева).</summary>
    public Vec2 RightNormalAt(double t)
    {
        var tg = TangentAt(t);
        return new(tg.Y, -tg.X);
    }

    public abstract Segment2 Reversed();

    /// <summary>Часть звена между параметрами <paramref name="t0"/> и <paramref name="t1"/>.</summary>
    public abstract Segment2 Part(double t0, double t1);

    /// <summary>Число хорд при разбиении: у отрезка одна, у дуги — по доле от <paramref name="perCircle"/> на окружность.</summary>
    public abstract int Chords(int perCircle);

    /// <summary>Параметры внутри (0, 1), где звено пересекает прямую n·p = c (n — единичная); касание не считается.</summary>
    public abstract IEnumerable<double> Crossings(Vec2 n, double c);

    /// <summary>Масштаб от начала координат эскиза по осям X и Y.</summary>
    public abstract Segment2 Scaled(double sx, double sy);

    /// <summary>Вклад звена в интегралы площади по формуле Грина (точно: квадратура Гаусса по частям).</summary>
    public AreaMoments Moments()
    {
        // Все интегралы берутся как ∮ f(x, y) dy; подынтегральные функции — многочлены от x, y (у дуги —
        // от cos и sin), шесть узлов Гаусса на часть дуги не больше π/8 дают точность машинного порядка.
        var parts = QuadratureParts;
        double a = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
        for (var p = 0; p < parts; p++)
            for (var i = 0; i < GaussX.Length; i++)
            {
                var t = (p + (GaussX[i] + 1) / 2) / parts;
                var w = GaussW[i] / 2 / parts;
                var (x, y) = PointAt(t);
                var dy = Derivative(t).Y * w;
                a += x * dy;
                sx += x * x / 2 * dy;
                sy += x * y * dy;
                sxx += x * x * x / 3 * dy;
                syy += x * y * y * dy;
                sxy += x * x * y / 2 * dy;
            }
        return new(a, sx, sy, sxx, syy, sxy);
    }

    protected abstract int QuadratureParts { get; }

    private static readonly double[] GaussX =
        [-0.9324695142031521, -0.6612093864662645, -0.2386191860831969, 0.2386191860831969, 0.6612093864662645, 0.9324695142031521];
    private static readonly double[] GaussW =
        [0.1713244923791704, 0.3607615730481386, 0.4679139345726910, 0.4679139345726910, 0.3607615730481386, 0.1713244923791704];
}

/// <summary>Отрезок от <see cref="A"/> до <see cref="B"/>.</summary>
internal sealed record Line2(Vec2 A, Vec2 B) : Segment2
{
    public override Vec2 Start => A;
    public override Vec2 End => B;
    public override double Length => (B - A).Length;
    public override Vec2 PointAt(double t) => A + (B - A) * t;
    public override Vec2 Derivative(double t) => B - A;
    public override Segment2 Reversed() => new Line2(B, A);
    public override Segment2 Part(double t0, double t1) => new Line2(PointAt(t0), PointAt(t1));
    public override int Chords(int perCircle) => 1;
    protected override int QuadratureParts => 1;

    public override IEnumerable<double> Crossings(Vec2 n, double c)
    {
        var den = n.Dot(B - A);
        if (Math.Abs(den) < 1e-15) yield break;
        var t = (c - n.Dot(A)) / den;
        if (t > 1e-12 && t < 1 - 1e-12) yield return t;
    }

    public override Segment2 Scaled(double sx, double sy) => new Line2(new(A.X * sx, A.Y * sy), new(B.X * sx, B.Y * sy));
}

/// <summary>
/// Дуга окружности: центр, радиус, начальный угол и угол раствора (рад; &gt; 0 — против часовой стрелки).
/// Окружность — дуга с раствором ±2π.
/// </summary>
internal sealed record Arc2(Vec2 Centre, double Radius, double StartAngle, double Sweep) : Segment2
{
    /// <summary>Полная окружность против часовой стрелки, начало — на оси +X от центра.</summary>
    public static Arc2 Circle(Vec2 centre, double radius) => new(centre, radius, 0, 2 * Math.PI);

    public bool IsFullCircle => Math.Abs(Sweep) >= 2 * Math.PI - 1e-9;

    public override Vec2 Start => PointAt(0);
    public override Vec2 End => IsFullCircle ? Start : PointAt(1);
    public override double Length => Radius * Math.Abs(Sweep);
    public override Vec2 PointAt(double t) => Centre + Vec2.FromAngle(StartAngle + Sweep * t) * Radius;

    public override Vec2 Derivative(double t)
    {
        var a = StartAngle + Sweep * t;
        return new Vec2(-Math.Sin(a), Math.Cos(a)) * (Radius * Sweep);
    }

    public override Segment2 Reversed() => new Arc2(Centre, Radius, StartAngle + Sweep, -Sweep);

    public override Segment2 Part(double t0, double t1) => new Arc2(Centre, Radius, StartAngle + Sweep * t0, Sweep * (t1 - t0));

    public override int Chords(int perCircle) =>
        Math.Max(1, (int)Math.Ceiling(Math.Abs(Sweep) / (2 * Math.PI) * perCircle - 1e-6));

    protected override int QuadratureParts => Math.Max(1, (int)Math.Ceiling(Math.Abs(Sweep) / (Math.PI / 8)));

    public override IEnumerable<double> Crossings(Vec2 n, double c)
    {
        var k = (c - n.Dot(Centre)) / Radius;
        if (Math.Abs(k) >= 1) yield break;
        var phi = n.Angle;
        var delta = Math.Acos(k);
        foreach (var theta in new[] { phi + delta, phi - delta }.Select(ParameterOf).Order())
            if (theta > 1e-12 && theta < 1 - 1e-12) yield return theta;
    }

    /// <summary>Параметр t точки окружности под углом <paramref name="angle"/> (может выйти за [0, 1]).</summary>
    public double ParameterOf(double angle)
    {
        var d = (angle - StartAngle) * Math.Sign(Sweep);
        d -= 2 * Math.PI * Math.Floor(d / (2 * Math.PI));
        return d / Math.Abs(Sweep);
    }

    /// <summary>Масштаб дуги возможен только одинаковый по обеим осям (иначе вышел бы эллипс).</summary>
    public override Segment2 Scaled(double sx, double sy)
    {
        if (Math.Abs(sx - sy) > 1e-12 * Math.Max(Math.Abs(sx), Math.Abs(sy)))
            throw new COMException("Подставной КОМПАС: разный масштаб по осям у дуги (эллипс) не поддерживается.");
        return new Arc2(Centre * sx, Radius * sx, StartAngle, Sweep);
    }
}

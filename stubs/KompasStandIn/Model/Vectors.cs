// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Векторы, габарит, симметричный тензор и треугольник — общий счёт для остальных файлов модели.
namespace KompasStandIn.Model;

/// <summary>Точка или вектор на плоскости (в координатах XY системы координат эскиза).</summary>
internal readonly record struct Vec2(double X, double Y)
{
    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
    public static Vec2 operator *(double k, Vec2 a) => new(a.X * k, a.Y * k);
    public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);

    public double Dot(Vec2 o) => X * o.X + Y * o.Y;

    /// <summary>Z-составляющая векторного произведения: &gt; 0 — <paramref name="o"/> левее этого вектора.</summary>
    public double Cross(Vec2 o) => X * o.Y - Y * o.X;

    public double Length => Math.Sqrt(X * X + Y * Y);

    public Vec2 Normalized() => this / Length;

    /// <summary>Единичный вектор под углом <paramref name="angle"/> (рад) к оси X.</summary>
    public static Vec2 FromAngle(double angle) => new(Math.Cos(angle), Math.Sin(angle));

    public double Angle => Math.Atan2(Y, X);
}

/// <summary>Точка или вектор в пространстве, мм.</summary>
internal readonly record struct Vec3(double X, double Y, double Z)
{
    public static readonly Vec3 Zero = new(0, 0, 0);
    public static readonly Vec3 UnitX = new(1, 0, 0);
    public static readonly Vec3 UnitY = new(0, 1, 0);
    public static readonly Vec3 UnitZ = new(0, 0, 1);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vec3 operator *(double k, Vec3 a) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vec3 operator /(Vec3 a, double k) => new(a.X / k, a.Y / k, a.Z / k);

    public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;

    public Vec3 Cross(Vec3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

    public double Length => Math.Sqrt(Dot(this));

    public Vec3 Normalized() => this / Length;

    public double DistanceTo(Vec3 o) => (this - o).Length;

    /// <summary>Покомпонентное произведение (масштаб по осям).</summary>
    public Vec3 Times(Vec3 k) => new(X * k.X, Y * k.Y, Z * k.Z);

    /// <summary>Координата по индексу оси: 0 — X, 1 — Y, 2 — Z.</summary>
    public double this[int axis] => axis switch { 0 => X, 1 => Y, _ => Z };

    /// <summary>Поворот вектора вокруг единичной оси <paramref name="axis"/> на угол (рад), правило правой руки.</summary>
    public Vec3 RotatedAbout(Vec3 axis, double angle)
    {
        var (c, s) = (Math.Cos(angle), Math.Sin(angle));
        return this * c + axis.Cross(this) * s + axis * (axis.Dot(this) * (1 - c));
    }

    public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
}

/// <summary>Габарит, выровненный по мировым осям. Пустой габарит — Min больше Max.</summary>
internal readonly record struct Box3(Vec3 Min, Vec3 Max)
{
    public static readonly Box3 Empty = new(
        new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        new(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

    public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;

    public Vec3 Size => IsEmpty ? Vec3.Zero : Max - Min;

    public double Volume => Size.X * Size.Y * Size.Z;

    public Box3 Include(Vec3 p) => new(
        new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)),
        new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z)));

    public Box3 Union(Box3 o) => o.IsEmpty ? this : Include(o.Min).Include(o.Max);

    /// <summary>Общая часть; пустая, если габариты не пересекаются.</summary>
    public Box3 Intersect(Box3 o) => new(
        new(Math.Max(Min.X, o.Min.X), Math.Max(Min.Y, o.Min.Y), Math.Max(Min.Z, o.Min.Z)),
        new(Math.Min(Max.X, o.Max.X), Math.Min(Max.Y, o.Max.Y), Math.Min(Max.Z, o.Max.Z)));

    /// <summary>Расстояние между габаритами (0 — касаются или пересекаются).</summary>
    public double Gap(Box3 o)
    {
        var dx = Math.Max(0, Math.Max(Min.X - o.Max.X, o.Min.X - Max.X));
        var dy = Math.Max(0, Math.Max(Min.Y - o.Max.Y, o.Min.Y - Max.Y));
        var dz = Math.Max(0, Math.Max(Min.Z - o.Max.Z, o.Min.Z - Max.Z));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Восемь вершин габарита.</summary>
    public IEnumerable<Vec3> Corners()
    {
        for (var i = 0; i < 8; i++)
            yield return new((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
    }

    public static Box3 Of(IEnumerable<Vec3> points) => points.Aggregate(Empty, (b, p) => b.Include(p));
}

/// <summary>Симметричный тензор 3×3 (моменты второго порядка, тензор инерции).</summary>
internal readonly record struct Tensor3(double Xx, double Yy, double Zz, double Xy, double Xz, double Yz)
{
    public static Tensor3 operator +(Tensor3 a, Tensor3 b) =>
        new(a.Xx + b.Xx, a.Yy + b.Yy, a.Zz + b.Zz, a.Xy + b.Xy, a.Xz + b.Xz, a.Yz + b.Yz);
    public static Tensor3 operator -(Tensor3 a, Tensor3 b) => a + b * -1;
    public static Tensor3 operator *(Tensor3 a, double k) =>
        new(a.Xx * k, a.Yy * k, a.Zz * k, a.Xy * k, a.Xz * k, a.Yz * k);

    /// <summary>a·bᵀ + b·aᵀ (при a = b — удвоенное внешнее произведение).</summary>
    public static Tensor3 SymOuter(Vec3 a, Vec3 b) => new(
        2 * a.X * b.X, 2 * a.Y * b.Y, 2 * a.Z * b.Z, a.X * b.Y + b.X * a.Y, a.X * b.Z + b.X * a.Z, a.Y * b.Z + b.Y * a.Z);

    /// <summary>a·aᵀ.</summary>
    public static Tensor3 Outer(Vec3 a) => SymOuter(a, a) * 0.5;

    public Vec3 Row(int i) => i switch { 0 => new(Xx, Xy, Xz), 1 => new(Xy, Yy, Yz), _ => new(Xz, Yz, Zz) };

    /// <summary>R·T·Rᵀ, где столбцы R — оси <paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>.</summary>
    public Tensor3 Rotated(Vec3 x, Vec3 y, Vec3 z)
    {
        // (R T Rᵀ)ij = Σkl Rik Tkl Rjl; строка i матрицы R — i-е координаты осей.
        var t = this;
        Vec3 RowOfR(int i) => new(x[i], y[i], z[i]);
        double E(int i, int j)
        {
            var ri = RowOfR(i);
            var rj = RowOfR(j);
            return ri.Dot(new Vec3(t.Row(0).Dot(rj), t.Row(1).Dot(rj), t.Row(2).Dot(rj)));
        }
        return new(E(0, 0), E(1, 1), E(2, 2), E(0, 1), E(0, 2), E(1, 2));
    }
}

/// <summary>Треугольник сетки; обход A→B→C против часовой стрелки, если смотреть с внешней стороны.</summary>
internal readonly record struct Triangle3(Vec3 A, Vec3 B, Vec3 C)
{
    public Vec3 Normal => (B - A).Cross(C - A).Normalized();

    public double Area => (B - A).Cross(C - A).Length / 2;

    public Triangle3 Flipped() => new(A, C, B);
}

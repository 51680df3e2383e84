// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Общее для рисунка эскиза и графического
// документа: проверка чисел, точки эллипса и вершины правильного многоугольника.
namespace KompasStandIn;

internal static class Figures2D
{
    public static bool Finite(params double[] values) => values.All(double.IsFinite);

    /// <summary>72 точки эллипса (через 5°): центр, полуоси, поворот (градусы).</summary>
    public static List<(double X, double Y)> EllipsePoints(double xc, double yc, double a, double b, double angle)
    {
        var r = angle * Math.PI / 180;
        return [.. Enumerable.Range(0, 72).Select(i => i * Math.PI / 36)
            .Select(t => (xc + a * Math.Cos(t) * Math.Cos(r) - b * Math.Sin(t) * Math.Sin(r),
                yc + a * Math.Cos(t) * Math.Sin(r) + b * Math.Sin(t) * Math.Cos(r)))];
    }

    /// <summary>Вершины правильного многоугольника: центр, радиус, число вершин, угол первой (градусы); описанный
    /// вокруг окружности касается её серединами сторон — вершины дальше на 1/cos(π/n).</summary>
    public static List<(double X, double Y)> PolygonPoints(double xc, double yc, double radius, int count, double angle, bool describe)
    {
        var r = describe ? radius / Math.Cos(Math.PI / count) : radius;
        return [.. Enumerable.Range(0, count).Select(i => (angle + 360.0 * i / count) * Math.PI / 180)
            .Select(t => (xc + r * Math.Cos(t), yc + r * Math.Sin(t)))];
    }
}

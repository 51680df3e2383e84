namespace Kompas.Mcp.Core.Query;

/// <summary>Фильтр выборки граней (селектор ref=face:…). Все условия задаются одновременно — фильтр проходит грань, если
/// проходят все заданные поля. Никаких замыканий над COM-объектами: фильтр — чистое значение, его проверки тестируются без КОМПАС.</summary>
public sealed partial record FaceFilter
{
    /// <summary>Запас в градусах, добавляемый к допуску угла нормали при сравнении направлений.</summary>
    public const double AngleSlackDegrees = 0.01;

    /// <summary>Тип грани: plane / cylinder / cone / sphere / torus / nurbs / other; сравнение без учёта регистра.</summary>
    public string? Type { get; init; }

    /// <summary>Минимальная площадь грани, м²; грань с меньшей площадью фильтр не проходит.</summary>
    public double? MinArea { get; init; }

    /// <summary>Направление нормали грани; длина вектора роли не играет. Грань без нормали фильтр не проходит.</summary>
    public (double x, double y, double z)? Normal { get; init; }

    /// <summary>Допуск угла к нормали, градусы; по умолчанию 15, clamp'ится в [0, 180].</summary>
    public double NormalTolerance { get; init; } = 15.0;

    /// <summary>Грань лежит внутри параллелепипеда MinX..MaxX × MinY..MaxY × MinZ..MaxZ; точка попадает на границу включительно,
    /// грань без центра и грань вне параллелепипеда фильтр не проходит. Незаданная граница не ограничивает.</summary>
    public double? MinX { get; init; }

    /// <summary>Верхняя граница параллелепипеда по X; см. MinX.</summary>
    public double? MaxX { get; init; }

    /// <summary>Нижняя граница параллелепипеда по Y; см. MinX.</summary>
    public double? MinY { get; init; }

    /// <summary>Верхняя граница параллелепипеда по Y; см. MinX.</summary>
    public double? MaxY { get; init; }

    /// <summary>Нижняя граница параллелепипеда по Z; см. MinX.</summary>
    public double? MinZ { get; init; }

    /// <summary>Верхняя граница параллелепипеда по Z; см. MinX.</summary>
    public double? MaxZ { get; init; }

    /// <summary>Фильтр без единого условия.</summary>
    public bool IsEmpty => Type == null && MinArea == null && Normal == null && !HasBox;

    /// <summary>Фильтр требует геометрию грани (нормаль или параллелепипед).</summary>
    public bool NeedsGeometry => Normal != null || HasBox;

    /// <summary>Проверка грани: все заданные поля должны выполняться.</summary>
    /// <exception cref="ArgumentNullException">Пустая грань.</exception>
    public bool Matches(FaceInfo face)
    {
        ArgumentNullException.ThrowIfNull(face);
        // Only the filter value is trimmed, so a face type with stray spaces never matches.
        if (Type is { } wanted && !string.Equals(face.Type, wanted.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        if (MinArea is { } minimal && face.Area < minimal) return false;
        // Whenever Normal is set, a face without a normal fails, whatever the tolerance.
        if (Normal is { } direction && (face.Normal is not { } actual || !WithinAngle(direction, actual, NormalTolerance))) return false;
        // With no box bound set, a face without a center still passes.
        if (!HasBox) return true;
        if (face.Center is not { } center) return false;
        // Negated comparisons make a NaN coordinate fail the bound, where "center.X < minX" would
        // let it pass.
        if (MinX is { } minX && !(center.X >= minX)) return false;
        if (MaxX is { } maxX && !(center.X <= maxX)) return false;
        if (MinY is { } minY && !(center.Y >= minY)) return false;
        if (MaxY is { } maxY && !(center.Y <= maxY)) return false;
        if (MinZ is { } minZ && !(center.Z >= minZ)) return false;
        if (MaxZ is { } maxZ && !(center.Z <= maxZ)) return false;
        return true;
    }

    /// <summary>Два направления не дальше допуска градусов (плюс AngleSlackDegrees); векторы нормируются, длины никакой роли не играют. Допуск 180° принимает всё.</summary>
    public static bool WithinAngle((double X, double Y, double Z) a, (double X, double Y, double Z) b, double toleranceDegrees)
    {
        var cos = Cosine(a, b);
        // Rounding can push the cosine slightly past ±1, and Acos would then return NaN. A NaN
        // cosine from NaN components still yields NaN, and the comparison below rejects it.
        var angle = Math.Acos(Math.Clamp(cos, -1, 1)) * 180 / Math.PI;
        // Example: tolerance 15 accepts up to 15.01°. Tolerance 200 is clamped to 180 and accepts
        // every angle. A negative tolerance accepts only up to 0.01°.
        return angle <= Math.Clamp(toleranceDegrees, 0, 180) + AngleSlackDegrees;
    }

    // Вырожденный вектор ни с чем не сонаправлен — отказ, а не делится на ноль.
    private static double Cosine((double X, double Y, double Z) a, (double X, double Y, double Z) b)
    {
        var aLen = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        var bLen = Math.Sqrt(b.X * b.X + b.Y * b.Y + b.Z * b.Z);
        // The -1 gives an angle of 180°, so a zero vector is rejected unless the tolerance is 180.
        return aLen <= 0 || bLen <= 0 ? -1 : (a.X * b.X + a.Y * b.Y + a.Z * b.Z) / (aLen * bLen);
    }
}

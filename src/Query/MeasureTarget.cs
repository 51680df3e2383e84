using Kompas.Mcp.Core.Assemblies;

namespace Kompas.Mcp.Core.Query;

/// <summary>Один измеряемый объект при измерении взаимного положения и зазора.</summary>
public sealed partial record MeasureTarget
{
    /// <summary>Вспомогательная геометрия модели — имена общие с
    /// <see cref="MateDatums.CanonicalNames"/>.</summary>
    public static readonly string[] Datums = MateDatums.CanonicalNames;

    /// <summary>Допустимые объекты: грань, ребро, вершина, тело и вспомогательная геометрия
    /// модели.</summary>
    private static readonly string[] Kinds = ["face", "edge", "vertex", "body", .. Datums];

    public required string Kind { get; init; }

    /// <summary>Индекс объекта в API5.</summary>
    public int? Index { get; init; }

    /// <summary>Точка выбора на объекте (мм, координаты детали).</summary>
    public (double X, double Y, double Z)? Point { get; init; }

    /// <summary>Компонент сборки для выбора вспомогательной геометрии или объекта по индексу.</summary>
    public int? ComponentIndex { get; init; }

    /// <summary>Объект — тело.</summary>
    public bool IsBody => Kind == "body";

    /// <summary>Вспомогательная геометрия модели (плоскости/оси/системы координат) — в детали она
    /// В ЕДИНСТВЕННОМ экземпляре, без индекса и точки.</summary>
    public bool IsDatum => Array.IndexOf(Datums, Kind) >= 0;

    /// <summary>Бесконечная вспомогательная геометрия.</summary>
    public bool IsInfiniteDatum =>
        IsDatum && MateDatums.TryParse(Kind, out var datum) && MateDatums.IsInfinite(datum);

    /// <summary>Объект доступен только через измеритель API5 — только ребро и вершина.</summary>
    public bool IsApi5Only => Kind is "edge" or "vertex";

    /// <summary>
    /// A datum is shown by name alone. Other targets show either their index or the picked point,
    /// and Parse never leaves both empty.
    /// </summary>
    public string Describe()
    {
        var prefix = ComponentIndex is { } component ? $"компонент[{component}]." : "";
        if (IsDatum)
            return prefix + Kind;

        // Point coordinates use invariant G formatting, so the decimal separator is always a dot,
        // e.g. face(10.5, 0, -3).
        return Point is not { } p
            ? $"{prefix}{Kind}[{Index}]"
            : prefix + FormattableString.Invariant($"{Kind}({p.X:G}, {p.Y:G}, {p.Z:G})");
    }

    /// <summary>Собирает объект взаимного положения из аргументов инструмента.</summary>
    /// <param name="kind">face | edge | vertex | body | <see cref="Datums">вспомогательная
    /// геометрия</see>.</param>
    /// <param name="index">Индекс объекта в API5.</param>
    /// <param name="x">Координата точки выбора на объекте X.</param>
    /// <param name="y">Координата точки выбора на объекте Y.</param>
    /// <param name="z">Координата точки выбора на объекте Z.</param>
    /// <param name="suffix">Суффикс параметров (<c>1</c>/<c>2</c> для пар).</param>
    public static MeasureTarget Parse(string kind, int? index, double? x, double? y, double? z, string suffix,
        int? componentIndex = null)
    {
        // This is checked before the kind, so a negative component index is rejected for datums
        // too.
        if (componentIndex is < 0)
            throw new ArgumentException($"componentIndex{suffix} не может быть отрицательным.");
        // A null kind becomes empty and fails the Kinds check below. Any spelling that
        // MateDatums.TryParse accepts is replaced by its canonical name before that check.
        var k = (kind ?? "").Trim().ToLowerInvariant();
        if (MateDatums.TryParse(k, out var datum))
            k = MateDatums.Name(datum);
        if (Array.IndexOf(Kinds, k) < 0)
            throw new ArgumentException(
                $"Неизвестный тип объекта kind{suffix}='{kind}'. Допустимо: {string.Join(" | ", Kinds)}.");

        // The coordinates are counted rather than tested together, so one or two of them are
        // reported as an incomplete point instead of a missing object.
        var coords = (x is not null ? 1 : 0) + (y is not null ? 1 : 0) + (z is not null ? 1 : 0);
        var hasPoint = coords == 3;

        // Вспомогательная геометрия — одна на модель: индекса у неё нет, точкой её не указывают.
        if (Array.IndexOf(Datums, k) >= 0)
        {
            // Even a single coordinate is rejected here, because this check runs before the
            // incomplete-point check.
            if (index is not null || coords > 0)
                throw new ArgumentException(
                    $"kind{suffix}={k} — вспомогательная геометрия системы координат, она в детали " +
                    $"единственная: ни index{suffix}, ни точка ей не нужны. Оставьте только " +
                    $"kind{suffix} (и componentIndex{suffix}, если нужна СК компонента сборки).");
            return new MeasureTarget { Kind = k, ComponentIndex = componentIndex };
        }

        if (coords is > 0 and < 3)
            throw new ArgumentException(
                $"Точка задана не полностью: нужны все три координаты x{suffix}, y{suffix}, z{suffix}.");
        if (index is null && !hasPoint)
            throw new ArgumentException(
                $"Не задан объект {suffix}: передайте index{suffix} (надёжнее) " +
                $"либо точку x{suffix}, y{suffix}, z{suffix} на объекте.");
        if (index is not null && hasPoint)
            throw new ArgumentException(
                $"Объект {suffix} задан дважды: оставьте либо index{suffix}, либо точку x{suffix}, " +
                $"y{suffix}, z{suffix}.");
        // Past this point a non-datum target has exactly one of an index or a full point.
        if (index is < 0)
            throw new ArgumentException($"index{suffix} не может быть отрицательным.");
        // Faces and bodies may still be picked by point.
        if (hasPoint && k is "edge" or "vertex")
            throw new ArgumentException(
                $"kind{suffix}={k} выбирается только индексом: поиск по точке возвращает грань, а не {k}.");
        // A component index therefore goes only with an index.
        if (componentIndex is not null && hasPoint)
            throw new ArgumentException(
                $"componentIndex{suffix} задан вместе с точкой: точка ищется по ВСЕЙ сборке, компонент " +
                $"определяется по ней сам. Компонент нужен только выбору по индексу.");
        return new MeasureTarget
        {
            Kind = k,
            Index = index,
            Point = hasPoint ? (x!.Value, y!.Value, z!.Value) : null,
            ComponentIndex = componentIndex,
        };
    }

    /// <summary>Отклоняет пару, в которой одному объекту нужен измеритель API7, а другой доступен
    /// только измерителю API5.</summary>
    public static void EnsureMeasurable(MeasureTarget t1, MeasureTarget t2)
    {
        if (!t1.NeedsApi7 && !t2.NeedsApi7) return;           // оба объекта — чистый API5
        // When both targets are edge or vertex, t1 is the one named in the error.
        var api5 = t1.IsApi5Only ? t1 : t2.IsApi5Only ? t2 : null;
        if (api5 is null) return;                             // ни один объект не требует только API5
        throw new ArgumentException(
            $"Пара «{t1.Describe()} ↔ {t2.Describe()}» неизмерима: {api5.Kind} доступно только " +
            $"измерителю API5, а тело и выбор точкой — только измерителю API7. Задайте оба объекта " +
            $"индексами как face/edge/vertex либо измеряйте тело против тела или грани.");
    }

    /// <summary>Требуется ли измеритель API7 хотя бы одному объекту пары.</summary>
    public static bool RequiresApi7(MeasureTarget t1, MeasureTarget t2) =>
        t1.NeedsApi7 || t2.NeedsApi7;
}

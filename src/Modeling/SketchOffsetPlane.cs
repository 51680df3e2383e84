using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>Смещённая плоскость эскиза: эскиз строится на плоскости, смещённой от базовой на
/// <c>offset</c>. Здесь — проверка смещения и его описание для сообщений.</summary>
public static class SketchOffsetPlane
{
    /// <summary>Название параметра расстояния смещения.</summary>
    public const string DistanceNote = "Расстояние";

    /// <summary>true, если смещение нужно задавать: выражение — всегда, число — только ≠ 0, иначе
    /// эскиз строится на самой базовой плоскости.</summary>
    public static bool Required(ParameterInput offset) => offset.IsExpression || offset.Value != 0;

    /// <summary>Проверка смещения до записи: нечисло (NaN/∞) — ошибка «конечное число», ноль —
    /// «стройте на базовой плоскости», выражение, вычисленное в 0, — смещённая плоскость совпала бы
    /// с базовой.</summary>
    public static void Validate(ParameterInput offset)
    {
        // The finite check comes first because NaN is not equal to 0 and would otherwise slip past
        // the zero test.
        if (!double.IsFinite(offset.Value))
            throw new ArgumentException(
                $"Смещение «{offset}» должно быть конечным числом.", nameof(offset));
        // A zero offset is rejected even when it comes from an expression, since such a plane
        // would match the base plane. Callers are expected to use Required first, so that a
        // literal zero means "no offset".
        if (offset.Value == 0) throw new ArgumentException(
            offset.IsExpression
                ? "Выражение «" + offset.Expression + "» дало смещение 0 — смещённая плоскость " +
                  "совпала бы с базовой. Проверьте переменные или стройте эскиз прямо на базовой " +
                  "плоскости (offset не задавать)."
                : "Смещение 0 — стройте эскиз прямо на базовой плоскости (offset не задавать).",
            nameof(offset));
    }

    /// <summary>Краткое описание плоскости и смещения для сообщений об успехе.</summary>
    public static string Describe(string plane, ParameterInput offset) => offset.IsExpression
        ? $"плоскости {plane}, смещение «{offset.Expression}»"
        : $"плоскости {plane}, смещение {offset.Value.ToString("G", CultureInfo.InvariantCulture)} мм";
}

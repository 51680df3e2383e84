using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>Запрос на модельное нанесение резьбы; все параметры необязательны.</summary>
/// <param name="Diameter">Номинальный диаметр резьбы, мм</param>
/// <param name="Pitch">Шаг, мм</param>
/// <param name="Length">Длина резьбы, мм; <see langword="null"/> — на всю грань</param>
/// <param name="Left">Левая резьба</param>
public sealed record ThreadRequest(double? Diameter = null, double? Pitch = null, double? Length = null, bool Left = false)
{
    /// <summary>Проверяет значения запроса резьбы на бизнес-ограничения.</summary>
    public void Validate()
    {
        // double.IsFinite is needed because NaN fails every comparison, so NaN would slip past d
        // <= 0 alone; infinities are rejected the same way.
        if (Diameter is { } d && (!double.IsFinite(d) || d <= 0))
            throw new ArgumentOutOfRangeException(nameof(Diameter), $"Диаметр резьбы должен быть больше нуля (получено {Inv(d)}).");
        if (Pitch is { } p && (!double.IsFinite(p) || p <= 0))
            throw new ArgumentOutOfRangeException(nameof(Pitch), $"Шаг резьбы должен быть больше нуля (получено {Inv(p)}).");
        // Zero is rejected rather than read as "whole face"; only a null Length means the full
        // face.
        if (Length is { } l && (!double.IsFinite(l) || l <= 0))
            throw new ArgumentOutOfRangeException(nameof(Length), $"Длина резьбы должна быть больше нуля (получено {Inv(l)}); на всю грань — не задавайте length.");
        // Шаг должен быть меньше половины диаметра.
        if (Diameter is { } d2 && Pitch is { } p2 && p2 >= d2 / 2)
            throw new ArgumentOutOfRangeException(nameof(Pitch), $"Шаг {Inv(p2)} мм несоразмерен диаметру {Inv(d2)} мм: шаг должен быть меньше половины диаметра.");
    }

    /// <summary>Диагностический формат мм для исключений валидации внутри ядра.</summary>
    private static string Inv(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

using Kompas6Constants;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Вид осевой линии: осевая или центровая.
/// </summary>
public static class AxisKinds
{
    /// <summary>Известные виды для текстов ошибок.</summary>
    public static string Known => "axis | center";

    /// <summary>
    /// Разбор вида: принимает английские ключи и русские названия;
    /// при неизвестном значении отказывает с перечислением допустимых.
    /// </summary>
    public static AxisKind Parse(string value) => EnumInput.Key(value, "kind") switch
    {
        "" or "axis" or "осевая" => AxisKind.Axis,
        "center" or "centre" or "центровая" => AxisKind.Center,
        _ => throw new ArgumentException(
            $"Неизвестный вид осевой '{value}'. Допустимо: {Known}.", nameof(value)),
    };
}

/*
 * Turns the integer relation code stored in a measurement result into a Russian caption, returning
 * null for any unrecognised code so callers can tell an unknown code from a known one.
 */
namespace Kompas.Mcp.Core.Query;

/// <summary>
///     <c>measure_distance</c>: подписи кодов отношения измеряемых объектов.
/// </summary>
public static class MeasureRelations
{
    /// <summary>
    ///     Подпись кода отношения; <c>null</c> — код не распознан.
    /// </summary>
    public static string? Describe(int relation)
    {
        // Codes 1–4 compare two axes, 5–8 an axis with a surface, 9–11 two surfaces, and 12–13
        // centre distances; any other value, including zero or negatives, falls to the discard arm
        // and yields null.
        return relation switch
        {
            1 => "оси соосны",
            2 => "оси параллельны",
            3 => "оси пересекаются",
            4 => "оси скрещиваются",
            5 => "ось лежит в поверхности",
            6 => "ось параллельна поверхности",
            7 => "ось пересекает поверхность",
            8 => "ось и поверхность удалены",
            9 => "поверхности совпадают (касание или общая плоскость)",
            10 => "поверхности параллельны",
            11 => "поверхности пересекаются",
            12 => "расстояние между центрами",
            13 => "расстояние от центра",
            _ => null
        };
    }
}

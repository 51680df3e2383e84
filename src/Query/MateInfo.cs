namespace Kompas.Mcp.Core.Query;

/// <summary>
///     Ограничение сборки (сопряжение): неизменяемый носитель снятого
///     состояния — индекс, вид, имя, числовое значение с единицей,
///     признак допустимости и пара сопрягаемых объектов.
/// </summary>
public sealed record MateInfo
{
    /// <summary>
    ///     Индекс объекта-сопряжения в наборе ограничений сборки.
    /// </summary>
    public required int Index { get; init; }

    /// <summary>
    ///     Русское имя вида сопряжения.
    /// </summary>
    public required string Type { get; init; }

    /// <summary>
    ///     Пользовательское имя объекта сопряжения (может быть пустым,
    ///     если пользователь не задал имя явно).
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    ///     Числовое значение параметра сопряжения — <c>null</c>, если у
    ///     вида сопряжения нет числа.
    /// </summary>
    public double? Value { get; init; }

    /// <summary>
    ///     Единица измерения <see cref="Value" />; по умолчанию пустая строка.
    /// </summary>
    public string? Unit { get; init; } = "";

    /// <summary>
    ///     <c>true</c>, если объект сопряжения допустим.
    /// </summary>
    public required bool Valid { get; init; }

    /// <summary>
    ///     <c>true</c>, если состояние допустимости известно; позволяет
    ///     отличить «состояние не получено» от подлинного провала.
    /// </summary>
    public bool HasValidState { get; init; }

    /// <summary>
    ///     Строковое представление первого объекта сопряжения.
    /// </summary>
    public required string Object1 { get; init; }

    /// <summary>
    ///     Строковое представление второго объекта сопряжения.
    /// </summary>
    public required string Object2 { get; init; }
}

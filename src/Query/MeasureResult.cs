namespace Kompas.Mcp.Core.Query;

/// <summary>
///     Результат измерения между двумя объектами: неизменяемый носитель
///     снятого состояния — расстояния, угол, характерные точки, код
///     отношения объектов, их бесконечность и аннотации.
/// </summary>
public sealed record MeasureResult
{
    /// <summary>
    ///     Минимальное расстояние между объектами.
    /// </summary>
    public required double MinDistance { get; init; }

    /// <summary>
    ///     Максимальное расстояние между объектами, <c>null</c> — нет.
    /// </summary>
    public double? MaxDistance { get; init; }

    /// <summary>
    ///     Угол между объектами, в градусах.
    /// </summary>
    public required double Angle { get; init; }

    /// <summary>
    ///     <c>true</c> — значение <see cref="Angle" /> действительно.
    /// </summary>
    public required bool AngleValid { get; init; }

    /// <summary>
    ///     Точка на первом объекте, ближайшая ко второму; <c>null</c> — нет.
    /// </summary>
    public (double X, double Y, double Z)? MinPoint1 { get; init; }

    /// <summary>
    ///     Точка на втором объекте, ближайшая к первому; <c>null</c> — нет.
    /// </summary>
    public (double X, double Y, double Z)? MinPoint2 { get; init; }

    /// <summary>
    ///     Точка на первом объекте, дальняя от второго; <c>null</c> — нет.
    /// </summary>
    public (double X, double Y, double Z)? MaxPoint1 { get; init; }

    /// <summary>
    ///     Точка на втором объекте, дальняя от первого — как
    ///     <see cref="MaxPoint1" />; <c>null</c> — нет.
    /// </summary>
    public (double X, double Y, double Z)? MaxPoint2 { get; init; }

    /// <summary>
    ///     Расстояние по нормали между объектами; <c>null</c> — нет.
    /// </summary>
    public double? NormalDistance { get; init; }

    /// <summary>
    ///     Точка на первом объекте для расстояния по нормали —
    ///     заполняется вместе с <see cref="NormalDistance" />, иначе
    ///     <c>null</c>.
    /// </summary>
    public (double X, double Y, double Z)? NormalPoint1 { get; init; }

    /// <summary>
    ///     Точка на втором объекте для расстояния по нормали —
    ///     заполняется вместе с <see cref="NormalDistance" />, иначе
    ///     <c>null</c>.
    /// </summary>
    public (double X, double Y, double Z)? NormalPoint2 { get; init; }

    /// <summary>
    ///     Код отношения объектов; подпись даёт
    ///     <see cref="MeasureRelations.Describe(int)" />.
    /// </summary>
    public required int Relation { get; init; }

    /// <summary>
    ///     <c>true</c> — результат получен через API7.
    /// </summary>
    public required bool ViaApi7 { get; init; }

    /// <summary>
    ///     Бесконечность первого объекта: <c>true</c> — бесконечен,
    ///     <c>false</c> — конечен, <c>null</c> — неизвестно.
    /// </summary>
    public bool? Infinite1 { get; init; }

    /// <summary>
    ///     Бесконечность второго объекта: <c>true</c> — бесконечен,
    ///     <c>false</c> — конечен, <c>null</c> — неизвестно.
    /// </summary>
    public bool? Infinite2 { get; init; }

    /// <summary>
    ///     Аннотации к результату измерения; по умолчанию пустой список.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Notes { get; init; } = [];
}

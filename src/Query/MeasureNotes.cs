namespace Kompas.Mcp.Core.Query;

/// <summary>
///     Аннотации к ответу измерения (<c>measure_distance</c>): сам ответ
///     измерения не модифицируется.
/// </summary>
public static class MeasureNotes
{
    /// <summary>
    ///     Аннотация для бесконечного по смыслу объекта, учтённого
    ///     измерителем как конечный; <paramref name="described" /> — описание
    ///     объекта.
    /// </summary>
    public static string FiniteDatum(string described)
    {
        return described + " учтён измерителем как КОНЕЧНЫЙ объект: если " +
               "проекция ближайшей точки лежит за пределами отрисованного " +
               "отрезка (прямоугольника), расстояние посчитано до его края, " +
               "а не до прямой (плоскости). Сверьтесь с координатами из " +
               "list_faces.";
    }

    /// <summary>
    ///     Аннотации к ответу <c>measure_distance</c>: по одной на каждый
    ///     объект пары, который является бесконечным по смыслу, но измерен
    ///     как конечный (<c>Infinite*=false</c> явно).
    /// </summary>
    public static IReadOnlyList<string> For(
        MeasureTarget t1, MeasureTarget t2, bool? infinite1, bool? infinite2)
    {
        ArgumentNullException.ThrowIfNull(t1);
        ArgumentNullException.ThrowIfNull(t2);
        // At most two notes; the list is empty when neither object qualifies.
        var notes = new List<string>(2);
        // Only an explicit false adds a note; null (infinity unknown) adds none, so an unknown
        // result gets no annotation.
        var finite1 = t1.IsInfiniteDatum && infinite1 == false;
        var finite2 = t2.IsInfiniteDatum && infinite2 == false;

        // Notes follow pair order: the first object's note always comes before the second's.
        if (finite1)
        {
            notes.Add(FiniteDatum(t1.Describe()));
        }

        if (finite2)
        {
            notes.Add(FiniteDatum(t2.Describe()));
        }

        return notes;
    }
}

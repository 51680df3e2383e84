namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Результат проверки столкновения двух деталей сборки: какая пара деталей проверялась,
/// есть ли общий объём, касание или зазор, и какой тест (<see cref="Source"/>) дал этот вердикт.
/// </summary>
public sealed record InterferenceResult
{
    /// <summary>Индекс первой детали в сборке.</summary>
    public required int Component1 { get; init; }

    /// <summary>Индекс второй детали в сборке.</summary>
    public required int Component2 { get; init; }

    /// <summary>Имя первой детали.</summary>
    public required string Name1 { get; init; }

    /// <summary>Имя второй детали.</summary>
    public required string Name2 { get; init; }

    /// <summary>Есть ненулевой общий объём.</summary>
    public required bool Interpenetrates { get; init; }

    /// <summary>Тела касаются границами без общего объёма.</summary>
    public required bool Touches { get; init; }

    /// <summary>Число пар тел, для которых посчитано пересечение.</summary>
    public required int BodyPairs { get; init; }

    /// <summary>Число тел 1-й детали, попавших в проверку.</summary>
    public required int Bodies1 { get; init; }

    /// <summary>То же для 2-й детали.</summary>
    public required int Bodies2 { get; init; }

    /// <summary>Суммарный общий объём, мм³, если он посчитан.</summary>
    public double? OverlapVolume { get; init; }

    /// <summary>Кратчайший зазор между телами, мм, если он посчитан.</summary>
    public double? Clearance { get; init; }

    /// <summary>Конец кратчайшего отрезка зазора на первой детали.</summary>
    public (double X, double Y, double Z)? ClearancePoint1 { get; init; }

    /// <summary>Конец кратчайшего отрезка зазора на второй детали.</summary>
    public (double X, double Y, double Z)? ClearancePoint2 { get; init; }

    /// <summary>Источник вердикта — <c>"geometry"</c> либо <c>"marked_bodies"</c>.</summary>
    public required string Source { get; init; }

    /// <summary>
    /// Человеко-читаемая формулировка результата — только описательная, исходные
    /// <see cref="Interpenetrates"/>/<see cref="OverlapVolume"/>/<see cref="Clearance"/> остаются
    /// без изменений для машинного потребителя.
    /// </summary>
    public string Verdict
    {
        // The text is rebuilt on every read and is not stored with the record.
        get
        {
            // Interpenetration outranks Touches and Clearance, so a result flagged both ways reads
            // as interpenetration.
            if (Interpenetrates)
                return OverlapVolume is double v
                    ? $"ВЗАИМОПРОНИКНОВЕНИЕ, общий объём {v:0.###} мм³"
                    : "ВЗАИМОПРОНИКНОВЕНИЕ (у тел есть общий объём)";

            // Touching outranks a computed clearance. "0.###" uses the current culture and trims
            // to at most three decimals, so 0.12345 shows as 0.123.
            return Touches
                ? "касание (общая граница, общего объёма нет)"
                : Clearance is double c
                    ? $"пересечения нет, зазор {c:0.###} мм"
                    : "пересечения нет";
        }
    }
}

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Точность контура сечения: сколько кривых граней и хорд было разрезано и уточнено.
/// </summary>
public sealed record SectionAccuracy
{
    /// <summary>Число разрезанных кривых граней.</summary>
    public int CurvedFacesCut { get; init; }
    /// <summary>Число хорд сетки на кривых гранях.</summary>
    public int CurvedChords { get; init; }
    /// <summary>Число хорд, уточнённых без единого отказа проекции.</summary>
    public int RefinedChords { get; init; }
    /// <summary>Число добавленных точек на кривых пересечения.</summary>
    public int RefinedPoints { get; init; }
    /// <summary>
    /// Число неудавшихся проекций точек на поверхность при уточнении.
    /// </summary>
    public int ProjectionFailures { get; init; }
    /// <summary>Число кривых граней, не отдавших поверхность.</summary>
    public int CurvedFacesWithoutSurface { get; init; }
    /// <summary>
    /// Наибольший зазор между концами отрезков, сшитых в контур, мм.
    /// </summary>
    public double MaxJoinGap { get; init; }

    /// <summary>Точен ли результат: кривые грани не резались.</summary>
    public bool Exact => CurvedFacesCut == 0;
    /// <summary>
    /// Число хорд на кривых гранях, оставшихся неуточнёнными.
    /// </summary>
    public int UnrefinedChords => CurvedChords - RefinedChords;
}

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Public result for a single <c>InsertLinearDimension</c> call. Carries the
/// read-back values of the inserted dimension.
/// </summary>
public sealed record DrawingDimensionResult {
    /// <summary>The measurement value as read back from the dimension.</summary>
    public required double Value { get; init; }

    /// <summary>Number of the view the dimension was placed in.</summary>
    public required int ViewNumber { get; init; }

    /// <summary>Read-back tolerance string.</summary>
    public string ToleranceReadBack { get; init; } = "";

    /// <summary>Read-back custom text of the dimension. Empty when none was set.</summary>
    public string TextNote { get; init; } = "";

    /// <summary>Mirrors the dimension's Associated read-back.</summary>
    public bool Associated { get; init; }

    /// <summary>Address of the base object the dimension refers to. Empty when none.</summary>
    public string BaseObjectAddress { get; init; } = "";
}

/// <summary>
/// Public result for a single <c>InsertNote</c> or <c>InsertLeader</c> call.
/// </summary>
public sealed record DrawingAnnotationResult {
    /// <summary>The note / leader text.</summary>
    public required string Value { get; init; }

    /// <summary>Number of the view the annotation was placed in.</summary>
    public required int ViewNumber { get; init; }

    /// <summary>Placement point of the note or leader.</summary>
    public (double X, double Y) Placement { get; init; }
}

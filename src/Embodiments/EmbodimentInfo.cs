using Kompas.Mcp.Core.Query;

namespace Kompas.Mcp.Core.Embodiments;

/// <summary>
/// Snapshot of a standalone body / weldment embodiment
/// as reported by KOMPAS-3D's embodiments-manager API.
/// </summary>
public sealed record EmbodimentInfo
{
    /// <summary>1-based index into the embodiments collection.</summary>
    public required int Index { get; init; }

    /// <summary>Per-part designation in a weldment. Empty for standalone bodies.</summary>
    public required string Marking { get; init; }

    /// <summary>Host-qualified marking.</summary>
    public required string FullMarking { get; init; }

    /// <summary>Body name visible in the Embodiments tab.</summary>
    public string Name { get; init; } = "";

    /// <summary>True if this is the body currently opened for editing.</summary>
    public required bool IsCurrent { get; init; }

    /// <summary>True if this body is a variant (as opposed to a base body).</summary>
    public required bool IsVariant { get; init; }

    /// <summary>Optional variant label, or empty when <see cref="IsVariant"/> is false.</summary>
    public string VariantName { get; init; } = "";

    /// <summary>True if the body embodiment is mirrored.</summary>
    public required bool Mirrored { get; init; }

    /// <summary>1-based index of the owning part within the weldment, or <c>null</c> for standalone bodies.</summary>
    public int? OwnerIndex { get; init; }

    /// <summary>Designation of the owning part, or empty for standalone bodies.</summary>
    public string OwnerMarking { get; init; } = "";

    /// <summary>Nesting level.</summary>
    public int Depth { get; init; }

    /// <summary>Mass; null means mass is not applicable or not available.</summary>
    public double? Mass { get; init; }

    /// <summary>Axis-aligned bounding box.</summary>
    public BoundingBox? Box { get; init; }

    /// <summary>Material name; empty string when no material is applied.</summary>
    public string Material { get; init; } = "";
}

namespace Kompas.Mcp.Core.Modeling;

/// <summary>A link index plus its direction flag.</summary>
public readonly record struct ContourLink(int Index, bool Reversed);

/// <summary>A connected contour chain of links, open or closed.</summary>
public sealed record ContourChain(IReadOnlyList<ContourLink> Links, bool Closed);

/// <summary>One contour run: an inclusive range of chain cursors.</summary>
public readonly record struct ContourRun(int Start, int End, bool Closed)
{
    /// <summary>Number of cursors in the run.</summary>
    public int Count => End - Start + 1;
}

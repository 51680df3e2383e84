namespace Kompas.Mcp.Core.Editing;

public sealed record BooleanUnionResult(int Before, int? After);

public static class BooleanOps
{
    /// <summary>
    /// The operation named by the caller. Union is the default —
    /// joining a base body with a supportive one is the everyday case.
    /// </summary>
    public static BooleanOp Parse(string? op)
    {
        // A missing op defaults to union.
        var key = EnumInput.Key(op ?? "union", "op");

        // An empty key also means union, so a blank op and a missing one behave alike.
        return key switch
        {
            ""
            or "union" => BooleanOp.Union,
            "subtract"
            or "difference" => BooleanOp.Subtract,
            "intersect"
            or "intersection" => BooleanOp.Intersect,
            _ => throw new ArgumentException(
                $"op=«{key}» неизвестен — union | subtract | intersect.",
                nameof(op)
            ),
        };
    }
}

namespace Kompas.Mcp.Core.Drawings;

/// <summary>Сторона, в которую уходит полка выноски; Auto оставляет её нетронутой.</summary>
public enum ShelfDirection
{
    /// <summary>
    /// Zero is the default, so an unset value leaves the shelf untouched.
    /// </summary>
    Auto = 0,
    Right = 1,
    Left = 2,
    Up = 3,
    Down = 4,
}

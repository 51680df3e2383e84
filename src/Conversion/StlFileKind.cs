namespace Kompas.Mcp.Core.Conversion;

/// <summary>Что внутри STL-файла по сигнатуре — бинарный STL, текстовый STL или не STL вовсе.</summary>
public enum StlFileKind
{
    /// <summary>
    /// Unknown means readable but not STL; Unreadable means the file could not be read.
    /// </summary>
    Unknown,
    Unreadable,
    Binary,
    Text,
}

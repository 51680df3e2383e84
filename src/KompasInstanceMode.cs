namespace Kompas.Mcp.Core;

/// <summary>КОМПАС, за который берётся сессия: разделяемый (уже запущенный или первый свой); своя копия; только уже запущенный — ничего не запускается.</summary>
public enum KompasInstanceMode
{
    /// <summary>
    /// Reuses a running KOMPAS, or starts one if none is running.
    /// </summary>
    Shared,
    Private,
    /// <summary>
    /// Never starts KOMPAS; only attaches to one already running.
    /// </summary>
    AttachOnly,
}

namespace Kompas.Mcp.Core.Drawings;

/// <summary>Осевая линия — по грани вида либо через две точки; центровая — по оси цилиндра.</summary>
public enum AxisKind { Axis, Center }

namespace Kompas.Mcp.Core.Drawings;

/// <summary>Способ обозначать точность размера: только номинал, квалитетом (H7) или отклонениями (±ES/−EI).</summary>
public enum ToleranceKind { None, Quality, Deviations }

namespace Kompas.Mcp.Core.Assemblies;

/// <summary>Вид сопряжения: совмещение граней, расстояние, соосность, параллельность, перпендикулярность, угол между гранями или касание.</summary>
public enum MateType { Coincidence, Distance, Concentric, Parallel, Perpendicular, Angle, Tangency }

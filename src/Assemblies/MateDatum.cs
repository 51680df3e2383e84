namespace Kompas.Mcp.Core.Assemblies;

/// <summary>Опорный элемент компонента: три его плоскости, три оси или начало координат.</summary>
public enum MateDatum { PlaneXY, PlaneXZ, PlaneYZ, AxisX, AxisY, AxisZ, Origin }

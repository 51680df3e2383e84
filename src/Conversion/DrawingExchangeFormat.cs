namespace Kompas.Mcp.Core.Conversion;

/// <summary>Формат обмена чертежами: DXF или DWG.</summary>
public enum DrawingExchangeFormat { Dxf, Dwg }

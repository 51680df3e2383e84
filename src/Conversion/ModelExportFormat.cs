namespace Kompas.Mcp.Core.Conversion;

/// <summary>Формат экспорта модели: STEP, STL или VRML; Ap203, Ap214 и Ap242 — редакции STEP.</summary>
public enum ModelExportFormat { Step = 3, Stl = 6, Vrml = 5, Ap203 = 203, Ap214 = 214, Ap242 = 242 }

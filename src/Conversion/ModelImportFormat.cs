/*
 * Model formats accepted for import, each pinned to a fixed integer code.
 */
namespace Kompas.Mcp.Core.Conversion;

/// <summary>Формат импортируемой модели.</summary>
public enum ModelImportFormat
{
    /// <summary>
    /// These take negative codes from -1 to -9, with -5 skipped.
    /// </summary>
    Sat = -1, ParasolidXt = -2, Step = -3, Iges = -4, Stl = -6, C3d = -7, Jt = -8, Obj = -9,
    /// <summary>
    /// These take consecutive codes from 100 through 106.
    /// </summary>
    Nx = 100, Creo = 101, SolidWorks = 102, Inventor = 103, Catia = 104, SolidEdge = 105, Xml3d = 106,
}

namespace Kompas.Mcp.Core.Conversion;

/// <summary>Имена и свойства форматов <see cref="ModelImportFormat"/> — пара к <see cref="ModelExportFormats"/>.</summary>
public static class ModelImportFormats
{
    /// <summary>Имя формата для сообщений пользователю.</summary>
    public static string Describe(ModelImportFormat format) => format switch
    {
        ModelImportFormat.Sat => "ACIS SAT",
        ModelImportFormat.ParasolidXt => "Parasolid X_T",
        ModelImportFormat.Step => "STEP",
        ModelImportFormat.Iges => "IGES",
        ModelImportFormat.Stl => "STL",
        ModelImportFormat.C3d => "C3D",
        ModelImportFormat.Jt => "JT",
        ModelImportFormat.Obj => "OBJ",
        ModelImportFormat.Nx => "NX",
        ModelImportFormat.Creo => "Creo",
        ModelImportFormat.SolidWorks => "SOLIDWORKS",
        ModelImportFormat.Inventor => "Inventor",
        ModelImportFormat.Catia => "CATIA",
        ModelImportFormat.SolidEdge => "Solid Edge",
        ModelImportFormat.Xml3d => "3D XML",
        _ => format.ToString(),
    };

    /// <summary>
    /// Признак сеточного формата (STL, OBJ): импорт даёт треугольники, а не тело, поэтому ноль тел
    /// и нулевой объём для него — норма.
    /// </summary>
    public static bool IsMesh(ModelImportFormat format) => format is ModelImportFormat.Stl or ModelImportFormat.Obj;
}

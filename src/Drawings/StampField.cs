namespace Kompas.Mcp.Core.Drawings;

/// <summary>Графа основной надписи по ГОСТ 2.104: обозначение, наименование, материал, масса, масштаб, номер листа и листов, предприятие, литера, четыре подписи.</summary>
public enum StampField
{
    /// <summary>
    /// The order of members is their integer value; inserting one shifts all that follow.
    /// </summary>
    Designation,
    Name,
    Material,
    Mass,
    Scale,
    SheetNumber,
    SheetsTotal,
    Company,
    Letter,
    Developer,
    Checker,
    Inspector,
    Approver,
}

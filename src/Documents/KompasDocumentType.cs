namespace Kompas.Mcp.Core.Documents;

/// <summary>Тип открываемого документа КОМПАСа: деталь, сборка, чертёж, фрагмент, спецификация или текстовый документ.</summary>
public enum KompasDocumentType { Part, Assembly, Drawing, Fragment, Specification, Text }

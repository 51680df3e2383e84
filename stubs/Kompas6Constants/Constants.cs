// Заглушка интероп-сборки Kompas6Constants: только перечисления и значения, которые вызывает src.
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>Тип документа КОМПАС.</summary>
public enum DocumentTypeEnum
{
    ksDocumentUnknown = 0,
    ksDocumentDrawing = 1,
    ksDocumentFragment = 2,
    ksDocumentSpecification = 3,
    ksDocumentPart = 4,
    ksDocumentAssembly = 5,
    ksDocumentTextual = 6,
}

/// <summary>Что делать с изменениями при закрытии документа.</summary>
public enum DocumentCloseOptions
{
    kdDoNotSaveChanges = 0,
    kdSaveChanges = 1,
}

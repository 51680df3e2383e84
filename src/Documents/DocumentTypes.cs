using KompasAPI7;
using Kompas6Constants;

namespace Kompas.Mcp.Core.Documents;

/// <summary>
/// Типы документов КОМПАСа, с которыми работает сервис.
/// </summary>
public enum KompasDocumentType
{
    /// <summary>Деталь.</summary>
    Part,

    /// <summary>Сборка.</summary>
    Assembly,

    /// <summary>Чертеж.</summary>
    Drawing,

    /// <summary>Фрагмент.</summary>
    Fragment,

    /// <summary>Спецификация.</summary>
    Specification,

    /// <summary>Текстовый документ.</summary>
    Text,
}

/// <summary>
/// Преобразование между <see cref="KompasDocumentType"/> и <see cref="DocumentTypeEnum"/> КОМПАСа.
/// </summary>
public static class DocumentTypes
{
    /// <summary>Преобразовать <see cref="KompasDocumentType"/> в тип КОМПАСа.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Неизвестное значение типа.</exception>
    public static DocumentTypeEnum ToEnum(KompasDocumentType type) => type switch
    {
        KompasDocumentType.Part => DocumentTypeEnum.ksDocumentPart,
        KompasDocumentType.Assembly => DocumentTypeEnum.ksDocumentAssembly,
        KompasDocumentType.Drawing => DocumentTypeEnum.ksDocumentDrawing,
        KompasDocumentType.Fragment => DocumentTypeEnum.ksDocumentFragment,
        KompasDocumentType.Specification => DocumentTypeEnum.ksDocumentSpecification,
        KompasDocumentType.Text => DocumentTypeEnum.ksDocumentTextual,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Неизвестный тип документа."),
    };

    /// <summary>
    /// Преобразовать тип КОМПАСа в <see cref="KompasDocumentType"/>. Неизвестное значение даёт
    /// <see cref="KompasDocumentType.Part"/>.
    /// </summary>
    public static KompasDocumentType FromEnum(DocumentTypeEnum type) => type switch
    {
        DocumentTypeEnum.ksDocumentPart => KompasDocumentType.Part,
        DocumentTypeEnum.ksDocumentAssembly => KompasDocumentType.Assembly,
        DocumentTypeEnum.ksDocumentDrawing => KompasDocumentType.Drawing,
        DocumentTypeEnum.ksDocumentFragment => KompasDocumentType.Fragment,
        DocumentTypeEnum.ksDocumentSpecification => KompasDocumentType.Specification,
        DocumentTypeEnum.ksDocumentTextual => KompasDocumentType.Text,
        _ => KompasDocumentType.Part,
    };

    /// <summary>
    /// Разобрать строковый тип из команды (<c>document_create</c>) через <see cref="EnumInput.Key"/>.
    /// </summary>
    /// <param name="value">Значение (<c>part</c>, <c>assembly</c>, <c>drawing</c>, <c>fragment</c>,
    /// <c>specification</c>, <c>text</c>, <c>txt</c>, <c>сборка</c>, <c>чертеж</c>, <c>чертёж</c>,
    /// <c>деталь</c>, <c>фрагмент</c>, <c>спецификация</c>, <c>текст</c>).</param>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> равно <c>null</c>.</exception>
    /// <exception cref="ArgumentException">Неизвестное значение — сообщение перечисляет допустимые.</exception>
    public static KompasDocumentType Parse(string value)
    {
        // Rejects null before EnumInput.Key. The exceptions name the parameter value, while Key is
        // given the label "type".
        ArgumentNullException.ThrowIfNull(value);
        // Both the е and ё spellings of drawing map to Drawing, and txt is an extra alias for
        // Text. The error message lists only the six English names, although the Russian aliases
        // are accepted too.
        return EnumInput.Key(value, "type") switch
        {
            "part" or "деталь" => KompasDocumentType.Part,
            "assembly" or "сборка" => KompasDocumentType.Assembly,
            "drawing" or "чертеж" or "чертёж" => KompasDocumentType.Drawing,
            "fragment" or "фрагмент" => KompasDocumentType.Fragment,
            "specification" or "спецификация" => KompasDocumentType.Specification,
            "text" or "txt" or "текст" => KompasDocumentType.Text,
            _ => throw new ArgumentException(
                $"Неизвестный тип документа '{value}'. Допустимо: part, assembly, drawing, fragment, specification, text.",
                nameof(value)),
        };
    }
}

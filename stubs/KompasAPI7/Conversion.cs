// Заглушка интероп-сборки KompasAPI7, часть обмена моделями и чертежами (src/Conversion):
// только члены, которые вызывает src. Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants;

namespace KompasAPI7;

public partial interface IApplication
{
    /// <summary>
    /// Конвертер: <c>Converter[x]</c> рядом с <see cref="get_Converter"/>. Аргумент — код формата (int)
    /// или путь библиотеки конвертации (string).
    /// </summary>
    IndexedProperty<object, Converter> Converter => new(get_Converter);

    /// <summary>Конвертер по коду формата или по пути библиотеки конвертации.</summary>
    Converter get_Converter(object format);
}

/// <summary>Конвертер обменного формата.</summary>
public partial interface IConverter
{
    /// <summary>Фильтр конвертера для типа документа; в <paramref name="parametersType"/> — ключ параметров.</summary>
    int GetFilter(int documentType, bool save, out int parametersType);

    /// <summary>Параметры конвертера (<see cref="IAdditionConvertParameters"/> для 3D-форматов).</summary>
    object? ConverterParameters(int parametersType);

    /// <summary>Конвертация файла <paramref name="source"/>; 1 — успех.</summary>
    int Convert(string source, string destination, int command, bool showDialog);
}

/// <summary>Конвертер (коклассовый интерфейс).</summary>
public partial interface Converter : IConverter
{
}

/// <summary>Параметры конвертации 3D-документа в обменный формат и из него.</summary>
public partial interface IAdditionConvertParameters
{
    ksKOMPASConverterEnum Format { get; set; }
    bool NeedCreateComponentsFiles { get; set; }
    bool FormatBinary { get; set; }
}

/// <summary>Параметры конвертации (коклассовый интерфейс).</summary>
public partial interface AdditionConvertParameters : IAdditionConvertParameters
{
}

/// <summary>3D-документ: импорт и экспорт обменных форматов.</summary>
public partial interface IKompasDocument3D1
{
    bool ConvertFromAdditionFormat(string path, AdditionConvertParameters parameters);
    bool ConvertToAdditionFormat(string path, AdditionConvertParameters parameters);
}

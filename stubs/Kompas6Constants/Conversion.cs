// Заглушка интероп-сборки Kompas6Constants, часть обмена моделями (src/Conversion).
// Написана по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>
/// Формат конвертера. src не называет значений: код формата приводится к перечислению из чисел
/// ModelImportFormat и ModelExportFormat.
/// </summary>
public enum ksKOMPASConverterEnum
{
}

// Заглушка интероп-сборки Kompas6Constants, часть осмотра чертежа (src/Query).
// Значения — те же числа, что src передаёт типом вставки (Modeling/FeatureRename: 0, 1, 3), а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>Вид вставки фрагмента.</summary>
public enum ksInsertionTypeEnum
{
    /// <summary>Копия фрагмента в документе.</summary>
    ksInsertionCopy = 0,

    /// <summary>Внешняя ссылка на файл фрагмента.</summary>
    ksInsertionReference = 1,

    /// <summary>Локальный фрагмент.</summary>
    ksInsertionLocal = 3,
}

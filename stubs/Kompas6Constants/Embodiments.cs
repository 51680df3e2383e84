// Заглушка интероп-сборки Kompas6Constants, часть исполнений (src/Embodiments, src/Query).
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>Какую маркировку исполнения читать или писать.</summary>
public enum ksVariantMarkingTypeEnum
{
    /// <summary>Полная маркировка.</summary>
    ksVMTNone = 0,

    /// <summary>Маркировка базового исполнения.</summary>
    ksVMTBase = 1,

    /// <summary>Собственный номер исполнения.</summary>
    ksVMTOther = 2,

    /// <summary>Имя вместе с пользовательской частью.</summary>
    ksVariantMarkingNameAndUser = 3,
}

// Заглушка интероп-сборки Kompas6Constants3D, часть осмотра модели (src/Query).
// Значения — свои числа, написаны по вызывающему коду (src сравнивает их как 1, −1 и 0), а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Как сходятся смежные грани ребра.</summary>
public enum ksEdgeAngleTypeEnum
{
    /// <summary>Вогнутое ребро.</summary>
    ksEdgeConcave = -1,

    /// <summary>Гладкий переход (грани касаются).</summary>
    ksEdgeSmooth = 0,

    /// <summary>Выпуклое ребро.</summary>
    ksEdgeConvex = 1,
}

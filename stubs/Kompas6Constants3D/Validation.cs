// Заглушка интероп-сборки Kompas6Constants3D, часть проверки построения (src/Validation).
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Вид дерева построения; src передаёт 0 — все виды узлов.</summary>
public enum ksTreeTypeEnum
{
}

/// <summary>Тип элемента дерева построения; src сравнивает его как число.</summary>
public enum ksFeatureTypeEnum
{
    /// <summary>Узел-компонент сборки.</summary>
    ksFeaturePart = 104,
}

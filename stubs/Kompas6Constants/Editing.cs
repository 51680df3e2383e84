// Заглушка интероп-сборки Kompas6Constants, часть правки граней (src/Editing).
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>Что изменяет узел изменения размера граней; 0 — набор граней не подошёл.</summary>
public enum ksFaceResizerTypeEnum
{
    /// <summary>Диаметр цилиндра.</summary>
    ksFaceResizerCylinder = 1,

    /// <summary>Диаметр сферы.</summary>
    ksFaceResizerSphere = 2,

    /// <summary>Угол конуса.</summary>
    ksFaceResizerCone = 3,
}

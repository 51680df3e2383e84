// Заглушка интероп-сборки Kompas6Constants, часть сборок (src/Assemblies).
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>Единицы длины для измерений.</summary>
public enum ksLengthUnitsEnum
{
    /// <summary>Миллиметры.</summary>
    ksLUnMM = 0,
}

/// <summary>Тип служебного объекта API7, который документ отдаёт по запросу.</summary>
public enum KompasAPIObjectTypeEnum
{
    /// <summary>Параметры вставки компонента.</summary>
    ksObjectInsertPartParameters = 1,
}

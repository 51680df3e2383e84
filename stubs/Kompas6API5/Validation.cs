// Заглушка интероп-сборки Kompas6API5, часть проверки построения (src/Validation):
// только члены, которые вызывает src. Написана по вызывающему коду, а не по сборке производителя.
namespace Kompas6API5;

public partial interface ksPart
{
    /// <summary>Тела детали (<see cref="ksBodyCollection"/>).</summary>
    object? BodyCollection();

    /// <summary>Массо-центровочные характеристики (<see cref="ksMassInertiaParam"/>) в заданных единицах.</summary>
    object? CalcMassInertiaProperties(uint bitVector);

    /// <summary>Габарит детали: два угла; false — габарита нет.</summary>
    bool GetGabarit(bool full, bool zeroThickness,
        out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);

    /// <summary>Объекты детали заданного типа (<see cref="ksEntityCollection"/>).</summary>
    object? EntityCollection(short objType);
}

/// <summary>Тела детали.</summary>
public partial interface ksBodyCollection
{
    int GetCount();
}

/// <summary>Массо-центровочные характеристики.</summary>
public partial interface ksMassInertiaParam
{
    /// <summary>Объём.</summary>
    double v { get; }
}

/// <summary>Коллекция объектов детали.</summary>
public partial interface ksEntityCollection
{
    int GetCount();
}

// Заглушка интероп-сборки KompasAPI7, часть проверки построения (src/Validation):
// только члены, которые вызывает src. Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants3D;

namespace KompasAPI7;

/// <summary>Элемент дерева построения.</summary>
public partial interface IFeature7
{
    string Name { get; }

    /// <summary>Элемент построен без ошибок.</summary>
    bool Valid { get; }

    /// <summary>Код ошибки построения; 0 — ошибки нет.</summary>
    int ObjectError { get; }

    /// <summary>Флаги состояния элемента (перестроение, неопределённость, переопределённость).</summary>
    int State { get; }

    /// <summary>Тип элемента дерева.</summary>
    ksFeatureTypeEnum FeatureType { get; }

    /// <summary>Подчинённые элементы дерева: массив или перечисление <see cref="IFeature7"/>.</summary>
    object? get_SubFeatures(ksTreeTypeEnum treeType, bool allLevels, bool ownOnly);
}

public partial interface IPart7
{
    /// <summary>Компоненты сборки (<see cref="IParts7"/>).</summary>
    object Parts { get; }
}

/// <summary>Компоненты сборки.</summary>
public partial interface IParts7
{
    int Count { get; }

    /// <summary>Компонент по номеру.</summary>
    Part7 get_Part(int index);
}

/// <summary>Компонент (коклассовый интерфейс).</summary>
public partial interface Part7 : IPart7
{
}

// Заглушка интероп-сборки Kompas6API5, часть цвета и отделки (src/Appearance): только члены, которые
// вызывает src. Написана по вызывающему коду, а не по сборке производителя.
namespace Kompas6API5;

public partial interface KompasObject
{
    /// <summary>Тот же объект через другой API: <paramref name="api"/> = 2 — интерфейс API7 объекта API5.</summary>
    object? TransferInterface(object? obj, int api, int type);
}

public partial interface ksDocument3D
{
    /// <summary>Документ — деталь (true) или сборка (false).</summary>
    bool IsDetail();

    /// <summary>Компоненты сборки (<see cref="ksPartCollection"/>).</summary>
    object? PartCollection(bool refresh);
}

/// <summary>Компоненты сборки API5.</summary>
public partial interface ksPartCollection
{
    int GetCount();

    /// <summary>Компонент (<see cref="ksPart"/>) по номеру.</summary>
    object? GetByIndex(int index);
}

public partial interface ksPart
{
    /// <summary>Имя компонента.</summary>
    string name { get; }

    /// <summary>Элемент дерева построения детали (<see cref="ksFeature"/>).</summary>
    object? GetFeature();

    /// <summary>Цвет (COLORREF) и оптика; <paramref name="transparency"/> — непрозрачность, 1 — сплошное.</summary>
    bool GetAdvancedColor(out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double transparency, out double emission);

    /// <summary>Задать цвет и оптику; <paramref name="transparency"/> — непрозрачность.</summary>
    bool SetAdvancedColor(int color, double ambient, double diffuse, double specularity,
        double shininess, double transparency, double emission);

    /// <summary>Откуда цвет: 0 — свой, 1 — от владельца, 2 — от источника; отрицательное — свой.</summary>
    int useColor { get; set; }
}

public partial interface ksEntityCollection
{
    /// <summary>Объект (<see cref="ksEntity"/>) по номеру.</summary>
    object? GetByIndex(int index);
}

/// <summary>Объект модели API5 (грань, операция).</summary>
public partial interface ksEntity
{
    /// <summary>Цвет (COLORREF) и оптика; <paramref name="transparency"/> — непрозрачность, 1 — сплошное.</summary>
    bool GetAdvancedColor(out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double transparency, out double emission);

    /// <summary>Задать цвет и оптику; <paramref name="transparency"/> — непрозрачность.</summary>
    bool SetAdvancedColor(int color, double ambient, double diffuse, double specularity,
        double shininess, double transparency, double emission);

    /// <summary>Откуда цвет: 0 — свой, 1 — от владельца, 2 — от источника.</summary>
    int useColor { get; set; }

    bool Update();
}

public partial interface ksBodyCollection
{
    /// <summary>Тело по номеру.</summary>
    object? GetByIndex(int index);
}

/// <summary>Элемент дерева построения API5.</summary>
public partial interface ksFeature
{
    /// <summary>Имя узла дерева.</summary>
    string name { get; }

    /// <summary>Подчинённые узлы (<see cref="ksFeatureCollection"/>).</summary>
    object? SubFeatureCollection(bool allLevels, bool ownOnly);

    /// <summary>Объект модели узла (<see cref="ksEntity"/>).</summary>
    object? GetObject();
}

/// <summary>Элемент дерева построения (коклассовый интерфейс).</summary>
public partial interface Feature : ksFeature
{
}

/// <summary>Узлы дерева построения.</summary>
public partial interface ksFeatureCollection
{
    int GetCount();

    Feature? GetByIndex(int index);
}

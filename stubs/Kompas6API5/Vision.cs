// Заглушка интероп-сборки Kompas6API5: то, что снимок модели вызывает у 3D-документа (проекции, растр).
// Написана по вызывающему коду, а не по сборке производителя.
namespace Kompas6API5;

public partial interface ksDocument3D
{
    /// <summary>Ссылка API5 на документ.</summary>
    int reference { get; }

    /// <summary>Параметры вывода в растр (<see cref="ksRasterFormatParam"/>).</summary>
    object? RasterFormatParam();

    bool SaveAsToRasterFormat(string fileName, ksRasterFormatParam parameters);

    /// <summary>Коллекция проекций вида (<see cref="ksViewProjectionCollection"/>).</summary>
    object? GetViewProjectionCollection();

    /// <summary>Масштаб окна: 2 — показать всё.</summary>
    bool ZoomPrevNextOrAll(int type);
}

/// <summary>Коллекция проекций вида модели.</summary>
public partial interface ksViewProjectionCollection
{
    int GetCount();
    object? GetByIndex(int index);
    object? GetByName(string name, bool testFullName, bool testIgnoreCase);
    object? NewViewProjection();
    bool Add(ksViewProjection projection);
    bool DetachByName(string name);
}

/// <summary>Проекция вида модели.</summary>
public partial interface ksViewProjection
{
    string name { get; set; }
    double scale { get; set; }
    int GetViewProjectonType();
    bool SetMatrix3D(object matrix);
    bool SetCurrent();
    bool IsCurrent();
}

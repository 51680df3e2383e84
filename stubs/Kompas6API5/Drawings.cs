// Заглушка интероп-сборки Kompas6API5: то, что чертёж вызывает через API5 (сдвиг объекта, вывод в растр).
// Написана по вызывающему коду, а не по сборке производителя.
namespace Kompas6API5;

public partial interface KompasObject
{
    /// <summary>Активный графический документ (ksDocument2D) или null.</summary>
    object? ActiveDocument2D();
}

/// <summary>Графический документ API5.</summary>
public partial interface ksDocument2D
{
    /// <summary>Сдвинуть объект по ссылке на (dx, dy); 0 — не сдвинут.</summary>
    int ksMoveObj(int reference, double dx, double dy);

    /// <summary>Параметры вывода в растр (<see cref="ksRasterFormatParam"/>).</summary>
    object? RasterFormatParam();

    bool SaveAsToRasterFormat(string fileName, ksRasterFormatParam parameters);
}

/// <summary>Параметры вывода документа в растр.</summary>
public partial interface ksRasterFormatParam
{
    bool Init();
    short format { get; set; }
    int colorBPP { get; set; }
    int colorType { get; set; }
    int extResolution { get; set; }
    bool greyScale { get; set; }
    bool onlyThinLine { get; set; }
    bool returnResultAsArrayBytes { get; set; }
}

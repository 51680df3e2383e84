// Подставной КОМПАС-3D: то, что снимок модели просит у 3D-документа — ссылка документа, видимость
// вспомогательной геометрии, проекции вида (стандартные и пользовательские) и вывод окна в пустой PNG.
using System.Runtime.InteropServices;
using Kompas6API5;

namespace KompasStandIn;

internal sealed partial class StandInDocument3D
{
    /// <summary>Окно модели в точках при экранном разрешении.</summary>
    internal const int WindowWidth = 800, WindowHeight = 600;

    private StandInViewProjections? _projections;

    public int reference => Reference;

    public bool HideAllAuxiliaryGeom { get; set; }

    public object? RasterFormatParam() => new StandInRasterParam();

    public bool SaveAsToRasterFormat(string fileName, ksRasterFormatParam parameters)
    {
        if (parameters is not StandInRasterParam raster)
            throw new COMException("Параметры растра — не от этого КОМПАС.");
        return raster.WritePng(fileName, WindowWidth / (double)StandInPng.ScreenDpi, WindowHeight / (double)StandInPng.ScreenDpi);
    }

    public object? GetViewProjectionCollection() => _projections ??= new StandInViewProjections();

    /// <summary>
    /// Returns true for types 0 to 2 but changes no view or scale, whereas KOMPAS zooms the model
    /// window.
    /// </summary>
    public bool ZoomPrevNextOrAll(int type) => type is >= 0 and <= 2;
}

/// <summary>Проекции вида модели: семь стандартных (типы 1–7) и добавленные пользовательские.</summary>
internal sealed class StandInViewProjections : ksViewProjectionCollection
{
    private static readonly string[] StandardNames =
        ["#Спереди", "#Сзади", "#Сверху", "#Снизу", "#Слева", "#Справа", "#Изометрия XYZ"];

    private readonly List<StandInViewProjection> _items;

    public StandInViewProjections() =>
        _items = [.. StandardNames.Select((name, i) => new StandInViewProjection(this, i + 1) { name = name })];

    internal StandInViewProjection? Current { get; set; }

    public int GetCount() => _items.Count;

    public object? GetByIndex(int index) => index >= 0 && index < _items.Count ? _items[index] : null;

    public object? GetByName(string name, bool testFullName, bool testIgnoreCase) =>
        _items.FirstOrDefault(p => string.Equals(p.name, name,
            testIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

    public object? NewViewProjection() => new StandInViewProjection(this, 0);

    public bool Add(ksViewProjection projection)
    {
        if (projection is not StandInViewProjection own || own.Type != 0 || !own.HasMatrix
            || string.IsNullOrEmpty(own.name) || GetByName(own.name, true, false) != null)
            return false;
        _items.Add(own);
        return true;
    }

    public bool DetachByName(string name)
    {
        var found = _items.FirstOrDefault(p => p.Type == 0 && p.name == name);
        if (found == null) return false;
        _items.Remove(found);
        if (Current == found) Current = null;
        return true;
    }
}

/// <summary>Проекция вида: имя, тип (0 — пользовательская), масштаб и матрица.</summary>
internal sealed class StandInViewProjection(StandInViewProjections owner, int type) : ksViewProjection
{
    internal int Type { get; } = type;
    internal bool HasMatrix { get; private set; }

    public string name { get; set; } = "";
    public double scale { get; set; } = 1;

    public int GetViewProjectonType() => Type;

    public bool SetMatrix3D(object matrix)
    {
        // The sixteen finite values are checked but not kept, and only HasMatrix records them; in
        // KOMPAS the matrix sets how the projection orients the model.
        if (matrix is not double[] { Length: 16 } values || values.Any(v => !double.IsFinite(v))) return false;
        HasMatrix = true;
        return true;
    }

    public bool SetCurrent()
    {
        owner.Current = this;
        return true;
    }

    public bool IsCurrent() => owner.Current == this;
}

internal partial class StandInDocument
{
    private static int _lastReference;

    /// <summary>Ссылка API5 на документ: своя у каждого открытого документа.</summary>
    public int Reference { get; } = Interlocked.Increment(ref _lastReference);
}

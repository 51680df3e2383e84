// Заглушка интероп-сборки KompasAPI7, часть осмотра модели и чертежа (src/Query): окна документа, выделение,
// объекты модели, рёбра, переменные, вставки фрагментов, виды по номеру и измеритель. Только члены, которые
// вызывает src; написана по вызывающему коду, а не по сборке производителя.
using System.Collections;
using Kompas6Constants;
using Kompas6Constants3D;

namespace KompasAPI7;

public partial interface IKompasDocument
{
    /// <summary>Окна документа (<see cref="IDocumentFrames"/>).</summary>
    object? DocumentFrames { get; }
}

/// <summary>Окна документа.</summary>
public partial interface IDocumentFrames : IEnumerable
{
    int Count { get; }

    /// <summary>Окно по номеру с 0 (<see cref="IDocumentFrame"/>).</summary>
    object? this[int index] { get; }
}

/// <summary>Окно документа.</summary>
public partial interface IDocumentFrame
{
    /// <summary>Заголовок окна.</summary>
    string Caption { get; }
}

public partial interface IKompasDocument3D
{
    /// <summary>Менеджер выделения (<see cref="ISelectionManager"/>).</summary>
    object? SelectionManager { get; }
}

/// <summary>Что выделено в окне документа.</summary>
public partial interface ISelectionManager
{
    /// <summary>Выделенное: null — ничего, один объект или массив объектов (грани, рёбра, вершины, тела, эскизы, операции).</summary>
    object? SelectedObjects { get; }
}

public partial interface IPart7
{
    /// <summary>Файл, из которого взят компонент.</summary>
    string FileName { get; }

    /// <summary>Компонент — деталь (true) или сборка (false).</summary>
    bool Detail { get; }
}

/// <summary>Объект модели: у него тип и компонент-владелец.</summary>
public partial interface IModelObject : IKompasAPIObject
{
    /// <summary>Тип объекта модели.</summary>
    ksObj3dTypeEnum ModelObjectType { get; }

    /// <summary>Компонент, которому принадлежит объект.</summary>
    IPart7? Part { get; }
}

/// <summary>Ребро тела.</summary>
public partial interface IEdge
{
    /// <summary>Как сходятся смежные грани ребра; <paramref name="angleEpsilon"/> — допуск угла, радианы.</summary>
    ksEdgeAngleTypeEnum get_AngleType(double angleEpsilon);

    /// <summary>Угол между смежными гранями в точке с параметром <paramref name="t"/>, радианы.</summary>
    double get_FacesAngle(double t);
}

/// <summary>Вершина тела.</summary>
public partial interface IVertex
{
}

/// <summary>Плоскость модели.</summary>
public partial interface IPlane3D
{
}

/// <summary>Ось модели.</summary>
public partial interface IAxis3D
{
}

public partial interface IBody7
{
    /// <summary>Имя тела.</summary>
    string Name { get; }
}

/// <summary>Эскиз.</summary>
public partial interface ISketch
{
    /// <summary>Имя эскиза в дереве построения.</summary>
    string Name { get; }
}

public partial interface IFeature7
{
    /// <summary>Переменные элемента: массив <see cref="IVariable7"/>.</summary>
    object? get_Variables(bool allLevels, bool ownOnly);
}

/// <summary>Переменная.</summary>
public partial interface IVariable7
{
    string Name { get; }

    /// <summary>Параметр, к которому привязана служебная переменная; пусто — переменная пользователя.</summary>
    string ParameterNote { get; }
}

public partial interface IViews
{
    /// <summary>Вид по порядковому номеру с 0: <c>View[n]</c> рядом с <see cref="get_View"/>.</summary>
    IndexedProperty<int, IView?> View => new(get_View);

    /// <summary>Вид по порядковому номеру с 0 (<see cref="IView"/>).</summary>
    IView? get_View(int index);
}

/// <summary>Вставка фрагмента в вид.</summary>
public partial interface IInsertionFragment : IDrawingObject
{
    /// <summary>Место вставки: точка привязки, угол, зеркальность.</summary>
    bool GetPlacement(out double x, out double y, out double angle, out bool mirror);

    /// <summary>Имя вставки.</summary>
    string? Name { get; }

    /// <summary>Файл фрагмента-источника.</summary>
    string? FileName { get; }

    /// <summary>Вид вставки: копия, внешняя ссылка, локальный фрагмент.</summary>
    ksInsertionTypeEnum InsertionType { get; }

    double Scale { get; }
}

/// <summary>Измерения модели (та же деталь, что <see cref="IPart7"/>).</summary>
public partial interface IMeasurementContainer
{
    /// <summary>Измеритель расстояний и углов между объектами модели (<see cref="IMeasurer"/>).</summary>
    object? Measurer { get; }
}

/// <summary>
/// Измеритель API7: минимальное, максимальное и нормальное расстояния между двумя объектами модели (тела, грани,
/// вспомогательная геометрия), угол между ними, код взаимного положения и то, сочтены ли объекты бесконечными.
/// </summary>
public partial interface IMeasurer
{
    /// <summary>Первый объект (<see cref="IKompasAPIObject"/>).</summary>
    object? Object1 { get; set; }

    /// <summary>Второй объект (<see cref="IKompasAPIObject"/>).</summary>
    object? Object2 { get; set; }

    /// <summary>Измерить; false — пару измерить не удалось.</summary>
    bool Calc();

    /// <summary>Минимальное расстояние, мм.</summary>
    double MinDistance { get; }

    /// <summary>Максимальное расстояние, мм; 0 — не определено.</summary>
    double MaxDistance { get; }

    /// <summary>Расстояние по нормали, мм; 0 — не определено.</summary>
    double NormalDistance { get; }

    /// <summary>Угол между объектами, градусы; действителен при <see cref="AngleValid"/>.</summary>
    double Angle { get; }

    bool AngleValid { get; }

    /// <summary>Код взаимного положения: 1–4 оси, 5–8 ось и поверхность, 9–11 поверхности, 12–13 центры; 0 — не определено.</summary>
    int Relation { get; }

    /// <summary>Первый объект измерен как бесконечный (плоскость, ось).</summary>
    bool Infinite1 { get; }

    /// <summary>Второй объект измерен как бесконечный.</summary>
    bool Infinite2 { get; }

    /// <summary>Ближайшие точки на первом и втором объекте; false — не определены.</summary>
    bool GetMinPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);

    /// <summary>Дальние точки на первом и втором объекте; false — не определены.</summary>
    bool GetMaxPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);

    /// <summary>Основания расстояния по нормали; false — не определены.</summary>
    bool GetNormalPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);
}

// Заглушка интероп-сборки KompasAPI7, часть построения детали (src/Modeling/PartModeler*): эскиз API7,
// его объекты, ограничения и размеры эскиза, зеркалирование вставки. Только члены, которые вызывает src;
// написано по вызывающему коду, а не по сборке производителя.
using Kompas6Constants;
using Kompas6Constants3D;

namespace KompasAPI7;

public partial interface ISketch
{
    /// <summary>Спроецировать объект модели в эскиз: созданные объекты эскиза — массив, один объект или null.</summary>
    object? AddProjectionOf(IModelObject obj);

    /// <summary>Точка эскиза (<paramref name="x"/>, <paramref name="y"/>) в координатах детали.</summary>
    bool GetPoint3D(double x, double y, out double x3d, out double y3d, out double z3d);

    /// <summary>Определённость эскиза по графу связей.</summary>
    ksSketchConstraintStateEnum ConstraintState { get; }
}

public partial interface IKompasDocument2D1
{
    /// <summary>Отразить объекты (массив) относительно оси (x1, y1)–(x2, y2); результат — отражённые объекты.</summary>
    object? SymmetryObjects(object objects, double x1, double y1, double x2, double y2, bool copy, bool mirrorTexts, bool keepAssociation);
}

/// <summary>Объект 2D-рисунка, второй интерфейс: связи (ограничения) и вид-владелец.</summary>
public partial interface IDrawingObject1
{
    /// <summary>Новое, ещё не созданное ограничение объекта.</summary>
    IParametriticConstraint NewConstraint();

    /// <summary>Ограничения объекта: массив <see cref="IParametriticConstraint"/> или null.</summary>
    object? Constraints { get; }

    /// <summary>Вид (у эскиза — его рисунок), которому принадлежит объект.</summary>
    IView GetView();

    /// <summary>Привязать размер к геометрии, на которую указывают его точки.</summary>
    bool Associate();
}

/// <summary>Параметрическое ограничение объекта 2D-рисунка.</summary>
public partial interface IParametriticConstraint
{
    ksConstraintTypeEnum ConstraintType { get; set; }

    /// <summary>Номер точки объекта.</summary>
    int Index { get; set; }

    /// <summary>Второй объект связи.</summary>
    IDrawingObject? Partner { get; set; }

    /// <summary>Номер точки второго объекта.</summary>
    int PartnerIndex { get; set; }

    /// <summary>Ось симметрии.</summary>
    IDrawingObject? Axis { get; set; }

    /// <summary>Создать ограничение.</summary>
    bool Create();

    /// <summary>Имя переменной размера с переменной.</summary>
    string Variable { get; }
}

/// <summary>Отрезок.</summary>
public partial interface ILineSegment : IDrawingObject
{
    double X1 { get; set; }
    double Y1 { get; set; }
    double X2 { get; set; }
    double Y2 { get; set; }

    /// <summary>Стиль линии (1 — основная, 3 — осевая, 6 — вспомогательная).</summary>
    int Style { get; }
}

public partial interface IArc
{
    /// <summary>Начало дуги.</summary>
    double X1 { get; }
    double Y1 { get; }

    /// <summary>Конец дуги.</summary>
    double X2 { get; }
    double Y2 { get; }

    /// <summary>Стиль линии (1 — основная, 3 — осевая, 6 — вспомогательная).</summary>
    int Style { get; }
}

/// <summary>Точка.</summary>
public partial interface IPoint : IDrawingObject
{
    double X { get; }
    double Y { get; }
}

/// <summary>Прямая (бесконечная линия), например проекция оси.</summary>
public partial interface ILine : IDrawingObject
{
}

public partial interface IAngleDimension
{
    /// <summary>Первая сторона угла (объект рисунка).</summary>
    object? BaseObject1 { get; set; }

    /// <summary>Вторая сторона угла (объект рисунка).</summary>
    object? BaseObject2 { get; set; }
}

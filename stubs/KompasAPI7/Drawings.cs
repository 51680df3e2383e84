// Заглушка интероп-сборки KompasAPI7: чертёж — листы, виды, основная надпись, технические требования,
// размеры и обозначения, геометрия вида. Только члены, которые вызывает src; написано по вызывающему коду.
using System.Collections;
using Kompas6Constants;

namespace KompasAPI7;

/// <summary>Графический документ (чертёж, фрагмент).</summary>
public partial interface IKompasDocument2D : IKompasDocument
{
    /// <summary>Листы оформления (<see cref="ILayoutSheets"/>).</summary>
    object? LayoutSheets { get; }

    /// <summary>Менеджер видов и слоёв (<see cref="IViewsAndLayersManager"/>).</summary>
    object? ViewsAndLayersManager { get; }
}

/// <summary>Графический документ, второй интерфейс: габарит объектов.</summary>
public partial interface IKompasDocument2D1
{
    /// <summary>Габарит объектов (массив объектов чертежа): minX, minY, maxX, maxY.</summary>
    bool GetObjectsGabarit(object objects, out double x1, out double y1, out double x2, out double y2);
}

/// <summary>Чертёж: технические требования и неуказанная шероховатость.</summary>
public partial interface IDrawingDocument
{
    ITechnicalDemand? TechnicalDemand { get; }

    /// <summary>Неуказанная шероховатость (<see cref="ISpecRough"/>).</summary>
    object? SpecRough { get; }
}

/// <summary>Технические требования.</summary>
public partial interface ITechnicalDemand
{
    /// <summary>Текст (<see cref="IText"/>).</summary>
    object? Text { get; }
    bool Update();
}

/// <summary>Неуказанная шероховатость.</summary>
public partial interface ISpecRough
{
    ksRoughSignEnum SignType { get; set; }
    string Text { get; set; }
    bool AddSign { get; set; }
    bool AutoPlacement { get; set; }
    bool IsCreated { get; }
    bool Update();
}

/// <summary>Текст (многострочный).</summary>
public partial interface IText
{
    string? Str { get; set; }
}

/// <summary>Строка текста.</summary>
public partial interface ITextLine
{
    string? Str { get; set; }
}

/// <summary>Строка текста (класс).</summary>
public partial interface TextLine : ITextLine
{
}

/// <summary>Листы оформления.</summary>
public partial interface ILayoutSheets
{
    int Count { get; }

    /// <summary>Лист по номеру (с 1); null — нет такого.</summary>
    ILayoutSheet? get_ItemByNumber(int number);

    ILayoutSheet? Add();
}

/// <summary>Лист оформления.</summary>
public partial interface ILayoutSheet
{
    /// <summary>Формат листа (<see cref="SheetFormat"/>).</summary>
    object? Format { get; }
    IStamp? Stamp { get; }
    bool Update();
}

/// <summary>Формат листа.</summary>
public partial interface ISheetFormat
{
    ksDocumentFormatEnum Format { get; set; }
    bool VerticalOrientation { get; set; }
    double FormatWidth { get; set; }
    double FormatHeight { get; set; }
}

/// <summary>Формат листа (класс).</summary>
public partial interface SheetFormat : ISheetFormat
{
}

/// <summary>Основная надпись.</summary>
public partial interface IStamp
{
    /// <summary>Графа основной надписи; null — графы нет.</summary>
    IText? get_Text(int columnId);
    bool Update();
}

/// <summary>Менеджер видов и слоёв.</summary>
public partial interface IViewsAndLayersManager
{
    Views? Views { get; }
}

/// <summary>Виды чертежа.</summary>
public partial interface IViews : IEnumerable
{
    int Count { get; }

    /// <summary>Стандартные виды модели: файл, ориентация главного вида, проекции (массив int), привязка, масштаб, зазоры.</summary>
    bool AddStandartViews(string fileName, string orientationName, object projections, double x, double y, double scale, double gapX, double gapY);

    /// <summary>Новый вид заданного типа (<see cref="IAssociationView"/>).</summary>
    object? Add(LtViewType type);
}

/// <summary>Виды чертежа (класс).</summary>
public partial interface Views : IViews
{
}

/// <summary>Вид чертежа.</summary>
public partial interface IView
{
    int Number { get; }
    string Name { get; set; }
    double X { get; set; }
    double Y { get; set; }
    double Scale { get; set; }
    double Angle { get; set; }
    int ObjectCount { get; }
    bool Update();
    bool Delete();
}

/// <summary>Ассоциативный вид: связан с моделью.</summary>
public partial interface IAssociationView : IView
{
    bool HiddenLines { get; set; }
    bool HiddenLinesVisible { get; set; }
    bool Rebuild();

    /// <summary>Базовый объект вида (у разреза — линия разреза).</summary>
    object? BaseObject { get; set; }

    /// <summary>Сечение (true) или разрез (false).</summary>
    bool Section { get; set; }
    LtViewType ViewType { get; }
    string SourceFileName { get; set; }
    string ProjectionName { get; set; }

    /// <summary>Проекция точки модели в СК вида.</summary>
    bool GetProjectionPoint(double x, double y, double z, out double px, out double py);
}

/// <summary>Объект чертежа.</summary>
public partial interface IDrawingObject
{
    /// <summary>Ссылка API5 на объект.</summary>
    int Reference { get; }
    bool Valid { get; }
    bool Update();
    bool Delete();
}

/// <summary>Коллекция объектов чертежа одного вида.</summary>
public partial interface IDrawingObjects
{
    int Count { get; }
    IDrawingObject? this[int index] { get; }
}

/// <summary>Геометрия вида.</summary>
public partial interface IDrawingContainer
{
    IDrawingObjects? LineSegments { get; }
    ICircles? Circles { get; }
    IArcs? Arcs { get; }
    IDrawingObjects? Ellipses { get; }
    IDrawingObjects? EllipseArcs { get; }
    IDrawingObjects? Beziers { get; }
    IDrawingObjects? Nurbses { get; }
    IDrawingObjects? PolyLines2D { get; }
    IDrawingObjects? Rectangles { get; }
    IDrawingObjects? RegularPolygons { get; }
    IDrawingObjects? DrawingContours { get; }
    IDrawingObjects? Equidistants { get; }
    IDrawingObjects? Multilines { get; }
    IDrawingObjects? Lines { get; }
    IDrawingObjects? Points { get; }
    DrawingTexts? DrawingTexts { get; }
    IDrawingObjects? Hatches { get; }
    IDrawingObjects? Colourings { get; }
    IDrawingObjects? Rasters { get; }
    IDrawingObjects? OleDrawingObjects { get; }
    IDrawingObjects? MacroObjects { get; }
    IDrawingObjects? InsertionObjects { get; }
    IDrawingObjects? ConicCurves { get; }
    IDrawingObjects? StraightSlots { get; }
    IDrawingObjects? ArcSlots { get; }
}

/// <summary>Обозначения вида.</summary>
public partial interface ISymbols2DContainer
{
    ILineDimensions? LineDimensions { get; }
    IDiametralDimensions? DiametralDimensions { get; }
    IRadialDimensions? RadialDimensions { get; }
    IAngleDimensions? AngleDimensions { get; }
    Roughs? Roughs { get; }
    Leaders? Leaders { get; }
    AxisLines? AxisLines { get; }
    CentreMarkers? CentreMarkers { get; }
    ICutLines? CutLines { get; }
    IDrawingObjects? Tolerances { get; }
    IDrawingObjects? Bases { get; }
}

/// <summary>Окружность.</summary>
public partial interface ICircle : IDrawingObject
{
    double Xc { get; }
    double Yc { get; }
    double Radius { get; }
}

/// <summary>Окружности вида.</summary>
public partial interface ICircles : IDrawingObjects
{
}

/// <summary>Дуга окружности.</summary>
public partial interface IArc : IDrawingObject
{
    double Xc { get; }
    double Yc { get; }
    double Radius { get; }
}

/// <summary>Дуги вида.</summary>
public partial interface IArcs : IDrawingObjects
{
}

/// <summary>Текст размера: номинал, приставка, суффикс, допуск и отклонения.</summary>
public partial interface IDimensionText
{
    bool AutoNominalValue { get; set; }
    double NominalValue { get; }
    TextLine NominalText { get; }
    TextLine Prefix { get; }
    TextLine Suffix { get; }
    string? Tolerance { get; set; }
    bool ToleranceOn { get; set; }
    bool InitDeviations(double upper, double lower);
    ksDimensionDeviationEnum DeviationType { get; set; }
    bool DeviationOn { get; set; }
    bool HasTolerance { get; }
    double HighDeviationValue { get; }
    double LowDeviationValue { get; }
}

/// <summary>Линейный размер.</summary>
public partial interface ILineDimension : IDrawingObject
{
    double X1 { get; set; }
    double Y1 { get; set; }
    double X2 { get; set; }
    double Y2 { get; set; }
    double X3 { get; set; }
    double Y3 { get; set; }
    ksLineDimensionOrientationEnum Orientation { get; set; }
}

/// <summary>Линейный размер (класс).</summary>
public partial interface LineDimension : ILineDimension
{
}

/// <summary>Линейные размеры вида.</summary>
public partial interface ILineDimensions : IDrawingObjects
{
    LineDimension? Add();
}

/// <summary>Диаметральный размер.</summary>
public partial interface IDiametralDimension : IDrawingObject
{
    /// <summary>Окружность или дуга, к которой привязан размер.</summary>
    object? BaseObject { get; set; }
    double Xc { get; set; }
    double Yc { get; set; }
    double Radius { get; set; }
}

/// <summary>Диаметральный размер (класс).</summary>
public partial interface DiametralDimension : IDiametralDimension
{
}

/// <summary>Диаметральные размеры вида.</summary>
public partial interface IDiametralDimensions : IDrawingObjects
{
    DiametralDimension? Add();
}

/// <summary>Радиальный размер.</summary>
public partial interface IRadialDimension : IDrawingObject
{
    /// <summary>Окружность или дуга, к которой привязан размер.</summary>
    object? BaseObject { get; set; }
    double Xc { get; set; }
    double Yc { get; set; }
    double Radius { get; set; }

    /// <summary>Тип радиального размера.</summary>
    bool DimensionType { get; set; }
}

/// <summary>Радиальный размер (класс).</summary>
public partial interface RadialDimension : IRadialDimension
{
}

/// <summary>Радиальные размеры вида.</summary>
public partial interface IRadialDimensions : IDrawingObjects
{
    RadialDimension? Add();
}

/// <summary>Угловой размер.</summary>
public partial interface IAngleDimension : IDrawingObject
{
    double Xc { get; set; }
    double Yc { get; set; }
    double X1 { get; set; }
    double Y1 { get; set; }
    double X2 { get; set; }
    double Y2 { get; set; }
    double X3 { get; set; }
    double Y3 { get; set; }
    ksAngleDimTypeEnum DimensionType { get; set; }
}

/// <summary>Угловые размеры вида.</summary>
public partial interface IAngleDimensions : IDrawingObjects
{
    IAngleDimension? Add(DrawingObjectTypeEnum type);
}

/// <summary>Знак шероховатости.</summary>
public partial interface IRough : IDrawingObject
{
    double ShelfX { get; set; }
    double ShelfY { get; set; }
    double Angle { get; set; }
}

/// <summary>Знак шероховатости (класс).</summary>
public partial interface Rough : IRough
{
}

/// <summary>Параметры знака шероховатости.</summary>
public partial interface IRoughParams
{
    ksRoughSignEnum SignType { get; set; }

    /// <summary>Текст значения (<see cref="IText"/>).</summary>
    object? RoughParamText { get; }
}

/// <summary>Знаки шероховатости вида.</summary>
public partial interface IRoughs : IDrawingObjects
{
    Rough? Add();
}

/// <summary>Знаки шероховатости вида (класс).</summary>
public partial interface Roughs : IRoughs
{
}

/// <summary>Надпись.</summary>
public partial interface IDrawingText : IDrawingObject
{
    double X { get; set; }
    double Y { get; set; }
    double Angle { get; set; }
}

/// <summary>Надпись (класс).</summary>
public partial interface DrawingText : IDrawingText
{
}

/// <summary>Надписи вида.</summary>
public partial interface IDrawingTexts : IDrawingObjects
{
    DrawingText? Add();
}

/// <summary>Надписи вида (класс).</summary>
public partial interface DrawingTexts : IDrawingTexts
{
}

/// <summary>Выноска (класс).</summary>
public partial interface BaseLeader : IDrawingObject
{
}

/// <summary>Ответвления выноски и её полка.</summary>
public partial interface IBranchs
{
    bool AddBranchByPoint(int index, double x, double y);
    double X0 { get; set; }
    double Y0 { get; set; }
    double get_BranchX(int index);
    double get_BranchY(int index);
}

/// <summary>Выноска с текстом на полке.</summary>
public partial interface ILeader
{
    /// <summary>Текст на полке (<see cref="IText"/>).</summary>
    object? TextOnShelf { get; }
    ksShelfDirectionEnum ShelfDirection { get; set; }
}

/// <summary>Выноски вида.</summary>
public partial interface ILeaders : IDrawingObjects
{
    BaseLeader? Add(DrawingObjectTypeEnum type);
}

/// <summary>Выноски вида (класс).</summary>
public partial interface Leaders : ILeaders
{
}

/// <summary>Осевая линия.</summary>
public partial interface IAxisLine : IDrawingObject
{
    double X1 { get; set; }
    double Y1 { get; set; }
    double X2 { get; set; }
    double Y2 { get; set; }
    double Length { get; }
}

/// <summary>Осевая линия (класс).</summary>
public partial interface AxisLine : IAxisLine
{
}

/// <summary>Осевые линии вида.</summary>
public partial interface IAxisLines : IDrawingObjects
{
    AxisLine? Add();
}

/// <summary>Осевые линии вида (класс).</summary>
public partial interface AxisLines : IAxisLines
{
}

/// <summary>Центровая крестовина.</summary>
public partial interface ICentreMarker : IDrawingObject
{
    double X { get; set; }
    double Y { get; set; }
    double Angle { get; set; }
    ksCentreMarkerEnum SignType { get; set; }
    void set_SemiAxisAutoLength(ksSemiAxisTypeEnum axis, bool auto);
    void set_SemiAxisLength(ksSemiAxisTypeEnum axis, double length);
}

/// <summary>Центровая крестовина (класс).</summary>
public partial interface CentreMarker : ICentreMarker
{
}

/// <summary>Центровые крестовины вида.</summary>
public partial interface ICentreMarkers : IDrawingObjects
{
    CentreMarker? Add();
}

/// <summary>Центровые крестовины вида (класс).</summary>
public partial interface CentreMarkers : ICentreMarkers
{
}

/// <summary>Линия разреза.</summary>
public partial interface ICutLine : IDrawingObject
{
    /// <summary>Точки ломаной: массив double x0,y0,x1,y1,…</summary>
    object? Points { get; set; }

    /// <summary>Обозначение (<see cref="IText"/>).</summary>
    object? Text { get; }

    /// <summary>Стрелки слева (true) или справа.</summary>
    bool ArrowPos { get; set; }
    double X1 { get; }
    double Y1 { get; }
}

/// <summary>Линии разреза вида.</summary>
public partial interface ICutLines : IDrawingObjects
{
    /// <summary>Новая линия разреза (<see cref="ICutLine"/>).</summary>
    object? Add();
}

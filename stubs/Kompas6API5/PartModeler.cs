// Заглушка интероп-сборки Kompas6API5, часть построения детали и 2D-рисунка (src/Modeling/PartModeler*):
// эскизы, операции, массивы, зеркала, фрагменты, надписи. Только члены, которые вызывает src; написано по
// вызывающему коду, а не по сборке производителя.
namespace Kompas6API5;

public partial interface KompasObject
{
    /// <summary>Структура параметров 2D-объекта заданного типа (Kompas6Constants.StructType2DEnum).</summary>
    object? GetParamStruct(short structType);

    /// <summary>Новый, ещё не созданный 2D-документ (<see cref="ksDocument2D"/>).</summary>
    object? Document2D();

    /// <summary>Динамический массив (<see cref="ksDynamicArray"/>) элементов заданного типа.</summary>
    object? GetDynamicArray(int type);

    /// <summary>Объект API7 по ссылке API5 <paramref name="reference"/> в документе <paramref name="docReference"/>.</summary>
    object? TransferReference(int reference, int docReference);
}

public partial interface ksDocument3D
{
    /// <summary>Удалить объект модели из дерева.</summary>
    bool DeleteObject(object entity);
}

public partial interface ksPart
{
    /// <summary>Новый объект модели заданного типа (<see cref="ksEntity"/>), ещё не созданный.</summary>
    object? NewEntity(short objType);
}

public partial interface ksEntity
{
    /// <summary>Имя объекта в дереве построения.</summary>
    string name { get; set; }

    /// <summary>Построить объект по его определению.</summary>
    bool Create();
}

public partial interface ksEntityCollection
{
    bool Add(object entity);
}

/// <summary>Эскизы операции (ребра жёсткости).</summary>
public partial interface ksSketchEntityCollection
{
    bool Add(object sketch);
}

public partial interface ksEdgeDefinition
{
    /// <summary>Ребро прямолинейное.</summary>
    bool IsStraight();
}

/// <summary>Определение эскиза.</summary>
public partial interface ksSketchDefinition
{
    /// <summary>Плоскость эскиза (объект модели).</summary>
    bool SetPlane(object plane);

    /// <summary>Открыть эскиз на редактирование: его рисунок (<see cref="ksDocument2D"/>).</summary>
    object? BeginEdit();

    /// <summary>Закрыть редактирование эскиза.</summary>
    bool EndEdit();
}

/// <summary>Плоскость, смещённая от другой.</summary>
public partial interface ksPlaneOffsetDefinition
{
    bool SetPlane(object plane);
    double offset { get; set; }

    /// <summary>Смещение по нормали базовой плоскости (true) или против неё.</summary>
    bool direction { get; set; }
}

/// <summary>Плоскость под углом к другой вокруг оси.</summary>
public partial interface ksPlaneAngleDefinition
{
    bool SetPlane(object plane);
    bool SetAxis(object axis);
    double angle { get; set; }
}

/// <summary>Плоскость через три вершины.</summary>
public partial interface ksPlane3PointsDefinition
{
    /// <summary>Вершина плоскости с номером 1…3.</summary>
    bool SetPoint(int number, object vertex);
}

/// <summary>Выдавливание.</summary>
public partial interface ksBossExtrusionDefinition
{
    short directionType { get; set; }

    /// <summary>Сторона (true — прямая): способ конца, глубина, уклон и его направление.</summary>
    bool SetSideParam(bool forward, short endType, double depth, double draftValue, bool draftOutward);

    /// <summary>Объект, до которого идёт сторона (грань).</summary>
    bool SetDepthObject(bool forward, object obj);

    /// <summary>Тонкая стенка: включена, тип, толщина по нормали и против неё.</summary>
    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);

    bool SetSketch(object sketch);
}

/// <summary>Вырез выдавливанием.</summary>
public partial interface ksCutExtrusionDefinition
{
    short directionType { get; set; }

    bool SetSideParam(bool forward, short endType, double depth, double draftValue, bool draftOutward);

    bool SetDepthObject(bool forward, object obj);

    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);

    bool SetSketch(object sketch);
}

/// <summary>Вращение.</summary>
public partial interface ksBossRotatedDefinition
{
    short directionType { get; set; }

    /// <summary>Тороидальная форма (для незамкнутого контура).</summary>
    bool toroidShapeType { get; set; }

    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);

    /// <summary>Угол стороны (true — прямая).</summary>
    bool SetSideParam(bool forward, double angle);

    bool SetSketch(object sketch);
}

/// <summary>Вырез вращением.</summary>
public partial interface ksCutRotatedDefinition
{
    short directionType { get; set; }

    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);

    bool SetSideParam(bool forward, double angle);

    bool SetSketch(object sketch);
}

/// <summary>Скругление рёбер.</summary>
public partial interface ksFilletDefinition
{
    double radius { get; set; }

    /// <summary>Продолжать по касательным рёбрам.</summary>
    bool tangent { get; set; }

    /// <summary>Рёбра (<see cref="ksEntityCollection"/>).</summary>
    object? array();
}

/// <summary>Фаска рёбер.</summary>
public partial interface ksChamferDefinition
{
    bool tangent { get; set; }

    /// <summary>Фаска по двум катетам (true) и их длины.</summary>
    bool SetChamferParam(bool byTwoSides, double distance1, double distance2);

    object? array();
}

/// <summary>Оболочка (тонкостенная деталь).</summary>
public partial interface ksThinDefinition
{
    /// <summary>Удаляемые грани (<see cref="ksEntityCollection"/>).</summary>
    object? array();

    /// <summary>Направление и толщины стенки по двум сторонам.</summary>
    bool SetSideParam(bool side, bool thin1, bool thin2, double value1, double value2);
}

/// <summary>Уклон граней (первая форма).</summary>
public partial interface ksDraftDefinition
{
    /// <summary>Грани уклона (<see cref="ksEntityCollection"/>).</summary>
    object? Array();

    bool SetDraftParam(bool ByNormal, bool Conical, double Angle, bool DraftOutward, bool ButtonHandle);

    /// <summary>Нейтральная плоскость.</summary>
    bool SetPlane(object plane);
}

/// <summary>Ребро жёсткости.</summary>
public partial interface ksRibDefinition
{
    bool SetDirectionType(short type);
    double angle { get; set; }
    double draftAngle { get; set; }

    /// <summary>Симметрично, сторона, толщина.</summary>
    bool SetSideParameters(bool symmetric, bool sideType, double depth);

    /// <summary>Эскизы ребра (<see cref="ksSketchEntityCollection"/>).</summary>
    object? SketchArray();

    bool SetSketch(object sketch);

    /// <summary>Номер контура эскиза.</summary>
    int index { get; set; }

    /// <summary>Сторона эскиза (SketchGeometry.RibSide).</summary>
    short side { get; set; }

    bool SetThinParam(short thinType, double normalThickness, double reverseThickness);
}

/// <summary>Оболочка.</summary>
public partial interface ksShellDefinition
{
    /// <summary>Удаляемые грани (<see cref="ksEntityCollection"/>).</summary>
    object? FaceArray();
    double thickness { get; set; }

    /// <summary>true — стенка внутрь, false — наружу.</summary>
    bool thinType { get; set; }
}

/// <summary>Уклон граней.</summary>
public partial interface ksInclineDefinition
{
    object? FaceArray();
    bool SetPlane(object plane);
    double angle { get; set; }

    /// <summary>true — наружу, false — внутрь.</summary>
    bool direction { get; set; }
}

/// <summary>Кинематическая операция.</summary>
public partial interface ksBossEvolutionDefinition
{
    bool SetSketch(object sketch);

    /// <summary>Траектория (<see cref="ksEntityCollection"/>).</summary>
    object? PathPartArray();
    short sketchShiftType { get; set; }
    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);
}

/// <summary>Кинематический вырез.</summary>
public partial interface ksCutEvolutionDefinition
{
    bool cut { get; set; }
    bool SetSketch(object sketch);
    object? PathPartArray();
    short sketchShiftType { get; set; }
    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);
}

/// <summary>Операция по сечениям.</summary>
public partial interface ksBossLoftDefinition
{
    /// <summary>Сечения (<see cref="ksEntityCollection"/>) по порядку.</summary>
    object? Sketchs();

    /// <summary>Замкнутая траектория, флаги построения.</summary>
    bool SetLoftParam(bool closed, bool flipVertex, bool autoPath);
    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);
}

/// <summary>Вырез по сечениям.</summary>
public partial interface ksCutLoftDefinition
{
    bool cut { get; set; }
    object? Sketchs();
    bool SetLoftParam(bool closed, bool flipVertex, bool autoPath);
    bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness);
}

/// <summary>Массив по сетке (первая форма).</summary>
public partial interface ksLinearPatternDefinition
{
    bool SetDirectionParam(bool geometric, short axisType, short directionType);
    bool SetInstanceParam(int countInstance, double step);

    /// <summary>Копируемые операции (<see cref="ksEntityCollection"/>).</summary>
    object? GetOperationArray();
}

/// <summary>Массив по концентрической сетке (первая форма).</summary>
public partial interface ksCircularPatternDefinition
{
    bool pattern1d { get; set; }
    bool SetDirectionParam(bool reverse, bool geometric, double ang, short axis);
    bool SetInstanceParam(int numberIn1, double step1);
    object? GetOperationArray();
}

/// <summary>Зеркальная копия операций (первая форма).</summary>
public partial interface ksMirrorDefinition
{
    short plane { get; set; }

    /// <summary>Копировать и исходные операции.</summary>
    bool srcCopyOperation { get; set; }
    object? GetOperationArray();
}

/// <summary>Зеркальное отражение детали (первая форма).</summary>
public partial interface ksMirrorPartDefinition
{
    short plane { get; set; }

    /// <summary>Какие элементы отражать.</summary>
    bool SetElementsArray(short elements);
}

/// <summary>Массив по сетке.</summary>
public partial interface ksMeshCopyDefinition
{
    bool SetAxis1(object axis);

    /// <summary>Первое направление: вдоль оси (true) или против неё, угол, число копий, шаг, шаг — на всю длину.</summary>
    bool SetCopyParamAlongAxis(bool along, double angle, int count, double step, bool factor);
    int count2 { get; set; }

    /// <summary>Геометрический массив (копируется геометрия, а не операции).</summary>
    bool geomArray { get; set; }
    object? OperationArray();
}

/// <summary>Массив по концентрической сетке.</summary>
public partial interface ksCircularCopyDefinition
{
    bool SetAxis(object axis);
    int count1 { get; set; }
    double step1 { get; set; }
    bool factor1 { get; set; }
    int count2 { get; set; }
    double step2 { get; set; }
    bool factor2 { get; set; }

    /// <summary>Обратное направление вращения.</summary>
    bool inverce { get; set; }
    bool geomArray { get; set; }
    object? GetOperationArray();
}

/// <summary>Зеркальная копия операций.</summary>
public partial interface ksMirrorCopyDefinition
{
    bool SetPlane(object plane);
    object? GetOperationArray();
}

/// <summary>Зеркальное отражение всего тела.</summary>
public partial interface ksMirrorCopyAllDefinition
{
    bool SetPlane(object plane);
}

public partial interface ksDocument2D
{
    /// <summary>Ссылка API5 на документ.</summary>
    int reference { get; }

    bool ksCreateDocument(ksDocumentParam param);
    bool ksSaveDocument(string fileName);
    bool ksCloseDocument();

    /// <summary>Начать группу (0 — новая); ссылка на группу.</summary>
    int ksNewGroup(short type);

    /// <summary>Закончить группу.</summary>
    int ksEndGroup();

    /// <summary>Вставка фрагментов (<see cref="ksFragment"/>).</summary>
    object? GetFragment();

    int ksTextEx(ksTextParam param, int align);
    double ksGetTextLengthFromReference(int reference);

    /// <summary>Перевести надпись в кривые; ссылка на группу кривых (0 — не переведена).</summary>
    int ksConvertTextToCurve(int reference);

    int ksPoint(double x, double y, int style);
    int ksLineSeg(double x1, double y1, double x2, double y2, int style);
    int ksCircle(double xc, double yc, double radius, int style);

    /// <summary>Дуга по центру, радиусу и углам (градусы); направление +1 — против часовой, −1 — по ней.</summary>
    int ksArcByAngle(double xc, double yc, double radius, double angle1, double angle2, short direction, int style);
    int ksArcBy3Points(double x1, double y1, double x2, double y2, double x3, double y3, int style);
    int ksEllipse(ksEllipseParam param);
    int ksRegularPolygon(ksRegularPolygonParam param);

    /// <summary>Начать сплайн NURBS заданного порядка; точки — <see cref="ksNurbsPoint"/>, конец — <see cref="ksEndObj"/>.</summary>
    int ksNurbs(short order, bool closed, int style);
    int ksNurbsPoint(double x, double y, double weight);

    /// <summary>Закончить составной объект; ссылка на него.</summary>
    int ksEndObj();

    /// <summary>Ссылки объектов рисунка заданного типа (0 — все): массив int.</summary>
    object? ksObjectsOfType(int objType);

    /// <summary>Удалить объект по ссылке; 0 — не удалён.</summary>
    int ksDeleteObj(int reference);

    /// <summary>Габарит объекта или группы по ссылке; false — габарита нет.</summary>
    bool ksGetObjGabarit(int reference, out double x1, out double y1, out double x2, out double y2);
}

/// <summary>Параметры создаваемого 2D-документа.</summary>
public partial interface ksDocumentParam
{
    bool Init();
    short type { get; set; }

    /// <summary>1 — невидимый режим.</summary>
    short regime { get; set; }
}

/// <summary>Вставка фрагментов в графический документ.</summary>
public partial interface ksFragment
{
    /// <summary>Вчитать содержимое файла россыпью; 0 — не вчитано.</summary>
    int ksReadFragment(string fileName, bool insertAsGroup, ksPlacementParam placement);

    /// <summary>Определение вставки из файла с именем и типом вставки; 0 — не создано.</summary>
    int ksFragmentDefinition(string fileName, string name, short insertionType);

    /// <summary>Вставка по определению; 0 — не вставлено.</summary>
    int ksInsertFragment(int definition, bool insertAsGroup, ksPlacementParam placement);
}

/// <summary>Положение вставки.</summary>
public partial interface ksPlacementParam
{
    bool Init();
    double xBase { get; set; }
    double yBase { get; set; }
    double angle { get; set; }
    double scale_ { get; set; }
}

/// <summary>Параметры надписи.</summary>
public partial interface ksTextParam
{
    bool Init();

    /// <summary>Абзац (<see cref="ksParagraphParam"/>).</summary>
    object? GetParagraphParam();
    bool SetParagraphParam(object paragraph);

    /// <summary>Строки (<see cref="ksDynamicArray"/> из <see cref="ksTextLineParam"/>).</summary>
    bool SetTextLineArr(object lines);
}

/// <summary>Абзац надписи.</summary>
public partial interface ksParagraphParam
{
    bool Init();
    double x { get; set; }
    double y { get; set; }
    double ang { get; set; }
    double height { get; set; }
    double width { get; set; }
}

/// <summary>Кусок строки надписи.</summary>
public partial interface ksTextItemParam
{
    bool Init();
    short type { get; set; }
    string s { get; set; }

    /// <summary>Шрифт (<see cref="ksTextItemFont"/>).</summary>
    object? GetItemFont();
    bool SetItemFont(object font);
}

/// <summary>Шрифт куска строки.</summary>
public partial interface ksTextItemFont
{
    bool Init();
    string fontName { get; set; }
    double height { get; set; }

    /// <summary>Коэффициент ширины символов.</summary>
    double ksu { get; set; }

    /// <summary>Битовые признаки начертания (курсив, полужирный).</summary>
    int bitVector { get; set; }
}

/// <summary>Строка надписи.</summary>
public partial interface ksTextLineParam
{
    bool Init();
    int style { get; set; }

    /// <summary>Куски строки (<see cref="ksDynamicArray"/> из <see cref="ksTextItemParam"/>).</summary>
    bool SetTextItemArr(object items);
}

/// <summary>Динамический массив структур.</summary>
public partial interface ksDynamicArray
{
    /// <summary>Добавить элемент на место <paramref name="index"/> (−1 — в конец).</summary>
    int ksAddArrayItem(int index, object item);

    /// <summary>Освободить содержимое массива.</summary>
    int ksDeleteArray();
}

/// <summary>Параметры эллипса.</summary>
public partial interface ksEllipseParam
{
    bool Init();
    double xc { get; set; }
    double yc { get; set; }

    /// <summary>Большая полуось.</summary>
    double A { get; set; }

    /// <summary>Малая полуось.</summary>
    double B { get; set; }
    double angle { get; set; }
    int style { get; set; }
}

/// <summary>Параметры правильного многоугольника.</summary>
public partial interface ksRegularPolygonParam
{
    bool Init();
    int count { get; set; }
    double xc { get; set; }
    double yc { get; set; }
    double radius { get; set; }
    double ang { get; set; }

    /// <summary>true — многоугольник описан вокруг окружности radius, false — вписан в неё (SketchGeometry.PolygonDescribe).</summary>
    bool describe { get; set; }
    int style { get; set; }
}

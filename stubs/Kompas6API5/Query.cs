// Заглушка интероп-сборки Kompas6API5, часть осмотра модели (src/Query): грани, рёбра, поверхности, тела,
// триангуляция, МЦХ и измеритель. Только члены, которые вызывает src; написана по вызывающему коду, а не по
// сборке производителя.
namespace Kompas6API5;

public partial interface ksPart
{
    /// <summary>Обозначение компонента.</summary>
    string marking { get; }

    /// <summary>Переменные детали (<see cref="ksVariableCollection"/>).</summary>
    object? VariableCollection();

    /// <summary>Объект по умолчанию (<see cref="ksEntity"/>): базовая плоскость, ось или начало координат заданного типа.</summary>
    object? GetDefaultEntity(short objType);

    /// <summary>Измеритель расстояния между объектами детали (<see cref="ksMeasurer"/>).</summary>
    object? GetMeasurer();
}

/// <summary>Массо-центровочные характеристики: объём, масса, площадь, центр масс, моменты инерции и главные оси.</summary>
public partial interface ksMassInertiaParam
{
    /// <summary>Масса.</summary>
    double m { get; }

    /// <summary>Площадь поверхности.</summary>
    double F { get; }

    double xc { get; }
    double yc { get; }
    double zc { get; }

    /// <summary>Центральные осевые моменты инерции (оси через центр масс параллельны мировым).</summary>
    double jx { get; }
    double jy { get; }
    double jz { get; }

    /// <summary>Центральные центробежные моменты инерции.</summary>
    double jxy { get; }
    double jxz { get; }
    double jyz { get; }

    /// <summary>Моменты инерции относительно мировых осей через начало координат.</summary>
    double lx { get; }
    double ly { get; }
    double lz { get; }

    /// <summary>Главные центральные моменты инерции.</summary>
    double jx0 { get; }
    double jy0 { get; }
    double jz0 { get; }

    /// <summary>Радиус инерции.</summary>
    double r { get; }

    /// <summary>Направление первой главной оси; false — не вычислено.</summary>
    bool GetAxisX(out double x, out double y, out double z);

    /// <summary>Направление второй главной оси; false — не вычислено.</summary>
    bool GetAxisY(out double x, out double y, out double z);

    /// <summary>Направление третьей главной оси; false — не вычислено.</summary>
    bool GetAxisZ(out double x, out double y, out double z);
}

public partial interface ksEntity
{
    /// <summary>Определение объекта: грань (<see cref="ksFaceDefinition"/>), ребро, вершина, операция.</summary>
    object? GetDefinition();
}

public partial interface ksFeature
{
    /// <summary>Элемент исключён из расчёта; запись исключает его (true) или возвращает в расчёт.</summary>
    bool excluded { get; set; }
}

/// <summary>Грань.</summary>
public partial interface ksFaceDefinition
{
    bool IsPlanar();
    bool IsCylinder();
    bool IsCone();
    bool IsSphere();
    bool IsTorus();
    bool IsNurbsSurface();

    /// <summary>Поверхность грани (<see cref="ksSurface"/>).</summary>
    object? GetSurface();

    /// <summary>Триангуляция грани (<see cref="ksTessellation"/>).</summary>
    object? GetTessellation();

    /// <summary>Нормаль грани совпадает с нормалью поверхности (true) или обратна ей.</summary>
    bool normalOrientation { get; }

    /// <summary>Площадь в единицах <paramref name="units"/> (1 — миллиметры).</summary>
    double GetArea(uint units);

    /// <summary>Рёбра грани (<see cref="ksEdgeCollection"/>).</summary>
    object? EdgeCollection();

    /// <summary>Высота и радиус цилиндрической грани; false — грань не цилиндр.</summary>
    bool GetCylinderParam(out double height, out double radius);
}

/// <summary>Ребро.</summary>
public partial interface ksEdgeDefinition
{
    bool IsLineSeg();
    bool IsCircle();
    bool IsArc();
    bool IsEllipseArc();
    bool IsEllipse();
    bool IsNurbs();

    /// <summary>Длина в единицах <paramref name="units"/> (1 — миллиметры).</summary>
    double GetLength(uint units);

    /// <summary>Кривая ребра (<see cref="ksCurve3D"/>).</summary>
    object? GetCurve3D();

    /// <summary>Начальная (true) или конечная вершина (<see cref="ksVertexDefinition"/>); у замкнутого ребра — нет.</summary>
    object? GetVertex(bool start);

    /// <summary>Смежная грань с одной (true) или с другой стороны (<see cref="ksFaceDefinition"/>).</summary>
    object? GetAdjacentFace(bool first);
}

/// <summary>Рёбра грани.</summary>
public partial interface ksEdgeCollection
{
    int GetCount();

    /// <summary>Ребро (<see cref="ksEdgeDefinition"/>) по номеру.</summary>
    object? GetByIndex(int index);
}

/// <summary>Вершина.</summary>
public partial interface ksVertexDefinition
{
    bool GetPoint(out double x, out double y, out double z);
}

/// <summary>Кривая в пространстве.</summary>
public partial interface ksCurve3D
{
    double GetParamMin();
    double GetParamMax();

    /// <summary>Точка кривой при параметре <paramref name="t"/>.</summary>
    bool GetPoint(double t, out double x, out double y, out double z);

    /// <summary>Параметры кривой: окружность (<see cref="ksCircle3dParam"/>), дуга (<see cref="ksArc3dParam"/>) и т. д.</summary>
    object? GetCurveParam();
}

/// <summary>Параметры окружности в пространстве.</summary>
public partial interface ksCircle3dParam
{
    double radius { get; }

    /// <summary>Система координат окружности (<see cref="ksPlacement"/>): начало в центре, ось Z — нормаль.</summary>
    object? GetPlacement();
}

/// <summary>Параметры дуги в пространстве.</summary>
public partial interface ksArc3dParam
{
    double radius { get; }

    /// <summary>Система координат дуги (<see cref="ksPlacement"/>).</summary>
    object? GetPlacement();
}

/// <summary>Поверхность грани: параметрическая область (u, v), точки и нормали.</summary>
public partial interface ksSurface
{
    double GetParamUMin();
    double GetParamUMax();
    double GetParamVMin();
    double GetParamVMax();

    /// <summary>Нормаль поверхности в точке (u, v).</summary>
    bool GetNormal(double u, double v, out double x, out double y, out double z);

    /// <summary>Точка поверхности при (u, v).</summary>
    bool GetPoint(double u, double v, out double x, out double y, out double z);

    /// <summary>Проекция точки на поверхность: параметры (u, v) ближайшей точки.</summary>
    bool NearPointProjection(double x, double y, double z, out double u, out double v, bool onlyInside);

    bool IsCylinder();
    bool IsCone();
    bool IsTorus();
    bool IsSphere();

    /// <summary>Параметры поверхности: цилиндр (<see cref="ksCylinderParam"/>), сфера, конус, тор.</summary>
    object? GetSurfaceParam();
}

/// <summary>Параметры цилиндрической поверхности.</summary>
public partial interface ksCylinderParam
{
    double radius { get; }

    /// <summary>Система координат цилиндра (<see cref="ksPlacement"/>): ось Z — ось цилиндра.</summary>
    object? GetPlacement();
}

/// <summary>Параметры сферической поверхности.</summary>
public partial interface ksSphereParam
{
    double radius { get; }
}

/// <summary>Параметры конической поверхности.</summary>
public partial interface ksConeParam
{
    /// <summary>Система координат конуса (<see cref="ksPlacement"/>): ось Z — ось конуса.</summary>
    object? GetPlacement();
}

/// <summary>Параметры тороидальной поверхности.</summary>
public partial interface ksTorusParam
{
    /// <summary>Система координат тора (<see cref="ksPlacement"/>): ось Z — ось тора.</summary>
    object? GetPlacement();
}

/// <summary>Локальная система координат: начало и оси.</summary>
public partial interface ksPlacement
{
    bool GetOrigin(out double x, out double y, out double z);

    /// <summary>Направление оси системы координат; ось задаётся типом трёхмерного объекта (ось X, Y или Z).</summary>
    bool GetVector(short axisType, out double x, out double y, out double z);
}

/// <summary>
/// Триангуляция грани. Точки и треугольники читаются поздним связыванием: метод GetFacetPoints(out double[]
/// точки x, y, z подряд, out int[] индексы вершин по три на треугольник) → bool у объекта триангуляции.
/// </summary>
public partial interface ksTessellation
{
    /// <summary>Пересчитать триангуляцию.</summary>
    bool refresh();
}

/// <summary>Тело детали.</summary>
public partial interface ksBody
{
    /// <summary>Тело твёрдое (false — поверхностное, лист).</summary>
    bool IsSolid();

    /// <summary>Габарит тела: два угла; false — габарит не прочитан.</summary>
    bool GetGabarit(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);

    /// <summary>Грани тела (<see cref="ksFaceCollection"/>).</summary>
    object? FaceCollection();
}

/// <summary>Грани тела.</summary>
public partial interface ksFaceCollection
{
    int GetCount();

    /// <summary>Грань (<see cref="ksFaceDefinition"/>) по номеру.</summary>
    object? GetByIndex(int index);
}

/// <summary>Измеритель API5: минимальное расстояние между двумя объектами детали, его точки и взаимное положение.</summary>
public partial interface ksMeasurer
{
    /// <summary>Первый объект (<see cref="ksEntity"/>).</summary>
    object? object1 { get; set; }

    /// <summary>Второй объект (<see cref="ksEntity"/>).</summary>
    object? object2 { get; set; }

    /// <summary>Измерить; false — пару измерить не удалось.</summary>
    bool Calc();

    /// <summary>Минимальное расстояние, мм.</summary>
    double distance { get; }

    /// <summary>Код взаимного положения: 1–4 оси, 5–8 ось и поверхность, 9–11 поверхности, 12–13 центры; 0 — не определено.</summary>
    int relation { get; }

    /// <summary>Ближайшие точки на первом и втором объекте; false — точки не определены.</summary>
    bool GetMinPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);
}

public partial interface ksBossExtrusionDefinition
{
    /// <summary>Сторона (true — прямая): способ конца, глубина, уклон и его направление; false — не прочитана.</summary>
    bool GetSideParam(bool forward, out short endType, out double depth, out double draftValue, out bool draftOutward);
}

public partial interface ksCutExtrusionDefinition
{
    /// <summary>Сторона (true — прямая): способ конца, глубина, уклон и его направление; false — не прочитана.</summary>
    bool GetSideParam(bool forward, out short endType, out double depth, out double draftValue, out bool draftOutward);
}

public partial interface ksChamferDefinition
{
    /// <summary>Фаска по двум катетам (true) и их длины; false — не прочитана.</summary>
    bool GetChamferParam(out bool byTwoSides, out double distance1, out double distance2);
}

/// <summary>Условное изображение резьбы.</summary>
public partial interface ksThreadDefinition
{
    /// <summary>Номинальный диаметр, мм.</summary>
    double dr { get; }

    /// <summary>Шаг, мм.</summary>
    double p { get; }

    /// <summary>Длина, мм.</summary>
    double length { get; }

    /// <summary>Резьба наружная (true) или внутренняя.</summary>
    bool outside { get; }
}

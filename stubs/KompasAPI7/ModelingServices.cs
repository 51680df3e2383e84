// Заглушка интероп-сборки KompasAPI7, часть отверстий, элементарных тел и резьб (src/Modeling: HoleService,
// PrimitiveService, ThreadService; элементарные тела читает и src/Query): только члены, которые вызывает src.
// Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants3D;

namespace KompasAPI7;

public partial interface IApplication
{
    /// <summary>Настройки системы (<see cref="ISystemSettings"/>).</summary>
    object? SystemSettings { get; }
}

public partial interface IModelContainer
{
    /// <summary>Точки модели.</summary>
    Points3D? Points3D { get; }

    /// <summary>Отверстия модели.</summary>
    Holes3D? Holes3D { get; }

    /// <summary>Элементарные тела модели (<see cref="IElementaryBodies"/>).</summary>
    ElementaryBodies? ElementaryBodies { get; }
}

/// <summary>Точки модели.</summary>
public partial interface Points3D
{
    /// <summary>Новая точка; строится по <see cref="IPoint3D.Update"/>.</summary>
    IPoint3D? Add();
}

/// <summary>Точка модели.</summary>
public partial interface IPoint3D : IModelObject
{
    ksPoint3DTypeEnum ParameterType { get; set; }
    double X { get; set; }
    double Y { get; set; }
    double Z { get; set; }

    /// <summary>Узел дерева построения точки.</summary>
    IFeature7? Owner { get; }
}

/// <summary>Отверстия модели.</summary>
public partial interface Holes3D
{
    /// <summary>Новое отверстие; строится по <see cref="IHole3D.Update"/>.</summary>
    IHole3D? Add();
}

/// <summary>Отверстие (тот же объект — <see cref="IHoleDisposal"/>).</summary>
public partial interface IHole3D : IModelObject
{
    ksHoleTypeEnum HoleType { get; set; }
    double Diameter { get; set; }
    ksDepthTypeEnum DepthType { get; set; }
    double Depth { get; set; }
    ksEndFaceTypeEnum EndFaceType { get; set; }

    /// <summary>Показывать ось.</summary>
    bool Axis { get; set; }

    /// <summary>Показывать изображение резьбы.</summary>
    bool ShowThread { get; set; }

    /// <summary>Параметры по типу отверстия: <see cref="ISpotfacingHoleParameters"/>,
    /// <see cref="ICountersinkHoleParameters"/> или <see cref="IConicHoleParameters"/>.</summary>
    object? HoleParameters { get; }

    /// <summary>Узел дерева построения отверстия.</summary>
    IFeature7? Owner { get; }
}

/// <summary>Размещение отверстия: грань, точка и направление.</summary>
public partial interface IHoleDisposal
{
    /// <summary>Грань, на которой стоит отверстие.</summary>
    IModelObject? BaseSurface { get; set; }

    /// <summary>Ось отверстия — по нормали к грани.</summary>
    bool Perpendicular { get; set; }

    /// <summary>Точка размещения.</summary>
    IModelObject? AssociationVertex { get; set; }

    /// <summary>Направление вдоль нормали.</summary>
    bool Direction { get; set; }
}

/// <summary>Цековка отверстия.</summary>
public partial interface ISpotfacingHoleParameters
{
    double SpotfacingDiameter { get; set; }
    double SpotfacingDepth { get; set; }
}

/// <summary>Зенковка отверстия.</summary>
public partial interface ICountersinkHoleParameters
{
    ksCountersinkTypeEnum CountersinkType { get; set; }
    double CountersinkDiameter { get; set; }

    /// <summary>Угол зенковки, градусы.</summary>
    double CountersinkAngle { get; set; }
}

/// <summary>Конусность отверстия.</summary>
public partial interface IConicHoleParameters
{
    ksConicTypeEnum ConicType { get; set; }

    /// <summary>Угол конуса, градусы.</summary>
    double ConicAngle { get; set; }
}

/// <summary>Элементарные тела модели.</summary>
public partial interface IElementaryBodies
{
    int Count { get; }

    /// <summary>Тело по номеру с 0 (<see cref="IElementaryBody"/>).</summary>
    object? this[int index] { get; }

    /// <summary>Новое тело вида <paramref name="type"/> (<c>ko_E_BLOCK</c> …); строится по Update.</summary>
    ElementaryBody? Add(ksObj3dTypeEnum type);
}

/// <summary>Элементарные тела модели (коклассовый интерфейс).</summary>
public partial interface ElementaryBodies : IElementaryBodies
{
}

/// <summary>Элементарное тело (тот же объект — интерфейс его вида:
/// <see cref="IBlockBySizes"/>, <see cref="ICylinder"/>, <see cref="ISphere"/>, <see cref="IConeByHeight"/>).</summary>
public partial interface IElementaryBody : IModelObject
{
    ksOperationResultEnum OperationResult { get; set; }

    /// <summary>Узел дерева построения тела.</summary>
    IFeature7? Owner { get; }

    /// <summary>Локальная система координат тела.</summary>
    ILocalCoordinateSystem? Position { get; }
}

/// <summary>Элементарное тело (коклассовый интерфейс).</summary>
public partial interface ElementaryBody : IElementaryBody
{
}

public partial interface ILocalCoordinateSystem
{
    ksOrientationTypeEnum OrientationType { get; set; }

    /// <summary>Параметры ориентации по <see cref="OrientationType"/> (<see cref="ILocalCSAxesDirectionParam"/>).</summary>
    object? LocalCSParameters { get; }
}

/// <summary>Ориентация ЛСК направлениями осей.</summary>
public partial interface ILocalCSAxesDirectionParam
{
    /// <summary>Ведущая ось ЛСК.</summary>
    ksObj3dTypeEnum LeadAxis { get; set; }

    /// <summary>Направить ось <paramref name="axis"/> по объекту модели; false — не принят.</summary>
    bool SetDirectingObject(ksObj3dTypeEnum axis, object directingObject);
}

/// <summary>Блок по размерам.</summary>
public partial interface IBlockBySizes
{
    ksBlockPositionTypeEnum BlockPosition { get; set; }
    double Length { get; set; }
    double Width { get; set; }

    /// <summary>Высота в направлении: <c>Height[forward]</c> рядом с <see cref="get_Height"/>.</summary>
    IndexedProperty<bool, double> Height => new(get_Height, set_Height);
    double get_Height(bool forward);
    void set_Height(bool forward, double value);

    bool LengthDirection { get; set; }
    bool WidthDirection { get; set; }
    ksDirectionTypeEnum HeightDirection { get; set; }
    bool ForwardDirection { get; set; }

    /// <summary>Способ задания высоты: <c>HeightType[forward]</c> рядом с <see cref="get_HeightType"/>.</summary>
    IndexedProperty<bool, ksEndTypeEnum> HeightType => new(get_HeightType, set_HeightType);
    ksEndTypeEnum get_HeightType(bool forward);
    void set_HeightType(bool forward, ksEndTypeEnum value);
}

/// <summary>Цилиндр.</summary>
public partial interface ICylinder
{
    double Diameter { get; set; }

    /// <summary>Высота в направлении: <c>Height[forward]</c> рядом с <see cref="get_Height"/>.</summary>
    IndexedProperty<bool, double> Height => new(get_Height, set_Height);
    double get_Height(bool forward);
    void set_Height(bool forward, double value);

    ksDirectionTypeEnum HeightDirection { get; set; }
    bool ForwardDirection { get; set; }

    /// <summary>Способ задания высоты: <c>HeightType[forward]</c> рядом с <see cref="get_HeightType"/>.</summary>
    IndexedProperty<bool, ksEndTypeEnum> HeightType => new(get_HeightType, set_HeightType);
    ksEndTypeEnum get_HeightType(bool forward);
    void set_HeightType(bool forward, ksEndTypeEnum value);
}

/// <summary>Сфера.</summary>
public partial interface ISphere
{
    double Diameter { get; set; }
}

/// <summary>Конус по высоте.</summary>
public partial interface IConeByHeight
{
    double BaseDiameter { get; set; }

    /// <summary>Диаметр вершины: <c>Diameter[forward]</c> рядом с <see cref="get_Diameter"/>.</summary>
    IndexedProperty<bool, double> Diameter => new(get_Diameter, set_Diameter);
    double get_Diameter(bool forward);
    void set_Diameter(bool forward, double value);

    /// <summary>Высота в направлении: <c>Height[forward]</c> рядом с <see cref="get_Height"/>.</summary>
    IndexedProperty<bool, double> Height => new(get_Height, set_Height);
    double get_Height(bool forward);
    void set_Height(bool forward, double value);

    ksDirectionTypeEnum ConeDirection { get; set; }
    bool ForwardDirection { get; set; }

    /// <summary>Способ задания высоты: <c>HeightType[forward]</c> рядом с <see cref="get_HeightType"/>.</summary>
    IndexedProperty<bool, ksEndTypeEnum> HeightType => new(get_HeightType, set_HeightType);
    ksEndTypeEnum get_HeightType(bool forward);
    void set_HeightType(bool forward, ksEndTypeEnum value);
}

/// <summary>Обозначения модели (та же деталь, что <see cref="IPart7"/>).</summary>
public partial interface ISymbols3DContainer
{
    /// <summary>Резьбы (<see cref="IThreads"/>).</summary>
    object? Threads { get; }
}

/// <summary>Резьбы модели.</summary>
public partial interface IThreads
{
    /// <summary>Новая резьба; строится по <see cref="IThread.Update"/>.</summary>
    IThread? Add();
}

/// <summary>Модельная резьба (тот же объект — <see cref="IThreadsParameters"/>).</summary>
public partial interface IThread : IModelObject
{
    /// <summary>Цилиндрическая грань под резьбу.</summary>
    IModelObject? BaseObject { get; set; }

    bool AutoDiameter { get; set; }

    /// <summary>Длина по грани (имя — как в интерфейсе).</summary>
    bool AutoLenght { get; set; }

    bool LeftThread { get; set; }

    /// <summary>Длина резьбы (имя — как в интерфейсе).</summary>
    double Lenght { get; set; }

    /// <summary>Концы оси резьбы; false — не прочитаны.</summary>
    bool GetLimitPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);

    /// <summary>Узел дерева построения резьбы.</summary>
    IFeature7? Owner { get; }
}

/// <summary>Параметры резьбы.</summary>
public partial interface IThreadsParameters
{
    /// <summary>Резьба внутренняя (грань — отверстие).</summary>
    bool Internal { get; }

    /// <summary>Коэффициент k внутренней резьбы: номинал = Ø отверстия + k·P.</summary>
    double InternalDiameterCoefficient { get; }

    /// <summary>Взять диаметр и шаг из таблицы <paramref name="table"/>; false — сочетания там нет.</summary>
    bool Init(string table, double diameter, double pitch);

    double Diameter { get; set; }
    double Pitch { get; set; }

    /// <summary>Условное обозначение.</summary>
    string Designation { get; }

    /// <summary>Стандарт.</summary>
    string Standard { get; }
}

/// <summary>Настройки системы.</summary>
public partial interface ISystemSettings
{
    /// <summary>Список таблиц резьб (<see cref="ILibArraySettings"/>).</summary>
    object? StandardsThreadsListSettings { get; }

    /// <summary>Таблица резьб по имени (<see cref="IThreadPattern"/>).</summary>
    object? get_ThreadPattern(string name);
}

/// <summary>Список библиотек (таблиц).</summary>
public partial interface ILibArraySettings
{
    int LibraryCount { get; }

    /// <summary>Имя таблицы по номеру; <paramref name="ok"/> — прочитано.</summary>
    string? GetLibrary(int index, ref bool ok);
}

/// <summary>Таблица резьб.</summary>
public partial interface IThreadPattern
{
    /// <summary>Номиналы таблицы: массив double.</summary>
    object? SelectDiameters();

    /// <summary>Шаги для номинала: массив double.</summary>
    object? SelectP(double diameter);

    /// <summary>Параметры сочетания номинала и шага; пусто — сочетания в таблице нет.</summary>
    string? SelectParameters(double diameter, double pitch, ref double angle, ref double profileK, ref double shrink);
}

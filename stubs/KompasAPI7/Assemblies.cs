// Заглушка интероп-сборки KompasAPI7, часть сборок (src/Assemblies): только члены, которые вызывает src.
// Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants;
using Kompas6Constants3D;

namespace KompasAPI7;

/// <summary>Любой объект API7: у каждого есть свой идентификатор.</summary>
public partial interface IKompasAPIObject
{
    /// <summary>Идентификатор объекта; 0 — не прочитан.</summary>
    int Reference { get; }
}

public partial interface IKompasDocument : IKompasAPIObject
{
}

/// <summary>Документ: служебные интерфейсы по их типу.</summary>
public partial interface IKompasDocument1
{
    /// <summary>Служебный объект заданного типа (например, параметры вставки компонента).</summary>
    object? GetInterface(KompasAPIObjectTypeEnum type);
}

public partial interface IPart7 : IKompasAPIObject
{
    /// <summary>Перестроить модель компонента; false — не перестроена.</summary>
    bool RebuildModel(bool full);

    /// <summary>Применить изменения положения компонента.</summary>
    void UpdatePlacement(bool updateAll);

    /// <summary>Положение компонента в сборке (<see cref="IPlacement3D"/>).</summary>
    object? Placement { get; }

    /// <summary>Сопряжения сборки (<see cref="IMateConstraints3D"/>).</summary>
    object? MateConstraints { get; }

    /// <summary>Объект по умолчанию: <c>DefaultObject[t]</c> рядом с <see cref="get_DefaultObject"/>.</summary>
    IndexedProperty<ksObj3dTypeEnum, IModelObject?> DefaultObject => new(get_DefaultObject);

    /// <summary>Плоскость, ось или начало координат компонента.</summary>
    IModelObject? get_DefaultObject(ksObj3dTypeEnum type);

    /// <summary>Перевести точку компонента <paramref name="part"/> в координаты этого компонента (на месте).</summary>
    bool TransformPoint(ref double x, ref double y, ref double z, Part7 part);

    /// <summary>Компонент зафиксирован в сборке.</summary>
    bool Fixed { get; set; }

    /// <summary>Узел дерева построения компонента (<see cref="IFeature7"/>).</summary>
    object Owner { get; }
}

public partial interface IParts7
{
    /// <summary>Компонент по номеру: <c>Part[i]</c> рядом с <see cref="get_Part"/>.</summary>
    IndexedProperty<int, Part7> Part => new(get_Part);

    /// <summary>Вставить компонент из файла; результат — <see cref="IPart7"/> или null.</summary>
    object? AddFromFile(string fileName, bool external, bool redraw);

    /// <summary>Вставить компонент из файла с параметрами вставки (исполнение).</summary>
    object? AddFromFileWithParam(string fileName, object? placement, InsertPartParameters parameters, bool redraw);
}

/// <summary>Параметры вставки компонента.</summary>
public partial interface IInsertPartParameters
{
    /// <summary>Исполнение: номер (int) или полное обозначение (string).</summary>
    object Embodiment { get; set; }
}

/// <summary>Параметры вставки компонента (коклассовый интерфейс).</summary>
public partial interface InsertPartParameters : IInsertPartParameters
{
}

/// <summary>Положение компонента: начало и оси его системы координат.</summary>
public partial interface IPlacement3D
{
    bool SetOrigin(double x, double y, double z);

    /// <summary>Повернуть на <paramref name="angle"/> градусов вокруг оси через точку (x0, y0, z0).</summary>
    bool Rotate(double x0, double y0, double z0, double axisX, double axisY, double axisZ, double angle);

    bool GetOrigin(out double x, out double y, out double z);

    /// <summary>Направление оси <paramref name="axis"/> системы координат компонента.</summary>
    bool GetVector(ksObj3dTypeEnum axis, out double x, out double y, out double z);
}

/// <summary>Сопряжения сборки.</summary>
public partial interface IMateConstraints3D
{
    IMateConstraint3D? Add(MateConstraintType type);

    int Count { get; }

    /// <summary>Сопряжение по номеру: <c>MateConstraint3D[i]</c> рядом с <see cref="get_MateConstraint3D"/>.</summary>
    IndexedProperty<int, object?> MateConstraint3D => new(get_MateConstraint3D);

    /// <summary>Сопряжение по номеру (<see cref="IMateConstraint3D"/>).</summary>
    object? get_MateConstraint3D(int index);
}

/// <summary>Сопряжение сборки.</summary>
public partial interface IMateConstraint3D : IKompasAPIObject
{
    IModelObject BaseObject1 { get; set; }
    IModelObject BaseObject2 { get; set; }
    ksMateConstraintAlignmentEnum Alignment { get; set; }
    double ParamValue { get; set; }
    bool Update();
    bool Valid { get; }
    string Name { get; }
    MateConstraintType ConstraintType { get; }

    /// <summary>Узел дерева построения сопряжения (<see cref="IFeature7"/>).</summary>
    object Owner { get; }
}

public partial interface IFeature7
{
    /// <summary>Удалить узел из дерева построения; false — не удалён.</summary>
    bool Delete();
}

/// <summary>Грань тела.</summary>
public partial interface IFace : IKompasAPIObject
{
    double GetArea(ksLengthUnitsEnum units);
    double Radius { get; }

    /// <summary>Компонент, которому принадлежит грань (<see cref="IPart7"/>).</summary>
    object Part { get; }

    IBody7 Body { get; }
    bool IsPlanar { get; }
    bool IsCylinder { get; }
    bool IsCone { get; }
    bool IsSphere { get; }
    bool IsTorus { get; }
    bool IsNurbsSurface { get; }
}

public partial interface IBody7 : IKompasAPIObject
{
    /// <summary>Пересечение с телом: null — нет, иначе массив (пустой — нет) или объект пересечения.</summary>
    object? CheckIntersectionWithBody(Body7 body, bool checkTangent);
}

/// <summary>Тело (коклассовый интерфейс).</summary>
public partial interface Body7 : IBody7
{
}

/// <summary>Измерения модели (та же деталь, что <see cref="IPart7"/>).</summary>
public partial interface IMeasurementContainer
{
    /// <summary>Проверки столкновений (<see cref="ICollisions"/>).</summary>
    object? Collisions { get; }
}

/// <summary>Проверки столкновений.</summary>
public partial interface ICollisions
{
    ICollision? Add();
}

/// <summary>Проверка столкновения двух наборов компонентов.</summary>
public partial interface ICollision
{
    /// <summary>Первый набор: массив <see cref="IPart7"/>.</summary>
    object Objects1 { get; set; }

    /// <summary>Второй набор: массив <see cref="IPart7"/>.</summary>
    object Objects2 { get; set; }

    ksCollisionRegimeEnum Regime { get; set; }
    bool AssemblyAsOneObject { get; set; }
    bool CheckTangent { get; set; }
    bool CheckGaps { get; set; }
    double GapValue { get; set; }
    bool Update();
    ICollisionResult? CalculateCollisions();
    IFeature7? Owner { get; }
}

/// <summary>Итог проверки столкновения: найденные пересечения и зазоры.</summary>
public partial interface ICollisionResult
{
    int CollisionsCount { get; }

    /// <summary>Величина по номеру: <c>CollisionValue[i]</c> рядом с <see cref="get_CollisionValue"/>.</summary>
    IndexedProperty<int, double> CollisionValue => new(get_CollisionValue);

    /// <summary>Объём пересечения или величина зазора.</summary>
    double get_CollisionValue(int index);

    /// <summary>Конец отрезка зазора на первом (<paramref name="first"/>) или втором наборе; false — это не зазор.</summary>
    bool GetGapPoint(int index, bool first, ref double x, ref double y, ref double z);
}

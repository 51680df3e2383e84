// Заглушка интероп-сборки KompasAPI7, часть правки граней и тел (src/Editing): только члены, которые
// вызывает src. Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants;
using Kompas6Constants3D;

namespace KompasAPI7;

public partial interface IModelObject
{
    /// <summary>Имя объекта в дереве построения.</summary>
    string Name { get; set; }
}

public partial interface IFeature7
{
    /// <summary>Тела результата: массив или перечисление <see cref="IBody7"/>.</summary>
    object ResultBodies { get; }
}

public partial interface IBody7
{
    /// <summary>Габарит тела: два угла; false — габарит не прочитан.</summary>
    bool GetGabarit(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);
}

/// <summary>Операции с поверхностями детали (та же деталь, что <see cref="IPart7"/>).</summary>
public partial interface ISurfaceContainer
{
    FaceMovers? FaceMovers { get; }

    /// <summary>Изменения размера граней (<see cref="IFaceResizers"/>).</summary>
    object? FaceResizers { get; }

    /// <summary>Удаления граней (<see cref="IFaceRemovers"/>).</summary>
    object? FaceRemovers { get; }

    /// <summary>Замены граней (<see cref="IFaceReplacers"/>).</summary>
    object? FaceReplacers { get; }
}

/// <summary>Перемещения граней.</summary>
public partial interface IFaceMovers
{
    FaceMover? Add();
}

/// <summary>Перемещения граней (коклассовый интерфейс).</summary>
public partial interface FaceMovers : IFaceMovers
{
}

/// <summary>Перемещение граней: узел дерева построения.</summary>
public partial interface IFaceMover : IModelObject
{
    /// <summary>Задать грани: массив <see cref="IFace"/>.</summary>
    bool SetFaces(object faces, bool redraw);

    /// <summary>Модуль смещения, мм.</summary>
    double Offset { get; set; }

    /// <summary>Сторона смещения: true — прямое направление.</summary>
    bool Direction { get; set; }

    IFeature7? Owner { get; }
}

/// <summary>Перемещение граней (коклассовый интерфейс).</summary>
public partial interface FaceMover : IFaceMover
{
}

/// <summary>Изменения размера граней.</summary>
public partial interface IFaceResizers
{
    IFaceResizer? Add();
}

/// <summary>Изменение размера граней: узел дерева построения.</summary>
public partial interface IFaceResizer : IModelObject
{
    /// <summary>Грани: массив <see cref="IFace"/>.</summary>
    object Faces { get; set; }

    /// <summary>Что изменяется — выводится из заданных граней.</summary>
    ksFaceResizerTypeEnum FaceResizerType { get; }

    double CylinderDiameter { get; set; }
    double SphereDiameter { get; set; }
    double ConeAngle { get; set; }
    IFeature7? Owner { get; }
}

/// <summary>Удаления граней.</summary>
public partial interface IFaceRemovers
{
    IFaceRemover? Add();
}

/// <summary>Удаление граней: узел дерева построения.</summary>
public partial interface IFaceRemover : IModelObject
{
    /// <summary>Грани: массив <see cref="IFace"/>.</summary>
    object Faces { get; set; }

    /// <summary>Залечить тело на месте удалённых граней.</summary>
    bool SaveBody { get; set; }

    IFeature7? Owner { get; }
}

/// <summary>Замены граней.</summary>
public partial interface IFaceReplacers
{
    IFaceReplacer? Add();
}

/// <summary>Замена граней: узел дерева построения.</summary>
public partial interface IFaceReplacer : IModelObject
{
    /// <summary>Заменяемые грани: массив <see cref="IFace"/>.</summary>
    object BaseObjects { get; set; }

    /// <summary>Цель: массив из одной грани или плоскости.</summary>
    object NewObjects { get; set; }

    /// <summary>Модуль отступа, мм.</summary>
    double Offset { get; set; }

    /// <summary>Сторона отступа.</summary>
    bool OffsetDirection { get; set; }

    /// <summary>У замены есть другое решение.</summary>
    bool IsNextSolutionAvailable { get; }

    IFeature7? Owner { get; }
}

/// <summary>Вспомогательная геометрия детали (та же деталь, что <see cref="IPart7"/>).</summary>
public partial interface IAuxiliaryGeomContainer
{
    /// <summary>Вспомогательные плоскости (<see cref="IPlanes3D"/>).</summary>
    object Planes3D { get; }
}

/// <summary>Вспомогательные плоскости.</summary>
public partial interface IPlanes3D
{
    /// <summary>Новая плоскость заданного вида (например, <see cref="IPlane3DByOffset"/>).</summary>
    object Add(ksObj3dTypeEnum type);
}

/// <summary>Плоскость, смещённая от базовой.</summary>
public partial interface IPlane3DByOffset
{
    /// <summary>Базовая плоскость.</summary>
    object BasePlane { get; set; }

    double Offset { get; set; }
    bool Direction { get; set; }
    bool Update();

    /// <summary>Узел дерева построения плоскости.</summary>
    IFeature7? Owner { get; }
}

/// <summary>Операции с телами детали (та же деталь, что <see cref="IPart7"/>).</summary>
public partial interface IModelContainer
{
    /// <summary>Рассечения тел (<see cref="ISplitSolids"/>).</summary>
    object SplitSolids { get; }

    /// <summary>Переносы тел (<see cref="IBodyRepositions"/>).</summary>
    object BodyRepositions { get; }

    /// <summary>Булевы операции (<see cref="IBooleans"/>).</summary>
    object Booleans { get; }

    /// <summary>Масштабирования тел (<see cref="IScalings3D"/>).</summary>
    object Scalings3D { get; }
}

/// <summary>Рассечения тел.</summary>
public partial interface ISplitSolids
{
    ISplitSolid Add();
}

/// <summary>Рассечение тел: узел дерева построения.</summary>
public partial interface ISplitSolid : IModelObject
{
    /// <summary>Секущий объект.</summary>
    object CutObjects { get; set; }

    /// <summary>Узел дерева построения рассечения.</summary>
    IFeature7? Owner { get; }
}

/// <summary>Переносы тел.</summary>
public partial interface IBodyRepositions
{
    /// <summary>Новый перенос (<see cref="BodyReposition"/>).</summary>
    object Add();
}

/// <summary>Перенос тела: узел дерева построения.</summary>
public partial interface IBodyReposition : IModelObject
{
    /// <summary>Переносимое тело.</summary>
    IKompasAPIObject RepositionBody { get; set; }

    /// <summary>Система координат тела после переноса.</summary>
    ILocalCoordinateSystem Position { get; }
}

/// <summary>Перенос тела (коклассовый интерфейс).</summary>
public partial interface BodyReposition : IBodyReposition
{
}

/// <summary>Локальная система координат: положение начала.</summary>
public partial interface ILocalCoordinateSystem
{
    double X { get; set; }
    double Y { get; set; }
    double Z { get; set; }

    /// <summary>Вернуть оси к исходной ориентации.</summary>
    bool SetStartingOrientation();
}

/// <summary>Булевы операции.</summary>
public partial interface IBooleans
{
    IBoolean Add();
}

/// <summary>Булева операция: узел дерева построения.</summary>
public partial interface IBoolean : IModelObject
{
    /// <summary>Базовое тело.</summary>
    IKompasAPIObject BaseObject { get; set; }

    /// <summary>Тела-инструменты: массив <see cref="IBody7"/>.</summary>
    object ModifyObjects { get; set; }

    ksBooleanType BooleanType { get; set; }
}

/// <summary>Масштабирования тел.</summary>
public partial interface IScalings3D
{
    IScaling3D? Add();
}

/// <summary>Масштабирование тел: узел дерева построения.</summary>
public partial interface IScaling3D : IModelObject
{
    /// <summary>Масштабируемые тела: массив <see cref="IBody7"/>.</summary>
    object ScalingObjects { get; set; }

    ksScalingTypeEnum ScalingType { get; set; }

    /// <summary>Равномерный коэффициент.</summary>
    double Scale { get; set; }

    double ScaleX { get; set; }
    double ScaleY { get; set; }
    double ScaleZ { get; set; }

    /// <summary>Центр масштабирования точкой; false — точка не принята.</summary>
    bool SetCentrePoint(double x, double y, double z);

    /// <summary>Центр масштабирования объектом (начало координат).</summary>
    IModelObject BasePoint { get; set; }

    IFeature7? Owner { get; }
}

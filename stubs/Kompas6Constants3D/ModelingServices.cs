// Заглушка интероп-сборки Kompas6Constants3D, часть отверстий, элементарных тел и резьб (src/Modeling:
// HoleService, PrimitiveService, Primitives). Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Результат операции элементарного тела.</summary>
public enum ksOperationResultEnum
{
    /// <summary>Новое тело.</summary>
    ksOpNew = 0,
    /// <summary>Объединение с телами детали.</summary>
    ksOpUnion = 1,
    /// <summary>Вычитание из тел детали.</summary>
    ksOpSubtract = 2,
    /// <summary>Пересечение с телами детали.</summary>
    ksOpIntersect = 3,
}

/// <summary>Тип отверстия.</summary>
public enum ksHoleTypeEnum
{
    /// <summary>Простое отверстие.</summary>
    ksHoleSimple = 0,
    /// <summary>С цековкой.</summary>
    ksSpotfacingHole = 1,
    /// <summary>С зенковкой.</summary>
    ksCounterdrillHole = 2,
    /// <summary>Коническое.</summary>
    ksConeHole = 3,
}

/// <summary>Способ задания зенковки.</summary>
public enum ksCountersinkTypeEnum
{
    /// <summary>Диаметр и угол.</summary>
    ksCountersinkSimple = 0,
}

/// <summary>Способ задания конусности отверстия.</summary>
public enum ksConicTypeEnum
{
    /// <summary>Углом.</summary>
    ksConicAngle = 0,
}

/// <summary>Способ задания точки.</summary>
public enum ksPoint3DTypeEnum
{
    /// <summary>Свободная точка: координаты без привязки.</summary>
    ksFree = 0,
}

/// <summary>Глубина отверстия.</summary>
public enum ksDepthTypeEnum
{
    /// <summary>На заданную глубину.</summary>
    ksBlindHole = 0,
    /// <summary>Насквозь.</summary>
    ksThroughAll = 1,
}

/// <summary>Форма дна отверстия.</summary>
public enum ksEndFaceTypeEnum
{
    /// <summary>Плоское дно.</summary>
    ksPlaneEnd = 0,
}

/// <summary>Способ ориентации локальной системы координат; значение по умолчанию (0) — направлениями
/// осей, параметры ЛСК тогда — ILocalCSAxesDirectionParam.</summary>
public enum ksOrientationTypeEnum
{
}

/// <summary>Привязка блока к точке; значение по умолчанию (0) — точка в углу блока.</summary>
public enum ksBlockPositionTypeEnum
{
}

/// <summary>Направление выдавливания.</summary>
public enum ksDirectionTypeEnum
{
    /// <summary>Прямое.</summary>
    dtNormal = 0,
}

/// <summary>Способ задания высоты.</summary>
public enum ksEndTypeEnum
{
    /// <summary>На расстояние.</summary>
    etBlind = 0,
}

// Заглушка интероп-сборки Kompas6Constants3D, часть построения детали (src/Modeling/PartModeler*).
// Значения — свои числа, написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Направление операции выдавливания или вращения.</summary>
public enum Direction_Type
{
    /// <summary>Прямое — по нормали эскиза.</summary>
    dtNormal = 0,

    /// <summary>Обратное.</summary>
    dtReverse = 1,

    /// <summary>В обе стороны.</summary>
    dtBoth = 2,

    /// <summary>Симметрично от плоскости эскиза.</summary>
    dtMiddlePlane = 3,
}

/// <summary>Способ задать конец операции выдавливания.</summary>
public enum End_Type
{
    /// <summary>На глубину.</summary>
    etBlind = 0,

    /// <summary>Через всё.</summary>
    etThroughAll = 1,

    /// <summary>До поверхности (грани).</summary>
    etUpToSurfaceTo = 2,
}

/// <summary>Определённость эскиза по его графу связей.</summary>
public enum ksSketchConstraintStateEnum
{
    /// <summary>Определён полностью.</summary>
    ksSketchFullyDefined = 0,

    /// <summary>Недоопределён: есть свободные степени.</summary>
    ksSketchUnderDefined = 1,

    /// <summary>Переопределён: есть лишние связи.</summary>
    ksSketchOverDefined = 2,
}

// Заглушка интероп-сборки Kompas6Constants: перечисления чертежа (виды, размеры, обозначения, листы).
// Значения — свои числа, написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>Тип углового размера.</summary>
public enum ksAngleDimTypeEnum
{
    ksAngleMin = 0,
    ksAngleMax = 1,
    ksAngleMore = 2,
    ksADMinAngle = ksAngleMin,
    ksADMaxAngle = ksAngleMax,
}

/// <summary>Ориентация линейного размера.</summary>
public enum ksLineDimensionOrientationEnum
{
    ksDimPositionHorisontal = 0,
    ksDimPositionVertical = 1,
    ksDimPositionParallel = 2,
    ksLinDHorizontal = ksDimPositionHorisontal,
    ksLinDVertical = ksDimPositionVertical,
    ksLinDParallel = ksDimPositionParallel,
}

/// <summary>Формат листа.</summary>
public enum ksDocumentFormatEnum
{
    ksFormatA0 = 0,
    ksFormatA1 = 1,
    ksFormatA2 = 2,
    ksFormatA3 = 3,
    ksFormatA4 = 4,
    ksFormatA5 = 5,
    ksFormatUser = 6,
}

/// <summary>Знак шероховатости.</summary>
public enum ksRoughSignEnum
{
    ksNoProcessingType = 0,
    ksDeleteMaterialType = 1,
    ksWithoutDeleteMaterialType = 2,
}

/// <summary>Направление полки выноски.</summary>
public enum ksShelfDirectionEnum
{
    ksLSRight = 0,
    ksLSLeft = 1,
    ksLSUp = 2,
    ksLSDown = 3,
}

/// <summary>Какие предельные отклонения размера показываются.</summary>
public enum ksDimensionDeviationEnum
{
    ksDimDeviationBoth = 0,
}

/// <summary>Вид центровой крестовины.</summary>
public enum ksCentreMarkerEnum
{
    ksCMTwoAxes = 0,
}

/// <summary>Полуось центровой крестовины.</summary>
public enum ksSemiAxisTypeEnum
{
    ksSemiAxisXPlus = 0,
    ksSemiAxisYPlus = 1,
    ksSemiAxisXMinus = 2,
    ksSemiAxisYMinus = 3,
}

/// <summary>Тип объекта чертежа, который добавляет коллекция.</summary>
public enum DrawingObjectTypeEnum
{
    ksDrADimension = 0,
    ksDrLeader = 1,
}

/// <summary>Тип вида чертежа.</summary>
public enum LtViewType
{
    vt_Arbitrary = 0,
    vt_Section = 1,
}

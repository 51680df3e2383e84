// Заглушка интероп-сборки Kompas6Constants3D, часть сборок (src/Assemblies).
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Тип сопряжения; src приводит к нему и −1 («тип не назван»).</summary>
public enum MateConstraintType
{
    mc_Coincidence = 0,
    mc_Distance = 1,
    mc_Concentric = 2,
    mc_Parallel = 3,
    mc_Perpendicular = 4,
    mc_Angle = 5,
    mc_Tangency = 6,
    mc_SymmetricalPlanes = 7,
    mc_InPlace = 8,
    mc_Transmission = 9,
    mc_CamGear = 10,
    mc_ConstraintDependent = 11,
}

/// <summary>Ориентация сопрягаемых объектов.</summary>
public enum ksMateConstraintAlignmentEnum
{
    /// <summary>Как ляжет ближе.</summary>
    ksMCA_Closest = 0,

    /// <summary>Сонаправленно.</summary>
    ksMCA_Same = 1,

    /// <summary>Навстречу.</summary>
    ksMCA_Opposite = 2,
}

/// <summary>Режим проверки столкновений; src передаёт число 1.</summary>
public enum ksCollisionRegimeEnum
{
}

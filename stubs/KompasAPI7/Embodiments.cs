// Заглушка интероп-сборки KompasAPI7, часть исполнений (src/Embodiments, src/Query): только члены,
// которые вызывает src. Написана по вызывающему коду, а не по сборке производителя.
using Kompas6Constants;

namespace KompasAPI7;

public partial interface IKompasDocument3D
{
    /// <summary>Перестроить документ; false — не перестроен.</summary>
    bool RebuildDocument();
}

public partial interface IPart7
{
    /// <summary>Габарит компонента: два угла; false — габарита нет.</summary>
    bool GetGabarit(bool full, bool zeroThickness,
        out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);
}

/// <summary>Исполнения детали или компонента (тот же объект, что <see cref="IPart7"/>).</summary>
public partial interface IEmbodimentsManager
{
    int EmbodimentCount { get; }

    /// <summary>Исполнение по номеру (с 0).</summary>
    IEmbodiment get_Embodiment(int index);

    /// <summary>Маркировка исполнения по номеру.</summary>
    string GetEmbodimentMarking(int index, ksVariantMarkingTypeEnum type, bool full);

    /// <summary>Маркировка текущего исполнения.</summary>
    string GetCurrentEmbodimentMarking(ksVariantMarkingTypeEnum type, bool full);

    bool IsVariant(int index);

    int CurrentEmbodimentIndex { get; }

    IEmbodiment CurrentEmbodiment { get; }

    bool SetCurrentEmbodiment(int index);

    bool AddEmbodiment(int baseIndex, bool depended, string baseMarking, string number, string additionalNumber);

    bool AddMirrorEmbodiment(int baseIndex, string baseMarking, string number, string additionalNumber);

    bool AddVariant(int baseIndex, string name);

    bool DeleteEmbodiment(int index);

    bool SetEmbodimentMarking(int index, ksVariantMarkingTypeEnum type, string marking);
}

/// <summary>Одно исполнение.</summary>
public partial interface IEmbodiment
{
    string GetMarking(ksVariantMarkingTypeEnum type, bool full);

    string VariantName { get; }

    bool IsVariant { get; }

    /// <summary>Носитель исполнения.</summary>
    IEmbodiment Owner { get; }

    string Name { get; }

    bool IsCurrent { get; }

    /// <summary>Зеркальное (левая система координат).</summary>
    bool LeftHandedCS { get; }

    double Mass { get; }

    string Material { get; }

    /// <summary>Компонент исполнения.</summary>
    IPart7 Part { get; }
}

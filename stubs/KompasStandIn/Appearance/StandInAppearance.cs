// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть цвета, отделки и исполнений:
// один объект отвечает за API5 и API7, поэтому передача интерфейса возвращает тот же объект. Цвета,
// дерева построения, компонентов и исполнений подставная деталь пока не хранит — эти вызовы отвечают COMException.
using System.Runtime.InteropServices;
using Kompas6Constants;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    /// <summary>Тот же объект: подставная модель одна на оба API.</summary>
    public object? TransferInterface(object? obj, int api, int type) => obj;
}

internal sealed partial class StandInDocument3D
{
    public bool IsDetail() => DocumentType == DocumentTypeEnum.ksDocumentPart;

    public object? PartCollection(bool refresh) =>
        throw new COMException("Подставной КОМПАС: компонентов сборки (PartCollection) пока нет.");

    /// <summary>Перестраивать подставной модели нечего.</summary>
    public bool RebuildDocument() => true;
}

internal sealed partial class StandInPart
{
    public string name => Name;

    public object? GetFeature() => throw NoAppearance(nameof(GetFeature));

    public bool GetAdvancedColor(out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double transparency, out double emission) => throw NoAppearance(nameof(GetAdvancedColor));

    public bool SetAdvancedColor(int color, double ambient, double diffuse, double specularity,
        double shininess, double transparency, double emission) => throw NoAppearance(nameof(SetAdvancedColor));

    public int useColor
    {
        get => throw NoAppearance(nameof(useColor));
        set => throw NoAppearance(nameof(useColor));
    }

    private static COMException NoAppearance(string member) => new($"Подставной КОМПАС: ksPart.{member} не поддерживается.");
}

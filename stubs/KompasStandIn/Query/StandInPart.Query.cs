// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть осмотра модели: обозначение, файл
// и вид компонента подставная деталь знает; переменных API5, объектов по умолчанию и измерителя у неё пока
// нет — эти вызовы отвечают COMException («недоступно»).
using System.Runtime.InteropServices;
using Kompas6Constants;

namespace KompasStandIn;

internal sealed partial class StandInPart
{
    public string marking => Marking;

    public string FileName => owner.PathName;

    public bool Detail => owner.DocumentType == DocumentTypeEnum.ksDocumentPart;

    public object? VariableCollection() => throw NoQuery("ksPart.VariableCollection");

    public object? GetDefaultEntity(short objType) => throw NoQuery($"ksPart.GetDefaultEntity({objType})");

    public object? GetMeasurer() => throw NoQuery("ksPart.GetMeasurer");

    private static COMException NoQuery(string member) => new($"Подставной КОМПАС: {member} не поддерживается.");
}

internal partial class StandInDocument
{
    /// <summary>Окон у подставного документа нет: он не показывается.</summary>
    public object? DocumentFrames => throw new COMException("Подставной КОМПАС: окон документа (DocumentFrames) нет.");
}

internal sealed partial class StandInDocument3D
{
    /// <summary>Выделять в подставном КОМПАС некому: окна модели нет.</summary>
    public object? SelectionManager => throw new COMException("Подставной КОМПАС: выделения (SelectionManager) нет.");
}

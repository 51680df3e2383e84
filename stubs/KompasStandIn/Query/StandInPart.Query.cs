// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть осмотра модели: обозначение, файл
// и вид компонента, переменные детали через API5, измерители API5 и API7 (считают по геометрии ядра), выделение.
// Выделять в подставном КОМПАС некому — окна модели нет, человек ничего не щёлкает: выделение пусто.
// Окон документа у подставного КОМПАС нет — их запрос отвечает COMException («недоступно»).
using System.Runtime.InteropServices;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

internal sealed partial class StandInPart
{
    public string marking => Marking;

    public string FileName => owner.PathName;

    public bool Detail => owner.DocumentType == DocumentTypeEnum.ksDocumentPart;

    /// <summary>Переменные детали — пользовательские переменные корня (те же, что у узла детали).</summary>
    public object? VariableCollection() => Variables;

    /// <summary>Измеритель API5: расстояние между гранями, рёбрами, вершинами и вспомогательными объектами.</summary>
    public object? GetMeasurer() => new StandInMeasurer(this);

    /// <summary>Измеритель API7: то же и тела, с максимальным и нормальным расстояниями и углом.</summary>
    public object? Measurer => new StandInMeasurer(this);
}

internal partial class StandInDocument
{
    /// <summary>Окон у подставного документа нет: он не показывается.</summary>
    public object? DocumentFrames => throw new COMException("Подставной КОМПАС: окон документа (DocumentFrames) нет.");
}

internal sealed partial class StandInDocument3D
{
    private StandInSelection? _selection;

    /// <summary>Выделенное в окне модели.</summary>
    public object? SelectionManager => _selection ??= new StandInSelection();
}

/// <summary>Выделенное в окне модели: щёлкать в подставном КОМПАС некому, поэтому ничего (null).</summary>
internal sealed class StandInSelection : ISelectionManager
{
    public object? SelectedObjects => null;
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть сборок: у подставной детали
// есть свой идентификатор, а положения, сопряжений, фиксации, узла дерева и объектов по умолчанию
// она пока не знает — эти вызовы отвечают COMException («недоступно»).
using System.Runtime.InteropServices;
using Kompas6Constants3D;
using KompasAPI7;

namespace KompasStandIn;

internal sealed partial class StandInPart
{
    private static int _lastPartReference;

    /// <summary>Идентификатор API7: свой у каждой подставной детали.</summary>
    public int Reference { get; } = Interlocked.Increment(ref _lastPartReference);

    /// <summary>Перестраивать подставной модели нечего.</summary>
    public bool RebuildModel(bool full) => true;

    public void UpdatePlacement(bool updateAll) => throw NoAssembly(nameof(UpdatePlacement));

    public object? Placement => throw NoAssembly(nameof(Placement));

    public object? MateConstraints => throw NoAssembly(nameof(MateConstraints));

    public PartDefaultObjectIndexer DefaultObject => new(this);

    public IModelObject? get_DefaultObject(ksObj3dTypeEnum type) => throw NoAssembly($"DefaultObject[{type}]");

    public bool TransformPoint(ref double x, ref double y, ref double z, Part7 part) => throw NoAssembly(nameof(TransformPoint));

    public bool Fixed
    {
        get => throw NoAssembly(nameof(Fixed));
        set => throw NoAssembly(nameof(Fixed));
    }

    public object Owner => throw NoAssembly(nameof(Owner));

    private static COMException NoAssembly(string member) => new($"Подставной КОМПАС: IPart7.{member} не поддерживается.");
}

// Подставной КОМПАС-3D: то, что построение детали (src/Modeling/PartModeler*) вызывает у приложения,
// документов и объектов рисунка: ссылка документа и стороны углового размера. Операции — Features/,
// эскизы — Sketch/, примитивы и вставки фрагмента — Features/StandInFragments.cs.
using System.Runtime.InteropServices;
using Kompas6API5;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    internal static COMException NotModeled(string member) =>
        new($"Подставной КОМПАС: {member} — построение детали и рисование в эскизе не поддерживаются.");
}

internal partial class StandInDocument2D
{
    public int reference => Reference;
}

internal sealed partial class StandInAngleDimension
{
    public object? BaseObject1 { get; set; }
    public object? BaseObject2 { get; set; }
}

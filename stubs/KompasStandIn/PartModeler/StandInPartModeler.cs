// Подставной КОМПАС-3D: то, что построение детали (src/Modeling/PartModeler*) вызывает у документов
// и объектов рисунка: ссылка документа и стороны углового размера. Операции — Features/,
// эскизы — Sketch/, примитивы и вставки фрагмента — Features/StandInFragments.cs.
using Kompas6API5;

namespace KompasStandIn;

internal partial class StandInDocument2D
{
    public int reference => Reference;
}

internal sealed partial class StandInAngleDimension
{
    public object? BaseObject1 { get; set; }
    public object? BaseObject2 { get; set; }
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть проверки построения:
// тел, массы, габарита, граней и компонентов подставная деталь пока не знает — эти вызовы отвечают COMException.
using System.Runtime.InteropServices;

namespace KompasStandIn;

internal sealed partial class StandInPart
{
    public object? BodyCollection() => throw NoBuildState(nameof(BodyCollection));

    public object? CalcMassInertiaProperties(uint bitVector) => throw NoBuildState(nameof(CalcMassInertiaProperties));

    public bool GetGabarit(bool full, bool zeroThickness,
        out double x1, out double y1, out double z1, out double x2, out double y2, out double z2)
        => throw NoBuildState(nameof(GetGabarit));

    public object? EntityCollection(short objType) => throw NoBuildState(nameof(EntityCollection));

    public object Parts => throw new COMException("Подставной КОМПАС: компонентов сборки у подставной детали пока нет.");

    private static COMException NoBuildState(string member) => new($"Подставной КОМПАС: ksPart.{member} не поддерживается.");
}

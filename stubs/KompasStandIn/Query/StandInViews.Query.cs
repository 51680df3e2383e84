// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть осмотра чертежа: вид по
// порядковому номеру — в том же порядке (по возрастанию номера), в каком виды перечисляются.
using KompasAPI7;

namespace KompasStandIn;

internal sealed partial class StandInViews
{
    public IView? get_View(int index) => Items.OrderBy(v => v.Number).ElementAtOrDefault(index);
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть обмена форматами:
// конвертеров у подставного приложения пока нет — запрос конвертера отвечает COMException («недоступно»).
using System.Runtime.InteropServices;
using KompasAPI7;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    public ApplicationConverterIndexer Converter => new(this);

    public KompasAPI7.Converter get_Converter(object format)
        => throw new COMException($"Подставной КОМПАС: конвертера «{format}» нет.");
}

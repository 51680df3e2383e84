// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть переменных, отверстий, элементарных
// тел и резьб: подставная деталь пересчитывает модель без переменных и связей (пересчитывать нечего), а настроек
// системы с таблицами резьб у неё нет — этот вызов отвечает COMException («недоступно»).
using System.Runtime.InteropServices;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    /// <summary>Настроек системы (таблиц резьб) подставной КОМПАС не держит.</summary>
    public object? SystemSettings =>
        throw new COMException("Подставной КОМПАС: настройки системы (SystemSettings) не поддерживаются.");
}

internal sealed partial class StandInPart
{
    /// <summary>Пересчитывать подставной модели нечего.</summary>
    public bool RebuildModel() => true;
}

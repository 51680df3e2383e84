// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть отверстий, элементарных тел и резьб:
// настройки системы — только список таблиц резьб: две метрические таблицы (крупный и мелкий шаг) с рядом
// номиналов и шагами метрической резьбы.
using System.Globalization;
using KompasAPI7;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    private StandInSystemSettings? _settings;

    /// <summary>Настройки системы: список таблиц резьб и сами таблицы.</summary>
    public object? SystemSettings => _settings ??= new StandInSystemSettings();
}

/// <summary>Настройки системы подставного КОМПАС: таблицы резьб.</summary>
internal sealed class StandInSystemSettings : ISystemSettings, ILibArraySettings
{
    internal static readonly StandInThreadTable[] Tables =
    [
        new("cil0_metric_coarse", coarse: true, new()
        {
            [1] = [0.25], [1.2] = [0.25], [1.6] = [0.35], [2] = [0.4], [2.5] = [0.45], [3] = [0.5], [4] = [0.7],
            [5] = [0.8], [6] = [1], [8] = [1.25], [10] = [1.5], [12] = [1.75], [14] = [2], [16] = [2], [18] = [2.5],
            [20] = [2.5], [22] = [2.5], [24] = [3], [27] = [3], [30] = [3.5], [33] = [3.5], [36] = [4], [42] = [4.5],
            [48] = [5],
        }),
        new("cil0_metric_fine", coarse: false, new()
        {
            [8] = [1, 0.75], [10] = [1.25, 1, 0.75], [12] = [1.5, 1.25, 1], [14] = [1.5, 1.25, 1], [16] = [1.5, 1],
            [18] = [2, 1.5, 1], [20] = [2, 1.5, 1], [22] = [2, 1.5, 1], [24] = [2, 1.5, 1], [27] = [2, 1.5, 1],
            [30] = [2, 1.5, 1], [36] = [3, 2, 1.5], [42] = [3, 2, 1.5], [48] = [3, 2, 1.5],
        }),
    ];

    public object? StandardsThreadsListSettings => this;

    public object? get_ThreadPattern(string name) => Tables.FirstOrDefault(t => t.Name == name);

    public int LibraryCount => Tables.Length;

    public string? GetLibrary(int index, ref bool ok)
    {
        ok = index >= 0 && index < Tables.Length;
        return ok ? Tables[index].Name : null;
    }
}

/// <summary>Таблица метрической резьбы: номинал → шаги; крупный шаг — первый в ряду крупных.</summary>
internal sealed class StandInThreadTable(string name, bool coarse, Dictionary<double, double[]> pitches) : IThreadPattern
{
    internal string Name { get; } = name;

    public object? SelectDiameters() => pitches.Keys.Order().ToArray();

    public object? SelectP(double diameter) => pitches.TryGetValue(diameter, out var p) ? p.ToArray() : Array.Empty<double>();

    public string? SelectParameters(double diameter, double pitch, ref double angle, ref double profileK, ref double shrink)
    {
        if (!Has(diameter, pitch)) return "";
        angle = 60;
        return Designation(diameter, pitch);
    }

    internal bool Has(double diameter, double pitch) =>
        pitches.TryGetValue(diameter, out var p) && p.Any(x => Math.Abs(x - pitch) < 1e-9);

    /// <summary>Обозначение: «M10» для крупного шага, «M10x1.25» для мелкого.</summary>
    internal string Designation(double diameter, double pitch) =>
        "M" + Mm(diameter) + (coarse ? "" : "x" + Mm(pitch));

    private static string Mm(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

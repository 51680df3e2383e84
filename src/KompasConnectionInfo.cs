namespace Kompas.Mcp.Core;

/// <summary>
/// Сведения о подключённом экземпляре КОМПАС.
/// </summary>
/// <param name="ProgId">ProgID активного объекта ROT («KOMPAS.Application.n»)</param>
/// <param name="WasLaunched">true — экземпляр запущен агентом; false — присоединились к уже работавшему</param>
/// <param name="Version">Версия продукта, напр. «23.1.0.123»</param>
/// <param name="MajorVersion">Мажорная версия — старший компонент, по ней проверяется минимальная версия</param>
/// <param name="BuildNumber">Сборка — то, что отличает выпуски внутри одной версии (23.1.0.<b>123</b>); 0, если продукт её не даёт.</param>
/// <param name="Edition">Редакция — уже сформированный продуктом вид издания; пусто там, где продукт её не даёт</param>
/// <param name="Mode">В каком режиме подключились (см. <see cref="KompasInstanceMode"/>)</param>
/// <param name="ProcessId">PID процесса Kompas.exe — нужен, чтобы передать приватный экземпляр отдельному процессу (--attach-pid)</param>
public sealed record KompasConnectionInfo
{
    public required string ProgId { get; init; }
    public required bool WasLaunched { get; init; }
    public required string Version { get; init; }
    public required int MajorVersion { get; init; }
    public required int BuildNumber { get; init; }
    public required string Edition { get; init; }
    public required KompasInstanceMode Mode { get; init; }
    public required int ProcessId { get; init; }
}

namespace Kompas.Mcp.Core;

/// <summary>
/// Разбор значения режима подключения, заданного в конфигурации (аргумент или переменная среды).
/// Вынесен из КОМПАС-специфичного <see cref="KompasInstanceMode"/>: он чистый и без COM,
/// что позволяет тестировать его на любом раннере, а не только там, где стоит сам КОМПАС.
/// </summary>
public static class KompasInstanceSettings
{
    /// <summary>Имя переменной среды, задающей режим подключения без пересборки клиентского конфига.</summary>
    public const string EnvironmentVariable = "KOMPAS_MCP_INSTANCE";

    /// <summary>Режим по умолчанию — общий экземпляр.</summary>
    public const KompasInstanceMode Default = KompasInstanceMode.Shared;

    /// <summary>
    /// Разобрать строку режима. Неизвестное значение — исключение, не тихий фолбэк:
    /// иначе опечатка в конфиге включала бы режим по умолчанию, и оператор не узнал бы,
    /// что его режим не применился. Пустая строка — режим по умолчанию.
    /// </summary>
    public static KompasInstanceMode Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return KompasInstanceMode.Shared;

        return value.Trim().ToLowerInvariant() switch
        {
            "shared" or "общий" => KompasInstanceMode.Shared,
            "private" or "own" or "new" or "приватный" => KompasInstanceMode.Private,
            "attach" or "attach-only" or "attachonly" => KompasInstanceMode.AttachOnly,
            _ => throw new ArgumentException(
                $"Неизвестный режим подключения «{value}». Допустимы: shared (общий экземпляр — присоединиться к запущенному, иначе запустить), private (свой отдельный экземпляр, изолированный от других агентов), attach (только присоединиться, без запуска).",
                nameof(value))
        };
    }

    /// <summary>
    /// Режим из значения, которое было явно задано (аргумент командной строки или переменная среды):
    /// пустое — «не задан», и вызвавший решает по своему порядку приоритетов.
    /// Разнесено с <see cref="Parse"/>, чтобы фолбэк на режим по умолчанию случился один раз и только
    /// там, где задумано.
    /// </summary>
    public static KompasInstanceMode? ParseOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : Parse(value);

    /// <summary>Режим из переменной среды <see cref="EnvironmentVariable"/>.</summary>
    public static KompasInstanceMode ReadFromEnvironment() =>
        Parse(Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>Человекочитаемое имя режима — для лога и ответов инструментов.</summary>
    public static string Describe(KompasInstanceMode mode) => mode switch
    {
        KompasInstanceMode.Private => "приватный (свой экземпляр КОМПАС)",
        KompasInstanceMode.AttachOnly => "только присоединение",
        _ => "общий (экземпляр из ROT)"
    };
}

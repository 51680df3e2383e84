using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Хендл эскиза («sk_…») или операции («op_…»): область, инкарнация и номер.
/// </summary>
public readonly record struct BuildHandle(BuildHandleKind Kind, string Scope, int Generation, int Index)
{
    /// <summary>Префикс из вида — единственное место, где он выводится.</summary>
    public string Prefix => Kind == BuildHandleKind.Sketch ? BuildHandles.SketchPrefix : BuildHandles.FeaturePrefix;

    /// <summary>Текст хендла: «sk_&lt;область&gt;_&lt;инкарнация&gt;_&lt;номер&gt;» / «op_…».</summary>
    public string Text => string.Create(CultureInfo.InvariantCulture,
        $"{Prefix}_{Scope}_{Generation}_{Index}");

    public override string ToString() => Text;
}

/// <summary>
/// Алфавит и лексика хендлов. Знание о формате — только здесь: разбор, построение,
/// описание контракта, сообщения и подсказки под ошибкой берут константы отсюда.
/// </summary>
public static class BuildHandles
{
    /// <summary>Префикс хендла эскиза (второй элемент — область, потом инкарнация, потом номер).</summary>
    internal const string SketchPrefix = "sk";
    internal const string FeaturePrefix = "op";

    private const string UnknownDocument = "0000";

    public const string Shape = "«sk_<область>_<инкарнация>_<номер>» для эскиза, «op_…» для операции";

    public const string Example = "sk_7c1e5aa3f1_1_2";

    public const string Describe = "Непрозрачный хендл из ответа инструмента («sk_…»/«op_…»), не число — help(topic=\"build-handles\")";

    public const string NotATreeAddress = "— это хендл сессии построения, а здесь адресуется узел ДЕРЕВА ПОСТРОЕНИЯ: его имя («Рельеф букв OldMan») или индекс («2») из describe_model(sections=tree) либо list_parameters. Дерево принадлежит модели, а не сессии, поэтому хендлы там не действуют.";

    /// <summary>Метка процесса: три случайных байта в шестнадцатеричной записи.</summary>
    private static readonly string ProcessToken = Convert.ToHexString(
            System.Guid.NewGuid().ToByteArray(), 0, 3)
        .ToLowerInvariant();

    /// <summary>
    /// Строгий разбор «&lt;sk|op&gt;_&lt;область&gt;_&lt;инкарнация&gt;_&lt;номер&gt;»: область непуста,
    /// инкарнация и номер — целые литералы без знаков и пробелов (NumberStyles.None).
    /// </summary>
    public static bool TryParse(string? text, out BuildHandle handle)
    {
        handle = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Exactly four '_'-separated parts are required, so a scope can never contain '_'; the
        // hex-only scopes from ScopeToken meet this. Example: "sk_7c1e5aa3f1_1_2" gives Sketch,
        // scope "7c1e5aa3f1", generation 1, index 2.
        var parts = text.Trim().Split('_');
        if (parts.Length != 4)
        {
            return false;
        }

        var kind = parts[0] switch
        {
            SketchPrefix => (BuildHandleKind?)BuildHandleKind.Sketch,
            FeaturePrefix => BuildHandleKind.Feature,
            _ => null
        };
        if (kind is null || parts[1].Length == 0)
        {
            return false;
        }

        // NumberStyles.None admits digits only, so "+1", "-1", "1 " and values above int.MaxValue
        // fail, and generation and index are never negative. Leading zeros pass: "01" becomes 1,
        // so Text can differ from the input.
        if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var generation))
        {
            return false;
        }

        if (!int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            return false;
        }

        handle = new(kind.Value, parts[1], generation, index);
        return true;
    }

    /// <summary>Номер хендла для сортировки (<c>-1</c> — не хендл).</summary>
    public static int OrderKey(string? text) => BuildHandles.TryParse(text, out var handle) ? handle.Index : -1;

    /// <summary>Область хендла для документа: метка процесса и 16-битный хеш FNV-1a его имени.</summary>
    public static string ScopeToken(string? document)
    {
        if (string.IsNullOrWhiteSpace(document))
        {
            return UnknownScope;
        }

        // 32-bit FNV-1a over UTF-16 chars. Unchecked keeps the multiply wrapping even in a checked
        // build.
        var hash = 2166136261u;
        foreach (var ch in document)
        {
            hash ^= ch;
            hash = unchecked(hash * 16777619u);
        }
        // Only the low 16 bits are kept, padded by "x4" to four hex digits, so every scope is 10
        // chars (6 from the process token and 4 from the hash). Distinct documents can share a
        // scope, and a hash ending in 0000 equals UnknownScope.
        return BuildHandles.ProcessToken + (hash & 0xFFFFu).ToString("x4", CultureInfo.InvariantCulture);
    }

    /// <summary>Область хендла без известного документа.</summary>
    internal static string UnknownScope => BuildHandles.ProcessToken + BuildHandles.UnknownDocument;

    /// <summary>Область создана в текущем процессе.</summary>
    public static bool IsOwnProcess(string? scope) =>
        scope is not null && scope.StartsWith(BuildHandles.ProcessToken, StringComparison.Ordinal);
}

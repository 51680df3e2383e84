/*
 * Exposes a single MCP tool, embodiment, that maps an action keyword onto the matching
 * EmbodimentService call on the shared KompasServices and returns the result through
 * ToolText.Json. Only set, add and delete hand services.AfterSwitch to the service. The list and
 * rename calls do not. The component index reaches only the list, set and file_names calls.
 * file_names reuses the list result and pairs each embodiment with an export file name built from
 * a path.
 */
using System.ComponentModel;
using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Embodiments;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Исполнения детали (src/Embodiments).</summary>
[McpServerToolType]
public sealed class EmbodimentsTools(KompasServices services)
{
    /// <summary>
    /// Reads services.Embodiments on every access instead of caching it.
    /// </summary>
    private EmbodimentService Embodiments => services.Embodiments;

    [McpServerTool(Name = "embodiment", Destructive = true), Description("Исполнения активной детали: list — список (с component — у компонента сборки), set — сделать текущим (target — обозначение, номер или имя варианта, либо index), add — добавить исполнение, зеркальное исполнение или вариант (kind, number, parent, depended, additionalNumber), delete — удалить (спрашивает подтверждение), rename — присвоить номер, file_names — имена файлов экспорта по исполнениям. Индексы — из list или describe_model(sections=embodiments); после удаления они смещаются.")]
    public async Task<string> Embodiment(
        [Description("Действие: list, set, add, delete, rename, file_names.")] string action,
        [Description("Исполнение (set, delete, rename): обозначение, полное обозначение, имя варианта или индекс.")] string? target = null,
        [Description("Индекс исполнения для set — вместо target.")] int? index = null,
        [Description("Индекс компонента сборки (list, set, file_names) из describe_model(sections=components); без него — вершинная деталь.")] int? component = null,
        [Description("Что добавить (add): embodiment, mirror или variant.")] string? kind = null,
        [Description("Номер нового исполнения или имя варианта (add); новый номер (rename).")] string? number = null,
        [Description("Исполнение, на основе которого добавлять (add); без него — текущее.")] string? parent = null,
        [Description("Зависимое исполнение (add, kind=embodiment).")] bool depended = true,
        [Description("Дополнительный номер (add, кроме variant).")] string? additionalNumber = null,
        [Description("Файл экспорта, к имени которого дописываются исполнения (file_names); без него — файл активного документа.")] string? path = null,
        CancellationToken ct = default)
    {
        // Any key not matched below falls to the default branch and throws ArgumentException
        // naming the allowed actions.
        switch (EnumInput.Key(action, "action"))
        {
            case "list":
                return ToolText.Json(await Embodiments.ListAsync(component, ct));
            case "set":
                // When both are supplied, index wins over target. A missing target is passed as
                // the empty string, so rejecting it is up to SetCurrentAsync.
                return ToolText.Json(index is int i
                    ? await Embodiments.SetCurrentAsync(i, services.AfterSwitch, component, ct)
                    : await Embodiments.SetCurrentAsync(target ?? "", services.AfterSwitch, component, ct));
            case "add":
                // ParseKind runs before AddAsync is awaited, so an unknown kind throws before
                // anything is added. A missing number is passed as the empty string.
                return ToolText.Json(await Embodiments.AddAsync(ParseKind(kind), number ?? "", parent, depended, additionalNumber,
                    services.AfterSwitch, ct));
            case "delete":
                // DeleteAsync receives no component index, unlike list and set.
                return ToolText.Json(await Embodiments.DeleteAsync(target ?? "", services.AfterSwitch, ct));
            case "rename":
                // The null-forgiving operator only silences the compiler, so a null number reaches
                // RenameAsync unchanged.
                return ToolText.Json(await Embodiments.RenameAsync(target ?? "", number!, ct));
            case "file_names":
                // Without path, the active document's PathName is used only when it is non-empty.
                // Otherwise file stays null, and file! below does not change that.
                var file = path ?? (await services.Documents.GetActiveAsync(ct) is { PathName.Length: > 0 } active ? active.PathName : null);
                // One set serves the whole call and is passed to every ForEmbodiment call.
                // OrdinalIgnoreCase makes names that differ only in letter case count as the same
                // entry.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Select is deferred, so ForEmbodiment runs per embodiment in list order only
                // while the sequence is enumerated during serialization.
                return ToolText.Json((await Embodiments.ListAsync(component, ct))
                    .Select(e => new { e.Index, Embodiment = EmbodimentTarget.Label(e), File = EmbodimentFileName.ForEmbodiment(file!, e, used) }));
            default:
                throw new ArgumentException($"Неизвестное действие «{action}». Допустимо: list | set | add | delete | rename | file_names.", nameof(action));
        }
    }

    /// <summary>
    /// An empty key maps to a plain embodiment, and "mirrored" is accepted alongside "mirror". Any
    /// other key throws ArgumentException.
    /// </summary>
    private static EmbodimentKind ParseKind(string? kind) => EnumInput.Key(kind, "kind") switch
    {
        "" or "embodiment" => EmbodimentKind.Embodiment,
        "mirror" or "mirrored" => EmbodimentKind.Mirror,
        "variant" => EmbodimentKind.Variant,
        _ => throw new ArgumentException($"Неизвестный вид исполнения «{kind}». Допустимо: embodiment | mirror | variant.", nameof(kind)),
    };
}

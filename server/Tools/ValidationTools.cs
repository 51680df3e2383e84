/*
 * Exposes one read-only tool that reports build errors and the document state as text, adding the
 * raw error list as JSON only when errors exist.
 */
using System.ComponentModel;
using Kompas.Mcp.Core.Validation;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Проверка построения (src/Validation).</summary>
[McpServerToolType]
public sealed class ValidationTools(KompasServices services)
{
    [McpServerTool(Name = "validate_model", ReadOnly = true), Description("Ошибки построения активного 3D-документа (элементы дерева в ошибке, требующие перестроения, неопределённые) и у детали — число тел и объём.")]
    public async Task<string> ValidateModel(CancellationToken ct = default)
    {
        var (errors, state) = await services.Validation.ValidatePartWithStateAsync(ct: ct);
        // Trim removes surrounding whitespace from the joined summary and state text.
        var summary = (AutoValidation.Summarize(errors) + AutoValidation.DescribeState(state)).Trim();
        // With no errors, the summary alone is returned.
        return errors.Count == 0 ? summary : summary + "\n" + ToolText.Json(errors);
    }
}

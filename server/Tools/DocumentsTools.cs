/*
 * Exposes MCP tools that create, open, list, activate, save and close КОМПАС documents, and that
 * set a part's name, marking and material. Each tool delegates to the DocumentService held by
 * KompasServices and turns the result into text, mostly JSON through ToolText.Json. The tools that
 * can change which document is active (create, open, activate and close) hand services.AfterSwitch
 * to the service; list and save do not. document_list reads part identity through the same service
 * method that set_part_info uses for writing.
 */
using System.ComponentModel;
using Kompas.Mcp.Core.Documents;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Документы КОМПАС (src/Documents).</summary>
[McpServerToolType]
public sealed class DocumentsTools(KompasServices services)
{
    /// <summary>
    /// Every tool goes through this property, so the service is read from the injected
    /// KompasServices on each access.
    /// </summary>
    private DocumentService Documents => services.Documents;

    /// <summary>
    /// DocumentTypes.Parse converts the type string before CreateAsync is called. name and marking
    /// are passed for every type, although the description limits them to part and assembly.
    /// </summary>
    [McpServerTool(Name = "document_create"), Description("Создать документ: part, assembly, drawing, fragment, specification или text. Для part и assembly можно сразу задать наименование и обозначение.")]
    public async Task<string> Create(
        [Description("Тип документа.")] string type,
        [Description("Наименование (part, assembly).")] string? name = null,
        [Description("Обозначение (part, assembly).")] string? marking = null,
        [Description("Показать окно документа.")] bool visible = true,
        CancellationToken ct = default) =>
        ToolText.Json(await Documents.CreateAsync(DocumentTypes.Parse(type), name, marking, visible, services.AfterSwitch, ct));

    /// <summary>
    /// The path is passed unchanged, and the opened document's info is returned as JSON.
    /// </summary>
    [McpServerTool(Name = "document_open"), Description("Открыть документ по пути к файлу.")]
    public async Task<string> Open(
        [Description("Путь к файлу.")] string path,
        [Description("Только для чтения.")] bool readOnly = false,
        CancellationToken ct = default) =>
        ToolText.Json(await Documents.OpenAsync(path, readOnly, afterSwitch: services.AfterSwitch, ct: ct));

    /// <summary>
    /// Read-only: the part section is filled only for part and assembly documents.
    /// </summary>
    [McpServerTool(Name = "document_list", ReadOnly = true), Description("Открытые документы (номера с 0) и сведения об активном: наименование, обозначение, материал и плотность детали.")]
    public async Task<string> List(CancellationToken ct = default)
    {
        // active may be null; active?.Type is then null, which matches neither pattern below, so
        // part stays null.
        var active = await Documents.GetActiveAsync(ct);
        // Наименование и обозначение детали: SetPartIdentityAsync без новых значений только читает их.
        var part = active?.Type is KompasDocumentType.Part or KompasDocumentType.Assembly
            ? await Documents.SetPartIdentityAsync(null!, null!, ct)
            : null;
        // The document list, the active document and the part identity are combined into one JSON
        // object; part is null for drawings, fragments and any other non-3D type.
        return ToolText.Json(new { documents = await Documents.ListAsync(ct), active, part });
    }

    /// <summary>
    /// The index is zero-based and refers to the order that document_list reports.
    /// </summary>
    [McpServerTool(Name = "document_activate"), Description("Сделать активным документ по номеру из document_list.")]
    public async Task<string> Activate(
        [Description("Номер документа в document_list (с 0).")] int index,
        CancellationToken ct = default)
    {
        // switched tells whether the active document actually changed; the document info is
        // returned in both cases and only the leading sentence differs.
        var (info, switched) = await Documents.ActivateAsync(index, services.AfterSwitch, ct);
        return (switched ? "Документ сделан активным.\n" : "Документ уже был активным.\n") + ToolText.Json(info);
    }

    /// <summary>
    /// Without a path the document is saved to its existing file; with a path it is saved as a new
    /// file.
    /// </summary>
    [McpServerTool(Name = "document_save"), Description("Сохранить активный документ; с path — сохранить как (каталог создаётся).")]
    public async Task<string> Save(
        [Description("Новый путь к файлу; без него — сохранить по прежнему пути.")] string? path = null,
        CancellationToken ct = default)
    {
        // Any non-null path selects save-as, even an empty one, and the reply appends whatever
        // text SaveAsAsync returns.
        if (path != null)
            return "Сохранено: " + await Documents.SaveAsAsync(path, ct);
        await Documents.SaveAsync(ct);
        return "Сохранено.";
    }

    /// <summary>
    /// Destructive: with all=true every open document is closed without saving.
    /// </summary>
    [McpServerTool(Name = "document_close", Destructive = true), Description("Закрыть активный документ (save — с сохранением); all=true — закрыть все документы без сохранения (спрашивает подтверждение).")]
    public async Task<string> Close(
        [Description("Сохранить изменения перед закрытием.")] bool save = false,
        [Description("Закрыть все документы без сохранения.")] bool all = false,
        CancellationToken ct = default)
    {
        // all takes precedence: save is ignored and the reply reports the count returned by
        // CloseAllAsync.
        if (all)
            return $"Закрыто документов: {await Documents.CloseAllAsync(services.AfterSwitch, ct)}.";
        // A false result from CloseAsync is turned into a message rather than an exception, so the
        // caller learns that КОМПАС kept the document open.
        return await Documents.CloseAsync(save, services.AfterSwitch, ct)
            ? "Документ закрыт."
            : "КОМПАС не закрыл документ (Close вернул FALSE).";
    }

    /// <summary>
    /// The name, marking and material inputs are independent; only the groups that are given are
    /// written.
    /// </summary>
    [McpServerTool(Name = "set_part_info"), Description("Сведения о детали активного 3D-документа: наименование, обозначение, материал с плотностью (г/см³).")]
    public async Task<string> SetPartInfo(
        [Description("Наименование.")] string? name = null,
        [Description("Обозначение.")] string? marking = null,
        [Description("Материал (вместе с density).")] string? material = null,
        [Description("Плотность материала, г/см³.")] double? density = null,
        CancellationToken ct = default)
    {
        // Validate is called before either write, so any exception it raises leaves the part
        // unchanged.
        PartInfoInput.Validate(name, marking, material, density);
        PartIdentity? identity = null;
        PartMaterial? applied = null;
        // Identity is written when at least one of name and marking is given; the other one is
        // passed as null.
        if (name != null || marking != null)
            identity = await Documents.SetPartIdentityAsync(name!, marking!, ct);
        if (material != null)
            applied = await Documents.SetPartMaterialAsync(material, density!.Value, ct);
        // identity or material is null in the reply when that part of the update was not
        // requested.
        return ToolText.Json(new { identity, material = applied });
    }
}

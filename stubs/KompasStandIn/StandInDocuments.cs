// Подставной КОМПАС-3D: список открытых документов, их сохранение в простой JSON и открытие.
using System.Text.Json;
using System.Text.Json.Nodes;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Открытые документы подставного приложения.</summary>
internal sealed partial class StandInDocuments(StandInApplication app) : IDocuments
{
    /// <summary>Расширение файла каждого типа документа.</summary>
    internal static readonly IReadOnlyDictionary<DocumentTypeEnum, string> Extensions = new Dictionary<DocumentTypeEnum, string>
    {
        [DocumentTypeEnum.ksDocumentPart] = ".m3d",
        [DocumentTypeEnum.ksDocumentAssembly] = ".a3d",
        [DocumentTypeEnum.ksDocumentDrawing] = ".cdw",
        [DocumentTypeEnum.ksDocumentFragment] = ".frw",
        [DocumentTypeEnum.ksDocumentSpecification] = ".spw",
        [DocumentTypeEnum.ksDocumentTextual] = ".kdw",
    };

    private int _created;

    public int Count => app.Open.Count;

    public IKompasDocument? this[object index] => app.Open[Convert.ToInt32(index)];

    /// <summary>
    /// The visible argument is ignored, so every document made here is treated alike; in KOMPAS it
    /// decides whether the new document is shown in a window.
    /// </summary>
    public IKompasDocument? Add(DocumentTypeEnum type, bool visible)
    {
        if (!Extensions.ContainsKey(type)) return null;
        var document = StandInDocument.Create(app, type);
        document.Name = $"{TypeTitle(type)} {++_created}";
        return Attach(document);
    }

    public IKompasDocument? Open(string path, bool visible, bool readOnly)
    {
        var full = Path.GetFullPath(path);
        var open = app.Open.FirstOrDefault(d => string.Equals(d.PathName, full, StringComparison.Ordinal));
        if (open != null)
        {
            app.Active = open;
            return open;
        }
        var document = Read(app, full);
        if (document is null) return null;
        document.ReadOnly = readOnly;
        return Attach(document);
    }

    /// <summary>Документ из файла, ещё не открытый (так читается и файл компонента сборки); null — файла нет или он не читается.</summary>
    internal static StandInDocument? Read(StandInApplication app, string full)
    {
        var type = Extensions.FirstOrDefault(e => string.Equals(e.Value, Path.GetExtension(full), StringComparison.OrdinalIgnoreCase)).Key;
        if (type == DocumentTypeEnum.ksDocumentUnknown || !File.Exists(full)) return null;
        JsonObject data;
        // The file is read as JSON text, unlike the native KOMPAS document files, which are not
        // JSON; a file that does not parse gives null.
        try { data = JsonNode.Parse(File.ReadAllText(full)) as JsonObject ?? []; }
        catch (JsonException) { return null; }
        var document = StandInDocument.Create(app, type);
        document.Load(data);
        document.PathName = full;
        document.Name = Path.GetFileName(full);
        document.Changed = false;
        return document;
    }

    private StandInDocument Attach(StandInDocument document)
    {
        app.Open.Add(document);
        app.Active = document;
        return document;
    }

    private static string TypeTitle(DocumentTypeEnum type) => type switch
    {
        DocumentTypeEnum.ksDocumentPart => "Деталь",
        DocumentTypeEnum.ksDocumentAssembly => "Сборка",
        DocumentTypeEnum.ksDocumentDrawing => "Чертёж",
        DocumentTypeEnum.ksDocumentFragment => "Фрагмент",
        DocumentTypeEnum.ksDocumentSpecification => "Спецификация",
        _ => "Текстовый документ",
    };
}

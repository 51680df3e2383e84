// Подставной КОМПАС-3D: документ и его файл (простой JSON), деталь с наименованием, обозначением и материалом.
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Документ подставного приложения.</summary>
internal partial class StandInDocument(StandInApplication app, DocumentTypeEnum type) : IKompasDocument
{
    /// <summary>Приложение документа: через него и компонент сборки читает свой файл.</summary>
    internal StandInApplication App { get; } = app;

    public static StandInDocument Create(StandInApplication app, DocumentTypeEnum type) => type switch
    {
        DocumentTypeEnum.ksDocumentPart or DocumentTypeEnum.ksDocumentAssembly => new StandInDocument3D(app, type),
        DocumentTypeEnum.ksDocumentDrawing => new StandInDrawing(app),
        DocumentTypeEnum.ksDocumentFragment => new StandInDocument2D(app, type),
        _ => new StandInDocument(app, type),
    };

    public string Name { get; set; } = "";
    public string PathName { get; set; } = "";
    public DocumentTypeEnum DocumentType { get; } = type;
    public bool Changed { get; set; } = true;
    public bool ReadOnly { get; set; }

    public bool Active
    {
        get => App.Active == this;
        set
        {
            if (value && App.Open.Contains(this)) App.Active = this;
        }
    }

    public bool Close(DocumentCloseOptions options)
    {
        if (options == DocumentCloseOptions.kdSaveChanges && Changed && !Save()) return false;
        App.Remove(this);
        return true;
    }

    public bool Save() => PathName.Length > 0 && !ReadOnly && Write(PathName);

    public bool SaveAs(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Write(full)) return false;
        PathName = full;
        Name = Path.GetFileName(full);
        ReadOnly = false;
        return true;
    }

    private bool Write(string path)
    {
        if (!string.Equals(Path.GetExtension(path), StandInDocuments.Extensions[DocumentType], StringComparison.OrdinalIgnoreCase))
            return false;
        var data = new JsonObject { ["type"] = DocumentType.ToString() };
        Store(data);
        File.WriteAllText(path, data.ToJsonString());
        Changed = false;
        return true;
    }

    /// <summary>Записать содержимое документа в JSON его файла.</summary>
    protected virtual void Store(JsonObject data) { }

    /// <summary>Прочитать содержимое документа из JSON его файла.</summary>
    public virtual void Load(JsonObject data) { }
}

/// <summary>Деталь или сборка: вершинный компонент отвечает и за IPart7, и за ksPart.</summary>
internal sealed partial class StandInDocument3D : StandInDocument, IKompasDocument3D, ksDocument3D
{
    private readonly StandInPart _top;

    public StandInDocument3D(StandInApplication app, DocumentTypeEnum type) : base(app, type) => _top = new StandInPart(this);

    public IPart7? TopPart => _top;

    public object? GetPart(int type) => type == -1 ? _top : null;

    protected override void Store(JsonObject data)
    {
        data["top"] = _top.Store();
        StoreEmbodiments(data);
        StoreVariables(data);
        StoreTree(data);
        StoreAssembly(data);
        StoreAppearance(data);
    }

    public override void Load(JsonObject data)
    {
        if (data["top"] is JsonObject top) _top.Load(top);
        LoadEmbodiments(data);
        LoadVariables(data);
        LoadTree(data);
        LoadAssembly(data);
        LoadAppearance(data);
    }

    /// <summary>Исполнения вершинной детали (Embodiments/).</summary>
    partial void StoreEmbodiments(JsonObject data);

    partial void LoadEmbodiments(JsonObject data);

    /// <summary>Переменные детали (ModelingServices/).</summary>
    partial void StoreVariables(JsonObject data);

    partial void LoadVariables(JsonObject data);

    /// <summary>Дерево построения и тела детали (Features/): после переменных — параметры узлов ссылаются на них.</summary>
    partial void StoreTree(JsonObject data);

    partial void LoadTree(JsonObject data);

    /// <summary>Компоненты и сопряжения сборки (Assemblies/); читаются до вида — вид компонентов ссылается на них.</summary>
    partial void StoreAssembly(JsonObject data);

    partial void LoadAssembly(JsonObject data);

    /// <summary>Вид детали, её тел, граней и операций (Appearance/); читается последним — после дерева.</summary>
    partial void StoreAppearance(JsonObject data);

    partial void LoadAppearance(JsonObject data);
}

/// <summary>Компонент: наименование, обозначение, материал и плотность.</summary>
internal sealed partial class StandInPart(StandInDocument owner) : IPart7, ksPart
{
    private string _name = "", _marking = "";

    public string Name { get => _name; set { _name = value ?? ""; owner.Changed = true; } }
    public string Marking { get => _marking; set { _marking = value ?? ""; owner.Changed = true; } }
    public string Material { get; private set; } = "";
    public double Density { get; private set; }
    public string material => Material;
    public double density => Density;

    /// <summary>
    /// In this stub, Name and Marking take effect as soon as they are set, and Update only returns
    /// true. In KOMPAS, property changes made through API7 objects are applied by Update.
    /// </summary>
    public bool Update() => true;

    public bool SetMaterial(string name, double density)
    {
        if (string.IsNullOrWhiteSpace(name) || density <= 0) return false;
        (Material, Density) = (name, density);
        owner.Changed = true;
        return true;
    }


    public JsonObject Store() => new()
    {
        ["name"] = _name, ["marking"] = _marking, ["material"] = Material, ["density"] = Density,
    };

    public void Load(JsonObject data)
    {
        _name = (string?)data["name"] ?? "";
        _marking = (string?)data["marking"] ?? "";
        Material = (string?)data["material"] ?? "";
        Density = (double?)data["density"] ?? 0;
    }
}

// Подставной КОМПАС-3D: графический документ (чертёж, фрагмент) — виды с их объектами, а у чертежа ещё
// листы оформления с основной надписью, технические требования и неуказанная шероховатость. Не САПР:
// объекты хранят то, что в них записали, и отвечают тем, что из записанного следует. Сохраняется в JSON.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Графический документ: один объект отвечает за IKompasDocument2D, IKompasDocument2D1 и ksDocument2D.</summary>
internal partial class StandInDocument2D : StandInDocument, IKompasDocument2D, IKompasDocument2D1, ksDocument2D
{
    private readonly StandInViewsManager _manager;
    private int _lastObject;

    public StandInDocument2D(StandInApplication app, DocumentTypeEnum type) : base(app, type)
    {
        _manager = new StandInViewsManager(new StandInViews(this));
        Views.Items.Add(new StandInView(this, 0) { Name = "Системный вид" });
    }

    internal StandInViews Views => (StandInViews)_manager.Views!;

    public object? LayoutSheets => Sheets;

    /// <summary>Листы оформления; у фрагмента их нет.</summary>
    internal virtual StandInLayoutSheets? Sheets => null;

    public object? ViewsAndLayersManager => _manager;

    /// <summary>Ссылка API5 для нового объекта.</summary>
    internal int NextReference() => ++_lastObject;

    /// <summary>Все живые объекты всех видов.</summary>
    internal IEnumerable<StandInObject> AllObjects => Views.Items.SelectMany(v => v.AllObjects);

    public bool GetObjectsGabarit(object objects, out double x1, out double y1, out double x2, out double y2)
    {
        (x1, y1, x2, y2) = (0, 0, 0, 0);
        if (objects is not object[] items) return false;
        (double, double, double, double)? box = null;
        foreach (var item in items)
        {
            if (item is not StandInObject own || !own.Alive || own.SheetBox() is not { } b) continue;
            box = box is { } a ? (Math.Min(a.Item1, b.Item1), Math.Min(a.Item2, b.Item2), Math.Max(a.Item3, b.Item3), Math.Max(a.Item4, b.Item4)) : b;
        }
        if (box is not { } found) return false;
        (x1, y1, x2, y2) = found;
        return true;
    }

    public int ksMoveObj(int reference, double dx, double dy)
    {
        var target = AllObjects.FirstOrDefault(o => o.Reference == reference);
        if (target == null || !double.IsFinite(dx) || !double.IsFinite(dy)) return 0;
        target.Move(dx, dy);
        Changed = true;
        return 1;
    }

    public object? RasterFormatParam() => new StandInRasterParam();

    public bool SaveAsToRasterFormat(string fileName, ksRasterFormatParam parameters)
    {
        if (parameters is not StandInRasterParam raster)
            throw new COMException("Параметры растра — не от этого КОМПАС.");
        var sheet = Sheets?.Items.FirstOrDefault()
            ?? throw new COMException("Подставной КОМПАС выводит в растр только чертёж — по его первому листу.");
        // Only the first sheet of a drawing is written to the image, and a fragment throws.
        // KOMPAS-3D itself also saves fragments to raster formats.
        return raster.WritePng(fileName, sheet.FormatWidth / 25.4, sheet.FormatHeight / 25.4);
    }

    protected override void Store(JsonObject data)
    {
        data["views"] = new JsonArray([.. Views.Items.Select(v => (JsonNode)v.Store())]);
        StoreSheets(data);
    }

    public override void Load(JsonObject data)
    {
        Views.Items.Clear();
        var loaded = new List<(StandInView View, JsonObject Data)>();
        foreach (var node in data["views"] as JsonArray ?? [])
        {
            if (node is not JsonObject item) continue;
            var view = StandInView.Create(this, item);
            Views.Items.Add(view);
            loaded.Add((view, item));
        }
        if (Views.Items.All(v => v.Number != 0)) Views.Items.Insert(0, new StandInView(this, 0) { Name = "Системный вид" });
        foreach (var (view, item) in loaded) view.LoadLinks(item);
        LoadSheets(data);
    }

    /// <summary>Листы и прочее, что есть только у чертежа.</summary>
    protected virtual void StoreSheets(JsonObject data) { }

    protected virtual void LoadSheets(JsonObject data) { }
}

/// <summary>Чертёж: листы оформления, технические требования, неуказанная шероховатость.</summary>
internal sealed class StandInDrawing : StandInDocument2D, IDrawingDocument
{
    private readonly StandInLayoutSheets _sheets;
    private readonly StandInTechnicalDemand _demand;
    private readonly StandInSpecRough _specRough;

    public StandInDrawing(StandInApplication app) : base(app, DocumentTypeEnum.ksDocumentDrawing)
    {
        _sheets = new StandInLayoutSheets(this);
        _sheets.Add();
        _demand = new StandInTechnicalDemand(this);
        _specRough = new StandInSpecRough(this);
    }

    internal override StandInLayoutSheets? Sheets => _sheets;

    public ITechnicalDemand? TechnicalDemand => _demand;

    public object? SpecRough => _specRough;

    protected override void StoreSheets(JsonObject data)
    {
        data["sheets"] = new JsonArray([.. _sheets.Items.Select(s => (JsonNode)s.Store())]);
        data["requirements"] = _demand.Text.Str ?? "";
        data["unspecifiedRough"] = _specRough.Store();
    }

    protected override void LoadSheets(JsonObject data)
    {
        if (data["sheets"] is JsonArray sheets && sheets.Count > 0)
        {
            _sheets.Items.Clear();
            foreach (var node in sheets)
                if (node is JsonObject item) ((StandInLayoutSheet)_sheets.Add()!).Load(item);
        }
        _demand.Text.Str = (string?)data["requirements"] ?? "";
        if (data["unspecifiedRough"] is JsonObject rough) _specRough.Load(rough);
    }
}

/// <summary>Менеджер видов и слоёв: только виды.</summary>
internal sealed class StandInViewsManager(Views views) : IViewsAndLayersManager
{
    public Views? Views { get; } = views;
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть цвета, отделки и текстур:
// один объект отвечает за API5 и API7, поэтому передача интерфейса возвращает тот же объект. Деталь держит
// свой вид (StandInLook) и отдаёт корень дерева построения; компонент сборки держит ещё и свой вид в сборке
// (по умолчанию — от источника, вида детали из её файла). Вид пишется в JSON документа.
// Компоненты сборки (PartCollection) держит часть сборок (Assemblies/).
using System.Text.Json.Nodes;
using Kompas6Constants;

namespace KompasStandIn;

public sealed partial class StandInApplication
{
    /// <summary>Тот же объект: подставная модель одна на оба API.</summary>
    public object? TransferInterface(object? obj, int api, int type) => obj;
}

internal sealed partial class StandInDocument3D
{
    public bool IsDetail() => DocumentType == DocumentTypeEnum.ksDocumentPart;

    partial void StoreAppearance(JsonObject data) => data["appearance"] = _top.StoreAppearance();

    partial void LoadAppearance(JsonObject data)
    {
        if (data["appearance"] is JsonObject look) _top.LoadAppearance(look);
    }
}

internal sealed partial class StandInPart : IStandInLooked
{
    private StandInLook? _look, _componentLook;
    private StandInFeature? _root;

    public string name => Name;

    /// <summary>Свой вид детали, как он записан в её файле (у вершины документа цвет всегда свой).</summary>
    public StandInLook Look => _look ??= new StandInLook(0) { Changed = Touch };

    /// <summary>Вид компонента в сборке: по умолчанию — от источника, то есть вид детали из её файла.</summary>
    private StandInLook ComponentLook => _componentLook ??= new StandInLook(2) { Changed = () => Assembly?.Touch() };

    /// <summary>Вид, который задают и читают через эту деталь: у компонента — его вид в сборке.</summary>
    StandInLook IStandInLooked.Look => Assembly is null ? Look : ComponentLook;

    /// <summary>Вид, который деталь показывает: у компонента — его вид в сборке поверх вида из файла.</summary>
    internal StandInLook Shown => Assembly is null ? Look : ComponentLook.Shown(Look);

    /// <summary>Корень дерева построения: его подчинённые — всё дерево детали.</summary>
    public object? GetFeature() => _root ??= new StandInFeature(null, this);

    public bool GetAdvancedColor(out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double transparency, out double emission) =>
        ((IStandInLooked)this).Look.Get(Assembly is null ? null : Look, out color, out ambient, out diffuse, out specularity, out shininess,
            out transparency, out emission);

    public bool SetAdvancedColor(int color, double ambient, double diffuse, double specularity,
        double shininess, double transparency, double emission) =>
        ((IStandInLooked)this).Look.Set(color, ambient, diffuse, specularity, shininess, transparency, emission);

    public int useColor
    {
        get => ((IStandInLooked)this).Look.UseColor;
        set => ((IStandInLooked)this).Look.SetUseColor(value);
    }

    /// <summary>Вид детали, её объектов и компонентов сборки для файла.</summary>
    internal JsonObject StoreAppearance()
    {
        var data = new JsonObject
        {
            ["part"] = Look.Store(),
            ["components"] = new JsonArray([.. Components.Select(c => c._componentLook?.Store())]),
        };
        StoreModelAppearance(data);
        return data;
    }

    internal void LoadAppearance(JsonObject data)
    {
        if (data["part"] is JsonObject part) Look.Load(part);
        if (data["components"] is JsonArray components)
            foreach (var (look, component) in components.Zip(Components))
                if (look is JsonObject stored) component.ComponentLook.Load(stored);
        LoadModelAppearance(data);
    }

    /// <summary>Вид тел, граней и операций (Appearance/StandInModelLooks.cs).</summary>
    partial void StoreModelAppearance(JsonObject data);

    partial void LoadModelAppearance(JsonObject data);
}

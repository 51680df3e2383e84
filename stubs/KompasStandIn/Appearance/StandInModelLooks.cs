// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Вид объектов дерева, тел и граней.
// Операция держит свой вид (по умолчанию — от источника, детали); тела и грани пересоздаются при каждом
// пересчёте, поэтому их вид помнит деталь: тела — по номеру, грани — по точке и нормали (StandInFaceKey).
// Тело по умолчанию наследует вид детали, грань — вид своего тела. У эскизов, плоскостей, осей, рёбер и
// вершин цвета тела нет: их оптика отрицательна, задать им цвет нельзя. Вид пишется в JSON документа.
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;

namespace KompasStandIn;

internal abstract partial class StandInEntity : IStandInLooked
{
    private StandInLook? _look;
    private bool _lookSet;

    /// <summary>Вид объекта: свой у операции (по умолчанию — от источника, детали); грань берёт его у детали.</summary>
    internal virtual StandInLook Look => _look ??= new StandInLook(2) { Changed = () => { _lookSet = true; Part.Touch(); } };

    StandInLook IStandInLooked.Look => Look;

    /// <summary>От кого объект наследует вид: операция — от детали.</summary>
    internal virtual StandInLook Inherited => Part.Shown;

    /// <summary>Вид задавали (его надо помнить в файле).</summary>
    internal bool HasOwnLook => _lookSet;

    /// <summary>Вид из файла.</summary>
    internal void LoadLook(JsonObject data)
    {
        Look.Load(data);
        _lookSet = true;
    }

    /// <summary>Несёт ли объект цвет тела: у эскиза, плоскости, оси, ребра и вершины его нет.</summary>
    private bool HasOptics => this is not (StandInSketch or StandInPlaneEntity or StandInDefaultEntity or StandInEdge or StandInVertex);

    public bool GetAdvancedColor(out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double transparency, out double emission)
    {
        Look.Get(Inherited, out color, out ambient, out diffuse, out specularity, out shininess, out transparency, out emission);
        if (!HasOptics) (ambient, specularity) = (-1, -1);
        return true;
    }

    public bool SetAdvancedColor(int color, double ambient, double diffuse, double specularity,
        double shininess, double transparency, double emission) =>
        HasOptics && Look.Set(color, ambient, diffuse, specularity, shininess, transparency, emission);

    public int useColor
    {
        get => Look.UseColor;
        set => Look.SetUseColor(value);
    }
}

internal sealed partial class StandInFace
{
    internal override StandInLook Look => Part.FaceLook(this);

    /// <summary>Грань наследует вид своего тела.</summary>
    internal override StandInLook Inherited => Body.Shown;
}

/// <summary>Тело отвечает и за цвет API7 (<see cref="IColorParam7"/>) и карты текстуры.</summary>
internal sealed partial class StandInBody : IColorParam7, IStandInLooked
{
    /// <summary>Вид тела — у детали по номеру тела; по умолчанию от владельца (детали).</summary>
    public StandInLook Look => Part.BodyLook(this);

    /// <summary>Вид, который тело показывает: свой или детали.</summary>
    internal StandInLook Shown => Look.Shown(Part.Shown);

    public ksUseColorEnum UseColor
    {
        get => (ksUseColorEnum)Look.UseColor;
        set => Look.SetUseColor((int)value);
    }

    public bool GetAdvancedColor(out int color, out double ambient, out double diffuse, out double specularity,
        out double shininess, out double transparency, out double emission) =>
        Look.Get(Part.Shown, out color, out ambient, out diffuse, out specularity, out shininess, out transparency, out emission);

    public bool SetAdvancedColor(int color, double ambient, double diffuse, double specularity,
        double shininess, double transparency, double emission) =>
        Look.Set(color, ambient, diffuse, specularity, shininess, transparency, emission);
}

internal sealed partial class StandInPart
{
    private readonly Dictionary<int, StandInLook> _bodyLooks = [];
    private readonly List<(StandInFaceKey Key, StandInLook Look)> _faceLooks = [];

    /// <summary>Вид тела по его номеру; незаданный — новый, от владельца, запоминается при первой записи.</summary>
    internal StandInLook BodyLook(StandInBody body)
    {
        var index = Bodies.ToList().IndexOf(body);
        if (_bodyLooks.TryGetValue(index, out var known)) return known;
        StandInLook look = null!;
        look = new StandInLook(1) { Changed = () => { _bodyLooks[index] = look; Touch(); } };
        return look;
    }

    /// <summary>Вид грани по точке и нормали; незаданный — новый, от тела, запоминается при первой записи.</summary>
    internal StandInLook FaceLook(StandInFace face)
    {
        var known = _faceLooks.FirstOrDefault(f => f.Key.Distance(face.Geometry) <= StandInFaceKey.Tolerance);
        if (known.Look is not null) return known.Look;
        StandInLook look = null!;
        var key = StandInFaceKey.Of(face)!;
        look = new StandInLook(1)
        {
            Changed = () =>
            {
                if (!_faceLooks.Any(f => f.Look == look)) _faceLooks.Add((key, look));
                Touch();
            },
        };
        return look;
    }

    partial void StoreModelAppearance(JsonObject data)
    {
        data["features"] = new JsonArray([.. Tree.Select((e, i) => (e, i)).Where(t => t.e.HasOwnLook)
            .Select(t => (JsonNode)new JsonObject { ["tree"] = t.i, ["look"] = t.e.Look.Store() })]);
        data["bodies"] = new JsonArray([.. _bodyLooks.Select(b => (JsonNode)new JsonObject { ["index"] = b.Key, ["look"] = b.Value.Store() })]);
        data["faces"] = new JsonArray([.. _faceLooks.Select(f => (JsonNode)new JsonObject { ["key"] = f.Key.Store(), ["look"] = f.Look.Store() })]);
    }

    partial void LoadModelAppearance(JsonObject data)
    {
        foreach (var item in (data["features"] as JsonArray ?? []).OfType<JsonObject>())
            if ((int?)item["tree"] is int i && i >= 0 && i < Tree.Count && item["look"] is JsonObject look)
                Tree[i].LoadLook(look);
        foreach (var item in (data["bodies"] as JsonArray ?? []).OfType<JsonObject>())
            if ((int?)item["index"] is int i && item["look"] is JsonObject look)
                (_bodyLooks[i] = new StandInLook(1) { Changed = Touch }).Load(look);
        foreach (var item in (data["faces"] as JsonArray ?? []).OfType<JsonObject>())
            if (StandInFaceKey.Load(item["key"]) is { } key && item["look"] is JsonObject look)
            {
                var stored = new StandInLook(1) { Changed = Touch };
                stored.Load(look);
                _faceLooks.Add((key, stored));
            }
    }
}

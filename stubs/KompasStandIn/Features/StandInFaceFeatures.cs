// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Операции над гранями: оболочка (торцы
// призмы убираются, стенка толщиной t внутрь — вырез отодвинутого внутрь профиля, наружу — призма,
// отодвинутая наружу, минус прежняя), уклон граней и ребро жёсткости (записываются, тело не меняют).
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants3D;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Оболочка: обе формы определения (ksShellDefinition и ksThinDefinition).</summary>
internal sealed class StandInShell(StandInPart part)
    : StandInOperation(part, Obj3dType.o3d_shellOperation), ksShellDefinition, ksThinDefinition
{
    private readonly StandInEntityList _faces = new() { Accepts = o => o is StandInFace };
    private List<StandInFaceKey>? _keys;

    protected override string DefaultName => "Оболочка";

    public object? FaceArray() => _faces;

    public object? array() => _faces;

    public double thickness { get; set; }

    /// <summary>true — стенка внутрь, false — наружу.</summary>
    public bool thinType { get; set; } = true;

    public bool SetSideParam(bool side, bool thin1, bool thin2, double value1, double value2)
    {
        // Первая форма: толщина стороны 1 — наружу, стороны 2 — внутрь.
        (thinType, thickness) = thin1 ? (false, value1) : (true, value2);
        return true;
    }

    private IReadOnlyList<StandInFaceKey> Keys => _keys ??= [.. _faces.Items.Select(StandInFaceKey.Of).OfType<StandInFaceKey>()];

    protected override bool Defined => _faces.GetCount() > 0;

    protected override IEnumerable<(string Note, double Value)> Parameters =>
        [("Толщина стенки 1", thinType ? 0 : thickness), ("Толщина стенки 2", thinType ? thickness : 0)];

    protected override bool Build()
    {
        _keys = null;
        return base.Build();
    }

    internal override void Apply(StandInBuild build)
    {
        var t = thinType ? P("Толщина стенки 2", thickness) : P("Толщина стенки 1", thickness);
        var faces = Keys.Select(build.Face).ToList();
        if (faces.Any(f => f is null) || !(t > 0))
        {
            build.Fail(faces.Any(f => f is null) ? 5 : 29);
            return;
        }
        // Убираемые торцы — по призмам; боковые грани стенки не открывают (записываются).
        foreach (var group in faces.Where(f => !f!.Inner && f.Role != FaceRole.Side).GroupBy(f => f!.Prism))
        {
            var p = group.Key;
            var (openBottom, openTop) = (group.Any(f => f!.Role == FaceRole.Bottom), group.Any(f => f!.Role == FaceRole.Top));
            if (thinType)
            {
                if (StandInSketches.OffsetProfile(p.Profile, -t) is not { } inner || p.Height <= (openBottom ? 0 : t) + (openTop ? 0 : t))
                {
                    build.Fail(29);
                    return;
                }
                build.Cut(new Prism(p.Frame, inner, openBottom ? p.Z0 - 1 : p.Z0 + t, openTop ? p.Z1 + 1 : p.Z1 - t));
            }
            else
            {
                if (StandInSketches.OffsetProfile(p.Profile, t) is not { } outer)
                {
                    build.Fail(29);
                    return;
                }
                build.Add(new Prism(p.Frame, outer, openBottom ? p.Z0 : p.Z0 - t, openTop ? p.Z1 : p.Z1 + t));
                build.Cut(new Prism(p.Frame, p.Profile, openBottom ? p.Z0 - 1 : p.Z0, openTop ? p.Z1 + 1 : p.Z1));
            }
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["faces"] = new JsonArray([.. Keys.Select(k => k.Store())]);
        data["thickness"] = thickness;
        data["inward"] = thinType;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _keys = [.. (data["faces"] as JsonArray ?? []).Select(StandInFaceKey.Load).OfType<StandInFaceKey>()];
        thickness = (double?)data["thickness"] ?? 0;
        thinType = (bool?)data["inward"] ?? true;
        return _keys.Count > 0;
    }
}

/// <summary>Уклон граней: обе формы определения (ksInclineDefinition и ksDraftDefinition). Тело не меняется.</summary>
internal sealed class StandInIncline(StandInPart part)
    : StandInOperation(part, Obj3dType.o3d_incline), ksInclineDefinition, ksDraftDefinition
{
    private readonly StandInEntityList _faces = new() { Accepts = o => o is StandInFace };
    private List<StandInFaceKey>? _keys;
    private object? _plane;

    protected override string DefaultName => "Уклон";

    public object? FaceArray() => _faces;

    public object? Array() => _faces;

    public double angle { get; set; }

    /// <summary>true — наружу, false — внутрь.</summary>
    public bool direction { get; set; }

    public bool SetPlane(object plane)
    {
        if ((plane as IStandInPlanar)?.PlaneFrame is null) return false;
        _plane = plane;
        return true;
    }

    /// <summary>
    /// ByNormal, Conical and ButtonHandle are ignored here; only the angle and the outward flag are
    /// kept. In KOMPAS those flags change how the draft is built.
    /// </summary>
    public bool SetDraftParam(bool ByNormal, bool Conical, double Angle, bool DraftOutward, bool ButtonHandle)
    {
        (angle, direction) = (Angle, DraftOutward);
        return true;
    }

    internal override IEnumerable<StandInEntity> Inputs => _plane is StandInEntity { Kind: not Obj3dType.o3d_face } e ? [e] : [];

    private IReadOnlyList<StandInFaceKey> Keys => _keys ??= [.. _faces.Items.Select(StandInFaceKey.Of).OfType<StandInFaceKey>()];

    protected override bool Defined => _faces.GetCount() > 0 && _plane is not null;

    protected override IEnumerable<(string Note, double Value)> Parameters => [("Угол уклона", angle)];

    protected override bool Build()
    {
        _keys = null;
        return base.Build();
    }

    internal override void Apply(StandInBuild build)
    {
        var value = P("Угол уклона", angle);
        if (!(value > 0 && value < 90)) build.Fail(28);
        else if (Keys.Any(k => build.Face(k) is null)) build.Fail(5);
        // Наклонённые грани подставная модель не строит: тело остаётся прежним.
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["faces"] = new JsonArray([.. Keys.Select(k => k.Store())]);
        data["plane"] = refs.Of(_plane);
        data["angle"] = angle;
        data["direction"] = direction;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _keys = [.. (data["faces"] as JsonArray ?? []).Select(StandInFaceKey.Load).OfType<StandInFaceKey>()];
        _plane = refs.Resolve(data["plane"]);
        angle = (double?)data["angle"] ?? 0;
        direction = (bool?)data["direction"] ?? false;
        return _keys.Count > 0;
    }
}

/// <summary>Ребро жёсткости по эскизу: обе формы определения. Тело не меняется, эскиз — обязателен.</summary>
internal sealed class StandInRib(StandInPart part) : StandInOperation(part, Obj3dType.o3d_ribOperation), ksRibDefinition
{
    private readonly StandInEntityList _sketches = new() { Accepts = o => o is StandInSketch { Built: true } };
    private (short Type, double Normal, double Reverse) _thin;

    protected override string DefaultName => "Ребро жёсткости";

    /// <summary>
    /// The type argument is ignored and true is always returned. In KOMPAS this call sets the rib's
    /// direction.
    /// </summary>
    public bool SetDirectionType(short type) => true;

    public double angle { get; set; }

    public double draftAngle { get; set; }

    public bool SetSideParameters(bool symmetric, bool sideType, double depth)
    {
        _thin = symmetric ? ((short)Direction_Type.dtBoth, depth / 2, depth / 2) : ((short)Direction_Type.dtNormal, depth, 0);
        side = (short)(sideType ? 1 : 0);
        return true;
    }

    public object? SketchArray() => _sketches;

    public bool SetSketch(object sketch) => _sketches.Add(sketch);

    public int index { get; set; }

    public short side { get; set; }

    public bool SetThinParam(short thinType, double normalThickness, double reverseThickness)
    {
        _thin = (thinType, normalThickness, reverseThickness);
        return true;
    }

    internal override IEnumerable<StandInEntity> Inputs => _sketches.Items.OfType<StandInEntity>();

    protected override bool Defined => _sketches.GetCount() > 0;

    protected override IEnumerable<(string Note, double Value)> Parameters =>
        [("Толщина стенки 1", _thin.Normal), ("Толщина стенки 2", _thin.Reverse), ("Угол уклона", angle)];

    internal override void Apply(StandInBuild build)
    {
        // Ребро строится по основной геометрии эскиза и упирается в тело: без тела или без линий — ошибка.
        var sketch = _sketches.Items.OfType<StandInSketch>().First();
        if (!sketch.Drawing.Items.Any(i => i.LineStyle == SketchItem.MainStyle)) build.Fail(25);
        else if (build.Bodies.Count == 0) build.Fail(16);
        else if (!(P("Толщина стенки 1", _thin.Normal) + P("Толщина стенки 2", _thin.Reverse) > 0)) build.Fail(29);
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["sketches"] = new JsonArray([.. _sketches.Items.Select(refs.Of)]);
        data["thin"] = new JsonArray(_thin.Type, _thin.Normal, _thin.Reverse);
        data["angle"] = angle;
        data["side"] = side;
        data["index"] = index;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _sketches.Replace((data["sketches"] as JsonArray ?? []).Select(refs.Resolve).OfType<StandInSketch>());
        if (data["thin"] is JsonArray { Count: 3 } t) _thin = ((short?)t[0] ?? 0, (double?)t[1] ?? 0, (double?)t[2] ?? 0);
        angle = (double?)data["angle"] ?? 0;
        side = (short?)data["side"] ?? 0;
        index = (int?)data["index"] ?? 0;
        return _sketches.GetCount() > 0;
    }
}

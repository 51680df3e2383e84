// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Массивы и зеркала: копия повторяет вклад
// исходных операций в тела, пропуская их призмы через перенос (массив по сетке), поворот (круговой массив) или
// отражение в плоскости (зеркальная копия); зеркало всего тела добавляет к каждому телу его отражение.
// Обе формы определения каждой операции (первая — по номерам осей и плоскостей, вторая — по объектам).
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants3D;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Общее у массивов и зеркальной копии: копируемые операции и повтор их вклада.</summary>
internal abstract class StandInCopy(StandInPart part, Obj3dType kind) : StandInOperation(part, kind)
{
    protected readonly StandInEntityList Operations = new() { Accepts = o => o is StandInOperation { Built: true } };

    internal override IEnumerable<StandInEntity> Inputs => Operations.Items.OfType<StandInEntity>();

    /// <summary>
    /// Stored and saved but never read by Apply, which always replays the source operations; in
    /// KOMPAS a geometric array copies the resulting geometry instead of repeating the operations.
    /// </summary>
    public bool geomArray { get; set; }

    protected override bool Defined => Operations.GetCount() > 0;

    /// <summary>Преобразования копий (без исходного положения); null — определение не годится.</summary>
    protected abstract IReadOnlyList<StandInMotion>? Copies(StandInBuild build);

    internal override void Apply(StandInBuild build)
    {
        if (Copies(build) is not { } copies)
        {
            build.Fail(28);
            return;
        }
        var saved = build.Motion;
        try
        {
            foreach (var motion in copies)
            {
                build.Motion = saved.After(motion);
                foreach (var source in Operations.Items.OfType<StandInEntity>().Where(s => !s.Excluded))
                {
                    source.Apply(build);
                    if (build.Current?.Error != 0) return;
                }
            }
        }
        finally
        {
            build.Motion = saved;
        }
    }

    protected void StoreOperations(JsonObject data, StandInTreeRefs refs) =>
        data["operations"] = new JsonArray([.. Operations.Items.Select(refs.Of)]);

    protected bool LoadOperations(JsonObject data, StandInTreeRefs refs)
    {
        Operations.Replace((data["operations"] as JsonArray ?? []).Select(refs.Resolve).OfType<StandInOperation>());
        geomArray = (bool?)data["geometric"] ?? false;
        return Operations.GetCount() > 0;
    }

    /// <summary>Прямая объекта (ось, прямое ребро); null — объект не прямая.</summary>
    protected static (Vec3 Point, Vec3 Direction)? LineOf(object? axis) => (axis as IStandInLinear)?.Line;

    /// <summary>Координатная ось по номеру (0 — X, 1 — Y, 2 — Z): первая форма определения.</summary>
    protected static (Vec3 Point, Vec3 Direction) AxisByNumber(int axis) =>
        (Vec3.Zero, axis switch { 0 => Vec3.UnitX, 1 => Vec3.UnitY, _ => Vec3.UnitZ });
}

/// <summary>Массив по сетке (одно направление): обе формы определения.</summary>
internal sealed class StandInLinearPattern(StandInPart part)
    : StandInCopy(part, Obj3dType.o3d_meshCopy), ksMeshCopyDefinition, ksLinearPatternDefinition
{
    private object? _axis;
    private int _axisNumber = -1;
    private (bool Reverse, double Angle, int Count, double Step, bool Factor) _first = (false, 0, 2, 0, false);

    protected override string DefaultName => "Массив по сетке";

    public bool SetAxis1(object axis)
    {
        if (LineOf(axis) is null) return false;
        _axis = axis;
        return true;
    }

    public bool SetCopyParamAlongAxis(bool along, double angle, int count, double step, bool factor)
    {
        _first = (!along, angle, count, step, factor);
        return true;
    }

    /// <summary>
    /// Kept and saved only: Copies lays out copies along the first axis alone, while a KOMPAS mesh
    /// copy also repeats them count2 times along a second axis.
    /// </summary>
    public int count2 { get; set; } = 1;

    public object? OperationArray() => Operations;

    public object? GetOperationArray() => Operations;

    public bool SetDirectionParam(bool geometric, short axisType, short directionType)
    {
        (geomArray, _axisNumber) = (geometric, axisType);
        _first.Reverse = directionType == (short)Direction_Type.dtReverse;
        return true;
    }

    public bool SetInstanceParam(int countInstance, double step)
    {
        (_first.Count, _first.Step) = (countInstance, step);
        return true;
    }

    internal override IEnumerable<StandInEntity> Inputs =>
        base.Inputs.Concat(_axis is StandInEntity { Built: true } e && Part.Tree.Contains(e) ? [e] : []);

    protected override bool Defined => base.Defined && (_axis is not null || _axisNumber >= 0);

    protected override IEnumerable<(string Note, double Value)> Parameters => [("N 1", _first.Count), ("Шаг 1", _first.Step)];

    protected override IReadOnlyList<StandInMotion>? Copies(StandInBuild build)
    {
        var count = (int)Math.Round(P("N 1", _first.Count));
        var step = P("Шаг 1", _first.Step);
        var line = _axis is not null ? LineOf(_axis) : AxisByNumber(_axisNumber);
        if (count < 1 || !(step > 0) || line is not var (_, direction)) return null;
        var along = direction.Normalized() * (_first.Reverse ? -step : step);
        return [.. Enumerable.Range(1, count - 1).Select(k => StandInMotion.Translation(along * k))];
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        StoreOperations(data, refs);
        data["geometric"] = geomArray;
        data["axis"] = refs.Of(_axis);
        data["axisNumber"] = _axisNumber;
        data["first"] = new JsonArray(_first.Reverse, _first.Angle, _first.Count, _first.Step, _first.Factor);
        data["count2"] = count2;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _axis = refs.Resolve(data["axis"]);
        _axisNumber = (int?)data["axisNumber"] ?? -1;
        if (data["first"] is JsonArray { Count: 5 } f)
            _first = ((bool?)f[0] ?? false, (double?)f[1] ?? 0, (int?)f[2] ?? 2, (double?)f[3] ?? 0, (bool?)f[4] ?? false);
        count2 = (int?)data["count2"] ?? 1;
        return LoadOperations(data, refs);
    }
}

/// <summary>Массив по концентрической сетке: копии по кругу вокруг оси; обе формы определения.</summary>
internal sealed class StandInCircularPattern(StandInPart part)
    : StandInCopy(part, Obj3dType.o3d_circularCopy), ksCircularCopyDefinition, ksCircularPatternDefinition
{
    private object? _axis;
    private int _axisNumber = -1;

    protected override string DefaultName => "Массив по концентрической сетке";

    public bool SetAxis(object axis)
    {
        if (LineOf(axis) is null) return false;
        _axis = axis;
        return true;
    }

    /// <summary>
    /// count1, step1 and factor1 are stored and saved but never used: Copies builds only the ring
    /// given by count2 and step2, while KOMPAS also repeats the copies in count1 radial rows.
    /// </summary>
    public int count1 { get; set; } = 1;
    public double step1 { get; set; }
    public bool factor1 { get; set; }
    public int count2 { get; set; } = 2;
    public double step2 { get; set; }
    public bool factor2 { get; set; }
    public bool inverce { get; set; }

    public object? GetOperationArray() => Operations;

    public bool pattern1d { get; set; }

    public bool SetDirectionParam(bool reverse, bool geometric, double ang, short axis)
    {
        (inverce, geomArray, _axisNumber, step2) = (reverse, geometric, axis, ang);
        return true;
    }

    public bool SetInstanceParam(int numberIn1, double step1)
    {
        (count2, step2) = (numberIn1, step1);
        return true;
    }

    internal override IEnumerable<StandInEntity> Inputs =>
        base.Inputs.Concat(_axis is StandInEntity { Built: true } e && Part.Tree.Contains(e) ? [e] : []);

    protected override bool Defined => base.Defined && (_axis is not null || _axisNumber >= 0);

    protected override IEnumerable<(string Note, double Value)> Parameters => [("N 2", count2), ("Шаг 2", step2)];

    protected override IReadOnlyList<StandInMotion>? Copies(StandInBuild build)
    {
        var count = (int)Math.Round(P("N 2", count2));
        var step = P("Шаг 2", step2);
        var line = _axis is not null ? LineOf(_axis) : AxisByNumber(_axisNumber);
        if (count < 1 || !(step > 0) || line is not var (point, direction)) return null;
        var axis = direction.Normalized();
        var angle = (inverce ? -step : step) * Math.PI / 180;
        return [.. Enumerable.Range(1, count - 1).Select(k => StandInMotion.Rotation(point, axis, angle * k))];
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        StoreOperations(data, refs);
        data["geometric"] = geomArray;
        data["axis"] = refs.Of(_axis);
        data["axisNumber"] = _axisNumber;
        data["rings"] = new JsonArray(count1, step1, factor1, count2, step2, factor2, inverce, pattern1d);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _axis = refs.Resolve(data["axis"]);
        _axisNumber = (int?)data["axisNumber"] ?? -1;
        if (data["rings"] is JsonArray { Count: 8 } r)
        {
            (count1, step1, factor1) = ((int?)r[0] ?? 1, (double?)r[1] ?? 0, (bool?)r[2] ?? false);
            (count2, step2, factor2) = ((int?)r[3] ?? 2, (double?)r[4] ?? 0, (bool?)r[5] ?? false);
            (inverce, pattern1d) = ((bool?)r[6] ?? false, (bool?)r[7] ?? false);
        }
        return LoadOperations(data, refs);
    }
}

/// <summary>Плоскость зеркала: объект-плоскость (вторая форма) или номер базовой плоскости (первая: 0 — XY, 1 — XZ, 2 — YZ).</summary>
internal static class StandInMirrorPlanes
{
    public static Plane3? Of(object? plane, int number) =>
        (plane as IStandInPlanar)?.PlaneFrame is { } frame ? frame.PlaneXY
        : number switch
        {
            0 => new Plane3(Vec3.Zero, Vec3.UnitZ),
            1 => new Plane3(Vec3.Zero, Vec3.UnitY),
            2 => new Plane3(Vec3.Zero, Vec3.UnitX),
            _ => null,
        };
}

/// <summary>Зеркальная копия операций: обе формы определения.</summary>
internal sealed class StandInMirrorCopy(StandInPart part)
    : StandInCopy(part, Obj3dType.o3d_mirrorOperation), ksMirrorCopyDefinition, ksMirrorDefinition
{
    private object? _plane;

    protected override string DefaultName => "Зеркальный массив";

    public bool SetPlane(object plane)
    {
        if ((plane as IStandInPlanar)?.PlaneFrame is null) return false;
        _plane = plane;
        return true;
    }

    public short plane { get; set; } = -1;

    public bool srcCopyOperation { get; set; }

    public object? GetOperationArray() => Operations;

    internal override IEnumerable<StandInEntity> Inputs =>
        base.Inputs.Concat(_plane is StandInEntity { Built: true } e && Part.Tree.Contains(e) ? [e] : []);

    protected override bool Defined => base.Defined && StandInMirrorPlanes.Of(_plane, plane) is not null;

    protected override IEnumerable<(string Note, double Value)> Parameters => [];

    protected override IReadOnlyList<StandInMotion>? Copies(StandInBuild build) =>
        StandInMirrorPlanes.Of(_plane, plane) is { } mirror ? [StandInMotion.Reflection(mirror)] : null;

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        StoreOperations(data, refs);
        data["plane"] = refs.Of(_plane);
        data["planeNumber"] = plane;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _plane = refs.Resolve(data["plane"]);
        plane = (short?)data["planeNumber"] ?? -1;
        return LoadOperations(data, refs);
    }
}

/// <summary>Зеркальное отражение всего тела: к каждому телу добавляется его отражение; обе формы определения.</summary>
internal sealed class StandInMirrorAll(StandInPart part)
    : StandInOperation(part, Obj3dType.o3d_mirrorAllOperation), ksMirrorCopyAllDefinition, ksMirrorPartDefinition
{
    private object? _plane;

    protected override string DefaultName => "Зеркально отразить тело";

    public bool SetPlane(object plane)
    {
        if ((plane as IStandInPlanar)?.PlaneFrame is null) return false;
        _plane = plane;
        return true;
    }

    public short plane { get; set; } = -1;

    public bool SetElementsArray(short elements) => true;

    internal override IEnumerable<StandInEntity> Inputs =>
        _plane is StandInEntity { Built: true } e && Part.Tree.Contains(e) ? [e] : [];

    protected override bool Defined => StandInMirrorPlanes.Of(_plane, plane) is not null;

    protected override IEnumerable<(string Note, double Value)> Parameters => [];

    internal override void Apply(StandInBuild build)
    {
        if (build.Bodies.Count == 0 || StandInMirrorPlanes.Of(_plane, plane) is not { } mirror)
        {
            build.Fail(build.Bodies.Count == 0 ? 27 : 28);
            return;
        }
        var reflect = build.Motion.After(StandInMotion.Reflection(mirror));
        for (var i = 0; i < build.Bodies.Count; i++)
        {
            var shape = build.Bodies[i].Shape;
            if (shape.Clips.Count > 0)
            {
                build.Fail(27);
                return;
            }
            build.Replace(i, shape.Joined(new ModelBody(shape.Positives.Select(reflect.Map), shape.Cuts.Select(reflect.Map),
                cutsBefore: shape.CutsBefore)));
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["plane"] = refs.Of(_plane);
        data["planeNumber"] = plane;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _plane = refs.Resolve(data["plane"]);
        plane = (short?)data["planeNumber"] ?? -1;
        return StandInMirrorPlanes.Of(_plane, plane) is not null;
    }
}

/// <summary>Фабрики операций дерева: тип объекта → новый объект (<see cref="StandInPart.NewEntity"/>).</summary>
internal static class StandInFeatureKinds
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        var f = StandInPart.FeatureFactories;
        f[Obj3dType.o3d_bossExtrusion] = p => new StandInBossExtrusion(p);
        f[Obj3dType.o3d_cutExtrusion] = p => new StandInCutExtrusion(p);
        f[Obj3dType.o3d_bossRotated] = p => new StandInRotation(p, cut: false);
        f[Obj3dType.o3d_cutRotated] = p => new StandInRotation(p, cut: true);
        f[Obj3dType.o3d_bossEvolution] = p => new StandInEvolution(p, cutKind: false);
        f[Obj3dType.o3d_cutEvolution] = p => new StandInEvolution(p, cutKind: true);
        f[Obj3dType.o3d_bossLoft] = p => new StandInLoft(p, cutKind: false);
        f[Obj3dType.o3d_cutLoft] = p => new StandInLoft(p, cutKind: true);
        f[Obj3dType.o3d_fillet] = p => new StandInFillet(p);
        f[Obj3dType.o3d_chamfer] = p => new StandInChamfer(p);
        f[Obj3dType.o3d_shellOperation] = p => new StandInShell(p);
        f[Obj3dType.o3d_incline] = p => new StandInIncline(p);
        f[Obj3dType.o3d_ribOperation] = p => new StandInRib(p);
        f[Obj3dType.o3d_meshCopy] = p => new StandInLinearPattern(p);
        f[Obj3dType.o3d_circularCopy] = p => new StandInCircularPattern(p);
        f[Obj3dType.o3d_mirrorOperation] = p => new StandInMirrorCopy(p);
        f[Obj3dType.o3d_mirrorAllOperation] = p => new StandInMirrorAll(p);
    }
}

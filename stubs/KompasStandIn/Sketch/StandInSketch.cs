// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Эскиз детали: объект модели (ksEntity),
// своё определение (ksSketchDefinition: плоскость, открыть и закрыть на редактирование) и эскиз API7 (ISketch:
// проекции осей и начала координат, точки в осях детали, определённость). Плоскость — базовая, вспомогательная
// или плоская грань; её система координат запоминается при Create(). Переменные размеров эскиза — узел
// дерева отдаёт их коллекцией ksVariableCollection; выражение над переменными детали двигает геометрию.
using System.Globalization;
using System.Runtime.InteropServices;
using Kompas6API5;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Эскиз детали.</summary>
internal sealed partial class StandInSketch : StandInEntity, ksSketchDefinition, ISketch, IModelObject
{
    private static int _lastReference = 2_000_000;
    private object? _plane;
    private int _lastVariable;

    public StandInSketch(StandInPart part) : base(part, Obj3dType.o3d_sketch) => Drawing = new StandInSketchDocument(this);

    /// <summary>Рисунок эскиза — документ, который отдаёт <see cref="BeginEdit"/>.</summary>
    internal StandInSketchDocument Drawing { get; }

    /// <summary>Объект, на котором построен эскиз (плоскость или грань).</summary>
    internal object? PlaneSource => _plane;

    /// <summary>Система координат эскиза в осях детали — по нынешнему положению его плоскости; null — эскиз не построен.</summary>
    internal Frame? Frame => Built ? (_plane as IStandInPlanar)?.PlaneFrame ?? _frame : null;

    private Frame? _frame;

    /// <summary>Эскиз открыт на редактирование.</summary>
    internal bool Editing { get; private set; }

    /// <summary>Переменные размеров эскиза по порядку создания.</summary>
    internal List<StandInSketchVariable> VariableList { get; } = [];

    protected override string DefaultName => "Эскиз";

    protected override bool Build()
    {
        if ((_plane as IStandInPlanar)?.PlaneFrame is not { } frame) return false;
        _frame = frame;
        return true;
    }

    internal override object? Variables => new StandInSketchVariables(VariableList);

    /// <summary>Плоскость эскиза, если она — объект дерева, или операция, давшая его грань: их удаление уносит эскиз.</summary>
    internal override IEnumerable<StandInEntity> Inputs =>
        ((_plane as StandInFace)?.Maker ?? _plane) is StandInEntity plane && Part.Tree.Contains(plane) ? [plane] : [];

    /// <summary>Записать плоскость (ссылкой и системой координат) и геометрию рисунка.</summary>
    internal override void StoreInputs(System.Text.Json.Nodes.JsonObject data, StandInTreeRefs refs)
    {
        data["plane"] = refs.Of(_plane);
        if (Frame is { } frame) data["frame"] = SketchStore.Of(frame);
        data["items"] = SketchStore.Items(Drawing);
    }

    /// <summary>Прочитать плоскость и геометрию; размеры и ограничения в файл не пишутся — геометрия стоит, где записана.</summary>
    internal override bool LoadInputs(System.Text.Json.Nodes.JsonObject data, StandInTreeRefs refs)
    {
        _plane = refs.Resolve(data["plane"]) is IStandInPlanar plane ? plane : null;
        _frame = SketchStore.Frame(data["frame"]);
        SketchStore.Load(Drawing, data["items"] as System.Text.Json.Nodes.JsonArray);
        return _plane is not null || _frame is not null;
    }

    // ——— ksSketchDefinition ———

    public bool SetPlane(object plane)
    {
        if (Built || (plane as IStandInPlanar)?.PlaneFrame is null) return false;
        _plane = plane;
        return true;
    }

    public object? BeginEdit()
    {
        if (!Built) return null;
        Refresh();
        Editing = true;
        return Drawing;
    }

    public bool EndEdit()
    {
        if (!Editing) return false;
        Editing = false;
        Drawing.Solve();
        return true;
    }

    // ——— ISketch, IModelObject ———

    public string Name { get => name; set => name = value ?? ""; }

    public int Reference { get; } = Interlocked.Increment(ref _lastReference);

    public ksObj3dTypeEnum ModelObjectType => (ksObj3dTypeEnum)(int)Obj3dType.o3d_sketch;

    IPart7? IModelObject.Part => Part;

    public bool GetPoint3D(double x, double y, out double x3d, out double y3d, out double z3d)
    {
        (x3d, y3d, z3d) = (0, 0, 0);
        if (Frame is not { } frame) return false;
        (x3d, y3d, z3d) = frame.ToWorld(x, y);
        return true;
    }

    public ksSketchConstraintStateEnum ConstraintState => Drawing.ConstraintState;

    /// <summary>Проекция начала координат (точка) или оси детали (прямая) в эскиз; null — ось перпендикулярна эскизу.</summary>
    public object? AddProjectionOf(IModelObject obj)
    {
        if (Frame is not { } frame) throw new COMException("Подставной КОМПАС: эскиз не построен — проецировать некуда.");
        if (obj is IStandInLinear { Line: var (point, direction) })
        {
            var (u, v) = frame.ToPlane(point);
            var (du, dv, _) = frame.DirectionToLocal(direction);
            var length = Math.Sqrt(du * du + dv * dv);
            return length < 1e-9 ? null : Drawing.Add(new SketchProjectedLine(Drawing, u, v, du / length, dv / length));
        }
        if (obj is IStandInPointLike pointLike)
        {
            var (u, v) = frame.ToPlane(pointLike.Point);
            return Drawing.Add(new SketchProjectedPoint(Drawing, u, v));
        }
        throw new COMException("Подставной КОМПАС: проецируются только оси и начало координат детали.");
    }

    /// <summary>Новая переменная размера: «v1», «v2» …; выражение — нынешняя величина.</summary>
    internal StandInSketchVariable NewVariable(SketchDimension dimension)
    {
        var variable = new StandInSketchVariable(this, $"v{++_lastVariable}", dimension);
        VariableList.Add(variable);
        return variable;
    }

    /// <summary>Значение выражения над переменными детали; null — выражение не вычисляется.</summary>
    internal double? Evaluate(string expression)
    {
        try
        {
            var value = StandInExpression.Evaluate(expression, PartVariable);
            return double.IsFinite(value) ? value : null;
        }
        catch (Exception ex) when (ex is FormatException or KeyNotFoundException or COMException or InvalidCastException)
        {
            return null;
        }
    }

    private double PartVariable(string name) =>
        Part.Variables.Find(name, StringComparison.Ordinal)?.value ?? throw new KeyNotFoundException(name);

    /// <summary>Подтянуть геометрию к нынешним значениям переменных детали (после их смены).</summary>
    internal void Refresh()
    {
        foreach (var variable in VariableList) _ = variable.value;
    }
}

/// <summary>Переменная размера эскиза: имя «vN», выражение (число или над переменными детали) и значение.</summary>
internal sealed class StandInSketchVariable(StandInSketch sketch, string variableName, SketchDimension dimension) : ksVariable
{
    private string _expression = dimension.Measure().ToString("R", CultureInfo.InvariantCulture);

    internal SketchDimension Dimension { get; } = dimension;

    public string name { get; } = variableName;

    /// <summary>Значение выражения; изменилась переменная детали — геометрия эскиза следует за ним.</summary>
    public double value
    {
        get
        {
            var now = sketch.Evaluate(_expression) ?? Dimension.Target ?? double.NaN;
            if (double.IsFinite(now) && Dimension.Target is { } target && Math.Abs(target - now) > 1e-12)
            {
                Dimension.Target = now;
                sketch.Drawing.Solve();
            }
            return now;
        }
    }

    /// <summary>Выражение принимается, если вычисляется в положительное число; иначе остаётся прежнее.</summary>
    public string Expression
    {
        get => _expression;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || sketch.Evaluate(value) is not { } result || result <= 0) return;
            _expression = value.Trim();
            Dimension.Target = result;
            sketch.Drawing.Solve();
            sketch.Part.Touch();
        }
    }

    public string parameterNote => "";
    public string note { get; set; } = "";
    public bool external { get; set; }
    public bool Information { get; set; }
}

/// <summary>Переменные узла эскиза.</summary>
internal sealed class StandInSketchVariables(List<StandInSketchVariable> items) : ksVariableCollection
{
    public int GetCount() => items.Count;

    public object? GetByIndex(int index) => index >= 0 && index < items.Count ? items[index] : null;

    public object? GetByName(string name, bool testFullName, bool testIgnoreCase) =>
        items.FirstOrDefault(v => string.Equals(v.name, name, testIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

    public object? AddNewVariable(string name, double value, string note) =>
        throw new COMException("Подставной КОМПАС: переменные эскиза заводят только размеры с переменной.");

    public bool RemoveVariable(string name) => false;
}

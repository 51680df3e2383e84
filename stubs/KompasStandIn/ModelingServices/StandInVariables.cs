// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Переменные детали и параметры операций:
// каждая хранит выражение и последнее вычисленное значение; пересчёт модели (ksPart.RebuildModel) вычисляет все
// выражения детали заново — пользовательских переменных корня и параметров каждого узла дерева, — и отказывает
// (false, значения прежние), если выражение не разобрано, ссылается на неизвестное имя (подставной КОМПАС
// переменных молча не заводит), зациклено или даёт не число. Имена в формулах различают регистр.
using System.Globalization;
using System.Text.Json.Nodes;
using Kompas6API5;

namespace KompasStandIn;

/// <summary>Переменная детали или параметр операции (у параметра есть подпись <see cref="parameterNote"/>).</summary>
internal sealed class StandInVariable(StandInVariables owner, string name, double value, string note, string parameterNote) : ksVariable
{
    private string _expression = value.ToString("R", CultureInfo.InvariantCulture);
    private string _note = note ?? "";
    private bool _external, _information;

    internal StandInVariables Owner => owner;

    public string name { get; } = name;

    /// <summary>Значение по последнему пересчёту.</summary>
    public double value { get; internal set; } = value;

    public string Expression
    {
        get => _expression;
        set { _expression = value ?? ""; owner.Touch(); }
    }

    public string parameterNote { get; } = parameterNote ?? "";

    public string note { get => _note; set { _note = value ?? ""; owner.Touch(); } }

    public bool external { get => _external; set { _external = value; owner.Touch(); } }

    public bool Information { get => _information; set { _information = value; owner.Touch(); } }

    internal JsonObject Store() => new()
    {
        ["name"] = name, ["expression"] = _expression, ["value"] = value, ["note"] = _note,
        ["parameterNote"] = parameterNote, ["external"] = _external, ["information"] = _information,
    };

    internal static StandInVariable Load(StandInVariables owner, JsonObject data)
    {
        var v = new StandInVariable(owner, (string?)data["name"] ?? "", (double?)data["value"] ?? 0,
            (string?)data["note"] ?? "", (string?)data["parameterNote"] ?? "");
        v._expression = (string?)data["expression"] ?? "";
        v._external = (bool?)data["external"] ?? false;
        v._information = (bool?)data["information"] ?? false;
        return v;
    }
}

/// <summary>
/// Переменные узла дерева: корня детали (пользовательские, <see cref="StandInPart.Variables"/>) или операции
/// (параметры с подписью, <see cref="StandInPart.NewParameters"/>). Имена в формуле ищутся сначала в своей
/// коллекции, затем в корне.
/// </summary>
internal sealed class StandInVariables : ksVariableCollection
{
    private readonly List<StandInVariable> _items = [];

    internal StandInVariables(StandInPart part, bool root)
    {
        Part = part;
        IsRoot = root;
    }

    internal StandInPart Part { get; }

    internal bool IsRoot { get; }

    internal IReadOnlyList<StandInVariable> Items => _items;

    internal void Touch() => Part.Touch();

    public int GetCount() => _items.Count;

    public object? GetByIndex(int index) => index >= 0 && index < _items.Count ? _items[index] : null;

    public object? GetByName(string name, bool testFullName, bool testIgnoreCase) =>
        Find(name, testIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Заводит переменную только в корне; null — имя недопустимо (латиница, цифры, «_», не с цифры)
    /// или уже занято (регистр в имени не различается).</summary>
    public object? AddNewVariable(string name, double value, string note)
    {
        if (!IsRoot || !IsValidName(name) || Find(name, StringComparison.OrdinalIgnoreCase) is not null) return null;
        var v = new StandInVariable(this, name, value, note, "");
        _items.Add(v);
        Touch();
        return v;
    }

    /// <summary>false — нет такой, это параметр операции или на неё ссылается другое выражение детали
    /// (переменной корня, параметра или размера любого узла дерева).</summary>
    public bool RemoveVariable(string name)
    {
        var v = Find(name, StringComparison.Ordinal);
        if (v is null || v.parameterNote.Length > 0) return false;
        var others = _items.Where(o => o != v).Select(o => o.Expression).Concat(Part.Tree.Select(e => e.Variables)
            .OfType<ksVariableCollection>().SelectMany(c => Enumerable.Range(0, c.GetCount()).Select(c.GetByIndex))
            .OfType<ksVariable>().Select(o => o.Expression));
        if (others.Any(e => StandInExpression.Names(e).Contains(name))) return false;
        _items.Remove(v);
        Touch();
        return true;
    }

    /// <summary>Параметр операции с подписью <paramref name="note"/> («Расстояние 1»); внутреннее имя — своё
    /// у каждого параметра детали, если не задано.</summary>
    internal StandInVariable AddParameter(string note, double value, string? name = null)
    {
        var v = new StandInVariable(this, name ?? Part.NextParameterName(), value, "", note);
        _items.Add(v);
        Touch();
        return v;
    }

    /// <summary>Значение параметра по подписи (без учёта регистра) или по имени.</summary>
    internal double Value(string noteOrName) =>
        (_items.FirstOrDefault(v => string.Equals(v.parameterNote, noteOrName, StringComparison.OrdinalIgnoreCase))
         ?? Find(noteOrName, StringComparison.Ordinal)
         ?? throw new KeyNotFoundException($"Параметра «{noteOrName}» нет."))
        .value;

    /// <summary>Убрать коллекцию из пересчёта (узел удалён).</summary>
    internal void Retire() => Part.ParameterSets.Remove(this);

    internal StandInVariable? Find(string name, StringComparison comparison) =>
        _items.FirstOrDefault(v => string.Equals(v.name, name, comparison));

    internal JsonArray Store() => [.. _items.Select(v => (JsonNode)v.Store())];

    internal void Load(JsonArray? data)
    {
        _items.Clear();
        foreach (var item in data ?? [])
            if (item is JsonObject o) _items.Add(StandInVariable.Load(this, o));
    }

    internal static bool IsValidName(string? name) =>
        !string.IsNullOrEmpty(name) && (char.IsAsciiLetter(name[0]) || name[0] == '_')
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}

internal sealed partial class StandInPart
{
    private StandInVariables? _variables;
    private int _lastParameter;

    /// <summary>Пользовательские переменные детали (коллекция корневого узла дерева).</summary>
    internal StandInVariables Variables => _variables ??= new StandInVariables(this, root: true);

    /// <summary>Коллекции параметров живых узлов дерева, которые пересчитываются вместе с переменными.</summary>
    internal List<StandInVariables> ParameterSets { get; } = [];

    /// <summary>Коллекция параметров нового узла дерева (входит в пересчёт, пока не <see cref="StandInVariables.Retire"/>).</summary>
    internal StandInVariables NewParameters()
    {
        var set = new StandInVariables(this, root: false);
        ParameterSets.Add(set);
        return set;
    }

    internal string NextParameterName()
    {
        string name;
        do name = "v" + (++_lastParameter).ToString(CultureInfo.InvariantCulture);
        while (AllVariables().Any(v => v.name == name));
        return name;
    }

    internal IEnumerable<StandInVariable> AllVariables() => Variables.Items.Concat(ParameterSets.SelectMany(s => s.Items));

    /// <summary>Пересчитывать переменные и связи: выражения корня и параметров узлов.</summary>
    public bool RebuildModel() => EvaluateVariables();

    /// <summary>Вычисляет все выражения детали; при любой ошибке значения не меняются и возвращается false.</summary>
    internal bool EvaluateVariables()
    {
        var values = new Dictionary<StandInVariable, double>();
        var visiting = new HashSet<StandInVariable>();

        double Evaluate(StandInVariable v)
        {
            if (values.TryGetValue(v, out var known)) return known;
            if (string.IsNullOrWhiteSpace(v.Expression)) return values[v] = v.value;
            if (!visiting.Add(v)) throw new InvalidOperationException($"Выражение «{v.name}» ссылается само на себя по кругу.");
            var result = StandInExpression.Evaluate(v.Expression, n =>
                Evaluate((v.Owner.IsRoot ? null : v.Owner.Find(n, StringComparison.Ordinal))
                         ?? Variables.Find(n, StringComparison.Ordinal)
                         ?? throw new KeyNotFoundException($"Переменной «{n}» в детали нет.")));
            visiting.Remove(v);
            if (!double.IsFinite(result)) throw new InvalidOperationException($"Выражение «{v.name}» = {v.Expression} не даёт числа.");
            return values[v] = result;
        }

        try
        {
            foreach (var v in AllVariables()) Evaluate(v);
        }
        catch (Exception e) when (e is FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
        foreach (var (v, value) in values) v.value = value;
        return true;
    }

}

internal sealed partial class StandInDocument3D
{
    partial void StoreVariables(JsonObject data) => data["variables"] = _top.Variables.Store();

    partial void LoadVariables(JsonObject data) => _top.Variables.Load(data["variables"] as JsonArray);
}

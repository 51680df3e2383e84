// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Общая основа операций дерева
// (выдавливание, вращение, скругление, массивы …): объект сам отвечает за интерфейсы своего определения,
// его числа — параметры узла с подписями («Расстояние 1», «Радиус» …), связанное с ними выражение меняет
// тело при пересчёте. Create() пробует операцию на нынешних телах: не вышло — FALSE, дерево прежнее.
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants3D;

namespace KompasStandIn;

/// <summary>Операция дерева построения с параметрами узла.</summary>
internal abstract class StandInOperation(StandInPart part, Obj3dType kind) : StandInEntity(part, kind)
{
    private StandInVariables? _parameters;

    /// <summary>Параметры узла: подпись и число, записанное в определение.</summary>
    protected abstract IEnumerable<(string Note, double Value)> Parameters { get; }

    /// <summary>Определение задано полностью (эскиз, рёбра, грани …) — до пробы на телах.</summary>
    protected abstract bool Defined { get; }

    internal override object? Variables => _parameters;

    /// <summary>Значение параметра: связанное выражение по последнему пересчёту, иначе записанное число.</summary>
    protected double P(string note, double written)
    {
        if (_parameters is null) return written;
        try { return _parameters.Value(note); }
        catch (KeyNotFoundException) { return written; }
    }

    protected override bool Build()
    {
        if (!Defined) return false;
        _parameters = Part.NewParameters();
        foreach (var (note, value) in Parameters) _parameters.AddParameter(note, value);
        if (Part.TryApply(this)) return true;
        _parameters.Retire();
        _parameters = null;
        return false;
    }

    internal override void OnDeleted()
    {
        base.OnDeleted();
        _parameters?.Retire();
    }

    internal override void StoreInputs(JsonObject data, StandInTreeRefs refs)
    {
        if (_parameters is not null) data["parameters"] = _parameters.Store();
        StoreDefinition(data, refs);
    }

    internal override bool LoadInputs(JsonObject data, StandInTreeRefs refs)
    {
        if (!LoadDefinition(data, refs)) return false;
        _parameters = Part.NewParameters();
        if (data["parameters"] is JsonArray stored) _parameters.Load(stored);
        else foreach (var (note, value) in Parameters) _parameters.AddParameter(note, value);
        return true;
    }

    /// <summary>Записать определение (числа, ссылки на эскизы, грани и рёбра).</summary>
    protected abstract void StoreDefinition(JsonObject data, StandInTreeRefs refs);

    /// <summary>Прочитать определение; false — не восстановить.</summary>
    protected abstract bool LoadDefinition(JsonObject data, StandInTreeRefs refs);
}

/// <summary>
/// Коллекция объектов определения (рёбра, грани, эскизы, операции) — ksEntityCollection и ksSketchEntityCollection;
/// она же — тела детали, грани тела и рёбра грани (ksBodyCollection, ksFaceCollection, ksEdgeCollection).
/// </summary>
internal sealed class StandInEntityList : ksEntityCollection, ksSketchEntityCollection, ksBodyCollection, ksFaceCollection,
    ksEdgeCollection
{
    private readonly List<object> _items = [];

    /// <summary>Что можно класть: null — всё.</summary>
    internal Func<object, bool>? Accepts { get; init; }

    internal IReadOnlyList<object> Items => _items;

    public bool Add(object entity)
    {
        if (entity is null || (Accepts is { } accepts && !accepts(entity))) return false;
        _items.Add(entity);
        return true;
    }

    public int GetCount() => _items.Count;

    public object? GetByIndex(int index) => index >= 0 && index < _items.Count ? _items[index] : null;

    internal void Replace(IEnumerable<object> items)
    {
        _items.Clear();
        _items.AddRange(items);
    }

    internal StandInEntityList With(IEnumerable<object> items)
    {
        Replace(items);
        return this;
    }
}

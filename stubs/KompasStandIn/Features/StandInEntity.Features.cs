// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Что у каждого объекта дерева есть для
// пересчёта тел: исключён ли он из расчёта, ошибка построения, на какие объекты он опирается (их удаление
// уносит его каскадом) и его вклад в тела (Apply) — по умолчанию объект тел не меняет (эскиз, плоскость).
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;

namespace KompasStandIn;

internal abstract partial class StandInEntity
{
    /// <summary>Исключён из расчёта (подавлен): в тела не вкладывается.</summary>
    internal bool Excluded { get; set; }

    /// <summary>Код ошибки последнего пересчёта; 0 — построен без ошибок.</summary>
    internal int Error { get; set; }

    /// <summary>Объекты дерева, на которых построен этот: удаление любого из них уносит и его.</summary>
    internal virtual IEnumerable<StandInEntity> Inputs => [];

    /// <summary>Вклад объекта в тела при пересчёте дерева; ошибка — <see cref="StandInBuild.Fail"/>.</summary>
    internal virtual void Apply(StandInBuild build) { }

    /// <summary>Записать свои входные данные в JSON узла (имя, тип и исключение пишет дерево).</summary>
    internal virtual void StoreInputs(JsonObject data, StandInTreeRefs refs) { }

    /// <summary>Прочитать свои входные данные; false — узел не восстановить.</summary>
    internal virtual bool LoadInputs(JsonObject data, StandInTreeRefs refs) => true;

    /// <summary>Пометить объект построенным без Create() — при чтении сохранённого дерева.</summary>
    internal void MarkBuilt() => Built = true;
}

/// <summary>Узел дерева API7: тот же узел отвечает и за <see cref="IFeature7"/>.</summary>
internal sealed partial class StandInFeature : IFeature7
{
    public string Name => name;

    public bool Valid => Entity is null || Entity.Error == 0;

    public int ObjectError => Entity?.Error ?? 0;

    public int State => 0;

    public ksFeatureTypeEnum FeatureType => 0;

    /// <summary>Подчинённые узлы API7: у корня — узлы дерева, затем компоненты и сопряжения сборки.</summary>
    public object? get_SubFeatures(ksTreeTypeEnum treeType, bool allLevels, bool ownOnly) =>
        Root is { } part
            ? part.Tree.Select(e => e.GetFeature()!).Concat(part.AssemblyNodes).ToArray()
            : Array.Empty<object>();

    public object ResultBodies => Entity?.Part is { } part && part.Tree.Contains(Entity)
        ? part.Bodies.Where(b => b.Makers.Contains(Entity)).Cast<object>().ToArray()
        : Array.Empty<object>();

    public bool Delete() => Entity is { } entity && entity.Part.Delete(entity);

    public object? get_Variables(bool allLevels, bool ownOnly) => null;
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть сборок: вершинная деталь сборки
// держит компоненты — каждый это деталь (или сборка), прочитанная из своего файла, плюс её положение, признак
// фиксации и выбранное исполнение; держит и сопряжения. Компоненты и сопряжения пишутся в JSON документа
// (ключ «assembly»: путь к файлу компонента, а не его содержимое — при открытии файл читается заново).
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed partial class StandInPart : Part7, IMeasurementContainer
{
    private static int _lastPartReference;
    private readonly List<StandInPart> _components = [];
    private StandInParts? _parts;
    private StandInMates? _mates;
    private StandInPlacement? _placement;
    private StandInAssemblyNode? _node;
    private bool _fixed;

    /// <summary>Идентификатор API7: свой у каждой подставной детали.</summary>
    public int Reference { get; } = Interlocked.Increment(ref _lastPartReference);

    /// <summary>Сборка, в которую вставлен этот компонент; null — деталь не компонент (вершина документа).</summary>
    internal StandInPart? Assembly { get; private set; }

    /// <summary>Компоненты сборки в порядке вставки: этот же порядок у API7 Parts и API5 PartCollection.</summary>
    internal IReadOnlyList<StandInPart> Components => _components;

    /// <summary>Сопряжения сборки в порядке наложения.</summary>
    internal StandInMates Mates => _mates ??= new StandInMates(this);

    /// <summary>Положение компонента в осях сборки (у вершины — тождественное).</summary>
    internal StandInPlacement Place => _placement ??= new StandInPlacement(() => (Assembly ?? this).Touch());

    /// <summary>Точка этой детали в осях документа, где она лежит: у компонента — по его положению (и положению подсборки).</summary>
    internal Vec3 ToAssembly(Vec3 p) => Assembly?.ToAssembly(Place.Frame.ToWorld(p)) ?? p;

    /// <summary>Интегралы объёма этой детали в осях документа, где она лежит.</summary>
    internal VolumeMoments ToAssembly(VolumeMoments m) => Assembly?.ToAssembly(m.ToWorld(Place.Frame)) ?? m;

    /// <summary>Направление этой детали в осях документа, где она лежит.</summary>
    internal Vec3 DirectionToAssembly(Vec3 d) => Assembly?.DirectionToAssembly(Place.Frame.DirectionToWorld(d)) ?? d;

    /// <summary>Компонент верхнего уровня, в который входит эта деталь; null — она не компонент.</summary>
    internal StandInPart? TopComponent => Assembly is null ? null : Assembly.Assembly is null ? this : Assembly.TopComponent;

    /// <summary>Перестраивать подставной модели нечего.</summary>
    public bool RebuildModel(bool full) => true;

    public object Parts => _parts ??= new StandInParts(this);

    /// <summary>Положение применяется сразу, отдельно применять нечего.</summary>
    public void UpdatePlacement(bool updateAll) { }

    public object? Placement => Place;

    public object? MateConstraints => Mates;

    /// <summary>Точка компонента <paramref name="part"/> этой сборки — в осях сборки.</summary>
    public bool TransformPoint(ref double x, ref double y, ref double z, Part7 part)
    {
        if (part is not StandInPart component || component.Assembly != this) return false;
        var world = component.Place.Frame.ToWorld(new Vec3(x, y, z));
        (x, y, z) = (world.X, world.Y, world.Z);
        return true;
    }

    public bool Fixed
    {
        get => _fixed;
        set
        {
            _fixed = value;
            (Assembly ?? this).Touch();
        }
    }

    /// <summary>Узел компонента в дереве сборки; у вершины документа — узел не компонента.</summary>
    public object Owner => _node ??= new StandInAssemblyNode(this, null);

    /// <summary>Проверки столкновений компонентов этой сборки.</summary>
    public object? Collisions => new StandInCollisions(this);

    /// <summary>Вставить компонент из файла; null — файла нет или он не документ детали/сборки.</summary>
    internal StandInPart? Insert(string path, object? embodiment)
    {
        var full = Path.GetFullPath(path);
        if (StandInDocuments.Read(owner.App, full) is not StandInDocument3D document || document.TopPart is not StandInPart part)
            return null;
        if (embodiment is not null) part.SelectEmbodiment(embodiment);
        Attach(part, full);
        return part;
    }

    private void Attach(StandInPart part, string path)
    {
        if (part.Name.Length == 0) part.Name = Path.GetFileNameWithoutExtension(path);
        part.Assembly = this;
        _components.Add(part);
        Touch();
    }

    /// <summary>Исполнение при вставке: номер или полное обозначение; неизвестное — остаётся базовое (как подмена).</summary>
    private void SelectEmbodiment(object embodiment)
    {
        var index = embodiment is int number ? number : -1;
        for (var i = 0; index < 0 && embodiment is string marking && i < EmbodimentCount; i++)
            if (string.Equals(GetEmbodimentMarking(i, ksVariantMarkingTypeEnum.ksVMTNone, true), marking.Trim(), StringComparison.OrdinalIgnoreCase))
                index = i;
        if (index >= 0) SetCurrentEmbodiment(index);
    }

    /// <summary>Убрать компонент из сборки вместе с сопряжениями, которые на него ссылались.</summary>
    internal bool Remove(StandInPart component)
    {
        if (!_components.Remove(component)) return false;
        Mates.RemoveWhere(m => m.Refers(component));
        component.Assembly = null;
        Touch();
        return true;
    }

    /// <summary>Компонент не зафиксирован и не участвует ни в одном сопряжении: положение его не определено.</summary>
    internal bool Undefined => Assembly is { } assembly && !_fixed && !assembly.Mates.Items.Any(m => m.Refers(this));

    internal JsonObject? StoreAssembly()
    {
        if (_components.Count == 0 && Mates.Items.Count == 0) return null;
        return new JsonObject
        {
            ["components"] = new JsonArray([.. _components.Select(c => (JsonNode)new JsonObject
            {
                ["path"] = c.FileName,
                ["embodiment"] = c.CurrentEmbodimentIndex,
                ["placement"] = c.Place.Store(),
                ["fixed"] = c._fixed,
            })]),
            ["mates"] = new JsonArray([.. Mates.Items.Select(m => (JsonNode)m.Store())]),
        };
    }

    internal void LoadAssembly(JsonObject data)
    {
        foreach (var item in (data["components"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var path = (string?)item["path"] ?? "";
            var part = Insert(path, (int?)item["embodiment"] ?? 0);
            if (part is null) Attach(part = Missing(path), path);
            part.Place.Load(item["placement"] as JsonArray);
            part._fixed = (bool?)item["fixed"] ?? false;
        }
        foreach (var item in (data["mates"] as JsonArray ?? []).OfType<JsonObject>())
            Mates.Load(item);
    }

    /// <summary>Компонент, чей файл не прочитался: пустая деталь с прежним путём, чтобы номера остальных не сдвинулись.</summary>
    private StandInPart Missing(string path)
    {
        var document = (StandInDocument3D)StandInDocument.Create(owner.App, DocumentTypeEnum.ksDocumentPart);
        document.PathName = path;
        return (StandInPart)document.TopPart!;
    }
}

internal sealed partial class StandInDocument3D : IKompasDocument1
{
    partial void StoreAssembly(JsonObject data)
    {
        if (_top.StoreAssembly() is { } assembly) data["assembly"] = assembly;
    }

    partial void LoadAssembly(JsonObject data)
    {
        if (data["assembly"] is JsonObject assembly) _top.LoadAssembly(assembly);
    }

    /// <summary>Компоненты сборки как коллекция API5 (тот же объект, что и Parts вершины).</summary>
    public object? PartCollection(bool refresh) => _top.Parts;

    /// <summary>Параметры вставки компонента; других служебных объектов у подставного документа нет.</summary>
    public object? GetInterface(KompasAPIObjectTypeEnum type) => type == KompasAPIObjectTypeEnum.ksObjectInsertPartParameters
        ? new StandInInsertParameters()
        : throw new COMException($"Подставной КОМПАС: служебного объекта {type} нет.");
}

/// <summary>Параметры вставки компонента: исполнение.</summary>
internal sealed class StandInInsertParameters : InsertPartParameters
{
    public object Embodiment { get; set; } = 0;
}

/// <summary>Компоненты сборки: API7 Parts и API5 PartCollection — один объект, один порядок.</summary>
internal sealed class StandInParts(StandInPart top) : IParts7, ksPartCollection
{
    public int Count => top.Components.Count;

    public Part7 get_Part(int index) => index >= 0 && index < Count
        ? top.Components[index]
        : throw new COMException($"Подставной КОМПАС: компонента [{index}] нет.");

    public object? AddFromFile(string fileName, bool external, bool redraw) => Insertable(fileName) ? top.Insert(fileName, null) : null;

    public object? AddFromFileWithParam(string fileName, object? placement, InsertPartParameters parameters, bool redraw) =>
        Insertable(fileName) ? top.Insert(fileName, parameters?.Embodiment) : null;

    public int GetCount() => Count;

    public object? GetByIndex(int index) => index >= 0 && index < Count ? top.Components[index] : null;

    /// <summary>Вставлять можно только в сборку.</summary>
    private bool Insertable(string fileName) => !top.Detail && !string.IsNullOrWhiteSpace(fileName);
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Часть исполнений: деталь держит список
// своих исполнений (базовое — первое), у каждого — собственный номер (обозначение = обозначение базового +
// номер), наименование, материал с плотностью и выражения переменных детали; вариант живёт на своём носителе и
// обозначения своего не имеет. Текущее исполнение — то, чьи наименование, обозначение, материал и переменные
// показывает деталь; переключение меняет их и пересчитывает модель.
// Модель построена только у текущего исполнения: габарит и масса есть только у него.
// Список переживает сохранение и открытие (JSON документа, ключ «embodiments»).
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

internal sealed partial class StandInDocument3D
{
    partial void StoreEmbodiments(JsonObject data)
    {
        if (_top.StoreEmbodiments() is { } list) data["embodiments"] = list;
    }

    partial void LoadEmbodiments(JsonObject data)
    {
        if (data["embodiments"] is JsonObject list) _top.LoadEmbodiments(list);
    }
}

/// <summary>Одно исполнение подставной детали: то, что у него своё.</summary>
internal sealed class StandInEmbodimentRecord
{
    /// <summary>Полное обозначение; у варианта не используется (оно — носителя).</summary>
    public string Full { get; set; } = "";
    public bool IsVariant { get; init; }
    public string VariantName { get; init; } = "";
    public bool Mirrored { get; init; }
    /// <summary>Зависимое: следует за исполнением, на основе которого создано (оно — его носитель).</summary>
    public bool Depended { get; init; }
    /// <summary>Носитель: у варианта — исполнение, на котором он живёт; у зависимого — исходное; иначе null.</summary>
    public StandInEmbodimentRecord? Owner { get; set; }
    public string Name { get; set; } = "";
    public string Material { get; set; } = "";
    public double Density { get; set; }
    /// <summary>Выражения переменных детали: имя → выражение.</summary>
    public Dictionary<string, string> Variables { get; set; } = [];
}

internal sealed partial class StandInPart : IEmbodimentsManager
{
    private List<StandInEmbodimentRecord>? _embodiments;
    private int _currentEmbodiment;

    /// <summary>Исполнения со сведёнными в текущее наименованием, обозначением и материалом детали.</summary>
    private List<StandInEmbodimentRecord> Embodiments
    {
        get
        {
            if (_embodiments is null)
            {
                _embodiments = [new StandInEmbodimentRecord()];
                _currentEmbodiment = 0;
            }
            Pull();
            return _embodiments;
        }
    }

    /// <summary>Наименование, обозначение и материал детали — это текущее исполнение: свести их в его запись.</summary>
    private void Pull()
    {
        var list = _embodiments!;
        var current = list[_currentEmbodiment];
        var carrier = Carrier(current);
        (current.Name, current.Material, current.Density) = (_name, Material, Density);
        current.Variables = Variables.Items.ToDictionary(v => v.name, v => v.Expression);
        if (carrier.Full == _marking) return;
        if (carrier == list[0]) RenameBase(_marking);
        else carrier.Full = _marking;
    }

    /// <summary>Новое обозначение базового переносится в обозначения исполнений, что начинались с прежнего.</summary>
    private void RenameBase(string marking)
    {
        var list = _embodiments!;
        var old = list[0].Full;
        foreach (var e in list.Skip(1).Where(e => !e.IsVariant && old.Length > 0 && e.Full.StartsWith(old, StringComparison.Ordinal)))
            e.Full = marking + e.Full[old.Length..];
        list[0].Full = marking;
    }

    /// <summary>Показать в детали наименование, обозначение, материал и переменные исполнения; другие значения
    /// переменных пересчитывают модель.</summary>
    private void Push(int index)
    {
        var e = _embodiments![index];
        _currentEmbodiment = index;
        (_name, _marking, Material, Density) = (e.Name, Carrier(e).Full, e.Material, e.Density);
        var changed = false;
        foreach (var v in Variables.Items)
            if (e.Variables.TryGetValue(v.name, out var expression) && expression != v.Expression)
                (v.Expression, changed) = (expression, true);
        if (changed && EvaluateVariables()) Rebuild();
        owner.Changed = true;
    }

    private static StandInEmbodimentRecord Carrier(StandInEmbodimentRecord e) => e.IsVariant && e.Owner is { } o ? o : e;

    /// <summary>Собственный номер: у базового — его обозначение, у прочих — хвост после обозначения базового.</summary>
    private string OwnNumber(StandInEmbodimentRecord e)
    {
        var carrier = Carrier(e);
        var list = _embodiments!;
        if (carrier == list[0]) return carrier.Full;
        var root = list[0].Full;
        return root.Length > 0 && carrier.Full.StartsWith(root, StringComparison.Ordinal) ? carrier.Full[root.Length..] : carrier.Full;
    }

    internal string EmbodimentMarking(StandInEmbodimentRecord e, ksVariantMarkingTypeEnum type) => type switch
    {
        ksVariantMarkingTypeEnum.ksVMTOther => OwnNumber(e),
        ksVariantMarkingTypeEnum.ksVMTBase => _embodiments![0].Full,
        _ => Carrier(e).Full,
    };

    internal bool IsCurrentEmbodiment(StandInEmbodimentRecord e) => _embodiments is { } list && list.IndexOf(e) == _currentEmbodiment;

    private bool InRange(int index) => index >= 0 && index < Embodiments.Count;

    public int EmbodimentCount => Embodiments.Count;

    public IEmbodiment get_Embodiment(int index) =>
        InRange(index) ? new StandInEmbodiment(this, _embodiments![index])
            : throw new COMException($"Подставной КОМПАС: исполнения [{index}] нет.");

    public string GetEmbodimentMarking(int index, ksVariantMarkingTypeEnum type, bool full) =>
        InRange(index) ? EmbodimentMarking(_embodiments![index], type) : "";

    public string GetCurrentEmbodimentMarking(ksVariantMarkingTypeEnum type, bool full) =>
        EmbodimentMarking(Embodiments[_currentEmbodiment], type);

    public bool IsVariant(int index) => InRange(index) && _embodiments![index].IsVariant;

    public int CurrentEmbodimentIndex => Embodiments.Count > 0 ? _currentEmbodiment : -1;

    public IEmbodiment CurrentEmbodiment => new StandInEmbodiment(this, Embodiments[_currentEmbodiment]);

    public bool SetCurrentEmbodiment(int index)
    {
        if (!InRange(index)) return false;
        Push(index);
        return true;
    }

    public bool AddEmbodiment(int baseIndex, bool depended, string baseMarking, string number, string additionalNumber) =>
        AddCopy(baseIndex, baseMarking, number, additionalNumber, depended, mirrored: false);

    public bool AddMirrorEmbodiment(int baseIndex, string baseMarking, string number, string additionalNumber) =>
        AddCopy(baseIndex, baseMarking, number, additionalNumber, depended: true, mirrored: true);

    /// <summary>Новое исполнение — копия исходного с обозначением «базовое-номер[.доп. номер]»; занятое обозначение — отказ.</summary>
    private bool AddCopy(int baseIndex, string baseMarking, string number, string additionalNumber, bool depended, bool mirrored)
    {
        if (!InRange(baseIndex) || string.IsNullOrWhiteSpace(number)) return false;
        var list = _embodiments!;
        var source = list[baseIndex];
        var suffix = (number.StartsWith('-') ? number : "-" + number)
            + (string.IsNullOrEmpty(additionalNumber) ? "" : "." + additionalNumber);
        var full = (string.IsNullOrEmpty(baseMarking) ? list[0].Full : baseMarking) + suffix;
        if (list.Any(e => !e.IsVariant && e.Full == full)) return false;
        list.Add(new StandInEmbodimentRecord
        {
            Full = full, Mirrored = mirrored, Depended = depended, Owner = depended ? source : null,
            Name = source.Name, Material = source.Material, Density = source.Density, Variables = new(source.Variables),
        });
        owner.Changed = true;
        return true;
    }

    /// <summary>Вариант на носителе исходного исполнения; имя, уже занятое на этом носителе, — отказ.</summary>
    public bool AddVariant(int baseIndex, string name)
    {
        if (!InRange(baseIndex) || string.IsNullOrWhiteSpace(name)) return false;
        var list = _embodiments!;
        var carrier = Carrier(list[baseIndex]);
        if (list.Any(e => e.IsVariant && e.Owner == carrier && e.VariantName == name)) return false;
        list.Add(new StandInEmbodimentRecord
        {
            IsVariant = true, VariantName = name, Owner = carrier, Mirrored = carrier.Mirrored,
            Name = carrier.Name, Material = carrier.Material, Density = carrier.Density, Variables = new(carrier.Variables),
        });
        owner.Changed = true;
        return true;
    }

    /// <summary>Удалить исполнение вместе с его вариантами; базовое не удаляется. Зависевшие от него переходят к его носителю.</summary>
    public bool DeleteEmbodiment(int index)
    {
        if (!InRange(index) || index == 0) return false;
        var list = _embodiments!;
        var gone = list[index];
        var current = list[_currentEmbodiment];
        var removed = list.Where(e => e == gone || (e.IsVariant && e.Owner == gone)).ToList();
        foreach (var e in list.Where(e => !removed.Contains(e) && removed.Contains(e.Owner!)))
            e.Owner = gone.Owner;
        list.RemoveAll(removed.Contains);
        if (removed.Contains(current)) Push(0);
        else _currentEmbodiment = list.IndexOf(current);
        owner.Changed = true;
        return true;
    }

    /// <summary>Новый номер исполнения (у базового — новое обозначение); у варианта своего нет, занятое — отказ.</summary>
    public bool SetEmbodimentMarking(int index, ksVariantMarkingTypeEnum type, string marking)
    {
        if (!InRange(index)) return false;
        var list = _embodiments!;
        var e = list[index];
        if (e.IsVariant) return false;
        if (index == 0)
        {
            RenameBase(marking);
            _marking = Carrier(list[_currentEmbodiment]).Full;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(marking)) return false;
            var full = list[0].Full + (marking.StartsWith('-') ? marking : "-" + marking);
            if (list.Any(o => o != e && !o.IsVariant && o.Full == full)) return false;
            e.Full = full;
            if (Carrier(list[_currentEmbodiment]) == e) _marking = full;
        }
        owner.Changed = true;
        return true;
    }

    /// <summary>Список исполнений для файла; у детали с одним базовым — null (писать нечего).</summary>
    internal JsonObject? StoreEmbodiments()
    {
        if (_embodiments is null) return null;
        var list = Embodiments;
        if (list.Count == 1) return null;
        return new JsonObject
        {
            ["current"] = _currentEmbodiment,
            ["items"] = new JsonArray([.. list.Select(e => (JsonNode)new JsonObject
            {
                ["full"] = e.Full, ["variant"] = e.IsVariant, ["variantName"] = e.VariantName, ["mirrored"] = e.Mirrored,
                ["depended"] = e.Depended, ["owner"] = e.Owner is null ? -1 : list.IndexOf(e.Owner),
                ["name"] = e.Name, ["material"] = e.Material, ["density"] = e.Density,
                ["variables"] = new JsonObject(e.Variables.Select(v => KeyValuePair.Create(v.Key, (JsonNode?)v.Value))),
            })]),
        };
    }

    internal void LoadEmbodiments(JsonObject data)
    {
        if (data["items"] is not JsonArray items || items.Count == 0) return;
        var list = items.OfType<JsonObject>().Select(o => new StandInEmbodimentRecord
        {
            Full = (string?)o["full"] ?? "", IsVariant = (bool?)o["variant"] ?? false, VariantName = (string?)o["variantName"] ?? "",
            Mirrored = (bool?)o["mirrored"] ?? false, Depended = (bool?)o["depended"] ?? false,
            Name = (string?)o["name"] ?? "", Material = (string?)o["material"] ?? "", Density = (double?)o["density"] ?? 0,
            Variables = (o["variables"] as JsonObject ?? []).ToDictionary(v => v.Key, v => (string?)v.Value ?? ""),
        }).ToList();
        var owners = items.OfType<JsonObject>().Select(o => (int?)o["owner"] ?? -1).ToList();
        for (var i = 0; i < list.Count; i++)
            if (owners[i] >= 0 && owners[i] < list.Count) list[i].Owner = list[owners[i]];
        _embodiments = list;
        _currentEmbodiment = Math.Clamp((int?)data["current"] ?? 0, 0, list.Count - 1);
    }
}

/// <summary>Исполнение, как его отдаёт менеджер: живой взгляд на запись детали.</summary>
internal sealed class StandInEmbodiment(StandInPart part, StandInEmbodimentRecord record) : IEmbodiment
{
    public string GetMarking(ksVariantMarkingTypeEnum type, bool full) => part.EmbodimentMarking(record, type);

    public string VariantName => record.VariantName;

    public bool IsVariant => record.IsVariant;

    public IEmbodiment Owner => record.Owner is { } o ? new StandInEmbodiment(part, o) : null!;

    public string Name => IsCurrent ? part.Name : record.Name;

    public bool IsCurrent => part.IsCurrentEmbodiment(record);

    public bool LeftHandedCS => record.Mirrored;

    /// <summary>Масса, г: у текущего исполнения — тел детали при плотности её материала (без материала — по умолчанию).</summary>
    public double Mass => IsCurrent && part.Bodies.Count > 0
        ? part.Bodies.Sum(b => b.Shape.Mass(part.Density > 0 ? part.Density : StandInPart.DefaultDensity).Mass)
        : throw new COMException("Подставной КОМПАС: масса есть только у построенного (текущего) исполнения с телами.");

    public string Material => IsCurrent ? part.Material : record.Material;

    /// <summary>Модель построена только у текущего исполнения.</summary>
    public IPart7 Part => IsCurrent ? part
        : throw new COMException("Подставной КОМПАС: модель нетекущего исполнения не построена.");
}

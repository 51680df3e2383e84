using KompasAPI7;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;

namespace Kompas.Mcp.Core.Embodiments;

/// <summary>
/// Исполнения модели (IEmbodimentsManager): список, переключение, добавление, удаление, переименование.
///
/// Тулы меняют саму модель: один вызов — одна мутация.
/// После КАЖДОЙ мутации менеджер перехватывают ЗАНОВО — прежние COM-объекты могут стать невалидными.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class EmbodimentService
{
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;

    public EmbodimentService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>Все исполнения с их пометками, маркировками и признаком «текущее».</summary>
    public Task<IReadOnlyList<EmbodimentInfo>> ListAsync(int? component = null, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => WithManager(access => ReadAll(access.Manager()), component), ct);

    /// <summary>
    /// Сделать исполнение текущим. После переключения маркировка компонента сверяется с выбранным
    /// исполнением: «переключено», которое не дошло до компонента, считается ошибкой.
    /// afterSwitch вызывается после мутации при любом исходе сверки.
    /// </summary>
    public Task<EmbodimentChange> SetCurrentAsync(
        string target, Action? afterSwitch = null, int? component = null, CancellationToken ct = default)
        => SetCurrentCoreAsync(list => EmbodimentTarget.Resolve(list, target), afterSwitch, component, ct);

    /// <inheritdoc cref="SetCurrentAsync(string,Action?,int?,CancellationToken)"/>
    public Task<EmbodimentChange> SetCurrentAsync(
        int index, Action? afterSwitch = null, int? component = null, CancellationToken ct = default)
        => SetCurrentCoreAsync(list => EmbodimentTarget.ByIndex(list, index), afterSwitch, component, ct);

    private Task<EmbodimentChange> SetCurrentCoreAsync(
        Func<IReadOnlyList<EmbodimentInfo>, EmbodimentInfo> pick, Action? afterSwitch, int? component, CancellationToken ct)
        => _dispatcher.InvokeAsync(() => WithManager(access =>
        {
            var manager = access.Manager();
            var list = ReadAll(manager);
            var picked = pick(list);
            // before is null when no row is flagged current, and it is reported as such in
            // Previous.
            var before = list.FirstOrDefault(e => e.IsCurrent);

            // The early return needs two things: the row is flagged current, and the owner's
            // marking does not contradict it. If the flag says current but the marking disagrees,
            // the switch is issued again instead of reporting AlreadyCurrent.
            if (picked.IsCurrent && !EmbodimentTarget.MarkingContradicts(access.OwnerMarking(), picked))
            {
                // Уже текущее: ничего не трогать.
                return new EmbodimentChange { Embodiments = list, Current = picked, Previous = picked, AlreadyCurrent = true };
            }

            if (!manager.SetCurrentEmbodiment(picked.Index))
                throw new InvalidOperationException(
                    $"КОМПАС отказался сделать текущим исполнение {EmbodimentTarget.Label(picked)} (индекс {picked.Index}).");

            // Применить смену к компоненту и перестроить документ.
            access.ApplyToComponent();

            // The switch has already been accepted at this point. The finally block makes
            // afterSwitch run even when the re-read or EnsureApplied throws, so callers always see
            // the post-mutation hook.
            try
            {
                // The manager is reopened before re-reading because interfaces taken before the
                // switch may no longer be valid.
                var list2 = ReadAll(access.Fresh());
                // This checks the component, not the manager. A switch that KOMPAS accepted but
                // that did not reach the component throws here. With no component selected,
                // ComponentMarking is null and the check is skipped.
                EnsureApplied(access.ComponentMarking(), picked);
                // If no row in the re-read list is flagged current, the picked row stands in as
                // Current.
                var now = list2.FirstOrDefault(e => e.IsCurrent) ?? picked;
                return new EmbodimentChange { Embodiments = list2, Current = now, Previous = before, AlreadyCurrent = false };
            }
            finally
            {
                afterSwitch?.Invoke();
            }
        }, component), ct);

    /// <summary>
    /// Добавить исполнение, зеркальное исполнение или вариант на основе указанного (или текущего)
    /// исполнения; после добавления список перечитывается заново и новое исполнение ищется по ключу.
    /// </summary>
    public Task<EmbodimentChange> AddAsync(
        EmbodimentKind kind, string number, string? parent, bool depended = true, string? additionalNumber = null,
        Action? afterSwitch = null, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => WithManager(access =>
        {
            var manager = access.Manager();
            var list = ReadAll(manager);
            var current = list.FirstOrDefault(e => e.IsCurrent);
            // The base is chosen in this order: the named parent, then the current row, then the
            // first row. On an empty list it is null, and the base index falls back to 0.
            var baseOf = parent is not null ? EmbodimentTarget.Resolve(list, parent) : (current ?? list.FirstOrDefault());
            var baseIndex = baseOf?.Index ?? 0;
            // The base marking always comes from manager index 0 or a depth-0 row, whatever
            // embodiment was chosen as the base.
            var baseMarking = BaseMarking(manager, list);
            // A null additional number is passed to KOMPAS as an empty string.
            var extra = additionalNumber ?? "";

            // Require trims the number and rejects null or whitespace before KOMPAS is called.
            // Variants are checked under a different label.
            bool ok = kind switch
            {
                EmbodimentKind.Mirror => manager.AddMirrorEmbodiment(baseIndex, baseMarking, Require(number, "номер исполнения"), extra),
                EmbodimentKind.Variant => manager.AddVariant(baseIndex, Require(number, "имя варианта")),
                _ => manager.AddEmbodiment(baseIndex, depended, baseMarking, Require(number, "номер исполнения"), extra),
            };

            if (!ok)
                throw new InvalidOperationException(
                    $"КОМПАС отказался создать {KindText(kind)} «{number}» на основе {(baseOf is null ? "базовое" : EmbodimentTarget.Label(baseOf))}. " +
                    "Обычная причина — такое обозначение уже занято.");

            try
            {
                var after = ReadAll(access.Fresh());
                return new EmbodimentChange
                {
                    Embodiments = after,
                    Current = after.FirstOrDefault(e => e.IsCurrent),
                    Previous = current,
                    Added = Added(list, after),
                };
            }
            finally
            {
                afterSwitch?.Invoke();
            }
        }), ct);

    /// <summary>Удалить исполнение. Удалить базовое исполнение КОМПАС не даёт — отказ становится отчётливой ошибкой.</summary>
    public Task<EmbodimentChange> DeleteAsync(string target, Action? afterSwitch = null, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => WithManager(access =>
        {
            var manager = access.Manager();
            var list = ReadAll(manager);
            var wanted = EmbodimentTarget.Resolve(list, target);

            if (!manager.DeleteEmbodiment(wanted.Index))
                throw new InvalidOperationException(
                    $"КОМПАС отказался удалить исполнение {EmbodimentTarget.Label(wanted)} (индекс {wanted.Index}). " +
                    "Базовое исполнение удалить нельзя.");

            try
            {
                var after = ReadAll(access.Fresh());
                return new EmbodimentChange
                {
                    Embodiments = after,
                    Current = after.FirstOrDefault(e => e.IsCurrent),
                    Previous = list.FirstOrDefault(e => e.IsCurrent),
                    Deleted = wanted,
                };
            }
            finally
            {
                afterSwitch?.Invoke();
            }
        }), ct);

    /// <summary>
    /// Присвоить исполнению номер (IEmbodimentsManager.SetEmbodimentMarking). Варианты не
    /// переименовываются: своего обозначения у них нет.
    ///
    /// Переименование НЕ переключает исполнение.</summary>
    public Task<EmbodimentChange> RenameAsync(string target, string number, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => WithManager(access =>
        {
            var manager = access.Manager();
            var list = ReadAll(manager);
            var wanted = EmbodimentTarget.Resolve(list, target);

            if (wanted.IsVariant)
                throw new ArgumentException(
                    $"«{EmbodimentTarget.Label(wanted)}» — вариант, своего обозначения у него нет: правка ушла бы его носителю. " +
                    "Переименуйте носитель или создайте вариант заново.");

            // A null number is passed as an empty string. Variants are rejected above, so only
            // embodiments with their own marking reach this call.
            if (!manager.SetEmbodimentMarking(wanted.Index, Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTOther, number ?? ""))
                throw new InvalidOperationException(
                    $"КОМПАС отказался присвоить исполнению {EmbodimentTarget.Label(wanted)} номер «{number}».");

            // Rename takes no afterSwitch hook and does not wrap the re-read. The list is still
            // read from a reopened manager.
            var after = ReadAll(access.Fresh());
            return new EmbodimentChange
            {
                Embodiments = after,
                Current = after.FirstOrDefault(e => e.IsCurrent),
                Renamed = after.FirstOrDefault(e => e.Index == wanted.Index),
            };
        }), ct);

    private T WithManager<T>(Func<ManagerAccess, T> func, int? component = null)
    {
        // The access object is disposed as soon as func returns. Results must therefore be plain
        // data, such as the records ReadAll builds, not live COM objects.
        using var access = new ManagerAccess(_session, component);
        return func(access);
    }

    /// <summary>
    /// Список исполнений по индексам плюс пометки и связи с носителями. Объекты КОМПАСа
    /// освобождаются в том же проходе — наружу ссылки не выходят.
    /// </summary>
    internal static IReadOnlyList<EmbodimentInfo> ReadAll(IEmbodimentsManager m)
    {
        int count;
        // If even the count cannot be read, the result is an empty list rather than an error.
        try { count = m.EmbodimentCount; }
        catch { return Array.Empty<EmbodimentInfo>(); }

        if (count <= 0)
            return Array.Empty<EmbodimentInfo>();

        var rows = new List<Row>(count);
        for (var i = 0; i < count; i++)
        {
            // If the embodiment object cannot be obtained, the row is built from the manager
            // alone. It then has no owner key, name, mass, material or box, and Mirrored is false.
            var e = ComHelper.SafeObj(() => m.get_Embodiment(i));
            if (e is null)
            {
                // Объекта нет — читаем то, что отдаёт сам менеджер по индексу.
                rows.Add(ReadRowWithoutObject(m, i));
                continue;
            }
            try { rows.Add(ReadRow(m, e, i)); }
            finally { ComHelper.Release(e); }
        }

        // Носитель каждого исполнения находится по ключу (полная маркировка, имя варианта, признак варианта).
        var byKey = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in rows)
            byKey.TryAdd(r.Key, r.Info.Index);

        var owners = new Dictionary<int, int>();
        foreach (var r in rows)
        {
            // A row whose owner key resolves to its own index gets no owner. This keeps an
            // embodiment from counting as its own parent and adding depth.
            if (r.OwnerKey is { } ownerKey && byKey.TryGetValue(ownerKey, out var idx) && idx != r.Info.Index)
                owners[r.Info.Index] = idx;
        }

        return rows.Select(r => r.Info with
        {
            OwnerIndex = owners.TryGetValue(r.Info.Index, out var o) ? o : (int?)null,
            Depth = Depth(r.Info.Index, owners),
        }).ToList();
    }

    /// <summary>IEmbodiment не разрешился: маркировка и признак варианта — из менеджера по индексу.</summary>
    private static Row ReadRowWithoutObject(IEmbodimentsManager m, int index)
    {
        var marking = ComHelper.SafeStr(() => m.GetEmbodimentMarking(index, Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTOther, false));
        var full = ComHelper.SafeStr(() => m.GetEmbodimentMarking(index, Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTNone, false));
        var isVariant = ComHelper.SafeBool(() => m.IsVariant(index));

        return new Row(
            new EmbodimentInfo
            {
                Index = index,
                Marking = marking,
                FullMarking = full,
                IsCurrent = index == SafeCurrent(m),
                IsVariant = isVariant,
                Mirrored = false,
            }, Key(full, "", isVariant), null);
    }

    private static Row ReadRow(IEmbodimentsManager m, IEmbodiment e, int index)
    {
        var markingOther = ComHelper.SafeStr(() => e.GetMarking(Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTOther, false));
        var full = ComHelper.SafeStr(() => e.GetMarking(Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTNone, false));
        var variantName = ComHelper.SafeStr(() => e.VariantName);
        var isVariant = ComHelper.SafeBool(() => e.IsVariant);

        // Носитель исполнения (Owner): его ключ и маркировка.
        string? owner = null;
        var ownerEmb = ComHelper.SafeObj(() => e.Owner);
        var ownerMarking = "";
        if (ownerEmb is not null)
        {
            try
            {
                ownerMarking = ComHelper.SafeStr(() => ownerEmb.GetMarking(Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTOther, false));
                var ownerFull = ComHelper.SafeStr(() => ownerEmb.GetMarking(Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTNone, false));
                var ownerName = ComHelper.SafeStr(() => ownerEmb.VariantName);
                var ownerIsVariant = ComHelper.SafeBool(() => ownerEmb.IsVariant);
                owner = Key(ownerFull, ownerName, ownerIsVariant);
            }
            finally
            {
                // The owner embodiment is released here, whatever happens while it is read.
                ComHelper.Release(ownerEmb);
            }
        }

        var info = new EmbodimentInfo
        {
            Index = index,
            Marking = markingOther,
            FullMarking = full,
            Name = ComHelper.SafeStr(() => e.Name),
            IsCurrent = ComHelper.SafeOptionalBool(() => e.IsCurrent) ?? index == SafeCurrent(m),
            IsVariant = isVariant,
            VariantName = variantName,
            Mirrored = ComHelper.SafeBool(() => e.LeftHandedCS),
            OwnerMarking = ownerMarking,
            Mass = ComHelper.SafeOptional(() => e.Mass),
            Material = ComHelper.SafeStr(() => e.Material),
            Box = ReadBox(e),
        };
        // The key is built from the row's full marking, variant name and variant flag. Owner rows
        // match it when their own fields are equal.
        return new Row(info, Key(full, variantName, isVariant), owner);
    }

    /// <summary>
    /// Габариты исполнения через его Part. Нет Part или габарит не получен — null, а не все нули.
    /// </summary>
    private static BoundingBox? ReadBox(IEmbodiment e)
    {
        var part = ComHelper.SafeObj(() => e.Part);
        if (part is null)
            return null;

        try
        {
            // If the extents call fails or returns false, the result is null, so a missing box is
            // never reported as all zeros.
            if (!part.GetGabarit(false, false, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ))
                return null;

            return new BoundingBox { MinX = minX, MinY = minY, MinZ = minZ, MaxX = maxX, MaxY = maxY, MaxZ = maxZ };
        }
        catch { return null; }
        finally { ComHelper.Release(part); }
    }

    /// <summary>
    /// Сверить, что компонент встал на ВЫБРАННОЕ исполнение: его маркировка должна оканчиваться
    /// маркировкой исполнения или совпадать с полной. Маркировка неизвестна — сверки нет.
    /// </summary>
    private static void EnsureApplied(string? marking, EmbodimentInfo wanted)
    {
        // The comparison is skipped when the component marking is unknown or the wanted embodiment
        // has an empty short marking. An empty suffix would match anything.
        if (marking is null || wanted.Marking.Length == 0)
            return;

        // The comparison ignores case. The component marking passes if it ends with the short
        // marking of the embodiment or equals its full marking.
        if (marking.EndsWith(wanted.Marking, StringComparison.OrdinalIgnoreCase)
            || string.Equals(marking, wanted.FullMarking, StringComparison.OrdinalIgnoreCase))
            return;

        throw new InvalidOperationException(
            $"Исполнение переключено, но компонент остался «{marking}» вместо {EmbodimentTarget.Label(wanted)}: " +
            "КОМПАС принял смену, а геометрию не пересчитал. Вызовите rebuild и проверьте describe_model(sections=components).");
    }

    /// <summary>
    /// Индекс текущего исполнения; при ошибке -1.
    /// </summary>
    private static int SafeCurrent(IEmbodimentsManager m)
    {
        try { return m.CurrentEmbodimentIndex; }
        catch { return -1; }
    }

    /// <summary>
    /// Маркировка базового исполнения: из менеджера по индексу 0, а если она пуста — полная
    /// маркировка первого исполнения глубины 0.
    /// </summary>
    private static string BaseMarking(IEmbodimentsManager m, IReadOnlyList<EmbodimentInfo> list)
    {
        var marking = ComHelper.SafeStr(() => m.GetEmbodimentMarking(0, Kompas6Constants.ksVariantMarkingTypeEnum.ksVMTBase, false));
        if (!string.IsNullOrWhiteSpace(marking))
            return marking;

        // If the manager has no base marking, the fallback is the first root row's full marking,
        // or an empty string when no row has depth 0.
        return list.FirstOrDefault(e => e.Depth == 0)?.FullMarking ?? "";
    }

    /// <summary>
    /// Глубина исполнения от корня: 0 — без носителя, 1 — исполнение от базы, 2 — от него и т. д.
    /// Циклы обрываются по уже пройденным индексам.
    /// </summary>
    private static int Depth(int index, IReadOnlyDictionary<int, int> owners)
    {
        var depth = 0;
        var seen = new HashSet<int> { index };
        var cur = index;

        // Following the owners stops as soon as an index repeats. For example, with owners {1→0,
        // 2→1}, Depth(2) is 2. With a cycle {3→4, 4→3}, Depth(3) is 1 rather than looping forever.
        while (owners.TryGetValue(cur, out var owner) && seen.Add(owner))
        {
            depth++;
            cur = owner;
        }

        return depth;
    }

    /// <summary>
    /// Какое исполнение появилось по сравнению с исходным перечнем. Индексы после добавления
    /// не стабильны, поэтому сравнение — по (маркировка, имя варианта, признак варианта).
    /// </summary>
    private static EmbodimentInfo? Added(IReadOnlyList<EmbodimentInfo> before, IReadOnlyList<EmbodimentInfo> after)
    {
        // Only keys are compared, never indexes, because indexes can shift after an add. The first
        // row with an unseen key is returned, or null if every key was already known.
        var known = before.Select(e => Key(e.FullMarking, e.VariantName, e.IsVariant)).ToHashSet(StringComparer.Ordinal);
        return after.FirstOrDefault(e => !known.Contains(Key(e.FullMarking, e.VariantName, e.IsVariant)));
    }

    /// <summary>
    /// The \0 separators keep fields from running together. For example, full "A" with variant name
    /// "B" stays distinct from full "AB" with an empty variant name.
    /// </summary>
    private static string Key(string full, string variantName, bool isVariant)
        => $"{full}\0{variantName}\0{(isVariant ? '1' : '0')}";

    private static string Require(string? value, string what)
        => string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException($"Не указан(о) {what}.")
            : value.Trim();

    private static string KindText(EmbodimentKind kind)
        => kind switch
        {
            EmbodimentKind.Mirror => "зеркальное исполнение",
            EmbodimentKind.Variant => "вариант",
            _ => "исполнение",
        };

    /// <summary>
    /// Доступ к менеджеру исполнений активного 3D-документа — вершины или её компонента — на время
    /// одного вызова. Все полученные COM-объекты освобождаются в Dispose.
    /// </summary>
    private sealed class ManagerAccess : IDisposable
    {
        private readonly KompasSession _session;
        private readonly int? _component;
        private readonly List<object> _owned = new();

        private IEmbodimentsManager? _current;
        private IPart7? _componentPart;
        private IPart7? _ownerPart;

        public ManagerAccess(KompasSession session, int? component = null)
        {
            _session = session;
            _component = component;
        }

        /// <summary>Открыть или вернуть уже открытый менеджер.</summary>
        public IEmbodimentsManager Manager() => _current ??= Open();

        /// <summary>Перехватить менеджер ЗАНОВО: после мутации прежние интерфейсы могут слететь.</summary>
        public IEmbodimentsManager Fresh()
        {
            // Each reopen adds another document and top part to _owned. All of them are released
            // together in Dispose, not here.
            _current = Open();
            return _current;
        }

        /// <summary>Фактическая маркировка выбранного компонента — наблюдение после смены.</summary>
        public string? ComponentMarking()
        {
            var p = _componentPart;
            return p is null ? null : ComHelper.SafeStr(() => p.Marking);
        }

        /// <summary>
        /// Обновить выбранный компонент и перестроить активный 3D-документ. Без выбранного
        /// компонента ничего не делает.
        /// </summary>
        public void ApplyToComponent()
        {
            var part = _componentPart;
            // When the manager belongs to the top part, nothing is updated or rebuilt here.
            if (part is null)
                return;

            part.Update();

            // The document taken here is released right away and is not added to _owned.
            var doc = _session.Application.ActiveDocument;
            try
            {
                if (doc is IKompasDocument3D doc3d)
                    doc3d.RebuildDocument();
            }
            finally
            {
                ComHelper.Release(doc);
            }
        }

        private IEmbodimentsManager Open()
        {
            var doc = _session.Application.ActiveDocument ?? throw new InvalidOperationException(
                "Нет активного документа.");
            _owned.Add(doc);

            if (doc is not IKompasDocument3D)
                throw new InvalidOperationException("Исполнения есть только у детали и сборки; активный документ — не 3D.");

            // Менеджер — у вершины или у выбранного по индексу компонента.
            var top = ((IKompasDocument3D)doc).TopPart ?? throw new InvalidOperationException(
                "У активного документа нет вершинного компонента.");
            _owned.Add(top);

            // _ownerPart is set for both the top and a component. _componentPart is set only
            // through Component, which is what separates "a component was selected" from the top
            // part.
            IPart7 target = _component is null ? top : Component(top, _component.Value);
            _ownerPart = target;

            return target as IEmbodimentsManager ?? throw new InvalidOperationException(
                "Эта редакция КОМПАС не отдаёт IEmbodimentsManager у детали.");
        }

        /// <summary>
        /// Маркировка объекта, у которого открыт менеджер (вершины или выбранного компонента).
        /// </summary>
        public string? OwnerMarking()
        {
            var part = _ownerPart;
            return part is null ? null : ComHelper.SafeStr(() => part.Marking);
        }

        /// <summary>
        /// Компонент вершинной сборки по индексу в её коллекции компонентов.
        /// </summary>
        private IPart7 Component(IPart7 top, int index)
        {
            var parts = top.Parts ?? throw new InvalidOperationException(
                "Активный документ не сборка: у него нет компонентов.");
            _owned.Add(parts);

            if (parts is not IParts7 p7)
                throw new InvalidOperationException("Коллекция компонентов не приводится к IParts7.");

            var count = p7.Count;
            // With an empty assembly the message still shows the range 0…0, because Math.Max keeps
            // the upper bound from going negative.
            if (index < 0 || index >= count)
                throw new ArgumentException(
                    $"Компонента с индексом {index} нет: в сборке их {count} (0…{Math.Max(count - 1, 0)}). " +
                    "Индексы — из describe_model(sections=components).");

            var obj = p7.get_Part(index) ?? throw new InvalidOperationException(
                $"Компонент [{index}] не приводится к IPart7.");
            _owned.Add(obj);

            _componentPart = obj;
            return obj;
        }

        public void Dispose()
        {
            // Objects are released in reverse order of acquisition: component, then collection,
            // then top part, then document.
            for (var i = _owned.Count - 1; i >= 0; i--)
                ComHelper.Release(_owned[i]);
            _owned.Clear();
            // Clearing _current means a later Manager() call opens a new manager instead of
            // returning a released one.
            _current = null;
        }
    }

    private sealed record Row(EmbodimentInfo Info, string Key, string? OwnerKey);
}

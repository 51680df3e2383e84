using System.Globalization;
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Глобальные переменные детали — управляющие размеры (коллекция переменных корневого
/// <c>ksFeature</c>). Меняешь переменную — все элементы, завязанные на неё, перестраиваются
/// при RebuildModel. Запись — транзакционная: изменить выражение недостаточно, модель нужно
/// пересчитать, иначе геометрия останется старой. При неудаче пересчёта прежнее состояние
/// переменной и модели возвращается.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class VariableService
{
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;

    public VariableService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>Создать переменную. Возвращает её значение.</summary>
    public Task<double> CreateVariableAsync(string name, double value, string? note = null, bool external = false, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            RequireName(name);
            if (!double.IsFinite(value)) throw new ArgumentException("Значение должно быть конечным.", nameof(value));

            var (doc, part, feature, vc) = RootVariables();
            try
            {
                // The duplicate lookup is released even when it throws, so no COM reference leaks
                // on the error path.
                var existing = vc.GetByName(name, true, false) as ksVariable;
                try
                {
                    if (existing is not null) throw new InvalidOperationException($"Переменная '{name}' уже существует.");
                }
                finally { ComHelper.Release(existing); }

                var nv = vc.AddNewVariable(name, value, note ?? "") as ksVariable
                         ?? throw new InvalidOperationException("AddNewVariable вернул null (недопустимое имя?).");
                try
                {
                    if (external) nv.external = true;
                }
                finally { ComHelper.Release(nv); }

                // A new variable has no earlier state, so undoing it just means removing it and
                // rebuilding again.
                if (!part.RebuildModel())
                {
                    try { vc.RemoveVariable(name); part.RebuildModel(); } catch { /* best effort */ }
                    throw new InvalidOperationException($"Не удалось применить создание переменной '{name}' (RebuildModel вернул FALSE). Переменная удалена.");
                }
            }
            finally { ReleaseRoot(doc, part, feature, vc); }

            // The value is read through a new root after the previous objects were released, so it
            // reflects the rebuilt model.
            return ReadValueFresh(name);
        }, ct);

    /// <summary>
    /// Выражение переменной — число («30») или ссылка на другую переменную («Длина*2»).
    /// </summary>
    public Task<double> SetVariableAsync(string name, string expression, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            RequireName(name);
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentException("Выражение не может быть пустым.", nameof(expression));

            var (doc, part, feature, vc) = RootVariables();
            try
            {
                // The snapshot is taken before the expression changes. Snapshot also throws
                // KeyNotFoundException for a missing name before anything is modified.
                var undo = new List<UndoStep> { Snapshot(vc, name) };
                var before = FeatureParameterBinder.VariableNames(vc);
                var v = RequireVariable(vc, name);
                try
                {
                    v.Expression = expression;
                }
                finally { ComHelper.Release(v); }

                // RebuildModel returning FALSE is checked first; the full document rebuild after
                // it catches features that became unbuildable.
                if (!part.RebuildModel())
                {
                    Rollback(part, doc, vc, undo);
                    throw new InvalidOperationException(
                        $"Не удалось пересчитать модель с выражением «{expression}» для '{name}' " +
                        $"(недопустимое выражение или ссылка на несуществующую переменную?). Прежнее выражение возвращено.");
                }

                // Names that KOMPAS created silently with value 1 for unknown references in the
                // expression fail the change, the same as in the batch path.
                var invented = NamesBeyond(part, before);
                if (invented.Count > 0)
                {
                    RollbackAndSweep(part, doc, vc, undo, before);
                    throw new InvalidOperationException(
                        $"Выражение «{expression}» для '{name}' ссылается на переменные, которых нет в детали: " +
                        $"{string.Join(", ", invented.OrderBy(n => n, StringComparer.Ordinal))}. Прежнее выражение возвращено.");
                }

                // RebuildModel может вернуть TRUE, даже когда новое значение делает операцию
                // непостроимой; это видно только по пересчёту документа.
                if (!RebuildGeometry(doc))
                {
                    Rollback(part, doc, vc, undo);
                    throw new InvalidOperationException(
                        $"Выражение «{expression}» для '{name}' применилось, но деталь по нему не перестроилась " +
                        $"(значение делает операцию непостроимой). Прежнее выражение возвращено.");
                }
            }
            finally { ReleaseRoot(doc, part, feature, vc); }

            return ReadValueFresh(name);
        }, ct);

    /// <summary>
    /// Пакет переменных: каждая заводится, если её нет, иначе получает новое выражение; модель
    /// пересчитывается один раз на весь пакет. При неудаче пакет откатывается целиком.
    /// </summary>
    public Task<IReadOnlyList<VariableResult>> SetOrCreateVariablesAsync(IReadOnlyList<VariableSpec> specs, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync<IReadOnlyList<VariableResult>>(() =>
        {
            // All specs are validated before the model is touched, so a bad entry leaves no
            // partial changes behind.
            if (specs is null || specs.Count == 0) throw new ArgumentException("Пакет переменных пуст.", nameof(specs));
            for (int i = 0; i < specs.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(specs[i].Name))
                    throw new ArgumentException($"Переменная [{i}]: имя не может быть пустым.", nameof(specs));
                if (string.IsNullOrWhiteSpace(specs[i].Expression))
                    throw new ArgumentException($"Переменная [{i}] '{specs[i].Name}': выражение не может быть пустым.", nameof(specs));
            }

            var (doc, part, feature, vc) = RootVariables();
            var undo = new List<UndoStep>(specs.Count);
            try
            {
                // Root names are captured before any change. They are the baseline for finding
                // names the batch or KOMPAS added, for both rollback cleanup and the invented-name
                // check.
                var before = FeatureParameterBinder.VariableNames(vc);
                try
                {
                    for (int i = 0; i < specs.Count; i++)
                        Apply(vc, specs[i], i, undo, before);
                }
                catch
                {
                    // A failure partway through Apply rolls back only the steps recorded so far,
                    // then sweeps away any names added since the baseline.
                    RollbackAndSweep(part, doc, vc, undo, before);
                    throw;
                }

                if (!part.RebuildModel())
                {
                    RollbackAndSweep(part, doc, vc, undo, before);
                    throw new InvalidOperationException(
                        $"Не удалось пересчитать модель с пакетом переменных ({Describe(specs)}) — недопустимое выражение или ссылка на несуществующую переменную (ведущие переменные должны идти в пакете раньше ведомых). Пакет откачен, модель не изменена.");
                }

                // A successful rebuild can still hide names that KOMPAS created silently with
                // value 1 for unknown references in formulas. Any new name that is not in the
                // batch fails the whole batch.
                var invented = InventedByBatch(part, before, specs);
                if (invented.Count > 0)
                {
                    RollbackAndSweep(part, doc, vc, undo, before);
                    throw new InvalidOperationException(
                        $"Пакет переменных ({Describe(specs)}) ссылается на переменные, которых нет ни в детали, " +
                        $"ни в самом пакете: {string.Join(", ", invented)}. КОМПАС завёл бы их молча со значением 1 " +
                        "и посчитал формулы с потолка. Пакет откачен; проверьте имена (в формуле регистр значим: «aq» не найдёт «Aq»; констант вроде pi в КОМПАС нет — заведите переменную) или добавьте недостающие переменные в пакет раньше ведомых.");
                }

                if (!RebuildGeometry(doc))
                {
                    RollbackAndSweep(part, doc, vc, undo, before);
                    throw new InvalidOperationException(
                        $"Пакет переменных ({Describe(specs)}) применился, но деталь по нему не перестроилась: новое значение делает операцию непостроимой (нулевая или отрицательная глубина, радиус больше ребра, вырожденный размер). Пакет откачен, модель не изменена.");
                }
            }
            finally { ReleaseRoot(doc, part, feature, vc); }

            var (freshDoc, freshPart, freshFeature, freshVc) = RootVariables();
            try
            {
                // Unused names are looked up across the whole tree after the batch is applied. If
                // the lookup fails it yields an empty list, so every result then reports the
                // variable as used.
                var unused = UnusedNames(freshPart);
                var results = new List<VariableResult>(specs.Count);
                for (int i = 0; i < specs.Count; i++)
                {
                    var (value, information, external) = ReadState(freshVc, specs[i].Name);
                    // Results are read through a fresh root acquired after the previous one was
                    // released, so values reflect the rebuilt model rather than references taken
                    // before it.
                    results.Add(new VariableResult(
                        specs[i].Name,
                        specs[i].Expression,
                        value,
                        undo[i].Created,
                        unused.Contains(specs[i].Name, StringComparer.Ordinal),
                        information,
                        external));
                }
                return results;
            }
            finally { ReleaseRoot(freshDoc, freshPart, freshFeature, freshVc); }
        }, ct);

    /// <summary>
    /// Создать переменную, если её нет, иначе переписать её выражение — и пересчитать модель.
    /// Имя — идентификатор; комментарий, <c>external</c> и <c>information</c> переписываются лишь
    /// там, где их передали явно.
    /// </summary>
    /// <remarks>
    /// Новая переменная заводится со значением 0 и тут же получает выражение. Неудачный пересчёт
    /// откатывает всё — выражение, комментарий и само заведение новой переменной.
    /// </remarks>
    /// <returns>Значение переменной после пересчёта и признак «заведена заново».</returns>
    public async Task<(double Value, bool Created)> SetOrCreateVariableAsync(
        string name, string expression, string? note = null,
        bool? external = null, bool? information = null, CancellationToken ct = default)
    {
        RequireName(name);
        if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentException("Выражение не может быть пустым.", nameof(expression));

        // The single variable goes through the batch path, so it shares the invented-name check
        // and the full rollback.
        var batch = await SetOrCreateVariablesAsync([new VariableSpec(name, expression, note, external, information)], ct).ConfigureAwait(false);
        return (batch[0].Value, batch[0].Created);
    }

    public Task DeleteVariableAsync(string name, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            RequireName(name);
            var (doc, part, feature, vc) = RootVariables();
            try
            {
                var undo = new List<UndoStep> { Snapshot(vc, name) };
                // RemoveVariable returns false while something still references the variable, and
                // in that case nothing has changed yet.
                if (!vc.RemoveVariable(name))
                    throw new InvalidOperationException($"Не удалось удалить переменную '{name}': на неё ссылаются — другая переменная или параметр операции (list_parameters покажет, какой). Снимите ссылки и повторите.");

                if (!part.RebuildModel())
                {
                    Rollback(part, doc, vc, undo);
                    throw new InvalidOperationException($"Не удалось применить удаление переменной '{name}' (RebuildModel вернул FALSE). Переменная возвращена.");
                }

                // RebuildModel может пройти и без переменной, которая ведёт параметр операции;
                // это видно только по пересчёту документа.
                if (!RebuildGeometry(doc))
                {
                    Rollback(part, doc, vc, undo);
                    throw new InvalidOperationException(
                        $"Переменная '{name}' удалена, но деталь без неё не перестраивается — она ведёт параметр операции (list_parameters покажет, какой). Переменная возвращена, модель не изменена.");
                }
            }
            finally { ReleaseRoot(doc, part, feature, vc); }
        }, ct);

    /// <summary>
    /// Удалить несколько переменных за один пересчёт. Возвращает удалённые переменные в виде
    /// спецификаций (выражение, комментарий, флаги) — по ним их можно завести заново.
    /// </summary>
    public Task<IReadOnlyList<VariableSpec>> DeleteVariablesAsync(IReadOnlyList<string> names, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync<IReadOnlyList<VariableSpec>>(() =>
        {
            if (names is null || names.Count == 0) throw new ArgumentException("Список имён пуст — нечего удалять.", nameof(names));
            var (doc, part, feature, vc) = RootVariables();
            try { return RemoveBatch(vc, part, doc, names); }
            finally { ReleaseRoot(doc, part, feature, vc); }
        }, ct);

    /// <summary>
    /// Удалить группу переменных за один пересчёт. При любой неудаче все удалённые переменные
    /// возвращаются.
    /// </summary>
    /// <param name="names">Имена удаляемых переменных.</param>
    private static IReadOnlyList<VariableSpec> RemoveBatch(ksVariableCollection vc, ksPart part, ksDocument3D doc, IReadOnlyList<string> names)
    {
        var removed = new List<VariableSpec>(names.Count);
        var undo = new List<UndoStep>(names.Count);
        try
        {
            foreach (var name in names)
            {
                RequireName(name);
                // The snapshot is taken before removal, because afterwards the variable can no
                // longer be read.
                var step = Snapshot(vc, name);
                undo.Add(step);
                if (!vc.RemoveVariable(name))
                    throw new InvalidOperationException($"Не удалось удалить переменную '{name}' (на неё ссылаются другие — удалите зависимые сначала).");

                // The spec that is returned can recreate the variable: an empty expression is
                // replaced with its round-trip value.
                removed.Add(new VariableSpec(name, string.IsNullOrWhiteSpace(step.Expression) ? step.Value.ToString("R", CultureInfo.InvariantCulture) : step.Expression, step.Note, step.External, step.Information));
            }

            // Any failure from here on reaches the catch below, which restores every variable
            // removed so far, including a partial set if RemoveVariable fails midway.
            if (!part.RebuildModel())
                throw new InvalidOperationException("Не удалось применить удаление переменных (RebuildModel вернул FALSE). Все переменные возвращены.");

            // Как и при одиночном удалении, RebuildModel может пройти, хотя деталь без переменных
            // не строится.
            if (!RebuildGeometry(doc))
                throw new InvalidOperationException(
                    $"Без переменных ({string.Join(", ", removed.Select(r => r.Name))}) деталь не перестраивается — какая-то из них ведёт параметр операции (list_parameters покажет, какой). Все переменные возвращены, модель не изменена.");
        }
        catch
        {
            Rollback(part, doc, vc, undo);
            throw;
        }

        return removed;
    }

    /// <summary>
    /// Дерево построения активной детали — для поиска переменных, на которых завязан живой параметр
    /// операции. Этот поиск (<see cref="FeatureParameterService.FindUnused"/>) работает по дереву
    /// целиком, а не только по коллекции переменных корня.
    /// </summary>
    private (ksDocument3D Doc, ksPart Part, ksFeature RootFeature, ksFeatureCollection Features) TreeWithVariables()
    {
        var doc = _session.Kompas.ActiveDocument3D() as ksDocument3D
                  ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        ksPart? part = null;
        ksFeature? feature = null;
        try
        {
            part = doc.GetPart((int)Part_Type.pTop_Part) as ksPart
                   ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            feature = part.GetFeature() as ksFeature
                      ?? throw new InvalidOperationException("GetFeature() вернул null (нет дерева построения).");
            var features = feature.SubFeatureCollection(true, false) as ksFeatureCollection
                           ?? throw new InvalidOperationException("SubFeatureCollection вернул null (дерево пусто).");
            var result = (doc, part, feature, features);
            // The locals are nulled so the finally block releases only on failure; on success the
            // caller owns the objects.
            doc = null; part = null; feature = null; // ownership передан вызывателю
            return result;
        }
        finally
        {
            ComHelper.Release(feature);
            ComHelper.Release(part);
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Удалить все переменные, на которые не ссылается ни один живой параметр — по результату
    /// <see cref="FeatureParameterService.FindUnused"/>. Возвращает удалённые переменные и имена,
    /// оставшиеся неиспользованными после удаления.
    /// </summary>
    public Task<(IReadOnlyList<VariableSpec> Removed, IReadOnlyList<string> Remaining)> DeleteUnusedVariablesAsync(CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            var (doc, part, feature, features) = TreeWithVariables();
            try
            {
                // Unused variables are found across the whole build tree, not only the root
                // collection.
                var unused = FeatureParameterService.FindUnused(feature, features);
                // Nothing is unused, so the method returns two empty lists without touching the
                // model.
                if (unused.Count == 0)
                    return ((IReadOnlyList<VariableSpec>)Array.Empty<VariableSpec>(), (IReadOnlyList<string>)Array.Empty<string>());

                // Снимок и удаление — в коллекции корня.
                var vc = feature.VariableCollection as ksVariableCollection
                         ?? throw new InvalidOperationException("VariableCollection корневого ksFeature недоступна.");
                // The second FindUnused runs after removal because removing one variable can leave
                // others without references.
                try { return (RemoveBatch(vc, part, doc, unused), FeatureParameterService.FindUnused(feature, features)); }
                finally { ComHelper.Release(vc); }
            }
            finally { ComHelper.Release(features); ComHelper.Release(feature); ComHelper.Release(part); ComHelper.Release(doc); }
        }, ct);

    /// <summary>Значение переменной (как ksVariable.value). Для чтения без транзакции.</summary>
    public Task<double> GetVariableValueAsync(string name, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            RequireName(name);
            var (doc, part, feature, vc) = RootVariables();
            try { return ReadValue(vc, name); }
            finally { ReleaseRoot(doc, part, feature, vc); }
        }, ct);

    /// <summary>Установить комментарий (note) переменной. Модель не пересчитывается.</summary>
    public Task SetVariableNoteAsync(string name, string note, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            RequireName(name);
            var (doc, part, feature, vc) = RootVariables();
            try
            {
                var v = RequireVariable(vc, name);
                try
                {
                    // Changing the note does not affect geometry, so no rebuild or rollback is
                    // needed.
                    v.note = note;
                }
                finally { ComHelper.Release(v); }
            }
            finally { ReleaseRoot(doc, part, feature, vc); }
        }, ct);

    /// <summary>Имена корневых переменных, которых нет в <paramref name="before"/>.</summary>
    internal static HashSet<string> NamesBeyond(ksPart part, HashSet<string> before)
    {
        var vc = FeatureParameterBinder.RootVariables(part);
        try
        {
            var now = FeatureParameterBinder.VariableNames(vc);
            now.ExceptWith(before);
            return now;
        }
        finally { ComHelper.Release(vc); }
    }

    /// <summary>
    /// Имена, появившиеся в корне после пакета, но не заданные в нём: так КОМПАС молча заводит
    /// переменные, на которые ссылаются формулы пакета.
    /// </summary>
    /// <param name="part">Вершинный компонент.</param>
    /// <param name="before">Имена корневой коллекции до пакета (<see cref="NamesBeyond"/>).</param>
    /// <param name="specs">Пакет переменных.</param>
    private static List<string> InventedByBatch(ksPart part, HashSet<string> before, IReadOnlyList<VariableSpec> specs)
    {
        var seenNow = NamesBeyond(part, before);
        foreach (var s in specs) seenNow.Remove(s.Name);
        return seenNow.OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Откатывает пакет и убирает имена, которых до пакета не было. Удаление повторяется, пока
    /// их число убывает: снятие одной переменной может освободить другую, на которую она ссылалась.
    /// </summary>
    private static void RollbackAndSweep(
        ksPart part, ksDocument3D doc, ksVariableCollection vc, List<UndoStep> undo, HashSet<string> before)
    {
        Rollback(part, doc, vc, undo);
        SweepBeyond(part, before);
    }

    /// <summary>Убирает имена, которых не было в <paramref name="before"/>, пока их число убывает.</summary>
    internal static void SweepBeyond(ksPart part, HashSet<string> before)
    {
        try
        {
            var left = NamesBeyond(part, before);
            // The loop stops as soon as a pass removes nothing more. Names held by references that
            // cannot be cleared would otherwise loop forever.
            while (left.Count > 0)
            {
                var vars = FeatureParameterBinder.RootVariables(part);
                try
                {
                    foreach (var n in left)
                    {
                        // Each removal is attempted on its own, so one name that cannot be removed
                        // does not block the others.
                        try { vars.RemoveVariable(n); }
                        catch { /* имя занято подузлом или операцией — не снять */ }
                    }
                }
                finally { ComHelper.Release(vars); }

                try { part.RebuildModel(); } catch { /* лучшее старание */ }
                var next = NamesBeyond(part, before);
                // Stopping when the count does not drop ends the loop even when some names cannot
                // be removed.
                if (next.Count >= left.Count) break;
                left = next;
            }
        }
        catch { /* зачистка — страховка после отказа пересчёта; лучшее старание */ }
    }

    /// <summary>Состояние переменной до изменения — для отката.</summary>
    private static UndoStep Snapshot(ksVariableCollection vc, string name)
    {
        // Snapshot checks the name itself, because RemoveBatch validates each name only as it
        // reaches it.
        RequireName(name);
        var v = RequireVariable(vc, name);
        try
        {
            return new UndoStep(
                name,
                false,
                ComHelper.SafeStr(() => v.Expression),
                ComHelper.SafeStr(() => v.note),
                ComHelper.SafeBool(() => v.external),
                ComHelper.SafeNum(() => v.value),
                ComHelper.SafeBool(() => v.Information));
        }
        finally { ComHelper.Release(v); }
    }

    /// <summary>
    /// Заводит или переписывает корневую переменную пакета и запоминает шаг отката
    /// (<see cref="UndoStep"/>).
    /// </summary>
    /// <remarks>
    /// Переменная, которой не было до пакета, но которая уже есть в коллекции (её завёл КОМПАС по
    /// ссылке из формулы раньше в пакете), помечается как заведённая — откат её удалит.
    /// </remarks>
    private static void Apply(ksVariableCollection vc, VariableSpec spec, int index, List<UndoStep> undo, HashSet<string> before)
    {
        var v = vc.GetByName(spec.Name, true, false) as ksVariable;
        try
        {
            if (v is null)
            {
                v = vc.AddNewVariable(spec.Name, 0, spec.Note ?? "") as ksVariable
                    ?? throw new InvalidOperationException($"Переменная [{index}] '{spec.Name}': AddNewVariable вернул null (недопустимое имя?).");
                // A variable created here has no prior state worth keeping; marking the step
                // Created makes Rollback delete it instead of restoring it.
                undo.Add(new UndoStep(spec.Name, Created: true, null, null, false, 0, false));
            }
            else if (!before.Contains(spec.Name))
            {
                // The name is already in the collection although it was not there before the
                // batch, so KOMPAS created it from a formula earlier in this batch; marking it
                // Created lets rollback remove it as well.
                undo.Add(new UndoStep(spec.Name, Created: true, null, null, false, 0, false));
                if (spec.Note is not null) v.note = spec.Note;
            }
            else
            {
                // Only variables that existed before the batch get a full snapshot, so rollback
                // restores their expression, note, flags and value exactly.
                undo.Add(new UndoStep(spec.Name, false,
                    ComHelper.SafeStr(() => v.Expression),
                    ComHelper.SafeStr(() => v.note),
                    ComHelper.SafeBool(() => v.external),
                    ComHelper.SafeNum(() => v.value),
                    ComHelper.SafeBool(() => v.Information)));
                if (spec.Note is not null) v.note = spec.Note;
            }

            // The expression is written after the undo step is recorded, so a throw from this
            // setter still leaves a step that rollback can undo.
            v.Expression = spec.Expression;
            // External and Information are changed only when the spec sets them; a null keeps the
            // current flag.
            if (spec.External is { } ext) v.external = ext;
            if (spec.Information is { } info) v.Information = info;
        }
        finally { ComHelper.Release(v); }
    }

    /// <summary>
    /// Пересчёт документа целиком: <c>RebuildModel</c> может вернуть TRUE, даже когда новое
    /// значение делает операцию непостроимой. Исключение считается неудачей.
    /// </summary>
    private static bool RebuildGeometry(ksDocument3D doc)
    {
        // An exception from RebuildDocument counts as a failed rebuild, the same as FALSE.
        try { return doc.RebuildDocument(); }
        catch { return false; }
    }

    /// <summary>
    /// Откатывает шаги в обратном порядке: заведённые переменные удаляются, остальные получают
    /// прежнее состояние (удалённые заводятся заново). Затем модель <b>обязательно пересчитывается</b>,
    /// иначе деталь так и осталась бы с изменённой геометрией.
    /// </summary>
    private static void Rollback(ksPart part, ksDocument3D doc, ksVariableCollection vc, List<UndoStep> undo)
    {
        // Steps are undone newest first, so a variable touched twice ends up with its earliest
        // snapshot.
        for (int i = undo.Count - 1; i >= 0; i--)
        {
            var u = undo[i];
            try
            {
                if (u.Created)
                {
                    vc.RemoveVariable(u.Name);
                    continue;
                }

                var v = vc.GetByName(u.Name, true, false) as ksVariable;
                // A missing variable means it was deleted, so it is recreated with the saved value
                // and note before its state is restored.
                if (v is null)
                    v = vc.AddNewVariable(u.Name, u.Value, u.Note ?? "") as ksVariable;
                if (v is null) continue;

                try
                {
                    // When the snapshot has no expression, the value is written back in round-trip
                    // invariant form, for example 12.5 becomes "12.5" and never "12,5".
                    v.Expression = string.IsNullOrWhiteSpace(u.Expression) ? u.Value.ToString("R", CultureInfo.InvariantCulture) : u.Expression;
                    v.note = u.Note ?? "";
                    v.external = u.External;
                    v.Information = u.Information;
                }
                finally { ComHelper.Release(v); }
            }
            catch { /* лучшее старание отката */ }
        }

        // The model and the document are both rebuilt after the restore, because the variables
        // alone would leave the old geometry in place.
        try { part.RebuildModel(); } catch { /* no-op */ }
        RebuildGeometry(doc);
    }

    /// <summary>«X=expr, Y=expr» — для сообщений об откате.</summary>
    private static string Describe(IReadOnlyList<VariableSpec> specs) =>
        string.Join(", ", specs.Select(s => $"{s.Name}=«{s.Expression}»"));

    private double ReadValueFresh(string name)
    {
        var (doc, part, feature, vc) = RootVariables();
        try { return ReadValue(vc, name); }
        finally { ReleaseRoot(doc, part, feature, vc); }
    }

    private static double ReadValue(ksVariableCollection vc, string name)
    {
        var v = RequireVariable(vc, name);
        try { return v.value; }
        finally { ComHelper.Release(v); }
    }

    /// <summary>Значение переменной, флаг information и флаг external.</summary>
    private static (double Value, bool Information, bool External) ReadState(ksVariableCollection vc, string name)
    {
        var v = RequireVariable(vc, name);
        try { return (v.value, v.Information, v.external); }
        finally { ComHelper.Release(v); }
    }

    /// <summary>
    /// Имена переменных без живой ссылки по всему дереву детали. При любой ошибке — пустой список.
    /// </summary>
    private static IReadOnlyList<string> UnusedNames(ksPart part)
    {
        try
        {
            // Any missing part of the tree, or any exception, yields an empty list instead of
            // failing results that have already been applied.
            if (part.GetFeature() is not ksFeature feature) return [];
            try
            {
                var features = feature.SubFeatureCollection(true, false) as ksFeatureCollection;
                if (features is null) return [];
                try { return FeatureParameterService.FindUnused(feature, features); }
                finally { ComHelper.Release(features); }
            }
            finally { ComHelper.Release(feature); }
        }
        catch { return []; }
    }

    private static void RequireName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Имя переменной не может быть пустым.", nameof(name));
    }

    private static ksVariable RequireVariable(ksVariableCollection vc, string name)
    {
        return (vc.GetByName(name, true, false) as ksVariable)
               ?? throw new KeyNotFoundException($"Переменная '{name}' не найдена.");
    }

    /// <summary>(doc, part, feature, vars) активного документа — ownership передаётся вызывателю.</summary>
    private (ksDocument3D Doc, ksPart Part, ksFeature RootFeature, ksVariableCollection Variables) RootVariables()
    {
        var doc = _session.Kompas.ActiveDocument3D() as ksDocument3D
                  ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        ksPart? part = null;
        ksFeature? feature = null;
        try
        {
            part = doc.GetPart((int)Part_Type.pTop_Part) as ksPart
                   ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            feature = part.GetFeature() as ksFeature
                      ?? throw new InvalidOperationException("GetFeature() вернул null (нет дерева построения).");
            var vc = feature.VariableCollection as ksVariableCollection
                     ?? throw new InvalidOperationException("VariableCollection вернул не ksVariableCollection.");
            var result = (doc, part, feature, vc);
            // The locals are nulled so the finally block releases only the partly acquired objects
            // when an exception occurs; on success the caller must call ReleaseRoot.
            doc = null; part = null; feature = null; // ownership передан вызывателю
            return result;
        }
        finally
        {
            ComHelper.Release(feature);
            ComHelper.Release(part);
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Objects are released in the reverse order they were acquired, collection first and document
    /// last.
    /// </summary>
    private static void ReleaseRoot(ksDocument3D doc, ksPart part, ksFeature feature, ksVariableCollection vc)
    {
        ComHelper.Release(vc);
        ComHelper.Release(feature);
        ComHelper.Release(part);
        ComHelper.Release(doc);
    }

    private readonly record struct UndoStep(
        string Name, bool Created, string? Expression, string? Note, bool External, double Value, bool Information);
}

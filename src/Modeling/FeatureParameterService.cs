/*
 * Reads and edits operation parameters in the active 3D document's build tree through KOMPAS COM
 * objects, running each public call on the dispatcher. Each public method first calls Tree() to
 * get the document, top part, root feature and its sub-feature collection, and releases them with
 * ReleaseTree in a finally block. Nodes returned by AllNodes and FindNode each own a COM feature
 * reference, which the caller releases. LinkParametersAsync assigns expressions, rebuilds the
 * model, checks for invented variables, rebuilds geometry and checks for refused expressions, and
 * it replays its undo list whenever one of these steps fails. FindUnused compares the root's user
 * variables against every operation parameter expression.
 */
using System.Globalization;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants3D;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Изменение <b>существующего</b> построения через параметры её операций —
/// тот же механизм, что у ручного редактирования в Инструментах → Параметры:
/// ksVariable.Expression + Document3D.RebuildDocument.
///
/// Всё — через KompasDispatcher; документ — активный.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FeatureParameterService
{
    /// <summary>
    /// Supplies the KOMPAS application; every call works on its active 3D document.
    /// </summary>
    private readonly KompasSession _session;
    /// <summary>
    /// Each public method does all its COM work inside InvokeAsync, and the private static helpers
    /// are only reached from those lambdas.
    /// </summary>
    private readonly KompasDispatcher _dispatcher;

    public FeatureParameterService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Параметры операций дерева построения. <paramref name="feature"/> — имя
    /// операции или её индекс; без него — параметры всего дерева.
    /// </summary>
    public Task<IReadOnlyList<FeatureParameterInfo>> ListParametersAsync(string? feature = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // The four references belong to this lambda and are released at the end even if
            // reading a node throws.
            var (document, part, root, tree) = Tree();
            try
            {
                // If a feature is given, FindNode resolves it before any reading and throws for a
                // feature it cannot find or an ambiguous name, so a partial list is never
                // returned.
                var nodes = feature is null
                    ? AllNodes(tree)
                    : new List<FeatureNode> { FindNode(tree, feature) };
                var list = new List<FeatureParameterInfo>();
                foreach (var node in nodes)
                {
                    // ReadParameters is lazy; AddRange enumerates it fully here, so its variable
                    // collection is released before the node's feature.
                    try
                    {
                        list.AddRange(ReadParameters(node));
                    }
                    finally
                    {
                        ComHelper.Release(node.Feature);
                    }
                }
                return (IReadOnlyList<FeatureParameterInfo>)list;
            }
            finally
            {
                ReleaseTree(document, part, root, tree);
            }
        }, ct);

    /// <summary>
    /// Пакетное присвоение выражений параметрам операций. Всё-или-ничего:
    ///   1. выражения присваиваются по очереди; если одно не присвоилось —
    ///      все уже присвоенные возвращаются к исходным;
    ///   2. RebuildModel пересчитывает связи, RebuildDocument — тело; если
    ///      пересчёт не удался — выражения возвращаются к исходным;
    ///   3. после пересчёта проверяется, что КОМПАС действительно принял
    ///      выражения: непонятое он молча заменяет прежним значением.
    /// Возвращает итог по каждой связи и неиспользованные переменные.
    /// </summary>
    public Task<(IReadOnlyList<ParameterLinkResult> Results, IReadOnlyList<string> Unused)> LinkParametersAsync(
        IReadOnlyList<ParameterLinkSpec> specs, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // The check runs inside the dispatcher, so the exception surfaces through the returned
            // Task.
            if (specs is null || specs.Count == 0)
                throw new ArgumentException("Пакет связей пуст.", nameof(specs));

            var (document, part, root, tree) = Tree();
            // Holds one resolved node per spec, in spec order. Resolving the same operation twice
            // gives two separate references, and the finally block releases each of them.
            var nodes = new List<FeatureNode>(specs.Count);
            // For each assigned parameter, records the prior expression text and numeric value,
            // which Rollback replays in reverse.
            var undo = new List<(FeatureNode Node, string Parameter, string Before, double Value)>(specs.Count);
            try
            {
                // Every operation is resolved before anything is assigned, so an unknown or
                // ambiguous operation fails with the model untouched.
                foreach (var s in specs)
                    nodes.Add(FindNode(tree, s.Feature));
                // Один параметр дважды (операция задана и именем, и индексом) — ошибка вызова.
                var seen = new Dictionary<(int, string), int>();
                for (int i = 0; i < specs.Count; i++)
                {
                    // The key is the tree index plus the upper-cased parameter text. For example,
                    // specs ("Cut", "depth") and ("4", "DEPTH") collide when the node named Cut
                    // sits at index 4.
                    var key = (nodes[i].Index, specs[i].Parameter.ToUpperInvariant());
                    if (seen.TryGetValue(key, out var first))
                        throw new ArgumentException(
                            $"Связи [{first}] и [{i}] метят в один параметр: [{nodes[i].Index}] " +
                            $"«{nodes[i].Name}»/«{specs[i].Parameter}» (операция задана и именем, и индексом). " +
                            "Оставьте одно выражение.", nameof(specs));
                    // Keeps the first spec index for each key, so the message can name both
                    // conflicting links.
                    seen[key] = i;
                }
                // Root names are captured before any change, as the baseline for names that KOMPAS
                // creates silently with value 1 for unknown references in the expressions.
                var names = FeatureParameterBinder.RootVariables(part);
                HashSet<string> before;
                // The names collection is released right after the snapshot, even if reading it
                // throws.
                try { before = FeatureParameterBinder.VariableNames(names); }
                finally { ComHelper.Release(names); }

                try
                {
                    // Assignments go in spec order. The undo entry is added before the setter
                    // runs, so a throwing setter still has its parameter restored.
                    for (int i = 0; i < specs.Count; i++)
                    {
                        var v = FindParameter(nodes[i], specs[i].Parameter);
                        try
                        {
                            // Capturing goes through SafeStr and SafeValue, so it does not throw
                            // on unreadable fields; an unreadable value is stored as NaN.
                            undo.Add((nodes[i], specs[i].Parameter, ComHelper.SafeStr(() => v.Expression), SafeValue(v)));
                            v.Expression = specs[i].Expression;
                        }
                        finally
                        {
                            ComHelper.Release(v);
                        }
                    }
                }
                catch
                {
                    // Undoes the assignments made so far; the bare throw keeps the original
                    // exception and its stack.
                    Rollback(part, document, undo);
                    throw;
                }

                // RebuildModel пересчитывает связи, RebuildDocument — тело детали.
                if (!part.RebuildModel())
                {
                    Rollback(part, document, undo);
                    throw new InvalidOperationException(
                        $"Не удалось пересчитать связи ({Describe(specs)}) — недопустимое выражение " +
                        "или ссылка на несуществующую переменную. Пакет откачен, модель не изменена.");
                }
                // Compares against the pre-change snapshot. For example, the expression "Aq*2"
                // when only "aq" exists leaves a new name "Aq" here.
                var invented = VariableService.NamesBeyond(part, before);
                if (invented.Count > 0)
                {
                    Rollback(part, document, undo);
                    // Runs after the expressions are restored, using the same baseline name set.
                    VariableService.SweepBeyond(part, before);
                    throw new InvalidOperationException(
                        $"Связи ({Describe(specs)}) ссылаются на переменные, которых нет в детали: " +
                        $"{string.Join(", ", invented.OrderBy(n => n, StringComparer.Ordinal))}. КОМПАС завёл бы их молча со значением 1 " +
                        "и посчитал формулы с потолка. Пакет откачен, модель не изменена; проверьте имена (в формуле регистр значим: «aq» не найдёт «Aq»; констант вроде pi в КОМПАС нет — заведите переменную через set_variable).");
                }
                // Geometry is rebuilt only after the relations recalculated and no names were
                // invented; an exception from RebuildDocument counts as failure.
                if (!RebuildGeometry(document))
                {
                    Rollback(part, document, undo);
                    throw new InvalidOperationException(
                        $"Связи ({Describe(specs)}) применились, но деталь по ним не перестроилась: " +
                        $"значение делает операцию непостроимой. Пакет откачен, модель не изменена.");
                }

                // Что КОМПАС в итоге держит, — из параметра, а не из присвоенного.
                var results = new List<ParameterLinkResult>(specs.Count);
                // Each parameter is fetched again by the same node and parameter text, so the
                // results show what KOMPAS stores after the rebuild.
                try
                {
                    for (int i = 0; i < specs.Count; i++)
                    {
                        var v = FindParameter(nodes[i], specs[i].Parameter);
                        try
                        {
                            results.Add(new ParameterLinkResult(
                                nodes[i].Name, nodes[i].Index,
                                specs[i].Parameter, specs[i].Expression,
                                (ComHelper.SafeStr(() => v.Expression) ?? "").Trim(), SafeValue(v)));
                        }
                        finally
                        {
                            ComHelper.Release(v);
                        }
                    }
                }
                catch
                {
                    Rollback(part, document, undo);
                    throw;
                }

                // Any link whose Applied is false aborts the whole batch, not just that link.
                var refused = results.Where(r => !r.Applied).ToList();
                if (refused.Count > 0)
                {
                    Rollback(part, document, undo);
                    var detail = string.Join(", ",
                        refused.Select(r => $"«{r.FeatureName}»/«{r.Parameter}» ← «{r.Expression}» (осталось «{r.Actual}»)"));
                    throw new InvalidOperationException(
                        $"КОМПАС не принял выражения ({refused.Count} из {results.Count}): {detail}. " +
                        "Он молча заменяет непонятое выражение прежним значением — проверьте синтаксис " +
                        "(только + − * / ( ) и имена переменных) и что переменные существуют. " +
                        "Пакет откачен, модель не изменена.");
                }

                // Unused variables are computed on the rebuilt model, reusing the same root and
                // tree before they are released.
                return ((IReadOnlyList<ParameterLinkResult>)results, FindUnused(root, tree));
            }
            finally
            {
                // Node features are released before the tree parts in every outcome: success,
                // validation error or rollback.
                foreach (var n in nodes)
                    ComHelper.Release(n.Feature);
                ReleaseTree(document, part, root, tree);
            }
        }, ct);

    /// <summary>
    /// Пользовательские переменные построения, которые не встречаются ни в одном
    /// выражении параметров операций. Освобождённые от счёта не попадают.
    /// </summary>
    public Task<IReadOnlyList<string>> FindUnusedVariablesAsync(CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            var (document, part, root, tree) = Tree();
            try
            {
                return FindUnused(root, tree);
            }
            finally
            {
                ReleaseTree(document, part, root, tree);
            }
        }, ct);

    /// <summary>
    /// Does not release the caller's root or tree; it only releases each node feature that AllNodes
    /// hands out.
    /// </summary>
    internal static IReadOnlyList<string> FindUnused(ksFeature root, ksFeatureCollection tree)
    {
        var vars = ReadUserVariables(root);
        // Returns early when every user variable is exempt, which skips the walk over the whole
        // tree.
        if (!vars.Any(v => !v.Exempt)) return Array.Empty<string>();

        var exprs = new List<string>();
        foreach (var node in AllNodes(tree))
        {
            try
            {
                // Collects the expressions of all operation parameters across the tree; empty
                // expressions are included as empty strings.
                foreach (var p in ReadParameters(node))
                    exprs.Add(p.Expression);
            }
            finally
            {
                ComHelper.Release(node.Feature);
            }
        }
        return VariableUsage.FindUnused(vars, exprs);
    }

    /// <summary>
    /// Returns an empty list when the root has no variable collection. Variables with a
    /// parameterNote belong to operations and are skipped, as are nameless ones.
    /// </summary>
    private static List<VariableUsageEntry> ReadUserVariables(ksFeature root)
    {
        var list = new List<VariableUsageEntry>();
        if (root.VariableCollection is not ksVariableCollection vc) return list;
        try
        {
            int count = vc.GetCount();
            for (int i = 0; i < count; i++)
                if (vc.GetByIndex(i) is ksVariable v)
                {
                    try
                    {
                        // Параметры операций — не пользовательские переменные.
                        if ((ComHelper.SafeStr(() => v.parameterNote) ?? "").Trim().Length > 0) continue;
                        var name = (ComHelper.SafeStr(() => v.name) ?? "").Trim();
                        if (name.Length == 0) continue;

                        var expr = ComHelper.SafeStr(() => v.Expression) ?? "";
                        // Информационная переменная с неконстантным выражением от счёта не освобождается.
                        var info = ComHelper.SafeOptionalBool(() => v.Information);
                        // For example, an informational variable whose expression
                        // VariableUsage.IsConstant rejects is counted like an ordinary one, so it
                        // can be reported as unused.
                        if (info == true && !string.IsNullOrWhiteSpace(expr) &&
                            !VariableUsage.IsConstant(expr)) info = false;
                        // Flags that cannot be read reach IsExempt as null.
                        bool exempt = VariableUsage.IsExempt(
                            ComHelper.SafeOptionalBool(() => v.external), info);

                        list.Add(new VariableUsageEntry(name, expr, exempt));
                    }
                    finally
                    {
                        // Each variable is released whether it was skipped through continue or
                        // added to the list.
                        ComHelper.Release(v);
                    }
                }
        }
        finally
        {
            ComHelper.Release(vc);
        }
        return list;
    }

    /// <summary>
    /// Перестроение тела документа; исключение считается неудачей.
    /// </summary>
    private static bool RebuildGeometry(ksDocument3D doc)
    {
        // Swallowing the exception lets callers branch on a plain false, both during linking and
        // inside Rollback.
        try { return doc.RebuildDocument(); }
        catch { return false; }
    }

    /// <summary>
    /// Restores entries from last assigned to first. A failure on one entry is swallowed, so the
    /// remaining entries are still restored and the caller's exception stays the one reported.
    /// </summary>
    private static void Rollback(ksPart part, ksDocument3D doc, List<(FeatureNode, string, string, double)> undo)
    {
        for (int i = undo.Count - 1; i >= 0; i--)
        {
            var (node, name, before, value) = undo[i];
            try
            {
                var v = FindParameter(node, name);
                try
                {
                    // When no expression text was captured, the numeric value is written as a
                    // round-trip invariant string; for example, 12.5 becomes "12.5" whatever the
                    // current culture.
                    v.Expression = string.IsNullOrWhiteSpace(before)
                        ? value.ToString("R", CultureInfo.InvariantCulture)
                        : before;
                }
                finally
                {
                    ComHelper.Release(v);
                }
            }
            catch { /* чистка: лучшее, что можно сделать здесь, — не прятать первопричину */ }
        }
        // Both rebuilds are attempted regardless of outcome; their results are ignored here.
        try { part.RebuildModel(); } catch { }
        RebuildGeometry(doc);
    }

    private static string Describe(IReadOnlyList<ParameterLinkSpec> specs) =>
        string.Join(", ", specs.Select(s => $"«{s.Feature}»/«{s.Parameter}»=«{s.Expression}»"));

    /// <summary>
    /// Index is the position in the tree collection and serves as the node's identity for lookup
    /// and duplicate checks. Feature is a COM reference that whoever holds the node must release.
    /// </summary>
    private readonly record struct FeatureNode(int Index, string Name, ksFeature Feature);

    /// <summary>
    /// Items that are not features are skipped without renumbering, so Index always equals the
    /// GetByIndex position. Names default to "" if they cannot be read. The caller owns every
    /// returned Feature.
    /// </summary>
    private static List<FeatureNode> AllNodes(ksFeatureCollection tree)
    {
        int count = tree.GetCount();
        var list = new List<FeatureNode>(count);
        for (int i = 0; i < count; i++)
            if (tree.GetByIndex(i) is ksFeature node)
                list.Add(new FeatureNode(i, ComHelper.SafeStr(() => node.name) ?? "", node));
        return list;
    }

    /// <summary>
    /// Операция — по имени узла или по индексу в дереве построения.
    /// Имя не уникально: в дереве встречаются одинаково именованные
    /// операции (например, две «Вырез выдавливанием»), тогда совпадений
    /// несколько и молчаливо брать первое — запись не в тот параметр,
    /// — поэтому неоднозначное имя отвергается с перечнем тёзок и
    /// явным индексом.
    /// </summary>
    private static FeatureNode FindNode(ksFeatureCollection tree, string feature)
    {
        if (string.IsNullOrWhiteSpace(feature))
            throw new ArgumentException("Операция не задана: укажите имя узла дерева или его индекс.", nameof(feature));

        string wanted = feature.Trim();
        // Input that parses as an integer is treated only as an index, so a node literally named
        // "3" is reachable as index 3 rather than by that name.
        bool byIndex = int.TryParse(wanted, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index);

        var nodes = AllNodes(tree);
        FeatureNode? match = null;
        var matched = new List<int>();
        foreach (var n in nodes)
        {
            // The input is trimmed but node names are not, and the comparison ignores case.
            bool wants = byIndex ? n.Index == index : string.Equals(n.Name, wanted, StringComparison.OrdinalIgnoreCase);
            // Non-matching nodes are released at once; only the first match is kept and later
            // matches are released.
            if (!wants) { ComHelper.Release(n.Feature); continue; }

            matched.Add(n.Index);
            if (match is null) match = n;
            else ComHelper.Release(n.Feature);
        }

        // For example, two nodes named "Cut" at indexes 4 and 7 produce "indexes 4, 7"; the kept
        // first match is released before throwing.
        if (matched.Count > 1)
        {
            if (match is { } first) ComHelper.Release(first.Feature);
            throw new InvalidOperationException(
                $"Имя «{feature}» носят {matched.Count} операции — индексы {string.Join(", ", matched)}. " +
                "Укажите нужную индексом.");
        }

        if (match is { } node) return node;

        // The listing uses names captured as strings earlier, so it still works after the features
        // were released.
        var listing = string.Join(", ", nodes.Select(n => $"[{n.Index}] «{n.Name}»"));
        throw new KeyNotFoundException($"Операция «{feature}» не найдена. В дереве построения: {listing}.");
    }

    /// <summary>Параметры операции — её переменные с подписью (parameterNote).</summary>
    private static IEnumerable<FeatureParameterInfo> ReadParameters(FeatureNode node)
    {
        // As an iterator, nothing runs until enumeration; the finally releases the collection when
        // enumeration ends or the enumerator is disposed.
        object obj = node.Feature.VariableCollection;
        if (obj is not ksVariableCollection vc) yield break;
        try
        {
            int count;
            // A failing GetCount yields no parameters instead of throwing.
            try { count = vc.GetCount(); }
            catch { yield break; }

            for (int i = 0; i < count; i++)
            {
                obj = vc.GetByIndex(i);
                if (obj is not ksVariable v) continue;
                try
                {
                    string note = (ComHelper.SafeStr(() => v.parameterNote) ?? "").Trim();
                    // Variables without a note are skipped, so only captioned operation parameters
                    // are returned.
                    if (note.Length == 0) continue;

                    yield return new FeatureParameterInfo(
                        node.Index, node.Name, note,
                        ComHelper.SafeStr(() => v.name) ?? "", SafeValue(v),
                        (ComHelper.SafeStr(() => v.Expression) ?? "").Trim());
                }
                finally
                {
                    ComHelper.Release(v);
                }
            }
        }
        finally
        {
            ComHelper.Release(vc);
        }
    }

    /// <summary>
    /// Переменная операции: сначала по внутреннему имени (name), потом по
    /// подписи (parameterNote), оба — без учёта регистра. Неоднозначная
    /// подпись — отказ со списком внутренних имён.
    /// </summary>
    private static ksVariable FindParameter(FeatureNode node, string parameter)
    {
        // Blank input is rejected before the variable collection is touched.
        if (string.IsNullOrWhiteSpace(parameter))
            throw new ArgumentException("Параметр не задан.", nameof(parameter));

        string wanted = parameter.Trim();
        object obj = node.Feature.VariableCollection;
        if (obj is not ksVariableCollection vc)
            throw new InvalidOperationException($"У операции «{node.Name}» нет коллекции переменных.");

        try
        {
            var all = new List<(ksVariable V, string Note, string Name)>();
            ksVariable found = null;
            try
            {
                int count = vc.GetCount();
                for (int i = 0; i < count; i++)
                {
                    obj = vc.GetByIndex(i);
                    if (obj is not ksVariable v) continue;
                    // Every variable is held until the choice is made; the finally releases all of
                    // them except the returned one.
                    all.Add((
                        v,
                        (ComHelper.SafeStr(() => v.parameterNote) ?? "").Trim(),
                        (ComHelper.SafeStr(() => v.name) ?? "").Trim()));
                }

                var byNote = all.Where(p => string.Equals(p.Note, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
                var byName = all.Where(p => string.Equals(p.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
                // A unique internal-name match wins over notes; for example, "v1" picks that
                // variable even if another variable's note is also "v1".
                if (byName.Count == 1) return found = byName[0].V;
                if (byNote.Count == 1) return found = byNote[0].V;

                // В списке — только подписанные переменные.
                var readable = all.Where(p => p.Note.Length > 0).ToList();
                // Одинаковые подписи дополняются внутренним именем.
                var namesakes = readable.GroupBy(p => p.Note, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1).Select(g => g.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // For example, two notes "Depth" on variables v3 and v5 are listed as «Depth»
                // (v3), «Depth» (v5), and unique notes are listed bare.
                string list = string.Join(", ", readable.Select(p =>
                    namesakes.Contains(p.Note) ? $"«{p.Note}» ({p.Name})" : $"«{p.Note}»"));
                // Only note ambiguity gets this message; several matching names with no unique
                // note fall through to the not-found message.
                if (byNote.Count > 1)
                    throw new KeyNotFoundException(
                        $"У операции «{node.Name}» параметров «{parameter}» несколько ({byNote.Count}) — укажите внутреннее имя: " +
                        $"{string.Join(", ", byNote.Select(p => p.Name))}. Есть: {list}.");
                throw new KeyNotFoundException(
                    $"У операции «{node.Name}» нет параметра «{parameter}». Есть: {list}.");
            }
            finally
            {
                foreach (var p in all)
                    if (!ReferenceEquals(p.V, found)) ComHelper.Release(p.V);
            }
        }
        finally
        {
            ComHelper.Release(vc);
        }
    }

    /// <summary>
    /// Returns NaN when the value getter throws, so listing and undo capture continue past an
    /// unreadable value.
    /// </summary>
    private static double SafeValue(ksVariable v) { try { return v.value; } catch { return double.NaN; } }

    /// <summary>
    /// Acquires document, top part, root and tree in order. The locals are nulled once all four
    /// exist, so the finally releases the partial set only when a later step threw.
    /// </summary>
    private (ksDocument3D Document, ksPart Part, ksFeature Root, ksFeatureCollection Tree) Tree()
    {
        ksDocument3D document = null;
        ksPart part = null;
        ksFeature root = null;
        try
        {
            document = _session.Kompas.ActiveDocument3D() as ksDocument3D
                ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        part = document.GetPart((int)Part_Type.pTop_Part) as ksPart
            ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
        root = part.GetFeature() as ksFeature
            ?? throw new InvalidOperationException("GetFeature() вернул null (нет дерева построения).");

            // The first argument is true and the second false; the resulting collection is what
            // AllNodes indexes.
            var tree = root.SubFeatureCollection(true, false) as ksFeatureCollection
                ?? throw new InvalidOperationException("SubFeatureCollection вернул null (дерево пусто).");

            var result = (document, part, root, tree);
            document = null;
            part = null;
            root = null;   // освобождать дальше — не своё: отдаётся наружу
            return result;
        }
        finally
        {
            ComHelper.Release(root);
            ComHelper.Release(part);
            ComHelper.Release(document);
        }
    }

    /// <summary>
    /// Releases in the reverse order of acquisition in Tree().
    /// </summary>
    private static void ReleaseTree(ksDocument3D doc, ksPart part, ksFeature root, ksFeatureCollection tree)
    {
        ComHelper.Release(tree);
        ComHelper.Release(root);
        ComHelper.Release(part);
        ComHelper.Release(doc);
    }
}

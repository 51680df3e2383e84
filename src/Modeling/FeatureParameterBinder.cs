/*
 * Turns KOMPAS expressions into numbers before a part operation is built, and ties expressions to
 * that operation's parameters after it is built. To evaluate, it reads a root variable whose name
 * equals the expression, or it assigns the expression to a temporary root variable, rebuilds,
 * reads the result and then removes the probe and any variables that appeared during the rebuild.
 * To bind, BindEntity, BindLastNode or BindRecentNode find a tree node, BindOne writes each
 * expression into the node variable whose parameter note matches, and Apply rebuilds the model and
 * then the document. A TreeCount snapshot taken before building can be passed to BindRecentNode as
 * minIndex so only newer nodes are searched.
 */
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Связывает параметры операций построения детали с выражениями КОМПАС.
/// До построения выражение вычисляется в число. После построения оно
/// записывается в параметр операции, и модель перестраивается.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class FeatureParameterBinder
{
    /// Имя временной переменной инструмента вычисления.
    private const string EvalVariable = "__mcp_eval";

    /// <summary>
    /// Число параметра до построения операции. Число возвращается как есть,
    /// выражение вычисляет сам КОМПАС.
    /// </summary>
    public static double Resolve(ksPart part, ParameterInput input, string parameter)
    {
        // Literal inputs skip KOMPAS entirely: no variable is touched and the model is not
        // rebuilt.
        if (!input.IsExpression)
        {
            return input.Value; // число — пользователя не трогаем
        }

        // Evaluation can rebuild the model several times and throws InvalidOperationException on a
        // formula KOMPAS cannot compute.
        return Evaluate(part, input.Expression, parameter);
    }

    /// <summary>
    /// Значение выражения. Если выражение — имя существующей переменной детали,
    /// берётся её значение. Иначе выражение считается через временную переменную.
    /// </summary>
    public static double Evaluate(ksPart part, string expression, string parameter)
    {
        // The root collection is released in the outer finally, on the early return below as well
        // as after temporary evaluation.
        ksVariableCollection root = RootVariables(part);
        try
        {
            // If the whole expression is the name of an existing root variable, its value is used
            // directly; for example, expression "L" with root variable L = 40 returns 40 without
            // creating a probe.
            ksVariable? existing = Cast<ksVariable>(root.GetByName(expression, true, false));
            if (existing is not null)
            {
                try
                {
                    double own = ComHelper.SafeNum(() => existing.value);
                    // A non-finite value does not return; it falls through to evaluation through
                    // the temporary variable.
                    if (double.IsFinite(own))
                    {
                        return own;
                    }
                }
                finally
                {
                    ComHelper.Release(existing);
                }
            }

            // Formulas such as "L*2" always reach this path, because no variable carries that
            // name.
            return EvaluateViaTemporary(part, root, expression, parameter);
        }
        finally
        {
            ComHelper.Release(root);
        }
    }

    /// <summary>
    /// Выражение считается временной переменной инструмента __mcp_eval: ставим ей
    /// выражение, просим модель один раз рассчитать, снимаем.
    /// </summary>
    private static double EvaluateViaTemporary(ksPart part, ksVariableCollection vc, string expression, string parameter)
    {
        // The snapshot is taken before the probe is added, so the probe's own name shows up in
        // later differences and has to be excluded by name.
        string name = FreeProbeName(vc);
        HashSet<string> before = VariableNames(vc);

        // The probe starts at 0.0. If creation fails, the throw comes before the try, so Cleanup
        // does not run for a probe that was never added.
        ksVariable tmp = Cast<ksVariable>(vc.AddNewVariable(
            name, 0.0, "временная: вычисление выражения"))
            ?? throw new InvalidOperationException(
                $"Не удалось завести временную переменную для вычисления «{expression}» (параметр «{parameter}»).");
        try
        {
            // Assigning Expression does not compute anything by itself; the RebuildModel call
            // below recalculates the probe.
            tmp.Expression = expression;

            // A false rebuild is reported as a bad formula or a reference to an unknown variable.
            if (!part.RebuildModel())
            {
                throw new InvalidOperationException(
                    $"Выражение «{expression}» для параметра «{parameter}» не вычисляется: недопустимая формула "
                    + "или ссылка на несуществующую переменную. Переменную заводят через set_variable ДО операции.");
            }

            // КОМПАС мог завести переменные без спроса. Ссылок на них в
            // выражении не должно остаться.
            ksVariableCollection fresh = RootVariables(part);
            try
            {
                // The collection is fetched again after the rebuild and compared with the earlier
                // snapshot; for example, before {L}, after {L, __mcp_eval, H} gives ["H"], so the
                // expression is rejected because it referred to H, which did not exist.
                List<string> invented = Invented(fresh, before, name);
                if (invented.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"Выражение «{expression}» для параметра «{parameter}» ссылается на переменные, которых "
                        + $"в детали нет: {string.Join(", ", invented)}. КОМПАС завёл бы их молча со значением 1 "
                        + "и построил размер с потолка — заведите их через set_variable ДО операции.");
                }

                // The value is read from the freshly fetched collection by name, not from the tmp
                // reference created before the rebuild.
                ksVariable? probe = Cast<ksVariable>(fresh.GetByName(name, true, false));
                try
                {
                    // A missing probe becomes NaN so it takes the same error path as a non-finite
                    // result.
                    double v = probe is null ? double.NaN : ComHelper.SafeNum(() => probe.value);
                    if (!double.IsFinite(v))
                    {
                        throw new InvalidOperationException(
                            $"Выражение «{expression}» для параметра «{parameter}» дало невычислимое значение.");
                    }

                    return v;
                }
                finally
                {
                    ComHelper.Release(probe);
                }
            }
            finally
            {
                ComHelper.Release(fresh);
            }
        }
        finally
        {
            // This finally runs on success and after every throw above, and Cleanup swallows its
            // own errors, so the original exception is the one that reaches the caller.
            ComHelper.Release(tmp);
            Cleanup(part, before, name);
        }
    }

    /// <summary>
    /// Снимает временную переменную и переменные, которые КОМПАС завёл сам при
    /// вычислении, и перестраивает модель. Ошибки здесь не выпускаются наружу.
    /// </summary>
    private static void Cleanup(ksPart part, HashSet<string> before, string probeName)
    {
        // Every failure in this method is swallowed, so cleanup can never replace the caller's
        // result or exception.
        try
        {
            ksVariableCollection current = RootVariables(part);
            try
            {
                try
                {
                    // Removal and rebuild share one try, so a failed removal skips this rebuild,
                    // but the pass over invented variables below still runs.
                    current.RemoveVariable(probeName);
                    part.RebuildModel();
                }
                catch
                {
                }
            }
            finally
            {
                ComHelper.Release(current);
            }

            // Сносим только переменные, которых до вычисления не было.
            ksVariableCollection after = RootVariables(part);
            try
            {
                // Invented is computed again after the probe is removed; it also excludes the
                // probe name, so a probe that failed to be removed is not attempted a second time
                // here.
                List<string> invented = Invented(after, before, probeName);
                if (invented.Count == 0)
                {
                    // When nothing was invented there is no second rebuild.
                    return;
                }

                foreach (string item in invented)
                {
                    try
                    {
                        // Each removal is attempted on its own, so one failure does not stop the
                        // remaining names.
                        after.RemoveVariable(item);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // A single rebuild after all removals, instead of one rebuild per variable.
                    part.RebuildModel();
                }
                catch
                {
                }
            }
            finally
            {
                ComHelper.Release(after);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Переменных корня, которых не было до вычисления (кроме временной переменной
    /// инструмента) — завёл их КОМПАС, не спрошенный.
    /// </summary>
    private static List<string> Invented(ksVariableCollection vc, HashSet<string> before, string probeName)
    {
        // Set difference of current names minus the snapshot minus the probe, sorted ordinally so
        // error messages list names in a stable order; before {A,B}, now {A,B,C,__mcp_eval} gives
        // ["C"].
        HashSet<string> now = VariableNames(vc);
        now.ExceptWith(before);
        now.Remove(probeName);
        return now.OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Имена переменных корня дерева без заметки параметра.
    /// </summary>
    internal static HashSet<string> VariableNames(ksVariableCollection vc)
    {
        // Names are compared case-sensitively, so "L" and "l" count as different variables.
        var names = new HashSet<string>(StringComparer.Ordinal);
        int count = vc.GetCount();
        for (int i = 0; i < count; i++)
        {
            ksVariable? variable = Cast<ksVariable>(vc.GetByIndex(i));
            if (variable is null)
            {
                continue;
            }

            try
            {
                // Variables with a non-blank parameter note are left out, so only plain named
                // variables enter the snapshot; names are trimmed and blank names are dropped.
                if ((ComHelper.SafeStr(() => variable.parameterNote) ?? "").Trim().Length > 0)
                    continue;
                string name = (ComHelper.SafeStr(() => variable.name) ?? "").Trim();
                if (name.Length > 0)
                    names.Add(name);
            }
            finally
            {
                ComHelper.Release(variable);
            }
        }

        return names;
    }

    /// Свободное имя под временную переменную инструмента: если вдруг занято,
    /// берём следующее — чужую переменную никогда не трогаем и не сносим.
    private static string FreeProbeName(ksVariableCollection vc)
    {
        // Candidates are __mcp_eval, then __mcp_eval1 through __mcp_eval999, 1000 names in all,
        // with suffixes formatted in the invariant culture; an existing variable with that name is
        // only released and skipped.
        for (int i = 0; i < 1000; i++)
        {
            string name = i == 0 ? EvalVariable : EvalVariable + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ksVariable? probe = Cast<ksVariable>(vc.GetByName(name, true, false));
            if (probe is null)
                return name;
            ComHelper.Release(probe);
        }

        throw new InvalidOperationException(
            "Не нашлось свободного имени для временной переменной вычисления — заняты все «__mcp_eval…».");
    }

    /// <summary>
    /// Связывает параметры ТОЛЬКО что построенной операции выражениями.
    /// </summary>
    public static void BindEntity(ksPart part, ksDocument3D doc, ksEntity entity,
        IReadOnlyList<(string Note, ParameterInput Input)> parameters)
    {
        // When every input is literal, nothing is bound and no rebuild happens.
        if (!HasLinks(parameters))
        {
            return;
        }

        // The node is taken from the entity that was just built, not found by searching the tree;
        // if the cast fails, no parameter is bound.
        ksFeature? feature = Cast<ksFeature>(entity.GetFeature());
        if (feature is null)
        {
            throw new InvalidOperationException(
                "Операция построена, но её узел дерева не получен (GetFeature вернул не ksFeature) — параметр "
                + "остался литералом. Свяжите его вызовом link_parameter.");
        }

        try
        {
            Bind(feature, parameters);
        }
        finally
        {
            ComHelper.Release(feature);
        }

        // The rebuild runs after the feature reference has been released.
        Apply(part, doc);
    }

    /// <summary>
    /// Привязывает параметры к последней операции дерева.
    /// </summary>
    public static void BindLastNode(ksPart part, ksDocument3D doc,
        IReadOnlyList<(string Note, ParameterInput Input)> parameters)
    {
        if (!HasLinks(parameters))
        {
            return;
        }

        // The last top-level node is used without checking its parameters; if it lacks a required
        // note, BindOne throws with the list of notes it does have.
        ksFeature root = Cast<ksFeature>(part.GetFeature())
            ?? throw new InvalidOperationException("Не удалось получить корневой узел детали (GetFeature).");
        try
        {
            ksFeatureCollection tree = Cast<ksFeatureCollection>(root.SubFeatureCollection(true, false))
                ?? throw new InvalidOperationException("Дерево построения недоступно — связать выражение не с чем.");
            try
            {
                int count = tree.GetCount();
                if (count == 0)
                {
                    throw new InvalidOperationException("Дерево построения пусто — связывать нечего.");
                }

                ksFeature? last = Cast<ksFeature>(tree.GetByIndex(count - 1))
                    ?? throw new InvalidOperationException("Последний узел дерева не приводится к ksFeature.");
                try
                {
                    Bind(last, parameters);
                }
                finally
                {
                    ComHelper.Release(last);
                }
            }
            finally
            {
                ComHelper.Release(tree);
            }
        }
        finally
        {
            ComHelper.Release(root);
        }

        Apply(part, doc);
    }

    /// <summary>
    /// Привязывает параметры к ПОСЛЕДНЕЙ операции дерева, у которой есть все
    /// параметры со ссылкой на выражение, — пропуская операции без них.
    /// </summary>
    public static void BindRecentNode(ksPart part, ksDocument3D doc,
        IReadOnlyList<(string Note, ParameterInput Input)> parameters, int minIndex = 0)
    {
        if (!HasLinks(parameters))
        {
            return;
        }

        // Only notes of expression inputs are required on the node; notes of literal inputs do not
        // affect which node is chosen.
        List<string> notes = parameters
            .Where(p => p.Input.IsExpression)
            .Select(p => p.Note)
            .ToList();

        ksFeature root = Cast<ksFeature>(part.GetFeature())
            ?? throw new InvalidOperationException("Не удалось получить корневой узел детали (GetFeature).");
        try
        {
            ksFeatureCollection tree = Cast<ksFeatureCollection>(root.SubFeatureCollection(true, false))
                ?? throw new InvalidOperationException("Дерево построения недоступно — связать выражение не с чем.");
            try
            {
                // Ищем с конца дерева; minIndex — нижняя граница поиска.
                for (int floor = Math.Max(minIndex, 0), index = tree.GetCount() - 1; index >= floor; index--)
                {
                    // The search runs from the end of the tree down to max(minIndex, 0); passing a
                    // TreeCount value taken before building keeps the search to indices at or
                    // above that count.
                    ksFeature? feature = Cast<ksFeature>(tree.GetByIndex(index));
                    if (feature is null)
                    {
                        continue;
                    }

                    try
                    {
                        // A node missing even one required note is skipped, and the search moves
                        // to an earlier node.
                        if (!HasNotes(feature, notes))
                        {
                            continue;
                        }

                        // Only the first matching node from the end is bound; the finally blocks
                        // release the feature, the tree and the root before the return completes.
                        Bind(feature, parameters);
                        Apply(part, doc);
                        return;
                    }
                    finally
                    {
                        ComHelper.Release(feature);
                    }
                }
            }
            finally
            {
                ComHelper.Release(tree);
            }
        }
        finally
        {
            ComHelper.Release(root);
        }

        // Reached when no node in range carries all notes, including an empty tree or a minIndex
        // past the last index.
        throw new InvalidOperationException(
            "Операция построена, но узла с параметрами "
            + string.Join(", ", notes.Select(n => "«" + n + "»"))
            + " в дереве нет — выражение не привязано. Свяжите нужный параметр вызовом link_parameter.");
    }

    /// <summary>
    /// Сколько узлов верхнего уровня в дереве детали —
    /// снимок до построения, чтобы потом связать только НОВЫЙ узел.
    /// </summary>
    public static int TreeCount(ksPart part)
    {
        ksFeature root = Cast<ksFeature>(part.GetFeature())
            ?? throw new InvalidOperationException("Не удалось получить корневой узел детали (GetFeature).");
        try
        {
            ksFeatureCollection? tree = Cast<ksFeatureCollection>(root.SubFeatureCollection(true, false));
            if (tree is null)
            {
                // A tree collection that cannot be obtained counts as zero nodes rather than an
                // error.
                return 0;
            }

            try
            {
                return tree.GetCount();
            }
            finally
            {
                ComHelper.Release(tree);
            }
        }
        finally
        {
            ComHelper.Release(root);
        }
    }

    /// <summary>
    /// Notes are trimmed and matched case-insensitively. An empty notes list gives true, but a node
    /// without a variable collection gives false even then.
    /// </summary>
    internal static bool HasNotes(ksFeature feature, IReadOnlyList<string> notes)
    {
        ksVariableCollection? vc = Cast<ksVariableCollection>(feature.VariableCollection);
        if (vc is null)
        {
            return false;
        }

        try
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int count = vc.GetCount();
            for (int i = 0; i < count; i++)
            {
                ksVariable? variable = Cast<ksVariable>(vc.GetByIndex(i));
                if (variable is null)
                {
                    continue;
                }

                try
                {
                    string note = (ComHelper.SafeStr(() => variable.parameterNote) ?? "").Trim();
                    if (note.Length > 0)
                        present.Add(note);
                }
                finally
                {
                    ComHelper.Release(variable);
                }
            }

            return notes.All(present.Contains);
        }
        finally
        {
            ComHelper.Release(vc);
        }
    }

    /// <summary>
    /// Понятная добавка к ответу для ведомых параметров: заметка, выражение и его значение.
    /// </summary>
    public static string Describe(IReadOnlyList<(string Note, ParameterInput Input)> parameters)
    {
        // Each expression input becomes «note» ← expression = Value, with Value in G6 format using
        // the invariant culture; Distinct drops repeated identical entries. The result is an empty
        // string when there are none, and otherwise a sentence with a leading space so it can be
        // appended to a reply.
        List<string> described = parameters
            .Where(p => p.Input.IsExpression)
            .Select(p => FormattableString.Invariant($"«{p.Note}» ← {p.Input.Expression} = {p.Input.Value:G6}"))
            .Distinct()
            .ToList();
        return described.Count == 0
            ? ""
            : " Ведомые параметры: " + string.Join(", ", described) + ".";
    }

    private static bool HasLinks(IReadOnlyList<(string Note, ParameterInput Input)> parameters)
        => parameters.Any(p => p.Input.IsExpression);

    private static void Bind(ksFeature feature, IReadOnlyList<(string Note, ParameterInput Input)> parameters)
    {
        ksVariableCollection? vc = Cast<ksVariableCollection>(feature.VariableCollection)
            ?? throw new InvalidOperationException(
                "Операция построена, но у её узла нет коллекции параметров — связать выражение нечем.");
        try
        {
            // The fallback name is used only inside error messages.
            string featureName = ComHelper.SafeStr(() => feature.name) ?? "без имени";
            // Parameters are bound in list order; the first failure throws and stops the loop, and
            // literal inputs are skipped.
            foreach ((string note, ParameterInput input) in parameters)
            {
                if (!input.IsExpression)
                {
                    continue;
                }

                BindOne(vc, note, input.Expression, featureName);
            }
        }
        finally
        {
            ComHelper.Release(vc);
        }
    }

    private static void BindOne(ksVariableCollection vc, string note, string expression, string feature)
    {
        // Linear search by trimmed note, case-insensitive; other non-blank notes are collected
        // only to list them in the error message.
        int count = vc.GetCount();
        var present = new List<string>();
        for (int i = 0; i < count; i++)
        {
            ksVariable? variable = Cast<ksVariable>(vc.GetByIndex(i));
            if (variable is null)
            {
                continue;
            }

            try
            {
                string n = (ComHelper.SafeStr(() => variable.parameterNote) ?? "").Trim();
                if (!string.Equals(n, note, StringComparison.OrdinalIgnoreCase))
                {
                    if (n.Length > 0)
                        present.Add("«" + n + "»");
                    continue;
                }

                // The expression is written and then read back; the trimmed values must match
                // exactly (ordinal), otherwise the write counts as rejected.
                variable.Expression = expression;

                string back = (ComHelper.SafeStr(() => variable.Expression) ?? "").Trim();
                if (!string.Equals(back, expression.Trim(), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"КОМПАС не принял выражение «{expression}» для параметра «{note}» операции "
                        + $"«{feature}»: осталось «{back}». Проверьте синтаксис — допустимы арифметика "
                        + "(+ − * / скобки), ссылки на переменные и функции КОМПАС.");
                }

                // Only the first variable with a matching note is bound.
                return;
            }
            finally
            {
                ComHelper.Release(variable);
            }
        }

        // Reached when no variable carried the note.
        throw new InvalidOperationException(
            $"Операция «{feature}» построена, но параметра «{note}» у неё нет — выражение «{expression}» "
            + $"не привязано. Есть: {string.Join(", ", present)}. Свяжите нужный вызовом link_parameter.");
    }

    private static void Apply(ksPart part, ksDocument3D doc)
    {
        // The model is rebuilt before the document; a false result from either call throws.
        if (!part.RebuildModel())
        {
            throw new InvalidOperationException(
                "Связь параметра с выражением не пересчиталась (RebuildModel вернул FALSE).");
        }

        try
        {
            // The InvalidOperationException thrown for a false result passes through the filter
            // unchanged, while any other exception from RebuildDocument is wrapped with the
            // original as its inner exception.
            if (!doc.RebuildDocument())
            {
                throw new InvalidOperationException(
                    "Связь параметра применилась, но деталь по ней не перестроилась.");
            }
        }
        catch (Exception exc) when (exc is not InvalidOperationException)
        {
            throw new InvalidOperationException(
                "Связь параметра применилась, но перестроение детали отказало.", exc);
        }
    }

    /// <summary>
    /// Every COM cast goes through ComHelper.As; a null result drives the null checks and throws
    /// used throughout.
    /// </summary>
    private static T? Cast<T>(object? raw) where T : class => ComHelper.As<T>(raw);

    /// <summary>Коллекция переменных корневого узла детали.</summary>
    internal static ksVariableCollection RootVariables(ksPart part)
    {
        // The root node is released before returning, but the returned collection belongs to the
        // caller, and every caller here releases it in a finally.
        ksFeature root = Cast<ksFeature>(part.GetFeature())
            ?? throw new InvalidOperationException("Не удалось получить корневой узел детали (GetFeature).");
        try
        {
            return Cast<ksVariableCollection>(root.VariableCollection)
                ?? throw new InvalidOperationException("У детали нет коллекции переменных.");
        }
        finally
        {
            ComHelper.Release(root);
        }
    }
}

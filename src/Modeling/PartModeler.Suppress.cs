using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>
    /// Исключает из расчёта (<paramref name="suppress"/> = true) или возвращает в расчёт узлы дерева — по хендлам
    /// сессии (<paramref name="ids"/>) либо по индексам узлов вершинного дерева (<paramref name="treeIndices"/>),
    /// не смешивая адресацию (<see cref="FeatureSuppressInput"/>), — и перестраивает деталь.
    /// </summary>
    public Task<FeatureSuppressResult> SuppressAsync(IReadOnlyList<string> ids, IReadOnlyList<int> treeIndices,
        bool suppress = true, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            ArgumentNullException.ThrowIfNull(ids);
            ArgumentNullException.ThrowIfNull(treeIndices);
            FeatureSuppressInput.Validate(ids.Count, treeIndices.Count, treeIndices);

            using var com = new ComScope();
            var doc = com.Own(ActiveDoc3D());
            var part = com.Own(GetTopPart());
            // All targets are resolved before anything changes, so an unknown handle or a bad index changes nothing.
            var targets = new List<(string Label, ksFeature Node)>();
            foreach (var id in ids.Distinct(StringComparer.Ordinal))
            {
                var entity = _sketches.TryGetValue(id, out var sketch) ? sketch.Entity
                    : _features.TryGetValue(id, out var feature) ? feature.Entity
                    : throw Unknown(id, null);
                var node = com.Own(entity.GetFeature()) as ksFeature
                           ?? throw new InvalidOperationException($"У объекта {id} нет узла дерева (GetFeature).");
                targets.Add((Labelled(id, node), node));
            }
            if (treeIndices.Count > 0)
            {
                var root = com.Own(part.GetFeature()) as ksFeature;
                var tree = com.Own(root?.SubFeatureCollection(true, false)) as ksFeatureCollection
                           ?? throw new InvalidOperationException("Дерево построения недоступно.");
                var count = tree.GetCount();
                var outOfRange = treeIndices.Where(i => i >= count).Distinct().ToList();
                if (outOfRange.Count > 0)
                    throw new ArgumentOutOfRangeException(nameof(treeIndices),
                        $"Индексы узлов вне диапазона [0; {count - 1}]: {string.Join(", ", outOfRange)}. "
                        + "Сверьтесь с describe_model(sections=tree).");
                foreach (var index in treeIndices.Distinct())
                {
                    var node = com.Own<ksFeature>(tree.GetByIndex(index))
                               ?? throw new InvalidOperationException($"Узел #{index} прочитать не удалось.");
                    targets.Add((Labelled($"Узел #{index}", node), node));
                }
            }

            var lines = new List<string>(targets.Count);
            var changed = 0;
            foreach (var (label, node) in targets)
            {
                try
                {
                    // A node already in the wanted state is reported and not counted as changed.
                    if (node.excluded == suppress)
                    {
                        lines.Add(label + (suppress ? " — уже исключён" : " — уже в расчёте"));
                        continue;
                    }
                    node.excluded = suppress;
                    lines.Add(label + (suppress ? " — исключён из расчёта" : " — возвращён в расчёт"));
                    changed++;
                }
                catch (COMException e)
                {
                    lines.Add(label + " — не изменён: " + e.Message);
                }
            }
            // The rebuild runs once, after every node has been switched.
            doc.RebuildDocument();
            return new FeatureSuppressResult(changed, lines);
        }, ct);

    /// <summary>Подпись узла для строк ответа: «op_… «Имя»» или «Узел #3 «Имя»».</summary>
    private static string Labelled(string target, ksFeature node)
    {
        var name = SafeFeatureName(node);
        return name.Length == 0 ? target : $"{target} «{name}»";
    }
}

/*
 * Reads what the user has selected in the active part or assembly and reports each item's kind and
 * name. ReadAsync runs Read through the dispatcher. Read walks from the active document to its
 * selection manager and describes every non-null selected object. It releases each COM object it
 * obtained in nested finally blocks, innermost first, so nothing leaks when a step throws. A
 * missing document, a drawing or a missing selection manager raises InvalidOperationException.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using KompasAPI7;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Что сейчас выделено в 3D-окне: грани, рёбра и вершины, объекты дерева.
/// Выделяет сам пользователь, агент только читает.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SelectionService
{
    private readonly KompasSession _session;
    private readonly Kompas.Mcp.Core.Threading.KompasDispatcher _dispatcher;

    public SelectionService(KompasSession session, Kompas.Mcp.Core.Threading.KompasDispatcher dispatcher)
    {
        _session = session;
        _dispatcher = dispatcher;
    }

    public Task<SelectionSnapshot> ReadAsync(CancellationToken ct = default)
        => _dispatcher.InvokeAsync(Read, ct);

    SelectionSnapshot Read()
    {
        var document = _session.Application.ActiveDocument
            ?? throw new InvalidOperationException("Нет активного документа.");
        try
        {
            var document3D = document as IKompasDocument3D
                ?? throw new InvalidOperationException("Выделение читается только у детали или сборки: у чертежа его отдаёт describe_drawing.");
            var manager = document3D.SelectionManager
                ?? throw new InvalidOperationException("Менеджер выделения недоступен.");
            try
            {
                // SelectedObjects may be null, an array or a single object: null yields an empty
                // snapshot, and a single object is wrapped in a one-element array.
                var selected = ((ISelectionManager)manager).SelectedObjects;
                if (selected is null)
                {
                    return new SelectionSnapshot(Array.Empty<SelectedItem>());
                }
                var items = selected as object[] ?? [selected];
                var result = new List<SelectedItem>(items.Length);
                foreach (var item in items)
                {
                    if (item is null)
                    {
                        continue;
                    }
                    // Each item is released in finally even if Describe throws, and only when it
                    // is a COM wrapper.
                    try
                    {
                        result.Add(Describe(item));
                    }
                    finally
                    {
                        if (Marshal.IsComObject(item))
                        {
                            Marshal.ReleaseComObject(item);
                        }
                    }
                }
                return new SelectionSnapshot(result);
            }
            finally
            {
                Interop.ComHelper.Release(manager);
            }
        }
        finally
        {
            Interop.ComHelper.Release(document);
        }
    }

    /// <summary>
    /// Cases are tried in order and the first matching interface wins, so an object that matches
    /// IFace before IModelObject is reported as a face. Only the generic model-object case fills
    /// Detail, with the object type.
    /// </summary>
    static SelectedItem Describe(object item)
        => item switch
        {
            IFace => new SelectedItem("грань", NameOf(item), null),
            IEdge => new SelectedItem("ребро", NameOf(item), null),
            IVertex => new SelectedItem("вершина", NameOf(item), null),
            IBody7 b => new SelectedItem("тело", Empty(b.Name), null),
            ISketch s => new SelectedItem("эскиз", Empty(s.Name), null),
            IFeature7 f => new SelectedItem("операция", Empty(f.Name), null),
            IModelObject m => new SelectedItem("объект модели", Empty(m.Name), m.ModelObjectType.ToString()),
            _ => new SelectedItem("объект", null, null),
        };

    static string? NameOf(object item) => item is IModelObject m ? Empty(m.Name) : null;

    /// <summary>
    /// Blank or whitespace names become null, so callers see a single "no name" value.
    /// </summary>
    static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

public sealed record SelectedItem(string Kind, string? Name, string? Detail);

public sealed record SelectionSnapshot(IReadOnlyList<SelectedItem> Items)
{
    public bool IsEmpty => Items.Count == 0;
}

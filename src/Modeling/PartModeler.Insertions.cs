using Kompas.Mcp.Core.Interop;
using KompasAPI7;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>
    /// Обходит вставки-фрагменты всех видов документа. <paramref name="visit"/> получает вставку и номер
    /// её вида: <c>false</c> — вставка освобождается, обход идёт дальше; <c>true</c> — обход
    /// прекращается, а вставка остаётся у вызывающего (её освобождает он).
    /// </summary>
    private static void WalkInsertions(IKompasDocument2D doc, Func<object, int, bool> visit)
    {
        object? manager = null;
        object? views = null;
        try
        {
            manager = doc.ViewsAndLayersManager;
            views = (manager as IViewsAndLayersManager)?.Views
                    ?? throw new InvalidOperationException("У документа нет менеджера видов (IViewsAndLayersManager).");
            foreach (var view in (IViews)views)
            {
                object? insertions = null;
                try
                {
                    if (view is not IView iView) continue;
                    insertions = (view as IDrawingContainer)?.InsertionObjects;
                    if (insertions is not IDrawingObjects list) continue;
                    for (var i = 0; i < list.Count; i++)
                    {
                        object? item = list[i];
                        if (item is null) continue;
                        var keep = false;
                        try { keep = visit(item, iView.Number); }
                        finally
                        {
                            if (!keep) ComHelper.Release(item);
                        }
                        if (keep) return;
                    }
                }
                finally
                {
                    ComHelper.Release(insertions);
                    ComHelper.Release(view);
                }
            }
        }
        finally
        {
            ComHelper.Release(views);
            ComHelper.Release(manager);
        }
    }

    /// <summary>
    /// Вставки, которых не было в наборе ссылок <paramref name="before"/>: их число и, когда новая вставка
    /// ровно одна, она сама (её освобождает вызывающий); иначе — <c>null</c>.
    /// </summary>
    private static (IInsertionFragment? Only, int Count) FindNewInsertions(IKompasDocument2D doc, HashSet<int> before)
    {
        bool IsNew(object item) => item is IDrawingObject drawing && !before.Contains(drawing.Reference);

        var count = 0;
        WalkInsertions(doc, (item, _) =>
        {
            if (IsNew(item)) count++;
            return false;
        });
        if (count != 1) return (null, count);

        // With exactly one new insertion, a second walk stops on it and keeps it for the caller.
        IInsertionFragment? only = null;
        WalkInsertions(doc, (item, _) =>
        {
            if (!IsNew(item) || item is not IInsertionFragment fragment) return false;
            only = fragment;
            return true;
        });
        return (only, count);
    }
}

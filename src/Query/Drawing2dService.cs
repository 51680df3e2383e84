/*
 * Reads the active 2D document on the dispatcher and returns a Drawing2dContent built from plain
 * values. DescribeActiveAsync gets the active document, requires it to be IKompasDocument2D and
 * passes it to Describe. Describe walks each view, or only the requested number, and each kind in
 * DrawingObjectKinds.Items. Along the way it counts objects, reads fragment insertions, lists up
 * to limit objects of a narrowed kind, and sends non-annotation objects in batches to FlushBatch.
 * FlushBatch merges their bounding boxes into one. Failed reads of single items are skipped or
 * replaced by fallbacks, and COM references are released in finally blocks.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Drawings;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Читает активный чертёж или фрагмент — <c>describe_drawing</c>, двумерный вход к
/// <see cref="DocumentService"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Drawing2dService
{
    /// <summary>
    /// Up to 1000 objects go into one GetObjectsGabarit call. The batch is shared across kinds and
    /// views, so 2500 non-annotation objects in the whole document cost three calls: 1000, 1000 and
    /// a final 500.
    /// </summary>
    private const int GabaritBatch = 1000;
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;

    public Drawing2dService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>Известные семейства объектов двумерного документа.</summary>
    public static string KnownKinds => DrawingObjectKinds.KnownKinds;

    /// <summary>
    /// Состав активного двумерного документа.
    /// </summary>
    /// <param name="kind">
    /// Ограничить подробный перечень одним семейством (см. <see cref="KnownKinds"/>). Без него — только
    /// сводка по семействам.
    /// </param>
    /// <param name="viewNumber">
    /// Номер вида, который смотреть. Без него — все виды документа по порядку.
    /// </param>
    /// <param name="limit">Сколько объектов данных перечислить поимённо.</param>
    public Task<Drawing2dContent> DescribeActiveAsync(
        string? kind = null,
        int? viewNumber = null,
        int limit = 50,
        CancellationToken ct = default)
    {
        // All COM work happens inside the dispatcher call, and the cancellation token is passed on
        // to it.
        return _dispatcher.InvokeAsync(() =>
        {
            object? document = null;
            try
            {
                document = _session.Application.ActiveDocument
                    ?? throw new InvalidOperationException(
                        "Нет активного документа. Откройте чертёж или фрагмент (document_open) либо создайте его (document_create).");

                // Двумерный документ узнаётся по приведению типа.
                if (document is not KompasAPI7.IKompasDocument2D doc)
                {
                    throw new InvalidOperationException(
                        "Активный документ не двумерный: describe_drawing читает чертёж (.cdw) и фрагмент (.frw). Для детали и сборки — describe_model.");
                }

                return Describe(doc, kind, viewNumber, limit);
            }
            finally
            {
                // The finally releases the document both after success and after the not-2D
                // exception; doc is the same object under a cast, so it is not released
                // separately.
                ComHelper.Release(document);
            }
        }, ct);
    }

    /// <summary>
    /// Сводка двумерного документа: обход видов и семейств объектов из <see cref="DrawingObjectKinds"/>.
    /// </summary>
    internal static Drawing2dContent Describe(KompasAPI7.IKompasDocument2D doc, string? kind = null, int? viewNumber = null, int limit = 50)
    {
        // When Resolve returns every known kind, narrowed stays null and no object is listed
        // individually. Otherwise narrowed holds the kind names whose objects go into details.
        var wanted = DrawingObjectKinds.Resolve(kind);
        var narrowed = wanted.Count == DrawingObjectKinds.Items.Count
            ? null
            : new HashSet<string>(wanted.Select(k => k.Name), StringComparer.Ordinal);

        // A zero or negative limit falls back to the default of 50.
        if (limit <= 0) limit = 50;

        // IKompasDocument2D1 — тот же COM-объект, другой интерфейс: у него есть GetObjectsGabarit.
        // Нет его — габарита нет, это не ошибка.
        var doc1 = doc as KompasAPI7.IKompasDocument2D1;

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var insertions = new List<DrawingInsertionDetail>();
        var details = new List<DrawingObjectDetail>();
        var batch = new List<object>(GabaritBatch);
        var viewNumbers = new List<int>();
        // existing records the numbers of all views for the error message, while viewNumbers keeps
        // only the views actually scanned.
        var existing = new List<int>();
        (double Left, double Top, double Right, double Bottom)? gabarit = null;
        var total = 0;
        var matching = 0;
        var viewCount = 0;
        object? managerObject = null;
        object? viewsObject = null;
        try
        {
            managerObject = doc.ViewsAndLayersManager;
            var manager = managerObject as KompasAPI7.IViewsAndLayersManager;
            var container = manager?.Views
                ?? throw new InvalidOperationException("У документа нет менеджера видов (IViewsAndLayersManager).");

            // The container is kept in viewsObject so the finally block releases it.
            viewsObject = container;
            // viewCount is the container count even when a single view is requested; the content
            // uses it to print "view N of M".
            viewCount = container.Count;

            for (var n = 0; n < viewCount; n++)
            {
                object? view = null;
                try
                {
                    view = container.View[n];
                    // Entries that are not IView are skipped but remain included in viewCount.
                    if (view is not KompasAPI7.IView iView) continue;

                    existing.Add(iView.Number);
                    // A view's number is recorded in existing before the filter, so a wrong
                    // request can still list every available number.
                    if (viewNumber is { } wantedNumber && iView.Number != wantedNumber) continue;
                    viewNumbers.Add(iView.Number);

                    foreach (var k in DrawingObjectKinds.Items)
                    {
                        var name = k.Name;
                        object? objects = null;
                        try
                        {
                            objects = k.Collection(view);
                            if (objects is not KompasAPI7.IDrawingObjects list) continue; // нет на этом типе документа - не ошибка

                            // An empty or missing collection adds nothing to the counts, so kinds
                            // with zero objects never appear in the summary.
                            var kindCount = list.Count;
                            if (kindCount == 0) continue;
                            total += kindCount;
                            // Counts accumulate per kind across views; 3 lines in one view and 4
                            // in another give 7.
                            counts[name] = counts.TryGetValue(name, out var previous) ? previous + kindCount : kindCount;

                            // Insertions are read in a separate pass over the same list,
                            // regardless of narrowing, so they appear in every summary.
                            if (name == "insertion") ReadInsertions(list, kindCount, iView.Number, insertions);

                            var named = narrowed is not null && narrowed.Contains(name);
                            for (var i = 0; i < kindCount; i++)
                            {
                                object? item;
                                // Objects that fail to fetch are skipped but still included in
                                // total, which was taken from list.Count.
                                try { item = list[i]; }
                                catch (COMException) { continue; }
                                if (item is null) continue;

                                if (named)
                                {
                                    // matching counts every named object, even past the limit. For
                                    // example, 120 matching objects with a limit of 50 give
                                    // DetailsTruncated = 70.
                                    matching++;
                                    if (details.Count < limit)
                                    {
                                        // Аннотации геометрию не просят: у них текст и якорь.
                                        var note = k.IsAnnotation ? DrawingObjectKinds.Describe(item) : default;
                                        // A listed non-annotation gets its own one-item gabarit
                                        // call; the same item then still goes into the batch for
                                        // the overall box.
                                        details.Add(new DrawingObjectDetail(
                                            iView.Number,
                                            i,
                                            name,
                                            k.IsAnnotation ? null : GabaritOf(doc1, item),
                                            note.Text,
                                            note.Anchor));
                                    }
                                }

                                // Аннотация отпускается сразу, прочее копится в пачку под габарит.
                                if (k.IsAnnotation) ComHelper.Release(item);
                                else
                                {
                                    // Не-аннотации идут пачками, чтобы не звать габарит на каждый примитив
                                    // через межпроцессную границу.
                                    batch.Add(item);
                                    // The batch is flushed as soon as it reaches GabaritBatch,
                                    // which caps how many objects are held at once.
                                    if (batch.Count >= GabaritBatch) FlushBatch(doc1, batch, ref gabarit);
                                }
                            }
                        }
                        finally
                        {
                            ComHelper.Release(objects);
                        }
                    }
                }
                finally
                {
                    ComHelper.Release(view);
                }
            }

            // The remainder after all views, fewer than GabaritBatch objects, is flushed here.
            FlushBatch(doc1, batch, ref gabarit);

            // The check for a missing view runs only after the full walk, because existing is
            // filled during that walk.
            if (viewNumber is { } requested && viewNumbers.Count == 0)
            {
                throw new ArgumentException(
                    $"Вида с номером {requested} в документе нет. Доступные номера: " +
                    (existing.Count == 0 ? "(видов нет вовсе)" : string.Join(", ", existing)) + ".",
                    nameof(viewNumber));
            }

            // The summary is sorted by count, largest first, with ties ordered by kind name using
            // ordinal comparison.
            var summary = counts
                .OrderByDescending(static p => p.Value)
                .ThenBy(static p => p.Key, StringComparer.Ordinal)
                .Select(static p => new DrawingObjectSummary(p.Key, p.Value))
                .ToList();

            // Math.Max keeps the truncated count at zero or above.
            return new Drawing2dContent(
                DocumentTypes.FromEnum(doc.DocumentType), viewCount, viewNumbers, total,
                summary, insertions, details, gabarit, Math.Max(0, matching - details.Count));
        }
        finally
        {
            // Пачка могла остаться непустой, если выше вылетело исключение.
            foreach (var item in batch) ComHelper.Release(item);
            // The container and manager are released last, after any leftover batch items.
            ComHelper.Release(viewsObject);
            ComHelper.Release(managerObject);
        }
    }

    // Габарит пачки — один вызов IKompasDocument2D1.GetObjectsGabarit; общий габарит — объединение
    // габаритов всех пачек.
    private static void FlushBatch(
        KompasAPI7.IKompasDocument2D1? doc1,
        List<object> batch,
        ref (double Left, double Top, double Right, double Bottom)? gabarit)
    {
        // An empty batch leaves the accumulated box untouched.
        if (batch.Count == 0) return;
        try
        {
            if (GabaritOf(doc1, (IReadOnlyList<object>)batch) is { } box)
            {
                // The union takes the minimum Left and Top and the maximum Right and Bottom. For
                // example, (0, 0, 10, 10) merged with (5, −2, 20, 8) gives (0, −2, 20, 10). A
                // batch without a box leaves the previous result as it was.
                gabarit = gabarit is { } current
                    ? (Math.Min(current.Left, box.Left), Math.Min(current.Top, box.Top),
                       Math.Max(current.Right, box.Right), Math.Max(current.Bottom, box.Bottom))
                    : box;
            }
        }
        finally
        {
            // Объекты пачки отпускаются в любом случае.
            foreach (var item in batch) ComHelper.Release(item);
            // Clearing the list lets the caller reuse it for the next batch, and keeps Describe's
            // finally from releasing these items a second time.
            batch.Clear();
        }
    }

    // Вставки фрагментов вида: имя, файл-источник, место. Недействительная ссылка не отбрасывается,
    // а помечается.
    private static void ReadInsertions(KompasAPI7.IDrawingObjects objects, int count, int viewNumber, List<DrawingInsertionDetail> into)
    {
        for (var i = 0; i < count; i++)
        {
            object? ret = null;
            try
            {
                try { ret = objects[i]; }
                catch (COMException) { continue; }
                if (ret is not KompasAPI7.IInsertionFragment fragment) continue;

                // If GetPlacement throws, the position, angle and mirror flag stay at zero and
                // false.
                double x = 0, y = 0, angle = 0;
                var mirror = false;
                try { fragment.GetPlacement(out x, out y, out angle, out mirror); }
                catch (COMException) { /* месторасположение не вернулось - остаются нули */ }

                // Each property is read through its own Read call, so one failing property yields
                // a placeholder string, or 0 or false, for that field only. The rest of the
                // insertion is still recorded.
                into.Add(new DrawingInsertionDetail(
                    viewNumber,
                    i,
                    Read(() => string.IsNullOrEmpty(fragment.Name) ? "(без имени)" : fragment.Name!, "(имя не читается)"),
                    Read(() => fragment.FileName ?? "", "(файл не читается)"),
                    Read(() => fragment.InsertionType.ToString(), "(тип не читается)"),
                    x, y, angle,
                    Read(() => fragment.Scale, 0),
                    mirror,
                    Read(() => fragment.Valid, false)));
            }
            finally
            {
                ComHelper.Release(ret);
            }
        }
    }

    /// <summary>
    /// Only COMException and InvalidComObjectException turn into the fallback; any other exception
    /// propagates to the caller.
    /// </summary>
    private static T Read<T>(Func<T> get, T fallback)
    {
        try { return get(); }
        catch (COMException) { return fallback; }
        catch (InvalidComObjectException) { return fallback; }
    }

    /// <summary>
    /// Coordinates beyond ±1e12 are treated as unusable.
    /// </summary>
    private const double CoordinateSanityLimit = 1_000_000_000_000d;

    private static (double Left, double Top, double Right, double Bottom)? GabaritOf(
        KompasAPI7.IKompasDocument2D1? doc1, IReadOnlyList<object> objects)
    {
        // Without the IKompasDocument2D1 interface, or with no objects, there is no box, and the
        // result is null rather than an error.
        if (doc1 is null || objects.Count == 0) return null;
        try
        {
            // A false return from GetObjectsGabarit means no box for these objects.
            if (!doc1.GetObjectsGabarit(objects.ToArray(), out var left, out var top, out var right, out var bottom))
            {
                return null;
            }

            // A single NaN, infinite or out-of-range coordinate discards the whole box, not just
            // that side.
            return IsSane(left) && IsSane(top) && IsSane(right) && IsSane(bottom)
                ? (left, top, right, bottom)
                : null;
        }
        catch (COMException)
        {
            return null;
        }
    }

    private static bool IsSane(double value) =>
        double.IsFinite(value) && Math.Abs(value) <= CoordinateSanityLimit;

    /// <summary>
    /// A single object is wrapped in a one-element array so it goes through the same batch call and
    /// the same checks.
    /// </summary>
    private static (double Left, double Top, double Right, double Bottom)? GabaritOf(
        KompasAPI7.IKompasDocument2D1? doc1, object item) => GabaritOf(doc1, new[] { item });
}

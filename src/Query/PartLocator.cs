/*
 * Resolves which ksPart a query works on in the active KOMPAS 3D document. With no component index
 * it returns the top part. With an index it returns that component from the assembly's part
 * collection. TopPart and GetWithDocRef each fetch the active document and release it in a finally
 * block, together with the collection when one was obtained; the returned part is not released
 * here. GetWithDocRef also returns the document's reference, read through SafeRef, and Get simply
 * drops that value.
 */
namespace Kompas.Mcp.Core.Query;

using System.Runtime.Versioning;
using Kompas6API5;
using Kompas.Mcp.Core.Interop;

/// <summary>Поиск компонента активного 3D-документа — для Query-инструментов с параметром component.</summary>
[SupportedOSPlatform("windows")]
internal static class PartLocator
{
    /// <summary>Тип компонента для ksDocument3D.GetPart — верхний (pTop_Part).</summary>
    private const int TopPartType = -1;

    /// <summary>Верхний компонент активного документа — ksDocument3D.GetPart(pTop_Part).</summary>
    internal static ksPart TopPart(KompasSession session)
    {
        // A null result, or one that is not a ksDocument3D, ends in InvalidOperationException
        // before any part is requested.
        var doc = session.Kompas.ActiveDocument3D() as ksDocument3D
                  ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        // The finally releases the document even when GetPart throws or returns something that is
        // not a ksPart.
        try
        {
            return doc.GetPart(TopPartType) as ksPart
                   ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
        }
        finally { ComHelper.Release(doc); }
    }

    /// <summary>Компонент по индексу (0..count-1; порядок — ksPartCollection.GetByIndex) — 'component' в сборке; null — вершина.</summary>
    internal static ksPart Get(KompasSession session, int? componentIndex)
        => GetWithDocRef(session, componentIndex).Part;

    /// <summary>Компонент вместе с reference активного документа: возвращает (part, ref).</summary>
    internal static (ksPart Part, int Ref) GetWithDocRef(KompasSession session, int? componentIndex)
    {
        if (componentIndex is null)
        {
            var doc = session.Kompas.ActiveDocument3D() as ksDocument3D
                      ?? throw new InvalidOperationException("Нет активного 3D-документа.");
            // SafeRef runs inside the try, so the reference is read before the finally releases
            // the document.
            try { return ((doc.GetPart(TopPartType) as ksPart ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).")), SafeRef(doc)); }
            finally { ComHelper.Release(doc); }
        }
        var idx = componentIndex.Value;
        // A negative index is rejected before the active document is fetched, so there is nothing
        // to release.
        if (idx < 0) throw new ArgumentOutOfRangeException(nameof(componentIndex), $"Индекс компонента {idx} отрицателен.");
        var doc2 = session.Kompas.ActiveDocument3D() as ksDocument3D
                   ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        // The collection is declared outside the try so that the finally can reach it, including
        // when the cast or a range check throws.
        object? collObj = null;
        try
        {
            collObj = doc2.PartCollection(true);   // все компоненты сборки
            // A result that is not a ksPartCollection is treated as "not an assembly".
            if (collObj is not ksPartCollection coll)
                throw new InvalidOperationException("Не удалось получить коллекцию компонентов (PartCollection): параметр component имеет смысл только в СБОРКЕ.");
            var n = coll.GetCount();
            // An empty collection gets its own message, separate from the range error below.
            if (n <= 0)
                throw new InvalidOperationException("В активном документе нет компонентов — параметр component применим только к сборке. Для детали вызывайте без него.");
            // Example: with n = 3, indices 0 to 2 pass, and idx = 3 fails with the range [0; 2] in
            // the message.
            if (idx >= n)
                throw new ArgumentOutOfRangeException(nameof(componentIndex),
                    $"Индекс компонента {idx} вне диапазона [0; {n - 1}]. Список компонентов — describe_model(sections=components).");
            // Both the part and the reference are taken before the finally releases the collection
            // and the document.
            return ((coll.GetByIndex(idx) as ksPart ?? throw new InvalidOperationException($"Компонент [{idx}] недоступен как ksPart.")), SafeRef(doc2));
        }
        finally { ComHelper.Release(collObj); ComHelper.Release(doc2); }
    }
    /// <summary>reference документа; 0, если его не удалось прочитать.</summary>
    private static int SafeRef(ksDocument3D doc)
    {
        // Any exception while reading the reference maps to 0, so callers cannot tell a failed
        // read from a real 0.
        try { return doc.reference; } catch { return 0; }
    }
}

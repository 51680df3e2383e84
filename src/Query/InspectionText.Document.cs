namespace Kompas.Mcp.Core.Query;

public static partial class InspectionText
{
    /// <summary>
    /// Строка о файле документа: путь, «не сохранён» или «не прочитан». У паспорта компонента —
    /// файл документа-владельца (сборки), а не файл самого компонента.
    /// </summary>
    public static string DocumentFileText(ModelDescription d)
    {
        ArgumentNullException.ThrowIfNull(d);
        string head = d.ComponentIndex is null ? "Файл документа" : "Файл сборки-владельца";
        // An unread identity is told apart from an unsaved document, so a missing path never reads
        // as "not saved".
        if (!d.DocumentIdentityRead)
        {
            return $"{head}: прочитать не удалось.";
        }
        return d.IsSaved
            ? $"{head}: {d.DocumentPath}"
            : $"{head}: нет — документ ещё не сохранён на диск.";
    }
}

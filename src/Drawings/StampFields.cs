/*
 * Keeps one table linking each title-block field to its column number and Russian label, and
 * derives every lookup from it. ColumnId and Label scan that table and throw for a field it lacks.
 * Collect uses both to turn requested field values into (column, trimmed text) pairs, skipping
 * blank values and rejecting a column given twice.
 */
namespace Kompas.Mcp.Core.Drawings;

/// <summary>Поля основной надписи чертежа.</summary>
public static class StampFields
{
    /// <summary>
    /// Поля основной надписи, номера их граф <c>Columns.Column(n)</c> и русские имена.
    /// </summary>
    public static readonly IReadOnlyList<(StampField Field, int ColumnId, string Label)> All =
    [
        (StampField.Name, 1, "наименование"),
        (StampField.Designation, 2, "обозначение"),
        (StampField.Material, 3, "материал"),
        (StampField.Mass, 5, "масса"),
        (StampField.Scale, 6, "масштаб"),
        (StampField.SheetNumber, 7, "лист"),
        (StampField.SheetsTotal, 8, "листов"),
        (StampField.Company, 9, "организация"),
        (StampField.Letter, 40, "литера"),
        (StampField.Developer, 110, "разработал"),
        (StampField.Checker, 111, "проверил"),
        (StampField.Inspector, 114, "нормоконтроль"),
        (StampField.Approver, 115, "утвердил")
    ];

    /// <summary>Номер графы для поля.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Поле не из <see cref="All"/>.</exception>
    public static int ColumnId(StampField field)
    {
        // Linear scan over the 13 entries of All; the first entry with a matching field supplies
        // the column.
        foreach ((StampField f, int col, _) in All)
        {
            if (f == field)
            {
                return col;
            }
        }

        // Reached only for a StampField value absent from All, such as one cast from an unlisted
        // integer.
        throw new ArgumentOutOfRangeException(nameof(field), field, "Неизвестное поле основной надписи.");
    }

    /// <summary>Русское имя поля для сообщений.</summary>
    public static string Label(StampField field)
    {
        foreach ((StampField f, _, string label) in All)
        {
            if (f == field)
            {
                return label;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(field), field, "Неизвестное поле основной надписи.");
    }

    /// <summary>Собрать заполненные поля в пары (номер графы, текст).</summary>
    /// <exception cref="ArgumentException">Поле задано дважды.</exception>
    public static IReadOnlyList<(int ColumnId, string Text)> Collect(params (StampField Field, string? Value)[] values)
    {
        // The capacity is values.Length, the most pairs possible when no value is blank.
        var result = new List<(int ColumnId, string Text)>(values.Length);
        var seen = new HashSet<int>();
        foreach ((StampField field, string? value) in values)
        {
            // Blank or whitespace-only values are skipped before the duplicate check, so the same
            // field passed twice with one blank copy does not throw.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            int col = ColumnId(field);
            // HashSet.Add returns false for a column already seen, so Name given twice with
            // non-blank text throws on the second.
            if (!seen.Add(col))
            {
                throw new ArgumentException($"Графа {col} ({Label(field)}) задана дважды.", nameof(values));
            }

            // The value is non-null here because the blank check passed; only outer whitespace is
            // trimmed.
            result.Add((col, value.Trim()));
        }

        return result;
    }
}

namespace Kompas.Mcp.Core.Drawings;

/// <summary>Результат заполнения одной графы штампа.</summary>
/// <param name="ColumnId">Номер графы штампа.</param>
/// <param name="Requested">Что просили записать.</param>
/// <param name="Actual">Что графа содержит ПОСЛЕ записи.</param>
public sealed record StampWrite(int ColumnId, string Requested, string Actual)
{
    /// <summary>Принято ли значение: совпадение после обрезки внешних пробелов.</summary>
    public bool Accepted => string.Equals(Requested.Trim(), Actual.Trim(), StringComparison.Ordinal);
}

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Графа основной надписи с её текущим текстом.
/// </summary>
/// <param name="Field">Поле штампа.</param>
/// <param name="ColumnId">Номер графы <c>Columns.Column(index)</c>.</param>
/// <param name="Label">Русское имя поля.</param>
/// <param name="Text">Текущий текст графы.</param>
/// <param name="ManagedByModel">Графа заполняется живым полем (макросом), а не простым текстом.</param>
public sealed record StampCell(
    StampField Field,
    int ColumnId,
    string Label,
    string Text,
    bool ManagedByModel = false);

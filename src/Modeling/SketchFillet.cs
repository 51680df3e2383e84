namespace Kompas.Mcp.Core.Modeling;

/// <summary>Скругление между двумя примитивами сквозного списка: индекс записи, номера двух примитивов,
/// радиус и место записи во вводе (для сообщений об ошибках).</summary>
public sealed record SketchFillet(int Index, int First, int Second, double Radius, string Where);

namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Группа треугольников превью: одна фигура (Shape) экспортированного VRML со своим материалом.
/// </summary>
/// <param name="Positions">Вершины подряд по три числа x, y, z — в координатах файла, с учётом всех Transform.</param>
/// <param name="Indices">Треугольники: по три номера вершин из <paramref name="Positions"/>, обход против часовой стрелки.</param>
/// <param name="Color">Цвет материала (diffuseColor) — три числа R, G, B от 0 до 1; <c>null</c> — материал не задан.</param>
/// <param name="Transparency">Прозрачность материала от 0 (непрозрачно) до 1.</param>
public sealed record MeshGroup(
    IReadOnlyList<double> Positions,
    IReadOnlyList<int> Indices,
    IReadOnlyList<double>? Color,
    double Transparency)
{
    /// <summary>Число треугольников группы.</summary>
    public int Triangles => Indices.Count / 3;
}

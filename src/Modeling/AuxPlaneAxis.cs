namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Ось поворота вспомогательной плоскости: встроенная ось X/Y/Z либо прямолинейное
/// ребро модели; разбирается в <see cref="SketchAuxPlane.ParseAxis"/>.
/// </summary>
/// <param name="Kind">Встроенная ось (<see cref="AuxAxisKind.X"/>/<see cref="AuxAxisKind.Y"/>/
/// <see cref="AuxAxisKind.Z"/>) или ребро (<see cref="AuxAxisKind.Edge"/>).</param>
/// <param name="EdgeIndex">Индекс ребра; для встроенной оси -1.</param>
public sealed record AuxPlaneAxis(AuxAxisKind Kind, int EdgeIndex = -1)
{
    /// <summary>Ось для текста ответа: «ось X» или «ребро [5]».</summary>
    public override string ToString() => Kind == AuxAxisKind.Edge ? $"ребро [{EdgeIndex}]" : $"ось {Kind}";

    /// <summary>То же в родительном падеже: «оси X» или «ребра [5]».</summary>
    public string Genitive => Kind == AuxAxisKind.Edge ? $"ребра [{EdgeIndex}]" : $"оси {Kind}";
}

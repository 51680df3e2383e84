namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Превью всех открытых 3D-документов и предупреждение, если активность исходному
/// документу вернуть не удалось.
/// </summary>
/// <param name="Documents">Сетки открытых 3D-документов.</param>
/// <param name="Warning">Предупреждение о невосстановленной активности; <c>null</c> — всё в порядке.</param>
public sealed record OpenMeshes(
    IReadOnlyList<DocumentMesh> Documents,
    string? Warning
);

namespace Kompas.Mcp.Core.Query;

public sealed partial record FaceFilter
{
    /// <summary>Задана хотя бы одна граница параллелепипеда MinX..MaxZ.</summary>
    public bool HasBox => MinX != null || MaxX != null || MinY != null || MaxY != null || MinZ != null || MaxZ != null;
}

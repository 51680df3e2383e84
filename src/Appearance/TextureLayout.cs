namespace Kompas.Mcp.Core.Appearance;

/// <summary>Сдвиг и поворот рисунка текстуры/выреза: сдвиг — в мм модели вдоль грани, поворот — в градусах, без знака.</summary>
public sealed record TextureLayout(double? OffsetX, double? OffsetY, double? Angle);

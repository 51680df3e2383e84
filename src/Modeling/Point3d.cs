namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Точка (или вектор) в 3D, координаты в миллиметрах в системе детали. Значение: его копируют
/// и меняют через <c>with</c>; входную форму JSON даёт <see cref="Point3dInput"/>.
/// </summary>
public readonly record struct Point3d(double X, double Y, double Z);

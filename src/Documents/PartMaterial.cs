/*
 * Describes a part material and checks a name and density pair before use.
 */
namespace Kompas.Mcp.Core.Documents;

/// <summary>Материал детали и его плотность в г/см³.</summary>
public sealed record PartMaterial(string Name, double Density)
{
    public const double SteelDensity = 7.856;

    /// <summary>Верхняя граница плотности в г/см³ — больше, чем у любого металла.</summary>
    public const double MaxDensity = 30d;

    public static (string Name, double Density) Validate(string? name, double density)
    {
        // Null becomes empty and is rejected with blank names; the 255 limit applies after
        // trimming, and the trimmed name is what is returned.
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("Наименование материала не задано.", nameof(name));
        if (trimmed.Length > 255)
            throw new ArgumentException("Наименование материала длиннее 255 символов.", nameof(name));
        // IsFinite also rejects NaN, which neither comparison would catch.
        if (!double.IsFinite(density) || density <= 0d)
            throw new ArgumentOutOfRangeException(nameof(density),
                "Плотность должна быть положительным конечным числом (г/см³): PLA ≈ 1.24, сталь ≈ 7.85.");
        // A value such as 1240 is read as kg/m³, and the message points to 1.24.
        if (density > MaxDensity)
            throw new ArgumentOutOfRangeException(nameof(density),
                $"Плотность {density} г/см³ больше плотности любого металла ({MaxDensity}). " +
                "Похоже, значение задано в кг/м³ — разделите на 1000: PLA 1240 кг/м³ = 1.24 г/см³.");
        return (trimmed, density);
    }
}

/*
 * Rejects change requests that set nothing or that give material and density apart, then delegates
 * the value checks to PartMaterial.Validate.
 */
namespace Kompas.Mcp.Core.Documents;

/// <summary>Проверка входных параметров изменения сведений о детали.</summary>
public static class PartInfoInput
{
    public static void Validate(string? name, string? marking, string? material, double? density)
    {
        if (name is null && marking is null && material is null && !density.HasValue)
            throw new ArgumentException("Передайте name, marking и/или material с density — иначе менять нечего.");

        // True when exactly one of the two is supplied; e.g. material "PLA" without density fails
        // here.
        if ((material is null) != !density.HasValue)
            throw new ArgumentException(material is null
                ? "density без material: плотность задаётся вместе с наименованием материала."
                : "material без density: укажите плотность в г/см³ (PLA 1.24, сталь 7.85).");

        if (material is not null)
            PartMaterial.Validate(material, density!.Value);
    }
}

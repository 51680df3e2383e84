using Kompas6Constants;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Тип знака шероховатости (<see cref="RoughSignType"/>) → константа КОМПАС
/// (<see cref="ksRoughSignEnum"/>). Чистый маппинг без зависимостей.
/// </summary>
public static class RoughSignTypes
{
    /// <summary>Тип знака → константа КОМПАС. Неизвестное значение = <see cref="ArgumentOutOfRangeException"/>.</summary>
    public static ksRoughSignEnum ToKompas(RoughSignType type) => type switch
    {
        RoughSignType.NoProcessing => ksRoughSignEnum.ksNoProcessingType,
        RoughSignType.DeleteMaterial => ksRoughSignEnum.ksDeleteMaterialType,
        RoughSignType.WithoutDeleteMaterial => ksRoughSignEnum.ksWithoutDeleteMaterialType,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Неизвестный тип знака шероховатости."),
    };

    /// <summary>
    /// Разбор входной строки типа знака: ключ канонизируется через
    /// <see cref="EnumInput.Key"/>; неизвестное значение → ошибка.
    /// </summary>
    public static RoughSignType Parse(string value)
    {
        // Null fails with ArgumentNullException before any key is built.
        ArgumentNullException.ThrowIfNull(value);
        // Several aliases map to each type, including multi-word Russian keys with inner spaces.
        // These must match EnumInput.Key output exactly. "none" and "любая" both mean
        // NoProcessing.
        return EnumInput.Key(value, "signType") switch
        {
            "delete" or "deletematerial" or "с удалением"
                or "с удалением материала" => RoughSignType.DeleteMaterial,
            "without" or "withoutdelete" or "без удаления"
                or "без удаления материала" => RoughSignType.WithoutDeleteMaterial,
            "noprocessing" or "без указания" or "none" or "любая"
                => RoughSignType.NoProcessing,
            _ => throw new ArgumentException(
                $"Неизвестный тип знака шероховатости '{value}'. Допустимо: delete, without, none.",
                nameof(value)),
        };
    }
}

using System.Runtime.Versioning;
using KompasAPI7;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// One model variable as reported to the assistant. Note defaults to an empty string, not null.
/// </summary>
public sealed record VariableInfo
{
    public required string Name { get; init; }

    /// <summary>Выражение как задано, "длина + 2*зазор".</summary>
    public required string Expression { get; init; }

    /// <summary>Числовое значение в текущих единицах модели (для системы мм, угл. град).</summary>
    public required double Value { get; init; }

    /// <summary>Внешняя переменная спецификации: её выражением рулит спецификация, не модель.</summary>
    public required bool External { get; init; }

    /// <summary>Информационная: выражение вычислимое, назначение свободное, на геометрию не влияет.</summary>
    public required bool Information { get; init; }

    public string Note { get; init; } = "";
}

using System.Globalization;

namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Текст, который дописывается к ответу, когда заявленное действие не дало того,
/// о чём его просили.
/// </summary>
public static class BuildVerification
{
    /// <summary>Метка, по которой предупреждение находится в тексте ответа.</summary>
    public const string Marker = "Сверка с запросом";

    /// <summary>
    /// The leading space and final period let the warning be appended straight after the reply's
    /// own text.
    /// </summary>
    public static string Warn(string text) => $" ⚠ {Marker}: {text}.";

    /// <summary>
    /// Shows up to three decimals with an invariant dot, so 1.23456 becomes "1.235" and 2.5 stays
    /// "2.5".
    /// </summary>
    public static string Mm(double value) => FormattableString.Invariant($"{value:0.###}");

    /// <summary>Объём с одним знаком после запятой.</summary>
    public static string Volume(double value) => value.ToString("F1", CultureInfo.InvariantCulture);
}

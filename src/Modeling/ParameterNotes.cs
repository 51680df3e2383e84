namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Связь сессии построения: выражение элемента <c>(операция, параметр)</c> — число
/// либо имя/формула во <b>внешних переменных</b> модели.
/// </summary>
/// <remarks>Чистая спецификация без COM — её можно вычислить офлайн.</remarks>
public sealed record ParameterLinkSpec(string Feature, string Parameter, string Expression);

/// <summary>
/// Итог связи после записи в <c>ksVariable.Expression</c> и чтения обратно. <see cref="Applied"/> — что
/// в <see cref="Actual"/> именно записанное выражение, а не то, что подразумевалось.
/// </summary>
public sealed record ParameterLinkResult(
    string FeatureName,
    int FeatureIndex,
    string Parameter,
    string Expression,
    string Actual,
    double Value)
{
    /// <summary>КОМПАС сохранил написанное выражение как есть (а не перезаписал числом).</summary>
    public bool Applied => string.Equals(Expression.Trim(), Actual.Trim(), StringComparison.Ordinal);
}

/// <summary>
/// Параметр элемента дерева построения — <b>фактическое имя</b> (<c>Parameter.Name</c>,
/// напр. «Пробельный символ 1») и <b>внешняя переменная</b> (<see cref="VariableName"/>).
/// Именно их принимает <see cref="ParameterLinkSpec"/>.
/// </summary>
public sealed record FeatureParameterInfo(
    int FeatureIndex,
    string FeatureName,
    string Parameter,
    string VariableName,
    double Value,
    string Expression);

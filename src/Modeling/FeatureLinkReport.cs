namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Что произошло с выражением, привязанным к операции: текст отчёта и длина выдавливания,
/// приведённая к числу.
/// </summary>
public sealed class FeatureLinkReport
{
    /// <summary>Текст отчёта; пусто, когда сообщать нечего.</summary>
    public string Text { get; private set; } = "";

    /// <summary>
    /// Длина выдавливания, приведённая к числу вместо выражения, или <c>null</c>, когда её не задали
    /// или она не конечна.
    /// </summary>
    public double? ResolvedDepth { get; private set; }

    internal void Fill(string text) => Text = text;

    /// <summary>
    /// NaN and infinities become null, so ResolvedDepth is either finite or null.
    /// </summary>
    internal void SetResolvedDepth(double value) => ResolvedDepth = double.IsFinite(value) ? value : null;

    /// <summary>
    /// Trim drops the separator space when Text was empty, so appending "a" to "" gives "a".
    /// </summary>
    internal void Append(string note) => Text = (Text + " " + note).Trim();

    public void Clear()
    {
        Text = "";
        ResolvedDepth = null;
    }
}

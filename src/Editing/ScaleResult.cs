namespace Kompas.Mcp.Core.Editing;

/// <summary>Результат масштабирования тел детали.</summary>
/// <param name="ScaleX">Коэффициент по X, записанный в модели.</param>
/// <param name="ScaleY">Коэффициент по Y, записанный в модели.</param>
/// <param name="ScaleZ">Коэффициент по Z, записанный в модели.</param>
/// <param name="Bodies">Сколько тел масштабировано.</param>
/// <param name="WholePart">
/// Масштабирована вся деталь (все её тела)&#x20;— только тогда объём детали
/// должен измениться в произведение коэффициентов.
/// </param>
/// <param name="Anchor">Относительно чего масштабировали&#x20;— словами:
/// «точки (x; y; z)» или «начала координат».</param>
/// <param name="RequestedX">Запрошенный коэффициент по X.</param>
/// <param name="RequestedY">Запрошенный коэффициент по Y.</param>
/// <param name="RequestedZ">Запрошенный коэффициент по Z.</param>
/// <param name="ReadBack">
/// Коэффициенты прочитаны обратно из модели; <c>false</c>&#x20;— чтение не удалось,
/// и <see cref="ScaleX"/>/<see cref="ScaleY"/>/<see cref="ScaleZ"/> повторяют запрошенные.
/// </param>
public sealed record ScaleResult(double ScaleX, double ScaleY, double ScaleZ, int Bodies, bool WholePart,
    string Anchor, double RequestedX, double RequestedY, double RequestedZ, bool ReadBack);

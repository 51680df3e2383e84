using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Точка эскиза: координаты X и Y в миллиметрах — число или выражение-строка
/// (напр. "a/2", "L+1").
/// </summary>
public sealed record SketchPoint(
    [property: JsonPropertyName("x"), Description("X, мм: число или выражение")]
    object X,
    [property: JsonPropertyName("y"), Description("Y, мм: число или выражение")]
    object Y);

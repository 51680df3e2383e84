using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Точка в 3D для surface-операций. Координаты — три <c>double</c>; их конечность проверяет
/// <see cref="Point3dInputs.Parse"/>.
/// </summary>
public sealed class Point3dInput
{
    /// <summary>
    /// The JSON names are lowercase. These setters do no checks, so NaN or infinity is rejected
    /// only by Parse.
    /// </summary>
    [JsonPropertyName("x")]
    [Description("X точки, мм")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    [Description("Y точки, мм")]
    public double Y { get; set; }

    [JsonPropertyName("z")]
    [Description("Z точки, мм")]
    public double Z { get; set; }
}

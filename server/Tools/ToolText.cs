using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Ответ инструмента в JSON: сведения, которые у службы есть только в виде записи.</summary>
internal static class ToolText
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IncludeFields = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(), new PointConverter() },
    };

    public static string Json(object? value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Точка — кортеж трёх чисел (x, y, z): у кортежа нет свойств, и без этого он пишется пустым {}.</summary>
    private sealed class PointConverter : JsonConverter<(double X, double Y, double Z)>
    {
        public override (double X, double Y, double Z) Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, (double X, double Y, double Z) value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("x", value.X);
            writer.WriteNumber("y", value.Y);
            writer.WriteNumber("z", value.Z);
            writer.WriteEndObject();
        }
    }
}

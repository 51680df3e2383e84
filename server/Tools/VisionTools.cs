/*
 * Captures an image of the active model and returns two content blocks: a text description, with a
 * translucency note added when one applies, and the image bytes with their MIME type. The capture
 * takes the parsed format, view and up arguments, along with the resolution, grey-scale, save-path
 * and hide-auxiliary settings.
 */
using System.ComponentModel;
using Kompas.Mcp.Core.Appearance;
using Kompas.Mcp.Core.Vision;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Снимки 3D-модели (src/Vision).</summary>
[McpServerToolType]
public sealed class VisionTools(KompasServices services)
{
    [McpServerTool(Name = "model_snapshot", ReadOnly = true), Description("Снимок активной детали или сборки: ракурс, ось «вверх», формат, разрешение, оттенки серого, сохранение в файл; вспомогательная геометрия на время снимка прячется. Картинка чертежа — drawing_export_image.")]
    public async Task<IEnumerable<ContentBlock>> Snapshot(
        [Description("Ракурс: current, front, rear, top, bottom, left, right, iso; пусто — как повёрнуто окно.")] string? view = null,
        [Description("Ось вверх для именованного ракурса: X, Y, Z, -X, -Y, -Z.")] string? up = null,
        [Description("Формат: png, bmp, gif, jpg, tif, tga.")] string format = "png",
        [Description("Разрешение, точек на дюйм; 0 — экранное.")] int resolution = 0,
        [Description("В оттенках серого.")] bool greyScale = false,
        [Description("Сохранить снимок в этот файл (каталог создаётся); без него — только ответ.")] string? saveToFile = null,
        [Description("Прятать вспомогательную геометрию (плоскости, оси) на время снимка.")] bool hideAuxiliary = true,
        CancellationToken ct = default)
    {
        // The format string is parsed before capture, so the service receives a parsed format
        // value rather than the raw string.
        var raster = RasterImageFormats.Parse(format);
        // View and up are parsed inline; a null view or up goes to its Parse method as given.
        var snapshot = await services.Snapshots.CaptureActiveModelAsync(raster, resolution, greyScale, saveToFile,
            SnapshotViews.Parse(view), SnapshotUps.Parse(up), hideAuxiliary, ct);
        // Прозрачность снимок не рисует: полупрозрачное той же модели — сноской к нему.
        var note = AppearanceText.TranslucentNote(await services.Appearance.TranslucentAsync(ct), snapshot.DocumentRef);
        // The MIME type is taken from snapshot.Format, the format the captured snapshot reports.
        // The note is added to the text on a new line only when TranslucentNote returned one.
        return
        [
            new TextContentBlock { Text = SnapshotText.Describe(snapshot) + (note is null ? "" : "\n" + note) },
            ImageContentBlock.FromBytes(snapshot.Bytes, RasterImageFormats.MimeType(snapshot.Format)),
        ];
    }
}

/*
 * Unit tests for snapshot rules that need no running KOMPAS: parsing of view, up-axis and
 * raster-format tokens, the 4×4 matrix built from a view and an up axis, reading the size from a
 * PNG header, and the one-line text summary. The private Png helper builds a minimal PNG prefix
 * that the header and summary tests use.
 */
using Kompas.Mcp.Core.Vision;

namespace Kompas.Mcp.Tests;

/// <summary>Правила снимка без КОМПАС: ракурс и ось «вверх», матрица проекции, формат, шапка PNG, сводка.</summary>
public sealed class VisionRulesTests
{
    [Theory]
    [InlineData(null, SnapshotView.Current)]
    [InlineData(" Back ", SnapshotView.Rear)]
    [InlineData("up", SnapshotView.Top)]
    [InlineData("isometric", SnapshotView.Isometric)]
    public void ViewParse(string? value, SnapshotView expected) => Assert.Equal(expected, SnapshotViews.Parse(value));

    [Theory]
    [InlineData("", SnapshotUp.Default)]
    [InlineData("+x", SnapshotUp.X)]
    [InlineData(" -z ", SnapshotUp.NegZ)]
    public void UpParse(string? value, SnapshotUp expected) => Assert.Equal(expected, SnapshotUps.Parse(value));

    [Fact]
    public void UnknownViewOrUpNamesTheAcceptedTokens()
    {
        Assert.StartsWith("Неизвестный вид «side». Допустимо: current | front", Assert.Throws<ArgumentException>(() => SnapshotViews.Parse("side")).Message);
        Assert.StartsWith("Неизвестная ось «W». Допустимо: X | Y | Z | -X | -Y | -Z.", Assert.Throws<ArgumentException>(() => SnapshotUps.Parse("W")).Message);
        // The Current view with an explicit up axis has no matrix and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => SnapshotUps.ToMatrix(SnapshotView.Current, SnapshotUp.Z));
    }

    [Theory]
    [InlineData(SnapshotView.Front, SnapshotUp.Z)]
    [InlineData(SnapshotView.Isometric, SnapshotUp.NegX)]
    [InlineData(SnapshotView.Left, SnapshotUp.Default)]
    public void MatrixIsARotationWithoutTranslation(SnapshotView view, SnapshotUp up)
    {
        var m = SnapshotUps.ToMatrix(view, up);
        // The last four entries must be 0, 0, 0, 1, so the matrix has no perspective part.
        Assert.Equal([0, 0, 0, 1], m[12..]);
        for (var i = 0; i < 3; i++)
        {
            // The fourth entry of each of the first three rows must be zero, so there is no
            // translation.
            Assert.Equal(0, m[i * 4 + 3]);
            // Rows of the upper 3×3 block must be pairwise orthogonal unit vectors, compared to 12
            // decimal places.
            for (var j = 0; j < 3; j++)
                Assert.Equal(i == j ? 1 : 0, m[i * 4] * m[j * 4] + m[i * 4 + 1] * m[j * 4 + 1] + m[i * 4 + 2] * m[j * 4 + 2], 12);
        }
    }

    [Fact]
    public void FrontWithZUpTurnsTheModelAboutX() =>
        Assert.Equal([1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1], SnapshotUps.ToMatrix(SnapshotView.Front, SnapshotUp.Z));

    [Fact]
    public void RasterFormatsParseAndNameTheirFiles()
    {
        // A null token defaults to Png, and JPEG is accepted for Jpg.
        Assert.Equal(RasterImageFormat.Png, RasterImageFormats.Parse(null));
        Assert.Equal(RasterImageFormat.Jpg, RasterImageFormats.Parse("JPEG"));
        Assert.Equal("tif", RasterImageFormats.FileExtension(RasterImageFormat.Tif));
        Assert.Equal("image/jpeg", RasterImageFormats.MimeType(RasterImageFormat.Jpg));
        Assert.Contains("Допустимо: png | bmp", Assert.Throws<ArgumentException>(() => RasterImageFormats.Parse("webp")).Message);
    }

    private static byte[] Png(uint width, uint height)
    {
        // The 33 bytes are the 8-byte signature, the chunk length 13, the IHDR type and 13 data
        // bytes. Only width and height are filled in; the other data bytes stay zero and no CRC is
        // written.
        var bytes = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        // PNG stores integers big-endian.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(20), height);
        return bytes;
    }

    [Fact]
    public void PngHeaderReadsTheSizeOnlyFromAPngHeader()
    {
        Assert.True(PngHeader.TryReadSize(Png(1536, 768), out var w, out var h));
        Assert.Equal((1536, 768), (w, h));
        // Zero width fails. A width of 0x8000_0000 is above the PNG limit of 2^31−1. A 20-byte
        // prefix lacks the height. Data that starts with BM is not a PNG.
        Assert.False(PngHeader.TryReadSize(Png(0, 5), out _, out _));
        Assert.False(PngHeader.TryReadSize(Png(0x8000_0000, 5), out _, out _));
        Assert.False(PngHeader.TryReadSize(Png(10, 10)[..20], out _, out _));
        Assert.False(PngHeader.TryReadSize([.. "BM"u8, .. new byte[30]], out _, out _));
    }

    [Fact]
    public void SummaryNamesViewUpSizeWeightFileAndWarning()
    {
        var snapshot = new SnapshotResult
        {
            Bytes = [.. Png(620, 458), .. new byte[25_467]], Format = RasterImageFormat.Png, View = SnapshotView.Isometric,
            Up = SnapshotUp.NegY, SavedTo = "/tmp/s.png", Warning = "⚠ осталось",
        };
        Assert.Equal("Снимок 3D-модели: ракурс iso, вверх -Y, PNG 620×458, 24.9 КБ. Файл: /tmp/s.png ⚠ осталось", SnapshotText.Describe(snapshot));
        // Without a PNG header no size is shown. A size under 1 KB is given in bytes. The default
        // view is described as the current window orientation.
        Assert.Equal("Снимок 3D-модели: ракурс current (как повёрнуто окно), BMP, 512 Б.",
            SnapshotText.Describe(new SnapshotResult { Bytes = new byte[512], Format = RasterImageFormat.Bmp }));
    }
}

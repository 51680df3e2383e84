// Подставной КОМПАС-3D: пустой (белый) PNG заданного размера — то, что пишет вывод в растр.
// Картинки не рисует: только настоящий файл PNG нужной ширины и высоты.
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace KompasStandIn;

/// <summary>Запись пустого PNG: сигнатура, IHDR, IDAT (zlib), IEND; CRC32 считается здесь же.</summary>
internal static class StandInPng
{
    /// <summary>Код формата PNG в параметрах растра (RasterImageFormat.Png).</summary>
    internal const short PngFormat = 3;

    /// <summary>Экранное разрешение, точек на дюйм: им считается extResolution = 0.</summary>
    internal const int ScreenDpi = 96;

    /// <summary>Больше точек подставной КОМПАС не пишет.</summary>
    private const long MaxPixels = 64L * 1024 * 1024;

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>Записать белый PNG (серый 8 бит или RGB 24 бита) размером width×height.</summary>
    internal static void Write(string path, int width, int height, bool grey)
    {
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
            throw new COMException($"Подставной КОМПАС не пишет растр {width}×{height} точек.");
        int channels = grey ? 1 : 3;
        using var file = File.Create(path);
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BigEndian(header, 0, (uint)width);
        BigEndian(header, 4, (uint)height);
        header[8] = 8;                       // бит на канал
        header[9] = (byte)(grey ? 0 : 2);    // серый или RGB
        Chunk(file, "IHDR", header);
        using (var data = new MemoryStream())
        {
            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true))
            {
                var row = new byte[1 + width * channels];
                Array.Fill(row, (byte)0xFF, 1, row.Length - 1);   // фильтр 0, белые точки
                for (var y = 0; y < height; y++) zlib.Write(row);
            }
            Chunk(file, "IDAT", data.ToArray());
        }
        Chunk(file, "IEND", []);
    }

    private static void Chunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4];
        BigEndian(length, 0, (uint)data.Length);
        output.Write(length);
        var typed = new byte[4 + data.Length];
        for (var i = 0; i < 4; i++) typed[i] = (byte)type[i];
        data.CopyTo(typed, 4);
        output.Write(typed);
        var crc = new byte[4];
        BigEndian(crc, 0, Crc32(typed));
        output.Write(crc);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static void BigEndian(byte[] into, int at, uint value)
    {
        into[at] = (byte)(value >> 24);
        into[at + 1] = (byte)(value >> 16);
        into[at + 2] = (byte)(value >> 8);
        into[at + 3] = (byte)value;
    }
}

/// <summary>Параметры вывода в растр: то, что код записывает перед SaveAsToRasterFormat.</summary>
internal sealed class StandInRasterParam : Kompas6API5.ksRasterFormatParam
{
    public short format { get; set; }
    public int colorBPP { get; set; }
    public int colorType { get; set; }
    public int extResolution { get; set; }
    public bool greyScale { get; set; }
    public bool onlyThinLine { get; set; }
    public bool returnResultAsArrayBytes { get; set; }

    public bool Init()
    {
        (format, colorBPP, colorType, extResolution) = (StandInPng.PngFormat, 24, 0, 0);
        (greyScale, onlyThinLine, returnResultAsArrayBytes) = (false, false, false);
        return true;
    }

    /// <summary>Записать пустой PNG размером widthInches×heightInches дюймов при заданном разрешении (0 — экранное).</summary>
    internal bool WritePng(string path, double widthInches, double heightInches)
    {
        if (format != StandInPng.PngFormat)
            throw new COMException($"Подставной КОМПАС выводит растр только в PNG (формат {format} не поддерживается).");
        if (returnResultAsArrayBytes)
            throw new COMException("Подставной КОМПАС не отдаёт растр массивом байт — только файлом.");
        var dpi = extResolution > 0 ? extResolution : StandInPng.ScreenDpi;
        StandInPng.Write(path, (int)Math.Round(widthInches * dpi), (int)Math.Round(heightInches * dpi), greyScale);
        return true;
    }
}

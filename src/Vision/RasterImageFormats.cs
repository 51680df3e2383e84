using System;

namespace Kompas.Mcp.Core.Vision;

/// <summary>Растровые форматы: разбор имени, расширение файла и MIME-тип.</summary>
public static class RasterImageFormats
{
	/// <summary>Имя формата → вариант; пусто — PNG; непонятное — исключение с перечнем.</summary>
	public static RasterImageFormat Parse(string? value, string parameterName = "format")
		=> EnumInput.Key(value, parameterName) switch
		{
			"" or "png" => RasterImageFormat.Png,
			"bmp" => RasterImageFormat.Bmp,
			"gif" => RasterImageFormat.Gif,
			"jpg" or "jpeg" => RasterImageFormat.Jpg,
			"tif" or "tiff" => RasterImageFormat.Tif,
			"tga" => RasterImageFormat.Tga,
			_ => throw new ArgumentException(
				$"Неизвестный формат изображения «{value}». Допустимо: png | bmp | gif | jpg | tif | tga.",
				parameterName),
		};

	/// <summary>Расширение файла без точки: «png», «jpg».</summary>
	public static string FileExtension(RasterImageFormat format) => format switch
	{
		RasterImageFormat.Bmp => "bmp",
		RasterImageFormat.Gif => "gif",
		RasterImageFormat.Jpg => "jpg",
		RasterImageFormat.Png => "png",
		RasterImageFormat.Tif => "tif",
		RasterImageFormat.Tga => "tga",
		_ => throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный растровый формат."),
	};

	/// <summary>MIME-тип картинки для ответа клиенту.</summary>
	public static string MimeType(RasterImageFormat format) => format switch
	{
		RasterImageFormat.Bmp => "image/bmp",
		RasterImageFormat.Gif => "image/gif",
		RasterImageFormat.Jpg => "image/jpeg",
		RasterImageFormat.Png => "image/png",
		RasterImageFormat.Tif => "image/tiff",
		RasterImageFormat.Tga => "image/x-tga",
		_ => throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный растровый формат."),
	};
}

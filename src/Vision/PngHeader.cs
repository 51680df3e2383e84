using System;
using System.Buffers.Binary;

namespace Kompas.Mcp.Core.Vision;

/// <summary>Шапка PNG: размер картинки из блока IHDR.</summary>
public static class PngHeader
{
	private static readonly byte[] Signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

	/// <summary>
	/// Ширина и высота из IHDR (сразу за сигнатурой, big-endian со смещений 16 и 20). Не PNG или
	/// обрезанная шапка — false, размер 0×0.
	/// </summary>
	public static bool TryReadSize(byte[] bytes, out int width, out int height)
	{
		width = height = 0;
		if (bytes is null || bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(Signature)
			|| bytes[12] != 'I' || bytes[13] != 'H' || bytes[14] != 'D' || bytes[15] != 'R')
			return false;
		var w = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16));
		var h = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20));
		// Zero and sizes past int are not a valid PNG size.
		if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue)
			return false;
		(width, height) = ((int)w, (int)h);
		return true;
	}
}

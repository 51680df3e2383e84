/*
 * Turns a text view name into a SnapshotView, throwing ArgumentException on unrecognised names.
 */
using System;

namespace Kompas.Mcp.Core.Vision;

/// <summary>Разбор вида снимка из текста — общий для обоих серверов.</summary>
public static class SnapshotViews
{
	/// <summary>
	/// Synonyms share a value, so "back" gives Rear and "up" gives Top view, not an up axis; ""
	/// gives Current.
	/// </summary>
	public static SnapshotView Parse(string? value, string parameterName = "view")
		=> EnumInput.Key(value, parameterName) switch
		{
			"current" or "" => SnapshotView.Current,
			"front" => SnapshotView.Front,
			"rear" or "back" => SnapshotView.Rear,
			"top" or "up" => SnapshotView.Top,
			"down" or "bottom" => SnapshotView.Bottom,
			"left" => SnapshotView.Left,
			"right" => SnapshotView.Right,
			"iso" or "isometric" => SnapshotView.Isometric,
			_ => throw new ArgumentException(
				$"Неизвестный вид «{value}». Допустимо: current | front | rear | top | bottom | left | right | iso.",
				parameterName),
		};
}

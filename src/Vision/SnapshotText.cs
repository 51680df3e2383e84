using System;
using System.Globalization;

namespace Kompas.Mcp.Core.Vision;

/// <summary>Человеческая сводка снимка — общая для stdio-сервера и HTTP-шлюза.</summary>
public static class SnapshotText
{
	/// <summary>«Снимок 3D-модели: ракурс iso, PNG 1536×768, 24.9 КБ. Файл: …».</summary>
	public static string Describe(SnapshotResult snapshot)
	{
		ArgumentNullException.ThrowIfNull(snapshot);

		// Example: Isometric, Up Z, 1536×768 PNG of 25,500 bytes gives "ракурс iso, вверх Z, PNG
		// 1536×768, 24.9 КБ".
		var line =
			$"Снимок 3D-модели: {ViewName(snapshot.View)}{UpName(snapshot.Up)}, {snapshot.Format.ToString().ToUpperInvariant()}" +
			$"{Pixels(snapshot)}, {Weight(snapshot.Bytes.Length)}.";
		if (snapshot.SavedTo is not null)
			line += " Файл: " + snapshot.SavedTo;
		if (snapshot.Warning is not null)
			line += " " + snapshot.Warning;
		return line;
	}

	/// <summary>Предупреждение про проекцию, которую не удалось удалить.</summary>
	public static string LeftoverProjection(string name, string reason)
		=> $"⚠ временная проекция «{name}» осталась в документе ({reason}) — удалите её вручную " +
			"(Вид → Ориентация), иначе она попадёт в файл";

	/// <summary>«ракурс iso», «ракурс front», «ракурс current (…)».</summary>
	private static string ViewName(SnapshotView view) => view switch
	{
		SnapshotView.Current => "ракурс current (как повёрнуто окно)",
		SnapshotView.Isometric => "ракурс iso",
		_ => "ракурс " + view.ToString().ToLowerInvariant(),
	};

	/// <summary>«, вверх Z», «, вверх -X»; пусто для вертикали по умолчанию.</summary>
	private static string UpName(SnapshotUp up) => up switch
	{
		SnapshotUp.Default => "",
		SnapshotUp.NegX => ", вверх -X",
		SnapshotUp.NegY => ", вверх -Y",
		SnapshotUp.NegZ => ", вверх -Z",
		_ => $", вверх {up}",
	};

	/// <summary>«620×458» — из шапки PNG; пусто, если размер не читается.</summary>
	private static string Pixels(SnapshotResult snapshot)
		=> PngHeader.TryReadSize(snapshot.Bytes, out var width, out var height)
			? $" {width}×{height}"
			: "";

	/// <summary>«24.9 КБ» или «512 Б».</summary>
	private static string Weight(int bytes) => bytes >= 1024
		? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:0.#} КБ")
		: $"{bytes} Б";
}

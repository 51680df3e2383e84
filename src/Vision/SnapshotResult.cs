using System;

namespace Kompas.Mcp.Core.Vision;

/// <summary>
/// Снимок 3D-модели: байты растрового файла и то, как он снят.
/// </summary>
public sealed record SnapshotResult
{
	/// <summary>Содержимое растрового файла.</summary>
	public required byte[] Bytes { get; init; }

	/// <summary>Формат растра.</summary>
	public required RasterImageFormat Format { get; init; }

	/// <summary>Ракурс снимка.</summary>
	public SnapshotView View { get; init; } = SnapshotView.Current;

	/// <summary>Ось «вверх»; <see cref="SnapshotUp.Default"/> — вертикаль ракурса.</summary>
	public SnapshotUp Up { get; init; }

	/// <summary>Куда сохранён файл; null — путь не задавали (файл был временным).</summary>
	public string? SavedTo { get; init; }

	/// <summary>Предупреждения снимка (оставшаяся проекция, невозвращённая видимость); null — нет.</summary>
	public string? Warning { get; init; }

	/// <summary>Ссылка API5 на снятый документ (ksDocument3D.reference); 0 — не прочиталась.</summary>
	public int DocumentRef { get; init; }
}

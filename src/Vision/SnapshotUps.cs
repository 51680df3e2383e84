using System;

namespace Kompas.Mcp.Core.Vision;

/// <summary>Разбор «вверх» вида снимка — общий для обоих серверов.</summary>
public static class SnapshotUps
{
	/// <summary>Имя оси вверх → вариант; непонятное — исключение с перечнем токенов.</summary>
	public static SnapshotUp Parse(string? value, string parameterName = "up") => (value ?? "").Trim().ToUpperInvariant() switch
	{
		"DEFAULT" or "" => SnapshotUp.Default,
		"+X" or "X" => SnapshotUp.X,
		"+Y" or "Y" => SnapshotUp.Y,
		"+Z" or "Z" => SnapshotUp.Z,
		"-X" => SnapshotUp.NegX,
		"-Y" => SnapshotUp.NegY,
		"-Z" => SnapshotUp.NegZ,
		_ => throw new ArgumentException(
			$"Неизвестная ось «{value}». Допустимо: X | Y | Z | -X | -Y | -Z.", parameterName),
	};

	/// <summary>Оси: (ось X окна рисунка, ось Y окна, ось Z окна рисунка).</summary>
	public static (double[] XAxis, double[] YAxis, double[] ZAxis) Axes(SnapshotUp up) => up switch
	{
		SnapshotUp.Default or SnapshotUp.Y =>
			(V(1, 0, 0), V(0, 1, 0), V(0, 0, 1)),
		SnapshotUp.NegY =>
			(V(-1, 0, 0), V(0, -1, 0), V(0, 0, 1)),
		SnapshotUp.Z =>
			(V(1, 0, 0), V(0, 0, 1), V(0, -1, 0)),
		SnapshotUp.NegZ =>
			(V(1, 0, 0), V(0, 0, -1), V(0, 1, 0)),
		SnapshotUp.X =>
			(V(0, 1, 0), V(1, 0, 0), V(0, 0, -1)),
		SnapshotUp.NegX =>
			(V(0, 1, 0), V(-1, 0, 0), V(0, 0, 1)),
		_ => throw new ArgumentOutOfRangeException(nameof(up), up, null),
	};

	/// <summary>Оси взгляда для именованного ракурса при вертикали по +Y.</summary>
	private static (double[] XAxis, double[] YAxis, double[] ZAxis) Standard(SnapshotView view) => view switch
	{
		SnapshotView.Front => (V(1, 0, 0), V(0, 1, 0), V(0, 0, 1)),
		SnapshotView.Rear => (V(-1, 0, 0), V(0, 1, 0), V(0, 0, -1)),
		SnapshotView.Top => (V(1, 0, 0), V(0, 0, -1), V(0, 1, 0)),
		SnapshotView.Bottom => (V(1, 0, 0), V(0, 0, 1), V(0, -1, 0)),
		SnapshotView.Left => (V(0, 0, 1), V(0, 1, 0), V(-1, 0, 0)),
		SnapshotView.Right => (V(0, 0, -1), V(0, 1, 0), V(1, 0, 0)),
		SnapshotView.Isometric => (
			V(0.7071067811865476, 0, -0.7071067811865476),
			V(-0.4082482904638631, 0.8164965809277261, -0.4082482904638631),
			V(0.5773502691896258, 0.5773502691896258, 0.5773502691896258)),
		_ => throw new ArgumentOutOfRangeException(nameof(view), view,
			"Для up нужен именованный ракурс."),
	};

	/// <summary>Матрица SetMatrix3D 4×4: три строки осей и однородная часть.</summary>
	public static double[] ToMatrix(SnapshotView view, SnapshotUp up)
	{
		// Both triples are orthonormal, so the product stays a rotation that SetMatrix3D can
		// accept.
		var (ux, uy, uz) = Axes(up);     // окно рисунка
		var (fx, fy, fz) = Standard(view); // ось взгляда

		// n_i = ux_i*fx + uy_i*fy + uz_i*fz — разложение взгляда по тройке
		// окна рисунка.
		double[][] frame = [ux, uy, uz];
		// Row(v) is v multiplied by the frame; example: up Z with Front gives rows (1,0,0),
		// (0,0,1), (0,-1,0).
		double[] Row(double[] v) =>
		[
			v[0] * frame[0][0] + v[1] * frame[1][0] + v[2] * frame[2][0],
			v[0] * frame[0][1] + v[1] * frame[1][1] + v[2] * frame[2][1],
			v[0] * frame[0][2] + v[1] * frame[1][2] + v[2] * frame[2][2],
		];

		var (nx0, nx1, nx2) = (Row(fx), Row(fy), Row(fz));
		// Translation is zero and the last row (0,0,0,1), so only orientation changes.
		return
		[
			nx0[0], nx0[1], nx0[2], 0,
			nx1[0], nx1[1], nx1[2], 0,
			nx2[0], nx2[1], nx2[2], 0,
			0, 0, 0, 1,
		];
	}

	private static double[] V(double x, double y, double z) => [x, y, z];
}

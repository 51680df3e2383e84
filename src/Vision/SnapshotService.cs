using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;

namespace Kompas.Mcp.Core.Vision;

/// <summary>
/// Снимок 3D-модели активного документа — растр вида модели.
///
/// Модель разворачивается в выбранный ракурс: стандартной проекцией документа
/// или, если задано «вверх», временной пользовательской проекцией, которая
/// после снимка удаляется. Затем ksDocument3D.SaveAsToRasterFormat(file,
/// ksRasterFormatParam) сохраняет окно в растр.
///
/// Проверка успеха — по результату SaveAsToRasterFormat и по факту файла.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SnapshotService
{
	private readonly KompasSession _session;
	private readonly KompasDispatcher _dispatcher;

	public SnapshotService(KompasSession session, KompasDispatcher dispatcher)
	{
		_session = session ?? throw new ArgumentNullException(nameof(session));
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
	}

	/// <summary>
	/// Снимок 3D-модели активного документа, уже в STA. Без
	/// <paramref name="hideAuxiliary"/> рендер идёт вместе со вспомогательной
	/// геометрией (плоскости, оси); с ним она прячется только на время снимка,
	/// и видимость возвращается обратно.
	/// </summary>
	public Task<SnapshotResult> CaptureActiveModelAsync(
		RasterImageFormat format = RasterImageFormat.Png,
		int resolution = 0,
		bool greyScale = false,
		string? saveToFile = null,
		SnapshotView view = SnapshotView.Current,
		SnapshotUp up = SnapshotUp.Default,
		bool hideAuxiliary = true,
		CancellationToken ct = default)
		=> _dispatcher.InvokeAsync(() =>
		{
			object? active = null;
			KompasAPI7.IKompasDocument3D? doc = null;
			try
			{
				// Hiding happens only when the active document is a 3D document whose auxiliary
				// geometry is currently shown (read returns false); a failed read counts as
				// unknown and nothing is hidden.
				if (hideAuxiliary)
				{
					// Прячем только если она видна: иначе Unhide вернул бы
					// видимость геометрии, которую пользователь скрыл сам.
					active = _session.Application.ActiveDocument;
					bool? hidden = null;
					if (active is KompasAPI7.IKompasDocument3D d3)
					{
						try { hidden = d3.HideAllAuxiliaryGeom; }
						catch { hidden = null; }
					}
					if (hidden == false)
					{
						((KompasAPI7.IKompasDocument3D)active).HideAllAuxiliaryGeom = true;
						// doc is set only after the hide succeeded, so Unhide runs only for
						// geometry this call actually hid.
						doc = (KompasAPI7.IKompasDocument3D)active;
					}
				}

				SnapshotResult snapshot;
				try
				{
					snapshot = CaptureCore(format, resolution, greyScale, saveToFile, view, up);
				}
				catch (Exception ex) when (doc is not null)
				{
					// Снимок упал — видимость всё равно возвращается.
					var error = Unhide(ref doc);
					if (error is null) throw;
					throw new InvalidOperationException($"{ex.Message} ({error})", ex);
				}

				if (doc is not null)
				{
					// On success an unhide failure does not discard the image; it is appended to
					// any existing warning instead.
					var warning = Unhide(ref doc);
					if (warning is not null)
						snapshot = snapshot with
						{
							Warning = snapshot.Warning is null ? warning : $"{snapshot.Warning} {warning}",
						};
				}

				return snapshot;
			}
			finally
			{
				// Reached with doc non-null only when CaptureCore threw and the filtered catch did
				// not run; Unhide nulls doc, so the catch and success paths never restore twice.
				if (doc is not null) Unhide(ref doc);
				// active is released on every path, including when hideAuxiliary is false and it
				// stays null.
				ComHelper.Release(active);
			}
		}, ct);

	/// <summary>Возвращает видимость вспомогательной геометрии. Null — вернули.</summary>
	private static string? Unhide(ref KompasAPI7.IKompasDocument3D? doc)
	{
		var d = doc;
		// Clearing the caller's reference before acting makes any later call a no-op, even if
		// setting visibility throws.
		doc = null; // повторный Unhide (успешный путь + finally) не имеет смысла
		if (d is null) return null;
		try
		{
			d.HideAllAuxiliaryGeom = false;
			return null;
		}
		catch (Exception ex)
		{
			return $"Вспомогательную геометрию, скрытую на время снимка, вернуть не удалось — " +
				$"в документе она осталась скрытой ({ex.Message}).";
		}
	}

	/// <summary>
	/// Ракурс вида модели — через коллекцию ksViewProjectionCollection:
	/// ищется проекция нужного типа, масштаб «-1» вписывает модель в окно,
	/// SetCurrent делает вид текущим.
	/// </summary>
	private static void ApplyView(Kompas6API5.ksDocument3D doc3d, SnapshotView view)
	{
		if (view == SnapshotView.Current) return;

		object? projections = null;
		try
		{
			projections = doc3d.GetViewProjectionCollection();
			if (projections is not Kompas6API5.ksViewProjectionCollection collection)
				throw new InvalidOperationException(
					"GetViewProjectionCollection() вернул не ksViewProjectionCollection.");

			// SnapshotView values other than Current are assumed to equal the document's
			// projection type codes.
			var type = (int)view;
			var count = collection.GetCount();
			for (var i = 0; i < count; i++)
			{
				object? raw = null;
				try
				{
					raw = collection.GetByIndex(i);
					if (raw is not Kompas6API5.ksViewProjection projection) continue;
					if (projection.GetViewProjectonType() != type) continue;
					// Масштаб -1 — вид максимально вписывается в габарит.
					projection.scale = -1;
					// SetCurrent may return false while the projection still became current, so
					// IsCurrent is checked before failing.
					if (!projection.SetCurrent() && !ComHelper.SafeBool(projection.IsCurrent))
						throw new InvalidOperationException(
							$"Не удалось развернуть модель в вид {view}: SetCurrent() вернул FALSE, " +
							"и проекция не стала текущей.");
					// Повернули — заполняем окно целиком.
					doc3d.ZoomPrevNextOrAll(2);
					return;
				}
				finally
				{
					// Each enumerated projection is released, including the matched one after
					// return.
					ComHelper.Release(raw);
				}
			}

			// Reached only when no projection of the requested type exists among count entries.
			throw new InvalidOperationException(
				$"В документе нет проекции для вида {view} (перебрано {count}).");
		}
		finally
		{
			ComHelper.Release(projections);
		}
	}

	/// <summary>
	/// Разворот в ракурс и снимок. С «вверх» ракурс задаёт временная
	/// пользовательская проекция; после снимка она удаляется, а если удалить
	/// не удалось — об этом говорит предупреждение.
	/// </summary>
	private SnapshotResult CaptureCore(
		RasterImageFormat format,
		int resolution,
		bool greyScale,
		string? saveToFile,
		SnapshotView view,
		SnapshotUp up)
	{
		// up is rejected with Current because a user projection matrix needs a named view to
		// rotate.
		if (up != SnapshotUp.Default && view == SnapshotView.Current)
			throw new ArgumentException(
				"up задаёт «вверх» для именованного ракурса: укажите view (например iso), " +
				"current снимает окно как повёрнуто и от up не зависит.",
				nameof(up));

		var active = _session.Kompas.ActiveDocument3D()
			as Kompas6API5.ksDocument3D
			?? throw new InvalidOperationException(
				"Нет активного 3D-документа для снимка. model_snapshot снимает ТОЛЬКО деталь или сборку; " +
				"активный документ, похоже, плоский (чертёж/фрагмент) — его картинку делает drawing_export_image, " +
				"а состав показывает describe_drawing.");

		// The temporary projection is added before the try, so a failure in AddUserProjection
		// leaves nothing to remove.
		var projectionName = up == SnapshotUp.Default
			? null
			: AddUserProjection(active, SnapshotUps.ToMatrix(view, up));

		SnapshotResult snapshot;
		try
		{
			if (projectionName is null)
				ApplyView(active, view);
			else
				ActivateUserProjection(active, projectionName);

			snapshot = Render(active, format, resolution, greyScale, saveToFile, view, up);

			// Reading reference failing is not fatal; 0 is reported instead.
			int reference;
			try { reference = active.reference; }
			catch (Exception) { reference = 0; }
			snapshot = snapshot with { DocumentRef = reference };
		}
		catch (Exception ex)
		{
			// Снимок упал — временная проекция всё равно удаляется.
			var reason = projectionName is null ? null : RemoveUserProjection(active, projectionName);
			if (reason is null) throw;
			throw new InvalidOperationException(
				$"{ex.Message} ({SnapshotText.LeftoverProjection(projectionName!, reason)})", ex);
		}

		if (projectionName is null) return snapshot;

		// Removal runs after rendering on success; a leftover only replaces Warning, the image is
		// still returned.
		var leftover = RemoveUserProjection(active, projectionName);
		return leftover is null
			? snapshot
			: snapshot with { Warning = SnapshotText.LeftoverProjection(projectionName, leftover) };
	}

	/// <summary>Добавляет временную проекцию с матрицей ракурса; возвращает её имя.</summary>
	private static string AddUserProjection(Kompas6API5.ksDocument3D doc3d, double[] matrix)
	{
		object? projections = null;
		object? raw = null;
		try
		{
			projections = doc3d.GetViewProjectionCollection();
			if (projections is not Kompas6API5.ksViewProjectionCollection collection)
				throw new InvalidOperationException(
					"GetViewProjectionCollection() вернул не ksViewProjectionCollection.");

			raw = collection.NewViewProjection();
			if (raw is not Kompas6API5.ksViewProjection projection)
				throw new InvalidOperationException("NewViewProjection() вернул не ksViewProjection.");

			if (!projection.SetMatrix3D(matrix))
				throw new InvalidOperationException(
					"КОМПАС не принял матрицу проекции (SetMatrix3D вернул FALSE).");

			// A GUID suffix keeps the name unique, so GetByName and DetachByName match only this
			// call's projection.
			var name = $"kompas-mcp-up-{Guid.NewGuid():N}";
			projection.name = name;
			if (!collection.Add(projection))
				throw new InvalidOperationException(
					"КОМПАС не добавил пользовательскую проекцию (Add вернул FALSE).");

			return name;
		}
		finally
		{
			ComHelper.Release(raw);
			ComHelper.Release(projections);
		}
	}

	/// <summary>Делает временную проекцию текущей и вписывает модель в окно.</summary>
	private static void ActivateUserProjection(Kompas6API5.ksDocument3D doc3d, string name)
	{
		object? projections = null;
		object? raw = null;
		try
		{
			projections = doc3d.GetViewProjectionCollection();
			// The cast is unchecked here; AddUserProjection already proved the collection type for
			// this document.
			raw = ((Kompas6API5.ksViewProjectionCollection)projections).GetByName(name, true, false);
			if (raw is not Kompas6API5.ksViewProjection projection)
				throw new InvalidOperationException("Пользовательская проекция не найдена после добавления.");

			projection.scale = -1;
			if (!projection.SetCurrent() && !ComHelper.SafeBool(projection.IsCurrent))
				throw new InvalidOperationException("Пользовательская проекция не стала текущей.");

			doc3d.ZoomPrevNextOrAll(2);
		}
		finally
		{
			ComHelper.Release(raw);
			ComHelper.Release(projections);
		}
	}

	/// <summary>Удаляет временную проекцию. Null — удалена; иначе причина.</summary>
	private static string? RemoveUserProjection(Kompas6API5.ksDocument3D doc3d, string name)
	{
		object? projections = null;
		object? raw = null;
		try
		{
			projections = doc3d.GetViewProjectionCollection();
			if (projections is not Kompas6API5.ksViewProjectionCollection collection)
				return "коллекция проекций недоступна";

			// Success is judged by whether the name still resolves afterwards, not by
			// DetachByName's return value.
			var detached = collection.DetachByName(name);
			raw = collection.GetByName(name, true, false);
			return raw is null
				? null
				: "DetachByName вернул " + (detached ? "TRUE" : "FALSE") + ", проекция на месте";
		}
		catch (Exception ex)
		{
			// Errors are returned as text, never thrown, so cleanup cannot mask the capture's own
			// exception.
			return ex.Message;
		}
		finally
		{
			ComHelper.Release(raw);
			ComHelper.Release(projections);
		}
	}

	/// <summary>Растр по уже выставленной на окно ориентации.</summary>
	private static SnapshotResult Render(
		Kompas6API5.ksDocument3D doc3d,
		RasterImageFormat format,
		int resolution,
		bool greyScale,
		string? saveToFile,
		SnapshotView view,
		SnapshotUp up)
	{
		var parameters = doc3d.RasterFormatParam()
			as Kompas6API5.ksRasterFormatParam
			?? throw new InvalidOperationException("Не удалось получить ksRasterFormatParam.");
		// Init resets every field before the explicit settings below are applied.
		parameters.Init();
		parameters.format = (short)format;
		parameters.colorBPP = 24;
		parameters.colorType = 3;          // цвет как в окне
		parameters.extResolution = resolution;
		parameters.greyScale = greyScale;
		parameters.onlyThinLine = false;
		parameters.returnResultAsArrayBytes = false;

		var savePath = saveToFile is null
			? Path.Combine(
				Path.GetTempPath(),
				$"kompas-snap-{Guid.NewGuid():N}.{RasterImageFormats.FileExtension(format)}")
			: OutputPath.Prepare(saveToFile, nameof(saveToFile));
		// Only a caller-given path is kept; the temp file is always deleted in finally, even when
		// rendering fails.
		var keepFile = saveToFile is not null;

		try
		{
			if (!doc3d.SaveAsToRasterFormat(savePath, parameters))
				throw new InvalidOperationException("SaveAsToRasterFormat вернул FALSE (рендер не удался).");
			// A true result alone is not trusted: the file must exist and be non-empty.
			if (!File.Exists(savePath))
				throw new InvalidOperationException("Файл снимка не создан.");

			var bytes = File.ReadAllBytes(savePath);
			if (bytes.Length == 0)
				throw new InvalidOperationException("Снимок пуст.");

			return new SnapshotResult
			{
				Bytes = bytes,
				Format = format,
				View = view,
				Up = up,
				SavedTo = keepFile ? savePath : null,
			};
		}
		finally
		{
			if (!keepFile && File.Exists(savePath))
			{
				try { File.Delete(savePath); }
				catch
				{  // временный файл — в системном temp,
					// чужой проект ничем не замусоривается
				}
			}
		}
	}
}

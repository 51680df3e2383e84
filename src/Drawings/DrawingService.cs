using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Kompas6API5;
using Kompas6Constants;
using KompasAPI7;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas.Mcp.Core.Vision;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Сборка и оформление чертежа: стандартные и произвольные виды детали, разрезы,
/// формат листа, основная надпись, размеры, обозначения, технические требования,
/// перемещение и удаление объектов, вывод в растр.
/// </summary>
/// <remarks>
/// Все операции выполняются в потоке STA через <see cref="KompasDispatcher" />.
/// Виды ассоциативные: привязаны к файлу детали.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class DrawingService
{
	// Допуск совпадения центра и радиуса окружности/дуги вида с запрошенными, мм.
	private const double CircleMatchToleranceMm = 1.0;

	/// <summary>
	/// Номер вида «первый несистемный (главный) вид». 0 — системный вид листа.
	/// </summary>
	public const int MainViewNumber = -1;

	/// <summary>
	/// This gap is passed to AddStandartViews for both directions.
	/// </summary>
	private const double GapMm = 20.0; // зазор между стандартными видами, мм

	private readonly KompasSession _session;
	private readonly KompasDispatcher _dispatcher;

	/// <summary>
	/// Создаёт сервис сборки чертежа.
	/// </summary>
	public DrawingService(KompasSession session, KompasDispatcher dispatcher)
	{
		// The session provides the API7 application and the API5 object. Both are used, depending
		// on the operation.
		_session = session ?? throw new ArgumentNullException(nameof(session));
		// Every public method runs its COM work through this dispatcher.
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
	}

	/// <summary>
	/// Создаёт стандартные виды детали на активном чертеже (<c>IViews.AddStandartViews</c>).
	/// </summary>
	/// <param name="partFilePath">Путь к файлу детали (<c>.m3d</c>).</param>
	/// <param name="scale">Масштаб видов; больше нуля и конечный.</param>
	/// <param name="x">Координата X привязки, мм.</param>
	/// <param name="y">Координата Y привязки, мм.</param>
	/// <param name="projections">
	/// Какие проекции создать; <see langword="null" /> — стандартный набор
	/// <see cref="ViewProjections.Standard" />.
	/// </param>
	/// <param name="mainOrientation">
	/// Имя ориентации главного вида (<see cref="ModelOrientations" />) либо
	/// <see langword="null" /> — ориентация по умолчанию.
	/// </param>
	/// <param name="hiddenLines">Показывать невидимые линии на созданных видах.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Созданные виды (<see cref="DrawingViewsResult" />).</returns>
	public Task<DrawingViewsResult> CreateStandardViewsAsync(
		string partFilePath,
		double scale,
		double x,
		double y,
		IReadOnlyList<ViewProjection>? projections = null,
		string? mainOrientation = null,
		bool hiddenLines = false,
		CancellationToken ct = default)
	{
		// A null projection list falls back to the standard set. The orientation name is converted
		// before it reaches the STA thread.
		return _dispatcher.InvokeAsync(
			() => CreateStandardViewsCore(partFilePath, scale, x, y, projections ?? ViewProjections.Standard, ModelOrientations.ToKompas(mainOrientation), hiddenLines), ct);
	}

	/// <summary>
	/// Читает текст графы основной надписи листа оформления <paramref name="sheetNumber" />.
	/// </summary>
	/// <param name="columnId">Номер графы основной надписи (1-базовый).</param>
	/// <param name="sheetNumber">Номер листа оформления (1-базовый).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Текст графы; пустая графа — пустая строка.</returns>
	public Task<string> ReadStampCellAsync(int columnId, int sheetNumber = 1, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
			IStamp stamp = RequireStamp(sheetNumber);
			try
			{
				return ReadStampCell(stamp, columnId);
			}
			finally
			{
				ComHelper.Release(stamp);
			}
		}, ct);
	}

	/// <summary>Текст графы основной надписи (<see cref="RequireStampCell" />).</summary>
	private static string ReadStampCell(IStamp stamp, int columnId)
	{
		IText cell = RequireStampCell(stamp, columnId);
		try
		{
			return cell.Str ?? string.Empty;
		}
		finally
		{
			ComHelper.Release(cell);
		}
	}

	/// <summary>Графа основной надписи <c>columnId</c>.</summary>
	/// <param name="stamp">Основная надпись листа.</param>
	/// <param name="columnId">Номер графы основной надписи (1-базовый).</param>
	/// <exception cref="ArgumentOutOfRangeException">Отрицательный или нулевой номер.</exception>
	/// <exception cref="InvalidOperationException">Графа недоступна (<c>Text[]</c> → null).</exception>
	/// <returns>Графа основной надписи; освобождает вызывающий.</returns>
	private static IText RequireStampCell(IStamp stamp, int columnId)
	{
		// Columns are numbered from 1, so 0 and negative numbers are rejected before the stamp is
		// queried.
		if (columnId <= 0)
			throw new ArgumentOutOfRangeException(nameof(columnId), "Номер графы основной надписи должен быть > 0.");

		// get_Text returns null for a column the stamp does not have. That case becomes an error
		// naming the column, not a null cell.
		return stamp.get_Text(columnId) ?? throw new InvalidOperationException($"Графа {columnId} основной надписи недоступна (Text[{columnId}] == null).");
	}

	/// <summary>
	/// Лист оформления активного чертежа по номеру (<c>ILayoutSheets.get_ItemByNumber</c>).
	/// </summary>
	/// <param name="sheetNumber">Номер листа оформления (1-базовый).</param>
	/// <param name="sheetCount">Число листов оформления чертежа.</param>
	/// <exception cref="InvalidOperationException">Нет листа с таким номером либо чертёж недоступен.</exception>
	/// <returns>Лист оформления; освобождает вызывающий.</returns>
	private ILayoutSheet RequireLayoutSheet(int sheetNumber, out int sheetCount)
	{
		DrawingValidation.RequireSheetNumber(sheetNumber);
		object? doc = null;
		object? sheets = null;
		try
		{
			doc = RequireActiveDrawing();
			IKompasDocument2D drawing = (IKompasDocument2D)doc;
			sheets = drawing.LayoutSheets ?? throw new InvalidOperationException("Не удалось получить листы оформления чертежа.");

			ILayoutSheets typed = (ILayoutSheets)sheets;
			sheetCount = typed.Count;
			// get_ItemByNumber takes the sheet number as given, counting from 1, and returns null
			// when there is no such sheet.
			return typed.get_ItemByNumber(sheetNumber)
				?? throw new InvalidOperationException($"На чертеже нет листа оформления #{sheetNumber}.");
		}
		finally
		{
			ComHelper.Release(sheets);
			ComHelper.Release(doc);
		}
	}

	/// <summary>
	/// Задаёт формат листа оформления и после перестроения (<c>Update</c>) читает
	/// фактический формат, размеры и ориентацию.
	/// </summary>
	/// <param name="format">Формат листа; <see cref="PaperFormat.User" /> — произвольный.</param>
	/// <param name="landscape">Альбомная ориентация (для стандартных форматов).</param>
	/// <param name="width">Ширина листа, мм (для <see cref="PaperFormat.User" />).</param>
	/// <param name="height">Высота листа, мм (для <see cref="PaperFormat.User" />).</param>
	/// <param name="sheetNumber">Номер листа оформления (1-базовый).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Заданный формат листа (<see cref="SheetFormatResult" />).</returns>
	public Task<SheetFormatResult> SetSheetFormatAsync(
		PaperFormat format,
		bool landscape,
		double width,
		double height,
		int sheetNumber = 1,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => SetSheetFormatCore(format, landscape, width, height, sheetNumber), ct);
	}

	/// <summary>
	/// Ядро <see cref="SetSheetFormatAsync" />: задаёт формат листа оформления с номером
	/// <paramref name="sheetNumber" />.
	/// </summary>
	private SheetFormatResult SetSheetFormatCore(
		PaperFormat format,
		bool landscape,
		double width,
		double height,
		int sheetNumber)
	{
		DrawingValidation.ValidateFormatDimensions(format, width, height);
		ILayoutSheet sheet = RequireLayoutSheet(sheetNumber, out int sheetCount);
		try
		{
			return ApplyFormat(sheet, format, landscape, width, height) with { SheetNumber = sheetNumber, SheetCount = sheetCount };
		}
		finally
		{
			ComHelper.Release(sheet);
		}
	}

	/// <summary>
	/// Задание формата листа оформления (<c>ILayoutSheet.Format</c> →
	/// <c>ISheetFormat.Format</c>/<c>VerticalOrientation</c>/<c>FormatWidth</c>/
	/// <c>FormatHeight</c>), перестроение (<c>Update</c>) и чтение результата.
	/// </summary>
	internal static SheetFormatResult ApplyFormat(
		ILayoutSheet sheet, PaperFormat format, bool landscape, double width, double height)
	{
		object? fmtObj = null;
		object? appliedObj = null;
		try
		{
			// The format object is cast to the SheetFormat class and used through ISheetFormat for
			// writing. After Update it is read again from the sheet.
			fmtObj = sheet.Format ?? throw new InvalidOperationException("У листа недоступен формат (Format == null).");
			var fmt = (SheetFormat)fmtObj;
			fmt.Format = PaperFormats.ToKompas(format);

			// Width and height are written only for a user-defined format. Standard formats take
			// only the orientation, and a user format never receives it.
			if (format == PaperFormat.User)
			{
				fmt.FormatWidth = width;
				fmt.FormatHeight = height;
			}
			else
			{
				// SheetFormat.VerticalOrientation: False — альбомный, True — книжный.
				fmt.VerticalOrientation = !landscape;
			}

			if (!sheet.Update())
				throw new InvalidOperationException("ILayoutSheet.Update вернул FALSE — формат листа не задан.");

			// После Update формат перечитывается заново.
			appliedObj = sheet.Format ?? throw new InvalidOperationException("Формат листа недоступен после Update (Format == null).");
			var applied = (SheetFormat)appliedObj;
			return new SheetFormatResult
			{
				Format = PaperFormats.FromKompas(applied.Format).ToString(),
				Width = applied.FormatWidth,
				Height = applied.FormatHeight,
				Landscape = !applied.VerticalOrientation
			};
		}
		finally
		{
			ComHelper.Release(appliedObj);
			ComHelper.Release(fmtObj);
		}
	}

	/// <summary>
	/// Проставляет линейный размер на виде (<c>ILineDimensions.Add()</c> + свойства
	/// <c>ILineDimension</c>, <c>AutoNominalValue=true</c>), затем оформляет текст
	/// размера через <see cref="DimensionTextWriter" />.
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="x1">Координата X первой точки, мм (СК вида).</param>
	/// <param name="y1">Координата Y первой точки, мм (СК вида).</param>
	/// <param name="x2">Координата X второй точки, мм (СК вида).</param>
	/// <param name="y2">Координата Y второй точки, мм (СК вида).</param>
	/// <param name="x3">Координата X точки на размерной линии, мм (СК вида).</param>
	/// <param name="y3">Координата Y точки на размерной линии, мм (СК вида).</param>
	/// <param name="orientation">Ориентация размера.</param>
	/// <param name="text">Оформление текста размера.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Построенный размер (<see cref="DrawingDimensionResult" />).</returns>
	/// <exception cref="InvalidOperationException">
	/// Нет активного чертежа или вида; размер не построен; измерено нулевое значение
	/// (ориентация несовместима с точками).
	/// </exception>
	public Task<DrawingDimensionResult> AddLinearDimensionAsync(
		int viewNumber,
		double x1,
		double y1,
		double x2,
		double y2,
		double x3,
		double y3,
		DimensionOrientation orientation,
		DimensionTextOptions? text = null,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => AddLinearDimensionCore(viewNumber, x1, y1, x2, y2, x3, y3, orientation, text ?? DimensionTextOptions.Empty), ct);
	}

	/// <summary>Ядро <see cref="AddLinearDimensionAsync" />: линейный размер + оформление текста.</summary>
	private DrawingDimensionResult AddLinearDimensionCore(
		int viewNumber,
		double x1,
		double y1,
		double x2,
		double y2,
		double x3,
		double y3,
		DimensionOrientation orientation,
		DimensionTextOptions text)
	{
		DrawingValidation.RequireFiniteCoords(x1, y1, x2, y2, x3, y3);
		DrawingValidation.RequireDistinctPoints(x1, y1, x2, y2);

		(IView view, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);

		LineDimension? dim = symbols.LineDimensions?.Add()
		                     ?? throw new InvalidOperationException("LineDimensions.Add вернул null.");

		try
		{
			dim.X1 = x1;
			dim.Y1 = y1;
			dim.X2 = x2;
			dim.Y2 = y2;
			dim.X3 = x3;
			dim.Y3 = y3;
			dim.Orientation = DimensionOrientations.ToKompas(orientation);

			var dimText = (IDimensionText)dim;
			// AutoNominalValue is set before Update, so NominalValue afterwards is the measured
			// length and not text entered by hand.
			dimText.AutoNominalValue = true;

			if (!dim.Update())
				throw new InvalidOperationException("ILineDimension.Update вернул FALSE — размер не построен.");

			if (!dim.Valid)
				throw new InvalidOperationException("Размер построен невалидным (проверьте точки/ориентацию).");

			// A zero reading means the orientation measures along an axis on which the two points
			// coincide. Example: horizontal for (10, 0) and (10, 20) gives 0.
			double measure = dimText.NominalValue;
			if (Math.Abs(measure) < 1e-6)
			{
				throw new InvalidOperationException(
					"Размер измерил нулевое значение — выбранная ориентация несовместима с точками (например, horizontal для точек на одной вертикали; используйте vertical/parallel).");
			}

			return Decorate(dim, measure, view.Number, text, associated: false);
		}
		catch
		{
			// Every failure after Add deletes the new dimension. Errors from Delete itself are
			// ignored, so the original exception is thrown.
			try { dim.Delete(); } catch { /* best-effort */ }
			throw;
		}
	}

	/// <summary>Оформление построенного размера: текст (<see cref="DimensionTextWriter" />) + чтение обратно.</summary>
	/// <param name="dim">Построенный размер (приводится к <c>IDimensionText</c>).</param>
	/// <param name="value">Измеренное номинальное значение.</param>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="text">Оформление текста размера.</param>
	/// <param name="associated">Размер привязан к объекту вида.</param>
	/// <param name="baseAddress">Адрес базового объекта (<c>""</c> для свободного размера).</param>
	/// <exception cref="InvalidOperationException">Оформление не применено.</exception>
	private static DrawingDimensionResult Decorate(
		object dim,
		double value,
		int viewNumber,
		DimensionTextOptions text,
		bool associated,
		string baseAddress = "")
	{
		string toleranceReadBack = "";
		// When no text options are given, the text is not written, Update is not run again, and
		// the read-back stays empty.
		if (!text.IsEmpty)
		{
			if (dim is not IDimensionText dimText)
				throw new InvalidOperationException("Размер не приводится к IDimensionText.");

			DimensionTextWriter.Apply(dimText, text);
			// Update runs a second time so the applied tolerance or prefix takes effect before it
			// is read back.
			if (!((IDrawingObject)dim).Update())
				throw new InvalidOperationException("Update вернул FALSE — оформление текста размера (допуск/приставка) не применено.");
			toleranceReadBack = DimensionTextWriter.ReadBack(dimText);
		}

		return new DrawingDimensionResult
		{
			Value = value,
			ViewNumber = viewNumber,
			ToleranceReadBack = toleranceReadBack,
			TextNote = text.Describe(),
			Associated = associated,
			BaseObjectAddress = baseAddress,
		};
	}

	/// <summary>
	/// Число линейных размеров на виде (<c>ILineDimensions.Count</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число линейных размеров на виде.</returns>
	public Task<int> GetViewLineDimensionCountAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
			(_, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
			// A missing collection counts as zero dimensions, not as an error.
			return symbols.LineDimensions?.Count ?? 0;
		}, ct);
	}

	/// <summary>
	/// Проставляет диаметральный размер. Свободный (<c>associate=false</c>): центр
	/// (<c>xc</c>, <c>yc</c>) и радиус в СК вида. Ассоциативный (<c>associate=true</c>
	/// или задан <paramref name="address" />): базовым объектом становится окружность
	/// или дуга вида.
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="xc">Координата X центра окружности, мм (СК вида).</param>
	/// <param name="yc">Координата Y центра окружности, мм (СК вида).</param>
	/// <param name="radius">Радиус окружности, мм.</param>
	/// <param name="associate">
	/// Искать на виде окружность/дугу с заданными центром и радиусом (допуск 1 мм)
	/// и привязать размер к ней.
	/// </param>
	/// <param name="text">Оформление текста размера.</param>
	/// <param name="address">Явный базовый объект <c>(kind, index)</c>; поиск по геометрии пропускается.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Построенный размер (<see cref="DrawingDimensionResult" />).</returns>
	public Task<DrawingDimensionResult> AddDiametralDimensionAsync(
		int viewNumber,
		double xc,
		double yc,
		double radius,
		bool associate = false,
		DimensionTextOptions? text = null,
		(string Kind, int Index)? address = null,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
		() => AddDiametralDimensionCore(viewNumber, xc, yc, radius, associate, text ?? DimensionTextOptions.Empty, address), ct);
	}

	/// <summary>
	/// Ядро <see cref="AddDiametralDimensionAsync" />: диаметральный размер + оформление текста.
	/// </summary>
	private DrawingDimensionResult AddDiametralDimensionCore(
		int viewNumber,
		double xc,
		double yc,
		double radius,
		bool associate,
		DimensionTextOptions text,
		(string Kind, int Index)? address)
	{
		// An explicit address turns on association even when associate is false.
		bool mustFind = associate || address.HasValue;
		// With an explicit address the centre and radius are not used, so they are not checked.
		if (!address.HasValue)
		{
			DrawingValidation.RequireFiniteCoords(xc, yc);
			DrawingValidation.RequirePositiveRadius(radius);
		}

		IView view;
		ISymbols2DContainer symbols;
		IDrawingObject? baseObject = null;
		string baseAddress = "";
		if (mustFind)
		{
			(view, symbols, IDrawingContainer container) = RequireViewContainers(viewNumber);
			(baseObject, CircleCandidate match) = FindBaseCircularObject(container, xc, yc, radius, address);
			baseAddress = match.Address;
		}
		else
		{
			(view, symbols) = RequireSymbols2DContainer(viewNumber);
		}

		DiametralDimension? dim = symbols.DiametralDimensions?.Add()
		                          ?? throw new InvalidOperationException("DiametralDimensions.Add вернул null.");

		try
		{
			// An associative dimension takes its geometry from the base object. Xc, Yc and Radius
			// are set only for a free dimension.
			if (baseObject is not null)
			{
				dim.BaseObject = baseObject;
			}
			else
			{
				dim.Xc = xc;
				dim.Yc = yc;
				dim.Radius = radius;
			}

			((IDimensionText)dim).AutoNominalValue = true;

			if (!dim.Update())
				throw new InvalidOperationException("IDiametralDimension.Update вернул FALSE — размер не построен.");

			if (!dim.Valid)
				throw new InvalidOperationException("Диаметральный размер построен невалидным.");

			double value = ((IDimensionText)dim).NominalValue;
			// A non-positive or non-finite measured value means the dimension did not measure
			// anything real, and it is deleted.
			if (value <= 0.0 || !double.IsFinite(value))
				throw new InvalidOperationException($"Диаметральный размер измерил некорректное значение ({value}).");

			return Decorate(dim, value, view.Number, text, baseObject is not null, baseAddress);
		}
		catch
		{
			try { dim.Delete(); } catch { /* best-effort */ }
			throw;
		}
	}

	/// <summary>
	/// Число диаметральных размеров на виде (<c>IDiametralDimensions.Count</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число диаметральных размеров на виде.</returns>
	public Task<int> GetViewDiametralDimensionCountAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
		(_, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
		return symbols.DiametralDimensions?.Count ?? 0;
		}, ct);
	}

	/// <summary>
	/// Проставляет радиальный размер — свободный или привязанный к окружности/дуге
	/// вида (см. <see cref="AddDiametralDimensionAsync" />).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="xc">Координата X центра окружности, мм (СК вида).</param>
	/// <param name="yc">Координата Y центра окружности, мм (СК вида).</param>
	/// <param name="radius">Радиус окружности, мм.</param>
	/// <param name="associate">Привязать размер к найденной окружности/дуге вида.</param>
	/// <param name="text">Оформление текста размера.</param>
	/// <param name="address">Явный базовый объект <c>(kind, index)</c>.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Построенный размер (<see cref="DrawingDimensionResult" />).</returns>
	public Task<DrawingDimensionResult> AddRadialDimensionAsync(
		int viewNumber,
		double xc,
		double yc,
		double radius,
		bool associate = false,
		DimensionTextOptions? text = null,
		(string Kind, int Index)? address = null,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
		() => AddRadialDimensionCore(viewNumber, xc, yc, radius, associate, text ?? DimensionTextOptions.Empty, address), ct);
	}

	/// <summary>
	/// Ядро <see cref="AddRadialDimensionAsync" />: радиальный размер + оформление текста.
	/// </summary>
	private DrawingDimensionResult AddRadialDimensionCore(
		int viewNumber,
		double xc,
		double yc,
		double radius,
		bool associate,
		DimensionTextOptions text,
		(string Kind, int Index)? address)
	{
		bool mustFind = associate || address.HasValue;
		// Same as for diametral dimensions: with an explicit address, the centre and radius are
		// neither checked nor used.
		if (!address.HasValue)
		{
			DrawingValidation.RequireFiniteCoords(xc, yc);
			DrawingValidation.RequirePositiveRadius(radius);
		}

		IView view;
		ISymbols2DContainer symbols;
		IDrawingObject? baseObject = null;
		string baseAddress = "";
		if (mustFind)
		{
			(view, symbols, IDrawingContainer container) = RequireViewContainers(viewNumber);
			(baseObject, CircleCandidate match) = FindBaseCircularObject(container, xc, yc, radius, address);
			baseAddress = match.Address;
		}
		else
		{
			(view, symbols) = RequireSymbols2DContainer(viewNumber);
		}

		RadialDimension? dim = symbols.RadialDimensions?.Add()
		                       ?? throw new InvalidOperationException("RadialDimensions.Add вернул null.");

		try
		{
			if (baseObject is not null)
			{
				dim.BaseObject = baseObject;
			}
			else
			{
				dim.Xc = xc;
				dim.Yc = yc;
				dim.Radius = radius;
			}

			// DimensionType is set to true for every radial dimension, whether free or
			// associative.
			dim.DimensionType = true;
			((IDimensionText)dim).AutoNominalValue = true;

			if (!dim.Update())
				throw new InvalidOperationException("IRadialDimension.Update вернул FALSE — размер не построен.");

			if (!dim.Valid)
				throw new InvalidOperationException("Радиальный размер построен невалидным.");

			double value = ((IDimensionText)dim).NominalValue;
			if (value <= 0.0 || !double.IsFinite(value))
				throw new InvalidOperationException($"Радиальный размер измерил некорректное значение ({value}).");

			return Decorate(dim, value, view.Number, text, baseObject is not null, baseAddress);
		}
		catch
		{
			try { dim.Delete(); } catch { /* best-effort */ }
			throw;
		}
	}

	/// <summary>
	/// Число радиальных размеров на виде (<c>IRadialDimensions.Count</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число радиальных размеров на виде.</returns>
	public Task<int> GetViewRadialDimensionCountAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
		(_, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
		return symbols.RadialDimensions?.Count ?? 0;
		}, ct);
	}

	/// <summary>
	/// Проставляет свободный угловой размер: вершина (<c>xc</c>, <c>yc</c>), точки на
	/// сторонах (<c>x1</c>/<c>y1</c>, <c>x2</c>/<c>y2</c>) и положение размерной дуги
	/// (<c>x3</c>/<c>y3</c>), всё в СК вида.
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="xc">Координата X вершины угла, мм (СК вида).</param>
	/// <param name="yc">Координата Y вершины угла, мм (СК вида).</param>
	/// <param name="x1">Координата X точки первой стороны, мм (СК вида).</param>
	/// <param name="y1">Координата Y точки первой стороны, мм (СК вида).</param>
	/// <param name="x2">Координата X точки второй стороны, мм (СК вида).</param>
	/// <param name="y2">Координата Y точки второй стороны, мм (СК вида).</param>
	/// <param name="x3">Координата X положения размерной дуги, мм (СК вида).</param>
	/// <param name="y3">Координата Y положения размерной дуги, мм (СК вида).</param>
	/// <param name="angleType">Тип углового размера (<c>IAngleDimension.DimensionType</c>).</param>
	/// <param name="text">Оформление текста размера.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Построенный размер (<see cref="DrawingDimensionResult" />).</returns>
	public Task<DrawingDimensionResult> AddAngularDimensionAsync(
		int viewNumber,
		double xc,
		double yc,
		double x1,
		double y1,
		double x2,
		double y2,
		double x3,
		double y3,
		AngleDimensionType angleType,
		DimensionTextOptions? text = null,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => AddAngularDimensionCore(viewNumber, xc, yc, x1, y1, x2, y2, x3, y3,
				angleType, text ?? DimensionTextOptions.Empty), ct);
	}

	/// <summary>Ядро <see cref="AddAngularDimensionAsync" />: угловой размер + оформление текста.</summary>
	private DrawingDimensionResult AddAngularDimensionCore(
		int viewNumber,
		double xc,
		double yc,
		double x1,
		double y1,
		double x2,
		double y2,
		double x3,
		double y3,
		AngleDimensionType angleType,
		DimensionTextOptions text)
	{
		DrawingValidation.RequireFiniteCoords(xc, yc, x1, y1, x2, y2, x3, y3);
		// The vertex must differ from each side point and from the arc position, and the two side
		// points must differ from each other. Otherwise the angle is not defined.
		DrawingValidation.RequireDistinctPoints(xc, yc, x1, y1);
		DrawingValidation.RequireDistinctPoints(xc, yc, x2, y2);
		DrawingValidation.RequireDistinctPoints(xc, yc, x3, y3);
		DrawingValidation.RequireDistinctPoints(x1, y1, x2, y2);

		(IView view, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);

		IAngleDimension? dim = symbols.AngleDimensions?.Add(DrawingObjectTypeEnum.ksDrADimension)
		                       ?? throw new InvalidOperationException(
			                       "AngleDimensions.Add вернул null.");

		try
		{
			dim.Xc = xc;
			dim.Yc = yc;
			dim.X1 = x1;
			dim.Y1 = y1;
			dim.X2 = x2;
			dim.Y2 = y2;
			dim.X3 = x3;
			dim.Y3 = y3;
			dim.DimensionType = AngleDimensionTypes.ToKompas(angleType);
			((IDimensionText)dim).AutoNominalValue = true;

			if (!dim.Update())
				throw new InvalidOperationException("IAngleDimension.Update вернул FALSE — размер не построен.");

			if (!dim.Valid)
				throw new InvalidOperationException("Угловой размер построен невалидным.");

			double value = ((IDimensionText)dim).NominalValue;
			// A zero or non-finite angle means the two rays point the same way, and the dimension
			// is deleted.
			if (value <= 0.0 || !double.IsFinite(value))
			{
				throw new InvalidOperationException(
					$"Угловой размер измерил некорректное значение ({value}°) — стороны коллинеарны " +
					"(лучи (xc,yc)→(x1,y1) и (xc,yc)→(x2,y2) сонаправлены).");
			}

			return Decorate(dim, value, view.Number, text, associated: false);
		}
		catch
		{
			try { dim.Delete(); } catch { /* best-effort */ }
			throw;
		}
	}

	/// <summary>
	/// Число угловых размеров на виде (<c>IAngleDimensions.Count</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число угловых размеров на виде.</returns>
	public Task<int> GetViewAngularDimensionCountAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
		(_, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
		return symbols.AngleDimensions?.Count ?? 0;
		}, ct);
	}

	/// <summary>
	/// Проставляет обозначение шероховатости поверхности на вид
	/// (<c>Roughs.Add</c> → <c>ShelfX/Y</c>, <c>Angle</c>, <c>IRoughParams.SignType</c>,
	/// <c>RoughParamText.Str</c> → <c>Update</c> → <c>Valid</c> → перечитывание
	/// координат полки).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="x">Координата X полки, мм (СК вида).</param>
	/// <param name="y">Координата Y полки, мм (СК вида).</param>
	/// <param name="value">Значение шероховатости; пустая строка — знак без значения.</param>
	/// <param name="signType">Тип знака шероховатости (<see cref="RoughSignTypes" />).</param>
	/// <param name="angleDeg">Угол наклона обозначения, градусы.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Поставленное обозначение (<see cref="DrawingAnnotationResult" />).</returns>
	public Task<DrawingAnnotationResult> AddRoughAsync(
		int viewNumber,
		double x,
		double y,
		string value,
		RoughSignType signType,
		double angleDeg,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => AddRoughCore(viewNumber, x, y, value, signType, angleDeg), ct);
	}

	private DrawingAnnotationResult AddRoughCore(
		int viewNumber,
		double x,
		double y,
		string value,
		RoughSignType signType,
		double angleDeg)
	{
		DrawingValidation.RequireFiniteCoords(x, y, angleDeg);
		// Values that are blank or only whitespace become an empty string, so a mark with no value
		// is placed. A null value is treated the same way.
		string v = string.IsNullOrWhiteSpace(value) ? string.Empty : value;

		(IView view, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
		Roughs roughs = symbols.Roughs ?? throw new InvalidOperationException("Коллекция Roughs недоступна на виде.");

		Rough? rough = roughs.Add()
		               ?? throw new InvalidOperationException("Roughs.Add вернул null.");
		try
		{
			rough.ShelfX = x;
			rough.ShelfY = y;
			rough.Angle = angleDeg;
			var prm = rough as IRoughParams
			          ?? throw new InvalidOperationException("Знак шероховатости не приводится к IRoughParams.");
			prm.SignType = RoughSignTypes.ToKompas(signType);
			IText text = (IText)(prm.RoughParamText
			             ?? throw new InvalidOperationException("RoughParamText недоступен (текст значения)."));
			text.Str = v;

			if (!rough.Update())
				throw new InvalidOperationException("IRough.Update вернул FALSE — знак не построен.");
			if (!rough.Valid)
				throw new InvalidOperationException("Знак шероховатости построен невалидным.");

			(double rx, double ry) = (rough.ShelfX, rough.ShelfY);
			string mismatch = DrawingValidation.DescribePlacementMismatch("Знак шероховатости", x, y, rx, ry);
			if (mismatch.Length > 0)
				throw new InvalidOperationException(mismatch);

			// The value returned is what the mark holds after Update, not the input string.
			string roughText = ((IText)prm.RoughParamText)?.Str ?? string.Empty;
			return new DrawingAnnotationResult
			{
				Value = roughText,
				ViewNumber = view.Number,
				Placement = (rx, ry)
			};
		}
		catch
		{
			try { rough.Delete(); } catch { /* best-effort */ }
			throw;
		}
	}

	/// <summary>
	/// Число обозначений шероховатости на виде (<c>Roughs.Count</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число обозначений шероховатости на виде.</returns>
	public Task<int> GetViewRoughCountAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
			(_, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
			return symbols.Roughs?.Count ?? 0;
		}, ct);
	}

	/// <summary>
	/// Ставит надпись (текст без выноски) в СК вида (<c>IDrawingTexts.Add</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="x">Координата X точки привязки, мм (СК вида).</param>
	/// <param name="y">Координата Y точки привязки, мм (СК вида).</param>
	/// <param name="text">Текст надписи (обязательный, не пустой).</param>
	/// <param name="angleDeg">Поворот надписи, градусы (0 — горизонтально).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Поставленная надпись (<see cref="DrawingAnnotationResult" />).</returns>
	public Task<DrawingAnnotationResult> AddTextAsync(
		int viewNumber,
		double x,
		double y,
		string text,
		double angleDeg,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => AddTextCore(viewNumber, x, y, text, angleDeg), ct);
	}

	private DrawingAnnotationResult AddTextCore(int viewNumber, double x, double y, string text, double angleDeg)
	{
		DrawingValidation.RequireNonEmptyText(text, nameof(text));
		DrawingValidation.RequireFiniteCoords(x, y, angleDeg);

		(IView view, IDrawingContainer drawing) = RequireDrawingContainer(viewNumber);
		DrawingTexts texts = drawing.DrawingTexts ?? throw new InvalidOperationException("Коллекция DrawingTexts недоступна на виде.");

		DrawingText? drawingText = texts.Add() ?? throw new InvalidOperationException("DrawingTexts.Add вернул null.");

		try
		{
			drawingText.X = x;
			drawingText.Y = y;
			drawingText.Angle = angleDeg;
			var txt = drawingText as IText ?? throw new InvalidOperationException("Надпись не приводится к IText.");
			txt.Str = text;

			if (!drawingText.Update())
				throw new InvalidOperationException("IDrawingText.Update вернул FALSE — надпись не построена.");
			if (!drawingText.Valid)
				throw new InvalidOperationException("Надпись построена невалидной.");

			(double rx, double ry) = (drawingText.X, drawingText.Y);
			string mismatch = DrawingValidation.DescribePlacementMismatch("Надпись", x, y, rx, ry);
			if (mismatch.Length > 0)
				throw new InvalidOperationException(mismatch);

			string placedText = ((IText)drawingText).Str ?? string.Empty;
			return new DrawingAnnotationResult
			{
				Value = placedText,
				ViewNumber = view.Number,
				Placement = (rx, ry)
			};
		}
		catch
		{
			try
			{
				drawingText.Delete();
			}
			catch
			{
			/* best-effort */
			}

			throw;
		}
	}

	/// <summary>
	/// Число надписей на виде (<c>DrawingTexts.Count</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число надписей на виде.</returns>
	public Task<int> GetViewTextCountAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
		(_, IDrawingContainer drawing) = RequireDrawingContainer(viewNumber);
		return drawing.DrawingTexts?.Count ?? 0;
		}, ct);
	}

	/// <summary>
	/// Ставит выноску с текстом на полке (<c>ILeaders.Add</c> →
	/// <c>IBranchs.AddBranchByPoint(0, x, y)</c> + <c>IBranchs.X0/Y0</c> (полка) +
	/// <c>ILeader.TextOnShelf.Str</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="x">Острие выноски, координата X, мм (СК вида).</param>
	/// <param name="y">Острие выноски, координата Y, мм (СК вида).</param>
	/// <param name="textX">Точка полки, координата X, мм (СК вида).</param>
	/// <param name="textY">Точка полки, координата Y, мм (СК вида).</param>
	/// <param name="text">Текст полки выноски (обязательный, не пустой).</param>
	/// <param name="shelfDirection">
	/// Направление полки; <see cref="ShelfDirection.Auto" /> — не задаётся.
	/// </param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Выноска с текстом (<see cref="DrawingAnnotationResult" />).</returns>
	public Task<DrawingAnnotationResult> AddLeaderAsync(
		int viewNumber,
		double x,
		double y,
		double textX,
		double textY,
		string text,
		ShelfDirection shelfDirection,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => AddLeaderCore(viewNumber, x, y, textX, textY, text, shelfDirection), ct);
	}

	private DrawingAnnotationResult AddLeaderCore(
		int viewNumber,
		double x,
		double y,
		double textX,
		double textY,
		string text,
		ShelfDirection shelfDirection)
	{
		DrawingValidation.RequireNonEmptyText(text, nameof(text));
		DrawingValidation.RequireFiniteCoords(x, y, textX, textY);
		// The tip and the shelf must differ, otherwise the leader has no length.
		DrawingValidation.RequireDistinctPoints(x, y, textX, textY);

		(IView view, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
		Leaders leaders = symbols.Leaders ?? throw new InvalidOperationException("Коллекция Leaders недоступна на виде.");

		BaseLeader? leader = leaders.Add(DrawingObjectTypeEnum.ksDrLeader)
		                     ?? throw new InvalidOperationException("Leaders.Add вернул null.");

		try
		{
			IBranchs? branches = leader as IBranchs
			                     ?? throw new InvalidOperationException("Выноска не приводится к IBranchs.");

			// A branch is added at index 0 with the leader's tip, and then the shelf point is set.
			// Both are read back after Update.
			if (!branches.AddBranchByPoint(0, x, y))
				throw new InvalidOperationException("AddBranchByPoint вернул FALSE — ответвление выноски не создано.");
			branches.X0 = textX;
			branches.Y0 = textY;

			var shelf = leader as ILeader
			            ?? throw new InvalidOperationException("Выноска не приводится к ILeader.");
			IText shelfText = (IText)(shelf.TextOnShelf
			                  ?? throw new InvalidOperationException("Текст полки выноски недоступен (TextOnShelf == null)."));
			shelfText.Str = text;
			// Направление полки задаётся только явно.
			if (shelfDirection != ShelfDirection.Auto)
				shelf.ShelfDirection = ShelfDirections.ToKompas(shelfDirection);

			if (!leader.Update())
				throw new InvalidOperationException("ILeader.Update вернул FALSE — выноска не построена.");
			if (!leader.Valid)
				throw new InvalidOperationException("Выноска построена невалидной.");

			double rshelfX = branches.X0;
			double rshelfY = branches.Y0;
			string mismatch = DrawingValidation.DescribePlacementMismatch("Полка выноски", textX, textY, rshelfX, rshelfY);
			if (mismatch.Length > 0)
				throw new InvalidOperationException(mismatch);

			// The tip is read back from branch 0, the only branch added here.
			double rbranchX = branches.get_BranchX(0);
			double rbranchY = branches.get_BranchY(0);
			mismatch = DrawingValidation.DescribePlacementMismatch("Остриё выноски", x, y, rbranchX, rbranchY);
			if (mismatch.Length > 0)
				throw new InvalidOperationException(mismatch);

			string leaderText = ((IText)shelf.TextOnShelf)?.Str ?? string.Empty;
			return new DrawingAnnotationResult
			{
				Value = leaderText,
				ViewNumber = view.Number,
				Placement = (rshelfX, rshelfY)
			};
		}
		catch
		{
			try
			{
				leader.Delete();
			}
			catch
			{
			/* best-effort */
			}

			throw;
		}
	}

	/// <summary>
	/// Число выносок на виде (<c>Leaders.Count</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число выносок на виде.</returns>
	public Task<int> GetViewLeaderCountAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() =>
		{
			(_, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
			return symbols.Leaders?.Count ?? 0;
		}, ct);
	}

	/// <summary>
	/// Задаёт технические требования чертежа; повторный вызов заменяет текст целиком
	/// (<c>ITechnicalDemand.Text</c> + <c>Update</c>).
	/// </summary>
	/// <param name="text">
	/// Технические требования, одна строка — один пункт (<c>"\r\n"</c> нормализуется к <c>"\n"</c>).
	/// </param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Число записанных строк.</returns>
	public Task<int> SetTechnicalRequirementsAsync(string text, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => SetTechnicalRequirementsCore(text), ct);
	}

	/// <summary>Ядро <see cref="SetTechnicalRequirementsAsync" />: запись текста технических требований.</summary>
	/// <exception cref="InvalidOperationException">Текст недоступен либо <c>Update</c> вернул <see langword="false" />.</exception>
	/// <returns>Число строк текста.</returns>
	private int SetTechnicalRequirementsCore(string text)
	{
		DrawingValidation.RequireNonEmptyText(text, nameof(text));
		// CRLF becomes LF so that the line count and the stored text agree on a single line
		// separator.
		string normalized = text.Replace("\r\n", "\n");

		ITechnicalDemand demand = RequireTechnicalDemand();
		object? lineText = null;
		try
		{
			// A Text of null is an error when writing, but ReadTechnicalRequirementsCore treats it
			// as empty text.
			lineText = demand.Text ?? throw new InvalidOperationException("Текст технических требований недоступен (Text == null).");
			((IText)lineText).Str = normalized;
			if (!demand.Update())
				throw new InvalidOperationException("ITechnicalDemand.Update вернул FALSE — требования не заданы.");
		}
		finally
		{
			ComHelper.Release(lineText);
			ComHelper.Release(demand);
		}

		// Lines are counted as read_drawing counts them, without blank lines at the start and end.
		return TechnicalRequirementsText.CountLines(normalized);
	}

	/// <summary>Возвращает текст технических требований чертежа; пустая строка — не заданы.</summary>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Текст технических требований.</returns>
	public Task<string> ReadTechnicalRequirementsAsync(CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(ReadTechnicalRequirementsCore, ct);
	}

	/// <summary>Ядро <see cref="ReadTechnicalRequirementsAsync" />: чтение текста технических требований.</summary>
	/// <returns>Текст технических требований.</returns>
	private string ReadTechnicalRequirementsCore()
	{
		ITechnicalDemand demand = RequireTechnicalDemand();
		object? lineText = null;
		try
		{
			lineText = demand.Text;
			// No requirements, or text that cannot be cast, reads as an empty string.
			return (lineText as IText)?.Str ?? string.Empty;
		}
		finally
		{
			ComHelper.Release(lineText);
			ComHelper.Release(demand);
		}
	}

	/// <summary>
	/// Технические требования активного чертежа (<c>IDrawingDocument.TechnicalDemand</c>).
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Нет активного чертежа, он не приводится к <c>IDrawingDocument</c> либо
	/// <c>TechnicalDemand</c> == null.
	/// </exception>
	/// <returns>Технические требования; освобождает вызывающий.</returns>
	private ITechnicalDemand RequireTechnicalDemand()
	{
		object? doc = null;
		try
		{
			doc = RequireActiveDrawing();
			var drawing = doc as IDrawingDocument
			              ?? throw new InvalidOperationException("Активный чертёж не приводится к IDrawingDocument.");
			return drawing.TechnicalDemand
			       ?? throw new InvalidOperationException("У чертежа недоступны технические требования (TechnicalDemand == null).");
		}
		finally
		{
			ComHelper.Release(doc);
		}
	}

	/// <summary>
	/// Вид с номером <paramref name="viewNumber" /> и его <c>IDrawingContainer</c>.
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Вид не найден (<see cref="FindView" />) либо не приводится к <c>IDrawingContainer</c>.
	/// </exception>
	private (IView View, IDrawingContainer Drawings) RequireDrawingContainer(int viewNumber)
	{
		IView view = FindView(viewNumber);
		var drawing = view as IDrawingContainer
		              ?? throw new InvalidOperationException("Вид не приводится к IDrawingContainer.");
		return (view, drawing);
	}

	/// <summary>
	/// Вид с номером <paramref name="viewNumber" /> и его <c>ISymbols2DContainer</c>.
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Вид не найден (<see cref="FindView" />) либо не приводится к <c>ISymbols2DContainer</c>.
	/// </exception>
	private (IView View, ISymbols2DContainer Symbols) RequireSymbols2DContainer(int viewNumber)
	{
		IView view = FindView(viewNumber);
		var symbols = view as ISymbols2DContainer
		              ?? throw new InvalidOperationException("Вид не приводится к ISymbols2DContainer.");
		return (view, symbols);
	}

	/// <summary>
	/// Вид с номером <paramref name="viewNumber" />, его <c>ISymbols2DContainer</c> и
	/// <c>IDrawingContainer</c>.
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Вид не найден (<see cref="FindView" />) либо не приводится к одному из контейнеров.
	/// </exception>
	private (IView View, ISymbols2DContainer Symbols, IDrawingContainer Drawings) RequireViewContainers(int viewNumber)
	{
		IView view = FindView(viewNumber);
		var symbols = view as ISymbols2DContainer
		              ?? throw new InvalidOperationException("Вид не приводится к ISymbols2DContainer.");
		var drawing = view as IDrawingContainer
		              ?? throw new InvalidOperationException("Вид не приводится к IDrawingContainer.");
		return (view, symbols, drawing);
	}

	/// <summary>
	/// Базовая окружность/дуга вида для ассоциативного размера: по явному адресу
	/// <paramref name="address" /> либо по совпадению центра и радиуса.
	/// </summary>
	/// <param name="drawing">Контейнер объектов вида.</param>
	/// <param name="xc">X-координата центра (СК вида).</param>
	/// <param name="yc">Y-координата центра (СК вида).</param>
	/// <param name="radius">Радиус, мм.</param>
	/// <param name="address">Явный адрес <c>(kind, index)</c>; <see langword="null" /> — поиск по геометрии.</param>
	/// <returns>Базовый объект и его описание с адресом.</returns>
	private static (IDrawingObject BaseObject, CircleCandidate Match) FindBaseCircularObject(
		IDrawingContainer drawing, double xc, double yc, double radius, (string Kind, int Index)? address)
	{
		List<(IDrawingObject, CircleCandidate)> objects = CollectCircularObjects(drawing);
		// Candidates are taken in the same order as objects, so an index chosen among candidates
		// also selects the matching object.
		List<CircleCandidate> candidates = objects.Select(o => o.Item2).ToList();

		int found = address.HasValue
			? CircularObjectMatch.SelectByAddress(candidates, address.Value.Kind, address.Value.Index)
			: CircularObjectMatch.SelectMatchIndex(candidates, xc, yc, radius, CircleMatchToleranceMm);

		// The index returned by the selector is used directly. The selector is expected to throw
		// when nothing matches.
		return objects[found];
	}

	/// <summary>
	/// Собирает окружности и дуги вида (<c>IDrawingContainer.Circles</c> и <c>.Arcs</c>)
	/// с их центрами, радиусами и адресами.
	/// </summary>
	/// <param name="drawing">Контейнер объектов вида.</param>
	/// <returns>Объекты вида и их описания; индекс — 0-базовый номер в своей коллекции.</returns>
	private static List<(IDrawingObject, CircleCandidate)> CollectCircularObjects(IDrawingContainer drawing)
	{
		var found = new List<(IDrawingObject, CircleCandidate)>();

		ICircles? circles = drawing.Circles;
		if (circles is not null)
		{
			for (int i = 0; i < circles.Count; i++)
			{
				// Items that cannot be cast are skipped, but the index i still counts them, so an
				// address stays the item's position in its own collection.
				if (circles[i] is not ICircle circle)
					continue;

				// Circles and arcs are numbered separately. The address kind, "circle" or "arc",
				// tells which collection the index refers to.
				found.Add(((IDrawingObject)circle, new CircleCandidate(circle.Xc, circle.Yc, circle.Radius, "circle", i)));
			}
		}

		IArcs? arcs = drawing.Arcs;
		if (arcs is not null)
		{
			for (int i = 0; i < arcs.Count; i++)
			{
				if (arcs[i] is not IArc arc)
					continue;

				found.Add(((IDrawingObject)arc, new CircleCandidate(arc.Xc, arc.Yc, arc.Radius, "arc", i)));
			}
		}

		return found;
	}

	/// <summary>
	/// Удаляет объект вида по адресу <c>(kind, index)</c>.
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="kind">Тип объекта из <see cref="DrawingObjectKinds" />.</param>
	/// <param name="index">0-базовый индекс объекта в коллекции вида.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Сводка об удалении.</returns>
	public Task<string> DeleteObjectAsync(
		int viewNumber,
		string kind,
		int index,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => DeleteObjectCore(viewNumber, kind, index), ct);
	}

	/// <summary>
	/// Ядро <see cref="DeleteObjectAsync" />: удаление объекта вида.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">Отрицательный индекс или индекс вне диапазона.</exception>
	/// <exception cref="InvalidOperationException"><c>Delete</c> вернул <see langword="false" /> или число объектов не уменьшилось.</exception>
	/// <returns>Сводка об удалении.</returns>
	private string DeleteObjectCore(int viewNumber, string kind, int index)
	{
		DrawingObjectKinds.Kind spec = DrawingObjectKinds.ResolveExactly(kind);

		if (index < 0)
			throw new ArgumentOutOfRangeException(nameof(index), "Индекс объекта должен быть ≥ 0.");

		IView view = FindView(viewNumber);
		object? collection = null;
		object? item = null;
		try
		{
			// The collection is chosen by kind, and its indexes count from 0 within that kind
			// only.
			collection = spec.Collection(view);
			if (collection is not IDrawingObjects typedCollection)
				throw new InvalidOperationException($"На виде {view.Number} нет коллекции объектов типа {spec.Name}.");

			// The count is taken before the index is checked and before Delete, so the same value
			// serves both the range check and the later comparison.
			int before = typedCollection.Count;
			if (index >= before)
				throw new ArgumentOutOfRangeException(nameof(index),
					$"На виде {view.Number} объектов типа {spec.Name}: {before}. " +
					(before == 0 ? "Удалять нечего." : $"Допустимый индекс 0..{before - 1}."));

			item = typedCollection[index]
			       ?? throw new InvalidOperationException($"Объект [{index}] типа {spec.Name} на виде {view.Number} недоступен.");

			// Описание читается до удаления: после Delete свойства объекта недоступны.
			DrawingObjectKinds.Annotation ident = spec.IsAnnotation ? DrawingObjectKinds.Describe(item) : default;

			if (item is not IDrawingObject disposable)
				throw new InvalidOperationException($"Объект [{index}] типа {spec.Name} не приводится к IDrawingObject — удалить нельзя.");
			if (!disposable.Delete())
				throw new InvalidOperationException($"Delete вернул FALSE — объект [{index}] типа {spec.Name} на виде {view.Number} не удалён.");

			// Delete returning true is not taken as proof. The collection count must drop by
			// exactly one, otherwise an error is thrown.
			int after = typedCollection.Count;
			if (after != before - 1)
				throw new InvalidOperationException(
					$"Delete отчитался об удалении, но объектов типа {spec.Name} на виде {view.Number} осталось {after} вместо {before - 1}.");

			string onShelf = ident.Text is { Length: > 0 } value ? " «" + value + "»" : "";
			string at = ident.Anchor is { } anchor
				? $" в ({anchor.Item1.ToString("0.###", CultureInfo.InvariantCulture)}, {anchor.Item2.ToString("0.###", CultureInfo.InvariantCulture)})"
				: "";
			return $"Удалён объект [{index}] типа {spec.Name}{onShelf}{at} на виде {view.Number}; " +
			       $"объектов этого типа осталось {after}.";
		}
		finally
		{
			ComHelper.Release(item);
			ComHelper.Release(collection);
		}
	}

	/// <summary>
	/// Сдвигает объект вида на вектор <c>(dx, dy)</c> в СК вида (API5 <c>ksMoveObj</c>)
	/// и сверяет сдвиг по габариту объекта.
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="kind">Тип объекта из <see cref="DrawingObjectKinds" />.</param>
	/// <param name="index">0-базовый индекс объекта в коллекции вида.</param>
	/// <param name="dx">Сдвиг по X, мм.</param>
	/// <param name="dy">Сдвиг по Y, мм.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Сводка о сдвиге с новым левым-нижним углом габарита.</returns>
	public Task<string> MoveObjectAsync(
		int viewNumber,
		string kind,
		int index,
		double dx,
		double dy,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => MoveObjectCore(viewNumber, kind, index, dx, dy), ct);
	}

	/// <summary>
	/// Ядро <see cref="MoveObjectAsync" />: сдвиг объекта вида на <c>(dx, dy)</c>.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">Отрицательный индекс или индекс вне диапазона.</exception>
	/// <exception cref="ArgumentException">Нулевой сдвиг.</exception>
	/// <exception cref="InvalidOperationException">
	/// Нет ссылки API5, нет активного 2D-документа, <c>ksMoveObj</c> вернул 0 или
	/// габарит после сдвига не совпал с ожидаемым.
	/// </exception>
	private string MoveObjectCore(int viewNumber, string kind, int index, double dx, double dy)
	{
		DrawingObjectKinds.Kind spec = DrawingObjectKinds.ResolveExactly(kind);

		if (index < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(index), "Индекс объекта должен быть ≥ 0.");
		}

		DrawingValidation.RequireFiniteCoords(dx, dy);
		if (dx == 0.0 && dy == 0.0)
		{
			throw new ArgumentException("Сдвиг (dx,dy) нулевой — двигать некуда.", nameof(dx));
		}

		IView view = FindView(viewNumber);

		object? collection = null;
		object? item = null;
		object? doc = null;
		try
		{
			collection = spec.Collection(view);
			if (collection is not IDrawingObjects typedCollection)
				throw new InvalidOperationException($"На виде {view.Number} нет коллекции объектов типа {spec.Name}.");

			int count = typedCollection.Count;
			if (index >= count)
				throw new ArgumentOutOfRangeException(nameof(index),
					$"На виде {view.Number} объектов типа {spec.Name}: {count}. " +
					(count == 0 ? "Двигать нечего." : $"Допустимый индекс 0..{count - 1}."));

			item = typedCollection[index]
			       ?? throw new InvalidOperationException($"Объект [{index}] типа {spec.Name} на виде {view.Number} недоступен.");
			if (item is not IDrawingObject disposable)
				throw new InvalidOperationException($"Объект [{index}] типа {spec.Name} не приводится к IDrawingObject — сдвинуть нельзя.");

			// The description is read before the move because it is used in the summary. It is
			// read for every kind, not only annotations.
			DrawingObjectKinds.Annotation ident = DrawingObjectKinds.Describe(item);

			// A Reference of 0 means the object has no API5 handle, so ksMoveObj would have
			// nothing to act on. This is checked before the document is fetched.
			int pointer = disposable.Reference;
			if (pointer == 0)
			{
				throw new InvalidOperationException($"У объекта [{index}] типа {spec.Name} нет ссылки API5 (Reference == 0) — сдвинуть нечем.");
			}

			doc = _session.Kompas.ActiveDocument2D();
			if (doc is not ksDocument2D api2d)
				throw new InvalidOperationException("Нет активного 2D-документа (API5) — сдвинуть объект нечем.");

			(double X, double Y)? before = ObjectGabarit(item);
			// ksMoveObj takes the API5 object reference, not the API7 object, so the move goes
			// through the API5 document. A return of 0 means the object was not moved. The API7
			// item is kept only to measure its extent before and after the move.
			int move = api2d.ksMoveObj(pointer, dx, dy);
			if (move == 0)
				throw new InvalidOperationException($"ksMoveObj вернул 0 — объект [{index}] типа {spec.Name} не сдвинут.");

			(double X, double Y)? after = ObjectGabarit(item);
			// The move is checked only when both extents were read. If either one is null, the
			// move is reported as done without a measured check, and the summary says so.
			// The extent is on the sheet, the move in the view: on the sheet it is scaled by the view.
			if (before is { } b && after is { } a)
			{
				string mismatch = DrawingValidation.DescribePlacementMismatch(
					$"Объект [{index}] типа {spec.Name}",
					b.X + dx * view.Scale, b.Y + dy * view.Scale,
					a.X, a.Y);
				if (mismatch.Length > 0)
					throw new InvalidOperationException(mismatch + " Сдвиг не применился." + MoveHint(spec.Name));
			}

			string onShelf = ident.Text is { Length: > 0 } value ? " «" + value + "»" : "";
			CultureInfo inv = CultureInfo.InvariantCulture;
			string afterClause = after is { } gabarit
				? $" Новый левый-нижний угол габарита: ({gabarit.X.ToString("0.###", inv)}, {gabarit.Y.ToString("0.###", inv)})."
				: " Габарит объекта не снят (проверить сдвиг замером не удалось).";
			return $"Объект [{index}] типа {spec.Name}{onShelf} на виде {view.Number} сдвинут на " +
			       $"({dx.ToString("0.###", inv)}, {dy.ToString("0.###", inv)}) мм." + afterClause;
		}
		finally
		{
			ComHelper.Release(doc);
			ComHelper.Release(item);
			ComHelper.Release(collection);
		}
	}

	/// <summary>
	/// Подсказка к неудавшемуся сдвигу для диаметрального/радиального размера.
	/// </summary>
	/// <param name="kindName">Имя типа объекта.</param>
	/// <returns>Подсказка либо пустая строка.</returns>
	private static string MoveHint(string kindName) => kindName is "diametralDimension" or "radialDimension"
		? " У АССОЦИАТИВНОГО диаметрального/радиального размера положение задать нельзя: КОМПАС возвращает его на место. Нужен сдвиг — ставьте свободный размер (associate=false, значение из radius) и двигайте его: help(topic=\"drawing-dimensions\")."
		: "";

	/// <summary>
	/// Левый-нижний угол габарита объекта (<c>IKompasDocument2D1.GetObjectsGabarit</c>).
	/// </summary>
	/// <param name="item">Объект чертежа.</param>
	/// <returns>Левый-нижний угол габарита; <see langword="null" /> — габарит не снят.</returns>
	private (double X, double Y)? ObjectGabarit(object item)
	{
		object? doc = null;
		try
		{
			doc = _session.Application.ActiveDocument;
			if (doc is not IKompasDocument2D1 doc2d)
				return null;

			// GetObjectsGabarit takes an array. Here the array holds a single object, and only the
			// lower-left corner (x1, y1) is used.
			if (!doc2d.GetObjectsGabarit(new object[] { item }, out double x1, out double y1, out double x2, out double y2))
				return null;

			// Extents that are not finite or are larger than 1e12 in magnitude are treated as not
			// measured. The application may report such values for an empty extent.
			if (!double.IsFinite(x1) || !double.IsFinite(y1) || Math.Abs(x1) > 1e12 || Math.Abs(y1) > 1e12)
				return null;

			return (x1, y1);
		}
		catch (COMException)
		{
			return null;
		}
		finally
		{
			ComHelper.Release(doc);
		}
	}

	/// <summary>
	/// Вид активного чертежа по номеру: 0 — системный вид листа, отрицательный —
	/// первый несистемный (главный) вид.
	/// </summary>
	/// <exception cref="InvalidOperationException">Вид не найден.</exception>
	private IView FindView(int viewNumber)
	{
		IViews views = RequireActiveDrawingViews();
		var numbers = new List<int>();
		foreach (object item in views)
		{
			if (item is not IView view)
				continue;

			// Every number seen is collected for the error message. When a match is found early,
			// the list stops short, but it is only used when nothing is found.
			numbers.Add(view.Number);
			// A negative number selects the first view whose number is not 0, in the order of the
			// collection. The exact negative value does not matter.
			if (viewNumber < 0)
			{
				if (view.Number == 0)
					continue;

				return view;
			}

			if (view.Number == viewNumber)
				return view;
		}

		// If no view matched a negative number, the drawing has only the system view, and the
		// message says so.
		if (viewNumber < 0)
		{
			throw new InvalidOperationException(
				"На чертеже нет несистемного вида. Сначала создайте виды (drawing_create_standard_views) либо укажите viewNumber=0 — системный вид листа (координаты ЛИСТА).");
		}

		throw new InvalidOperationException(
			$"Вид с номером {viewNumber} не найден на чертеже. Есть виды: {string.Join(", ", numbers)} " +
			"(0 — системный вид листа; -1 — первый несистемный/главный).");
	}

	/// <summary>Ядро <see cref="CreateStandardViewsAsync" />: стандартные виды детали.</summary>
	private DrawingViewsResult CreateStandardViewsCore(
		string partFilePath,
		double scale,
		double x,
		double y,
		IReadOnlyList<ViewProjection> projections,
		string orientationName,
		bool hiddenLines)
	{
		string part = DrawingValidation.NormalizeModelPath(partFilePath);
		DrawingValidation.RequireScale(scale);
		if (!double.IsFinite(x) || !double.IsFinite(y))
		{
			throw new ArgumentException("Координаты привязки вида должны быть конечными числами.");
		}

		if (!File.Exists(part))
		{
			throw new FileNotFoundException("Файл модели не найден: " + part, part);
		}

		// A model file of zero length is rejected before the drawing is touched, so no half-built
		// views are left on the sheet.
		if (new FileInfo(part).Length == 0)
		{
			throw new InvalidOperationException("Файл модели пуст (не сохранён?): " + part);
		}

		IViews views = RequireActiveDrawingViews();
		// There is no list of new views, so the view numbers taken before AddStandartViews are the
		// only way to tell which views were created.
		HashSet<int> before = CollectViewNumbers(views);
		// The same GapMm value is passed for both the horizontal and the vertical gap between the
		// standard views.
		if (!views.AddStandartViews(part, orientationName, ViewProjections.ToKompas(projections), x, y, scale, GapMm, GapMm))
		{
			throw new InvalidOperationException(
				$"AddStandartViews вернул FALSE — виды не созданы (файл модели или ориентация «{orientationName}» " +
				$"недоступны): {part}");
		}

		List<IView> created = CollectNewViews(views, before);
		try
		{
			// The number of new views must equal the number of requested projections. Otherwise
			// everything just created is rolled back in the catch block below.
			if (created.Count != projections.Count)
			{
				throw new InvalidOperationException($"Ожидалось {projections.Count} вида(ов), создано {created.Count}.");
			}

			// If the total object count over all new views is 0, the model did not project. This
			// happens, for example, with an unsaved model.
			if (created.Sum(v => v.ObjectCount) <= 0)
			{
				throw new InvalidOperationException("Стандартные виды созданы, но пусты (модель не спроецировалась). Проверьте файл модели.");
			}

			// With hiddenLines false, ApplyHiddenLines is never called, and HiddenLinesApplied
			// stays false.
			bool hiddenApplied = hiddenLines && ApplyHiddenLines(created);
			return new DrawingViewsResult
			{
				Created = created.Count,
				Total = projections.Count,
				ViewNumbers = created.Select(v => v.Number).ToArray(),
				HiddenLinesRequested = hiddenLines,
				HiddenLinesApplied = hiddenApplied
			};
		}
		catch
		{
			// The rollback deletes only the views found as new. Views that existed before the call
			// are left as they were.
			foreach (IView view in created)
			{
				try { view.Delete(); } catch { /* best-effort */ }
			}

			throw;
		}
	}

	/// <summary>
	/// Включает невидимые линии на ассоциативных видах.
	/// </summary>
	/// <returns><see langword="true" />, если хотя бы на одном виде линии включились.</returns>
	private static bool ApplyHiddenLines(List<IView> views)
	{
		bool applied = false;
		foreach (IView view in views)
		{
			if (view is not IAssociationView associative)
				continue;

			try
			{
				// HiddenLines and HiddenLinesVisible are both set, and then the view is updated
				// and rebuilt. Reading HiddenLines back afterwards shows whether the application
				// kept the setting.
				associative.HiddenLines = true;
				associative.HiddenLinesVisible = true;
				associative.Update();
				associative.Rebuild();
				// A single view that keeps hidden lines is enough to report success for the whole
				// set.
				if (associative.HiddenLines)
					applied = true;
			}
			catch (COMException)
			{
				// Вид без поддержки невидимых линий пропускается.
			}
		}

		return applied;
	}

	/// <summary>
	/// Активный документ-чертёж (<c>IKompasDocument2D</c>).
	/// </summary>
	/// <exception cref="InvalidOperationException">Нет активного документа либо он не чертёж.</exception>
	/// <returns>Активный чертёж; освобождает вызывающий.</returns>
	private IKompasDocument2D RequireActiveDrawing()
	{
		IKompasDocument doc = _session.Application.ActiveDocument
		                      ?? throw new InvalidOperationException("Нет активного документа. Создайте чертёж: document_create drawing.");
		// keep marks ownership passing to the caller. The document is released here only when a
		// check fails.
		bool keep = false;
		try
		{
			if (doc.DocumentType != DocumentTypeEnum.ksDocumentDrawing)
			{
				throw new InvalidOperationException(
					$"Активный документ не является чертежом (тип: {doc.DocumentType}). Создайте чертёж: document_create drawing.");
			}

			if (doc is not IKompasDocument2D drawing)
				throw new InvalidOperationException("Активный документ не приводится к IKompasDocument2D.");

			keep = true;
			return drawing;
		}
		finally
		{
			if (!keep)
				ComHelper.Release(doc);
		}
	}

	/// <summary>
	/// Коллекция видов активного чертежа (<c>IViewsAndLayersManager.Views</c>).
	/// </summary>
	/// <exception cref="InvalidOperationException">Коллекция видов недоступна.</exception>
	private IViews RequireActiveDrawingViews()
	{
		object? doc = null;
		object? manager = null;
		try
		{
			doc = RequireActiveDrawing();
			// The manager is released in the finally block. The views collection it returned is
			// handed to the caller.
			manager = ((IKompasDocument2D)doc).ViewsAndLayersManager;
			Views? views = (manager as IViewsAndLayersManager)?.Views;
			if (views is null)
				throw new InvalidOperationException("Не удалось получить коллекцию видов чертежа.");

			return views;
		}
		finally
		{
			ComHelper.Release(manager);
			ComHelper.Release(doc);
		}
	}

	/// <summary>Номера всех видов коллекции.</summary>
	private static HashSet<int> CollectViewNumbers(IViews views)
	{
		var numbers = new HashSet<int>();
		foreach (object item in views)
		{
			if (item is IView view)
				numbers.Add(view.Number);
		}

		return numbers;
	}

	/// <summary>Виды коллекции, номеров которых нет в <paramref name="beforeNumbers" />.</summary>
	private static List<IView> CollectNewViews(IViews views, HashSet<int> beforeNumbers)
	{
		var created = new List<IView>();
		foreach (object item in views)
		{
			if (item is IView view && !beforeNumbers.Contains(view.Number))
				created.Add(view);
		}

		return created;
	}

	/// <summary>
	/// Строит линию разреза на базовом ассоциативном виде и вид-разрез (сечение) по ней.
	/// </summary>
	/// <param name="baseViewNumber">Номер базового вида.</param>
	/// <param name="x1">X первой точки линии разреза, мм (СК базового вида).</param>
	/// <param name="y1">Y первой точки линии разреза, мм (СК базового вида).</param>
	/// <param name="x2">X второй точки линии разреза, мм (СК базового вида).</param>
	/// <param name="y2">Y второй точки линии разреза, мм (СК базового вида).</param>
	/// <param name="label">Буквенное обозначение разреза.</param>
	/// <param name="kind">Разрез или сечение.</param>
	/// <param name="x">X точки привязки вида-разреза, мм (СК листа).</param>
	/// <param name="y">Y точки привязки вида-разреза, мм (СК листа).</param>
	/// <param name="arrowSide">Сторона стрелок линии разреза.</param>
	/// <param name="scale">Масштаб вида-разреза; 0 — масштаб базового вида.</param>
	/// <param name="points">Точки ломаной линии разреза (если заданы).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Созданный вид-разрез (<see cref="SectionViewResult" />).</returns>
	public Task<SectionViewResult> AddSectionViewAsync(
		int baseViewNumber,
		double x1,
		double y1,
		double x2,
		double y2,
		string label,
		SectionKind kind,
		double x,
		double y,
		ArrowSide arrowSide = ArrowSide.Left,
		double scale = 0.0,
		IReadOnlyList<double>? points = null,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => AddSectionViewCore(baseViewNumber, x1, y1, x2, y2, label, kind, x, y, arrowSide, scale, points), ct);
	}

	private SectionViewResult AddSectionViewCore(
		int baseViewNumber,
		double x1,
		double y1,
		double x2,
		double y2,
		string label,
		SectionKind kind,
		double x,
		double y,
		ArrowSide arrowSide,
		double scale,
		IReadOnlyList<double>? points)
	{
		double[] cutPoints = DrawingValidation.BuildCutLinePoints(x1, y1, x2, y2, points);
		string normalizedLabel = DrawingValidation.NormalizeSectionLabel(label);
		DrawingValidation.RequireFiniteCoords(x, y);
		// A scale of 0 is allowed and means the base view's scale. Any other value must pass the
		// usual scale check.
		if (scale != 0.0)
		{
			DrawingValidation.RequireScale(scale);
		}

		(IView baseView, ISymbols2DContainer symbols) = RequireSymbols2DContainer(baseViewNumber);
		// Cut lines are refused on the system view (0), because the view carrying the cut line
		// becomes the base of the section.
		if (baseView.Number == 0)
		{
			throw new InvalidOperationException(
				"Линию разреза нельзя провести на системном виде листа (viewNumber=0) — она строится на ассоциативном виде модели, и именно он становится базовым для разреза.");
		}

		// Only an associative view can carry a section, because the section is built from the
		// model linked to the base view.
		if (baseView is not IAssociationView)
		{
			throw new InvalidOperationException(
				$"Вид {baseView.Number} неассоциативный (не связан с моделью) — разрез строить не из чего. " +
				"Базовым может быть только вид, созданный drawing_create_standard_views.");
		}

		double baseScale = baseView.Scale;
		object? lines = null;
		object? cut = null;
		try
		{
			lines = symbols.CutLines ?? throw new InvalidOperationException("Коллекция CutLines недоступна на виде.");
			cut = ((ICutLines)lines).Add() ?? throw new InvalidOperationException("CutLines.Add вернул null — линия разреза не создана.");
			var cutLine = (ICutLine)cut;
			try
			{
				cutLine.Points = cutPoints;
				SetCutLineText(cutLine, normalizedLabel);
				cutLine.ArrowPos = ArrowSides.ToKompas(arrowSide);
				if (!cutLine.Update())
					throw new InvalidOperationException("ICutLine.Update вернул FALSE — линия разреза не построена.");
				if (!cutLine.Valid)
					throw new InvalidOperationException("Линия разреза построена невалидной.");

				string actual = ReadCutLineText(cutLine);
				// If the requested letter is already taken, the application may give the cut line
				// a different letter by auto-numbering. The letters are compared exactly, with no
				// change of case, and a mismatch is treated as an error.
				if (!actual.Equals(normalizedLabel, StringComparison.Ordinal))
				{
					throw new InvalidOperationException(
						$"КОМПАС обозначил разрез буквой «{actual}» вместо запрошенной «{normalizedLabel}» " +
						"(обозначение ушло в автонумерацию).");
				}

				// A scale of 0 means the section uses the base view's scale. The base scale is
				// read before the cut line is added.
				return BuildSectionView(cut, baseView, kind, x, y, scale > 0.0 ? scale : baseScale, actual, (ICutLines)lines);
			}
			catch
			{
				// This catch block deletes the cut line when building the section view fails.
				// BuildSectionView deletes its own view first.
				try { cutLine.Delete(); } catch { /* best-effort */ }
				throw;
			}
		}
		finally
		{
			ComHelper.Release(cut);
			ComHelper.Release(lines);
		}
	}

	/// <summary>
	/// Создаёт вид-разрез (<c>vt_Section</c>) по линии разреза и проверяет, что он
	/// построен, размещён и заштрихован.
	/// </summary>
	private SectionViewResult BuildSectionView(
		object cut,
		IView baseView,
		SectionKind kind,
		double x,
		double y,
		double scale,
		string label,
		ICutLines cutLines)
	{
		IViews views = RequireActiveDrawingViews();
		object? created = null;
		try
		{
			// The section view is created empty and gets its base, kind, position and scale before
			// Update.
			created = views.Add(LtViewType.vt_Section) ?? throw new InvalidOperationException("IViews.Add(vt_Section) вернул null — вид не создан.");
			IAssociationView view = created as IAssociationView
			                        ?? throw new InvalidOperationException("Вид vt_Section не приводится к IAssociationView — привязать линию разреза нечем.");
			try
			{
				// The cut line must be set as BaseObject before Update. Without a base, the
				// vt_Section view cannot be built.
				view.BaseObject = (IDrawingObject)cut;
				view.Section = SectionKinds.ToKompas(kind);
				view.X = x;
				view.Y = y;
				view.Scale = scale;
				if (!view.Update())
				{
					throw new InvalidOperationException(
						"IAssociationView.Update вернул FALSE — вид-разрез не построен (линия разреза не принята как базовый объект).");
				}

				// The type is checked after Update, so an unexpected view type is caught before
				// any other check.
				if (view.ViewType != LtViewType.vt_Section)
					throw new InvalidOperationException($"Созданный вид оказался типа {view.ViewType}, а не vt_Section.");

				// The section kind is read back after Update, because the application may build a
				// cut where a section was requested, or the reverse.
				if (view.Section != SectionKinds.ToKompas(kind))
				{
					throw new InvalidOperationException(
						$"КОМПАС построил {(view.Section ? "сечение" : "разрез")} вместо запрошенного {SectionKinds.Describe(kind)}.");
				}

				string mismatch = DrawingValidation.DescribePlacementMismatch("Вид-разрез", x, y, view.X, view.Y);
				if (mismatch.Length > 0)
					throw new InvalidOperationException(mismatch);

				// A section view with no hatching means the cut line missed the geometry, so the
				// result is only a plain projection. That case is rejected.
				int hatches = CountHatches(view);
				if (hatches == 0)
				{
					throw new InvalidOperationException(
						"Линия разреза не пересекла геометрию: вид построился, но штриховки на нём нет — это обычная проекция, а не разрез. Проверьте координаты ломаной: они задаются в ЛОКАЛЬНОЙ СК базового вида (describe_drawing(sections=view) покажет её начало и оси).");
				}

				return new SectionViewResult
				{
					View = GetViewInfoCore(view.Number),
					Label = label,
					Kind = kind,
					BaseViewNumber = baseView.Number,
					HatchCount = hatches,
					SectionsOnBaseView = cutLines.Count
				};
			}
			catch
			{
				try { view.Delete(); } catch { /* best-effort */ }
				throw;
			}
		}
		finally
		{
			ComHelper.Release(created);
			ComHelper.Release(views);
		}
	}

	/// <summary>Число штриховок на виде; 0 — вид не контейнер или коллекция недоступна.</summary>
	private static int CountHatches(IAssociationView view)
	{
		if (view is not IDrawingContainer container)
			return 0;

		object? hatches = null;
		try
		{
			hatches = container.Hatches;
			// A hatch collection that is missing or not a collection counts as 0, which makes
			// BuildSectionView reject the view.
			return (hatches as IDrawingObjects)?.Count ?? 0;
		}
		catch (COMException)
		{
			return 0;
		}
		finally
		{
			ComHelper.Release(hatches);
		}
	}

	/// <summary>Записывает обозначение линии разреза.</summary>
	private static void SetCutLineText(ICutLine line, string label)
	{
		object? text = null;
		try
		{
			text = line.Text ?? throw new InvalidOperationException("Текст линии разреза недоступен (Text == null).");
			((IText)text).Str = label;
		}
		finally
		{
			ComHelper.Release(text);
		}
	}

	/// <summary>Видимое обозначение линии разреза; пустая строка — не прочитано.</summary>
	internal static string ReadCutLineText(ICutLine line)
	{
		object? text = null;
		try
		{
			text = line.Text;
			// The raw text can hold macros. Only the visible part is compared with the requested
			// label.
			return StampMacroText.Visible((text as IText)?.Str);
		}
		catch (COMException)
		{
			// A COM failure while reading the text returns an empty string, so it never matches a
			// non-empty requested label.
			return string.Empty;
		}
		finally
		{
			ComHelper.Release(text);
		}
	}

	/// <summary>
	/// Добавляет лист оформления и задаёт ему формат (<see cref="ApplyFormat" />).
	/// </summary>
	/// <param name="format">Формат листа.</param>
	/// <param name="landscape">Альбомная ориентация.</param>
	/// <param name="width">Ширина листа, мм (для <see cref="PaperFormat.User" />).</param>
	/// <param name="height">Высота листа, мм (для <see cref="PaperFormat.User" />).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Формат нового листа, его номер и число листов.</returns>
	public Task<SheetFormatResult> AddSheetAsync(
		PaperFormat format,
		bool landscape,
		double width,
		double height,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => AddSheetCore(format, landscape, width, height), ct);
	}

	private SheetFormatResult AddSheetCore(PaperFormat format, bool landscape, double width, double height)
	{
		DrawingValidation.ValidateFormatDimensions(format, width, height);
		object? doc = null;
		object? sheets = null;
		object? sheet = null;
		try
		{
			doc = RequireActiveDrawing();
			sheets = ((IKompasDocument2D)doc).LayoutSheets ?? throw new InvalidOperationException("Не удалось получить листы оформления чертежа.");
			var typed = (ILayoutSheets)sheets;
			int before = typed.Count;
			// The count is taken before Add, and the new sheet must raise it by exactly one. The
			// new sheet is then taken to be the last one, with a number equal to the new count.
			ILayoutSheet? added = typed.Add();
			sheet = added ?? throw new InvalidOperationException("LayoutSheets.Add вернул null — лист не создан.");
			int after = typed.Count;
			if (after != before + 1)
				throw new InvalidOperationException($"Add отчитался о новом листе, но листов стало {after} вместо {before + 1}.");

			// SheetNumber and SheetCount both equal the count after Add. This relies on Add
			// appending the sheet at the end.
			return ApplyFormat((ILayoutSheet)sheet, format, landscape, width, height) with { SheetNumber = after, SheetCount = after };
		}
		finally
		{
			ComHelper.Release(sheet);
			ComHelper.Release(sheets);
			ComHelper.Release(doc);
		}
	}

	/// <summary>
	/// Записывает графы основной надписи и читает их обратно.
	/// </summary>
	/// <param name="fields">Пары «номер графы — текст».</param>
	/// <param name="sheetNumber">Номер листа оформления (1-базовый).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Записанные графы с прочитанным обратно текстом.</returns>
	public Task<IReadOnlyList<StampWrite>> FillStampAsync(
		IReadOnlyList<(int, string)> fields,
		int sheetNumber = 1,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => FillStampCore(fields, sheetNumber), ct);
	}

	private IReadOnlyList<StampWrite> FillStampCore(IReadOnlyList<(int, string)> fields, int sheetNumber)
	{
		// An empty field list is rejected, because Update would then change nothing.
		if (fields.Count == 0)
			throw new ArgumentException("Укажите хотя бы одну графу основной надписи.", nameof(fields));

		IStamp stamp = RequireStamp(sheetNumber);
		try
		{
			foreach ((int columnId, string value) in fields)
			{
				IText cell = RequireStampCell(stamp, columnId);
				try
				{
					// All cells are written first, and the stamp is updated once at the end. Cells
					// are read back only after Update, so the result shows what the stamp kept.
					cell.Str = value;
				}
				finally
				{
					ComHelper.Release(cell);
				}
			}

			if (!stamp.Update())
				throw new InvalidOperationException("IStamp.Update вернул FALSE — основная надпись не обновлена.");

			// Each cell is read back separately after Update. A duplicate column id in fields
			// gives two results that both show the last value written.
			return [.. fields.Select(f => new StampWrite(f.Item1, f.Item2, ReadStampCell(stamp, f.Item1)))];
		}
		finally
		{
			ComHelper.Release(stamp);
		}
	}

	/// <summary>
	/// Читает непустые графы основной надписи (<see cref="StampFields.All" />).
	/// </summary>
	/// <param name="sheetNumber">Номер листа оформления (1-базовый).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Непустые графы основной надписи.</returns>
	public Task<IReadOnlyList<StampCell>> ReadStampAsync(int sheetNumber = 1, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => ReadStampCore(sheetNumber), ct);
	}

	private IReadOnlyList<StampCell> ReadStampCore(int sheetNumber)
	{
		IStamp stamp = RequireStamp(sheetNumber);
		try
		{
			var cells = new List<StampCell>();
			foreach ((StampField field, int columnId, string caption) in StampFields.All)
			{
				string raw = ReadStampCell(stamp, columnId);
				// Raw empty cells are skipped first. A cell that holds only macro text with no
				// visible part is skipped too.
				if (raw.Length == 0)
					continue;

				string visible = StampMacroText.Visible(raw);
				if (visible.Length == 0)
					continue;

				// IsMacro is judged on the raw text, while the visible text is what gets stored.
				cells.Add(new StampCell(field, columnId, caption, visible, StampMacroText.IsMacro(raw)));
			}

			return cells;
		}
		finally
		{
			ComHelper.Release(stamp);
		}
	}

	/// <summary>Основная надпись листа оформления <paramref name="sheetNumber" />.</summary>
	/// <exception cref="InvalidOperationException">У листа нет основной надписи.</exception>
	private IStamp RequireStamp(int sheetNumber)
	{
		ILayoutSheet sheet = RequireLayoutSheet(sheetNumber, out _);
		try
		{
			// The stamp is returned to the caller, and the sheet is released here.
			return sheet.Stamp
			       ?? throw new InvalidOperationException($"У листа оформления #{sheetNumber} нет основной надписи (Stamp).");
		}
		finally
		{
			ComHelper.Release(sheet);
		}
	}

	/// <summary>
	/// Ставит осевую линию (по двум точкам) либо центровую крестовину (в точке
	/// <c>x1</c>/<c>y1</c>) на вид.
	/// </summary>
	/// <param name="viewNumber">Номер вида (0 — системный вид листа).</param>
	/// <param name="kind">Осевая линия или центровая крестовина.</param>
	/// <param name="x1">X первой точки (центра), мм (СК вида).</param>
	/// <param name="y1">Y первой точки (центра), мм (СК вида).</param>
	/// <param name="x2">X второй точки осевой, мм (СК вида).</param>
	/// <param name="y2">Y второй точки осевой, мм (СК вида).</param>
	/// <param name="angleDeg">Угол поворота крестовины, градусы.</param>
	/// <param name="size">Длина полуосей крестовины, мм; 0 — автоматически.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Поставленное обозначение (<see cref="DrawingAnnotationResult" />).</returns>
	public Task<DrawingAnnotationResult> AddAxisAsync(
		int viewNumber,
		AxisKind kind,
		double x1,
		double y1,
		double x2,
		double y2,
		double angleDeg,
		double size,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => AddAxisCore(viewNumber, kind, x1, y1, x2, y2, angleDeg, size), ct);
	}

	private DrawingAnnotationResult AddAxisCore(
		int viewNumber,
		AxisKind kind,
		double x1,
		double y1,
		double x2,
		double y2,
		double angleDeg,
		double size)
	{
		DrawingValidation.RequireFiniteCoords(x1, y1, angleDeg);
		// The second point matters only for an axis line. Centre marks use only x1, y1 and the
		// angle.
		if (kind == AxisKind.Axis)
		{
			DrawingValidation.RequireFiniteCoords(x2, y2);
			DrawingValidation.RequireDistinctPoints(x1, y1, x2, y2);
		}

		// A size of 0 keeps the automatic semi-axis length. A negative or non-finite size is
		// rejected.
		if (!double.IsFinite(size) || size < 0.0)
			throw new ArgumentOutOfRangeException(nameof(size), "Размер должен быть конечным и >= 0 (0 = авто).");

		(IView view, ISymbols2DContainer symbols) = RequireSymbols2DContainer(viewNumber);
		if (kind != AxisKind.Axis)
			return AddCentreMarker(view, symbols, x1, y1, angleDeg, size);

		return AddAxisLine(view, symbols, x1, y1, x2, y2);
	}

	private static DrawingAnnotationResult AddAxisLine(
		IView view, ISymbols2DContainer symbols, double x1, double y1, double x2, double y2)
	{
		AxisLines axisLines = symbols.AxisLines ?? throw new InvalidOperationException("Коллекция AxisLines недоступна на виде.");
		AxisLine? line = axisLines.Add() ?? throw new InvalidOperationException("AxisLines.Add вернул null.");
		try
		{
			line.X1 = x1;
			line.Y1 = y1;
			line.X2 = x2;
			line.Y2 = y2;
			if (!line.Update())
				throw new InvalidOperationException("IAxisLine.Update вернул FALSE — осевая не построена.");
			if (!line.Valid)
				throw new InvalidOperationException("Осевая линия построена невалидной.");

			return new DrawingAnnotationResult
			{
				Value = $"осевая ({x1:0.###},{y1:0.###})–({x2:0.###},{y2:0.###}), длина {line.Length:0.###} мм",
				ViewNumber = view.Number,
				Placement = (x1, y1)
			};
		}
		catch
		{
			try { line.Delete(); } catch { /* best-effort */ }
			throw;
		}
	}

	private static DrawingAnnotationResult AddCentreMarker(
		IView view, ISymbols2DContainer symbols, double x, double y, double angleDeg, double size)
	{
		CentreMarkers markers = symbols.CentreMarkers ?? throw new InvalidOperationException("Коллекция CentreMarkers недоступна на виде.");
		CentreMarker? marker = markers.Add() ?? throw new InvalidOperationException("CentreMarkers.Add вернул null.");
		try
		{
			marker.X = x;
			marker.Y = y;
			marker.Angle = angleDeg;
			// The mark type is always set to two axes.
			marker.SignType = ksCentreMarkerEnum.ksCMTwoAxes;
			// With an explicit size, auto-length is turned off before the length is set on each of
			// the four semi-axes. Without that, the set length would not take effect.
			if (size > 0.0)
			{
				foreach (ksSemiAxisTypeEnum axis in SemiAxes)
				{
					marker.set_SemiAxisAutoLength(axis, false);
					marker.set_SemiAxisLength(axis, size);
				}
			}

			if (!marker.Update())
				throw new InvalidOperationException("ICentreMarker.Update вернул FALSE — центровая не построена.");
			if (!marker.Valid)
				throw new InvalidOperationException("Центровая крестовина построена невалидной.");

			return new DrawingAnnotationResult
			{
				Value = $"центровая в ({x:0.###},{y:0.###})",
				ViewNumber = view.Number,
				Placement = (x, y)
			};
		}
		catch
		{
			try { marker.Delete(); } catch { /* best-effort */ }
			throw;
		}
	}

	/// <summary>
	/// Задаёт неуказанную шероховатость чертежа (<c>IDrawingDocument.SpecRough</c>).
	/// </summary>
	/// <param name="value">Значение шероховатости.</param>
	/// <param name="signType">Тип знака.</param>
	/// <param name="addSign">Добавить знак в скобках.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Сводка о заданной шероховатости.</returns>
	public Task<string> SetUnspecifiedRoughAsync(string value, RoughSignType signType, bool addSign, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => SetUnspecifiedRoughCore(value, signType, addSign), ct);
	}

	private string SetUnspecifiedRoughCore(string value, RoughSignType signType, bool addSign)
	{
		object? doc = null;
		object? specObj = null;
		try
		{
			doc = RequireActiveDrawing();
			var drawing = doc as IDrawingDocument
			              ?? throw new InvalidOperationException("Активный чертёж не приводится к IDrawingDocument.");
			specObj = drawing.SpecRough
			          ?? throw new InvalidOperationException("Неуказанная шероховатость недоступна (SpecRough == null) в этой редакции КОМПАС.");
			var spec = (ISpecRough)specObj;
			spec.SignType = RoughSignTypes.ToKompas(signType);
			// A null value is written as an empty string.
			spec.Text = value ?? "";
			spec.AddSign = addSign;
			// AutoPlacement lets the application place the unspecified roughness sign itself, so
			// no position is passed.
			spec.AutoPlacement = true;
			if (!spec.Update())
				throw new InvalidOperationException("ISpecRough.Update вернул FALSE — знак неуказанной шероховатости не задан.");

			string text = spec.Text ?? "";
			bool isCreated = spec.IsCreated;
			return $"Неуказанная шероховатость: «{text}» (знак {signType}, в скобках: {(addSign ? "да" : "нет")}, " +
			       $"IsCreated={isCreated}).";
		}
		finally
		{
			ComHelper.Release(specObj);
			ComHelper.Release(doc);
		}
	}

	/// <summary>
	/// Проецирует точку модели на ассоциативный вид (<c>IAssociationView.GetProjectionPoint</c>).
	/// </summary>
	/// <param name="viewNumber">Номер вида.</param>
	/// <param name="x">X точки модели, мм.</param>
	/// <param name="y">Y точки модели, мм.</param>
	/// <param name="z">Z точки модели, мм.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Координаты проекции в СК вида.</returns>
	public Task<(double, double)> ProjectPointAsync(int viewNumber, double x, double y, double z, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => ProjectPointCore(viewNumber, x, y, z), ct);
	}

	private (double, double) ProjectPointCore(int viewNumber, double x, double y, double z)
	{
		DrawingValidation.RequireFiniteCoords(x, y, z);
		IView view = FindView(viewNumber);
		IAssociationView associative = view as IAssociationView
		                               ?? throw new InvalidOperationException(
			                               $"Вид {view.Number} не ассоциативный (нет IAssociationView) — проецировать точку модели не с чего. " +
			                               "Виды создаются drawing_create_standard_views; системный вид листа (0) моделью не ведётся.");
		// The model point is given in model coordinates. The result is in the view's coordinate
		// system.
		if (!associative.GetProjectionPoint(x, y, z, out double px, out double py))
			throw new InvalidOperationException($"GetProjectionPoint вернул FALSE для точки ({x}, {y}, {z}) на виде {view.Number}.");

		return (px, py);
	}

	/// <summary>
	/// Выводит активный чертёж в растровый файл и возвращает его содержимое.
	/// </summary>
	/// <param name="path">Путь к файлу изображения.</param>
	/// <param name="format">Формат изображения.</param>
	/// <param name="resolution">Разрешение; 0 — экранное.</param>
	/// <param name="greyScale">Оттенки серого.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Путь к файлу и его байты.</returns>
	public Task<(string, byte[])> ExportRasterAsync(
		string path,
		RasterImageFormat format,
		int resolution,
		bool greyScale,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => ExportRasterCore(path, format, resolution, greyScale), ct);
	}

	private (string, byte[]) ExportRasterCore(string path, RasterImageFormat format, int resolution, bool greyScale)
	{
		string output = OutputPath.Prepare(path, nameof(path));
		if (resolution < 0)
			throw new ArgumentOutOfRangeException(nameof(resolution), "Разрешение должно быть >= 0 (0 = экранное).");

		// This call only confirms that the active document is a drawing; the API7 reference is
		// released at once. The API5 document fetched next is the one used for the export.
		ComHelper.Release(RequireActiveDrawing());
		object? doc = null;
		object? paramObj = null;
		try
		{
			doc = _session.Kompas.ActiveDocument2D();
			if (doc is not ksDocument2D api2d)
				throw new InvalidOperationException("Нет активного 2D-документа для вывода в растр (API5).");

			paramObj = api2d.RasterFormatParam();
			if (paramObj is not ksRasterFormatParam prm)
				throw new InvalidOperationException("Не удалось получить ksRasterFormatParam.");

			// Init resets the raster parameters to their defaults before each field is set, so no
			// previous values are carried over.
			prm.Init();
			prm.format = (short)format;
			// Colour depth is fixed at 24 bits per pixel. greyScale is set separately.
			prm.colorBPP = 24;
			prm.extResolution = resolution;
			prm.greyScale = greyScale;
			prm.onlyThinLine = false;
			// With returnResultAsArrayBytes false, the image is written to the output file. The
			// bytes are then read back from disk.
			prm.returnResultAsArrayBytes = false;
			if (!api2d.SaveAsToRasterFormat(output, prm))
				throw new InvalidOperationException("SaveAsToRasterFormat вернул FALSE — чертёж не отрисован.");

			if (!File.Exists(output))
				throw new InvalidOperationException("Файл изображения не создан: " + output);

			byte[] bytes = File.ReadAllBytes(output);
			// A file of zero length is treated as a failed render, even though
			// SaveAsToRasterFormat returned true.
			if (bytes.Length == 0)
				throw new InvalidOperationException("Изображение чертежа пусто.");

			return (output, bytes);
		}
		finally
		{
			ComHelper.Release(paramObj);
			ComHelper.Release(doc);
		}
	}

	/// <summary>
	/// Сведения о виде: номер, имя, начало СК, масштаб, угол, число объектов,
	/// ориентация, габарит геометрии и проекции осей модели.
	/// </summary>
	/// <param name="viewNumber">Номер вида.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Сведения о виде (<see cref="DrawingViewInfo" />).</returns>
	public Task<DrawingViewInfo> GetViewInfoAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => GetViewInfoCore(viewNumber), ct);
	}

	private DrawingViewInfo GetViewInfoCore(int viewNumber)
	{
		IView view = FindView(viewNumber);
		IAssociationView? associative = view as IAssociationView;
		return new DrawingViewInfo
		{
			Number = view.Number,
			Name = ComHelper.SafeStr(() => view.Name),
			Origin = (view.X, view.Y),
			Scale = view.Scale,
			AngleDeg = view.Angle,
			ObjectCount = view.ObjectCount,
			Associative = associative is not null,
			ProjectionName = associative is null ? "" : ComHelper.SafeStr(() => associative.ProjectionName),
			SheetGabarit = ViewGeometryGabarit(view),
			ModelOrigin = ProjectOrNull(associative, 0.0, 0.0, 0.0),
			AxisX = AxisOrNull(associative, 1.0, 0.0, 0.0),
			AxisY = AxisOrNull(associative, 0.0, 1.0, 0.0),
			AxisZ = AxisOrNull(associative, 0.0, 0.0, 1.0)
		};
	}

	/// <summary>Проекция точки модели на вид; <see langword="null" /> — не удалось.</summary>
	private static (double, double)? ProjectOrNull(IAssociationView? view, double x, double y, double z)
	{
		if (view is null)
			return null;

		try
		{
			return view.GetProjectionPoint(x, y, z, out double px, out double py) ? (px, py) : null;
		}
		catch (COMException)
		{
			return null;
		}
	}

	/// <summary>Проекция единичной оси модели на вид (вектор от проекции начала координат).</summary>
	private static (double, double)? AxisOrNull(IAssociationView? view, double x, double y, double z)
	{
		(double, double)? origin = ProjectOrNull(view, 0.0, 0.0, 0.0);
		(double, double)? tip = ProjectOrNull(view, x, y, z);
		if (origin is not { } o || tip is not { } t)
			return null;

		// Each axis is given as the difference between the projection of the unit point and the
		// projection of the origin. Example: origin (50, 30) and X tip (51, 30) give (1, 0).
		return (Round(t.Item1 - o.Item1), Round(t.Item2 - o.Item2));
	}

	private static double Round(double v)
	{
		double rounded = Math.Round(v, 9);
		// This turns -0.0 into 0.0 after rounding to nine decimals. Example: a rounded value of -0
		// is returned as 0.
		return rounded != 0.0 ? rounded : 0.0;
	}

	/// <summary>
	/// Габарит геометрии вида (объекты всех неаннотационных типов) в координатах листа.
	/// </summary>
	/// <returns>Габарит; <see langword="null" /> — объектов нет или габарит не снят.</returns>
	private (double, double, double, double)? ViewGeometryGabarit(IView view)
	{
		var objects = new List<object>();
		object? doc = null;
		try
		{
			foreach (DrawingObjectKinds.Kind kind in DrawingObjectKinds.Items)
			{
				// Annotation kinds are skipped, so the extent covers only the view's geometry and
				// ignores dimensions and symbols.
				if (kind.IsAnnotation)
					continue;

				object? collection = null;
				try
				{
					collection = kind.Collection(view);
					if (collection is not IDrawingObjects typed)
						continue;

					for (int i = 0; i < typed.Count; i++)
					{
						IDrawingObject? item = typed[i];
						if (item is not null)
							objects.Add(item);
					}
				}
				catch (COMException)
				{
					// Недоступная коллекция пропускается.
				}
				finally
				{
					ComHelper.Release(collection);
				}
			}

			// A view with no geometry objects returns null without querying the document.
			if (objects.Count == 0)
				return null;

			doc = _session.Application.ActiveDocument;
			if (doc is not IKompasDocument2D1 doc2d)
				return null;

			if (!doc2d.GetObjectsGabarit(objects.ToArray(), out double x1, out double y1, out double x2, out double y2))
				return null;

			if (!double.IsFinite(x1) || Math.Abs(x1) > 1e12 || Math.Abs(y2) > 1e12)
				return null;

			return (x1, y1, x2, y2);
		}
		finally
		{
			ComHelper.Release(doc);
			// Every collected item is released in the finally block, including when the extent
			// query fails.
			foreach (object item in objects)
			{
				ComHelper.Release(item);
			}
		}
	}

	/// <summary>
	/// Переставляет вид: новое начало его СК <c>(x, y)</c> в координатах листа.
	/// </summary>
	/// <param name="viewNumber">Номер вида (не 0).</param>
	/// <param name="x">Новая координата X вида, мм (СК листа).</param>
	/// <param name="y">Новая координата Y вида, мм (СК листа).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Сводка о перестановке.</returns>
	public Task<string> MoveViewAsync(int viewNumber, double x, double y, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => MoveViewCore(viewNumber, x, y), ct);
	}

	/// <summary>
	/// Ядро <see cref="MoveViewAsync" />: перестановка вида (<c>IView.X/Y</c> + <c>Update</c>).
	/// </summary>
	/// <exception cref="InvalidOperationException">
	/// Системный вид листа; <c>Update</c> вернул <see langword="false" />; положение
	/// после перестановки не совпало с запрошенным.
	/// </exception>
	private string MoveViewCore(int viewNumber, double x, double y)
	{
		DrawingValidation.RequireFiniteCoords(x, y);
		IView view = FindView(viewNumber);
		// The system view is refused because its origin is the sheet's own origin.
		if (view.Number == 0)
		{
			throw new InvalidOperationException("Системный вид листа (viewNumber=0) двигать нельзя — это и есть координаты листа.");
		}

		// The old origin is kept only for the summary message.
		double oldX = view.X;
		double oldY = view.Y;
		view.X = x;
		view.Y = y;
		if (!view.Update())
			throw new InvalidOperationException($"IView.Update вернул FALSE — вид {view.Number} не переставлен.");
		// Координаты перечитываются после Update.
		(double readX, double readY) = (view.X, view.Y);
		string mismatch = DrawingValidation.DescribePlacementMismatch($"Вид {view.Number}", x, y, readX, readY);
		if (mismatch.Length > 0)
			throw new InvalidOperationException(mismatch);

		CultureInfo inv = CultureInfo.InvariantCulture;
		return $"Вид {view.Number} переставлен с ({oldX.ToString("0.###", inv)}, {oldY.ToString("0.###", inv)}) " +
		       $"в ({readX.ToString("0.###", inv)}, {readY.ToString("0.###", inv)}) мм листа; геометрия и " +
			       "проставленные на виде обозначения уехали вместе с ним.";
	}

	/// <summary>
	/// Удаляет вид (<c>IView.Delete()</c>) вместе с геометрией и обозначениями;
	/// у вида-разреза удаляется и его линия разреза на базовом виде.
	/// </summary>
	/// <param name="viewNumber">Номер удаляемого вида (не 0).</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Сводка об удалении.</returns>
	public Task<string> DeleteViewAsync(int viewNumber, CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(() => DeleteViewCore(viewNumber), ct);
	}

	/// <summary>Ядро <see cref="DeleteViewAsync" />: удаление вида.</summary>
	/// <exception cref="InvalidOperationException">
	/// Системный вид листа; <c>Delete</c> вернул <see langword="false" /> либо вид остался в чертеже.
	/// </exception>
	private string DeleteViewCore(int viewNumber)
	{
		IView view = FindView(viewNumber);
		if (view.Number == 0)
		{
			throw new InvalidOperationException("Системный вид листа (viewNumber=0) удалить нельзя — он и есть лист.");
		}

		int number = view.Number;
		string name = ComHelper.SafeStr(() => view.Name);
		int objects = view.ObjectCount;

		IViews views = RequireActiveDrawingViews();

		// Линия разреза — отдельный объект базового вида: Delete вида её не удаляет,
		// поэтому она берётся до удаления.
		ICutLine? sectionLine = SectionCutLine(view);
		// sectionLine is released in the finally block even when it was deleted, because this
		// method owns the COM reference.
		try
		{
			HashSet<int> before = CollectViewNumbers(views);
			// View numbers are collected before and after Delete, so the result is checked by
			// whether the number is gone, not only by the return value.
			if (!view.Delete())
				throw new InvalidOperationException($"IView.Delete вернул FALSE — вид {number} не удалён.");

			HashSet<int> after = CollectViewNumbers(views);
			if (after.Contains(number))
				throw new InvalidOperationException($"Delete отчитался об удалении, но вид {number} всё ещё в чертеже.");

			string cutNote = "";
			if (sectionLine is not null)
			{
				// The label is read before the cut line is deleted, so the summary can name it.
				string cutLabel = ReadCutLineText(sectionLine);
				bool cutRemoved = false;
				try
				{
					// If deleting the cut line fails, the view deletion is not undone. The failure
					// only turns into a warning in the summary.
					cutRemoved = sectionLine.Delete();
				}
				catch
				{
					// Не удалось — об этом сообщает cutNote.
				}

				cutNote = cutRemoved
					? " Линия разреза " + (cutLabel.Length == 0 ? "" : $"«{cutLabel}-{cutLabel}» ") + "на базовом виде удалена вместе с ним."
					: " ВНИМАНИЕ: линию разреза на базовом виде удалить не удалось — обозначение осталось висеть без своего разреза (уберите его drawing_delete(target=object, kind=cutLine)).";
			}

			// View 0 is the system sheet view. It is always present, so it is left out of the count
			// before and of the list of remaining views.
			List<int> rest = after.Where(n => n != 0).Order().ToList();
			return $"Вид {number} «{name}» удалён вместе с геометрией ({objects} объектов) и своими " +
			       $"обозначениями (было видов: {before.Count(n => n != 0)}).{cutNote} Остались виды: " +
			       (rest.Count == 0 ? "только системный вид листа (0)." : string.Join(", ", rest) + ".");
		}
		finally
		{
			ComHelper.Release(sectionLine);
			ComHelper.Release(views);
		}
	}

	/// <summary>
	/// Линия разреза, по которой построен вид (<c>IAssociationView.BaseObject</c> →
	/// <c>ICutLine</c>), либо <see langword="null" />.
	/// </summary>
	/// <param name="view">Вид.</param>
	/// <returns>Линия разреза; освобождает вызывающий.</returns>
	private static ICutLine? SectionCutLine(IView view)
	{
		if (view is not IAssociationView associative)
		{
			return null;
		}

		object? baseObject = null;
		bool keep = false;
		try
		{
			// BaseObject is kept only when it is a cut line. Any other base object, such as a
			// model view's, is released at once.
			baseObject = associative.BaseObject;
			if (baseObject is not ICutLine cutLine)
			{
				return null;
			}

			keep = true;
			return cutLine;
		}
		catch (COMException)
		{
			// A COM failure while reading BaseObject returns null, so the view can still be
			// deleted without touching a cut line.
			return null;
		}
		finally
		{
			if (!keep)
			{
				ComHelper.Release(baseObject);
			}
		}
	}

	/// <summary>
	/// Добавляет на лист произвольный ассоциативный вид детали в заданной ориентации.
	/// </summary>
	/// <param name="partFilePath">Путь к файлу детали (<c>.m3d</c>).</param>
	/// <param name="orientation">Имя ориентации (<see cref="ModelOrientations" />).</param>
	/// <param name="x">X-координата вида, мм (СК листа).</param>
	/// <param name="y">Y-координата вида, мм (СК листа).</param>
	/// <param name="scale">Масштаб вида.</param>
	/// <param name="hiddenLines">Показывать невидимые линии.</param>
	/// <param name="ct">Токен отмены.</param>
	/// <returns>Созданный вид (<see cref="DrawingViewInfo" />).</returns>
	/// <exception cref="FileNotFoundException">Файл модели не найден.</exception>
	/// <exception cref="InvalidOperationException">
	/// Файл модели пуст; вид не создан, не построен, пуст или построен в другой ориентации.
	/// </exception>
	public Task<DrawingViewInfo> AddViewAsync(
		string partFilePath,
		string orientation,
		double x,
		double y,
		double scale = 1.0,
		bool hiddenLines = false,
		CancellationToken ct = default)
	{
		return _dispatcher.InvokeAsync(
			() => AddViewCore(partFilePath, ModelOrientations.ToKompas(orientation), x, y, scale, hiddenLines), ct);
	}

	/// <summary>
	/// Ядро <see cref="AddViewAsync" />: произвольный вид (<c>IViews.Add(vt_Arbitrary)</c>).
	/// </summary>
	/// <returns>Созданный вид (<see cref="GetViewInfoCore" />).</returns>
	private DrawingViewInfo AddViewCore(string partFilePath, string orientationName, double x, double y, double scale, bool hiddenLines)
	{
		string part = DrawingValidation.NormalizeModelPath(partFilePath);
		DrawingValidation.RequireScale(scale);
		DrawingValidation.RequireFiniteCoords(x, y);
		if (!File.Exists(part))
		{
			throw new FileNotFoundException($"Файл модели не найден: {part}", part);
		}

		if (new FileInfo(part).Length == 0)
		{
			throw new InvalidOperationException($"Файл модели пуст (не сохранён?): {part}");
		}

		IViews views = RequireActiveDrawingViews();

		object? innerView = null;
		try
		{
			// The view is created as arbitrary and gets its model file only afterwards.
			innerView = views.Add(LtViewType.vt_Arbitrary)
			            ?? throw new InvalidOperationException("IViews.Add(vt_Arbitrary) вернул null — вид не создан.");

			IAssociationView view = innerView as IAssociationView
			                        ?? throw new InvalidOperationException("Созданный вид не приводится к IAssociationView — привязать модель нечем.");

			try
			{
				// The source file, orientation, position and scale must all be set before Update.
				// Update builds the view from these values.
				view.SourceFileName = part;
				view.ProjectionName = orientationName;
				view.X = x;
				view.Y = y;
				view.Scale = scale;

				if (!view.Update())
					throw new InvalidOperationException($"IAssociationView.Update вернул FALSE — вид не построен (модель «{part}» недоступна либо занята другим документом).");
				// Rebuild runs after a successful Update, so ObjectCount reflects the projected
				// geometry before the emptiness check.
				view.Rebuild();

				if (view.ObjectCount <= 0)
					throw new InvalidOperationException("Вид добавлен, но пуст (модель не спроецировалась). Проверьте файл модели.");

				string actual = ComHelper.SafeStr(() => view.ProjectionName);
				// An empty projection name that cannot be read is not treated as a mismatch. Only
				// a non-empty, different name is.
				if (actual.Length > 0 && !actual.Equals(orientationName, StringComparison.Ordinal))
				{
					throw new InvalidOperationException($"КОМПАС построил вид в ориентации «{actual}» вместо запрошенной «{orientationName}».");
				}

				if (hiddenLines)
				{
					// For an arbitrary view, the outcome of hidden lines is not reported. The
					// return value of ApplyHiddenLines is ignored.
					ApplyHiddenLines([view]);
				}

				return GetViewInfoCore(view.Number);
			}
			catch
			{
				// Any failure after the view is created deletes that view, so no empty or wrong
				// view is left on the sheet.
				try { view.Delete(); } catch { /* best-effort */ }
				throw;
			}
		}
		finally
		{
			ComHelper.Release(innerView);
			ComHelper.Release(views);
		}
	}

	/// <summary>
	/// Полуоси центровой крестовины, длина которых задаётся явно.
	/// </summary>
	private static readonly ksSemiAxisTypeEnum[] SemiAxes =
	[
		ksSemiAxisTypeEnum.ksSemiAxisXPlus,
		ksSemiAxisTypeEnum.ksSemiAxisYPlus,
		ksSemiAxisTypeEnum.ksSemiAxisXMinus,
		ksSemiAxisTypeEnum.ksSemiAxisYMinus,
	];
}

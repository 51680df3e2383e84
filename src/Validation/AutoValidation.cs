using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Авто-валидация после операций редактирования детали.
///
/// Этот класс опрашивает ошибочную геометрию один раз после операции
/// (ValidationService.ValidatePartWithStateAsync) и дописывает к ответу сводку — чтобы ошибку заметила сама LLM, а не
/// пользователь.
///
/// ВАЖНО: опрос не меняет состояние документа. Только читает.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AutoValidation
{
	private readonly ValidationService _validation;

	// Включено по умолчанию. Выключить можно через AutoValidationSettings.EnvironmentVariable,
	// через конструктор или property — это нужно для тестов и (если когда-то понадобится)
	// отката без правки кода.
	private volatile bool _enabled;

	public AutoValidation(ValidationService validation)
		: this(validation, AutoValidationSettings.ReadFromEnvironment())
	{
	}

	/// <summary>
	/// A volatile field lets Enabled be toggled from another thread without locking.
	/// </summary>
	public AutoValidation(ValidationService validation, bool enabled)
	{
		_validation = validation ?? throw new ArgumentNullException(nameof(validation));
		_enabled = enabled;
	}

	/// <summary>
	/// Включена ли авто-проверка. При false <see cref="AnnotateAsync(string, CancellationToken)"/> возвращает
	/// исходное сообщение без обращения к КОМПАСу — откат на случай, если опрос
	/// где-то начнёт мешать.
	/// </summary>
	public bool Enabled { get => _enabled; set => _enabled = value; }

	/// <summary>
	/// Снимок состояния детали ДО операции — база для проверки ожидаемого
	/// изменения (<see cref="BuildExpectation"/>). Без базы не проверить
	/// «объём стал больше». Сбой чтения — null: операцию это не
	/// роняет, а тихо пропускает проверку ожидания.
	/// </summary>
	public async Task<PartBuildState?> CaptureAsync(BuildExpectation? expectation, CancellationToken ct = default)
	{
		// Without an expectation there is nothing to compare, so the state read is skipped.
		if (!_enabled || expectation is null) return null;
		try
		{
			// ensureBox — коробка только если операция её запросит.
			return await _validation.ReadStateAsync(
				expectation.NeedsBox, ct, withFaces: expectation.NeedsFaces).ConfigureAwait(false);
		}
		catch
		{
			// Any read failure yields null, which later makes Compare check with a missing
			// baseline instead of failing the edit.
			return null;
		}
	}

	/// <summary>
	/// Дописывает к ответу сводку состояния построения. Если проверка упала —
	/// возвращает исходное сообщение с пометкой, чтобы не сломать основную операцию.
	/// </summary>
	public Task<string> AnnotateAsync(string message, CancellationToken ct = default)
		=> AnnotateAsync(message, null, null, ct);

	/// <summary>
	/// То же, но с проверкой ожидаемого изменения: <paramref name="expectation"/>
	/// (что операция была должна сделать) сверяется с состоянием до/после — и
	/// если не сбылось, сводка говорит об этом прямо.
	/// </summary>
	public async Task<string> AnnotateAsync(
		string message,
		BuildExpectation? expectation,
		PartBuildState? before,
		CancellationToken ct = default)
	{
		// Disabled means the message is returned untouched and KOMPAS is never queried.
		if (!_enabled) return message;

		IReadOnlyList<OperationError> errors;
		PartBuildState? after;
		try
		{
			// ensureBox — коробка нужна только если операция её запросит.
			(errors, after) = await _validation.ValidatePartWithStateAsync(
				expectation?.NeedsBox ?? false, ct, withFaces: expectation?.NeedsFaces ?? false)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// Сбой авто-проверки не должен скрыть от пользователя результат основной операции.
			// В ответ дописываем одну строку — LLM знает, что верифицировать надо вручную.
			return message + $" (проверка построения недоступна: {ex.Message})";
		}

		// The order is fixed: errors, then bodies and volume, then the expectation verdict.
		var suffix = Summarize(errors) + DescribeState(after) + Compare(expectation, before, after);
		return message + suffix;
	}

	private static string Compare(BuildExpectation? expectation, PartBuildState? before, PartBuildState? after)
	{
		if (expectation is null || after is null) return "";
		try
		{
			// A throwing or null Check yields an empty suffix so the main result still reaches the
			// caller.
			return expectation.Check(before, after) ?? "";
		}
		catch
		{
			return "";
		}
	}

	/// <summary>
	/// Сводка ошибок построения. Чистая статика для тестируемости.
	///
	/// Различает случаи:
	///  • ℹ NeedsRebuild при валидном результате — НЕ ошибка построения,
	///    достаточно перестроить модель;
	///  • ℹ Undefined/Redefined — у компонента не хватает сопряжения или
	///    фиксации, у эскиза неполны или противоречивы размеры и ограничения;
	///  • ⚠ Valid != true или код != 0 — реальная ошибка построения;
	///  • остальное — чистое построение.
	/// </summary>
	public static string Summarize(IReadOnlyList<OperationError> errors)
	{
		if (errors.Count == 0)
			return " Построение чистое.";

		// An entry that is undefined but otherwise valid and not needing rebuild is filtered out
		// here and reported as clean.
		var problems = errors
			.Where(e => !e.Valid || !Errors3d.IsOk(e.ErrorCode) || e.NeedsRebuild)
			.ToList();

		if (problems.Count == 0)
			return " Построение чистое.";

		// NeedsRebuild без других ошибок — не проблема.
		var rebuildOnly = problems.Where(IsRebuildOnly).ToList();

		// Undefined — не ошибка построения.
		var undefinedOnly = problems.Where(e => IsUndefinedOnly(e) && !IsRebuildOnly(e)).ToList();

		// Реальные ошибки: всё остальное.
		var realErrors = problems.Where(e => !IsRebuildOnly(e) && !IsUndefinedOnly(e)).ToList();

		var summary = "";

		if (realErrors.Count > 0)
		{
			var labels = realErrors.Select(e => $"{Label(e)} ({Reason(e)})");
			summary += $" ⚠ Внимание: {realErrors.Count} операц. в ошибке: {string.Join("; ", labels)}. " +
				$"Результат может быть некорректным.";
		}
		if (rebuildOnly.Count > 0)
		{
			var labels = string.Join(", ", rebuildOnly.Select(Label));
			summary += $" ℹ Требуется перестроение ({rebuildOnly.Count}): {labels} — вызовите rebuild. " +
				$"Это не ошибка построения.";
		}
		// Undefined components point to mates or fixing; undefined sketches point to dimensions.
		var unresolved = undefinedOnly.Where(e => e.IsComponent).ToList();
		var unfinished = undefinedOnly.Where(e => !e.IsComponent).ToList();
		if (unresolved.Count > 0)
		{
			var labels = string.Join(", ", unresolved.Select(Label));
			summary += $" ℹ Не определено положение ({unresolved.Count}): {labels} — не хватает сопряжений " +
				$"(assembly_add_mate) или фиксации (assembly_fix_component). Это не ошибка построения.";
		}
		if (unfinished.Count > 0)
		{
			var labels = string.Join(", ", unfinished.Select(Label));
			summary += $" ℹ Не определён эскиз ({unfinished.Count}): {labels} — КОМПАС считает его размеры и " +
				$"ограничения неполными или противоречивыми. Геометрия построена; если эскиз должен быть " +
				$"определён, переиздайте его с размерами — help(topic=\"sketch-dimensions\").";
		}

		return summary;
	}

	private static bool HasProblem(OperationError e)
		=> !e.Valid || !Errors3d.IsOk(e.ErrorCode) || e.NeedsRebuild;

	/// <summary>Только «требуется перестроение» — реального сбоя нет.</summary>
	private static bool IsRebuildOnly(OperationError e)
		=> e.NeedsRebuild && e.Valid && Errors3d.IsOk(e.ErrorCode);

	/// <summary>Объект не определён или переопределён — не ошибка построения.</summary>
	private static bool IsUndefinedOnly(OperationError e)
		// Redefined — сопряжения или ограничения противоречат одно другому.
		// Это проблема, но не ошибка построения — модель цела.
		=> (e.Undefined || e.Redefined) && Errors3d.IsOk(e.ErrorCode);

	private static string Label(OperationError e) =>
		e.ComponentIndex is { } i
			? $"\"{e.Name}\" [компонент {i}]"
			: $"\"{e.Name}\"";

	// Код 0 — ошибки нет, показываем только описание.
	private static string Reason(OperationError e)
		=> Errors3d.IsOk(e.ErrorCode) ? e.Description : $"код {e.ErrorCode}: {e.Description}";

	/// <summary>
	/// Состояние построения детали: число тел и объём. Чистая статика для
	/// тестируемости — если цифры до и после операции почти не меняются,
	/// операция, вероятно, не дала нужного эффекта.
	/// </summary>
	public static string DescribeState(PartBuildState? state)
	{
		// Without volume only the body count is shown; example: 2 bodies, 1234.56 gives "Тел: 2,
		// объём 1234.6 мм³."
		if (state is null) return "";
		return state.Volume is { } volume
			? FormattableString.Invariant($" Тел: {state.Bodies}, объём {volume:F1} мм³.")
			: FormattableString.Invariant($" Тел: {state.Bodies}.");
	}
}

using System;

namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Настройки авто-валидации. Вынесены из <see cref="AutoValidation"/> чтобы
/// тесты могли проверить разбор строки без создания объекта с зависимостями.
/// </summary>
public static class AutoValidationSettings
{
	/// <summary>
	/// Имя переменной окружения, управляющей авто-валидацией:
	/// пусто — включено (по умолчанию), 0/false/off/no/disabled — выключено.
	/// Пользователь может отключить авто-проверку, например если она
	/// оказалась слишком медленной на больших моделях.
	/// </summary>
	public const string EnvironmentVariable = "KOMPAS_MCP_AUTOVALIDATE";

	/// <summary>Значение переменной → включено ли. Без переменной — включено.</summary>
	public static bool ParseEnabled(string? value)
	{
		// Null, empty or whitespace enables; any value outside the five off words, "1" or typos
		// included, also enables.
		if (string.IsNullOrWhiteSpace(value)) return true;
		// Case and surrounding spaces are ignored, so " OFF " disables.
		var normalized = value.Trim().ToLowerInvariant();
		return normalized is not ("0" or "false" or "off" or "no" or "disabled");
	}

	/// <summary>Состояние из переменной окружения (решение принимает сервер при старте).</summary>
	public static bool ReadFromEnvironment()
		=> ParseEnabled(Environment.GetEnvironmentVariable(EnvironmentVariable));
}

using System;
using System.Collections.Generic;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Разбор входного <c>List&lt;VariableInput&gt;</c> для инструментов задания переменных.
///
/// Чистый .NET, без обращения к КОМПАС.
/// </summary>
public static class VariableInputs
{
    /// <summary>
    /// Проверяет список и переводит в <see cref="VariableSpec"/>. Бросает <see cref="ArgumentException"/>
    /// с инструкцией что исправить.
    ///
    /// Порядок проверок выбран так, чтобы исполнитель задачи видел РОВНО ОДНУ ошибку за раз:
    /// пустые поля → формат имени → пустое выражение → ДУБЛИ. Дубли проверяются последними,
    /// уже после того как каждая запись разобрана, — иначе исполнитель чинит дубль и только
    /// потом натыкается на битое имя (две итерации вместо одной).
    /// </summary>
    public static IReadOnlyList<VariableSpec> Parse(IReadOnlyList<VariableInput> variables, string parameterName = "variables")
    {
        if (variables == null || variables.Count == 0)
        {
            throw new ArgumentException("Список variables пуст — нечего задавать.", parameterName);
        }

        // Capacity equals the input count because every entry becomes one spec or the call throws.
        var specs = new List<VariableSpec>(variables.Count);
        // Keyed case-insensitively, but the value keeps the exact spelling first seen, so the
        // error can tell a true repeat from one that differs only in letter case.
        var names = new Dictionary<string, (int Index, string As)>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < variables.Count; index++)
        {
            VariableInput? item = variables[index] ?? throw new ArgumentException($"Переменная [{index}] пустая.", parameterName);
            // Surrounding spaces are dropped before validation, so " width " is stored as "width";
            // a null name counts as empty.
            string name = item.Name?.Trim() ?? "";
            if (name.Length == 0)
            {
                throw new ArgumentException($"Переменная [{index}]: имя не может быть пустым.", parameterName);
            }
            if (!IsValidName(name))
            {
                throw new ArgumentException(
                    $"Переменная [{index}] '{name}': имя может содержать только латинские буквы, цифры и «_», " +
                    "первым символом — букву или «_». Кириллицу и пробелы КОМПАС не принимает (AddNewVariable вернул бы null).",
                    parameterName);
            }
            string expression = item.Expression?.Trim() ?? "";
            if (expression.Length == 0)
            {
                throw new ArgumentException(
                    $"Переменная [{index}] '{name}': выражение не может быть пустым (число «30» или формула «width*2+5»).",
                    parameterName);
            }
            // Ключ без оглядки на регистр: КОМПАС не различает регистр в именах переменных.
            if (names.TryGetValue(name, out (int Index, string As) first))
            {
                // Raised only after the entry passed every per-entry check, so a repeat is
                // reported last for that entry; an earlier entry with a bad name would already
                // have stopped the loop.
                throw new ArgumentException(
                    $"Переменная [{index}] '{name}' повторяется — она уже задана в позиции [{first.Index}]" +
                    (first.As == name ? ". Оставьте одно выражение." : $" как '{first.As}': регистр КОМПАС не различает, «{name}» перезаписала бы «{first.As}». Переименуйте одну."),
                    parameterName);
            }
            // The first occurrence stays in the dictionary; a third copy is reported against
            // position of the first, not the second.
            names[name] = (index, name);
            specs.Add(new VariableSpec(name, expression, item.Note, item.External, item.Information));
        }
        return specs;
    }

    /// <summary>
    /// Имя: первым символом латинская буква или «_», далее латинские буквы, цифры и «_».
    /// </summary>
    public static bool IsValidName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        // The ranges are ASCII only, so Cyrillic or accented letters fail here even though
        // char.IsLetter would accept them.
        if (!(name[0] is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '_'))
        {
            return false;
        }
        // Starts at 1 because the first character was checked separately; digits are allowed only
        // from here on, so "2x" fails and "x2" passes.
        for (int index = 1; index < name.Length; index++)
        {
            if (!(name[index] is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_'))
            {
                return false;
            }
        }
        return true;
    }
}

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Имена в размерном выражении: идентификатор из букв, цифр и подчёркивания, но не с цифрой впереди.
/// </summary>
public static class ExpressionNames
{
    /// <summary>Собирает все имена из выражения в <paramref name="into"/>. Пустая строка ничего не добавляет.</summary>
    public static void CollectInto(string expression, HashSet<string> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        if (string.IsNullOrWhiteSpace(expression))
        {
            return;
        }

        int start = -1;
        // Runs one step past the end, where i == Length acts as a separator. Without it a name
        // ending the string would never be flushed.
        for (int i = 0; i <= expression.Length; i++)
        {
            // IsLetterOrDigit accepts any Unicode letter, so Cyrillic names count. A dot splits
            // names, so "a.b" yields "a" and "b".
            bool inName = i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_');
            if (inName)
            {
                if (start < 0)
                {
                    start = i;
                }
                continue;
            }
            if (start < 0)
            {
                continue;
            }
            var name = expression[start..i];
            start = -1;
            if (!char.IsDigit(name[0]))
            {
                into.Add(name); // why: «2d» — число с буквой, не имя
            }
        }
    }

    /// <summary>Все имена из строки выражения.</summary>
    public static IReadOnlyCollection<string> Collect(string expression)
    {
        // Ordinal comparison keeps names that differ only in case as separate entries.
        HashSet<string> set = new(StringComparer.Ordinal);
        CollectInto(expression, set);
        return set;
    }

    /// <summary>
    /// Имена ВЫЗОВОВ функций: идентификатор (по тем же правилам, что у имени переменной), за которым
    /// после возможных пробелов открывается скобка — <c>abs(t5)</c>, <c>sin(t)*cos(t)</c>.
    /// </summary>
    public static IReadOnlyCollection<string> Functions(string expression)
    {
        HashSet<string> set = new(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(expression))
        {
            return set;
        }

        int start = -1;
        for (int i = 0; i <= expression.Length; i++)
        {
            bool inName = i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_');
            if (inName)
            {
                if (start < 0)
                {
                    start = i;
                }
                continue;
            }
            if (start < 0)
            {
                continue;
            }
            var name = expression[start..i];
            start = -1;
            if (char.IsDigit(name[0]))
            {
                continue; // why: «2d» — число с буквой, не имя
            }

            // Whitespace between the name and the bracket is skipped, so "sin (t)" counts as a
            // call. In "abs(t5)" only "abs" is added, not "t5".
            int j = i;
            while (j < expression.Length && char.IsWhiteSpace(expression[j]))
            {
                j++;
            }

            if (j < expression.Length && expression[j] == '(')
            {
                set.Add(name);
            }
        }

        return set;
    }
}

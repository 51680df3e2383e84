// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Вычислитель размерных выражений
// переменных и параметров операций: числа (десятичная точка), + − * / ^, скобки, унарный минус, имена
// переменных и функции abs, sin, cos (угол — в градусах). Констант вроде pi нет: это имя, как любое другое.
using System.Globalization;

namespace KompasStandIn;

/// <summary>Разбор и вычисление выражения; имена разрешает вызывающий.</summary>
internal sealed class StandInExpression
{
    private readonly string _text;
    private readonly Func<string, double> _resolve;
    private int _at;

    private StandInExpression(string text, Func<string, double> resolve) => (_text, _resolve) = (text, resolve);

    /// <summary>Значение выражения; <paramref name="resolve"/> даёт значение имени или бросает
    /// <see cref="KeyNotFoundException"/>. Ошибка синтаксиса — <see cref="FormatException"/>.</summary>
    public static double Evaluate(string text, Func<string, double> resolve)
    {
        var parser = new StandInExpression(text ?? "", resolve);
        parser.Skip();
        if (parser.AtEnd) throw new FormatException("Пустое выражение.");
        var value = parser.Sum();
        if (!parser.AtEnd) throw new FormatException($"Лишнее в выражении с позиции {parser._at + 1}: «{text![parser._at..]}».");
        return value;
    }

    /// <summary>Имена переменных выражения (без имён функций); синтаксис не проверяется.</summary>
    public static HashSet<string> Names(string text)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        var s = text ?? "";
        for (var i = 0; i < s.Length;)
        {
            if (!IsNameStart(s[i]))
            {
                // Цифры числа («2e3», «10.5») к имени не относятся.
                if (char.IsDigit(s[i]) || s[i] == '.')
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                else i++;
                continue;
            }
            var start = i;
            while (i < s.Length && IsNamePart(s[i])) i++;
            var name = s[start..i];
            var j = i;
            while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
            if (j >= s.Length || s[j] != '(') names.Add(name);
        }
        return names;
    }

    private bool AtEnd => _at >= _text.Length;

    private char Peek => AtEnd ? '\0' : _text[_at];

    private void Skip()
    {
        while (!AtEnd && char.IsWhiteSpace(_text[_at])) _at++;
    }

    private bool Take(char c)
    {
        if (Peek != c) return false;
        _at++;
        Skip();
        return true;
    }

    private bool TakeMinus() => Take('-') || Take('\u2212');

    private double Sum()
    {
        var value = Product();
        while (true)
        {
            if (Take('+')) value += Product();
            else if (TakeMinus()) value -= Product();
            else return value;
        }
    }

    private double Product()
    {
        var value = Unary();
        while (true)
        {
            if (Take('*')) value *= Unary();
            else if (Take('/')) value /= Unary();
            else return value;
        }
    }

    private double Unary()
    {
        if (TakeMinus()) return -Unary();
        if (Take('+')) return Unary();
        return Power();
    }

    private double Power()
    {
        var value = Primary();
        // Степень правоассоциативна: 2^3^2 = 2^9.
        return Take('^') ? Math.Pow(value, Unary()) : value;
    }

    private double Primary()
    {
        if (Take('('))
        {
            var inner = Sum();
            if (!Take(')')) throw new FormatException("Не закрыта скобка.");
            return inner;
        }
        if (char.IsDigit(Peek) || Peek == '.') return Number();
        if (IsNameStart(Peek))
        {
            var start = _at;
            while (!AtEnd && IsNamePart(_text[_at])) _at++;
            var name = _text[start.._at];
            Skip();
            if (!Take('(')) return _resolve(name);
            var argument = Sum();
            if (!Take(')')) throw new FormatException($"Не закрыта скобка функции {name}.");
            // Only abs, sin and cos are recognised, and any other name followed by a bracket
            // throws FormatException here; KOMPAS-3D itself accepts further functions in variable
            // expressions, such as sqrt and tan.
            return name switch
            {
                "abs" => Math.Abs(argument),
                "sin" => Math.Sin(argument * Math.PI / 180),
                "cos" => Math.Cos(argument * Math.PI / 180),
                _ => throw new FormatException($"Неизвестная функция «{name}»."),
            };
        }
        throw new FormatException(AtEnd ? "Выражение оборвано." : $"Неожиданный символ «{Peek}» в позиции {_at + 1}.");
    }

    private double Number()
    {
        var start = _at;
        while (!AtEnd && (char.IsDigit(_text[_at]) || _text[_at] == '.')) _at++;
        if (!AtEnd && (_text[_at] == 'e' || _text[_at] == 'E'))
        {
            var mark = _at++;
            if (!AtEnd && (_text[_at] == '+' || _text[_at] == '-')) _at++;
            if (AtEnd || !char.IsDigit(_text[_at])) _at = mark;
            else while (!AtEnd && char.IsDigit(_text[_at])) _at++;
        }
        var text = _text[start.._at];
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            throw new FormatException($"Не число: «{text}».");
        if (!AtEnd && IsNamePart(_text[_at])) throw new FormatException($"Не число: «{text}{_text[_at]}…».");
        Skip();
        return value;
    }

    private static bool IsNameStart(char c) => char.IsLetter(c) || c == '_';

    private static bool IsNamePart(char c) => char.IsLetterOrDigit(c) || c == '_';
}

// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. STEP подставного приложения — свой
// простой вид текста ISO-10303-21: каждое тело — CSG_SOLID из призм (профиль на плоскости, вытянутый по её
// нормали: EXTRUDED_AREA_SOLID), вырезов и отсекающих полупространств, с цветом (COLOUR_RGB) и прозрачностью
// (SURFACE_STYLE_TRANSPARENT). Читается обратно ровно то, что записано; чужой STEP без таких тел не читается.
using System.Globalization;
using System.Text;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Тело обменного файла: имя, геометрия, цвет (COLORREF КОМПАС) и непрозрачность.</summary>
internal sealed record StandInSolid(string Name, ModelBody Body, int Color = StandInLook.DefaultColor, double Opacity = 1);

/// <summary>Прочитанный STEP: наименование и обозначение изделия и его тела.</summary>
internal sealed record StandInStepModel(string Name, string Marking, IReadOnlyList<StandInSolid> Solids);

internal static class StandInStep
{
    /// <summary>Текст STEP; <paramref name="format"/> — код конвертера (203, 214, 242, 3 — STEP по умолчанию, AP214).</summary>
    public static string Write(string fileName, int format, string name, string marking, IEnumerable<StandInSolid> solids)
    {
        var w = new Writer();
        w.Add($"PRODUCT({Str(marking)},{Str(name)},'',())");
        foreach (var solid in solids) w.Solid(solid);
        var schema = format switch
        {
            203 => "CONFIG_CONTROL_DESIGN",
            242 => "AP242_MANAGED_MODEL_BASED_3D_ENGINEERING_MIM_LF { 1 0 10303 442 1 1 4 }",
            _ => "AUTOMOTIVE_DESIGN { 1 0 10303 214 1 1 1 1 }",
        };
        var stamp = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        return "ISO-10303-21;\nHEADER;\n" +
               $"FILE_DESCRIPTION(({Str("Подставной КОМПАС: тела призмами")}),'2;1');\n" +
               $"FILE_NAME({Str(fileName)},'{stamp}',(''),(''),'KOMPAS-3D stand-in','KOMPAS-3D stand-in','');\n" +
               $"FILE_SCHEMA(('{schema}'));\nENDSEC;\nDATA;\n{w.Text}ENDSEC;\nEND-ISO-10303-21;\n";
    }

    /// <summary>Тела из текста STEP; null — не STEP или разметка не та, что пишет подставное приложение.</summary>
    public static StandInStepModel? Read(string text)
    {
        try
        {
            // Only the entities between the first "DATA;" and the next ENDSEC are read, so a
            // second DATA section, which edition 3 of ISO 10303-21 allows, is ignored.
            var data = text.IndexOf("DATA;", StringComparison.Ordinal);
            if (!text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("ISO-10303-21", StringComparison.Ordinal) || data < 0)
                return null;
            return new Reader(new Parser(text, data + 5).Entities()).Model();
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or KeyNotFoundException
                                      or ArgumentException or IndexOutOfRangeException or NullReferenceException)
        {
            return null;
        }
    }

    // ——— запись ———

    private sealed class Writer
    {
        private readonly StringBuilder _text = new();
        private int _last;

        public string Text => _text.ToString();

        public int Add(string entity)
        {
            _text.Append('#').Append(++_last).Append('=').Append(entity).Append(";\n");
            return _last;
        }

        public void Solid(StandInSolid solid)
        {
            var b = solid.Body;
            var positives = b.Positives.Select(Prism).ToList();
            var cuts = b.Cuts.Select(Prism).ToList();
            var clips = b.Clips.Select(c => Add($"HALF_SPACE_SOLID('',#{Add($"PLANE('',#{Placement(c.Point, c.Normal, null)})")},.F.)")).ToList();
            // CSG_SOLID is written as a name plus three reference lists: prisms, cuts and clipping
            // half-spaces. In ISO 10303-42 a CSG_SOLID has only a name and a single tree-root
            // boolean expression.
            var id = Add($"CSG_SOLID({Str(solid.Name)},{Refs(positives)},{Refs(cuts)},{Refs(clips)})");
            var c = solid.Color;
            var styles = new List<int> { Add($"COLOUR_RGB('',{R((c & 0xFF) / 255.0)},{R(((c >> 8) & 0xFF) / 255.0)},{R(((c >> 16) & 0xFF) / 255.0)})") };
            if (solid.Opacity < 1) styles.Add(Add($"SURFACE_STYLE_TRANSPARENT({R(1 - solid.Opacity)})"));
            // STYLED_ITEM here lists COLOUR_RGB and SURFACE_STYLE_TRANSPARENT directly as its
            // styles, and Reader.Model reads them back that way. In the STEP schemas the styles of
            // a STYLED_ITEM are PRESENTATION_STYLE_ASSIGNMENT entities.
            Add($"STYLED_ITEM('',{Refs(styles)},#{id})");
        }

        private int Prism(Prism p)
        {
            var loops = p.Profile.Loops.Select(l => Add($"COMPOSITE_CURVE('',{Refs(l.Segments.Select(Segment))},.F.)")).ToList();
            // The bounded surface gets an AXIS2_PLACEMENT_3D here, where the schema's
            // CURVE_BOUNDED_SURFACE expects a basis surface such as PLANE.
            var area = Add($"CURVE_BOUNDED_SURFACE('',#{Placement(p.Frame.Origin, p.Frame.Z, p.Frame.X)},{Refs(loops)},.F.)");
            // Two extents along the placement's Z, for example 0.0 and 10.0, stand where the
            // schema's EXTRUDED_AREA_SOLID has an extrusion DIRECTION and one positive depth.
            return Add($"EXTRUDED_AREA_SOLID('',#{area},{R(p.Z0)},{R(p.Z1)})");
        }

        private int Segment(Segment2 s) => s switch
        {
            Line2 l => Add($"POLYLINE('',(#{Point(l.A)},#{Point(l.B)}))"),
            Arc2 a => Add($"TRIMMED_CURVE('',#{Add($"CIRCLE('',#{Add($"AXIS2_PLACEMENT_2D('',#{Point(a.Centre)},$)")},{R(a.Radius)})")}," +
                          $"(PARAMETER_VALUE({R(a.StartAngle)})),(PARAMETER_VALUE({R(a.StartAngle + a.Sweep)}))," +
                          $"{(a.Sweep > 0 ? ".T." : ".F.")},.PARAMETER.)"),
            _ => throw new ArgumentException($"Звено {s.GetType().Name} в STEP не пишется."),
        };

        private int Placement(Vec3 origin, Vec3 z, Vec3? x) =>
            Add($"AXIS2_PLACEMENT_3D('',#{Point(origin)},#{Direction(z)},{(x is { } d ? "#" + Direction(d) : "$")})");

        private int Point(Vec3 p) => Add($"CARTESIAN_POINT('',({R(p.X)},{R(p.Y)},{R(p.Z)}))");

        private int Point(Vec2 p) => Add($"CARTESIAN_POINT('',({R(p.X)},{R(p.Y)}))");

        private int Direction(Vec3 d) => Add($"DIRECTION('',({R(d.X)},{R(d.Y)},{R(d.Z)}))");

        private static string Refs(IEnumerable<int> ids) => "(" + string.Join(",", ids.Select(i => "#" + i)) + ")";
    }

    /// <summary>Число STEP: точное (round-trip) и всегда с точкой.</summary>
    private static string R(double v)
    {
        var s = v.ToString("R", CultureInfo.InvariantCulture);
        if (s.Contains('.')) return s;
        var e = s.IndexOf('E');
        return e < 0 ? s + "." : s[..e] + "." + s[e..];
    }

    /// <summary>Строка STEP: кавычки удваиваются, не-ASCII — кодами \X2\…\X0\.</summary>
    private static string Str(string value)
    {
        var sb = new StringBuilder("'");
        var wide = false;
        foreach (var ch in value)
        {
            if (ch > 126 || ch < 32)
            {
                if (!wide) sb.Append(@"\X2\");
                wide = true;
                sb.Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
                continue;
            }
            if (wide) sb.Append(@"\X0\");
            wide = false;
            sb.Append(ch switch { '\'' => "''", '\\' => @"\\", _ => ch.ToString() });
        }
        if (wide) sb.Append(@"\X0\");
        return sb.Append('\'').ToString();
    }

    // ——— чтение ———

    private sealed record Ref(int Id);

    private sealed record Enumeration(string Value);

    private sealed record Typed(string Name, List<object?> Args);

    /// <summary>Разбор раздела DATA: #n=ИМЯ(аргументы); — в словарь экземпляров.</summary>
    private sealed class Parser(string text, int position)
    {
        private int _at = position;

        public Dictionary<int, Typed> Entities()
        {
            var entities = new Dictionary<int, Typed>();
            while (true)
            {
                Skip();
                if (_at >= text.Length || text.AsSpan(_at).StartsWith("ENDSEC")) return entities;
                Expect('#');
                var id = int.Parse(Word(), CultureInfo.InvariantCulture);
                Skip();
                Expect('=');
                Skip();
                entities[id] = Peek() == '(' ? new Typed("", List()) : (Typed)Value()!;
                Skip();
                Expect(';');
            }
        }

        private object? Value()
        {
            Skip();
            var ch = Peek();
            switch (ch)
            {
                case '$' or '*':
                    _at++;
                    return null;
                case '#':
                    _at++;
                    return new Ref(int.Parse(Word(), CultureInfo.InvariantCulture));
                case '\'':
                    return Quoted();
                case '(':
                    return List();
                case '.':
                    _at++;
                    var value = Word();
                    Expect('.');
                    return new Enumeration(value);
            }
            if (char.IsAsciiDigit(ch) || ch is '-' or '+')
                return double.Parse(Word(), NumberStyles.Float, CultureInfo.InvariantCulture);
            // ISO 10303-21 allows a user-defined keyword beginning with '!', but Word does not
            // accept it as a word. Word then throws FormatException, and Read returns null.
            var name = Word();
            Skip();
            return new Typed(name, List());
        }

        /// <summary>Список в скобках; запятые между элементами необязательны (сложный экземпляр).</summary>
        private List<object?> List()
        {
            Expect('(');
            var items = new List<object?>();
            while (true)
            {
                Skip();
                if (Peek() == ')')
                {
                    _at++;
                    return items;
                }
                items.Add(Value());
                Skip();
                if (Peek() == ',') _at++;
            }
        }

        private string Quoted()
        {
            Expect('\'');
            var sb = new StringBuilder();
            while (true)
            {
                var ch = text[_at++];
                if (ch == '\'')
                {
                    if (_at < text.Length && text[_at] == '\'')
                    {
                        sb.Append('\'');
                        _at++;
                        continue;
                    }
                    return sb.ToString();
                }
                // Besides doubled quotes and backslashes, only \X2\…\X0\ is decoded. The Part 21
                // directives \S\, \P…\, \X\hh and \X4\ pass through as literal characters.
                if (ch == '\\' && text.AsSpan(_at).StartsWith(@"X2\"))
                {
                    _at += 3;
                    while (!text.AsSpan(_at).StartsWith(@"\X0\"))
                    {
                        sb.Append((char)int.Parse(text.AsSpan(_at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        _at += 4;
                    }
                    _at += 4;
                    continue;
                }
                if (ch == '\\' && _at < text.Length && text[_at] == '\\') _at++;
                sb.Append(ch);
            }
        }

        private string Word()
        {
            var start = _at;
            while (_at < text.Length && (char.IsAsciiLetterOrDigit(text[_at]) || text[_at] is '_' or '.' or '-' or '+')
                   && !(text[_at] == '.' && start < _at && !char.IsAsciiDigit(text[start]) && text[start] is not ('-' or '+')))
                _at++;
            if (_at == start) throw new FormatException($"STEP: ожидалось слово в позиции {_at}.");
            return text[start.._at];
        }

        private char Peek() => _at < text.Length ? text[_at] : throw new FormatException("STEP: неожиданный конец текста.");

        private void Expect(char ch)
        {
            if (Peek() != ch) throw new FormatException($"STEP: в позиции {_at} ожидалось «{ch}».");
            _at++;
        }

        private void Skip()
        {
            while (_at < text.Length)
            {
                if (char.IsWhiteSpace(text[_at])) _at++;
                else if (text.AsSpan(_at).StartsWith("/*"))
                {
                    var end = text.IndexOf("*/", _at + 2, StringComparison.Ordinal);
                    _at = end < 0 ? text.Length : end + 2;
                }
                else return;
            }
        }
    }

    /// <summary>Сборка тел по экземплярам: CSG_SOLID → призмы, вырезы, полупространства; стили — по STYLED_ITEM.</summary>
    private sealed class Reader(Dictionary<int, Typed> entities)
    {
        public StandInStepModel Model()
        {
            var product = entities.Values.FirstOrDefault(e => e.Name == "PRODUCT");
            var styles = entities.Values.Where(e => e.Name == "STYLED_ITEM").ToDictionary(e => ((Ref)e.Args[2]!).Id, e => (List<object?>)e.Args[1]!);
            var solids = entities.OrderBy(e => e.Key).Where(e => e.Value.Name == "CSG_SOLID").Select(e =>
            {
                var a = e.Value.Args;
                var body = new ModelBody(Items(a[1]).Select(Prism), Items(a[2]).Select(Prism), Items(a[3]).Select(Clip));
                var (color, opacity) = (StandInLook.DefaultColor, 1.0);
                foreach (var style in styles.GetValueOrDefault(e.Key, []).Select(r => Get(r)))
                {
                    if (style.Name == "COLOUR_RGB")
                        color = Channel(style.Args[1]) | Channel(style.Args[2]) << 8 | Channel(style.Args[3]) << 16;
                    else if (style.Name == "SURFACE_STYLE_TRANSPARENT")
                        opacity = 1 - Num(style.Args[0]);
                }
                return new StandInSolid((string?)a[0] ?? "", body, color, opacity);
            }).ToList();
            return new StandInStepModel((string?)product?.Args[1] ?? "", (string?)product?.Args[0] ?? "", solids);
        }

        private Prism Prism(Typed solid)
        {
            var area = Get(solid.Args[1]);
            var frame = ToFrame(Get(area.Args[1]));
            var loops = Items(area.Args[2]).Select(l => new Loop(Items(l.Args[1]).Select(Segment)));
            return new Prism(frame, new Profile(loops), Num(solid.Args[2]), Num(solid.Args[3]));
        }

        private Plane3 Clip(Typed half)
        {
            var placement = Get(Get(half.Args[1]).Args[1]);
            return new Plane3(Point3(placement.Args[1]), Vector(placement.Args[2]));
        }

        private Segment2 Segment(Typed s)
        {
            if (s.Name == "POLYLINE")
            {
                var points = (List<object?>)s.Args[1]!;
                return new Line2(Point2(points[0]), Point2(points[1]));
            }
            var circle = Get(s.Args[1]);
            var start = Num(((Typed)((List<object?>)s.Args[2]!)[0]!).Args[0]);
            var end = Num(((Typed)((List<object?>)s.Args[3]!)[0]!).Args[0]);
            return new Arc2(Point2(Get(circle.Args[1]).Args[1]), Num(circle.Args[2]), start, end - start);
        }

        private Frame ToFrame(Typed placement) =>
            Frame.Create(Point3(placement.Args[1]), Vector(placement.Args[2]), Vector(placement.Args[3]));

        private Vec3 Point3(object? r) => Get(r).Args[1] is List<object?> c ? new Vec3(Num(c[0]), Num(c[1]), Num(c[2])) : throw new FormatException();

        private Vec2 Point2(object? r) => Get(r).Args[1] is List<object?> c ? new Vec2(Num(c[0]), Num(c[1])) : throw new FormatException();

        private Vec3 Vector(object? r) => Point3(r);

        private IEnumerable<Typed> Items(object? list) => ((List<object?>)list!).Select(Get);

        private Typed Get(object? r) => entities[((Ref)r!).Id];

        private static double Num(object? v) => (double)v!;

        private static int Channel(object? v) => (int)Math.Round(Math.Clamp(Num(v), 0, 1) * 255);
    }
}

/*
 * Turns VRML 2.0 text into preview triangle groups in two passes. The first pass is Reader, which
 * splits the text into tokens and builds a tree of VrmlNode objects whose fields hold numbers,
 * flags and child nodes; it keeps DEF names so that USE returns the same node object. The second
 * pass starts in Parse and walks that tree through Collect, which builds up an Affine world
 * transform through nested Transform nodes and picks one branch of Switch or LOD. Each Shape with
 * an IndexedFaceSet goes to Mesh, which checks indices, fans polygons into triangles, transforms
 * points and reads the material. Every syntax or data problem surfaces as FormatException.
 */
using System.Globalization;
using System.Text;

namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Разбор VRML 2.0 (.wrl), который пишет экспорт КОМПАС, в группы треугольников превью (<see cref="MeshGroup"/>):
/// по группе на каждую фигуру Shape с гранями IndexedFaceSet. Учитываются вложенные Transform, DEF/USE,
/// Switch и LOD; PROTO, EXTERNPROTO и ROUTE пропускаются. Без обращений к КОМПАС — только текст файла.
/// </summary>
public static class VrmlMesh
{
    /// <summary>
    /// Compared ordinally, so the letter case and spacing of the header must match exactly; the
    /// header line begins with '#', so the tokenizer later skips it as an ordinary comment.
    /// </summary>
    private const string Header = "#VRML V2.0";

    /// <summary>
    /// Группы треугольников сцены в порядке обхода. Многоугольники граней разбиваются веером от первой вершины;
    /// фигуры без треугольников в результат не попадают.
    /// </summary>
    /// <exception cref="FormatException">Не VRML 2.0 или разметка нарушена: текст говорит, где именно.</exception>
    public static IReadOnlyList<MeshGroup> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only a byte order mark and whitespace may come before the header; any other leading
        // text, including another comment line, makes the file fail the check.
        if (!text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith(Header, StringComparison.Ordinal))
            throw new FormatException($"Файл не VRML 2.0: нет заголовка «{Header}».");

        var groups = new List<MeshGroup>();
        // The whole scene is parsed before any geometry is built, so a syntax error anywhere in
        // the file throws and no partial list of groups is returned.
        foreach (var node in new Reader(text).Scene())
            Collect(node, Affine.Identity, groups);
        return groups;
    }

    /// <summary>Обход узла: Shape даёт группу, Transform меняет систему координат потомков.</summary>
    private static void Collect(VrmlNode node, Affine world, List<MeshGroup> groups)
    {
        // Shape, Switch and LOD return after their own handling, while Transform only changes
        // world and then falls through. Any other node type, such as a plain Group, is walked
        // through its "children" field with the unchanged transform.
        switch (node.Type)
        {
            case "Shape":
                if (Mesh(node, world) is { } group)
                    groups.Add(group);
                return;
            case "Transform":
                // Then applies Local first and the parent transform after it. For example, a
                // parent translation (1,0,0) over a child scale 2 sends point (1,0,0) to (2,0,0)
                // and then to (3,0,0).
                world = world.Then(Local(node));
                break;
            case "Switch":
                // Показывается только выбранный вариант; по умолчанию (−1) — ни одного.
                var choice = node.Children("choice");
                // The value is cast to int, so a fractional whichChoice is truncated; a negative
                // or too large index shows nothing.
                var which = (int)node.Number("whichChoice", -1);
                if (which >= 0 && which < choice.Count)
                    Collect(choice[which], world, groups);
                return;
            case "LOD":
                // Для превью — самый подробный уровень, первый.
                var levels = node.Children("level");
                if (levels.Count > 0)
                    Collect(levels[0], world, groups);
                return;
        }

        // A node without a "children" field gives an empty list here. A node reused through USE is
        // visited again under whatever transform is current at that point.
        foreach (var child in node.Children("children"))
            Collect(child, world, groups);
    }

    /// <summary>Система координат Transform: T × C × R × SR × S × −SR × −C.</summary>
    private static Affine Local(VrmlNode transform)
    {
        // Vector falls back to the default when the field has a different number of values, so for
        // example a translation with two numbers counts as no translation.
        var t = transform.Vector("translation", 0, 0, 0);
        var c = transform.Vector("center", 0, 0, 0);
        var r = transform.Vector("rotation", 0, 0, 1, 0);
        var s = transform.Vector("scale", 1, 1, 1);
        var so = transform.Vector("scaleOrientation", 0, 0, 1, 0);
        // Each Then applies its argument before what came earlier, so a point passes through −C,
        // the inverse scale orientation, S, SR, R, C and T, in that order. Example: center
        // (1,0,0), scale 2 and point (2,0,0) give (1,0,0), then (2,0,0), then (3,0,0).
        return Affine.Translation(t[0], t[1], t[2])
            .Then(Affine.Translation(c[0], c[1], c[2]))
            .Then(Affine.Rotation(r[0], r[1], r[2], r[3]))
            .Then(Affine.Rotation(so[0], so[1], so[2], so[3]))
            .Then(Affine.Scale(s[0], s[1], s[2]))
            .Then(Affine.Rotation(so[0], so[1], so[2], -so[3]))
            .Then(Affine.Translation(-c[0], -c[1], -c[2]));
    }

    /// <summary>Треугольники фигуры; <c>null</c> — у неё нет граней IndexedFaceSet.</summary>
    private static MeshGroup? Mesh(VrmlNode shape, Affine world)
    {
        // A missing geometry field, or geometry of any other type, makes the Shape contribute no
        // group.
        if (shape.Child("geometry") is not { Type: "IndexedFaceSet" } faces)
            return null;

        // Without a Coordinate node the vertex count is zero, so any non-negative index in
        // coordIndex fails the range check below.
        var points = faces.Child("coord") is { Type: "Coordinate" } coord ? coord.Numbers("point") : [];
        if (points.Count % 3 != 0)
            throw new FormatException($"VRML: в Coordinate {points.Count} чисел — не кратно трём.");
        int vertices = points.Count / 3;

        // Обход против часовой стрелки, если ccw не выключен; зеркальный Transform его переворачивает.
        bool flip = !faces.Flag("ccw", true) ^ world.Determinant < 0;
        var indices = new List<int>();
        var polygon = new List<int>();
        foreach (var value in faces.Numbers("coordIndex"))
        {
            // Only whole numbers from −1 upward are accepted; both 2.5 and −2 are rejected.
            if (value != Math.Floor(value) || value < -1)
                throw new FormatException(
                    $"VRML: в coordIndex «{value.ToString(CultureInfo.InvariantCulture)}» — ни номер вершины, ни −1.");
            int index = (int)value;
            // −1 closes the current polygon. The final polygon is flushed after the loop, so a
            // trailing −1 is optional.
            if (index == -1)
            {
                Fan(polygon, indices, flip);
                continue;
            }
            // Example: 12 numbers in point give 4 vertices, so indices 0–3 are valid and index 4
            // throws.
            if (index >= vertices)
                throw new FormatException($"VRML: номер вершины {index} вне списка из {vertices} точек.");
            polygon.Add(index);
        }
        Fan(polygon, indices, flip);
        // An empty coordIndex, or polygons with fewer than three vertices, count the same as
        // having no faces.
        if (indices.Count == 0)
            return null;

        // All points are kept, including those no face uses, so each index i still addresses
        // positions[3i..3i+2].
        var positions = new double[points.Count];
        for (int i = 0; i < points.Count; i += 3)
            world.Apply(points[i], points[i + 1], points[i + 2], positions.AsSpan(i, 3));

        IReadOnlyList<double>? color = null;
        double transparency = 0;
        // Without an appearance or a Material, color stays null and transparency stays 0.
        if (shape.Child("appearance")?.Child("material") is { Type: "Material" } material)
        {
            // Материал без diffuseColor — цвет VRML по умолчанию.
            var diffuse = material.Numbers("diffuseColor");
            // A diffuseColor of any length other than three also falls back to grey 0.8.
            color = diffuse.Count == 3 ? diffuse : [0.8, 0.8, 0.8];
            transparency = material.Number("transparency", 0);
        }
        return new MeshGroup(positions, indices, color, transparency);
    }

    /// <summary>Многоугольник веером от первой вершины; меньше трёх вершин — ничего. Список очищается.</summary>
    private static void Fan(List<int> polygon, List<int> indices, bool flip)
    {
        // Example: polygon [0,1,2,3] gives the triangles (0,1,2) and (0,2,3); with flip it gives
        // (0,2,1) and (0,3,2). With fewer than three vertices the loop does not run.
        for (int i = 1; i + 1 < polygon.Count; i++)
        {
            indices.Add(polygon[0]);
            indices.Add(flip ? polygon[i + 1] : polygon[i]);
            indices.Add(flip ? polygon[i] : polygon[i + 1]);
        }
        // The caller reuses one list for every polygon of the face set, so it must be emptied
        // after each one.
        polygon.Clear();
    }

    /// <summary>Значение поля: числа, строки, логические значения и узлы, как они встретились.</summary>
    private sealed class FieldValue
    {
        /// <summary>
        /// Values are sorted by kind and their original order is lost; strings, NULL and IS
        /// references are read but not stored.
        /// </summary>
        public List<double> Numbers { get; } = [];
        public List<bool> Flags { get; } = [];
        public List<VrmlNode> Nodes { get; } = [];
    }

    /// <summary>Узел сцены: тип и поля.</summary>
    private sealed class VrmlNode(string type)
    {
        public string Type { get; } = type;
        /// <summary>
        /// A field name that appears twice in one node keeps only the value read last.
        /// </summary>
        public Dictionary<string, FieldValue> Fields { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Only the first node of the field is returned; Children gives the whole list, or an empty
        /// list when the field is absent.
        /// </summary>
        public VrmlNode? Child(string field) =>
            Fields.TryGetValue(field, out var v) && v.Nodes.Count > 0 ? v.Nodes[0] : null;

        public IReadOnlyList<VrmlNode> Children(string field) =>
            Fields.TryGetValue(field, out var v) ? v.Nodes : [];

        public IReadOnlyList<double> Numbers(string field) =>
            Fields.TryGetValue(field, out var v) ? v.Numbers : [];

        /// <summary>
        /// Only the first number is used, so for a vector field this returns its first component.
        /// </summary>
        public double Number(string field, double fallback) =>
            Fields.TryGetValue(field, out var v) && v.Numbers.Count > 0 ? v.Numbers[0] : fallback;

        public bool Flag(string field, bool fallback) =>
            Fields.TryGetValue(field, out var v) && v.Flags.Count > 0 ? v.Flags[0] : fallback;

        /// <summary>Вектор поля; другой длины или без поля — значение по умолчанию.</summary>
        public IReadOnlyList<double> Vector(string field, params double[] fallback)
        {
            var numbers = Numbers(field);
            // When the length matches, the parsed list itself is returned rather than a copy.
            return numbers.Count == fallback.Length ? numbers : fallback;
        }
    }

    /// <summary>Аффинное преобразование: матрица 3×3 и перенос.</summary>
    private sealed class Affine(double[] m)
    {
        // Строки: m[0..3] = (r00 r01 r02 tx), m[4..7] = (r10 r11 r12 ty), m[8..11] = (r20 r21 r22 tz).
        private readonly double[] _m = m;

        /// <summary>
        /// One shared instance; none of the shown members change _m, so sharing it between
        /// transforms keeps it intact.
        /// </summary>
        public static Affine Identity { get; } = new([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0]);

        public static Affine Translation(double x, double y, double z) => new([1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z]);

        public static Affine Scale(double x, double y, double z) => new([x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0]);

        /// <summary>Поворот на <paramref name="angle"/> радиан вокруг оси; нулевая ось — без поворота.</summary>
        public static Affine Rotation(double x, double y, double z, double angle)
        {
            // A zero-length axis or a zero angle gives the identity; otherwise the axis is
            // normalised before the rotation matrix is built.
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length == 0 || angle == 0)
                return Identity;
            (x, y, z) = (x / length, y / length, z / length);
            // Example: axis (0,0,1) with angle π/2 gives a first row of (0,−1,0), so point (1,0,0)
            // maps to (0,1,0).
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            return new([
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
            ]);
        }

        /// <summary>
        /// Only the 3×3 linear part is used and translation is ignored; a mirror gives a negative
        /// value, for example Scale(−1,1,1) gives −1.
        /// </summary>
        public double Determinant =>
            _m[0] * (_m[5] * _m[10] - _m[6] * _m[9])
            - _m[1] * (_m[4] * _m[10] - _m[6] * _m[8])
            + _m[2] * (_m[4] * _m[9] - _m[5] * _m[8]);

        /// <summary>Сначала <paramref name="inner"/>, потом это преобразование.</summary>
        public Affine Then(Affine inner)
        {
            // Treats both transforms as 4×4 matrices with an implicit bottom row (0,0,0,1) and
            // computes this × inner. The translation column becomes this transform's translation
            // plus this transform's linear part applied to inner's translation.
            var a = _m;
            var b = inner._m;
            var r = new double[12];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    // Only the translation column starts from this transform's own offset, because
                    // of the implicit 1 in inner's bottom row.
                    double sum = col == 3 ? a[row * 4 + 3] : 0;
                    for (int k = 0; k < 3; k++)
                        sum += a[row * 4 + k] * b[k * 4 + col];
                    r[row * 4 + col] = sum;
                }
            }
            return new Affine(r);
        }

        public void Apply(double x, double y, double z, Span<double> target)
        {
            // target must hold at least three values; x, y and z are read in full before any
            // write, so target may overlap the source storage.
            for (int row = 0; row < 3; row++)
                target[row] = _m[row * 4] * x + _m[row * 4 + 1] * y + _m[row * 4 + 2] * z + _m[row * 4 + 3];
        }
    }

    /// <summary>
    /// End also serves in Read as the marker that a character is not a single-character token.
    /// </summary>
    private enum TokenKind { End, Word, Number, String, OpenBrace, CloseBrace, OpenBracket, CloseBracket }

    /// <summary>
    /// Number is meaningful only for Number tokens. Line is where a word ends, or where a string
    /// starts, and it is used in error messages.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text, double Number, int Line);

    /// <summary>Чтение сцены: лексемы, узлы с полями, DEF/USE.</summary>
    private sealed class Reader(string text)
    {
        /// <summary>
        /// A later DEF with the same name replaces the earlier entry, so each USE resolves to the
        /// most recent DEF read before it.
        /// </summary>
        private readonly Dictionary<string, VrmlNode> _defined = new(StringComparer.Ordinal);
        private int _position;
        private int _line = 1;
        /// <summary>
        /// One token of lookahead; Peek fills it and Next empties it, and all other methods read
        /// tokens only through these two.
        /// </summary>
        private Token? _peeked;

        public List<VrmlNode> Scene()
        {
            var nodes = new List<VrmlNode>();
            while (Peek().Kind != TokenKind.End)
            {
                if (!SkipStatement())
                    nodes.Add(ReadNode());
            }
            return nodes;
        }

        /// <summary>PROTO, EXTERNPROTO и ROUTE геометрии превью не несут — пропускаются целиком.</summary>
        private bool SkipStatement()
        {
            var token = Peek();
            if (token.Kind != TokenKind.Word)
                return false;
            switch (token.Text)
            {
                // Four tokens are consumed: ROUTE, the source, TO and the target, for example
                // "a.x", "TO" and "b.y".
                case "ROUTE":
                    // ROUTE узел.событие TO узел.событие
                    for (int i = 0; i < 4; i++)
                        Next();
                    return true;
                case "PROTO":
                    // The keyword and the prototype name are consumed, then the interface in
                    // brackets and the body in braces; each group must be present, or Expect
                    // throws.
                    Next();
                    Next();
                    SkipGroup(TokenKind.OpenBracket, TokenKind.CloseBracket);
                    SkipGroup(TokenKind.OpenBrace, TokenKind.CloseBrace);
                    return true;
                case "EXTERNPROTO":
                    Next();
                    Next();
                    SkipGroup(TokenKind.OpenBracket, TokenKind.CloseBracket);
                    // The URL part is either a bracketed list or a single token, usually a string.
                    if (Peek().Kind == TokenKind.OpenBracket)
                        SkipGroup(TokenKind.OpenBracket, TokenKind.CloseBracket);
                    else
                        Next();
                    return true;
                default:
                    return false;
            }
        }

        private void SkipGroup(TokenKind open, TokenKind close)
        {
            Expect(open);
            // Only the delimiters of the chosen kind affect depth. Braces inside strings arrive as
            // String tokens and are not counted.
            for (int depth = 1; depth > 0;)
            {
                var token = Next();
                if (token.Kind == TokenKind.End)
                    throw Error(token, "скобка не закрыта до конца файла");
                if (token.Kind == open)
                    depth++;
                else if (token.Kind == close)
                    depth--;
            }
        }

        private VrmlNode ReadNode()
        {
            var token = Next();
            // USE must refer to a node defined earlier in the text; the very same object is
            // returned, so changes to it would show at every use.
            if (token is { Kind: TokenKind.Word, Text: "USE" })
            {
                var name = ExpectWord();
                return _defined.TryGetValue(name, out var used)
                    ? used
                    : throw Error(token, $"USE {name} без предшествующего DEF {name}");
            }

            string? definedAs = null;
            if (token is { Kind: TokenKind.Word, Text: "DEF" })
            {
                definedAs = ExpectWord();
                token = Next();
            }
            // A node must start with a word naming its type, including when it follows a DEF name.
            if (token.Kind != TokenKind.Word)
                throw Error(token, $"ожидался узел, а встретилось «{token.Text}»");

            var node = new VrmlNode(token.Text);
            Expect(TokenKind.OpenBrace);
            while (Peek().Kind != TokenKind.CloseBrace)
            {
                if (Peek().Kind == TokenKind.End)
                    throw Error(Peek(), $"узел {node.Type} не закрыт «}}»");
                // ROUTE and PROTO statements are also allowed between the fields of a node.
                if (SkipStatement())
                    continue;
                var field = ExpectWord();
                node.Fields[field] = ReadValue();
            }
            // Consumes the closing brace that the loop stopped on.
            Next();

            // The name is registered only after the body has been read, so a USE of it inside its
            // own body fails, or resolves to an earlier DEF with the same name.
            if (definedAs is not null)
                _defined[definedAs] = node;
            return node;
        }

        /// <summary>Значение поля: список в квадратных скобках, числа подряд или одно значение.</summary>
        private FieldValue ReadValue()
        {
            var value = new FieldValue();
            if (Peek().Kind == TokenKind.OpenBracket)
            {
                Next();
                while (Peek().Kind != TokenKind.CloseBracket)
                {
                    if (Peek().Kind == TokenKind.End)
                        throw Error(Peek(), "список не закрыт «]»");
                    ReadItem(value);
                }
                Next();
                return value;
            }

            // A single value that turns out to be a number also takes in the numbers right after
            // it. For example, "translation 1 2 3" gives [1,2,3], and the next field name, a Word,
            // stops the loop.
            ReadItem(value);
            // Вектор без скобок (SFVec3f, SFColor, SFRotation) — числа подряд до следующего поля.
            if (value.Numbers.Count == 1)
            {
                while (Peek().Kind == TokenKind.Number)
                    value.Numbers.Add(Next().Number);
            }
            return value;
        }

        private void ReadItem(FieldValue value)
        {
            var token = Peek();
            switch (token)
            {
                case { Kind: TokenKind.Number }:
                    Next();
                    value.Numbers.Add(token.Number);
                    break;
                case { Kind: TokenKind.String }:
                    Next();
                    break;
                // Only the exact uppercase words count as flags; any other word is read as the
                // start of a node.
                case { Kind: TokenKind.Word, Text: "TRUE" or "FALSE" }:
                    Next();
                    value.Flags.Add(token.Text == "TRUE");
                    break;
                case { Kind: TokenKind.Word, Text: "NULL" }:
                    Next();
                    break;
                case { Kind: TokenKind.Word, Text: "IS" }:
                    // The IS keyword and the interface name after it are consumed and produce no
                    // value.
                    Next();
                    ExpectWord();
                    break;
                case { Kind: TokenKind.Word }:
                    value.Nodes.Add(ReadNode());
                    break;
                // A brace, a closing bracket or the end of file at this point is an error.
                default:
                    throw Error(token, $"неожиданное «{token.Text}» в значении поля");
            }
        }

        private string ExpectWord()
        {
            var token = Next();
            return token.Kind == TokenKind.Word ? token.Text : throw Error(token, $"ожидалось имя, а встретилось «{token.Text}»");
        }

        private void Expect(TokenKind kind)
        {
            var token = Next();
            if (token.Kind != kind)
                throw Error(token, $"ожидалось «{Symbol(kind)}», а встретилось «{token.Text}»");
        }

        private static string Symbol(TokenKind kind) => kind switch
        {
            TokenKind.OpenBrace => "{",
            TokenKind.CloseBrace => "}",
            TokenKind.OpenBracket => "[",
            TokenKind.CloseBracket => "]",
            _ => kind.ToString(),
        };

        private static FormatException Error(Token at, string what) =>
            new($"VRML, строка {at.Line}: {what}.");

        /// <summary>
        /// The token is read at most once, however many times Peek is called before Next.
        /// </summary>
        private Token Peek() => _peeked ??= Read();

        private Token Next()
        {
            var token = Peek();
            _peeked = null;
            return token;
        }

        /// <summary>Очередная лексема; запятые — разделители, как пробелы, <c>#</c> — комментарий до конца строки.</summary>
        private Token Read()
        {
            // Skips whitespace, commas, byte order marks and comments. A comment stops before its
            // '\n', so that newline is still counted in the next turn of the loop.
            while (_position < text.Length)
            {
                char ch = text[_position];
                if (ch == '#')
                {
                    while (_position < text.Length && text[_position] != '\n')
                        _position++;
                }
                else if (char.IsWhiteSpace(ch) || ch == ',' || ch == '\uFEFF')
                {
                    if (ch == '\n')
                        _line++;
                    _position++;
                }
                else
                {
                    break;
                }
            }
            if (_position >= text.Length)
                return new Token(TokenKind.End, "конец файла", 0, _line);

            char first = text[_position];
            // Braces and brackets are always single-character tokens, even when there is no space
            // around them.
            var single = first switch
            {
                '{' => TokenKind.OpenBrace,
                '}' => TokenKind.CloseBrace,
                '[' => TokenKind.OpenBracket,
                ']' => TokenKind.CloseBracket,
                _ => TokenKind.End,
            };
            if (single != TokenKind.End)
            {
                _position++;
                return new Token(single, first.ToString(), 0, _line);
            }
            if (first == '"')
                return ReadString();

            int start = _position;
            // A word runs up to the next delimiter, so "a.b" stays one token and "1,2" becomes
            // two.
            while (_position < text.Length && !IsDelimiter(text[_position]))
                _position++;
            string word = text[start.._position];
            // A word is a number only when it begins with a digit, a sign or a point and also
            // parses as one; for example "-x" stays a Word.
            if ((char.IsAsciiDigit(first) || first is '+' or '-' or '.') && TryNumber(word, out double number))
                return new Token(TokenKind.Number, word, number, _line);
            return new Token(TokenKind.Word, word, 0, _line);
        }

        private Token ReadString()
        {
            // The token keeps the line on which the string starts, even when the string spans
            // several lines.
            int line = _line;
            var sb = new StringBuilder();
            _position++;
            while (_position < text.Length && text[_position] != '"')
            {
                char ch = text[_position++];
                // A backslash makes the next character literal, so \" and \\ append " and \.
                if (ch == '\\' && _position < text.Length)
                    ch = text[_position++];
                if (ch == '\n')
                    _line++;
                sb.Append(ch);
            }
            if (_position >= text.Length)
                throw new FormatException($"VRML, строка {line}: строка не закрыта кавычкой.");
            _position++;
            return new Token(TokenKind.String, sb.ToString(), 0, line);
        }

        private static bool IsDelimiter(char ch) =>
            char.IsWhiteSpace(ch) || ch is ',' or '{' or '}' or '[' or ']' or '"' or '#';

        private static bool TryNumber(string word, out double number)
        {
            // Hexadecimal values are parsed on their own because NumberStyles.Float rejects them;
            // for example "0xFF" gives 255.
            if (word.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(word.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long hex))
            {
                number = hex;
                return true;
            }
            // The invariant culture makes '.' the decimal separator and allows exponents such as
            // 1e-3.
            return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}

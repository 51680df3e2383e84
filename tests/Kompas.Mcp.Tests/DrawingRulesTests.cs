/*
 * Checks drawing rules that need no KOMPAS session: parsing words into enums, mapping enums to
 * KOMPAS constants, tolerance strings, circle matching and addressing, input checks, stamp fields
 * and read-back text. Each test calls static helpers directly with literal inputs and compares
 * either the returned value or the exception's message and ParamName. No state is shared, so the
 * tests can run in any order. Many assertions match message prefixes or fragments, which makes the
 * refusal wording in the helpers part of what these tests pin down.
 */
using Kompas.Mcp.Core.Drawings;
using Kompas6Constants;

namespace Kompas.Mcp.Tests;

/// <summary>Правила чертежа без КОМПАС: разбор слов агента, перевод в константы, допуски, адреса, проверки входов, штамп.</summary>
public sealed class DrawingRulesTests
{
    /// <summary>
    /// Each row names the parser, the raw word and the enum member name expected. The switch boxes
    /// every result as object, so enums of different types are compared through ToString. The rows
    /// show trimming and case folding (" Custom " → User, "СЕЧЕНИЕ" → Section) and defaults for
    /// blank input: "" gives Axis and null gives Cut.
    /// </summary>
    [Theory]
    [InlineData("orientation", "V", "Vertical")]
    [InlineData("orientation", "параллельная", "Parallel")]
    [InlineData("angle", "тупой", "Max")]
    [InlineData("angle", "more180", "More")]
    [InlineData("format", " Custom ", "User")]
    [InlineData("format", "a3", "A3")]
    [InlineData("rough", "с удалением материала", "DeleteMaterial")]
    [InlineData("rough", "любая", "NoProcessing")]
    [InlineData("shelf", "вверх", "Up")]
    [InlineData("axis", "", "Axis")]
    [InlineData("axis", "центровая", "Center")]
    [InlineData("section", "СЕЧЕНИЕ", "Section")]
    [InlineData("section", null, "Cut")]
    [InlineData("arrow", " Справа ", "Right")]
    [InlineData("projection", "main", "Front")]
    [InlineData("projection", "изометрия", "Iso")]
    public void ParseAcceptsEnglishRussianAndShortForms(string what, string? value, string expected) =>
        Assert.Equal(expected, (what switch
        {
            "orientation" => DimensionOrientations.Parse(value!),
            "angle" => AngleDimensionTypes.Parse(value!),
            "format" => PaperFormats.Parse(value!),
            "rough" => RoughSignTypes.Parse(value!),
            "shelf" => ShelfDirections.Parse(value!),
            "axis" => AxisKinds.Parse(value!),
            "section" => SectionKinds.Parse(value!),
            "arrow" => ArrowSides.Parse(value!),
            _ => (object)ViewProjections.Parse(value!),
        }).ToString());

    /// <summary>
    /// A refusal must echo the rejected word in quotes and then list the accepted words. The
    /// main-view row goes through ModelOrientations.ToKompas rather than a Parse method. The last
    /// row checks that a JSON object pasted into one field gets a hint to pass its members as
    /// separate fields.
    /// </summary>
    [Theory]
    [InlineData("orientation", "diagonal", "Неизвестная ориентация размера 'diagonal'. Допустимо: horizontal, vertical, parallel.")]
    [InlineData("format", "A6", "Неизвестный формат листа 'A6'. Допустимо: A0, A1, A2, A3, A4, A5, user.")]
    [InlineData("arrow", "up", "Неизвестная сторона стрелок 'up'. Допустимо: left (слева по направлению ломаной) | right (справа).")]
    [InlineData("projection", "sideways", "Неизвестная проекция вида 'sideways'. Допустимо: front | back | top | bottom | left | right | iso.")]
    [InlineData("main", "under", "Неизвестная ориентация главного вида 'under'. Допустимо: front | back | top | bottom | left | right | iso.")]
    [InlineData("section", "{\"kind\":\"cut\"}", "в kind пришёл JSON с аргументами — передайте их отдельными полями: kind=\"cut\".")]
    public void ParseRefusesUnknownWordsWithTheAcceptedList(string what, string value, string message)
    {
        // ThrowsAny accepts ArgumentException subclasses as well. The (object) cast on the default
        // arm gives all switch arms one common type.
        var ex = Assert.ThrowsAny<ArgumentException>(() => what switch
        {
            "orientation" => DimensionOrientations.Parse(value),
            "format" => PaperFormats.Parse(value),
            "arrow" => ArrowSides.Parse(value),
            "projection" => ViewProjections.Parse(value),
            "main" => ModelOrientations.ToKompas(value),
            _ => (object)SectionKinds.Parse(value),
        });
        // StartsWith lets the helpers append text after the fixed prefix without breaking the
        // test.
        Assert.StartsWith(message, ex.Message);
    }

    /// <summary>
    /// Every PaperFormat must survive a ToKompas/FromKompas round trip. The other enums are
    /// spot-checked with one member each.
    /// </summary>
    [Fact]
    public void ToKompasMapsEveryValueAndBackWhereTheCodeReadsIt()
    {
        foreach (var format in Enum.GetValues<PaperFormat>())
            Assert.Equal(format, PaperFormats.FromKompas(PaperFormats.ToKompas(format)));
        Assert.Equal(ksLineDimensionOrientationEnum.ksDimPositionVertical, DimensionOrientations.ToKompas(DimensionOrientation.Vertical));
        Assert.Equal(ksAngleDimTypeEnum.ksAngleMore, AngleDimensionTypes.ToKompas(AngleDimensionType.More));
        Assert.Equal(ksRoughSignEnum.ksWithoutDeleteMaterialType, RoughSignTypes.ToKompas(RoughSignType.WithoutDeleteMaterial));
        Assert.Equal(ksShelfDirectionEnum.ksLSDown, ShelfDirections.ToKompas(ShelfDirection.Down));
        // Auto has no shelf constant of its own, so converting it throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => ShelfDirections.ToKompas(ShelfDirection.Auto));
        // Section kinds and arrow sides map to booleans: Section gives true and Right gives false.
        Assert.True(SectionKinds.ToKompas(SectionKind.Section));
        Assert.Equal("сечение", SectionKinds.Describe(SectionKind.Section));
        Assert.False(ArrowSides.ToKompas(ArrowSide.Right));
        // The main-view word is case-insensitive ("ISO"), and null falls back to the front
        // orientation name.
        Assert.Equal("#Изометрия XYZ", ModelOrientations.ToKompas("ISO"));
        Assert.Equal("#Спереди", ModelOrientations.ToKompas(null));
        // The result is an object array of boxed ints compared element by element: Front→1, Top→3,
        // Iso→7.
        Assert.Equal(new object[] { 1, 3, 7 }, ViewProjections.ToKompas([ViewProjection.Front, ViewProjection.Top, ViewProjection.Iso]));
    }

    [Fact]
    public void ProjectionListAlwaysStartsWithTheMainView()
    {
        // Null gives the Standard set, while an explicitly empty list still yields the front view
        // alone.
        Assert.Equal(ViewProjections.Standard, ViewProjections.ParseList(null));
        Assert.Equal([ViewProjection.Front], ViewProjections.ParseList([]));
        // Trace: "left" is kept, " " is dropped, "front" moves to the head, "слева" repeats Left
        // and is dropped, and "top" is appended, giving Front, Left, Top.
        Assert.Equal([ViewProjection.Front, ViewProjection.Left, ViewProjection.Top],
            ViewProjections.ParseList(["left", " ", "front", "слева", "top"]));
    }

    /// <summary>
    /// ToleranceSpec equality compares all four fields. Blank or null input means no tolerance. A
    /// quality or fit code such as "H7/h6" is kept verbatim with zero deviations. Deviations accept
    /// a comma decimal, "±" or "+-", a slash or space separator and the Unicode minus, so
    /// "+0.2/−0.1" gives upper 0.2 and lower -0.1.
    /// </summary>
    [Theory]
    [InlineData(null, ToleranceKind.None, "", 0, 0)]
    [InlineData("  ", ToleranceKind.None, "", 0, 0)]
    [InlineData("H7", ToleranceKind.Quality, "H7", 0, 0)]
    [InlineData("H7/h6", ToleranceKind.Quality, "H7/h6", 0, 0)]
    [InlineData("±0,1", ToleranceKind.Deviations, "", 0.1, -0.1)]
    [InlineData("+-0.05", ToleranceKind.Deviations, "", 0.05, -0.05)]
    [InlineData("+0.2/−0.1", ToleranceKind.Deviations, "", 0.2, -0.1)]
    [InlineData("+0.1 +0.1", ToleranceKind.Deviations, "", 0.1, 0.1)]
    public void ToleranceParsesQualityAndDeviations(string? input, ToleranceKind kind, string quality, double upper, double lower) =>
        Assert.Equal(new ToleranceSpec(kind, quality, upper, lower), DimensionTextOptions.ParseTolerance(input));

    /// <summary>
    /// A negative number after "±" is refused. Reversed bounds are refused with both numbers
    /// echoed. An unsigned first value and a fit with spaces around the slash are simply not
    /// recognised.
    /// </summary>
    [Theory]
    [InlineData("±-0.1", "после «±» ожидается неотрицательное число.")]
    [InlineData("-0.2/+0.1", "верхнее отклонение (-0.2) меньше нижнего (+0.1).")]
    [InlineData("0.2/-0.1", "не распознано.")]
    [InlineData("H7 / h6", "не распознано.")]
    public void ToleranceRefusesWhatItCannotRead(string input, string why)
    {
        var ex = Assert.Throws<ArgumentException>(() => DimensionTextOptions.ParseTolerance(input));
        // The message has three parts in order: the raw input in guillemets, the specific reason,
        // then the list of accepted forms.
        Assert.StartsWith($"Не удалось разобрать допуск «{input}»: {why} Допустимые формы:", ex.Message);
        // ParamName must be "tolerance" whatever the reason for refusal.
        Assert.Equal("tolerance", ex.ParamName);
    }

    [Fact]
    public void TextOptionsDescribeWhatIsWrittenAndWhatWasReadBack()
    {
        // Blank prefix, suffix or text values become null, and non-blank ones are trimmed.
        var options = DimensionTextOptions.Parse("±0.1", " 2x ", "", "Ø20");
        Assert.Null(options.Suffix);
        // Describe reports the override first and states that auto-measurement is off, then the
        // trimmed prefix, then the deviations.
        Assert.Equal("текст номинала заменён на «Ø20» (авто-измерение отключено), приставка «2x», отклонения +0.1/-0.1", options.Describe());
        // When every input is blank or null, the options object reports IsEmpty.
        Assert.True(DimensionTextOptions.Parse(null, " ", null, "").IsEmpty);
        // The quality string is trimmed, and a zero upper deviation prints as "+0".
        Assert.Equal("допуск H7, отклонения +0/-0.025", DimensionTextOptions.DescribeReadBack(true, " H7 ", true, 0, -0.025));
        // With both flags false nothing is reported, even though a quality string is passed.
        Assert.Equal("", DimensionTextOptions.DescribeReadBack(false, "H7", false, 0, 0));
    }

    /// <summary>
    /// The first and third candidates share centre (10,10) and radius 5, which gives an ambiguous
    /// match. The first uses the constructor defaults, which the error message shows as circle[0].
    /// </summary>
    private static readonly CircleCandidate[] Candidates =
    [
        new(10, 10, 5), new(40, 0, 3, "circle", 1), new(10, 10, 5, "arc", 0), new(70, 0, 8, "arc", 1),
    ];

    [Fact]
    public void CircularMatchRefusesAmbiguityAndAbsenceWithAddresses()
    {
        // A query 0.5 off in both centre and radius, with last argument 1, matches only the R8 arc
        // at (70,0), so array position 3 is returned.
        Assert.Equal(3, CircularObjectMatch.SelectMatchIndex(Candidates, 70.5, 0, 8.5, 1));
        // Two candidates fit, so selection throws and lists both addresses instead of picking one.
        var twice = Assert.Throws<InvalidOperationException>(() => CircularObjectMatch.SelectMatchIndex(Candidates, 10, 10, 5, 1));
        Assert.Contains("подходит 2 — circle[0], arc[0]", twice.Message);
        // Radius 9 fits nothing near (41,0), so the error names the nearest object with its kind,
        // index, radius and centre.
        var none = Assert.Throws<InvalidOperationException>(() => CircularObjectMatch.SelectMatchIndex(Candidates, 41, 0, 9, 1));
        Assert.Contains("Рядом: окружность circle[1] R3 в (40,0).", none.Message);
    }

    [Fact]
    public void CircularAddressSelectsByKindAndIndex()
    {
        // The kind word is trimmed, case-folded and may be Russian. Arc number 1 is found at array
        // position 3.
        Assert.Equal(3, CircularObjectMatch.SelectByAddress(Candidates, " ДУГА ", 1));
        // Only two circles exist, so index 2 is out of range, and the message gives the count and
        // the valid range.
        var range = Assert.Throws<ArgumentOutOfRangeException>(() => CircularObjectMatch.SelectByAddress(Candidates, "circle", 2));
        Assert.StartsWith("На виде объектов типа circle: 2. Допустимый objectIndex 0..1.", range.Message);
        // An unknown kind throws ArgumentException rather than an out-of-range error.
        Assert.Throws<ArgumentException>(() => CircularObjectMatch.SelectByAddress(Candidates, "ellipse", 0));
        // No kind together with index -1 means no address at all.
        Assert.Null(CircularObjectMatch.ParseAddressInput(null, -1));
        // An empty kind with an index defaults to circle.
        Assert.Equal(("circle", 2), CircularObjectMatch.ParseAddressInput("", 2));
        // A kind given with index -1 is refused because the index is missing.
        Assert.Contains("задан без objectIndex", Assert.Throws<ArgumentException>(() => CircularObjectMatch.ParseAddressInput("arc", -1)).Message);
    }

    [Fact]
    public void ModelPathScaleAndSheetChecks()
    {
        // The path is trimmed and resolved against the current directory, and the upper-case .M3D
        // extension is accepted.
        Assert.Equal(Path.GetFullPath("a/val.M3D"), DrawingValidation.NormalizeModelPath(" a/val.M3D "));
        Assert.Contains("Недопустимое расширение файла модели '.cdw'", Assert.Throws<ArgumentException>(() => DrawingValidation.NormalizeModelPath("val.cdw")).Message);
        // Scale must be a real number, and sheet numbers start at 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => DrawingValidation.RequireScale(double.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => DrawingValidation.RequireSheetNumber(0));
        // Text made only of whitespace, including a newline, counts as empty.
        Assert.Throws<ArgumentException>(() => DrawingValidation.RequireNonEmptyText(" \n", "text"));
        Assert.Throws<ArgumentException>(() => DrawingValidation.RequireFiniteCoords(1, double.PositiveInfinity));
        // Points 5e-8 apart on each axis count as coinciding.
        Assert.Throws<ArgumentException>(() => DrawingValidation.RequireDistinctPoints(0, 0, 5e-8, 5e-8));
    }

    /// <summary>
    /// ParamName must name the offending size. For User format a non-positive width or height is
    /// refused. For a fixed format such as A4 any non-zero size is refused, with width checked
    /// before height (0 and 0.0001 report height, 1 and 1 report width).
    /// </summary>
    [Theory]
    [InlineData(PaperFormat.User, 0, 100, "width")]
    [InlineData(PaperFormat.User, 100, -1, "height")]
    [InlineData(PaperFormat.A4, 0, 0.0001, "height")]
    [InlineData(PaperFormat.A4, 1, 1, "width")]
    public void FormatSizesOnlyForUserFormat(PaperFormat format, double width, double height, string parameter) =>
        Assert.Equal(parameter, Assert.ThrowsAny<ArgumentException>(() => DrawingValidation.ValidateFormatDimensions(format, width, height)).ParamName);

    /// <summary>
    /// Points are counted from zero in the duplicate message: in (0,0),(5,0),(5,0) the second and
    /// third points coincide and are reported as 1 and 2. Every row passes zero scalar endpoints,
    /// so only the polyline is judged.
    /// </summary>
    [Theory]
    [InlineData(new double[] { 0, 0, 1 }, "координат должно быть чётное число, а их 3")]
    [InlineData(new double[] { 0, 0 }, "минимум две точки")]
    [InlineData(new double[] { 0, 0, 5, 0, 5, 0 }, "Точки 1 и 2 ломаной линии разреза совпадают")]
    [InlineData(new double[] { 0, 0, double.NaN, 1 }, "конечными числами")]
    public void CutLinePolylineIsChecked(double[] points, string message) =>
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => DrawingValidation.BuildCutLinePoints(0, 0, 0, 0, points)).Message);

    [Fact]
    public void CutLinePrefersThePolylineAndLabelsDefaultToA()
    {
        // Without a polyline the four scalar coordinates form the line. A polyline, when given,
        // replaces them entirely.
        Assert.Equal([1, 2, 3, 4], DrawingValidation.BuildCutLinePoints(1, 2, 3, 4, null));
        Assert.Equal([0, 0, 9, 9], DrawingValidation.BuildCutLinePoints(1, 2, 3, 4, [0, 0, 9, 9]));
        // A blank label defaults to the Cyrillic letter А, and other labels are trimmed.
        Assert.Equal("А", DrawingValidation.NormalizeSectionLabel(" "));
        Assert.Equal("Б1", DrawingValidation.NormalizeSectionLabel(" Б1 "));
        Assert.Throws<ArgumentException>(() => DrawingValidation.NormalizeSectionLabel("ABCD"));
        // A 1e-6 offset counts as on target and yields an empty string. An offset of 0.5 yields a
        // sentence with the requested and the returned positions.
        Assert.Equal("", DrawingValidation.DescribePlacementMismatch("Знак", 1, 2, 1 + 1e-6, 2));
        Assert.Equal("Знак не встал(а) в заданную точку: просили (1, 2), КОМПАС вернул (1.5, 2).",
            DrawingValidation.DescribePlacementMismatch("Знак", 1, 2, 1.5, 2));
    }

    [Fact]
    public void StampFieldsCollectTrimmedColumnsOnce()
    {
        // Values are trimmed, blank ones are skipped, and each kept value is paired with its stamp
        // column number: designation → 2, developer → 110.
        Assert.Equal([(2, "АБВ.001"), (110, "Иванов")],
            StampFields.Collect((StampField.Designation, " АБВ.001 "), (StampField.Name, " "), (StampField.Developer, "Иванов")));
        // A field given twice is refused, and the message names its column number and label.
        Assert.Contains("Графа 1 (наименование) задана дважды",
            Assert.Throws<ArgumentException>(() => StampFields.Collect((StampField.Name, "а"), (StampField.Name, "б"))).Message);
        Assert.Equal(115, StampFields.ColumnId(StampField.Approver));
        Assert.Equal("литера", StampFields.Label(StampField.Letter));
        // A write counts as accepted when the requested and read-back texts match after trimming.
        Assert.True(new StampWrite(1, " Вал", "Вал ").Accepted);
    }

    /// <summary>
    /// A wrapper of the form ^(#n~…) yields its trimmed inner text, and anything after the closing
    /// bracket is dropped. Plain text stays untrimmed. A wrapper without #n~ is not a macro and
    /// stays as is. Null shows as an empty string.
    /// </summary>
    [Theory]
    [InlineData("^(#3~ Вал )", "Вал", true)]
    [InlineData("^(#12~1:2) хвост", "1:2", true)]
    [InlineData(" Вал ", " Вал ", false)]
    [InlineData("^(Вал)", "^(Вал)", false)]
    [InlineData(null, "", false)]
    public void StampMacroShowsItsVisibleText(string? raw, string visible, bool macro)
    {
        Assert.Equal(visible, StampMacroText.Visible(raw));
        Assert.Equal(macro, StampMacroText.IsMacro(raw));
    }

    /// <summary>
    /// Numbered lines ("1." or "2)") define items, and a continuation line joins the previous item.
    /// Unnumbered text counts its non-blank lines as items. Line counts ignore leading and trailing
    /// blank lines but keep inner ones, and \r\n counts as one break. Describe adds the line count
    /// only when it differs from the item count.
    /// </summary>
    [Theory]
    [InlineData("", 0, 0, "0 пункт(ов)")]
    [InlineData("\n1. Кромки притупить.\r\n2. Радиус 1.5 мм.\n\n", 2, 2, "2 пункт(ов)")]
    [InlineData("1. Общие.\nпродолжение строки\n2) Второй", 2, 3, "2 пункт(ов), 3 строк(и)")]
    [InlineData("Кромки\n\nРадиусы 1.5 мм", 2, 3, "2 пункт(ов), 3 строк(и)")]
    public void RequirementsCountNumberedItemsAndLines(string text, int items, int lines, string described)
    {
        Assert.Equal(items, TechnicalRequirementsText.CountItems(text));
        Assert.Equal(lines, TechnicalRequirementsText.CountLines(text));
        Assert.Equal(described, TechnicalRequirementsText.Describe(text));
    }

    [Fact]
    public void ReadDrawingSectionsAndObjectKinds()
    {
        // Blank input defaults to the objects section alone.
        Assert.Equal(["objects"], DrawingSections.Parse(" "));
        // ";" separates names, "all" expands, and "view" is not counted twice, giving four
        // sections.
        Assert.Equal(4, DrawingSections.Parse("view;all").Count);
        // Order() is applied because the test does not rely on the returned order.
        Assert.Equal(["title_block", "view"], DrawingSections.Parse("VIEW, title_block").Order());
        // "Dimension" resolves case-insensitively to a group of four kinds.
        Assert.Equal(4, DrawingObjectKinds.Resolve("Dimension").Count);
        Assert.Equal("cutLine", DrawingObjectKinds.ResolveExactly("CUTLINE").Name);
        // A group word is refused by ResolveExactly, which reports how many kinds it stands for.
        Assert.Contains("обозначает 4", Assert.Throws<ArgumentException>(() => DrawingObjectKinds.ResolveExactly("dimension")).Message);
    }
}

/*
 * Keeps one table of drawing-view object kinds, where each entry pairs a name with a function that
 * pulls the matching collection out of a view through the geometry or symbols container, and flags
 * whether it counts as an annotation. Resolve turns a kind string into a list of entries:
 * everything, the dimension group, or one name. ResolveExactly narrows that list to a single entry
 * for addressing. Describe turns an annotation object into its text and anchor point by matching
 * its interface. The helpers it uses turn a COMException into null, so one unreadable property
 * does not fail the whole description.
 */
using KompasAPI7;
using Kompas.Mcp.Core.Interop;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Фильтры и признаки типов объектов на виде — одна таблица для выборки,
/// чтения и адресации объектов.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DrawingObjectKinds
{
    /// <summary>
    /// This is a group name, not an entry in Items. Resolve handles it separately, and KnownKinds
    /// appends it after the table names.
    /// </summary>
    public const string DimensionGroup = "dimension";

    // Коллекции геометрии вида (IDrawingContainer). Текст помечен как аннотация.
    private static readonly Kind[] GeometryKinds =
    [
        new("line", v => Geom(v)?.LineSegments, false),
        new("circle", v => Geom(v)?.Circles, false),
        new("arc", v => Geom(v)?.Arcs, false),
        new("ellipse", v => Geom(v)?.Ellipses, false),
        new("ellipseArc", v => Geom(v)?.EllipseArcs, false),
        new("bezier", v => Geom(v)?.Beziers, false),
        new("nurbs", v => Geom(v)?.Nurbses, false),
        new("polyline", v => Geom(v)?.PolyLines2D, false),
        new("rectangle", v => Geom(v)?.Rectangles, false),
        new("polygon", v => Geom(v)?.RegularPolygons, false),
        new("contour", v => Geom(v)?.DrawingContours, false),
        new("equidistant", v => Geom(v)?.Equidistants, false),
        new("multiline", v => Geom(v)?.Multilines, false),
        new("infiniteLine", v => Geom(v)?.Lines, false),
        new("point", v => Geom(v)?.Points, false),
        new("text", v => Geom(v)?.DrawingTexts, true),
        new("hatch", v => Geom(v)?.Hatches, false),
        new("colouring", v => Geom(v)?.Colourings, false),
        new("raster", v => Geom(v)?.Rasters, false),
        new("ole", v => Geom(v)?.OleDrawingObjects, false),
        new("macro", v => Geom(v)?.MacroObjects, false),
        new("insertion", v => Geom(v)?.InsertionObjects, false),
        new("conic", v => Geom(v)?.ConicCurves, false),
        new("straightSlot", v => Geom(v)?.StraightSlots, false),
        new("arcSlot", v => Geom(v)?.ArcSlots, false),
    ];

    // Коллекции обозначений вида (ISymbols2DContainer).
    private static readonly Kind[] AnnotationKinds =
    [
        new("linearDimension", v => Sym(v)?.LineDimensions, true),
        new("diametralDimension", v => Sym(v)?.DiametralDimensions, true),
        new("radialDimension", v => Sym(v)?.RadialDimensions, true),
        new("angularDimension", v => Sym(v)?.AngleDimensions, true),
        new("leader", v => Sym(v)?.Leaders, true),
        new("rough", v => Sym(v)?.Roughs, true),
        new("axis", v => Sym(v)?.AxisLines, true),
        new("centreMarker", v => Sym(v)?.CentreMarkers, true),
        new("tolerance", v => Sym(v)?.Tolerances, true),
        new("base", v => Sym(v)?.Bases, true),
        new("cutLine", v => Sym(v)?.CutLines, true),
    ];

    /// <summary>
    /// The as-cast gives null when the view lacks the container, so the collection lambdas return
    /// null instead of throwing.
    /// </summary>
    private static IDrawingContainer? Geom(object view) => view as IDrawingContainer;

    private static ISymbols2DContainer? Sym(object view) => view as ISymbols2DContainer;

    /// <summary>
    /// Geometry entries come first, then annotations, 36 in all. The names stay distinct even
    /// ignoring case, so a name lookup finds at most one entry.
    /// </summary>
    public static readonly IReadOnlyList<Kind> Items = [.. GeometryKinds, .. AnnotationKinds];

    /// <summary>
    /// Набор допустимых значений <c>kind</c> — строится из таблицы видов
    /// и группы размеров.
    /// </summary>
    public static string KnownKinds =>
        string.Join(" | ", Items.Select(k => k.Name)) + $" | {DimensionGroup}";

    /// <summary>
    /// Какие <see cref="Kind"/>-ы покрывает значение <c>kind</c>: пусто или
    /// <c>all</c> — все, <c>dimension</c> — все размеры, иначе один вид по имени
    /// без учёта регистра.
    /// </summary>
    public static IReadOnlyList<Kind> Resolve(string? kind)
    {
        EnumInput.RejectPackedJson(kind, "kind");
        // Null becomes empty and surrounding spaces are trimmed, so " ALL " and null both resolve
        // to every kind.
        string mode = (kind ?? "").Trim();
        if (mode.Length == 0 || mode.Equals("all", StringComparison.OrdinalIgnoreCase))
            return Items;
        if (mode.Equals(DimensionGroup, StringComparison.OrdinalIgnoreCase))
        {
            // The suffix test is case-sensitive against table names. It picks linearDimension,
            // diametralDimension, radialDimension and angularDimension, and leaves out leader,
            // rough and the other symbols.
            return [.. AnnotationKinds.Where(k => k.Name.EndsWith("Dimension", StringComparison.Ordinal))];
        }
        foreach (Kind candidate in Items)
            if (candidate.Name.Equals(mode, StringComparison.OrdinalIgnoreCase))
                return [candidate];
        throw new ArgumentException(
            $"Неизвестный тип объекта '{kind}'. Допустимо: all | {KnownKinds}.",
            nameof(kind));
    }

    /// <summary>
    /// Ровно один вид по точному имени — для адресации записи и удаления.
    /// </summary>
    public static Kind ResolveExactly(string kind)
    {
        // An empty string or "all" yields 36 entries and "dimension" yields 4, so both fail here.
        // Only a single kind name passes.
        IReadOnlyList<Kind> one = Resolve(kind);
        if (one.Count != 1)
            throw new ArgumentException(
                $"Для адресации нужен ОДИН тип объекта, а '{kind}' обозначает {one.Count}. " +
                $"Допустимо: {KnownKinds}.",
                nameof(kind));
        return one[0];
    }

    /// <summary>
    /// Словесная проекция аннотации: текст и точка привязки.
    /// </summary>
    public static Annotation Describe(object item) => item switch
    {
        ILineDimension line => new(
            Value(item, "мм"), Point(() => (line.X1, line.Y1))),
        IDiametralDimension diam => new(
            Value(item, "мм", "Ø"), Point(() => (diam.Xc, diam.Yc))),
        IRadialDimension rad => new(
            Value(item, "мм", "R"), Point(() => (rad.Xc, rad.Yc))),
        IAngleDimension ang => new(
            Value(item, "°"), Point(() => (ang.Xc, ang.Yc))),
        IRough rough => new(RoughText(item), Point(() => (rough.ShelfX, rough.ShelfY))),
        IDrawingText text => new(
            Read(() => (text as IText)?.Str), Point(() => (text.X, text.Y))),
        ICutLine cut => new(CutLineText(item), Point(() => CutLineStart(cut))),
        IAxisLine axis => new(null, Point(() => (axis.X1, axis.Y1))),
        ICentreMarker mark => new(null, Point(() => (mark.X, mark.Y))),
        IBranchs leader => new(LeaderText(item), Point(() => (leader.X0, leader.Y0))),
        _ => new(null, null)
    };

    /// <summary>
    /// Номинальное значение размера с обозначением и единицей, а в скобках —
    /// текст размера, если он задан.
    /// </summary>
    private static string? Value(object item, string unit, string mark = "")
    {
        // Objects without IDimensionText have no nominal value, so Describe gets null text for
        // them.
        if (item is not IDimensionText d) return null;
        // Formats with at most three decimals and a dot separator: 10.0 gives "10", 12.5 gives
        // "12.5", 3.14159 gives "3.142".
        string? nominal = Read(() => d.NominalValue.ToString("0.###",
            System.Globalization.CultureInfo.InvariantCulture));
        if (nominal is null) return null;
        // The source text is appended in brackets only when it is non-empty. For example, mark
        // "Ø", nominal "20" and an empty source give "Ø20 мм", while a source T gives "Ø20 мм
        // (T)".
        string source = DimensionTextWriter.ReadBack(d);
        return mark + nominal + " " + unit
               + (source.Length == 0 ? "" : " (" + source + ")");
    }

    private static string? RoughText(object item)
    {
        if (item is not IRoughParams rp) return null;
        // obj is declared outside the try so that finally can release it even when reading Str
        // throws.
        object? obj = null;
        try
        {
            obj = rp.RoughParamText;
            return (obj as IText)?.Str;
        }
        catch (COMException) { return null; }
        finally { ComHelper.Release(obj); }
    }

    private static string? CutLineText(object item)
    {
        if (item is not ICutLine cl) return null;
        object? obj = null;
        try
        {
            // Текст может содержать макрос-обозначение — отдаём видимый текст.
            obj = cl.Text;
            string? text = (obj as IText)?.Str;
            // A null text is returned as null without being passed to Visible.
            return text == null ? null : StampMacroText.Visible(text);
        }
        catch (COMException) { return null; }
        finally { ComHelper.Release(obj); }
    }

    /// <summary>
    /// Начало линии разреза — первая точка из <c>Points</c>, а без неё <c>X1/Y1</c>.
    /// </summary>
    private static (double X, double Y) CutLineStart(ICutLine line)
    {
        // If Points is not a double array, for example null, or holds fewer than two values, the
        // line falls back to X1/Y1. Otherwise the first pair is used, so [5, 7, 9, 11] gives (5,
        // 7).
        if (line.Points is not double[] coords || coords.Length < 2)
            return (line.X1, line.Y1);
        return (coords[0], coords[1]);
    }

    private static string? LeaderText(object item)
    {
        // Describe reaches this through the IBranchs arm. A branch object that is not also an
        // ILeader therefore gets null text but still keeps its anchor.
        if (item is not ILeader lead) return null;
        object? obj = null;
        try
        {
            obj = lead.TextOnShelf;
            return (obj as IText)?.Str;
        }
        catch (COMException) { return null; }
        finally { ComHelper.Release(obj); }
    }

    /// <summary>
    /// Coordinates are read inside the delegate so the COM calls run within the try. Reading them
    /// at the call site would let a COMException escape Describe.
    /// </summary>
    private static (double X, double Y)? Point(Func<(double, double)> get)
    {
        try { return get(); } catch (COMException) { return null; }
    }

    private static string? Read(Func<string?> get)
    {
        // Only COMException becomes null; any other exception propagates to the caller.
        try { return get(); } catch (COMException) { return null; }
    }

    /// <summary>
    /// Collection takes the view object and returns its collection, or null when the view lacks the
    /// container. IsAnnotation is true for text and for every symbol kind.
    /// </summary>
    public sealed record Kind(string Name, Func<object, object?> Collection, bool IsAnnotation);

    /// <summary>
    /// Anchor is null when the coordinates could not be read or the item matched no known type.
    /// Text is null likewise, and also for axes and centre markers.
    /// </summary>
    public readonly record struct Annotation(string? Text, (double X, double Y)? Anchor);
}

using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Запись примитивов в рисунок эскиза или фрагмента и чтение рисунка обратно (API5 <c>ksDocument2D</c>):
/// создание эскиза, примитивы, очистка, габарит, замер контура для диагностики отказов.
/// </summary>
public sealed partial class PartModeler
{
    /// <summary>
    /// Эскиз на плоскости <paramref name="planeEntity"/>: создаётся, открывается на редактирование и
    /// регистрируется под новым хендлом <c>sk_…</c>. <paramref name="ownedPlane"/> — плоскость,
    /// построенная под этот эскиз (удаляется вместе с ним); <paramref name="plane"/> — его рабочая
    /// плоскость, если она базовая или смещённая.
    /// </summary>
    private string CreateSketchOn(ksPart part, ksEntity planeEntity, string? name, ksEntity? ownedPlane, SketchPlane? plane)
    {
        var entity = NewEntity(part, Obj3dType.o3d_sketch, name);
        ksSketchDefinition? definition = null;
        object? editor = null;
        var created = false;
        try
        {
            definition = ComHelper.As<ksSketchDefinition>(entity.GetDefinition())
                         ?? throw new InvalidOperationException("GetDefinition() эскиза вернул не ksSketchDefinition.");
            if (!definition.SetPlane(planeEntity))
                throw new InvalidOperationException("КОМПАС не принял плоскость эскиза (SetPlane = FALSE).");
            if (!entity.Create())
                throw new InvalidOperationException("Create() эскиза вернул FALSE.");
            created = true;
            editor = definition.BeginEdit();
            if (editor is not ksDocument2D document)
                throw new InvalidOperationException("КОМПАС не открыл новый эскиз на редактирование (BeginEdit).");
            var id = Mint(BuildHandleKind.Sketch);
            _sketches[id] = new SketchEntry
            {
                Entity = entity, Definition = definition, Editor = document, OwnedPlane = ownedPlane, Plane = plane,
            };
            return id;
        }
        catch
        {
            // A sketch that was built but could not be opened or registered would have no handle,
            // so it is closed and taken out of the tree again.
            if (editor is not null)
            {
                try { definition!.EndEdit(); } catch (COMException) { }
                ReleaseCom(editor);
            }
            if (created) TryDeleteFromTree(entity);
            ReleaseCom(definition);
            ReleaseCom(entity);
            throw;
        }
    }

    /// <summary>
    /// Рисует один примитив <paramref name="e"/> в открытом документе <paramref name="editor"/>. Отрезок,
    /// ось, прямоугольник и ломаная рисуются отрезками (стороны — в порядке
    /// <see cref="SketchDimensions.SegmentPoints"/>), надпись — кривыми (<see cref="TextCore"/>). Ссылки
    /// созданных объектов добавляются в <paramref name="anchorRefs"/> — по ним накладываются размеры.
    /// Возвращает строку для ответа: тип и ссылки, у надписи — её замер.
    /// </summary>
    private string AddEntityCore(ksDocument2D editor, SketchEntity e, List<int>? anchorRefs)
    {
        ArgumentNullException.ThrowIfNull(e);
        var style = e.Construction ? ConstructionLineStyle : MainLineStyle;
        var created = new List<int>();

        int Checked(int reference, string call) =>
            reference != 0 ? reference : throw new InvalidOperationException($"{call} вернул 0 — объект не построен.");

        switch (e.Kind)
        {
            case SketchEntityKind.Line:
            case SketchEntityKind.Axis:
            case SketchEntityKind.Rectangle:
            case SketchEntityKind.Polyline:
                SketchGeometry.RequirePoints(e.Points, 2, "points");
                var lineStyle = e.Kind == SketchEntityKind.Axis ? AxisLineStyle : style;
                // An axis has no sides of its own in SegmentPoints (no dimension vertices), so it is drawn
                // from its two points.
                foreach (var (from, to) in e.Kind == SketchEntityKind.Axis ? [(e.Points[0], e.Points[1])] : SketchDimensions.SegmentPoints(e))
                    created.Add(LineCore(editor, from, to, lineStyle));
                break;
            case SketchEntityKind.Circle:
                SketchGeometry.RequirePositive(e.Radius, "radius");
                created.Add(Checked(editor.ksCircle(e.CenterX, e.CenterY, e.Radius, style), "ksCircle"));
                break;
            case SketchEntityKind.Arc:
                SketchGeometry.RequirePositive(e.Radius, "radius");
                created.Add(Checked(editor.ksArcByAngle(e.CenterX, e.CenterY, e.Radius, e.StartAngle, e.EndAngle,
                    SketchGeometry.ArcDirection(e.CounterClockwise), style), "ksArcByAngle"));
                break;
            case SketchEntityKind.Arc3Points:
                SketchGeometry.RequirePoints(e.Points, 3, "points");
                created.Add(Checked(editor.ksArcBy3Points(e.Points[0].X, e.Points[0].Y, e.Points[1].X, e.Points[1].Y,
                    e.Points[2].X, e.Points[2].Y, style), "ksArcBy3Points"));
                break;
            case SketchEntityKind.Ellipse:
                SketchGeometry.RequirePositive(e.SemiMajor, "semiMajor");
                SketchGeometry.RequirePositive(e.SemiMinor, "semiMinor");
                created.Add(Checked(EllipseCore(editor, e), "ksEllipse"));
                break;
            case SketchEntityKind.Polygon:
                SketchGeometry.RequireVertexCount(e.VertexCount);
                SketchGeometry.RequirePositive(e.Radius, "radius");
                created.Add(Checked(PolygonCore(editor, e), "ksRegularPolygon"));
                break;
            case SketchEntityKind.Spline:
                SketchGeometry.RequirePoints(e.Points, 2, "points");
                created.Add(SplineCore(editor, e));
                break;
            case SketchEntityKind.Point:
                SketchGeometry.RequirePoints(e.Points, 1, "points");
                created.Add(Checked(editor.ksPoint(e.Points[0].X, e.Points[0].Y, PointStyle), "ksPoint"));
                break;
            case SketchEntityKind.Text:
                SketchGeometry.RequirePoints(e.Points, 1, "points");
                // The text is measured while it is built, so its answer is the measurement, not a
                // reference: the curves it becomes carry no dimensions.
                return TextCore(editor, e.Points[0], e).Describe(e.Text ?? "");
            default:
                throw new ArgumentOutOfRangeException(nameof(e), e.Kind, "Неизвестный тип примитива.");
        }

        anchorRefs?.AddRange(created);
        return $"{e.Kind.ToString().ToLowerInvariant()} #{string.Join(", #", created)}";
    }

    /// <summary>Отрезок от <paramref name="p1"/> до <paramref name="p2"/> стилем <paramref name="style"/>; ссылка на него.</summary>
    private static int LineCore(ksDocument2D editor, (double X, double Y) p1, (double X, double Y) p2, int style)
    {
        var reference = editor.ksLineSeg(p1.X, p1.Y, p2.X, p2.Y, style);
        return reference != 0
            ? reference
            : throw new InvalidOperationException(FormattableString.Invariant(
                $"ksLineSeg вернул 0 — отрезок ({p1.X}; {p1.Y})–({p2.X}; {p2.Y}) не построен."));
    }

    /// <summary>Эллипс примитива <paramref name="e"/>; ссылка на него (0 — не построен).</summary>
    private int EllipseCore(ksDocument2D editor, SketchEntity e)
    {
        var param = NewParam<ksEllipseParam>(StructType2DEnum.ko_EllipseParam);
        try
        {
            param.Init();
            param.xc = e.CenterX;
            param.yc = e.CenterY;
            param.A = e.SemiMajor;
            param.B = e.SemiMinor;
            param.angle = e.Angle;
            param.style = MainLineStyle;
            return editor.ksEllipse(param);
        }
        finally { ReleaseCom(param); }
    }

    /// <summary>Правильный многоугольник примитива <paramref name="e"/>; ссылка на него (0 — не построен).</summary>
    private int PolygonCore(ksDocument2D editor, SketchEntity e)
    {
        var param = NewParam<ksRegularPolygonParam>(StructType2DEnum.ko_RegularPolygonParam);
        try
        {
            param.Init();
            param.count = e.VertexCount;
            param.xc = e.CenterX;
            param.yc = e.CenterY;
            param.radius = e.Radius;
            param.ang = e.Angle;
            param.describe = SketchGeometry.PolygonDescribe(e.Inscribed);
            param.style = MainLineStyle;
            return editor.ksRegularPolygon(param);
        }
        finally { ReleaseCom(param); }
    }

    /// <summary>Сплайн через точки примитива <paramref name="e"/> (NURBS порядка <see cref="SplineOrder"/>); ссылка на него.</summary>
    private static int SplineCore(ksDocument2D editor, SketchEntity e)
    {
        if (editor.ksNurbs(SplineOrder, e.Closed, MainLineStyle) == 0)
            throw new InvalidOperationException("ksNurbs вернул 0 — сплайн не начат.");
        foreach (var (x, y) in e.Points)
            editor.ksNurbsPoint(x, y, 1d);
        // The object is finished even after a refused point, so the document is not left with an
        // open curve; a zero reference then reports the failure.
        var reference = editor.ksEndObj();
        return reference != 0 ? reference : throw new InvalidOperationException("ksEndObj вернул 0 — сплайн не построен.");
    }

    /// <summary>Удаляет из рисунка все объекты; возвращает, сколько удалено.</summary>
    /// <exception cref="InvalidOperationException">КОМПАС удалил не всё.</exception>
    private static int ClearSketchCore(ksDocument2D editor)
    {
        var before = ObjectsOfType(editor, AllObjects).Count;
        var remaining = before;
        // Deleting an object can take its dimensions and constraints with it, so the list is read
        // again after each pass until it is empty or a pass removes nothing.
        while (remaining > 0)
        {
            foreach (var reference in ObjectsOfType(editor, AllObjects))
                editor.ksDeleteObj(reference);
            var left = ObjectsOfType(editor, AllObjects).Count;
            if (left >= remaining) break;
            remaining = left;
        }
        if (remaining > 0)
            throw new InvalidOperationException(
                $"Прежняя геометрия эскиза удалена не вся: {remaining} из {before} объектов КОМПАС не удалил.");
        return before;
    }

    /// <summary>Ссылки объектов рисунка типа <paramref name="objType"/> (<see cref="AllObjects"/> — все).</summary>
    private static List<int> ObjectsOfType(ksDocument2D editor, int objType) =>
        editor.ksObjectsOfType(objType) is int[] references ? references.Where(r => r != 0).ToList() : [];

    /// <summary>Габарит объекта или группы по ссылке; <c>null</c> — КОМПАС его не отдал.</summary>
    private static (double MinX, double MinY, double MaxX, double MaxY)? GabaritOf(ksDocument2D editor, int reference)
    {
        try
        {
            if (!editor.ksGetObjGabarit(reference, out var x1, out var y1, out var x2, out var y2)) return null;
            return (Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Общий габарит объектов; объект без габарита делает его неполным (<c>Complete</c> = false), остальные
    /// всё равно учитываются. Без единого габарита границы — <c>null</c>.
    /// </summary>
    private static (double? MinX, double? MinY, double? MaxX, double? MaxY, bool Complete) GabaritUnion(
        IEnumerable<(double MinX, double MinY, double MaxX, double MaxY)?> boxes)
    {
        double? minX = null, minY = null, maxX = null, maxY = null;
        var complete = true;
        foreach (var box in boxes)
        {
            if (box is not { } b)
            {
                complete = false;
                continue;
            }
            minX = Math.Min(minX ?? b.MinX, b.MinX);
            minY = Math.Min(minY ?? b.MinY, b.MinY);
            maxX = Math.Max(maxX ?? b.MaxX, b.MaxX);
            maxY = Math.Max(maxY ?? b.MaxY, b.MaxY);
        }
        return (minX, minY, maxX, maxY, complete);
    }

    /// <summary>Освободить содержимое динамического массива; сбой и <c>null</c> не мешают освобождению остального.</summary>
    private static void DeleteArraySafely(ksDynamicArray? array)
    {
        if (array is null) return;
        try { array.ksDeleteArray(); }
        catch (COMException) { }
    }

    /// <summary>Объект API7 по ссылке API5 <paramref name="reference"/> в документе <paramref name="docRef"/>.</summary>
    private KompasAPI7.IDrawingObject DrawingObjectOf(int docRef, int reference)
    {
        var raw = _session.Kompas.TransferReference(reference, docRef);
        if (raw is KompasAPI7.IDrawingObject drawing) return drawing;
        ReleaseCom(raw);
        throw new InvalidOperationException($"Объект эскиза {reference} не отдал API7 IDrawingObject.");
    }

    /// <summary>Определённость закрытого эскиза по графу связей; <c>null</c> — КОМПАС её не отдал.</summary>
    private SketchConstraintState? ReadConstraintsState(SketchEntry sketch)
    {
        object? raw = null;
        try
        {
            raw = _session.Kompas.TransferInterface(sketch.Entity, 2, 0);
            if (raw is not KompasAPI7.ISketch sketch7) return null;
            return sketch7.ConstraintState switch
            {
                ksSketchConstraintStateEnum.ksSketchFullyDefined => SketchConstraintState.Full,
                ksSketchConstraintStateEnum.ksSketchUnderDefined => SketchConstraintState.Under,
                ksSketchConstraintStateEnum.ksSketchOverDefined => SketchConstraintState.Redundant,
                _ => null,
            };
        }
        catch (COMException)
        {
            return null;
        }
        finally { ReleaseCom(raw); }
    }

    /// <summary>
    /// Читает рисунок эскиза: открытый — через его редактор, закрытый — открывает на время чтения и
    /// закрывает без изменений. Любой сбой — <c>null</c>: замер только поясняет отказ.
    /// </summary>
    private static T? ReadSketch<T>(SketchEntry sketch, Func<ksDocument2D, T> read) where T : class
    {
        if (sketch.Editor is { } open)
        {
            try { return read(open); }
            catch { return null; }
        }

        object? editor = null;
        try
        {
            editor = sketch.Definition.BeginEdit();
            return editor is ksDocument2D document ? read(document) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (editor is not null)
            {
                try { sketch.Definition.EndEdit(); } catch (COMException) { }
                ReleaseCom(editor);
            }
        }
    }

    /// <summary>Замер сечения операции по сечениям: число объектов и габарит; <c>null</c> — не прочитано.</summary>
    private static LoftSectionScan? TryScanSection(string id, int position, SketchEntry sketch) =>
        ReadSketch(sketch, editor =>
        {
            var all = ObjectsOfType(editor, AllObjects);
            var (minX, minY, maxX, maxY, complete) = GabaritUnion(all.Select(reference => GabaritOf(editor, reference)));
            return new LoftSectionScan(id, position, all.Count, maxX - minX, maxY - minY, complete && all.Count > 0);
        });

    /// <summary>
    /// Замер контура эскиза для пояснения отказа выдавливания или вращения: сколько объектов, сколько
    /// отрезков и дуг и сколько у них свободных концов, сколько осевых линий, точек и надписей.
    /// </summary>
    private SketchContourCheck.Scan TryScanContour(SketchEntry sketch) =>
        ReadSketch(sketch, editor =>
        {
            var docRef = editor.reference;
            var total = ObjectsOfType(editor, AllObjects).Count;
            var ends = new List<((double X, double Y) A, (double X, double Y) B)>();
            var axes = 0;
            foreach (var reference in ObjectsOfType(editor, LineSegObj))
            {
                var obj = DrawingObjectOf(docRef, reference);
                try
                {
                    var line = (KompasAPI7.ILineSegment)obj;
                    if (line.Style == AxisLineStyle) axes++;
                    else if (line.Style != ConstructionLineStyle) ends.Add(((line.X1, line.Y1), (line.X2, line.Y2)));
                }
                finally { ReleaseCom(obj); }
            }
            foreach (var reference in ObjectsOfType(editor, ArcObj))
            {
                var obj = DrawingObjectOf(docRef, reference);
                try
                {
                    var arc = (KompasAPI7.IArc)obj;
                    if (arc.Style != ConstructionLineStyle) ends.Add(((arc.X1, arc.Y1), (arc.X2, arc.Y2)));
                }
                finally { ReleaseCom(obj); }
            }
            return new SketchContourCheck.Scan(total, ends.Count, SketchContourCheck.OpenEnds(ends, ContourGeometry.JoinTolerance),
                axes, ObjectsOfType(editor, PointObj).Count, ObjectsOfType(editor, TextObj).Count);
        }) ?? SketchContourCheck.Scan.Unread;
}

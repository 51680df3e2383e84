/*
 * Turns sketch text into curves, checks sketch dimension values, removes a failed sketch, and lays
 * constraints and dimensions on a batch of sketch entities through the KOMPAS 2D editor and its
 * API7 objects. The three public methods all run their work through `_dispatcher.InvokeAsync`, so
 * COM calls happen on the dispatcher's thread. Text is built as a parameter tree, inserted,
 * measured, turned into curves, then moved if it needs alignment. ConstrainCore works in a set
 * order: endpoint joints, axis fixes, horizontal and vertical rules, fixes for undimensioned
 * groups, then the requested dimensions. COM objects it makes go into a shared `owned` list, which
 * is released in reverse at the end.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using Kompas.Mcp.Core.Threading;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler : IDisposable
{
    /// <summary>Надпись в кривых с выравниванием относительно точки вставки.</summary>
    private TextMetrics TextCore(ksDocument2D editor, (double X, double Y) at, SketchEntity e)
    {
        // Alignment is done after insertion by moving the finished curves, so the metrics of the
        // left-aligned text are reused and only the box is shifted.
        var (metrics, textRef) = InsertTextCore(editor, at, e);
        // When both alignments are default, the text stays as inserted and no move is made.
        if (e.Align == default && e.VAlign == default)
        {
            return metrics;
        }

        // Without a bounding box there is nothing to align against, so the unaligned metrics are
        // returned.
        if (metrics.Box is not { } box)
        {
            return metrics;
        }

        var (dx, dy) = TextAligns.Offset(box, at, e.Align, e.VAlign);
        // A shift below 1e-9 on both axes counts as zero, so ksMoveObj is not called for a move
        // that does nothing.
        if (Math.Abs(dx) < 1e-09 && Math.Abs(dy) < 1e-09)
        {
            return metrics;
        }

        // A return of 0 from ksMoveObj is treated as failure; the message asks the user to use
        // left alignment and place the insertion point by hand.
        if (editor.ksMoveObj(textRef, dx, dy) == 0)
        {
            throw new InvalidOperationException("Надпись не удалось выровнять: ksMoveObj отверг кривые. Постройте её с align=left и сместите точку вставки сами.");
        }

        // The box tuple is shifted as two corners: Item1 and Item3 move by dx, Item2 and Item4 by
        // dy. For example, box (0, 0, 10, 5) with dx = -5 and dy = 0 becomes (-5, 0, 5, 5).
        return metrics with { Box = (box.Item1 + dx, box.Item2 + dy, box.Item3 + dx, box.Item4 + dy) };
    }

    /// <summary>Создаёт надпись, переводит её в кривые и возвращает метрики и ссылку на кривые.</summary>
    private (TextMetrics Metrics, int Reference) InsertTextCore(ksDocument2D editor, (double X, double Y) at, SketchEntity e)
    {
        // A null Text counts as empty, and empty text is rejected before any COM object is made.
        string text = e.Text ?? "";
        if (text.Length == 0)
        {
            throw new ArgumentException("Пустая надпись: задайте text.");
        }

        SketchGeometry.RequirePositive(e.Height, "height");
        SketchGeometry.RequirePositive(e.WidthFactor, "widthFactor");

        // All parameters are declared outside the try block so that the finally block can release
        // whichever of them exist when a later step throws.
        ksTextParam? textParam = null;
        ksTextItemParam? itemParam = null;
        ksTextLineParam? lineParam = null;
        ksDynamicArray? items = null;
        ksDynamicArray? lines = null;
        ksParagraphParam? paragraph = null;
        ksTextItemFont? font = null;
        try
        {
            // The parameter tree is built from the inside out: paragraph, then one text item with
            // its font, then the item array, then one line, then the line array, all attached to
            // textParam.
            textParam = this.NewParam<ksTextParam>(StructType2DEnum.ko_TextParam);
            textParam.Init();

            paragraph = textParam.GetParagraphParam() as ksParagraphParam;
            if (paragraph == null)
            {
                throw new InvalidOperationException("GetParagraphParam() вернул не ksParagraphParam.");
            }

            paragraph.Init();
            paragraph.x = at.X;
            paragraph.y = at.Y;
            paragraph.ang = e.Angle;
            paragraph.height = e.Height;
            paragraph.width = 0d;
            textParam.SetParagraphParam(paragraph);

            itemParam = this.NewParam<ksTextItemParam>(StructType2DEnum.ko_TextItemParam);
            itemParam.Init();
            itemParam.type = 0;
            // The whole text goes into a single item of a single line; it is not split into
            // several lines here.
            itemParam.s = text;

            font = itemParam.GetItemFont() as ksTextItemFont;
            if (font == null)
            {
                throw new InvalidOperationException("GetItemFont() вернул не ksTextItemFont.");
            }

            font.Init();
            // A blank font name leaves the font that Init set.
            if (!string.IsNullOrWhiteSpace(e.FontName))
            {
                font.fontName = e.FontName;
            }

            // The font height is the same as the paragraph height, so both are set from e.Height.
            font.height = e.Height;
            font.ksu = e.WidthFactor;
            // Bold and italic are combined as bit flags: bold only gives FontBoldOn, both give
            // FontBoldOn | FontItalicOn, neither gives 0.
            font.bitVector = (e.Bold ? FontBoldOn : 0) | (e.Italic ? FontItalicOn : 0);
            itemParam.SetItemFont(font);

            items = _session.Kompas.GetDynamicArray(TextItemArrType) as ksDynamicArray
                    ?? throw new InvalidOperationException("GetDynamicArray(TEXT_ITEM_ARR) вернул null.");
            items.ksAddArrayItem(-1, itemParam);

            lineParam = this.NewParam<ksTextLineParam>(StructType2DEnum.ko_TextLineParam);
            lineParam.Init();
            lineParam.style = 1;
            lineParam.SetTextItemArr(items);

            lines = _session.Kompas.GetDynamicArray(TextLineArrType) as ksDynamicArray
                    ?? throw new InvalidOperationException("GetDynamicArray(TEXT_LINE_ARR) вернул null.");
            lines.ksAddArrayItem(-1, lineParam);
            textParam.SetTextLineArr(lines);

            // A reference of 0 means the text was not created; the message names the font, since a
            // missing font is one likely cause.
            int textRef = editor.ksTextEx(textParam, 0);
            if (textRef == 0)
            {
                throw new InvalidOperationException("ksTextEx вернул 0 (надпись не создана — шрифт «" + e.FontName + "» установлен в системе?).");
            }

            // The length is read from the text reference before conversion; from this point on,
            // the box and any later move use the curves reference returned below.
            double length = editor.ksGetTextLengthFromReference(textRef);
            int curves = editor.ksConvertTextToCurve(textRef);
            if (curves == 0)
            {
                throw new InvalidOperationException("ksConvertTextToCurve вернул 0 (надпись не переведена в кривые).");
            }

            // The curves reference is returned instead of the text reference, so TextCore moves
            // the converted curves.
            return (new TextMetrics(length, GabaritOf(editor, curves)), curves);
        }
        finally
        {
            // Both arrays are cleared before their COM wrappers are released, lines before items,
            // and then the parameters are released from the outermost to the innermost.
            DeleteArraySafely(lines);
            DeleteArraySafely(items);
            ReleaseCom(lines);
            ReleaseCom(items);
            ReleaseCom(lineParam);
            ReleaseCom(font);
            ReleaseCom(itemParam);
            ReleaseCom(paragraph);
            ReleaseCom(textParam);
        }
    }

    /// <summary>Вычисляет значения размеров эскиза (числа и выражения над переменными детали).</summary>
    public Task<IReadOnlyList<double>> ResolveDimensionValuesAsync(IReadOnlyList<SketchDimension> dims, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync<IReadOnlyList<double>>(() =>
        {
            // An empty list returns at once, without getting the top part.
            if (dims.Count == 0)
            {
                return Array.Empty<double>();
            }

            ksPart part = GetTopPart();
            try
            {
                var values = new double[dims.Count];
                for (int i = 0; i < dims.Count; i++)
                {
                    // Each value is a number or an expression over part variables, worked out
                    // against the top part; the "dimensions[i]" path names the entry in errors.
                    values[i] = FeatureParameterBinder.Resolve(part, dims[i].Value, $"dimensions[{i}]");
                    // Constraint entries keep whatever value they resolve to and skip the range
                    // checks below.
                    if (dims[i].IsConstraint)
                    {
                        continue;
                    }

                    // The negated comparison also rejects NaN; for example, 0 and -3 both throw.
                    if (!(values[i] > 0d))
                    {
                        throw new ArgumentException(
                            $"dimensions[{i}]: «{dims[i].Value}» = {values[i].ToString("G6", CultureInfo.InvariantCulture)} — "
                            + "размер эскиза должен быть > 0.", "dimensions");
                    }

                    // Angle dimensions must be below 180: 179.9 passes and 180 throws.
                    if (dims[i].Kind == SketchDimensionKind.Angle && values[i] >= 180d)
                    {
                        throw new ArgumentException(
                            $"dimensions[{i}]: «{dims[i].Value}» = {values[i].ToString("G6", CultureInfo.InvariantCulture)}° — "
                            + "угол между отрезками меньше 180°.", "dimensions");
                    }
                }

                // The values come back in the same order as dims, so callers can match them by
                // index.
                return values;
            }
            finally
            {
                ReleaseCom(part);
            }
        }, ct);
    }

    /// <summary>
    /// Runs SketchAddConstrained on the dispatcher thread and returns its tuple unchanged.
    /// </summary>
    public Task<(IReadOnlyList<string>, IReadOnlyList<(string, double?)>, SketchConstraintState?)> AddDimensionedEntitiesAsync(
        string sketchId, IReadOnlyList<SketchEntity> entities, IReadOnlyList<SketchDimension> dims, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync<(IReadOnlyList<string>, IReadOnlyList<(string, double?)>, SketchConstraintState?)>(
            () => SketchAddConstrained(sketchId, entities, dims), ct);
    }

    /// <summary>Удаляет эскиз, наполнение которого не удалось, вместе с его смещённой плоскостью; возвращает текст для ответа.</summary>
    public Task<string> DiscardSketchAsync(string sketchId, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() => DiscardSketchCore(sketchId, RequireSketch(sketchId)), ct);

    /// <summary>Удаляет недостроенный эскиз из дерева; возвращает текст для ответа.</summary>
    private string DiscardSketchCore(string sketchId, SketchEntry sketch)
    {
        // Each failure path returns this text instead of throwing, so the caller can put it
        // straight into its reply.
        string failure = $"Эскиз {sketchId} удалить не удалось — он остался в дереве; уберите его feature_delete({sketchId}).";
        ksDocument3D? doc = null;
        try
        {
            // The sketch's edit mode must be closed before it is deleted; if it does not close,
            // nothing is deleted.
            if (!TryEndEdit(sketch))
            {
                return failure + " (КОМПАС не закрыл режим редактирования эскиза)";
            }

            doc = ActiveDoc3D();
            // If the delete is refused, the sketch stays registered in _sketches.
            if (!doc.DeleteObject(sketch.Entity))
            {
                return failure;
            }

            string planeNote = "";
            // If the offset plane cannot be deleted, the call still succeeds but adds a note
            // telling the user how to remove the plane.
            ksEntity? plane = sketch.OwnedPlane;
            if (plane != null)
            {
                bool planeDeleted;
                try
                {
                    planeDeleted = doc.DeleteObject(plane);
                }
                catch
                {
                    planeDeleted = false;
                }

                // The plane wrapper is released whether or not the delete worked.
                ReleaseCom(plane);
                if (!planeDeleted)
                {
                    planeNote = " Но смещённая плоскость эскиза осталась в дереве — уберите её feature_delete по индексу узла из describe_model(sections=tree).";
                }
            }

            try
            {
                // Rebuild errors are ignored because the sketch has already been removed from the
                // tree.
                doc.RebuildDocument();
            }
            catch
            {
            }

            // The sketch's COM wrappers are released and it is removed from the registry only
            // after the tree deletion succeeded.
            ReleaseCom(sketch.Definition);
            ReleaseCom(sketch.Entity);
            _sketches.Remove(sketchId);
            return "Эскиз этого вызова удалён из дерева — повторите sketch_create целиком." + planeNote;
        }
        catch
        {
            // Any exception also gives the failure text, and the registry entry is kept.
            return failure;
        }
        finally
        {
            // The document wrapper is released on every path.
            ReleaseCom(doc);
        }
    }

    /// <summary>
    /// Накладывает на объекты пакета ограничения и размеры; возвращает имена управляющих переменных
    /// (пустая строка — у размера переменной нет).
    /// </summary>
    private string[] ConstrainCore(SketchEntry sketch, IReadOnlyList<SketchEntity> entities, List<int>[] refs,
        IReadOnlyList<SketchDimension> dims, List<string>? hints = null)
    {
        ksDocument2D editor = sketch.Editor;
        // `owned` collects every COM object made while constraining, including those SketchAnchors
        // gets, so the finally block can release them in reverse order.
        var owned = new List<object>();
        var anchors = new SketchAnchors(this, sketch, owned);
        try
        {
            int docRef = editor.reference;
            var objs = new KompasAPI7.IDrawingObject[entities.Count][];

            // Api7 wraps a 2D reference as an API7 drawing object. ObjectOf turns an anchor into
            // an axis or origin object, or into the entity's segment. IndexOf gives point index 0
            // for reference anchors.
            KompasAPI7.IDrawingObject Api7(int reference) => DrawingObjectOf(docRef, reference);
            KompasAPI7.IDrawingObject ObjectOf(SketchAnchor anchor) =>
                anchor.IsRef ? anchors.Get(anchor.Ref) : objs[anchor.Entity][anchor.Segment];
            int IndexOf(SketchAnchor anchor) => anchor.IsRef ? 0 : PointIndex(entities, anchor);

            for (int i = 0; i < entities.Count; i++)
            {
                // Entities that cannot be constrained get an empty array, so objs stays indexed
                // the same way as entities.
                objs[i] = SketchDimensions.IsConstrainable(entities[i])
                    ? refs[i].Select(Api7).ToArray()
                    : Array.Empty<KompasAPI7.IDrawingObject>();
            }

            var tangentJoints = new List<(KompasAPI7.IDrawingObject, KompasAPI7.IDrawingObject)>();
            var tangentHints = new List<(KompasAPI7.IDrawingObject, KompasAPI7.IDrawingObject, string)>();
            // Coincident endpoints are joined here; tangencies already placed at joints and
            // tangency hints are collected for the explicit Tangent dimensions below.
            var joints = JoinEndpoints(entities, objs, tangentJoints, tangentHints);

            for (int i = 0; i < entities.Count; i++)
            {
                // Each axis is fixed at both of its points, 0 and 1, so dimensions measured
                // against it cannot move it.
                if (entities[i].Kind == SketchEntityKind.Axis && refs[i].Count > 0)
                {
                    KompasAPI7.IDrawingObject axis = Api7(refs[i][0]);
                    Constrain(axis, ksConstraintTypeEnum.ksCFixedPoint, "фиксация осевой", 0, null, 0, null);
                    Constrain(axis, ksConstraintTypeEnum.ksCFixedPoint, "фиксация осевой", 1, null, 0, null);
                }
            }

            // Segments in `angled` get no automatic horizontal or vertical rule, because an angle
            // dimension has to rotate them. With an axis reference, the target segment is exempt.
            // When both segments are axis-aligned, only the To segment is exempt, so the target
            // keeps its direction.
            var angled = new HashSet<(int, int)>();
            foreach (SketchDimension angle in dims.Where(d => d.Kind == SketchDimensionKind.Angle))
            {
                if (angle.To.IsRef)
                {
                    angled.Add((angle.Target.Entity, angle.Target.Segment));
                }
                else if (SketchDimensions.IsAxisAligned(entities, angle.Target, JoinTolerance)
                         && SketchDimensions.IsAxisAligned(entities, angle.To, JoinTolerance))
                {
                    angled.Add((angle.To.Entity, angle.To.Segment));
                }
            }

            // Orientation follows the drawn coordinates. If |dy| is below JoinTolerance the
            // segment is horizontal, otherwise if |dx| is below it the segment is vertical; for
            // example, (0, 0)-(10, 0) is horizontal and (0, 0)-(3, 4) gets neither.
            for (int i = 0; i < entities.Count; i++)
            {
                if (SketchDimensions.SegmentCount(entities[i]) == 0)
                {
                    continue;
                }

                for (int s = 0; s < objs[i].Length; s++)
                {
                    if (angled.Contains((i, s)))
                    {
                        continue;
                    }

                    KompasAPI7.IDrawingObject segment = objs[i][s];
                    var (start, end) = SketchDimensions.SegmentPoints(entities[i])[s];
                    if (Math.Abs(end.Item2 - start.Item2) < JoinTolerance)
                    {
                        Constrain(segment, ksConstraintTypeEnum.ksCHorizontal, "горизонтальность", 0, null, 0, null);
                    }
                    else if (Math.Abs(end.Item1 - start.Item1) < JoinTolerance)
                    {
                        Constrain(segment, ksConstraintTypeEnum.ksCVertical, "вертикальность", 0, null, 0, null);
                    }
                }
            }

            // Entities are grouped by JoinTolerance; EntitiesToFix uses the groups and the
            // dimensions to decide what must be pinned.
            int[] groups = SketchDimensions.Groups(entities, JoinTolerance);
            var midLines = new List<int>();
            var midArcs = new List<int>();
            foreach (SketchFix fix in SketchDimensions.EntitiesToFix(entities, groups, dims))
            {
                // A non-rigid fix pins one point of the entity's first object: point 1 when the
                // entity is joined and has segments, otherwise point 0.
                if (!fix.Rigid)
                {
                    bool joined = joints.Any(joint => JointTouches(joint, fix.Entity));
                    int pointIndex = !joined || SketchDimensions.SegmentCount(entities[fix.Entity]) <= 0 ? 0 : 1;
                    Constrain(objs[fix.Entity][0], ksConstraintTypeEnum.ksCFixedPoint, "фиксация опорной точки", pointIndex, null, 0, null);
                    continue;
                }

                // A rigid fix pins every point that RigidPoints returns for the group.
                foreach (var (point, index) in RigidPoints(entities, objs, groups, fix.Group, joints))
                {
                    Constrain(point, ksConstraintTypeEnum.ksCFixedPoint, "фиксация контура без размеров", index, null, 0, null);
                }

                // A line next to a fillet that is neither horizontal nor vertical gets an extra
                // single-object constraint on its direction.
                foreach (int line in FilletNeighbourLines(entities, groups, fix.Group))
                {
                    var (start, end) = SketchDimensions.SegmentPoints(entities[line])[0];
                    if (!(Math.Abs(end.Item2 - start.Item2) < JoinTolerance) && !(Math.Abs(end.Item1 - start.Item1) < JoinTolerance))
                    {
                        Constrain(objs[line][0], (ksConstraintTypeEnum)18, "фиксация направления у скругления", 0, null, 0, null);
                    }
                }

                // Neighbours whose two ends are both filleted are collected here: lines go to
                // midLines and other entities go to midArcs.
                foreach (int neighbour in FilletNeighbours(entities, groups, fix.Group).Where(n => BothEndsFilleted(entities, joints, n)))
                {
                    (entities[neighbour].Kind == SketchEntityKind.Line ? midLines : midArcs).Add(neighbour);
                }
            }

            foreach (int line in midLines)
            {
                var (start, end) = SketchDimensions.SegmentPoints(entities[line])[0];
                // A point is added at the midpoint of the drawn line, then fixed and constrained
                // to lie on the line; for example, (0, 0)-(10, 4) gives (5, 2).
                KompasAPI7.IDrawingObject middle = Api7(editor.ksPoint((start.Item1 + end.Item1) / 2d, (start.Item2 + end.Item2) / 2d, PointStyle));
                Constrain(middle, ksConstraintTypeEnum.ksCFixedPoint, "опора отрезка между скруглениями", 0, null, 0, null);
                Constrain(middle, ksConstraintTypeEnum.ksCPointOnCurve, "опора на отрезке между скруглениями", 0, objs[line][0], 0, null);
            }

            // The view comes from the first non-empty object, so this throws only when no entity
            // in the batch can be constrained.
            KompasAPI7.IDrawingObject[] first = objs.FirstOrDefault(o => o.Length != 0)
                ?? throw new InvalidOperationException("в пакете нет отрезков, окружностей и дуг — размеры ставить не на что.");
            KompasAPI7.IView view = ((KompasAPI7.IDrawingObject1)first[0]).GetView();
            // The view is added to `owned` so that it is released with the dimension objects.
            owned.Add(view);
            var symbols = view as KompasAPI7.ISymbols2DContainer
                ?? throw new InvalidOperationException("Вид эскиза не отдал ISymbols2DContainer — размеры ставить некуда.");

            foreach (int arc in midArcs)
            {
                // Each arc between fillets gets a radius dimension (the diameter flag is false),
                // and a constraint is then applied to that dimension.
                Constrain(CircularDimension(symbols, objs[arc][0], false, owned), (ksConstraintTypeEnum)14, "радиус дуги между скруглениями", 0, null, 0, null);
            }

            // variables runs in step with dims; an empty string marks a dimension that has no
            // driving variable.
            var variables = new string[dims.Count];
            for (int i = 0; i < dims.Count; i++)
            {
                SketchDimension dim = dims[i];
                try
                {
                    // The mapping is fixed: a Vertical alignment uses ksCHorizontalPoints, and any
                    // other alignment uses ksCVerticalPoints.
                    if (dim.IsAlignment)
                    {
                        Constrain(ObjectOf(dim.Target),
                            dim.Kind == SketchDimensionKind.Vertical ? ksConstraintTypeEnum.ksCHorizontalPoints : ksConstraintTypeEnum.ksCVerticalPoints,
                            "выравнивание точек", IndexOf(dim.Target), ObjectOf(dim.To), IndexOf(dim.To), null);
                        variables[i] = "";
                        continue;
                    }

                    if (dim.Kind == SketchDimensionKind.Coincident)
                    {
                        // A point set against the X or Y axis, or against the curve point of an
                        // entity, goes on the curve; every other pair is merged.
                        bool onCurve = dim.To.Ref is SketchRef.XAxis or SketchRef.YAxis
                                       || dim.To.Point.GetValueOrDefault() == SketchPointKind.Curve;
                        Constrain(ObjectOf(dim.Target),
                            onCurve ? ksConstraintTypeEnum.ksCPointOnCurve : ksConstraintTypeEnum.ksCMergePoints,
                            onCurve ? "точка на оси" : "совпадение точек",
                            IndexOf(dim.Target), ObjectOf(dim.To), IndexOf(dim.To), null);
                        variables[i] = "";
                        continue;
                    }

                    if (dim.Kind == SketchDimensionKind.Tangent)
                    {
                        KompasAPI7.IDrawingObject a = ObjectOf(dim.Target);
                        KompasAPI7.IDrawingObject b = ObjectOf(dim.To);
                        // Tangency is skipped when JoinEndpoints already placed it for this pair,
                        // in either order.
                        if (!tangentJoints.Any(t => (t.Item1 == a && t.Item2 == b) || (t.Item1 == b && t.Item2 == a)))
                        {
                            Constrain(a, (ksConstraintTypeEnum)15, "касание кривых", 0, b, 0, null);
                        }

                        // Hints for this pair are removed, so only unresolved tangency hints reach
                        // the caller.
                        tangentHints.RemoveAll(n => (n.Item1 == a && n.Item2 == b) || (n.Item1 == b && n.Item2 == a));
                        variables[i] = "";
                        continue;
                    }

                    if (dim.Kind == SketchDimensionKind.Symmetric)
                    {
                        // The two anchor points are made symmetric about the object that dim.Axis
                        // resolves to.
                        Constrain(ObjectOf(dim.Target), (ksConstraintTypeEnum)16, "симметрия точек",
                            IndexOf(dim.Target), ObjectOf(dim.To), IndexOf(dim.To), anchors.Get(dim.Axis));
                        variables[i] = "";
                        continue;
                    }

                    if (dim.Kind == SketchDimensionKind.Distance)
                    {
                        // Point-to-line distance is handed to LineDistance, which returns the
                        // variable of its length dimension.
                        variables[i] = LineDistance(editor, symbols, (KompasAPI7.ILineSegment)objs[dim.Entity][dim.Segment],
                            ObjectOf(dim.To), IndexOf(dim.To), PointOf(entities, ObjectOf, dim.To), Api7, owned);
                        continue;
                    }

                    KompasAPI7.IDrawingObject dimension;
                    switch (dim.Kind)
                    {
                        case SketchDimensionKind.Radius:
                        case SketchDimensionKind.Diameter:
                            dimension = CircularDimension(symbols, objs[dim.Entity][0], dim.Kind == SketchDimensionKind.Diameter, owned);
                            break;
                        // For an angle to an axis, the axis direction is passed as (1, 0) for X
                        // and (0, 1) for Y, together with the requested value.
                        case SketchDimensionKind.Angle when dim.To.IsRef:
                            dimension = AxisAngleDimension(symbols, (KompasAPI7.ILineSegment)objs[dim.Entity][dim.Segment],
                                anchors.Get(dim.To.Ref), dim.To.Ref == SketchRef.XAxis ? (1d, 0d) : (0d, 1d),
                                dim.Value.Value, owned);
                            break;
                        case SketchDimensionKind.Angle:
                            dimension = AngleDimension(symbols, (KompasAPI7.ILineSegment)objs[dim.Entity][dim.Segment],
                                (KompasAPI7.ILineSegment)objs[dim.To.Entity][dim.To.Segment], dim.Value.Value, owned);
                            break;
                        default:
                            // With a To anchor the dimension is measured between two anchor
                            // points; without one it is measured on the target segment itself.
                            dimension = dim.To != null
                                ? LinearDimension(symbols, PointOf(entities, ObjectOf, dim.Target), PointOf(entities, ObjectOf, dim.To), dim.Kind, owned)
                                : SegmentDimension(symbols, (KompasAPI7.ILineSegment)objs[dim.Entity][dim.Segment], dim.Kind, owned);
                            break;
                    }

                    // The created dimension is made to drive, and the name of its variable is
                    // stored.
                    variables[i] = DriveWithVariable(dimension);
                }
                catch (Exception ex)
                {
                    // The wrapper says which dimension failed and keeps the inner exception.
                    throw new InvalidOperationException("Размер " + dim.Describe(i) + " не наложен: " + ex.Message, ex);
                }
            }

            // Tangency hints left unmatched go to the caller's list when one is given.
            hints?.AddRange(tangentHints.Select(n => n.Item3));
            return variables;
        }
        finally
        {
            // Owned objects are released in reverse order of creation.
            for (int i = owned.Count - 1; i >= 0; i--)
            {
                ReleaseCom(owned[i]);
            }
        }
    }

    /// <summary>Расстояние от точки до прямой отрезка: вспомогательный перпендикуляр с размером длины.</summary>
    private string LineDistance(ksDocument2D editor, KompasAPI7.ISymbols2DContainer symbols, KompasAPI7.ILineSegment line,
        KompasAPI7.IDrawingObject point, int pointIndex, (double X, double Y) p,
        Func<int, KompasAPI7.IDrawingObject> api7, List<object> owned)
    {
        // The foot of the perpendicular is the projection t = ((P − A)·d) / |d|². For example,
        // line (0, 0)-(10, 0) and P = (3, 4) give t = 0.3 and foot (3, 0); the distance is 4. The
        // foot can fall on the line's extension when t is outside 0..1.
        double dx = line.X2 - line.X1;
        double dy = line.Y2 - line.Y1;
        double lengthSquared = dx * dx + dy * dy;
        // A segment shorter than 1e-6 has no direction to project onto, so it is rejected.
        if (lengthSquared < 1e-12)
        {
            throw new InvalidOperationException("отрезок нулевой длины — прямой у него нет.");
        }

        double t = ((p.X - line.X1) * dx + (p.Y - line.Y1) * dy) / lengthSquared;
        (double X, double Y) foot = (line.X1 + t * dx, line.Y1 + t * dy);
        // A point within 1e-5 of the line would give a perpendicular of zero length, so it is
        // rejected.
        if (Math.Sqrt((p.X - foot.X) * (p.X - foot.X) + (p.Y - foot.Y) * (p.Y - foot.Y)) < 9.999999999999999e-06)
        {
            throw new InvalidOperationException("точка нарисована на самой прямой — перпендикуляру не из чего строиться; нарисуйте её в стороне.");
        }

        // The perpendicular is a construction line from the point to the foot. Its start merges
        // with the point, its end sits on the line and it is kept perpendicular, so its length
        // dimension drives the distance.
        KompasAPI7.IDrawingObject perpendicular = api7(LineCore(editor, p, foot, ConstructionLineStyle));
        Constrain(perpendicular, ksConstraintTypeEnum.ksCMergePoints, "начало перпендикуляра в точке", 0, point, pointIndex, null);
        Constrain(perpendicular, ksConstraintTypeEnum.ksCPointOnCurve, "конец перпендикуляра на прямой", 1, line, 0, null);
        Constrain(perpendicular, ksConstraintTypeEnum.ksCPerpendicular, "перпендикуляр к прямой", 0, line, 0, null);
        return DriveWithVariable(SegmentDimension(symbols, (KompasAPI7.ILineSegment)perpendicular, SketchDimensionKind.Length, owned));
    }

    /// <summary>Координаты точки привязки по объектам графа КОМПАС.</summary>
    private static (double X, double Y) PointOf(IReadOnlyList<SketchEntity> entities, Func<SketchAnchor, KompasAPI7.IDrawingObject> objectOf, SketchAnchor anchor)
    {
        KompasAPI7.IDrawingObject obj = objectOf(anchor);
        // A reference side (entity -1) is the projected origin, a point of the sketch itself.
        switch (anchor.IsRef ? SketchEntityKind.Point : entities[anchor.Entity].Kind)
        {
            // For a circle the centre is always returned, whatever anchor.Point says.
            case SketchEntityKind.Circle:
                var circle = (KompasAPI7.ICircle)obj;
                return (circle.Xc, circle.Yc);
            case SketchEntityKind.Arc:
            case SketchEntityKind.Arc3Points:
                var arc = (KompasAPI7.IArc)obj;
                // An arc gives its start or end point when asked, and its centre for any other
                // point kind.
                return anchor.Point switch
                {
                    SketchPointKind.Start => (arc.X1, arc.Y1),
                    SketchPointKind.End => (arc.X2, arc.Y2),
                    _ => (arc.Xc, arc.Yc),
                };
            case SketchEntityKind.Point:
                var point = (KompasAPI7.IPoint)obj;
                return (point.X, point.Y);
            // All other kinds are treated as line segments: End gives the second point and
            // anything else gives the first.
            default:
                var line = (KompasAPI7.ILineSegment)obj;
                return anchor.Point == SketchPointKind.End ? (line.X2, line.Y2) : (line.X1, line.Y1);
        }
    }
}

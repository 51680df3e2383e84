namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Геометрия контура, собранного из примитивов эскиза: обход примитивов в цепочки, замкнутость,
/// длина, габарит, тесселяция и поиск самопересечения.
/// </summary>
/// <remarks>
/// Чистая геометрия, без доступа к объектам КОМПАС.
/// Расстояния здесь — в миллиметрах, углы примитивов — в градусах.
/// Угол в примитиве (<see cref="SketchEntity.Angle"/> градусов) переводится в радианы
/// только внутри вычислений.
/// </remarks>
public static class ContourGeometry
{
    /// <summary>Допуск совпадения концов примитива — в миллиметрах.</summary>
    /// <remarks>
    /// Один допуск для всех решений о совпадении вершин: склейка цепочки, замыкание,
    /// вырожденные звенья и общие концы при поиске пересечений.
    /// </remarks>
    public const double JoinTolerance = 0.0001;

    private const double Eps = 1e-12;
    private const double TwoPi = 2 * Math.PI;
    private const int MaxSteps = 20000;

    public static List<ContourPiece> Read(IReadOnlyList<SketchEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);

        // One piece is created per entity, keeping its index, so indices in chains, runs and
        // messages match positions in the sketch.
        List<ContourPiece> pieces = new(entities.Count);
        foreach (SketchEntity e in entities)
        {
            pieces.Add(Read(e));
        }
        return pieces;
    }

    private static ContourPiece Read(SketchEntity e)
    {
        switch (e.Kind)
        {
            case SketchEntityKind.Line:
                if (e.Points.Count >= 2)
                {
                    (double, double) a = e.Points[0];
                    (double, double) b = e.Points[1];
                    // A line is a curve without IsArc; Length and Walk treat it as a straight
                    // segment between A and B.
                    return new ContourPiece { Source = e, IsCurve = true, A = a, B = b };
                }
                break;

            case SketchEntityKind.Arc3Points:
                if (e.Points.Count >= 3)
                {
                    (double, double) a = e.Points[0];
                    (double, double) m = e.Points[1];
                    (double, double) b = e.Points[2];
                    // Collinear points give no circle; the piece then falls through to a non-curve
                    // piece and never joins a chain.
                    if (CircleThrough(a, m, b) is { } through)
                    {
                        return new ContourPiece
                        {
                            Source = e,
                            IsCurve = true,
                            IsArc = true,
                            A = a,
                            M = m,
                            B = b,
                            Center = through.Center,
                            Radius = through.Radius
                        };
                    }
                }
                break;

            case SketchEntityKind.Arc:
                if (e.Radius > 0)
                {
                    (double, double) center = (e.CenterX, e.CenterY);
                    double start = ToRadians(e.StartAngle);
                    double end = ToRadians(e.EndAngle);
                    // Sweep is always in (0; 2π], so equal start and end angles give a full circle
                    // rather than a zero-length arc.
                    double sweep = Norm(e.CounterClockwise ? end - start : start - end);
                    // The middle point is stored so that later code can recover the direction from
                    // A, M and B alone, without the CounterClockwise flag.
                    double middle = e.CounterClockwise ? start + sweep / 2 : start - sweep / 2;
                    return new ContourPiece
                    {
                        Source = e,
                        IsCurve = true,
                        IsArc = true,
                        A = OnCircle(center, e.Radius, start),
                        M = OnCircle(center, e.Radius, middle),
                        B = OnCircle(center, e.Radius, end),
                        Center = center,
                        Radius = e.Radius
                    };
                }
                break;
        }
        // Unknown kinds and entities with too few points or a non-positive radius become pieces
        // that are not curves; chains skip them, and Box and Outlines use their Source instead.
        return new ContourPiece { Source = e };
    }

    public static List<ContourRun> Runs(IReadOnlyList<ContourPiece> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);

        List<ContourRun> runs = [];
        int i = 0;
        while (i < pieces.Count)
        {
            if (!pieces[i].IsCurve)
            {
                i++;
                continue;
            }
            int last = i;
            // A run extends only while the next piece in sketch order starts where the previous
            // one ends; a reversed piece or a gap ends the run. Unlike Chains, no search across
            // the whole list is made.
            while (last + 1 < pieces.Count && pieces[last + 1].IsCurve
                                           && Near(pieces[last].B, pieces[last + 1].A))
            {
                last++;
            }
            // A run is closed when its last end meets its first start within JoinTolerance; a
            // single piece qualifies only if its own ends coincide.
            runs.Add(new ContourRun(i, last, Near(pieces[last].B, pieces[i].A)));
            i = last + 1;
        }
        return runs;
    }


    /// <summary>
    /// Соединяет отрезки и дуги в цепочки по общим концам.
    /// </summary>
    /// <remarks>
    /// Вход — звенья, выход — цепочки по индексам звеньев (для каждого запоминается,
    /// надо ли пройти его наоборот). Вспомогательные примитивы в цепочки не входят.
    /// Замкнутость цепочки = последний конец совпал с первым началом в допуске
    /// <see cref="JoinTolerance"/>.
    /// </remarks>
    public static List<ContourChain> Chains(IReadOnlyList<ContourPiece> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);

        // Construction pieces are marked as used in advance, so neither a chain start nor Match
        // can ever pick them.
        bool[] used = [.. pieces.Select(p => p.Source.Construction)];
        List<ContourChain> chains = [];
        for (int start = 0; start < pieces.Count; start++)
        {
            if (used[start] || !pieces[start].IsCurve)
            {
                continue;
            }
            used[start] = true;
            // The starting piece is always walked forward; the chain grows from its end first,
            // then from its beginning.
            List<ContourLink> links = [new(start, false)];
            (double, double) begin = pieces[start].A;
            (double, double) end = pieces[start].B;

            // Достраиваем к концу, пока есть стык.
            while (!Near(end, begin))
            {
                (int, bool)? next = Match(pieces, used, end);
                if (next is null)
                {
                    break;
                }
                used[next.Value.Item1] = true;
                links.Add(new ContourLink(next.Value.Item1, next.Value.Item2));
                // After a reversed piece the chain ends at its A, otherwise at its B.
                end = next.Value.Item2 ? pieces[next.Value.Item1].A : pieces[next.Value.Item1].B;
            }

            // И к началу — тоже.
            while (!Near(end, begin))
            {
                (int, bool)? prev = Match(pieces, used, begin);
                if (prev is null)
                {
                    break;
                }
                used[prev.Value.Item1] = true;
                // A piece prepended at the start must be walked so that it ends at the current
                // beginning; its reversal is therefore the opposite of the flag Match returns for
                // attaching at an end.
                links.Insert(0, new ContourLink(prev.Value.Item1, !prev.Value.Item2));
                // The new beginning is the far end of the prepended piece: A if it was matched by
                // B, B if matched by A.
                begin = prev.Value.Item2 ? pieces[prev.Value.Item1].A : pieces[prev.Value.Item1].B;
            }

            chains.Add(new ContourChain(links, Near(end, begin)));
        }
        return chains;
    }

    /// <summary>Звено с концом, совпавшим с <paramref name="point"/>; <c>Reversed</c> — совпал ли его конец, а не начало.</summary>
    private static (int Index, bool Reversed)? Match(IReadOnlyList<ContourPiece> pieces, bool[] used, (double, double) point)
    {
        for (int i = 0; i < pieces.Count; i++)
        {
            if (used[i] || !pieces[i].IsCurve)
            {
                continue;
            }
            if (Near(pieces[i].A, point))
            {
                return (i, false);
            }
            if (Near(pieces[i].B, point))
            {
                return (i, true);
            }
        }
        return null;
    }

    /// <summary>Длина примитива: у дуги — радиус × угол дуги, иначе — расстояние между концами.</summary>
    public static double Length(ContourPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);

        if (!piece.IsCurve)
        {
            return 0;
        }
        if (!piece.IsArc)
        {
            return Distance(piece.A, piece.B);
        }
        return piece.Radius * Sweep(piece);
    }

    /// <summary>Угол дуги — тот, что проходит через <c>M</c>.</summary>
    public static double Sweep(ContourPiece piece) => Span(piece).Sweep;

    /// <summary>Угол дуги и направление от <c>A</c> через <c>M</c>: <c>Along</c> — в сторону возрастания угла.</summary>
    private static (double Sweep, bool Along) Span(ContourPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);

        if (!piece.IsArc)
        {
            return (0, true);
        }
        double start = Angle(piece.Center, piece.A);
        double along = Norm(Angle(piece.Center, piece.B) - start);
        // The arc is the one that passes through M: if M is reached first when turning
        // counterclockwise from A, the counterclockwise sweep is taken, otherwise its complement
        // and the clockwise direction. Example: A at 0°, B at 90°, M at 45° gives (π/2, true); M
        // at 180° gives (3π/2, false).
        return Norm(Angle(piece.Center, piece.M) - start) < along
            ? (along, true)
            : (TwoPi - along, false);
    }

    /// <summary>Габарит примитивов или <c>null</c>, если в них нет ни одной точки.</summary>
    /// <remarks>
    /// Дуга — по концам и точкам пересечения окружности с осями, лежащим на дуге.
    /// Эллипс — габарит повёрнутого эллипса. Многоугольник — по вершинам.
    /// Сплайн и надпись — по их точкам; это лишь оценка, и <see cref="ContourBox.Complete"/>
    /// тогда сброшен.
    /// </remarks>
    public static ContourBox? Box(IEnumerable<ContourPiece> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);

        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        bool any = false;
        bool exact = true;

        void Add(double x, double v)
        {
            any = true;
            if (x < minX)
            {
                minX = x;
            }
            if (x > maxX)
            {
                maxX = x;
            }
            if (v < minY)
            {
                minY = v;
            }
            if (v > maxY)
            {
                maxY = v;
            }
        }

        foreach (ContourPiece piece in pieces)
        {
            if (piece.IsCurve)
            {
                Add(piece.A.X, piece.A.Y);
                Add(piece.B.X, piece.B.Y);
                if (piece.IsArc)
                {
                    // Четыре точки, в которых окружность пересекает крест осей, — между концами
                    // в направлении обхода; попавшие на дугу и дают габарит.
                    double start = Angle(piece.Center, piece.A);
                    (double sweep, bool along) = Span(piece);
                    for (int k = 0; k < 4; k++)
                    {
                        double cross = k * Math.PI / 2;
                        // A cross point is kept only if its angle, measured from A in the
                        // direction of travel, does not exceed the sweep. Example: A at 350°
                        // travelling counterclockwise with a 20° sweep gives 0° at 10° from A,
                        // which is kept; 90° lies 100° away and is dropped.
                        if ((along ? Norm(cross - start) : Norm(start - cross)) > sweep)
                        {
                            continue;
                        }
                        (double cx, double cv) = OnCircle(piece.Center, piece.Radius, cross);
                        Add(cx, cv);
                    }
                }
                continue;
            }
            SketchEntity e = piece.Source;
            switch (e.Kind)
            {
                case SketchEntityKind.Circle:
                    Add(e.CenterX - e.Radius, e.CenterY - e.Radius);
                    Add(e.CenterX + e.Radius, e.CenterY + e.Radius);
                    break;
                case SketchEntityKind.Ellipse:
                {
                    double cos = Math.Cos(ToRadians(e.Angle));
                    double sin = Math.Sin(ToRadians(e.Angle));
                    // Columns of the rotation applied to the semi-axes; the half-width is the
                    // length of the x row (a, q) and the half-height that of the y row (p, b).
                    // Example: at 0° tilt with 10 by 4, the half-sizes are 10 and 4; at 90° they
                    // become 4 and 10.
                    double a = e.SemiMajor * cos;
                    double p = e.SemiMajor * sin;
                    double q = -e.SemiMinor * sin;
                    double b = e.SemiMinor * cos;
                    double halfX = Math.Sqrt(a * a + q * q);
                    double halfY = Math.Sqrt(p * p + b * b);
                    Add(e.CenterX - halfX, e.CenterY - halfY);
                    Add(e.CenterX + halfX, e.CenterY + halfY);
                    break;
                }
                case SketchEntityKind.Polygon when e.VertexCount >= 3 && e.Radius > 0:
                    foreach ((double x, double v) in PolygonVertices(e))
                    {
                        Add(x, v);
                    }
                    break;
                case SketchEntityKind.Spline:
                case SketchEntityKind.Text:
                    // Spline and text points only approximate their extent, so the box is marked
                    // inexact while still including them.
                    exact = false;
                    foreach ((double x, double v) in e.Points)
                    {
                        Add(x, v);
                    }
                    break;
                default:
                    foreach ((double x, double v) in e.Points)
                    {
                        Add(x, v);
                    }
                    break;
            }
        }
        if (!any)
        {
            return null;
        }
        return new ContourBox(minX, minY, maxX, maxY, exact);
    }

    /// <summary>
    /// Контур эскиза, выпрямленный в ломаные для построения на плоскости.
    /// </summary>
    /// <param name="pieces">Примитивы по порядку эскиза — <see cref="Read"/>.</param>
    /// <param name="chordError">Допуск хорды в миллиметрах: сколько дуга может уходить от хорды.</param>
    /// <remarks>
    /// Отрезки и дуги обходятся в цепочки по общим концам (<see cref="Chains"/>), и каждая
    /// цепочка даёт свою ломаную. У незамкнутой цепочки щель между концами описывается
    /// сообщением. Окружности, эллипсы, прямоугольники, многоугольники и ломаные вне цепочек
    /// дают свои фигуры; вспомогательные примитивы не учитываются; прочие (сплайн, надпись,
    /// точка, ось) пропускаются и считаются.
    /// </remarks>
    /// <returns>Ломаные по порядку цепочек, число пропущенных примитивов и сообщения.</returns>
    public static ContourOutlines Outlines(IReadOnlyList<ContourPiece> pieces, double chordError)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        // Written as a negation so that NaN is rejected together with zero and negative values.
        if (!(chordError > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(chordError), chordError, "Допуск хорды должен быть > 0.");
        }

        List<IReadOnlyList<(double X, double Y)>> loops = [];
        List<string> open = [];
        List<string> notes = [];
        int skipped = 0;
        // Records pieces already drawn by a chain so the second pass does not draw them again as
        // standalone shapes.
        bool[] fromAnyChain = new bool[pieces.Count];
        foreach (ContourChain chain in Chains(pieces))
        {
            List<(double, double)> loop = [];
            foreach (ContourLink link in chain.Links)
            {
                fromAnyChain[link.Index] = true;
                Walk(pieces[link.Index], link.Reversed, chordError, loop);
            }

            // Обход не кладёт последнюю точку звена, поэтому у незамкнутой цепочки её конец
            // добавляется отдельно, а щель между концами описывается сообщением.
            if (!chain.Closed)
            {
                ContourLink first = chain.Links[0];
                ContourLink last = chain.Links[^1];
                (double, double) start = first.Reversed ? pieces[first.Index].B : pieces[first.Index].A;
                (double, double) end = last.Reversed ? pieces[last.Index].A : pieces[last.Index].B;
                loop.Add(end);
                open.Add(FormattableString.Invariant($"примитивы [{string.Join(", ", chain.Links.Select(l => l.Index))}]: конец ({end.Item1:0.###}, {end.Item2:0.###}) не сходится с началом ({start.Item1:0.###}, {start.Item2:0.###})"));
            }
            // A chain yielding fewer than three points, such as one open segment, cannot enclose
            // an area and is left out of the loops.
            if (loop.Count >= 3)
            {
                loops.Add(loop);
            }
        }

        for (int i = 0; i < pieces.Count; i++)
        {
            if (fromAnyChain[i] || pieces[i].Source.Construction)
            {
                continue;
            }
            SketchEntity e = pieces[i].Source;
            switch (e.Kind)
            {
                case SketchEntityKind.Circle:
                    loops.Add(Ellipse((e.CenterX, e.CenterY), e.Radius, e.Radius, 0, chordError));
                    break;
                case SketchEntityKind.Ellipse:
                    loops.Add(Ellipse((e.CenterX, e.CenterY), e.SemiMajor, e.SemiMinor, ToRadians(e.Angle), chordError));
                    break;
                case SketchEntityKind.Rectangle when e.Points.Count >= 2:
                    loops.Add(new[]
                    {
                        (e.Points[0].X, e.Points[0].Y),
                        (e.Points[1].X, e.Points[0].Y),
                        (e.Points[1].X, e.Points[1].Y),
                        (e.Points[0].X, e.Points[1].Y),
                    });
                    break;
                case SketchEntityKind.Polygon when e.VertexCount >= 3 && e.Radius > 0:
                    loops.Add([.. PolygonVertices(e)]);
                    break;
                case SketchEntityKind.Polyline when e.Points.Count >= 2:
                    if (e.Points.Count < 3)
                    {
                        open.Add($"ломаная [{i}] из двух точек — контура она не образует");
                        // This continue moves the outer for loop on, so a two-point polyline is
                        // neither drawn nor counted as skipped.
                        continue;
                    }
                    if (!e.Closed)
                    {
                        open.Add($"ломаная [{i}] задана с closed=false");
                    }
                    // An open polyline is still used as a closed loop; the message only reports
                    // that it was defined as open.
                    loops.Add([.. e.Points]);
                    break;
                default:
                    skipped++;
                    break;
            }
        }
        if (skipped > 0)
        {
            notes.Add($"примитивов, не дающих силуэта (сплайн, надпись, точка, ось), пропущено: {skipped}");
        }
        return new ContourOutlines(loops, skipped, open, notes);
    }

    /// <summary>
    /// Даёт ли примитив фигуру в <see cref="Outlines"/>: звено цепочки или самостоятельная фигура.
    /// Вспомогательные примитивы фигуры не дают.
    /// </summary>
    public static bool FormsOutline(ContourPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);

        if (piece.Source.Construction)
        {
            return false;
        }
        if (piece.IsCurve)
        {
            return true;
        }
        return piece.Source.Kind switch
        {
            SketchEntityKind.Circle or SketchEntityKind.Ellipse => true,
            SketchEntityKind.Rectangle => piece.Source.Points.Count >= 2,
            SketchEntityKind.Polygon => piece.Source.VertexCount >= 3 && piece.Source.Radius > 0,
            SketchEntityKind.Polyline => piece.Source.Points.Count >= 2,
            _ => false,
        };
    }

    /// <summary>
    /// Учитывается ли примитив в контуре: всё, что даёт <see cref="FormsOutline"/>,
    /// а также сплайны и надписи.
    /// </summary>
    public static bool FormsArea(ContourPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);

        return FormsOutline(piece)
               || piece.Source.Kind is SketchEntityKind.Spline or SketchEntityKind.Text;
    }
    /// <summary>Добавляет вершины звена в порядке обхода, кроме последней: её даёт следующее звено.</summary>
    private static void Walk(ContourPiece piece, bool reversed, double chordError, List<(double, double)> loop)
    {
        // A straight segment contributes only its starting vertex in the walk direction; the
        // following link adds the other end.
        if (!piece.IsArc)
        {
            loop.Add(reversed ? piece.B : piece.A);
            return;
        }

        (double sweep, bool along) = Span(piece);
        double start = Angle(piece.Center, piece.A);
        int steps = Steps(piece.Radius, sweep, chordError);
        int direction = along ? 1 : -1;
        if (!reversed)
        {
            loop.Add(piece.A);
            for (int i = 1; i < steps; i++)
            {
                // Points are spaced evenly by angle from A, and the final point (i = steps) is
                // left out since the next link provides it.
                loop.Add(OnCircle(piece.Center, piece.Radius, start + direction * sweep * i / steps));
            }
        }
        else
        {
            loop.Add(piece.B);
            // Reversed, the same interior points are written from B back towards A, so both
            // directions lie on the same tessellation.
            for (int i = steps - 1; i >= 1; i--)
            {
                loop.Add(OnCircle(piece.Center, piece.Radius, start + direction * sweep * i / steps));
            }
        }
    }

    private static int Steps(double radius, double sweep, double chordError)
    {
        if (radius <= 0 || sweep <= 0)
        {
            return 1;
        }
        // Центральный угол хорды, прогиб которой равен допуску: cos(угол / 2) = 1 − допуск / R.
        // Допуск не больше радиуса, поэтому угол не превышает полуокружности.
        double cosine = 1 - Math.Min(chordError, radius) / radius;
        double chordAngle = 2 * Math.Acos(Math.Clamp(cosine, -1, 1));
        if (chordAngle <= 1e-9)
        {
            return MaxSteps;
        }
        return Math.Clamp((int)Math.Ceiling(sweep / chordAngle), 1, MaxSteps);
    }

    /// <summary>Эллипс <paramref name="a"/>×<paramref name="b"/>, повёрнутый на <paramref name="tilt"/>.</summary>
    private static List<(double X, double Y)> Ellipse((double X, double Y) center, double a, double b, double tilt, double chordError)
    {
        // Steps are computed from the larger semi-axis, where the curvature is lowest; this is an
        // estimate, not a guaranteed chord error for the ellipse.
        int steps = Steps(Math.Max(a, b), TwoPi, chordError);
        List<(double, double)> points = new(steps);
        double cos = Math.Cos(tilt);
        double sin = Math.Sin(tilt);
        for (int i = 0; i < steps; i++)
        {
            // The ellipse is sampled evenly in its parameter angle, and no point is repeated at
            // 2π, since a loop is closed implicitly.
            double angle = TwoPi * i / steps;
            double x = a * Math.Cos(angle);
            double y = b * Math.Sin(angle);
            points.Add((center.X + x * cos - y * sin, center.Y + x * sin + y * cos));
        }
        return points;
    }

    /// <summary>
    /// Точка самопересечения выпрямленного контура, или <c>null</c>, если его нет.
    /// </summary>
    /// <remarks>
    /// Возвращается первое найденное пересечение. Соседние звенья одной ломаной на общей
    /// вершине не пересекаются; общий конец несоседних звеньев считается пересечением.
    /// Если звеньев больше <paramref name="maxSegments"/>, бросается
    /// <see cref="InvalidOperationException"/>.
    /// </remarks>
    public static (double X, double Y)? FindCrossing(IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops, int maxSegments = 200000)
    {
        ArgumentNullException.ThrowIfNull(loops);

        List<Segment> segments = [];
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        for (int loop = 0; loop < loops.Count; loop++)
        {
            IReadOnlyList<(double X, double Y)> ring = loops[loop];
            for (int i = 0; i < ring.Count; i++)
            {
                (double, double) a = ring[i];
                (double, double) b = ring[(i + 1) % ring.Count];
                // Zero-length links from duplicated vertices are dropped; they would report false
                // crossings with both neighbours.
                if (Near(a, b))
                {
                    continue;
                }
                segments.Add(new Segment(loop, i, ring.Count, a, b));
                minX = Math.Min(minX, Math.Min(a.Item1, b.Item1));
                maxX = Math.Max(maxX, Math.Max(a.Item1, b.Item1));
                minY = Math.Min(minY, Math.Min(a.Item2, b.Item2));
                maxY = Math.Max(maxY, Math.Max(a.Item2, b.Item2));
            }
        }
        if (segments.Count > maxSegments)
        {
            throw new InvalidOperationException(
                $"Контур раздроблён на {segments.Count} звеньев при пределе {maxSegments} — проверить " +
                "пересечения за разумное время нельзя. Упростите контур (например, порогом minSegment) " +
                "или задайте более грубый resolution.");
        }
        if (segments.Count < 2)
        {
            return null;
        }

        // Перебираем только пары отрезков, чьи проекции на ось X перекрываются: отрезки идут
        // по возрастанию левой границы, и из рабочего списка уходят те, что кончились левее
        // начала очередного. Допуск стороны растёт с размером контура.
        double tolerance = Math.Max(Eps, Math.Max(maxX - minX, maxY - minY) * 1e-9);
        int[] order = new int[segments.Count];
        for (int i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }
        // Sorting by left end lets the active list stay limited to segments whose X extent still
        // covers the current one.
        Array.Sort(order, (p, q) => Left(segments[p]).CompareTo(Left(segments[q])));

        List<int> sweep = [];
        foreach (int index in order)
        {
            Segment s = segments[index];
            double left = Left(s);
            // Segments ending strictly to the left of the current left end can overlap no later
            // segment, since the later ones start even further right.
            sweep.RemoveAll(other => Right(segments[other]) < left);
            foreach (int other in sweep)
            {
                Segment t = segments[other];
                // A cheap Y extent rejection before the exact tests; these pairs already overlap
                // in X.
                if (Math.Min(s.A.Item2, s.B.Item2) > Math.Max(t.A.Item2, t.B.Item2)
                    || Math.Min(t.A.Item2, t.B.Item2) > Math.Max(s.A.Item2, s.B.Item2))
                {
                    continue;
                }
                // Adjacency is based on positions within the ring, which includes links dropped as
                // degenerate, so two links around a removed zero-length link do not count as
                // neighbours, and their shared vertex is reported.
                if (!Adjacent(s, t) && Shared(s, t) is { } shared)
                {
                    return shared;
                }
                if (Crosses(s.A, s.B, t.A, t.B, tolerance))
                {
                    return LineIntersection(s.A, s.B, t.A, t.B);
                }
            }
            sweep.Add(index);
        }
        return null;
    }

    /// <summary>Соседние ли звенья одной ломаной (с учётом замыкания последнего на первое).</summary>
    private static bool Adjacent(Segment s, Segment t)
    {
        if (s.Loop != t.Loop)
        {
            return false;
        }
        int gap = Math.Abs(s.Index - t.Index);
        // Count is the vertex count of the ring, so gap == Count − 1 pairs the last link with the
        // first.
        return gap == 1 || gap == s.Count - 1;
    }

    /// <summary>Общий конец двух звеньев в допуске <see cref="JoinTolerance"/>, или <c>null</c>.</summary>
    private static (double X, double Y)? Shared(Segment s, Segment t)
    {
        if (Near(s.A, t.A) || Near(s.A, t.B))
        {
            return s.A;
        }
        if (Near(s.B, t.A) || Near(s.B, t.B))
        {
            return s.B;
        }
        return null;
    }

    private static double Left(Segment s) => Math.Min(s.A.Item1, s.B.Item1);
    private static double Right(Segment s) => Math.Max(s.A.Item1, s.B.Item1);

    /// <summary>Пересекаются ли отрезки: крестом или концом одного строго внутри другого.</summary>
    private static bool Crosses((double, double) a, (double, double) b, (double, double) c, (double, double) d, double tolerance)
    {
        int ab1 = Side(a, b, c, tolerance), ab2 = Side(a, b, d, tolerance);
        int cd1 = Side(c, d, a, tolerance), cd2 = Side(c, d, b, tolerance);
        // A proper crossing needs each segment's ends strictly on opposite sides of the other's
        // line.
        if (ab1 * ab2 < 0 && cd1 * cd2 < 0)
        {
            return true;
        }
        // Конец, лежащий на прямой другого отрезка, считается пересечением, если попадает
        // строго внутрь этого отрезка.
        return (ab1 == 0 && Inside(a, b, c))
            || (ab2 == 0 && Inside(a, b, d))
            || (cd1 == 0 && Inside(c, d, a))
            || (cd2 == 0 && Inside(c, d, b));
    }

    /// <summary>Строго внутри отрезка — совпадение с его концами не считается попаданием.</summary>
    private static bool Inside((double, double) a, (double, double) b, (double, double) p)
    {
        if (Near(p, a) || Near(p, b))
        {
            return false;
        }
        // The bounding check with JoinTolerance is sufficient because p already lies on the line
        // through a and b within tolerance.
        return p.Item1 >= Math.Min(a.Item1, b.Item1) - JoinTolerance
            && p.Item1 <= Math.Max(a.Item1, b.Item1) + JoinTolerance
            && p.Item2 >= Math.Min(a.Item2, b.Item2) - JoinTolerance
            && p.Item2 <= Math.Max(a.Item2, b.Item2) + JoinTolerance;
    }

    /// <summary>С какой стороны прямой стоит точка; 0 — лежит на прямой (в пределах допуска).</summary>
    private static int Side((double X, double Y) a, (double X, double Y) b, (double X, double Y) p, double tolerance)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0)
        {
            return 0;
        }
        // The cross product is divided by the length, making it the signed distance from p to the
        // line, which matches the distance-based tolerance.
        double cross = (dx * (p.Y - a.Y) - dy * (p.X - a.X)) / length;
        return Math.Abs(cross) <= tolerance ? 0 : Math.Sign(cross);
    }

    /// <summary>Точка пересечения прямых <paramref name="a"/>-<paramref name="b"/> и <paramref name="c"/>-<paramref name="d"/>.</summary>
    private static (double X, double Y) LineIntersection((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        double denominator = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
        if (Math.Abs(denominator) < Eps)
        {
            // Прямые параллельны: берём начало первого отрезка.
            return a;
        }
        // t is the parameter along a-b where the two lines meet; the result can lie outside the
        // segment when the crossing came from the touching-endpoint tests.
        double t = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / denominator;
        return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    /// <summary>Вершины правильного многоугольника; пусто, если вершин меньше трёх или радиус не положителен.</summary>
    public static IEnumerable<(double X, double Y)> PolygonVertices(SketchEntity e)
    {
        ArgumentNullException.ThrowIfNull(e);

        if (e.VertexCount < 3 || !(e.Radius > 0))
        {
            yield break;
        }
        // Radius describes the circumscribed circle when Inscribed is set; otherwise it is treated
        // as the apothem and scaled by 1/cos(π/n). Example: a hexagon with radius 10 has vertices
        // at 10/cos 30° ≈ 11.547.
        double radius = e.Inscribed ? e.Radius : e.Radius / Math.Cos(Math.PI / e.VertexCount);
        double start = ToRadians(e.Angle);
        for (int k = 0; k < e.VertexCount; k++)
        {
            yield return OnCircle((e.CenterX, e.CenterY), radius, start + TwoPi * k / e.VertexCount);
        }
    }

    /// <summary>Окружность через три точки, или <c>null</c>, если точки лежат на одной прямой.</summary>
    public static ((double X, double Y) Center, double Radius)? CircleThrough((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2)
    {
        // Twice the signed area of the triangle; a value near zero means the three points are
        // collinear.
        double denominator = 2 * (p0.X * (p1.Y - p2.Y) + p1.X * (p2.Y - p0.Y) + p2.X * (p0.Y - p1.Y));
        if (Math.Abs(denominator) < Eps)
        {
            return null;
        }
        double s0 = p0.X * p0.X + p0.Y * p0.Y;
        double s1 = p1.X * p1.X + p1.Y * p1.Y;
        double s2 = p2.X * p2.X + p2.Y * p2.Y;
        double x = (s0 * (p1.Y - p2.Y) + s1 * (p2.Y - p0.Y) + s2 * (p0.Y - p1.Y)) / denominator;
        double y = (s0 * (p2.X - p1.X) + s1 * (p0.X - p2.X) + s2 * (p1.X - p0.X)) / denominator;
        (double X, double Y) center = (x, y);
        return (center, Distance(center, p0));
    }

    /// <summary>Середина дуги между <paramref name="a"/> и <paramref name="b"/> на той стороне, где лежала прежняя середина.</summary>
    public static (double X, double Y) ArcMid((double X, double Y) center, double radius, (double X, double Y) a, (double X, double Y) b, (double X, double Y) oldMid)
    {
        double start = Angle(center, a);
        double end = Angle(center, b);
        double old = Angle(center, oldMid);
        double along = Norm(end - start);
        // If the old middle lies counterclockwise between a and b, the new middle sits at half of
        // that sweep; otherwise it sits at half of the clockwise sweep from a to b.
        double middle = Norm(old - start) < along ? start + along / 2 : start - Norm(start - end) / 2;
        return OnCircle(center, radius, middle);
    }

    /// <summary>Совпадают ли точки в пределах <paramref name="tolerance"/> по каждой координате.</summary>
    public static bool Near((double X, double Y) a, (double X, double Y) b, double tolerance = JoinTolerance)
    {
        // A square test on each axis, not a Euclidean one, so points up to tolerance·√2 apart
        // still count as matching.
        return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
    }

    public static double Distance((double X, double Y) a, (double X, double Y) b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static (double X, double Y) OnCircle((double X, double Y) center, double radius, double angle)
    {
        return (center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
    }

    private static double Angle((double X, double Y) center, (double X, double Y) point)
    {
        return Math.Atan2(point.Y - center.Y, point.X - center.X);
    }

    /// <summary>
    /// Converts degrees to radians; every angle read from a sketch entity passes
    /// through here before trigonometry.
    /// </summary>
    private static double ToRadians(double degrees) => degrees * Math.PI / 180;

    /// <summary>Угол, приведённый к промежутку (0; 2π].</summary>
    private static double Norm(double angle)
    {
        // The C# remainder keeps the sign of the dividend, so a negative angle stays negative here
        // and the loop lifts it; zero maps to 2π, so two coincident angles read as a full turn,
        // not an empty sweep.
        double result = angle % TwoPi;
        while (result <= 0)
        {
            result += TwoPi;
        }
        return result;
    }

    private readonly record struct Segment(
        int Loop,
        int Index,
        int Count,
        (double X, double Y) A,
        (double X, double Y) B);
}

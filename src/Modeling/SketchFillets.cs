namespace Kompas.Mcp.Core.Modeling;

/// <summary>Скругления углов между примитивами. Угол — там, где конец одного отрезка/дуги совпадает
/// с концом другого: по нему строится дуга arc3points нужного радиуса, а обе кривые подрезаются до
/// точек касания — в одном проходе, до записи эскиза.</summary>
public static class SketchFillets
{
    /// <summary>Строители примитивов сходятся в общей точке точно (они общие), float-шум — в долях.</summary>
    private const double JoinTolerance = 1e-6;

    /// <summary>Заменяет каждое скругление дугой по трём точкам на его месте в пакете и подрезает
    /// обе примыкающие кривые; порядок индексов сохраняется.</summary>
    public static IReadOnlyList<SketchEntity> Apply(
        IReadOnlyList<SketchEntity> entities,
        IReadOnlyList<SketchFillet> fillets)
    {
        // With no fillets the input list itself is returned, not a copy.
        if (fillets.Count == 0) return entities;
        var list = entities.ToList();
        // These are the slots the fillets will take over, so a fillet can never round a corner of
        // another fillet, even one processed later.
        var indices = fillets.Select(f => f.Index).ToHashSet();
        var trimmedBy = new Dictionary<int, (double Length, int Fillet)>();
        foreach (SketchFillet f in fillets)
        {
            if (f.Radius <= 0) Fail(f, "radius должен быть больше нуля.");
            if (f.First == f.Second) Fail(f, "нужны два разных примитива.");
            foreach (int idx in new[] { f.First, f.Second })
            {
                if (idx < 0 || idx >= list.Count)
                    Fail(f, $"примитива {idx} в пакете нет (0…{list.Count - 1}).");
                if (idx == f.Index || indices.Contains(idx))
                    Fail(f, $"примитив {idx} — сам скругление; скругляются отрезки и дуги.");
                if (list[idx].Kind is not (SketchEntityKind.Line
                    or SketchEntityKind.Arc or SketchEntityKind.Arc3Points))
                    Fail(f, $"примитив {idx} — {list[idx].Kind.ToString().ToLowerInvariant()}; " +
                        "скругляются line, arc и arc3points (угол ломаной — нарисуйте его отрезками).");
            }
            // Both curves are read from the current list, so a curve already trimmed by an earlier
            // fillet is seen in its trimmed form.
            Curve a = Curve.Of(list[f.First]);
            Curve b = Curve.Of(list[f.Second]);
            (bool aEnd, bool bEnd) = SharedEnd(a, b) ?? Fail<(bool, bool)>(f,
                "у примитивов нет общего конца — скругляется угол, где они сходятся. Нарисуйте " +
                "острый угол (конец одного = начало другого), сервер подрежет обе кривые сам.");
            (double pax, double pay) = aEnd ? a.End : a.Start;           // вершина угла
            (double ax, double ay) = a.AwayFromCorner(aEnd);
            (double bx, double by) = b.AwayFromCorner(bEnd);
            // The dot product of the two unit "away" tangents gives the corner angle. The clamp
            // stops rounding just past ±1 from making Acos return NaN.
            double angle = Math.Acos(Math.Clamp(ax * bx + ay * by, -1, 1));   // 0…π
            // An angle near π means the curves run on in a straight line, so there is no corner to
            // fill.
            if (angle > Math.PI - 1e-6)
                Fail(f, "кривые продолжают друг друга — угла нет, скруглять нечего.");
            if (angle < JoinTolerance)
                Fail(f, "кривые сходятся в одну сторону — скругление не строится.");
            // Tangent distance from the vertex is R / tan(angle/2). For a right angle with R = 5
            // this is 5 / tan(45°) = 5 mm along each curve.
            double t = f.Radius / Math.Tan(angle / 2);                        // до точек касания
            // два скругления на одной кривой не должны перекрывать друг друга: иначе точки касания
            // разрежут кривую вдоль, а не поперёк
            // The overlap check runs only for a curve already trimmed by an earlier fillet. Lines
            // get a 0.999 margin, while arcs may run up to 5% over their length.
            foreach ((int idx, Curve c) in new[] { (f.First, a), (f.Second, b) })
            {
                if (!trimmedBy.TryGetValue(idx, out (double Length, int Fillet) earlier)) continue;
                if (t > c.Length * (c.IsLine ? 0.999 : 1.05))
                    Fail(f, $"скругления {earlier.Fillet} и {f.Index} на примитиве {idx} перекрываются: " +
                        $"ему длины {c.Length + earlier.Length:G4} мм нужно ~{earlier.Length + t:G4}. " +
                        $"Уберите его и скруглите прямо между соседями — одним fillet.");
            }
            // The latest fillet on each curve is recorded, so a third fillet is checked against
            // the most recent one only.
            foreach (int idx in new[] { f.First, f.Second })
            {
                trimmedBy[idx] = (t, f.Index);
            }
            // The hard failure applies only to line↔line corners. A corner with an arc is clamped
            // below instead.
            if (a.IsLine && b.IsLine && t >= a.Length * 0.999 || a.IsLine && b.IsLine && t >= b.Length * 0.999)
                Fail(f, $"радиус {f.Radius:G6} не помещается в угол: точка касания ({t:G4} мм от угла) " +
                    $"уходит за конец отрезка. Уменьшите радиус или удлините отрезки.");
            // When an arc is involved and t passes half the shorter curve, the tangent points are
            // pulled in to that half and the arc is no longer a true R fillet.
            bool degenerate = (!a.IsLine || !b.IsLine) &&
                t > 0.5 * Math.Min(a.Length, b.Length);
            if (degenerate)
            {
                // с дугой точки касания не умещаются — радиус такой, что скругление не помещается;
                // для отрезок↔отрезок t ≥ 0.999·сторона отсекается выше
                t = 0.5 * Math.Min(a.Length, b.Length);
            }
            (double q1x, double q1y) = a.PointFromCorner(aEnd, t);
            (double q2x, double q2y) = b.PointFromCorner(bEnd, t);
            (double hx, double hy) = (ax + bx, ay + by);                      // от вершины к центру
            // hl is zero only for opposite tangents, which the angle check above has already
            // rejected.
            double hl = Math.Sqrt(hx * hx + hy * hy);
            (double mx, double my) = (pax + hx / hl * (f.Radius / Math.Sin(angle / 2)
                - f.Radius), pay + hy / hl * (f.Radius / Math.Sin(angle / 2) - f.Radius));
            // In the clamped case the middle point is halfway between the vertex and the chord
            // midpoint, so the three points still span a curved arc.
            if (degenerate)
                (mx, my) = ((pax + (q1x + q2x) / 2) / 2, (pay + (q1y + q2y) / 2) / 2);
            // Both trims use the geometry read before this fillet changed the list.
            list[f.First] = a.Trim(aEnd, (q1x, q1y), list[f.First]);
            list[f.Second] = b.Trim(bEnd, (q2x, q2y), list[f.Second]);
            // The fillet's own slot is overwritten with the arc, which keeps every index in the
            // batch unchanged.
            list[f.Index] = new SketchEntity
            {
                Kind = SketchEntityKind.Arc3Points,
                Points = [(q1x, q1y), (mx, my), (q2x, q2y)],
                FilletOf = new SketchFilletOf(f.First, f.Second, f.Radius),
            };
        }
        return list;
    }

    /// <summary>Скругления несут свои размеры: радиус на дуге и касание к обеим примыкающим
    /// кривым. Размер не добавляется, если такой уже задан (для радиуса — радиус или диаметр);
    /// добавленные размеры идут после заданных.</summary>
    public static IReadOnlyList<SketchDimensionInput> WithDimensions(
        IReadOnlyList<SketchEntity> entities,
        IReadOnlyList<SketchDimensionInput> given)
    {
        // A null given list, or null entries in it, count as "not given".
        bool Given(Func<SketchDimensionInput, bool> match) =>
            given is not null && given.Any(d => d is not null && match(d));
        var owed = new List<SketchDimensionInput>();
        for (int i = 0; i < entities.Count; i++)
        {
            if (entities[i].FilletOf is not { } f) continue;
            foreach (int n in new[] { f.First, f.Second })
            {
                // A tangency counts as given in either direction, fillet→curve or curve→fillet.
                if (!Given(d => IsKind(d, "tangent")
                    && ((d.Entity == i && d.To?.Entity == n) || (d.Entity == n && d.To?.Entity == i))))
                    owed.Add(new SketchDimensionInput { Entity = i, Kind = "tangent",
                        To = new SketchDimensionTargetInput { Entity = n }, FromFillet = true });
            }
            // Only a dimension on the fillet alone, with no To target, counts as its radius.
            if (!Given(d => d.Entity == i && d.To is null
                && (IsKind(d, "radius") || IsKind(d, "diameter"))))
                owed.Add(new SketchDimensionInput { Entity = i, Kind = "radius", Value = f.Radius,
                    FromFillet = true });
        }
        // With nothing owed, given is returned as is, even if it is null.
        if (owed.Count == 0) return given;
        return [.. given ?? [], .. owed];
    }

    /// <summary>Есть ли в пакете хоть одно скругление.</summary>
    public static bool Any(IReadOnlyList<SketchEntity> entities) =>
        entities.Any(e => e.FilletOf is not null);

    /// <summary>Вид размера независимо от регистра и обрамляющих пробелов.</summary>
    private static bool IsKind(SketchDimensionInput d, string kind) =>
        string.Equals(d.Kind?.Trim(), kind, StringComparison.OrdinalIgnoreCase);

    private static double Dist((double X, double Y) p, (double X, double Y) q) =>
        Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));

    /// <summary>Общий конец двух кривых — признак угла; (aEnd, bEnd) — какие именно концы
    /// сошлись.</summary>
    private static (bool AEnd, bool BEnd)? SharedEnd(Curve a, Curve b)
    {
        // The corner pairs are tried start/start first, and the first pair within tolerance wins.
        foreach (bool aEnd in new[] { false, true })
            foreach (bool bEnd in new[] { false, true })
                if (Dist(aEnd ? a.End : a.Start, bEnd ? b.End : b.Start) < JoinTolerance)
                    return (aEnd, bEnd);
        return null;
    }

    private static string Message(SketchFillet f, string why) =>
        $"{f.Where} (fillet {f.First}↔{f.Second}): {why}";

    private static void Fail(SketchFillet f, string why) =>
        throw new ArgumentException(Message(f, why));

    /// <summary>
    /// The generic form lets a throw stand on the right side of ??.
    /// </summary>
    private static T Fail<T>(SketchFillet f, string why) =>
        throw new ArgumentException(Message(f, why));

    /// <summary>Геометрия отрезка или дуги в терминах скругления: направление «прочь от угла»,
    /// точка на заданном расстоянии от угла и подрезка до точки касания.</summary>
    private sealed record Curve(bool IsLine, (double X, double Y) Start, (double X, double Y) End,
        (double X, double Y) Center, double R, double A0, double Sweep)
    {
        /// <summary>
        /// Arc length is |sweep|·R, with sweep in radians.
        /// </summary>
        public double Length => IsLine ? Dist(Start, End) : Math.Abs(Sweep) * R;

        public static Curve Of(SketchEntity e)
        {
            switch (e.Kind)
            {
                case SketchEntityKind.Line:
                    return new Curve(true, e.Points[0], e.Points[1], default, 0, 0, 0);
                case SketchEntityKind.Arc:
                {
                    double a1 = e.StartAngle * Math.PI / 180, a2 = e.EndAngle * Math.PI / 180;
                    // Norm maps into (0; 2π], so equal start and end angles give a full turn. For
                    // example, going 0°→90° gives +π/2 counter-clockwise and −3π/2 clockwise.
                    double sweep = e.CounterClockwise ? Norm(a2 - a1) : -Norm(a1 - a2);
                    var c = (e.CenterX, e.CenterY);
                    return new Curve(false, At(c, e.Radius, a1), At(c, e.Radius, a1 + sweep),
                        c, e.Radius, a1, sweep);
                }
                default:
                {
                    var s = e.Points[0];
                    var m = e.Points[1];
                    var end = e.Points[2];
                    var center = Circumcenter(s, m, end) ?? throw new ArgumentException(
                        "дуга по трём точкам вырождена: точки на одной прямой.");
                    double a1 = Math.Atan2(s.Y - center.Y, s.X - center.X);
                    double a2 = Math.Atan2(end.Y - center.Y, end.X - center.X);
                    // направление — по повороту через среднюю точку
                    double orient = (m.X - s.X) * (end.Y - m.Y) - (m.Y - s.Y) * (end.X - m.X);
                    double sweep = orient > 0 ? Norm(a2 - a1) : -Norm(a1 - a2);
                    return new Curve(false, s, end, center, Dist(center, s), a1, sweep);
                }
            }
        }

        /// <summary>Единичный вектор касательной от вершины угла прочь вдоль кривой.</summary>
        public (double X, double Y) AwayFromCorner(bool cornerAtEnd)
        {
            (double x, double y) v;
            if (IsLine) v = (End.X - Start.X, End.Y - Start.Y);
            else
            {
                var corner = cornerAtEnd ? End : Start;
                // The tangent is the radius vector turned 90° toward the direction of travel,
                // which is +90° for positive sweep.
                v = Sweep > 0 ? (-(corner.Y - Center.Y), corner.X - Center.X)
                              : (corner.Y - Center.Y, -(corner.X - Center.X));
            }
            // At the end point the travel direction points into the corner, so it is reversed to
            // point away.
            if (cornerAtEnd) v = (-v.x, -v.y);
            double l = Math.Sqrt(v.x * v.x + v.y * v.y);
            return (v.x / l, v.y / l);
        }

        /// <summary>Точка на кривой в <c>s</c> мм от вершины угла вдоль кривой.</summary>
        public (double X, double Y) PointFromCorner(bool cornerAtEnd, double s)
        {
            if (IsLine)
            {
                var (p, q) = cornerAtEnd ? (End, Start) : (Start, End);
                double len = Dist(p, q);
                return (p.X + (q.X - p.X) * s / len, p.Y + (q.Y - p.Y) * s / len);
            }
            // Arc distance s becomes an angle step of s/R, signed like the sweep.
            double a = s / R * Math.Sign(Sweep);
            return At(Center, R, cornerAtEnd ? A0 + Sweep - a : A0 + a);
        }

        /// <summary>Кривая, подрезанная со стороны угла до точки касания <c>t</c>.</summary>
        public SketchEntity Trim(bool atEnd, (double X, double Y) t, SketchEntity original)
        {
            if (IsLine)
                return original with { Points = atEnd
                    ? new[] { Start, t } : new[] { t, End } };
            double ta = Math.Atan2(t.Y - Center.Y, t.X - Center.X);   // угол точки касания
            // доля дуги от её начала до точки касания, не больше 1
            double from = Sweep > 0 ? Norm(ta - A0) : Norm(A0 - ta);
            // The part is capped at 1 so that rounding at the far end cannot make the trimmed
            // sweep longer than the arc.
            double part = Math.Min(from / Math.Abs(Sweep), 1);
            (double start, double sweep) = atEnd ? (A0, Sweep * part)
                : (A0 + Sweep * part, Sweep * (1 - part));
            if (original.Kind == SketchEntityKind.Arc)
                return original with
                {
                    StartAngle = start * 180 / Math.PI,
                    EndAngle = (start + sweep) * 180 / Math.PI,
                };
            // An arc by three points needs its middle point recomputed on the remaining part of
            // the arc.
            var mid = At(Center, R, start + sweep / 2);   // середина оставшейся дуги
            return original with { Points = atEnd
                ? new[] { Start, mid, t } : new[] { t, mid, End } };
        }

        private static (double X, double Y) At((double X, double Y) c, double r, double a) =>
            (c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));

        private static double Norm(double a)
        {
            a %= 2 * Math.PI;
            // A zero or negative remainder is shifted up by 2π, so the result is never 0.
            return a <= 0 ? a + 2 * Math.PI : a;
        }

        private static (double X, double Y)? Circumcenter((double X, double Y) a,
            (double X, double Y) b, (double X, double Y) c)
        {
            double bx = b.X - a.X, by = b.Y - a.Y, cx = c.X - a.X, cy = c.Y - a.Y;
            double d = 2 * (bx * cy - by * cx);
            // A near-zero determinant means the three points are collinear and have no
            // circumcentre.
            if (Math.Abs(d) < 1e-12) return null;
            double b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            return (a.X + (cy * b2 - by * c2) / d, a.Y + (bx * c2 - cx * b2) / d);
        }
    }
}

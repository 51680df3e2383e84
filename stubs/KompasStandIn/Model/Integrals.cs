// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Объём, центр и моменты тела из призм: включения-исключения по пересечениям призм, каждое пересечение —
// точно (параллельные оси) или численно по сетке (прочие).
namespace KompasStandIn.Model;

/// <summary>
/// Интегралы тела ∪ᵢ (Pᵢ \ вырезы после Pᵢ) ∩ H₁ ∩ … (H — полупространства тела) по формуле включений-исключений:
/// сумма по наборам призм (хотя бы одна положительная; вырезы — только стоящие после какой-нибудь из его
/// положительных) со знаком (−1)^(k+1), k — число призм в наборе, интегралов их пересечения. Пустые пересечения
/// (по габаритам или точно) отбрасываются вместе со всеми надмножествами, так что у обычных тел наборов мало.
/// Пересечение призм с параллельными осями — призма с профилем «пересечение профилей» (выпуклые куски
/// ломаных) на общей высоте: точно по ломаным, а по дугам — у одиночной призмы и когда общий профиль
/// совпал с профилем одной из призм. Прочее — сетка по габариту
/// пересечения (~250 тыс. точек, средние точки ячеек; точность около 0,5 %). Наборов больше
/// <see cref="MaxTerms"/> — всё тело одной сеткой.
/// </summary>
internal static class BodyIntegrals
{
    private const int MaxTerms = 4096;
    private const int GridPoints = 250_000;
    private const double Tolerance = 1e-9;

    public static VolumeMoments Of(ModelBody body)
    {
        var prisms = body.Positives.Concat(body.Cuts).ToList();
        var total = VolumeMoments.Zero;
        var terms = 0;

        // cutsFrom — номер в prisms первого выреза, стоящего после какой-нибудь положительной призмы набора.
        bool Visit(int from, Term term, int cutsFrom)
        {
            for (var i = from; i < prisms.Count; i++)
            {
                if (term.Prisms.Count == 0 && i >= body.Positives.Count) break;
                if (i >= body.Positives.Count && i < cutsFrom) continue;
                if (term.With(prisms[i]) is not { } next) continue;
                if (++terms > MaxTerms) return false;
                total += next.Integrate(body.Clips) * (next.Prisms.Count % 2 == 1 ? 1 : -1);
                var after = i < body.Positives.Count ? Math.Min(cutsFrom, body.Positives.Count + body.CutsBefore[i]) : cutsFrom;
                if (!Visit(i + 1, next, after)) return false;
            }
            return true;
        }

        return Visit(0, Term.Empty, int.MaxValue) ? total : Grid(body.Positives.Aggregate(Box3.Empty, (b, p) => b.Union(p.Box)), p =>
            body.Positives.Where((q, i) => q.Contains(p) && !body.Cuts.Skip(body.CutsBefore[i]).Any(c => c.Contains(p))).Any() &&
            body.Clips.All(c => c.SignedDistance(p) <= 0));
    }

    /// <summary>
    /// Пересечение набора призм: сами призмы, общий габарит и, пока оси параллельны, точное описание —
    /// выпуклые куски общего профиля в системе первой призмы, общая высота и, если общий профиль совпал
    /// с профилем одной из призм (вырез целиком внутри), его точные интегралы по дугам.
    /// </summary>
    private sealed record Term(List<Prism> Prisms, Box3 Box, Frame? Frame, List<Vec2[]>? Pieces, AreaMoments? Region, double Z0, double Z1)
    {
        public static readonly Term Empty = new([], Box3.Empty, null, null, null, 0, 0);

        public Term? With(Prism prism)
        {
            if (Prisms.Count == 0) return new([prism], prism.Box, prism.Frame, null, prism.Profile.Moments, prism.Z0, prism.Z1);
            var box = Box.Intersect(prism.Box);
            var size = box.Size;
            if (box.IsEmpty || size.X <= Tolerance || size.Y <= Tolerance || size.Z <= Tolerance) return null;
            List<Prism> prisms = [.. Prisms, prism];
            if (Frame is null || !prism.IsParallelTo(Frame)) return new(prisms, box, null, null, null, 0, 0);
            var (a, b) = prism.RangeIn(Frame);
            var (z0, z1) = (Math.Max(a, Z0), Math.Min(b, Z1));
            if (z1 - z0 <= Tolerance) return null;
            var own = Pieces ?? [.. Prisms[0].Profile.Triangles];
            var added = prism.PiecesIn(Frame);
            var pieces = Polygons.Intersect(own, added);
            if (pieces.Count == 0) return null;
            var area = Polygons.Moments(pieces).Area;
            bool Same(List<Vec2[]> p) => Math.Abs(Polygons.Moments(p).Area - area) <= 1e-9 * area;
            var region = Same(own) ? Region : Same(added) ? prism.ProfileMomentsIn(Frame) : null;
            return new(prisms, box, Frame, pieces, region, z0, z1);
        }

        public VolumeMoments Integrate(IReadOnlyList<Plane3> clips)
        {
            var active = new List<Plane3>();
            foreach (var clip in clips)
            {
                var distances = Box.Corners().Select(clip.SignedDistance).ToList();
                if (distances.Min() >= -Tolerance) return VolumeMoments.Zero;
                if (distances.Max() > Tolerance) active.Add(clip);
            }
            if (active.Count == 0 && Prisms.Count == 1) return Prisms[0].Moments;
            if (Frame is not null && Exact(active) is { } exact) return exact;
            return Grid(Box, p => Prisms.All(q => q.Contains(p)) && active.All(c => c.SignedDistance(p) <= 0));
        }

        /// <summary>Точно, если каждая плоскость поперёк общей оси или вдоль неё; иначе null.</summary>
        private VolumeMoments? Exact(List<Plane3> clips)
        {
            var pieces = Pieces ?? [.. Prisms[0].Profile.Triangles];
            var region = Region;
            var (z0, z1) = (Z0, Z1);
            foreach (var clip in clips)
            {
                var n = Frame!.DirectionToLocal(clip.Normal);
                var c = -clip.SignedDistance(Frame.Origin);
                if (Math.Abs(n.Z) >= 1 - 1e-9)
                {
                    if (n.Z > 0) z1 = Math.Min(z1, c / n.Z);
                    else z0 = Math.Max(z0, c / n.Z);
                }
                else if (Math.Abs(n.Z) <= 1e-9) (pieces, region) = (Polygons.ClipAll(pieces, new(n.X, n.Y), c), null);
                else return null;
            }
            return z1 - z0 <= Tolerance ? VolumeMoments.Zero
                : VolumeMoments.Extrusion(region ?? Polygons.Moments(pieces), z0, z1).ToWorld(Frame!);
        }
    }

    /// <summary>Численно: средние точки ячеек сетки в габарите, ячейки почти кубические, около <see cref="GridPoints"/> точек.</summary>
    private static VolumeMoments Grid(Box3 box, Func<Vec3, bool> inside)
    {
        var size = box.Size;
        if (box.IsEmpty || box.Volume <= 0) return VolumeMoments.Zero;
        var h = Math.Cbrt(box.Volume / GridPoints);
        int Cells(double length) => Math.Clamp((int)Math.Ceiling(length / h), 1, 2000);
        var (nx, ny, nz) = (Cells(size.X), Cells(size.Y), Cells(size.Z));
        var (dx, dy, dz) = (size.X / nx, size.Y / ny, size.Z / nz);
        var dv = dx * dy * dz;
        double v = 0, sx = 0, sy = 0, sz = 0, xx = 0, yy = 0, zz = 0, xy = 0, xz = 0, yz = 0;
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                for (var k = 0; k < nz; k++)
                {
                    var p = box.Min + new Vec3((i + 0.5) * dx, (j + 0.5) * dy, (k + 0.5) * dz);
                    if (!inside(p)) continue;
                    v += 1;
                    (sx, sy, sz) = (sx + p.X, sy + p.Y, sz + p.Z);
                    (xx, yy, zz) = (xx + p.X * p.X, yy + p.Y * p.Y, zz + p.Z * p.Z);
                    (xy, xz, yz) = (xy + p.X * p.Y, xz + p.X * p.Z, yz + p.Y * p.Z);
                }
        return new(v * dv, new Vec3(sx, sy, sz) * dv, new Tensor3(xx, yy, zz, xy, xz, yz) * dv);
    }
}

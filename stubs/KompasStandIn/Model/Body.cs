// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Тело: положительные призмы (объединение), вырезы и отсекающие полупространства; правки тела.
using System.Runtime.InteropServices;

namespace KompasStandIn.Model;

/// <summary>
/// Тело = объединение <see cref="Positives"/>, из каждой вычтены вырезы <see cref="Cuts"/>, стоящие после неё
/// (<see cref="CutsBefore"/>), пересечённое с полупространствами <see cref="Clips"/> (под каждой плоскостью; они
/// появляются, только когда тело рассечено плоскостью наискось к осям призм). Первая положительная призма — основание.
/// Неизменяемо: каждая правка возвращает новое тело; счёт (объём, грани) кэшируется при первом чтении.
/// </summary>
internal sealed class ModelBody
{
    private VolumeMoments? _moments;
    private BodyTopology? _topology;

    public ModelBody(IEnumerable<Prism> positives, IEnumerable<Prism>? cuts = null, IEnumerable<Plane3>? clips = null,
        IEnumerable<int>? cutsBefore = null)
    {
        Positives = [.. positives];
        if (Positives.Count == 0) throw new ArgumentException("У тела нет ни одной положительной призмы.");
        Cuts = [.. cuts ?? []];
        Clips = [.. clips ?? []];
        CutsBefore = [.. cutsBefore ?? Positives.Select(_ => 0)];
    }

    public static ModelBody Of(Prism prism) => new([prism]);

    public IReadOnlyList<Prism> Positives { get; }
    public IReadOnlyList<Prism> Cuts { get; }
    public IReadOnlyList<Plane3> Clips { get; }

    /// <summary>Сколько вырезов стояло до каждой положительной призмы: её вырезают только следующие.</summary>
    public IReadOnlyList<int> CutsBefore { get; }

    /// <summary>Интегралы объёма в мировых координатах (как считаются — в <see cref="BodyIntegrals"/>).</summary>
    public VolumeMoments Moments => _moments ??= BodyIntegrals.Of(this);

    public double Volume => Moments.Volume;
    public Vec3 Centroid => Moments.Centroid;

    /// <summary>Масса-инерция при плотности <paramref name="density"/> г/см³ (масса в г, моменты в г·мм²).</summary>
    public MassProperties Mass(double density) => Moments.Mass(density);

    /// <summary>Габарит положительных призм (вырезы его не уменьшают); у рассечённого наискось тела — по сетке.</summary>
    public Box3 Box => Clips.Count == 0
        ? Positives.Aggregate(Box3.Empty, (b, p) => b.Union(p.Box))
        : Box3.Of(Triangles.SelectMany(t => new[] { t.A, t.B, t.C }));

    private BodyTopology Topology => _topology ??= BodyTopology.Build(this);

    /// <summary>Грани тела (правила — в <see cref="BodyTopology"/>).</summary>
    public IReadOnlyList<ModelFace> Faces => Topology.Faces;

    public IReadOnlyList<ModelEdge> Edges => Topology.Edges;

    /// <summary>Треугольники для экспорта: положительные призмы и карманы; прочие вырезы в сетку не входят.</summary>
    public IReadOnlyList<Triangle3> Triangles => Topology.Mesh;

    /// <summary>Тело с ещё одной положительной призмой (приклеивание).</summary>
    public ModelBody Add(Prism prism) => new([.. Positives, prism], Cuts, Clips, [.. CutsBefore, Cuts.Count]);

    /// <summary>Тело с ещё одним вырезом.</summary>
    public ModelBody Cut(Prism prism) => new(Positives, [.. Cuts, prism], Clips, CutsBefore);

    public ModelBody Translated(Vec3 offset) =>
        Map(p => p.Translated(offset), c => c.Translated(offset));

    /// <summary>Поворот вокруг оси через <paramref name="point"/> с направлением <paramref name="axis"/> на угол (рад).</summary>
    public ModelBody Rotated(Vec3 point, Vec3 axis, double angle) =>
        Map(p => p.Rotated(point, axis, angle), c => c.Rotated(point, axis, angle));

    /// <summary>Масштаб относительно центра по мировым осям (ограничения — в <see cref="Prism.Scaled"/>).</summary>
    public ModelBody Scaled(Vec3 centre, Vec3 factors) =>
        Map(p => p.Scaled(centre, factors), c => c.Scaled(centre, factors));

    /// <summary>Тело из преобразованных призм и плоскостей; вырез по-прежнему снимает только стоявшее до него.</summary>
    internal ModelBody Map(Func<Prism, Prism> prism, Func<Plane3, Plane3> plane) =>
        new(Positives.Select(prism), Cuts.Select(prism), Clips.Select(plane), CutsBefore);

    /// <summary>
    /// Сдвиг торцевой грани призмы (нижней или верхней, у положительной призмы или выреза) вдоль её нормали
    /// на <paramref name="distance"/> мм: меняется Z0 или Z1 этой призмы. Боковые грани не двигаются.
    /// </summary>
    public ModelBody MoveFace(int faceIndex, double distance)
    {
        if (faceIndex < 0 || faceIndex >= Faces.Count)
            throw new ArgumentOutOfRangeException(nameof(faceIndex), $"Грани {faceIndex} нет: граней у тела {Faces.Count}.");
        var face = Faces[faceIndex];
        if (face.Role == FaceRole.Side)
            throw new COMException("Подставной КОМПАС: сдвигается только торцевая грань призмы, боковая — нет.");
        var p = face.Prism;
        var dz = distance * face.Normal.Dot(p.Frame.Z);
        var (z0, z1) = face.Role == FaceRole.Bottom ? (p.Z0 + dz, p.Z1) : (p.Z0, p.Z1 + dz);
        if (z1 - z0 <= 1e-9)
            throw new COMException("Подставной КОМПАС: после сдвига грани толщина призмы стала бы нулевой или отрицательной.");
        return Replace(p, p.WithRange(z0, z1));
    }

    /// <summary>Тело, где призма <paramref name="old"/> (положительная или вырез) заменена на <paramref name="now"/>
    /// (null — убрана); вырез по-прежнему снимает только стоявшее до него.</summary>
    internal ModelBody Replace(Prism old, Prism? now)
    {
        var gone = now is null ? Cuts.ToList().FindIndex(c => ReferenceEquals(c, old)) : -1;
        var kept = Positives.Select((p, i) => (P: ReferenceEquals(p, old) ? now : p,
            Before: gone >= 0 && CutsBefore[i] > gone ? CutsBefore[i] - 1 : CutsBefore[i])).Where(k => k.P is not null).ToList();
        return new(kept.Select(k => k.P!), Cuts.Select(c => ReferenceEquals(c, old) ? now : c).OfType<Prism>(), Clips,
            kept.Select(k => k.Before));
    }

    /// <summary>
    /// Рассечение плоскостью: часть под плоскостью (расстояние ≤ 0) и над ней; null — с этой стороны ничего.
    /// Призму поперёк оси режет смена Z0/Z1, вдоль оси — рез профиля; призма, пересечённая наискось,
    /// остаётся целой, а часть тела получает плоскость в <see cref="Clips"/> (объём по сетке, грани — целой призмы).
    /// </summary>
    public (ModelBody? Below, ModelBody? Above) Split(Plane3 plane) => (Side(plane), Side(plane.Flipped()));

    private ModelBody? Side(Plane3 plane)
    {
        var positives = Positives.Select(p => p.Clip(plane)).ToList();
        if (positives.All(r => r.Kept is null)) return null;
        var cuts = Cuts.Select(c => c.Clip(plane).Kept).ToList();
        var kept = positives.Select((r, i) => (r.Kept, Before: cuts.Take(CutsBefore[i]).Count(c => c is not null)))
            .Where(k => k.Kept is not null).ToList();
        return new(kept.Select(k => k.Kept!), cuts.OfType<Prism>(),
            positives.Any(r => r.NeedsPlane) ? [.. Clips, plane] : Clips, kept.Select(k => k.Before));
    }

    /// <summary>Объединение: списки призм складываются (см. <see cref="Joined"/>).</summary>
    public ModelBody Union(ModelBody other)
    {
        if (Clips.Count > 0 || other.Clips.Count > 0)
            throw new COMException("Подставной КОМПАС: объединение тела, рассечённого наискось, не поддерживается.");
        return Joined(other);
    }

    /// <summary>Призмы и плоскости обоих тел: вырезы этого тела не трогают призм другого, вырезы другого — все призмы.</summary>
    public ModelBody Joined(ModelBody other) => new([.. Positives, .. other.Positives], [.. Cuts, .. other.Cuts],
        [.. Clips, .. other.Clips], [.. CutsBefore, .. other.CutsBefore.Select(n => n + Cuts.Count)]);

    /// <summary>Вычитание: положительные призмы другого тела становятся вырезами (его вырезы не учитываются).</summary>
    public ModelBody Subtract(ModelBody other)
    {
        if (other.Clips.Count > 0)
            throw new COMException("Подставной КОМПАС: вычитание тела, рассечённого наискось, не поддерживается.");
        return new(Positives, [.. Cuts, .. other.Positives], Clips, CutsBefore);
    }
}

using Kompas6API5;
using KompasAPI7;
using static Kompas.Mcp.Core.Interop.ComHelper;

namespace Kompas.Mcp.Core.Query;

public sealed partial class ModelInspectionService
{
    /// <summary>
    /// Точки граней для адресации: на самой грани (по сетке, <see cref="FaceAddress.OnFace"/> = true), а если
    /// сетка не дала точки — середина параметрической области поверхности (OnFace = false, точка может лежать
    /// вне грани). Площадь — в мм², 0 — не прочитана.
    /// </summary>
    internal static IReadOnlyList<FaceAddress> FaceAddressPoints(ksPart part, IReadOnlyList<int> indices) =>
        ReadFaces(part, indices, (face, index) =>
        {
            // An unreadable, non-finite or negative area becomes 0, which AreaMatches treats
            // as unknown.
            var area = SafeOptional(() => face.GetArea(MixMm)) is { } a && double.IsFinite(a) && a > 0 ? a : 0;
            var onFace = FaceGeometry.Read(face).PointOnFace;
            var (x, y, z) = onFace ?? FaceMidPoint(face, index);
            return new FaceAddress { Index = index, X = x, Y = y, Z = z, Area = area, OnFace = onFace is not null };
        });

    /// <summary>
    /// Измерение измерителем API7: тела, грани по индексу и по точке, вспомогательная геометрия, в том числе
    /// в компонентах сборки. Отдаёт минимальное, максимальное и нормальное расстояния, угол, код отношения и
    /// то, сочтены ли объекты бесконечными.
    /// </summary>
    private MeasureResult MeasureViaApi7(MeasureTarget t1, MeasureTarget t2)
    {
        var com = new List<object>();
        try
        {
            var doc = _session.Application.ActiveDocument;
            if (doc is not null)
            {
                com.Add(doc);
            }

            if (doc is not IKompasDocument3D doc3d)
            {
                throw new InvalidOperationException("Нет активного 3D-документа: измеряются объекты открытой детали или сборки.");
            }

            var top = doc3d.TopPart ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (IPart7).");
            com.Add(top);
            var docRef = SafeInt(() => doc.Reference);
            var kompas = _session.Kompas;

            var first = ResolveApi7Target(kompas, top, t1, docRef, com);
            var second = ResolveApi7Target(kompas, top, t2, docRef, com);

            if (top is not IMeasurementContainer container
                || SafeObj(() => container.Measurer) is not IMeasurer measurer)
            {
                throw new InvalidOperationException("Измеритель API7 недоступен в этом КОМПАС.");
            }

            com.Add(measurer);
            measurer.Object1 = first;
            measurer.Object2 = second;
            if (!measurer.Calc())
            {
                throw new InvalidOperationException($"Измеритель API7 не измерил пару «{t1.Describe()} ↔ {t2.Describe()}».");
            }

            var infinite1 = SafeOptionalBool(() => measurer.Infinite1);
            var infinite2 = SafeOptionalBool(() => measurer.Infinite2);
            var normal = Normal(SafeNum(() => measurer.NormalDistance));
            var angleValid = SafeBool(() => measurer.AngleValid);
            var (min1, min2) = PointPair(measurer.GetMinPoints);
            var (max1, max2) = PointPair(measurer.GetMaxPoints);
            var (normal1, normal2) = normal is null ? (null, null) : PointPair(measurer.GetNormalPoints);
            return new MeasureResult
            {
                MinDistance = measurer.MinDistance,
                MaxDistance = Normal(SafeNum(() => measurer.MaxDistance)),
                NormalDistance = normal,
                Angle = angleValid ? SafeNum(() => measurer.Angle) : 0,
                AngleValid = angleValid,
                MinPoint1 = min1,
                MinPoint2 = min2,
                MaxPoint1 = max1,
                MaxPoint2 = max2,
                NormalPoint1 = normal1,
                NormalPoint2 = normal2,
                Relation = SafeInt(() => measurer.Relation),
                ViaApi7 = true,
                Infinite1 = infinite1,
                Infinite2 = infinite2,
                Notes = MeasureNotes.For(t1, t2, infinite1, infinite2),
            };
        }
        finally
        {
            ReleaseAll(com);
        }
    }

    /// <summary>Объект пары для измерителя API7: деталь API5 того же компонента задаёт индексы, IPart7 — поиск по точке.</summary>
    private IKompasAPIObject ResolveApi7Target(KompasObject kompas, IPart7 top, MeasureTarget t, int docRef, List<object> com)
    {
        var (part5, partRef) = PartLocator.GetWithDocRef(_session, t.ComponentIndex);
        com.Add(part5);
        // The API5 part and the API7 top part must come from one document, or indices and points
        // would address different models.
        EnsureSameDocumentRef(partRef, docRef);
        var componentPart = ComponentPart(top, t.ComponentIndex, com);
        return ResolveApi7(kompas, top, part5, t, com, componentPart);
    }

    /// <summary>
    /// Измерение измерителем API5: грань, ребро и вершина по индексу и вспомогательная геометрия. Отдаёт
    /// минимальное расстояние с точками и код отношения; угол — между нормалями, если оба объекта — плоские грани
    /// одного компонента.
    /// </summary>
    private MeasureResult MeasureViaApi5(MeasureTarget t1, MeasureTarget t2)
    {
        var com = new List<object>();
        try
        {
            var (top, topRef) = GetTopPartWithDocRef();
            com.Add(top);
            var first = ResolveApi5Target(t1, topRef, com);
            var second = ResolveApi5Target(t2, topRef, com);

            // The datum hint names the API7 way round a failure, so it is added to every refusal.
            var fallback = DatumFallback(t1.IsDatum ? t1 : t2);
            var measurerRaw = top.GetMeasurer();
            if (measurerRaw is not null)
            {
                com.Add(measurerRaw);
            }

            if (measurerRaw is not ksMeasurer measurer)
            {
                throw new InvalidOperationException("КОМПАС не отдал измеритель API5 (ksPart.GetMeasurer)." + fallback);
            }

            measurer.object1 = first;
            measurer.object2 = second;
            if (!measurer.Calc())
            {
                throw new InvalidOperationException($"Измеритель API5 не измерил пару «{t1.Describe()} ↔ {t2.Describe()}»." + fallback);
            }

            var (min1, min2) = PointPair(measurer.GetMinPoints);
            // Normals are read in each component's own axes, so an angle between two components is not given.
            var angle = t1.ComponentIndex == t2.ComponentIndex ? FaceAngle(first, second) : null;
            return new MeasureResult
            {
                MinDistance = measurer.distance,
                Angle = angle ?? 0,
                AngleValid = angle is not null,
                MinPoint1 = min1,
                MinPoint2 = min2,
                Relation = SafeInt(() => measurer.relation),
                ViaApi7 = false,
                // The API5 meter does not say whether it took a datum as infinite, so no finite-datum
                // note can be derived.
                Notes = MeasureNotes.For(t1, t2, null, null),
            };
        }
        finally
        {
            ReleaseAll(com);
        }
    }

    /// <summary>Объект пары для измерителя API5 — из детали своего компонента (или вершинной).</summary>
    private object ResolveApi5Target(MeasureTarget t, int topRef, List<object> com)
    {
        var (part, partRef) = PartLocator.GetWithDocRef(_session, t.ComponentIndex);
        com.Add(part);
        EnsureSameDocumentRef(partRef, topRef);
        return ResolveApi5(part, t, com);
    }

    /// <summary>Угол между нормалями двух плоских граней, градусы; null — хотя бы один объект не плоская грань или нормаль не читается.</summary>
    private static double? FaceAngle(object first, object second)
    {
        object? def1 = null;
        object? def2 = null;
        try
        {
            def1 = SafeObj(() => (first as ksEntity)?.GetDefinition());
            def2 = SafeObj(() => (second as ksEntity)?.GetDefinition());
            if (def1 is not ksFaceDefinition face1 || def2 is not ksFaceDefinition face2
                || !SafeBool(() => face1.IsPlanar()) || !SafeBool(() => face2.IsPlanar())
                || FaceNormal(face1) is not { } n1 || FaceNormal(face2) is not { } n2)
            {
                return null;
            }

            var length = Math.Sqrt(n1.X * n1.X + n1.Y * n1.Y + n1.Z * n1.Z) * Math.Sqrt(n2.X * n2.X + n2.Y * n2.Y + n2.Z * n2.Z);
            // A zero normal has no direction, so there is no angle to report.
            if (!(length > 0))
            {
                return null;
            }

            var cos = Math.Clamp((n1.X * n2.X + n1.Y * n2.Y + n1.Z * n2.Z) / length, -1, 1);
            return Math.Acos(cos) * 180 / Math.PI;
        }
        finally
        {
            Release(def2);
            Release(def1);
        }
    }

    /// <summary>Две точки одного замера (на первом и на втором объекте): <c>true</c> — прочитаны.</summary>
    private delegate bool PointPairGetter(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);

    private static ((double X, double Y, double Z)? First, (double X, double Y, double Z)? Second) PointPair(PointPairGetter get)
    {
        try
        {
            return get(out var x1, out var y1, out var z1, out var x2, out var y2, out var z2)
                ? ((x1, y1, z1), (x2, y2, z2))
                : (null, null);
        }
        catch
        {
            return (null, null);
        }
    }
}

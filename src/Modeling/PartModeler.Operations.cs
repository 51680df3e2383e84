/*
 * Builds solid operations on the top part of the current document: chamfer, fillet, shell, rib,
 * linear and circular patterns, mirror copies of operations or of the whole body, and draft. Each
 * public method runs its body through _guard.RunExclusive and opens a ComScope, which is disposed
 * when the lambda exits; COM objects passed to com.Own are tied to that scope. The usual path
 * resolves each ParameterInput against the part, validates the resolved value, and creates an
 * entity of the operation's type. It then fills that entity's definition and calls Create, turning
 * a FALSE result into InvalidOperationException. Operations with numeric parameters then call
 * LinkCreatedFeature with name/value pairs and the report, and every method returns the string
 * from RegisterOwned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>
    /// Фаска по индексам рёбер тела: параметр <paramref name="distance"/> разрешается в документе, рёбра ищутся
    /// по <paramref name="edgeIndices"/>, построение — общим путём фаски.
    /// </summary>
    public string CreateChamfer(IReadOnlyList<int> edgeIndices, ParameterInput distance, string? name, FeatureLinkReport? report)
    {
        // The whole body runs inside _guard.RunExclusive, including the lookup of the top part,
        // and the lambda's string result is passed straight back to the caller.
        return _guard.RunExclusive(() =>
        {
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            // The with-expression replaces only Value with the number resolved against the part,
            // so the other fields of the input are still there when the private overload links the
            // feature.
            distance = distance with { Value = FeatureParameterBinder.Resolve(part, distance, nameof(distance)) };
            // RequireEdges maps the edge indices to PickedEdge entries and receives com, so the
            // edge objects it obtains are tied to this scope.
            List<PickedEdge> picked = RequireEdges(part, edgeIndices, com);
            // Delegates to the private overload, which takes the already resolved part, edges and
            // distance; the index and point overloads differ only in how edges are found.
            return CreateChamfer(part, picked, distance, name, report);
        });
    }

    /// <summary>
    /// Фаска по рёбрам, заданным точками <paramref name="points"/>; параметр <paramref name="distance"/> разрешается
    /// в документе.
    /// </summary>
    public string CreateChamfer(IReadOnlyList<Point3d> points, ParameterInput distance, string? name, FeatureLinkReport? report)
    {
        return _guard.RunExclusive(() =>
        {
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            // Resolution happens before the edges are looked up, so a parameter that cannot be
            // resolved fails before any point search.
            distance = distance with { Value = FeatureParameterBinder.Resolve(part, distance, nameof(distance)) };
            // RequireEdgesAt finds edges from the given points instead of indices and also ties
            // them to com.
            List<PickedEdge> picked = RequireEdgesAt(part, points, com);
            return CreateChamfer(part, picked, distance, name, report);
        });
    }

    /// <summary>
    /// Скругление по индексам рёбер тела: параметр <paramref name="radius"/> разрешается в документе, рёбра ищутся
    /// по <paramref name="edgeIndices"/>, построение — общим путём скругления.
    /// </summary>
    public string CreateFillet(IReadOnlyList<int> edgeIndices, ParameterInput radius, string? name, FeatureLinkReport? report)
    {
        return _guard.RunExclusive(() =>
        {
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            // Same order as the chamfer overloads: the radius is resolved against the part first,
            // and only then are the edges located.
            radius = radius with { Value = FeatureParameterBinder.Resolve(part, radius, nameof(radius)) };
            List<PickedEdge> picked = RequireEdges(part, edgeIndices, com);
            // Hands the edges and resolved radius to the shared private fillet overload.
            return CreateFillet(part, picked, radius, name, report);
        });
    }

    /// <summary>
    /// Скругление по рёбрам, заданным точками <paramref name="points"/>; параметр <paramref name="radius"/>
    /// разрешается в документе.
    /// </summary>
    public string CreateFillet(IReadOnlyList<Point3d> points, ParameterInput radius, string? name, FeatureLinkReport? report)
    {
        return _guard.RunExclusive(() =>
        {
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            radius = radius with { Value = FeatureParameterBinder.Resolve(part, radius, nameof(radius)) };
            // Edges are located from the points; the rest of the path matches the index variant.
            List<PickedEdge> picked = RequireEdgesAt(part, points, com);
            return CreateFillet(part, picked, radius, name, report);
        });
    }

    /// <summary>
    /// Оболочка: убрать грани <paramref name="faceIndices"/> и сделать слой материала толщиной
    /// <paramref name="thickness"/>; <paramref name="outward"/> — наружу (<see langword="true"/>) или внутрь.
    /// </summary>
    public string CreateShell(IReadOnlyList<int> faceIndices, ParameterInput thickness, string? name, bool outward, FeatureLinkReport? report)
    {
        return _guard.RunExclusive(() =>
        {
            // The null check runs inside the guarded lambda, before any COM object is obtained.
            ArgumentNullException.ThrowIfNull(faceIndices);
            // Duplicate indices are dropped, so [3, 3, 5] selects faces 3 and 5 once each; an
            // input that is empty after this fails before the part is fetched.
            List<int> picked = faceIndices.Distinct().ToList();
            if (picked.Count == 0)
            {
                throw new ArgumentException("Нужна хотя бы одна удаляемая грань.", nameof(faceIndices));
            }
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            thickness = thickness with { Value = FeatureParameterBinder.Resolve(part, thickness, nameof(thickness)) };  // толщина может быть параметром
            // Zero or negative resolved thickness is rejected here, after resolution, so a named
            // parameter whose value is 0 is refused the same way as a literal 0.
            if (thickness.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(thickness), $"Толщина должна быть > 0, а {thickness} дало {thickness.Value:G6}.");
            }
            // ToList forces every face to be selected now, before the feature is created, and each
            // selected face is owned by com.
            var faces = picked.Select(i => com.Own(SelectFaceByIndex(part, i))).ToList();
            ksEntity feature = com.Own(NewEntity(part, Obj3dType.o3d_shellOperation, name));
            // The definition must be a ksShellDefinition; any other result stops the build before
            // the face array is touched.
            var definition = com.Own(feature.GetDefinition()) as ksShellDefinition
                             ?? throw new InvalidOperationException("GetDefinition() оболочки вернул не ksShellDefinition.");
            var array = com.Own(definition.FaceArray()) as ksEntityCollection
                        ?? throw new InvalidOperationException("FaceArray() оболочки вернул не ksEntityCollection.");
            foreach (ksEntity face in faces)
            {
                // The faces added here are the ones removed by the shell operation.
                array.Add(face);
            }
            definition.thickness = thickness.Value;
            definition.thinType = !outward;  // true — внутрь, false — наружу
            if (!feature.Create())
            {
                // Create() is the only point where KOMPAS checks the geometry, so a FALSE here is
                // reported as InvalidOperationException.
                throw new InvalidOperationException("Create() оболочки вернул FALSE (толщина больше локального радиуса/стенки или несовместимая топология?).");
            }
            // The link name follows the direction: outward links thickness to "Толщина стенки 1",
            // inward to "Толщина стенки 2".
            LinkCreatedFeature(part, feature, [(outward ? "Толщина стенки 1" : "Толщина стенки 2", thickness)], report);
            // RegisterOwned receives com along with the feature, and its string result is what the
            // caller gets back.
            return RegisterOwned(feature, com);
        });
    }

    /// <summary>
    /// Ребро жёсткости по контурному эскизу <paramref name="sketchId"/>: <paramref name="thickness"/> — толщина
    /// стенки, <paramref name="angle"/> — угол уклона, <paramref name="symmetric"/> — толщина поровну в обе стороны,
    /// <paramref name="side"/> — сторона эскиза.
    /// </summary>
    public string CreateRib(string sketchId, string side, ParameterInput thickness, ParameterInput angle, string? name, bool symmetric,
        FeatureLinkReport? report)
    {
        return _guard.RunExclusive(() =>
        {
            // The side string is converted first, so an invalid side fails before the sketch is
            // looked up or closed.
            short ksSide = SketchGeometry.RibSide(side);
            // RequireSketch returns the sketch entry whose Entity is later passed to SetSketch.
            SketchEntry sketch = RequireSketch(sketchId);

            // эскиз закрывается до создания ребра
            CloseSketchCore(sketchId, sketch);

            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            // Resolution waits until the sketch is closed, so the part is fetched only after
            // CloseSketchCore.
            thickness = thickness with { Value = FeatureParameterBinder.Resolve(part, thickness, nameof(thickness)) };  // только после закрытия эскиза
            angle = angle with { Value = FeatureParameterBinder.Resolve(part, angle, nameof(angle)) };
            // Thickness must be positive, while the angle may be zero or negative and only has to
            // be finite.
            SketchGeometry.RequirePositive(thickness.Value, nameof(thickness));
            if (!double.IsFinite(angle.Value))
            {
                throw new ArgumentException("Угол уклона должен быть конечным числом.", nameof(angle));
            }
            // The rib entity is created only after both values have passed their checks.
            ksEntity feature = com.Own(NewEntity(part, Obj3dType.o3d_ribOperation, name));
            var definition = com.Own(feature.GetDefinition()) as ksRibDefinition
                             ?? throw new InvalidOperationException("GetDefinition() ребра вернул не ksRibDefinition.");
            definition.SetSketch(sketch.Entity);  // контурный эскиз
            definition.index = 0;  // индекс контура эскиза
            definition.angle = angle.Value;  // угол уклона
            definition.side = ksSide;        // сторона эскиза (SketchGeometry.RibSide)
            // Symmetric splits the thickness, for example 4 becomes 2 and 2 with dtBoth; otherwise
            // the full 4 goes along the normal with 0 on the other side.
            if (symmetric)
            {
                definition.SetThinParam((short)Direction_Type.dtBoth, thickness.Value / 2, thickness.Value / 2);
            }
            else
            {
                definition.SetThinParam((short)Direction_Type.dtNormal, thickness.Value, 0d);
            }
            if (!feature.Create())
            {
                throw new InvalidOperationException("Create() ребра вернул FALSE (контур не пересекает тело или неверное направление side?).");
            }
            // RibLinks builds the parameter links from the thickness, the symmetric flag and the
            // angle.
            LinkCreatedFeature(part, feature, RibLinks(thickness, symmetric, angle), report);
            return RegisterOwned(feature, com);
        });
    }

    /// <summary>
    /// Линейный массив (<c>kind=linear</c>): копии операций <paramref name="featureIds"/> вдоль координатной оси
    /// <paramref name="axis"/>, <paramref name="count"/> копий с шагом <paramref name="step"/>.
    /// </summary>
    public string CreateLinearPattern(IReadOnlyList<string> featureIds, ParameterInput count, ParameterInput step, CoordinateAxis axis, string? name,
        FeatureLinkReport? report, bool geometric = false)
    {
        return _guard.RunExclusive(() =>
        {
            ArgumentNullException.ThrowIfNull(featureIds);
            // Duplicate feature ids are dropped, and an empty result throws before any COM work.
            List<string> picked = featureIds.Distinct().ToList();
            if (picked.Count == 0)
            {
                throw new ArgumentException("Нужна хотя бы одна операция для массива.", nameof(featureIds));
            }
            // RequireFeature resolves every id before the ComScope opens, so an unknown id fails
            // before the part is fetched; these references are not passed to com.Own.
            List<ksEntity> refs = picked.Select(RequireFeature).ToList();
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            count = count with { Value = FeatureParameterBinder.Resolve(part, count, nameof(count)) };  // count/step могут быть параметрами
            // Count is resolved and converted by PatternCount before step is resolved, so a bad
            // count is reported first.
            int total = PatternCount(count);
            step = step with { Value = FeatureParameterBinder.Resolve(part, step, nameof(step)) };
            SketchGeometry.RequirePositive(step.Value, nameof(step));
            // The axis is the part's default coordinate axis, chosen by
            // CoordinateAxes.ToObj3dType.
            ksEntity axisEntity = com.Own(part.GetDefaultEntity((short)CoordinateAxes.ToObj3dType(axis))) as ksEntity
                                  ?? throw new InvalidOperationException("Не удалось получить координатную ось.");
            ksEntity feature = com.Own(NewEntity(part, Obj3dType.o3d_meshCopy, name));
            var definition = com.Own(feature.GetDefinition()) as ksMeshCopyDefinition
                             ?? throw new InvalidOperationException("GetDefinition() массива вернул не ksMeshCopyDefinition.");
            definition.SetAxis1(axisEntity);
            // The total and step.Value go to the first direction through SetCopyParamAlongAxis,
            // and count2 is then set to 1.
            definition.SetCopyParamAlongAxis(true, 0, total, step.Value, false);
            definition.count2 = 1;
            // Sets geomArray from the geometric flag; it defaults to false.
            definition.geomArray = geometric;
            var operations = com.Own(definition.OperationArray()) as ksEntityCollection
                             ?? throw new InvalidOperationException("OperationArray() массива вернул не ksEntityCollection.");
            foreach (ksEntity reference in refs)
            {
                // Every resolved reference is added to the operation array before Create, which
                // builds the copies.
                operations.Add(reference);
            }
            if (!feature.Create())
            {
                throw new InvalidOperationException("Create() линейного массива вернул FALSE (копии самопересекаются или несовместимая геометрия?).");
            }
            // The link names "N 1" and "Шаг 1" match the first-direction values set above.
            LinkCreatedFeature(part, feature, PatternLinks("N 1", count, "Шаг 1", step), report);
            return RegisterOwned(feature, com);
        });
    }

    /// <summary>
    /// Круговой массив (<c>kind=circular</c>): копии операций <paramref name="featureIds"/> вокруг координатной оси,
    /// <paramref name="count"/> копий с шагом <paramref name="step"/>, <paramref name="reverse"/> — обратное вращение.
    /// </summary>
    public string CreateCircularPattern(IReadOnlyList<string> featureIds, ParameterInput count, ParameterInput step,
        CoordinateAxis axis, string? name, bool reverse, FeatureLinkReport? report, bool geometric = false)
    {
        return _guard.RunExclusive(() =>
        {
            ArgumentNullException.ThrowIfNull(featureIds);
            List<string> picked = featureIds.Distinct().ToList();
            if (picked.Count == 0)
            {
                throw new ArgumentException("Нужна хотя бы одна операция для массива.", nameof(featureIds));
            }
            List<ksEntity> refs = picked.Select(RequireFeature).ToList();
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            count = count with { Value = FeatureParameterBinder.Resolve(part, count, nameof(count)) };  // count/step могут быть параметрами
            // As in the linear pattern, the count is converted to an int before the step is
            // resolved and checked.
            int total = PatternCount(count);
            step = step with { Value = FeatureParameterBinder.Resolve(part, step, nameof(step)) };
            SketchGeometry.RequirePositive(step.Value, nameof(step));
            ksEntity axisEntity = com.Own(part.GetDefaultEntity((short)CoordinateAxes.ToObj3dType(axis))) as ksEntity
                                  ?? throw new InvalidOperationException("Не удалось получить координатную ось.");
            ksEntity feature = com.Own(NewEntity(part, Obj3dType.o3d_circularCopy, name));
            var definition = com.Own(feature.GetDefinition()) as ksCircularCopyDefinition
                             ?? throw new InvalidOperationException("GetDefinition() массива вернул не ksCircularCopyDefinition.");
            definition.SetAxis(axisEntity);
            // The first direction is fixed at one copy with step 0, and the count and step go to
            // count2 and step2 of the second direction.
            definition.count1 = 1;
            definition.step1 = 0;
            definition.factor1 = false;
            definition.count2 = total;
            definition.step2 = step.Value;
            definition.factor2 = false;
            // The reverse flag is written to the definition's inverce property.
            definition.inverce = reverse;
            definition.geomArray = geometric;
            var operations = com.Own(definition.GetOperationArray()) as ksEntityCollection
                             ?? throw new InvalidOperationException("GetOperationArray() массива вернул не ksEntityCollection.");
            foreach (ksEntity reference in refs)
            {
                operations.Add(reference);
            }
            if (!feature.Create())
            {
                throw new InvalidOperationException("Create() кругового массива вернул FALSE (копии самопересекаются или неверная ось?).");
            }
            // The link names "N 2" and "Шаг 2" match count2 and step2 set above.
            LinkCreatedFeature(part, feature, PatternLinks("N 2", count, "Шаг 2", step), report);
            return RegisterOwned(feature, com);
        });
    }

    /// <summary>
    /// Зеркальная копия (<c>kind=mirror</c>): отражение операций <paramref name="featureIds"/> относительно
    /// базовой плоскости <paramref name="plane"/>.
    /// </summary>
    public string CreateMirror(IReadOnlyList<string> featureIds, BasePlane plane, string? name)
    {
        return _guard.RunExclusive(() =>
        {
            ArgumentNullException.ThrowIfNull(featureIds);
            // Same deduplication as the patterns; an empty list throws before any COM work.
            List<string> picked = featureIds.Distinct().ToList();
            if (picked.Count == 0)
            {
                throw new ArgumentException("Нужна хотя бы одна операция для зеркала.", nameof(featureIds));
            }
            List<ksEntity> refs = picked.Select(RequireFeature).ToList();
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            // The mirror plane is the part's default base plane for the chosen BasePlane.
            ksEntity planeEntity = com.Own(part.GetDefaultEntity((short)BasePlanes.ToObj3dType(plane))) as ksEntity
                                   ?? throw new InvalidOperationException("Не удалось получить координатную плоскость.");
            ksEntity feature = com.Own(NewEntity(part, Obj3dType.o3d_mirrorOperation, name));
            var definition = com.Own(feature.GetDefinition()) as ksMirrorCopyDefinition
                             ?? throw new InvalidOperationException("GetDefinition() зеркала вернул не ksMirrorCopyDefinition.");
            definition.SetPlane(planeEntity);
            var operations = com.Own(definition.GetOperationArray()) as ksEntityCollection
                             ?? throw new InvalidOperationException("GetOperationArray() зеркала вернул не ksEntityCollection.");
            foreach (ksEntity reference in refs)
            {
                operations.Add(reference);
            }
            if (!feature.Create())
            {
                throw new InvalidOperationException("Create() зеркальной копии вернул FALSE (копия пересекает исходную геометрию?).");
            }
            // The mirror has no numeric parameters, so it takes no report and calls no
            // LinkCreatedFeature; it only registers the feature.
            return RegisterOwned(feature, com);
        });
    }

    /// <summary>Зеркальное отражение всего тела относительно базовой плоскости <paramref name="plane"/>.</summary>
    public string MirrorPart(BasePlane plane, string? name)
    {
        return _guard.RunExclusive(() =>
        {
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            ksEntity planeEntity = com.Own(part.GetDefaultEntity((short)BasePlanes.ToObj3dType(plane))) as ksEntity
                                   ?? throw new InvalidOperationException("Не удалось получить координатную плоскость.");
            // Unlike CreateMirror, this operation takes no list of operations: only the plane is
            // set before Create.
            ksEntity feature = com.Own(NewEntity(part, Obj3dType.o3d_mirrorAllOperation, name));
            var definition = com.Own(feature.GetDefinition()) as ksMirrorCopyAllDefinition
                             ?? throw new InvalidOperationException("GetDefinition() зеркала тела вернул не ksMirrorCopyAllDefinition.");
            definition.SetPlane(planeEntity);
            if (!feature.Create())
            {
                throw new InvalidOperationException("Create() зеркального отражения тела вернул FALSE (тело пересекает плоскость симметрии?).");
            }
            return RegisterOwned(feature, com);
        });
    }

    /// <summary>
    /// Уклон граней <paramref name="faceIndices"/> на угол <paramref name="angle"/> относительно нейтральной
    /// плоскости <paramref name="neutralPlane"/>; <paramref name="outward"/> — <see langword="true"/> по нормали
    /// нейтральной плоскости (наружу), <see langword="false"/> — против.
    /// </summary>
    public string CreateIncline(IReadOnlyList<int> faceIndices, ParameterInput angle, BasePlane neutralPlane, string? name, bool outward, FeatureLinkReport? report)
    {
        return _guard.RunExclusive(() =>
        {
            ArgumentNullException.ThrowIfNull(faceIndices);
            // Duplicate face indices are dropped, and an empty list fails before the part is
            // fetched.
            List<int> picked = faceIndices.Distinct().ToList();
            if (picked.Count == 0)
            {
                throw new ArgumentException("Нужна хотя бы одна грань для уклона.", nameof(faceIndices));
            }
            using var com = new ComScope();
            ksPart part = com.Own(GetTopPart());
            angle = angle with { Value = FeatureParameterBinder.Resolve(part, angle, nameof(angle)) };  // угол может быть параметром
            // RequireDraftAngle checks the resolved angle before any face is selected.
            SketchGeometry.RequireDraftAngle(angle.Value, nameof(angle));
            // Faces are selected eagerly and owned by com, as in CreateShell.
            var faces = picked.Select(i => com.Own(SelectFaceByIndex(part, i))).ToList();
            ksEntity plane = com.Own(part.GetDefaultEntity((short)BasePlanes.ToObj3dType(neutralPlane))) as ksEntity
                             ?? throw new InvalidOperationException("Не удалось получить координатную плоскость.");
            ksEntity feature = com.Own(NewEntity(part, Obj3dType.o3d_incline, name));
            var definition = com.Own(feature.GetDefinition()) as ksInclineDefinition
                             ?? throw new InvalidOperationException("GetDefinition() уклона вернул не ksInclineDefinition.");
            var array = com.Own(definition.FaceArray()) as ksEntityCollection
                        ?? throw new InvalidOperationException("FaceArray() уклона вернул не ksEntityCollection.");
            foreach (ksEntity face in faces)
            {
                array.Add(face);
            }
            // The neutral plane is a default base plane, not a face of the body.
            definition.SetPlane(plane);
            definition.angle = angle.Value;
            definition.direction = outward;  // true — наружу, false — внутрь
            if (!feature.Create())
            {
                throw new InvalidOperationException("Create() уклона вернул FALSE (грань не граничит с нейтральной плоскостью или несовместимая геометрия?).");
            }
            // The angle is linked under the name "Угол уклона".
            LinkCreatedFeature(part, feature, [("Угол уклона", angle)], report);
            return RegisterOwned(feature, com);
        });
    }
}

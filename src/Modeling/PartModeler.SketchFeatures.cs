/*
 * Builds sketches on the top part's base, offset and angled planes, fills sketches with primitives
 * and dimensions, and turns sketches into extrusion and revolution features. Each builder resolves
 * its ParameterInput against the part before validating it, then creates a ksEntity, fills the
 * entity's definition, calls Create(), links the feature's parameters through LinkCreatedFeature
 * and hands back an id. COM objects are released in one of three ways: by a ComScope, by an
 * adopted flag that frees the entity unless a later step took it, or by the _owned list of the
 * nested SketchAnchors, whose Project method puts part reference objects into a sketch as
 * dimension anchors. SketchUpdate and SketchAddConstrained close the sketch after adding geometry,
 * while Extrude and Revolve close it before building.
 */
using Kompas.Mcp.Core.Interop;
using KompasAPI7;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler : IDisposable
{
    private sealed partial class SketchAnchors
    {
        /// <summary>
        /// Проецирует в эскиз объект <paramref name="what"/> детали и возвращает из проекции точку
        /// (для <see cref="SketchRef.Origin"/>) или линию — к ней привязываются размеры.
        /// </summary>
        private IDrawingObject Project(ksObj3dTypeEnum what, SketchRef r)
        {
            // The API7 sketch and its part are fetched once on first use and cached; both go into
            // _owned, so later projections reuse them without converting again.
            if (_sketch is null)
            {
                object api7 = _modeler._session.Kompas.TransferInterface(_entry.Entity, 2, 0);
                _sketch = api7 as ISketch;
                if (_sketch is null)
                {
                    // The interface from TransferInterface has to be released here because it was
                    // not added to _owned when the cast failed.
                    ReleaseCom(api7);
                    throw new InvalidOperationException("эскиз не отдал API7 ISketch — проецировать опору некуда.");
                }

                _owned.Add(_sketch);
                _part = ((IModelObject)_sketch).Part;
                _owned.Add(_part);
            }

            // The default object of kind what is only borrowed for the projection and is not put
            // into _owned, so the finally block always releases it.
            IModelObject owner = _part!.DefaultObject[what];
            IDrawingObject? projection = null;
            var created = Array.Empty<object>(); // вместе с проецированным объектом
            try
            {
                object? o = _sketch.AddProjectionOf(owner);
                // AddProjectionOf can return an array, a single object or null. The switch turns
                // all three into one array, so the lookup and the release loop below treat them
                // the same way. A null result gives an empty array, which makes the lookup throw.
                created = o switch
                {
                    object[] arr => arr,
                    null => [],
                    _ => [o],
                };
                // The origin reference needs a point and every other reference needs a line. The
                // first created object of the matching kind is taken.
                projection = created.FirstOrDefault(item => r == SketchRef.Origin ? item is IPoint : item is ILine) as IDrawingObject
                    ?? throw new InvalidOperationException($"КОМПАС не спроецировал в эскиз {SketchAnchor.Of(r)} — привязать к ней нечем.");
                _owned.Add(projection);
                return projection;
            }
            finally
            {
                // Release every object the projection produced except the one handed back and
                // registered with _owned; that one's lifetime now belongs to _owned. If the lookup
                // threw, projection is null and every created object is released.
                foreach (var created1 in created)
                {
                    // If _owned.Add threw, the projection is not in _owned, so it is released
                    // along with the rest instead of leaking.
                    if (created1 != projection || !_owned.Contains(projection))
                    {
                        ReleaseCom(created1);
                    }
                }

                ReleaseCom(owner);
            }
        }
    }

    /// <summary>
    /// Эскиз на базовой плоскости детали.
    /// </summary>
    public string CreateSketchOnBasePlane(BasePlane plane, string? name)
    {
        using ComScope g = new();
        // The part is owned by the scope and released when the method returns. The plane entity
        // from the next line is owned the same way.
        ksPart part = g.Own<ksPart>(GetTopPart());
        ksEntity planeEntity = g.Own<object>(part.GetDefaultEntity((short)BasePlanes.ToObj3dType(plane))) as ksEntity
            ?? throw new InvalidOperationException("Не удалось получить базовую плоскость.");
        // The SketchPlane offset of 0 records that the sketch lies on the base plane itself.
        return CreateSketchOn(part, planeEntity, name, null, new SketchPlane(plane, 0d));
    }

    /// <summary>
    /// Эскиз на вспомогательной плоскости, смещённой от базовой: смещение по нормали получает знак с учётом
    /// <see cref="BasePlanes.NormalIsPositive"/> и направления <paramref name="direction"/>.
    /// </summary>
    public string CreateSketchOnOffsetPlane(BasePlane basePlane, ParameterInput offset, bool direction, string? name,
        FeatureLinkReport? report)
    {
        // The name is normalized before any COM work, so a bad name fails before any plane entity
        // exists.
        string validated = FeatureName.Normalize(name, nameof(name));
        using ComScope g = new();
        ksPart part = g.Own<ksPart>(GetTopPart());
        // The value is resolved against the part first, so Validate checks the final number even
        // when the input is an expression.
        offset = offset with { Value = FeatureParameterBinder.Resolve(part, offset, "offset") };
        SketchOffsetPlane.Validate(offset);
        // The plane entity is not owned by the scope. The adopted flag decides its fate: the outer
        // finally releases it unless SketchOnOwnedPlane has taken it.
        ksEntity obj = NewEntity(part, Obj3dType.o3d_planeOffset, null);
        var adopted = false;
        try
        {
            ksPlaneOffsetDefinition? definition = null;
            ksEntity? baseEntity = null;
            try
            {
                definition = ComHelper.As<ksPlaneOffsetDefinition>(obj.GetDefinition())
                    ?? throw new InvalidOperationException("GetDefinition() плоскости вернул не ksPlaneOffsetDefinition.");
                baseEntity = ComHelper.As<ksEntity>(part.GetDefaultEntity((short)BasePlanes.ToObj3dType(basePlane)))
                    ?? throw new InvalidOperationException("Не удалось получить базовую плоскость.");
                definition.SetPlane(baseEntity);
                definition.offset = offset.Value;
                definition.direction = direction;
                if (!obj.Create())
                {
                    throw new InvalidOperationException("Create() смещённой плоскости вернул FALSE.");
                }
            }
            finally
            {
                // The definition and the base entity are temporaries. They are released whether
                // Create succeeded or one of the checks threw.
                ComHelper.Release(baseEntity);
                ComHelper.Release(definition);
            }

            LinkCreatedFeature(part, obj, [(SketchOffsetPlane.DistanceNote, offset)], report);
            // The stored offset is signed along the base plane's normal. For example, with offset
            // 10, NormalIsPositive true and direction false, the values differ and normalOffset is
            // -10. With both true it stays 10.
            double normalOffset = BasePlanes.NormalIsPositive(basePlane) == direction ? offset.Value : -offset.Value;
            // adopted is set only after this call returns, so if building the sketch throws, the
            // plane entity is still released below.
            string id = SketchOnOwnedPlane(part, obj, validated, new SketchPlane(basePlane, normalOffset));
            adopted = true;
            return id;
        }
        finally
        {
            if (!adopted)
            {
                ComHelper.Release(obj);
            }
        }
    }

    /// <summary>
    /// Эскиз на вспомогательной плоскости под углом к <paramref name="basePlane"/> вокруг оси
    /// <paramref name="axis"/>: ось проверяется <see cref="SketchAuxPlane.ValidateAxis"/>, угол —
    /// <see cref="SketchAuxPlane.ValidateAngle"/>.
    /// </summary>
    public AuxPlaneSketch CreateSketchOnAngledPlane(AuxPlaneAxis axis, BasePlane basePlane, ParameterInput angle,
        string? name, FeatureLinkReport? report)
    {
        ArgumentNullException.ThrowIfNull(axis);
        // The axis is checked against the base plane before the part is touched, so an invalid
        // pair fails without creating anything.
        SketchAuxPlane.ValidateAxis(basePlane, axis);
        string validated = FeatureName.Normalize(name, nameof(name));
        using ComScope g = new();
        ksPart part = g.Own<ksPart>(GetTopPart());
        angle = angle with { Value = FeatureParameterBinder.Resolve(part, angle, "planeAngle") };
        SketchAuxPlane.ValidateAngle(angle);
        // The axis entity is fetched before the plane and released in the outer finally on every
        // path, success included.
        ksEntity axisEntity = AxisEntity(part, axis);
        // obj starts as null outside the try because NewEntity runs inside it. If NewEntity
        // throws, the finally sees no plane to release.
        ksEntity? obj = null;
        var adopted = false;
        try
        {
            obj = NewEntity(part, Obj3dType.o3d_planeAngle, null);
            ksPlaneAngleDefinition? definition = null;
            ksEntity? baseEntity = null;
            try
            {
                definition = ComHelper.As<ksPlaneAngleDefinition>(obj.GetDefinition())
                    ?? throw new InvalidOperationException("GetDefinition() плоскости вернул не ksPlaneAngleDefinition.");
                baseEntity = ComHelper.As<ksEntity>(part.GetDefaultEntity((short)BasePlanes.ToObj3dType(basePlane)))
                    ?? throw new InvalidOperationException("Не удалось получить базовую плоскость.");
                // SetPlane and SetAxis report failure here, so the message can name the rejected
                // base or axis before Create is attempted.
                if (!definition.SetPlane(baseEntity))
                {
                    throw new InvalidOperationException($"КОМПАС не принял {basePlane} базой плоскости под углом.");
                }

                if (!definition.SetAxis(axisEntity))
                {
                    throw new InvalidOperationException($"КОМПАС не принял {axis} осью плоскости под углом.");
                }

                definition.angle = angle.Value;
                if (!obj.Create())
                {
                    throw new InvalidOperationException(
                        $"Плоскость под углом не построена (Create() = FALSE): ось поворота ({axis}) должна лежать в {basePlane} " +
                        "или быть ей параллельна — help(topic=\"auxiliary-planes\")."
                    );
                }
            }
            finally
            {
                ComHelper.Release(baseEntity);
                ComHelper.Release(definition);
            }

            LinkCreatedFeature(part, obj, [(SketchAuxPlane.AngleNote, angle)], report);
            string id = SketchOnOwnedPlane(part, obj, validated);
            adopted = true;
            // The sketch frame is read from the entity that SketchOnOwnedPlane registered in
            // _sketches under the new id.
            return new(id, ReadSketchFrame(_sketches[id].Entity));
        }
        finally
        {
            if (!adopted)
            {
                ComHelper.Release(obj);
            }

            ComHelper.Release(axisEntity);
        }
    }

    /// <summary>
    /// Добавляет примитивы в эскиз (при <see cref="SketchUpdateMode.Replace"/> — вместо прежней геометрии)
    /// и, если заданы размеры, накладывает их.
    /// </summary>
    public SketchUpdateResult SketchUpdate(
        string sketchId, IReadOnlyList<SketchEntity> entities, SketchUpdateMode mode, IReadOnlyList<SketchDimension>? dims)
    {
        ArgumentNullException.ThrowIfNull(entities);
        SketchEntry sketch = RequireSketch(sketchId);
        // A sketch that is still open reuses its editor. A closed sketch is reopened through
        // BeginEdit. The editor is stored back on the entry so TryEndEdit can close it.
        ksDocument2D editor = sketch.Editor
            ?? sketch.Definition.BeginEdit() as ksDocument2D
            ?? throw new InvalidOperationException($"КОМПАС не отдал документ эскиза {sketchId} для повторного редактирования.");
        sketch.Editor = editor;
        var cleared = 0;
        SketchUpdateResult result;
        string[]? constraints = null;
        var notes = new List<string>();
        try
        {
            if (mode == SketchUpdateMode.Replace)
            {
                // In Replace mode the old geometry is removed before anything is added. The count
                // is used in the result and in the failure hint.
                cleared = ClearSketchCore(editor);
            }

            var refs = new string[entities.Count];
            // Anchor lists are allocated only when there are dimensions. Each primitive then gets
            // its own list, which AddEntityCore fills and ConstrainCore later reads. With no
            // dimensions, null is passed and ConstrainCore is skipped.
            var anchors = dims is { Count: > 0 } ? new List<int>[entities.Count] : null;
            for (var i = 0; i < entities.Count; i++)
            {
                // A null primitive throws inside the outer try, so the sketch still goes through
                // the close-on-failure path below.
                SketchEntity el = entities[i] ?? throw new ArgumentException($"Примитив [{i}] пустой.", nameof(entities));
                if (anchors is not null)
                {
                    anchors[i] = [];
                }

                try
                {
                    refs[i] = AddEntityCore(editor, el, anchors?[i]);
                }
                catch (Exception ex)
                {
                    // The hint is added only when Replace mode actually removed geometry. For
                    // example, with 5 primitives cleared and primitive [2] failing, the sketch
                    // keeps just primitives [0] and [1].
                    var hint = mode == SketchUpdateMode.Replace && cleared > 0 ? $" Прежняя геометрия эскиза уже удалена ({cleared} примитивов), эскиз остался неполным." : "";
                    throw new InvalidOperationException($"Примитив [{i}] ({el.Kind.ToString().ToLowerInvariant()}) не построен: {ex.Message}{hint}", ex);
                }
            }

            if (anchors is not null)
            {
                try
                {
                    constraints = ConstrainCore(sketch, entities, anchors, dims, notes);
                }
                catch (Exception ex)
                {
                    // The built geometry is kept; only the dimensions are incomplete. The message
                    // therefore points to rebuilding with replace.
                    throw new InvalidOperationException($"{ex.Message} Построенная геометрия в эскизе осталась, размеры наложены не все — переиздайте эскиз (mode=replace) заново.", ex);
                }
            }

            result = new(cleared, entities.Count, refs);
        }
        catch (Exception ex)
        {
            // On any failure the method tries to close the sketch. An exception from TryEndEdit
            // counts as "not closed" so it cannot hide the original error.
            bool closed;
            try
            {
                closed = TryEndEdit(sketch);
            }
            catch (Exception)
            {
                closed = false;
            }

            if (closed)
            {
                // When the sketch closed, the original exception is rethrown with its stack
                // unchanged. Otherwise it is wrapped with a note that the sketch is still open.
                throw;
            }

            throw new InvalidOperationException($"{ex.Message} {SketchNotClosed(sketchId)}", ex);
        }

        // The success path also has to close the sketch. If closing fails, the message still
        // reports how many primitives were removed and added.
        if (!TryEndEdit(sketch))
        {
            throw new InvalidOperationException($"Геометрия эскиза обновлена (удалено {cleared}, добавлено {entities.Count}), но {SketchNotClosed(sketchId)}");
        }

        if (constraints is not null)
        {
            // Variables are bound only after the sketch is closed. constraints is non-null only
            // when dims was non-empty, which makes dims! safe here.
            IReadOnlyList<(string Id, double? Value)> variables = BindSketchVariables(sketch.Entity, dims!, constraints);
            SketchConstraintState? constraintsState = ReadConstraintsState(sketch);
            SketchUpdateResult withVariables = result with { Dimensions = variables, ConstraintsState = constraintsState };
            // ConstrainCore's notes reach the result only when the sketch is under-constrained.
            // Otherwise the result keeps its own notes.
            withVariables = withVariables with { Notes = constraintsState is SketchConstraintState.Under
                ? [.. result.Notes, .. notes]
                : result.Notes };
            result = withVariables;
        }

        return result;
    }

    /// <summary>
    /// Добавляет примитивы в открытый эскиз, накладывает размеры и закрывает эскиз; при любой ошибке
    /// эскиз отбрасывается.
    /// </summary>
    public (IReadOnlyList<string> Refs, IReadOnlyList<(string Id, double? Value)> Dimensions, SketchConstraintState? ConstraintsState)
        SketchAddConstrained(string sketchId, IReadOnlyList<SketchEntity> entities, IReadOnlyList<SketchDimension> dims)
    {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(dims);
        // Unlike SketchUpdate, this method requires a sketch that is already open and uses its
        // current editor without calling BeginEdit.
        SketchEntry sketch = RequireOpenSketch(sketchId);
        ksDocument2D editor = sketch.Editor;
        try
        {
            var refs = new string[entities.Count];
            var anchors = new List<int>[entities.Count];
            for (var i = 0; i < entities.Count; i++)
            {
                SketchEntity el = entities[i] ?? throw new ArgumentException($"Примитив [{i}] пустой.", nameof(entities));
                anchors[i] = [];
                try
                {
                    refs[i] = AddEntityCore(editor, el, anchors[i]);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Примитив [{i}] ({el.Kind.ToString().ToLowerInvariant()}) не построен: {ex.Message}", ex);
                }
            }

            var notes = new List<string>();
            // Dimensions are applied while the sketch is still being edited. Variables and the
            // constraint state are read only after EndEdit succeeds.
            string[] constraints = ConstrainCore(sketch, entities, anchors, dims, notes);
            if (!TryEndEdit(sketch))
            {
                throw new InvalidOperationException("КОМПАС не закрыл эскиз после наложения размеров (EndEdit = FALSE).");
            }

            IReadOnlyList<(string Id, double? Value)> variables = BindSketchVariables(sketch.Entity, dims, constraints);
            SketchConstraintState? constraintsState = ReadConstraintsState(sketch);
            // In the under-constrained case, the notes are appended after the primitive refs, so
            // callers get both in one list.
            string[] ids = constraintsState is SketchConstraintState.Under ? [.. refs, .. notes] : refs;
            return (ids, variables, constraintsState);
        }
        catch (Exception ex)
        {
            // Any failure discards the whole sketch. The message from DiscardSketchCore is
            // appended to the original error.
            throw new InvalidOperationException($"{ex.Message} {DiscardSketchCore(sketchId, sketch)}", ex);
        }
    }

    /// <summary>
    /// Выдавливание или вырез по эскизу: на глубину, до грани <paramref name="untilFace"/> или (только
    /// вырез) через всё, с уклоном и тонкой стенкой.
    /// </summary>
    public string Extrude(string sketchId, ParameterInput depth, bool cut, bool forward, double draftAngle,
        ParameterInput thinThickness, ThinSide thinSide, int? untilFace, bool throughAll, string? name, FeatureLinkReport? report)
    {
        // The argument checks run before the sketch is closed, so conflicting options leave the
        // sketch state unchanged.
        if (untilFace.HasValue && throughAll)
        {
            throw new ArgumentException("untilFace и throughAll исключают друг друга.", nameof(untilFace));
        }

        if (throughAll && !cut)
        {
            throw new ArgumentException("throughAll поддерживается только для выреза (cut).", nameof(throughAll));
        }

        SketchEntry sketch = RequireSketch(sketchId);
        // The sketch is closed before the feature is built, because the definition takes the
        // sketch entity and not an editor.
        CloseSketchCore(sketchId, sketch);
        using ComScope g = new();
        ksPart part = g.Own<ksPart>(GetTopPart());
        // A through-all cut or an up-to-face extrusion has no depth. Depth is then neither
        // resolved, reported nor checked for being positive.
        bool toObject = throughAll || untilFace.HasValue;
        if (!toObject)
        {
            depth = depth with { Value = FeatureParameterBinder.Resolve(part, depth, "depth") };
        }

        // Wall thickness is always resolved, since ThinParams and the links below use it in every
        // mode.
        thinThickness = thinThickness with { Value = FeatureParameterBinder.Resolve(part, thinThickness, "thinThickness") };
        if (!toObject)
        {
            report?.SetResolvedDepth(depth.Value);
        }

        // For example, an expression that evaluates to 0 or -3 fails here. A depth of 0.5 passes.
        if (!toObject && depth.Value <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(depth), $"Глубина должна быть > 0 (или используйте throughAll/untilFace), а {depth} дало {depth.Value:G6}.");
        }

        if (thinThickness.Value < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(thinThickness), $"Толщина стенки должна быть >= 0, а {thinThickness} дало {thinThickness.Value:G6}.");
        }

        // The face is selected before the entity is created and is released in the finally block.
        // The entity itself is owned by the scope.
        ksEntity? face = untilFace.HasValue ? SelectFaceByIndex(part, untilFace.Value) : null;
        try
        {
            Obj3dType type = cut ? Obj3dType.o3d_cutExtrusion : Obj3dType.o3d_bossExtrusion;
            ksEntity entity = g.Own<ksEntity>(NewEntity(part, type, name));
            if (cut)
            {
                ksCutExtrusionDefinition definition = g.Own<object>(entity.GetDefinition()) as ksCutExtrusionDefinition
                    ?? throw new InvalidOperationException("GetDefinition() выреза вернул не ksCutExtrusionDefinition.");
                if (throughAll)
                {
                    // A through-all cut runs in both directions, with etThroughAll and a depth of
                    // 0 on each side. The forward flag is ignored in this case.
                    definition.directionType = (short)Direction_Type.dtBoth;
                    definition.SetSideParam(true, (short)End_Type.etThroughAll, 0d, draftAngle, false);
                    definition.SetSideParam(false, (short)End_Type.etThroughAll, 0d, draftAngle, false);
                }
                else
                {
                    definition.directionType = (short)Direction(forward);
                    if (face is not null)
                    {
                        // The definition's methods are passed as delegates, so one helper
                        // configures both cut and boss definitions for the up-to-face case.
                        SetUntilFace(definition.SetSideParam, definition.SetDepthObject, forward, draftAngle, face, untilFace!.Value);
                    }
                    else
                    {
                        definition.SetSideParam(forward, (short)End_Type.etBlind, depth.Value, draftAngle, false);
                    }
                }

                (bool thin, short thinType, double normal, double reverse) = ThinParams(thinThickness.Value, thinSide);
                definition.SetThinParam(thin, thinType, normal, reverse);
                definition.SetSketch(sketch.Entity);
            }
            else
            {
                ksBossExtrusionDefinition definition = g.Own<object>(entity.GetDefinition()) as ksBossExtrusionDefinition
                    ?? throw new InvalidOperationException("GetDefinition() выдавливания вернул не ksBossExtrusionDefinition.");
                definition.directionType = (short)Direction(forward);
                if (face is not null)
                {
                    SetUntilFace(definition.SetSideParam, definition.SetDepthObject, forward, draftAngle, face, untilFace!.Value);
                }
                else
                {
                    definition.SetSideParam(forward, (short)End_Type.etBlind, depth.Value, draftAngle, false);
                }

                (bool thin, short thinType, double normal, double reverse) = ThinParams(thinThickness.Value, thinSide);
                definition.SetThinParam(thin, thinType, normal, reverse);
                definition.SetSketch(sketch.Entity);
            }

            if (!entity.Create())
            {
                // When Create fails, the sketch contour is scanned so the message can say what in
                // the sketch likely stopped the feature.
                var scan = TryScanContour(sketch);
                throw new InvalidOperationException("Create() операции выдавливания вернул FALSE." + SketchContourCheck.Diagnose(sketchId, scan, cut, thinThickness.Value > 0d));
            }

            LinkCreatedFeature(part, entity, ThinLinks(depth, toObject, forward, thinThickness, thinSide), report);
            // An expression that evaluates to 0 or less gives a feature with no wall. The report
            // tells the caller to rebuild once the variable is positive.
            if (thinThickness.IsExpression && thinThickness.Value <= 0d)
            {
                report?.Append("Толщина стенки «" + thinThickness.Expression + "» вычислилась в 0 — стенки нет, связывать нечего: постройте операцию заново, когда переменная станет положительной.");
            }

            return RegisterOwned(entity, g);
        }
        finally
        {
            ReleaseCom(face);
        }
    }

    /// <summary>
    /// Вращение или вырез вращением по эскизу на угол из (0; 360], по умолчанию — полный оборот.
    /// </summary>
    public string Revolve(string sketchId, ParameterInput? angle, bool cut, bool forward, string? name, FeatureLinkReport? report)
    {
        // A missing angle means a full turn of 360 degrees.
        ParameterInput resolved = angle ?? new ParameterInput(360d, null);
        SketchEntry sketch = RequireSketch(sketchId);
        CloseSketchCore(sketchId, sketch);
        using ComScope g = new();
        ksPart part = g.Own<ksPart>(GetTopPart());
        resolved = resolved with { Value = FeatureParameterBinder.Resolve(part, resolved, "angle") };
        // The range is open at 0 and closed at 360. For example, 360 passes, while 0 and 370 are
        // rejected.
        if (resolved.Value <= 0d || resolved.Value > 360d)
        {
            throw new ArgumentOutOfRangeException(nameof(angle), $"Угол вращения должен быть в (0; 360], а {resolved} дало {resolved.Value:G6}.");
        }

        Obj3dType type = cut ? Obj3dType.o3d_cutRotated : Obj3dType.o3d_bossRotated;
        ksEntity entity = g.Own<ksEntity>(NewEntity(part, type, name));
        if (cut)
        {
            ksCutRotatedDefinition definition = g.Own<object>(entity.GetDefinition()) as ksCutRotatedDefinition
                ?? throw new InvalidOperationException("GetDefinition() выреза вращением вернул не ksCutRotatedDefinition.");
            definition.directionType = (short)Direction(forward);
            // Revolutions are always built solid: the thin-wall option is turned off with zero
            // thicknesses.
            definition.SetThinParam(false, (short)Direction_Type.dtNormal, 0d, 0d);
            definition.SetSideParam(forward, resolved.Value);
            definition.SetSketch(sketch.Entity);
        }
        else
        {
            ksBossRotatedDefinition definition = g.Own<object>(entity.GetDefinition()) as ksBossRotatedDefinition
                ?? throw new InvalidOperationException("GetDefinition() вращения вернул не ksBossRotatedDefinition.");
            definition.directionType = (short)Direction(forward);
            // toroidShapeType is set only on the boss definition, to false.
            definition.toroidShapeType = false;
            definition.SetThinParam(false, (short)Direction_Type.dtNormal, 0d, 0d);
            definition.SetSideParam(forward, resolved.Value);
            definition.SetSketch(sketch.Entity);
        }

        if (!entity.Create())
        {
            throw new InvalidOperationException("Create() операции вращения вернул FALSE." + SketchContourCheck.DiagnoseRevolve(sketchId, TryScanContour(sketch), cut));
        }

        // The linked parameter name depends on the direction: "Угол 1" when forward is true, "Угол
        // 2" otherwise.
        LinkCreatedFeature(part, entity, [(forward ? "Угол 1" : "Угол 2", resolved)], report);
        return RegisterOwned(entity, g);
    }
}

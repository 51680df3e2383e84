/*
 * Answers read-only questions about the model in the active document: mass properties, bounding
 * box, top-level components with placement, mate constraints, and filtered face and edge listings.
 * Each public method runs its work as a lambda through KompasDispatcher.InvokeAsync and returns
 * plain records built from values copied out of COM objects. COM objects fetched during a query
 * are held in locals and released in finally blocks, mostly in reverse order of acquisition.
 * Property reads that may fail are wrapped one by one, so an unreadable field falls back to a
 * default instead of failing the whole listing. The face and edge listings read cheap fields first
 * and fill in costlier geometry in a second pass, either when the filter needs it or when the
 * filtered result is small.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using Kompas.Mcp.Core.Assemblies;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using KompasAPI7;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Read-only queries over the active document. Each query is dispatched through the KOMPAS dispatcher,
/// and each COM object is released right after the fields are copied out.
/// No query changes model state.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class QueryService
{
    /// <summary>Flag passed to CalcMassInertiaProperties.</summary>
    private const int MixMmKg = 17;

    /// <summary>Unit flag passed to GetArea/GetLength.</summary>
    private const uint MixMm = 1u;

    /// <summary>Model object type reported for points.</summary>
    private const ksObj3dTypeEnum PointObjectType = (ksObj3dTypeEnum)70;

    /// <summary>
    /// Source of the application objects; the queries read ActiveDocument from it and hand it to
    /// PartLocator.
    /// </summary>
    private readonly KompasSession _session;
    /// <summary>
    /// Every public method does all of its COM work inside a lambda passed to this dispatcher.
    /// </summary>
    private readonly KompasDispatcher _dispatcher;

    /// <summary>
    /// Both dependencies are required, so a null argument fails at construction instead of at the
    /// first query.
    /// </summary>
    public QueryService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>Mass properties of the active part.</summary>
    public Task<PartInfo> GetPartInfoAsync(CancellationToken ct = default) => _dispatcher.InvokeAsync(() =>
    {
        // The part comes from PartLocator and is released in the finally together with the
        // mass-properties object.
        var part = GetTopPart();
        ksMassInertiaParam? param = null;
        try
        {
            // MixMmKg is passed unchanged as the calculation flag. A null result, or one that is
            // not a ksMassInertiaParam, becomes an InvalidOperationException, and the finally
            // still releases the part.
            param = part.CalcMassInertiaProperties((uint)MixMmKg)
                        as ksMassInertiaParam
                    ?? throw new InvalidOperationException(
                        "CalcMassInertiaProperties вернул null (модель пуста или не перестроена?).");
            // The values are copied into a plain PartInfo before param is released, so the result
            // keeps no COM reference.
            return new PartInfo
            {
                Volume = param.v,
                Mass   = param.m,
                Area   = param.F,
                CenterX = param.xc,
                CenterY = param.yc,
                CenterZ = param.zc,
            };
        }
        finally
        {
            // Released in reverse order of acquisition: the result object first, then the part it
            // was computed from.
            ComHelper.Release(param);
            ComHelper.Release(part);
        }
    }, ct);

    /// <summary>Top-level components of the active 3D document. Not a 3D document →
    /// InvalidOperationException.</summary>
    public Task<IReadOnlyList<ComponentInfo>> ListComponentsAsync(CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // ActiveDocument can be any kind of document; only a 3D document is accepted below,
            // and the reference is released either way.
            var doc = _session.Application.ActiveDocument;
            try
            {
                if (doc is not IKompasDocument3D doc3d)
                    throw new InvalidOperationException("Активный документ не является 3D-документом.");
                // ReadComponents builds the whole list before the finally releases doc.
                return ReadComponents(doc3d);
            }
            finally
            {
                ComHelper.Release(doc);
            }
        }, ct);

    /// <summary>Top-level component list. The indices are the same ones the mate descriptions use.</summary>
    internal static IReadOnlyList<ComponentInfo> ReadComponents(IKompasDocument3D doc3d)
    {
        // Unlike ReadMates, a missing TopPart is an error here, not an empty list.
        IPart7 top = doc3d.TopPart
            ?? throw new InvalidOperationException("Не удалось получить TopPart активного документа.");
        object? rawParts = null;
        try
        {
            rawParts = top.Parts;
            // A Parts value that is not IParts7 gives an empty list, and the finally still
            // releases rawParts and top.
            if (rawParts is not IParts7 parts) return Array.Empty<ComponentInfo>();

            // Count is read once. The loop index i becomes ComponentInfo.Index, and
            // ComponentsByReference labels components with the same i, so the two listings agree
            // on component numbers.
            int count = parts.Count;
            var list = new List<ComponentInfo>(count);
            for (int i = 0; i < count; i++)
            {
                object? raw = null;
                try
                {
                    raw = parts.get_Part(i);
                    // Entries that are not IPart7 are skipped, so the list can be shorter than
                    // Count and its Index values can have gaps.
                    if (raw is not IPart7 p) continue;

                    double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                    bool gabOk = false;
                    // GetGabarit fills two opposite box corners. If it throws or returns false,
                    // gabOk stays false and all three sizes are reported as 0.
                    try { gabOk = p.GetGabarit(false, false, out x1, out y1, out z1, out x2, out y2, out z2); }
                    catch { /* leave sizes at 0 */ }

                    string name = "";
                    string mark = "";
                    string filename = "";
                    bool isDetail = false;
                    {
                        // Each property is read in its own try, so a failing getter leaves only
                        // that one field at its default.
                        try { name = p.Name ?? ""; } catch { }
                        try { mark = p.Marking ?? ""; } catch { }
                        try { filename = p.FileName ?? ""; } catch { }
                        try { isDetail = p.Detail; } catch { }
                    }

                    var fixedState = false;
                    var hasFixedState = false;
                    // hasFixedState is set only after Fixed has been read, which lets callers tell
                    // a false state apart from an unreadable one.
                    try { fixedState = p.Fixed; hasFixedState = true; }
                    catch { /* no fixed state information */ }
                    // ReadPlacement catches failures of its own reads and reports them as
                    // HasPlacement false with every coordinate and angle at zero.
                    var placement = ReadPlacement(p);

                    // Sizes take Math.Abs of each corner difference, so corner order does not
                    // matter: corners (10,0,5) and (2,4,5) give SizeX 8, SizeY 4 and SizeZ 0.
                    list.Add(new ComponentInfo
                    {
                        Index = i,
                        Name = name, Marking = mark, FileName = filename,
                        IsDetail = isDetail,
                        SizeX = gabOk ? Math.Abs(x2 - x1) : 0,
                        SizeY = gabOk ? Math.Abs(y2 - y1) : 0,
                        SizeZ = gabOk ? Math.Abs(z2 - z1) : 0,
                        OriginX = placement.OriginX,
                        OriginY = placement.OriginY,
                        OriginZ = placement.OriginZ,
                        RotationX = placement.RotationX,
                        RotationY = placement.RotationY,
                        RotationZ = placement.RotationZ,
                        IsMirrored = placement.Mirrored,
                        HasPlacement = placement.HasPlacement,
                        HasOrientation = placement.HasOrientation,
                        IsFixed = fixedState,
                        HasFixedState = hasFixedState,
                    });
                }
                finally
                {
                    // Runs for every entry, including entries skipped with continue.
                    ComHelper.Release(raw);
                }
            }
            return list;
        }
        finally
        {
            // rawParts is released before top, the object it was read from.
            ComHelper.Release(rawParts);
            ComHelper.Release(top);
        }
    }

    /// <summary>Mates of the top-level part of the active 3D document.</summary>
    public Task<IReadOnlyList<MateInfo>> ListMatesAsync(CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            var doc = _session.Application.ActiveDocument;
            try
            {
                if (doc is not IKompasDocument3D doc3d)
                    throw new InvalidOperationException("Активный документ не является 3D-документом.");
                // ReadMates returns a finished list, so doc can be released in the finally right
                // after.
                return ReadMates(doc3d);
            }
            finally
            {
                ComHelper.Release(doc);
            }
        }, ct);

    // A mate that cannot be read is skipped; the rest of the listing goes on.
    internal static IReadOnlyList<MateInfo> ReadMates(IKompasDocument3D doc3d)
    {
        // A null TopPart gives an empty mate list rather than an exception.
        IPart7 top = doc3d.TopPart;
        if (top is null) return Array.Empty<MateInfo>();
        object? rawStorage = null;
        try
        {
            // Each step toward the constraint storage and its Count can fail. Any such failure
            // returns an empty list instead of an error.
            try { rawStorage = top.MateConstraints; }
            catch { return Array.Empty<MateInfo>(); }
            if (rawStorage is not IMateConstraints3D storage) return Array.Empty<MateInfo>();
            int count;
            try { count = storage.Count; }
            catch { return Array.Empty<MateInfo>(); }

            // The reference-to-label map is built once per call and shared by both sides of every
            // mate, so owners show the same «… [компонент i]» labels as the component listing.
            var components = ComponentsByReference(top);
            var list = new List<MateInfo>(count);
            for (int i = 0; i < count; i++)
            {
                object? raw = null;
                try
                {
                    raw = storage.get_MateConstraint3D(i);
                    if (raw is not IMateConstraint3D m) continue;
                    // FromConstraintType may find no known type. In that case no value is read and
                    // Unit stays empty, while Type still gets text from DescribeConstraintType.
                    var type = Mates.FromConstraintType(m.ConstraintType);
                    double? value = null;
                    // ParamValue is read only for the types that Mates.RequiresValue accepts, so
                    // Value stays null for all other mates.
                    if (type is { } t && Mates.RequiresValue(t))
                    {
                        try { value = m.ParamValue; } catch { /* cannot read */ }
                    }
                    var hasValidState = false;
                    var valid = false;
                    // Same pattern as the fixed state: hasValidState is set only when Valid could
                    // be read.
                    try { valid = m.Valid; hasValidState = true; }
                    catch { /* no validity flag for this constraint */ }
                    // Both sides are passed as getters, so a throwing BaseObject1 or BaseObject2
                    // is caught inside DescribeMateSide and described there as unavailable.
                    list.Add(new MateInfo
                    {
                        Index = i,
                        Type = Mates.DescribeConstraintType(m.ConstraintType),
                        Name = ComHelper.SafeStr(() => m.Name),
                        Value = value,
                        Unit = type is { } u ? Mates.ValueUnit(u) : "",
                        Valid = valid,
                        HasValidState = hasValidState,
                        Object1 = DescribeMateSide(() => m.BaseObject1, components),
                        Object2 = DescribeMateSide(() => m.BaseObject2, components),
                    });
                }
                catch
                {
                    // Any other failure on this mate, such as reading ConstraintType, drops only
                    // this entry. Later mates keep their own storage position i as Index.
                    continue;
                }
                finally
                {
                    ComHelper.Release(raw);
                }
            }
            return list;
        }
        finally
        {
            // The storage is released before top, the part that owns it.
            ComHelper.Release(rawStorage);
            ComHelper.Release(top);
        }
    }

    /// <summary>Components keyed by IPart7.Reference, labelled «Имя [компонент 3]» — the same index
    /// list_components returns.</summary>
    private static Dictionary<int, string> ComponentsByReference(IPart7 top)
    {
        // Keys are IPart7.Reference values. If the parts cannot be reached, the map is returned
        // empty.
        var map = new Dictionary<int, string>();
        object? rawParts = null;
        try
        {
            try { rawParts = top.Parts; }
            catch { return map; }
            if (rawParts is not IParts7 parts) return map;
            int count;
            try { count = parts.Count; }
            catch { return map; }
            for (int i = 0; i < count; i++)
            {
                object? raw = null;
                try
                {
                    raw = parts.get_Part(i);
                    if (raw is not IPart7 p) continue;
                    int reference;
                    // A component whose Reference cannot be read gets no entry, and DescribeOwner
                    // then falls back to the bare part name for it.
                    try { reference = p.Reference; }
                    catch { continue; }
                    // The indexer overwrites, so a repeated Reference keeps the label of the later
                    // index. For example, a part named Shaft at index 3 is stored as «Shaft
                    // [компонент 3]».
                    map[reference] = $"{ComHelper.SafeStr(() => p.Name)} [компонент {i}]";
                }
                catch
                {
                    continue;
                }
                finally
                {
                    ComHelper.Release(raw);
                }
            }
            return map;
        }
        finally
        {
            ComHelper.Release(rawParts);
        }
    }

    /// <summary>What one mate side points at, prefixed by its owning component when known. A failing
    /// getter reads «объект недоступен»; a null reference reads «ССЫЛКА ПОТЕРЯНА».</summary>
    private static string DescribeMateSide(Func<object?> get, IReadOnlyDictionary<int, string>? components = null)
    {
        object? raw = null;
        try
        {
            // The getter runs inside this try, so a COM error from the mate side becomes a text
            // instead of propagating to ReadMates.
            try { raw = get(); }
            catch { return "объект недоступен"; }
            if (raw == null)
                return "ССЫЛКА ПОТЕРЯНА (объект удалён или заменён; кто был — см. имя сопряжения)";
            // A face that does not expose IModelObject still gets its surface kind. Any other
            // object that is not a model object gets a generic label with no owner.
            if (raw is not IModelObject model)
                return raw is IFace unidentified ? "грань " + FaceKind(unidentified) : "объект неизвестного вида";
            var what = DescribeModelObject(model, raw);
            var owner = DescribeOwner(model, components);
            // The owner goes first when it is known, as in «Shaft [компонент 2], грань cylinder
            // «F1»». With no owner, only the object text is returned.
            return owner.Length > 0 ? owner + ", " + what : what;
        }
        finally
        {
            // Only the side object is released here; DescribeOwner releases the part object it
            // reads.
            ComHelper.Release(raw);
        }
    }

    /// <summary>«грань cylinder «Имя»», «ребро», «плоскость «Имя»», «объект (...)».</summary>
    private static string DescribeModelObject(IModelObject model, object raw)
    {
        var name = ComHelper.SafeStr(() => model.Name);
        // The interface tests come first, and DescribeObjectType is only used for objects that
        // match none of them. If an object implements several of these interfaces, the first
        // matching arm wins.
        var kind = raw switch
        {
            IFace f => "грань " + FaceKind(f),
            IEdge => "ребро",
            IVertex => "вершина",
            IPlane3D => "плоскость",
            IAxis3D => "ось",
            _ => DescribeObjectType(model),
        };
        // An empty name is dropped, so an unnamed planar face yields just «грань plane».
        return name.Length > 0 ? $"{kind} «{name}»" : kind;
    }

    /// <summary>«плоскость», «ось», «точка», «объект (...)» — by ModelObjectType.</summary>
    private static string DescribeObjectType(IModelObject model)
    {
        try
        {
            // The plane and axis variants each collapse to one word. Any other enum value is
            // printed by its enum text inside «объект (...)».
            return model.ModelObjectType switch
            {
                ksObj3dTypeEnum.o3d_face => "грань",
                ksObj3dTypeEnum.o3d_edge => "ребро",
                ksObj3dTypeEnum.o3d_vertex => "вершина",
                ksObj3dTypeEnum.o3d_planeXOY or ksObj3dTypeEnum.o3d_planeXOZ or ksObj3dTypeEnum.o3d_planeYOZ or
                ksObj3dTypeEnum.o3d_planeOffset or ksObj3dTypeEnum.o3d_planeAngle or ksObj3dTypeEnum.o3d_plane3Points or
                ksObj3dTypeEnum.o3d_planePerpendicular => "плоскость",
                ksObj3dTypeEnum.o3d_pointCS => "начало координат",
                PointObjectType => "точка",
                ksObj3dTypeEnum.o3d_axis2Planes or ksObj3dTypeEnum.o3d_axis2Points or ksObj3dTypeEnum.o3d_axisConeFace or
                ksObj3dTypeEnum.o3d_axisEdge or
                ksObj3dTypeEnum.o3d_axisOX or ksObj3dTypeEnum.o3d_axisOY or ksObj3dTypeEnum.o3d_axisOZ => "ось",
                var t => $"объект ({t})",
            };
        }
        catch
        {
            // If reading ModelObjectType throws, the plain word «объект» is used.
            return "объект";
        }
    }

    /// <summary>«Имя [компонент 3]» from IModelObject.Part + its top-storage index; empty if unresolvable.</summary>
    private static string DescribeOwner(IModelObject model, IReadOnlyDictionary<int, string>? components)
    {
        object? rawPart = null;
        try
        {
            // An unreadable or non-IPart7 Part gives an empty string, and DescribeMateSide then
            // leaves out the owner prefix.
            try { rawPart = model.Part; }
            catch { return ""; }
            if (rawPart is not IPart7 part) return "";
            var label = ComHelper.SafeStr(() => part.Name);
            if (components != null)
            {
                int reference;
                // With a map, a Reference found in it returns the indexed label. An unreadable or
                // unknown Reference falls back to the bare part name.
                try { reference = part.Reference; }
                catch { return label; }
                if (components.TryGetValue(reference, out var indexed)) return indexed;
            }
            return label;
        }
        finally
        {
            ComHelper.Release(rawPart);
        }
    }

    /// <summary>
    /// Tests surface kinds in a fixed order and returns the first that holds. Each test is read
    /// through SafeBool, and «other» is returned when none holds.
    /// </summary>
    private static string FaceKind(IFace f)
    {
        if (ComHelper.SafeBool(() => f.IsPlanar)) return "plane";
        if (ComHelper.SafeBool(() => f.IsCylinder)) return "cylinder";
        if (ComHelper.SafeBool(() => f.IsCone)) return "cone";
        if (ComHelper.SafeBool(() => f.IsSphere)) return "sphere";
        if (ComHelper.SafeBool(() => f.IsTorus)) return "torus";
        return "other";
    }

    /// <summary>Origin and rotation angles of a component's explicit placement; all zero/false when
    /// the placement cannot be read.</summary>
    private static (bool HasPlacement, bool HasOrientation, bool Mirrored, double OriginX, double OriginY, double OriginZ,
        double RotationX, double RotationY, double RotationZ) ReadPlacement(IPart7 part)
    {
        object? raw = null;
        try
        {
            // Three exits share the all-false, all-zero tuple: Placement throws, the value is not
            // IPlacement3D, or GetOrigin fails.
            try { raw = part.Placement; }
            catch { return (false, false, false, 0, 0, 0, 0, 0, 0); }
            if (raw is not IPlacement3D placement) return (false, false, false, 0, 0, 0, 0, 0, 0);

            double px = 0, py = 0, pz = 0;
            bool ok = false;
            try { ok = placement.GetOrigin(out px, out py, out pz); }
            catch { /* leave zeros */ }
            // Without an origin the axes are never read, so HasPlacement false always comes with
            // HasOrientation false.
            if (!ok) return (false, false, false, 0, 0, 0, 0, 0, 0);

            // The angles are read only once an origin is known, and a failure there still keeps
            // the origin with HasOrientation false.
            var angles = ReadAngles(placement);
            return (true, angles.HasOrientation, angles.Mirrored, px, py, pz,
                angles.Rx, angles.Ry, angles.Rz);
        }
        finally
        {
            ComHelper.Release(raw);
        }
    }

    /// <summary>
    /// Reads the placement's local X, Y and Z axis vectors and passes them to
    /// PlacementAngles.Decompose. The || chain stops at the first GetVector that returns false, and
    /// an exception gives the same all-false result.
    /// </summary>
    private static (bool HasOrientation, bool Mirrored, double Rx, double Ry, double Rz)
        ReadAngles(IPlacement3D placement)
    {
        try
        {
            if (!placement.GetVector(ksObj3dTypeEnum.o3d_axisOX, out double ux, out double uy, out double uz) ||
                !placement.GetVector(ksObj3dTypeEnum.o3d_axisOY, out double vx, out double vy, out double vz) ||
                !placement.GetVector(ksObj3dTypeEnum.o3d_axisOZ, out double wx, out double wy, out double wz))
                return (false, false, 0, 0, 0);

            // The tuple from Decompose is returned as is, so the orientation and mirroring flags
            // come from it.
            return PlacementAngles.Decompose((ux, uy, uz), (vx, vy, vz), (wx, wy, wz));
        }
        catch
        {
            return (false, false, 0, 0, 0);
        }
    }

    // ---------- faces ----------

    /// <summary>Faces of the active part, or of the assembly component with the given top-level index.
    /// The optional filter decides which faces are returned. Geometry is read for every face when the
    /// filter needs it, otherwise only when the result holds no more than <paramref name="geometryLimit"/> faces.</summary>
    public Task<IReadOnlyList<FaceInfo>> ListFacesAsync(FaceFilter? filter = null, int geometryLimit = 60,
        int? component = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // component selects which part is listed; null means the top part. The part is
            // released in the finally.
            var part = GetPartFor(component);
            ksEntityCollection? collection = null;
            try
            {
                // Face indices are positions in this collection. The second pass fetches faces
                // again by FaceInfo.Index from the same collection object.
                collection = part.EntityCollection((short)ksObj3dTypeEnum.o3d_face) as ksEntityCollection
                             ?? throw new InvalidOperationException("Не удалось получить коллекцию граней.");
                int count = collection.GetCount();
                var result = new List<FaceInfo>(count);
                // With no filter, needsGeometry is false, and geometry is read only in the second
                // pass, if at all.
                bool needsGeometry = filter?.NeedsGeometry ?? false;
                for (int i = 0; i < count; i++)
                {
                    object? rawEntity = null;
                    object? rawDef = null;
                    try
                    {
                        rawEntity = collection.GetByIndex(i);
                        if (rawEntity is not ksEntity ent) continue;
                        rawDef = ent.GetDefinition();
                        if (rawDef is not ksFaceDefinition def) continue;

                        // default leaves every geometry field unset until the second pass fills it
                        // in.
                        var geom = needsGeometry ? FaceGeometry.Read(def) : default;
                        var info = new FaceInfo
                        {
                            Index = i,
                            Type = GeomClassifiers.FaceType(def),
                            Area = def.GetArea(MixMm),
                            Normal = geom.Normal,
                            Center = geom.Center,
                            PointOnFace = geom.PointOnFace,
                            Axis = geom.Axis,
                            Radius = geom.Radius,
                        };
                        // The filter sees each face without geometry unless NeedsGeometry asked
                        // for it in this first pass.
                        if (filter is null || filter.Matches(info)) result.Add(info);
                    }
                    finally
                    {
                        ComHelper.Release(rawDef);
                        ComHelper.Release(rawEntity);
                    }
                }
                // Geometry not read yet: fill it in only for small results.
                if (!needsGeometry && result.Count <= geometryLimit)
                    for (int i = 0; i < result.Count; i++)
                    {
                        object? rawEntity = null;
                        object? rawDef = null;
                        try
                        {
                            // With geometryLimit 60, a result of 45 faces gets geometry here,
                            // while a result of 61 keeps its geometry fields unset.
                            rawEntity = collection.GetByIndex(result[i].Index);
                            if (rawEntity is not ksEntity ent) continue;
                            rawDef = ent.GetDefinition();
                            if (rawDef is not ksFaceDefinition def) continue;
                            var geom = FaceGeometry.Read(def);
                            // The with expression builds a modified copy of the record, and that
                            // copy replaces the list entry.
                            result[i] = result[i] with
                            {
                                Normal = geom.Normal,
                                Center = geom.Center,
                                PointOnFace = geom.PointOnFace,
                                Axis = geom.Axis,
                                Radius = geom.Radius,
                            };
                        }
                        finally { ComHelper.Release(rawDef); ComHelper.Release(rawEntity); }
                    }
                return (IReadOnlyList<FaceInfo>)result;
            }
            finally
            {
                ComHelper.Release(collection);
                ComHelper.Release(part);
            }
        }, ct);

    /// <summary>
    /// Converts the entity through TransferInterface, with the arguments as given, to reach the
    /// IEdge interface for convexity and the face angle. Any other result leaves info unchanged.
    /// </summary>
    private EdgeInfo WithAngle(EdgeInfo info, ksEntity entity)
    {
        object? raw = null;
        try
        {
            raw = _session.Kompas.TransferInterface(entity, 2, 0);
            if (raw is not IEdge edge) return info;
            // An unrecognised angle type yields null, and the edge is then returned unchanged,
            // with FacesAngle left unset as well. The argument of AngleType is the angle tolerance in
            // radians, not a point on the edge, so only tangent faces count as smooth.
            var c = EdgeConvexity.FromAngleType((int)edge.get_AngleType(1e-4));
            // get_FacesAngle is multiplied by 180/π before it is stored, so a returned π/2 is
            // stored as 90.
            return c is null
                ? info
                : info with { Convexity = c, FacesAngle = edge.get_FacesAngle(0.5) * 180.0 / Math.PI };
        }
        catch (COMException)
        {
            // Only COMException is caught here; in that case the info passed in is returned
            // unchanged.
            return info;
        }
        finally
        {
            ComHelper.Release(raw);
        }
    }

    /// <summary>Edge keys (type, length, end points and midpoint) of one face's edges, with the number
    /// of edges of that face sharing each key.</summary>
    private static Dictionary<string, int> FaceEdgeKeys(ksPart part, int faceIndex)
    {
        // The face collection is fetched here separately from the edge collection in
        // ListEdgesAsync and released in this method's finally.
        var faces = part.EntityCollection((short)ksObj3dTypeEnum.o3d_face) as ksEntityCollection
                    ?? throw new InvalidOperationException("Не удалось получить коллекцию граней.");
        object? faceRaw = null, defRaw = null, rawCollection = null;
        try
        {
            // With 6 faces, index 6 is out of range and the message shows [0; 5]. A negative index
            // also throws.
            if (faceIndex < 0 || faceIndex >= faces.GetCount())
                throw new ArgumentOutOfRangeException(nameof(faceIndex),
                    $"Индекс грани вне диапазона [0; {faces.GetCount() - 1}]. Сверьтесь с list_faces.");
            faceRaw = faces.GetByIndex(faceIndex);
            // The assignment inside the condition stores defRaw before the type test, so the
            // finally releases it even when the test fails.
            if (faceRaw is not ksEntity faceEntity || (defRaw = faceEntity.GetDefinition()) is not ksFaceDefinition def)
                throw new InvalidOperationException($"Грань[{faceIndex}] не приводится к ksFaceDefinition.");
            if ((rawCollection = def.EdgeCollection()) is not ksEdgeCollection edges)
                throw new InvalidOperationException($"Не удалось получить рёбра грани[{faceIndex}].");
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int edgeCount = edges.GetCount();
            for (int i = 0; i < edgeCount; i++)
            {
                object? raw = null;
                try
                {
                    raw = edges.GetByIndex(i);
                    if (raw is not ksEdgeDefinition ed) continue;
                    double length = ed.GetLength(MixMm);
                    // Face edges and global edges come from different collections, so they are
                    // matched by this value key rather than by object identity.
                    var key = EdgeKey(GeomClassifiers.EdgeType(ed), length,
                        VertexPoint(ed, start: true), VertexPoint(ed, start: false), MidPoint(ed));
                    // Duplicates are counted, not merged: a face with two edges that give the same
                    // key stores 2 for that key.
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }
                finally
                {
                    ComHelper.Release(raw);
                }
            }
            return counts;
        }
        finally
        {
            ComHelper.Release(rawCollection);
            ComHelper.Release(defRaw);
            ComHelper.Release(faceRaw);
            ComHelper.Release(faces);
        }
    }

    private static string EdgeKey(string type, double length,
        (double X, double Y, double Z)? start, (double X, double Y, double Z)? end,
        (double X, double Y, double Z)? mid)
    {
        // The end points are ordered by ordinal text comparison, so the same edge read in either
        // direction gets the same key.
        var (a, b) = String.CompareOrdinal(FormatPoint(start), FormatPoint(end)) <= 0
            ? (FormatPoint(start), FormatPoint(end))
            : (FormatPoint(end), FormatPoint(start));
        // Invariant culture and four decimals keep keys independent of locale. For example, a line
        // of length 10 from (0,0,0) to (10,0,0) becomes
        // T|10.0000|0.0000,0.0000,0.0000|10.0000,0.0000,0.0000|5.0000,0.0000,0.0000, where T is
        // the edge type text and an unknown point shows as «?».
        return FormattableString.Invariant($"{type}|{length:F4}|{a}|{b}|{FormatPoint(mid)}");
    }

    // Point at the middle of the curve's parameter range; null when it cannot be read.
    private static (double X, double Y, double Z)? MidPoint(ksEdgeDefinition def)
    {
        object? raw = null;
        try
        {
            raw = def.GetCurve3D();
            if (raw is not ksCurve3D curve) return null;
            // The parameter midpoint: a range of 0..2 gives t = 1. A false return from GetPoint
            // yields null.
            double t = (curve.GetParamMin() + curve.GetParamMax()) / 2.0;
            return curve.GetPoint(t, out double x, out double y, out double z) ? (x, y, z) : null;
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            ComHelper.Release(raw);
        }
    }

    /// <summary>
    /// start chooses the start vertex (true) or the end vertex (false). A missing vertex, a failed
    /// GetPoint or a COMException all lead to null.
    /// </summary>
    private static (double X, double Y, double Z)? VertexPoint(ksEdgeDefinition def, bool start)
    {
        object? raw = null;
        try
        {
            raw = def.GetVertex(start);
            if (raw is ksVertexDefinition vertex && vertex.GetPoint(out double x, out double y, out double z))
                return (x, y, z);
        }
        catch (COMException)
        {
            /* no coordinates */
        }
        finally
        {
            ComHelper.Release(raw);
        }
        // Reached whenever no coordinates were returned above; FormatPoint renders this null as
        // «?».
        return null;
    }

    // ---------- edges ----------

    /// <summary>Edges of the active part, or of the assembly component with the given top-level index.
    /// A face index in the filter keeps only edges whose key (see <see cref="FaceEdgeKeys"/>) belongs to
    /// that face; more matches than the face has edges for a key → InvalidOperationException.
    /// Angles and end points are read for every edge when the filter needs them, otherwise only when
    /// the result holds no more than <paramref name="verticesLimit"/> edges.</summary>
    public Task<IReadOnlyList<EdgeInfo>> ListEdgesAsync(EdgeFilter? filter = null, int verticesLimit = 60,
        int? component = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            var part = GetPartFor(component);
            ksEntityCollection? collection = null;
            try
            {
                collection = part.EntityCollection((short)ksObj3dTypeEnum.o3d_edge) as ksEntityCollection
                             ?? throw new InvalidOperationException("Не удалось получить коллекцию рёбер.");
                // The face keys are computed before the edge loop, so an out-of-range face index
                // fails before any edge is read.
                Dictionary<string, int>? ofFace =
                    filter?.FaceIndex is { } face ? FaceEdgeKeys(part, face) : null;
                // consumed counts how many global edges matched each face key; it exists only when
                // filtering by face.
                Dictionary<string, int>? consumed =
                    ofFace == null ? null : new Dictionary<string, int>(StringComparer.Ordinal);
                int count = collection.GetCount();
                var result = new List<EdgeInfo>(count);
                // Building a face key needs the end points, so a face filter forces vertex reads
                // in the first pass, just as a box filter does.
                bool needsVertices = (filter?.HasBox ?? false) || ofFace != null;
                // A convexity filter needs angles before Matches runs. Without one, angles are
                // added later, and only for small results.
                bool needsAngles = filter?.Convexity != null;
                for (int i = 0; i < count; i++)
                {
                    object? rawEntity = null;
                    object? rawDef = null;
                    try
                    {
                        rawEntity = collection.GetByIndex(i);
                        if (rawEntity is not ksEntity ent) continue;
                        rawDef = ent.GetDefinition();
                        if (rawDef is not ksEdgeDefinition def) continue;
                        var info = new EdgeInfo
                        {
                            Index = i,
                            Type = GeomClassifiers.EdgeType(def),
                            Length = def.GetLength(MixMm),
                            Start = needsVertices ? VertexPoint(def, true) : null,
                            End = needsVertices ? VertexPoint(def, false) : null,
                        };
                        if (needsAngles) info = WithAngle(info, ent);
                        if (ofFace is not null)
                        {
                            // Keep only edges whose key belongs to the face and count each key met.
                            var key = EdgeKey(info.Type, info.Length, info.Start, info.End, MidPoint(def));
                            // Edges whose key is not one of the face's keys are dropped before the
                            // filter runs.
                            if (!ofFace.ContainsKey(key)) continue;
                            // The count goes up before filter.Matches, so the ambiguity check
                            // below counts every key match, including edges the filter later
                            // rejects.
                            consumed![key] = consumed.GetValueOrDefault(key) + 1;
                        }
                        if (filter is null || filter.Matches(info)) result.Add(info);
                    }
                    finally
                    {
                        ComHelper.Release(rawDef);
                        ComHelper.Release(rawEntity);
                    }
                }
                if (ofFace != null)
                {
                    // Edges matching a key more often than the face holds it are ambiguous.
                    int residual = consumed!.Sum(kv => Math.Max(0, kv.Value - ofFace.GetValueOrDefault(kv.Key)));
                    // If a face holds key K once and three global edges match K, residual is 2 and
                    // the listing fails instead of returning edges that might belong to another
                    // body.
                    if (residual > 0) throw new InvalidOperationException(
                        $"Отбор рёбер по грани неоднозначен: {residual} глобальных рёбер совпадают с рёбрами " +
                        "грани по всем приметам (тип, длина, концы, середина) — в детали есть геометрически совпадающие рёбра разных тел (так бывает сразу после split_solid_by_plane). " +
                        "Разведите тела (move_body) либо отберите рёбра координатным окном minX..maxZ.");
                }
                // This pass runs after filtering, so the limit counts filtered edges. With a
                // convexity filter, angles were already read in the first pass.
                if (!needsAngles && result.Count <= verticesLimit)
                    for (int i = 0; i < result.Count; i++)
                    {
                        object? rawEntity = null;
                        try
                        {
                            rawEntity = collection.GetByIndex(result[i].Index);
                            if (rawEntity is ksEntity ent) result[i] = WithAngle(result[i], ent);
                        }
                        finally { ComHelper.Release(rawEntity); }
                    }
                // End points are filled in here only when the first pass skipped them and at most
                // verticesLimit edges remain; with the default of 60, a 61-edge result keeps null
                // ends.
                if (!needsVertices && result.Count <= verticesLimit)
                    for (int i = 0; i < result.Count; i++)
                    {
                        object? rawEntity = null;
                        object? rawDef = null;
                        try
                        {
                            rawEntity = collection.GetByIndex(result[i].Index);
                            if (rawEntity is not ksEntity ent) continue;
                            rawDef = ent.GetDefinition();
                            if (rawDef is not ksEdgeDefinition def) continue;
                            result[i] = result[i] with { Start = VertexPoint(def, true), End = VertexPoint(def, false) };
                        }
                        finally { ComHelper.Release(rawDef); ComHelper.Release(rawEntity); }
                    }
                // Edges that were skipped or filtered out leave gaps in Index, since Index is
                // always the position in the global edge collection.
                return (IReadOnlyList<EdgeInfo>)result;
            }
            finally
            {
                ComHelper.Release(collection);
                ComHelper.Release(part);
            }
        }, ct);

    /// <summary>Axis-aligned bounding box of the active part. GetGabarit returning FALSE is reported
    /// as an error.</summary>
    public Task<BoundingBox> GetBoundingBoxAsync(CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            var part = GetTopPart();
            try
            {
                // Unlike ReadComponents, which reports zero sizes, a false return here is raised
                // as an error.
                if (!part.GetGabarit(false, false, out var x1, out var y1, out var z1, out var x2, out var y2, out var z2))
                    throw new InvalidOperationException("GetGabarit вернул FALSE (модель пуста?).");
                // Taking Min and Max per axis normalises the corners, so corners (5,0,2) and
                // (1,3,2) give Min (1,0,2) and Max (5,3,2).
                return new BoundingBox
                {
                    MinX = Math.Min(x1, x2), MinY = Math.Min(y1, y2), MinZ = Math.Min(z1, z2),
                    MaxX = Math.Max(x1, x2), MaxY = Math.Max(y1, y2), MaxZ = Math.Max(z1, z2),
                };
            }
            finally
            {
                ComHelper.Release(part);
            }
        }, ct);

    /// <summary>Top part of the active document.</summary>
    private ksPart GetTopPart() => PartLocator.TopPart(_session);

    /// <summary>Part for list_faces/list_edges: <c>componentIndex == null</c> — the top part; otherwise
    /// the component with that top-level index.</summary>
    private ksPart GetPartFor(int? componentIndex) =>
        PartLocator.Get(_session, componentIndex);

    /// <summary>
    /// Renders null as «?», otherwise as three invariant-culture coordinates with four decimals, so
    /// (1, 2.5, -3) becomes 1.0000,2.5000,-3.0000. EdgeKey relies on this fixed form to compare
    /// keys.
    /// </summary>
    internal static string FormatPoint((double X, double Y, double Z)? p) =>
        p is not { } v ? "?" : FormattableString.Invariant($"{v.X:F4},{v.Y:F4},{v.Z:F4}");
}

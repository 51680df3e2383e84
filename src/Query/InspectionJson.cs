/*
 * Builds the JSON objects that read queries return, from inspection records that have already been
 * collected: face and edge lists, single face and edge details, measurements, the selection, a
 * model description and a planar section. Each public method turns one record into a new
 * JsonObject or JsonArray and adds each optional field only when its value is present. Numbers
 * pass through Round, which turns NaN and infinities into 0 and rounds to a digit count chosen per
 * field. Points become x/y/z objects through Vector, and per-type tallies come from ByKey. Note
 * texts are taken from InspectionText, MeasureText and SectionText.
 */
using System.Text.Json.Nodes;
using Kompas.Mcp.Core.Embodiments;
using Kompas.Mcp.Core.Validation;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Схемы JSON результатов чтения. Единственный слой, знающий имена полей:
/// <c>kompas_query</c> возвращает результат ровно в таком виде.
/// </summary>
public static class InspectionJson
{
    /// <summary>
    /// count, byType and detailsShown are always present. When details are off, only a flat array
    /// of face indices follows; otherwise each face gets an object. Example: faces of types plane,
    /// plane, cylinder give count 3 and byType {plane: 2, cylinder: 1}.
    /// </summary>
    public static JsonObject Faces(
        IReadOnlyList<FaceInfo> faces, bool detailsShown, string? hint = null)
    {
        // A null list throws before anything is built. An empty list gives count 0, an empty
        // byType and an empty indices or faces array.
        ArgumentNullException.ThrowIfNull(faces);

        var root = new JsonObject
        {
            ["count"] = faces.Count,
            ["byType"] = ByKey(faces.Select(f => f.Type)),
            ["detailsShown"] = detailsShown,
        };
        // Only null suppresses the hint, so an empty string is still written.
        if (hint is not null) root["hint"] = hint;
        if (!detailsShown)
        {
            // Each index is wrapped as a JsonValue and cast to JsonNode? to fit the JsonArray
            // constructor. The early return means this mode never has a faces key.
            root["indices"] = new JsonArray(faces.Select(f => (JsonNode?)JsonValue.Create(f.Index))
                .ToArray());
            return root;
        }

        var list = new JsonArray();
        foreach (var f in faces)
        {
            var node = new JsonObject
            {
                ["index"] = f.Index,
                ["type"] = f.Type,
                ["area"] = Round(f.Area, 2),
            };
            // Optional geometry is written only when known, so a reader must test whether the key
            // exists rather than expect a null value.
            if (f.Normal is { } normal) node["normal"] = Vector(normal.X, normal.Y, normal.Z);
            if (f.Center is { } center) node["center"] = Vector(center.X, center.Y, center.Z);
            if (f.PointOnFace is { } point)
                node["pointOnFace"] = Vector(point.X, point.Y, point.Z);
            if (f.Radius is { } r) node["radius"] = Round(r, 2);
            if (f.Axis is { } axis) node["axis"] = Axis(axis);
            list.Add(node);
        }
        root["faces"] = list;
        return root;
    }

    /// <summary>
    /// Грань подробно. Площадь и число рёбер могут отсутствовать: такое
    /// значение не выдаётся за измерение, а перечисляется в поле
    /// <c>unavailable</c> по имени.
    /// </summary>
    public static JsonObject Face(FaceDetail f)
    {
        // A null detail throws ArgumentNullException. index and type are always written; the other
        // fields depend on what the record holds.
        ArgumentNullException.ThrowIfNull(f);

        var node = new JsonObject { ["index"] = f.Index, ["type"] = f.Type };
        var unavailable = new JsonArray();

        // A known area is rounded to 2 digits, so 12.3456 becomes 12.35. An unknown area is named
        // in unavailable instead of being written as 0 or null.
        if (f.Area is { } area) node["area"] = Round(area, 2);
        else unavailable.Add("area");

        if (f.EdgeCount is { } edges) node["edgeCount"] = edges;
        else unavailable.Add("edgeCount");

        // The unavailable array is attached only when something is missing, so a face with both
        // area and edge count has no unavailable key.
        if (unavailable.Count > 0) node["unavailable"] = unavailable;
        if (f.Radius is { } r) node["radius"] = Round(r, 2);

        if (f.Normal is { } normal) node["normal"] = Vector(normal.X, normal.Y, normal.Z);
        if (f.Center is { } center) node["center"] = Vector(center.X, center.Y, center.Z);
        if (f.PointOnFace is { } point) node["pointOnFace"] = Vector(point.X, point.Y, point.Z);
        if (f.Axis is { } axis) node["axis"] = Axis(axis);
        return node;
    }

    /// <summary>
    /// The axis point and direction both use Vector's default of 3 digits.
    /// </summary>
    private static JsonObject Axis(FaceAxis a) =>
        new()
        {
            ["point"] = Vector(a.Point.X, a.Point.Y, a.Point.Z),
            ["direction"] = Vector(a.Direction.X, a.Direction.Y, a.Direction.Z),
        };

    /// <summary>
    /// Follows the same shape as Faces: count, byType, detailsShown, optional hint, and either bare
    /// indices or one object per edge with length, ends, convexity and faces angle.
    /// </summary>
    public static JsonObject Edges(
        IReadOnlyList<EdgeInfo> edges, bool detailsShown, string? hint = null)
    {
        ArgumentNullException.ThrowIfNull(edges);

        var root = new JsonObject
        {
            ["count"] = edges.Count,
            ["byType"] = ByKey(edges.Select(e => e.Type)),
            ["detailsShown"] = detailsShown,
        };
        if (hint is not null) root["hint"] = hint;
        if (!detailsShown)
        {
            root["indices"] = new JsonArray(edges.Select(e => (JsonNode?)JsonValue.Create(e.Index))
                .ToArray());
            return root;
        }

        var list = new JsonArray();
        foreach (var e in edges)
        {
            var node = new JsonObject
            {
                ["index"] = e.Index,
                ["type"] = e.Type,
                ["length"] = Round(e.Length, 2),
            };
            if (e.Start is { } s) node["start"] = Vector(s.X, s.Y, s.Z);
            if (e.End is { } end) node["end"] = Vector(end.X, end.Y, end.Z);
            // Convexity is passed through unchanged; facesAngle is rounded to 2 digits.
            if (e.Convexity is { } convexity) node["convexity"] = convexity;
            if (e.FacesAngle is { } angle) node["facesAngle"] = Round(angle, 2);
            list.Add(node);
        }
        root["edges"] = list;
        return root;
    }

    /// <summary>
    /// Ребро подробно: длина (или её отсутствие в <c>unavailable</c>),
    /// смежные грани, концы, радиус, центр и ось.
    /// </summary>
    public static JsonObject Edge(EdgeDetail e)
    {
        // A null detail throws ArgumentNullException. index and type are always written.
        ArgumentNullException.ThrowIfNull(e);

        var node = new JsonObject { ["index"] = e.Index, ["type"] = e.Type };

        // Unlike Face, the unavailable array is created only in the missing branch, and length is
        // the only name it can hold.
        if (e.Length is { } length) node["length"] = Round(length, 2);
        else node["unavailable"] = new JsonArray("length");

        // The two adjacent face indices are written independently, so an edge can carry one
        // without the other.
        if (e.AdjacentFace1 is { } f1) node["adjacentFace1"] = f1;
        if (e.AdjacentFace2 is { } f2) node["adjacentFace2"] = f2;
        if (e.Start is { } s) node["start"] = Vector(s.X, s.Y, s.Z);
        if (e.End is { } end) node["end"] = Vector(end.X, end.Y, end.Z);
        // Radius keeps 3 digits, one more than a face radius. The axis keeps 6 digits, while
        // points use the default 3.
        if (e.Radius is { } r) node["radius"] = Round(r, 3);
        if (e.Center is { } c) node["center"] = Vector(c.X, c.Y, c.Z);
        if (e.Axis is { } axis) node["axis"] = Vector(axis.X, axis.Y, axis.Z, digits: 6);
        return node;
    }

    /// <summary>
    /// Результат измерения: минимальное расстояние с точками, отношение
    /// объектов, точка контакта, примечания, а при наличии — максимальное
    /// и нормальное расстояния и угол.
    /// </summary>
    public static JsonObject Measurement(MeasureResult m, string? object1 = null, string? object2 = null)
    {
        // A null result throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(m);

        // minDistance is always present at 3 digits; a NaN or infinite distance is written as 0.
        var node = new JsonObject { ["minDistance"] = Round(m.MinDistance, digits: 3) };
        // Object labels are skipped when null or empty, so callers may omit them.
        if (!string.IsNullOrEmpty(object1)) node["object1"] = object1;
        if (!string.IsNullOrEmpty(object2)) node["object2"] = object2;

        // relation appears only when MeasureRelations.Describe returns a non-null text for the
        // relation value.
        if (MeasureRelations.Describe(m.Relation) is { } relation) node["relation"] = relation;

        if (m.MinPoint1 is { } p1) node["minPoint1"] = Vector(p1.X, p1.Y, p1.Z);
        if (m.MinPoint2 is { } p2) node["minPoint2"] = Vector(p2.X, p2.Y, p2.Z);

        // The contact point is worked out by MeasureContact.Point from the whole result and is
        // written only when that returns a value.
        if (MeasureContact.Point(m) is { } contact)
            node["contactPoint"] = Vector(contact.X, contact.Y, contact.Z);

        // notes is written only when MeasureText.Notes gives at least one entry.
        var notes = MeasureText.Notes(m);
        if (notes.Count > 0)
        {
            var noteList = new JsonArray();
            foreach (var note in notes) noteList.Add(note);
            node["notes"] = noteList;
        }

        // The maximum points are read only inside this branch, so points that come without a
        // maximum distance are dropped.
        if (m.MaxDistance is { } max)
        {
            node["maxDistance"] = Round(max, digits: 3);
            if (m.MaxPoint1 is { } q1) node["maxPoint1"] = Vector(q1.X, q1.Y, q1.Z);
            if (m.MaxPoint2 is { } q2) node["maxPoint2"] = Vector(q2.X, q2.Y, q2.Z);
        }

        // The normal distance follows the same rule: its points are written only together with the
        // distance.
        if (m.NormalDistance is { } normal)
        {
            node["normalDistance"] = Round(normal, digits: 3);
            if (m.NormalPoint1 is { } n1) node["normalPoint1"] = Vector(n1.X, n1.Y, n1.Z);
            if (m.NormalPoint2 is { } n2) node["normalPoint2"] = Vector(n2.X, n2.Y, n2.Z);
        }

        // m.Angle is ignored whatever it holds unless AngleValid is set.
        if (m.AngleValid) node["angle"] = Round(m.Angle, 2);
        return node;
    }

    /// <summary>
    /// Состав выделения: вид каждого элемента, а при наличии — имя и подробности.
    /// </summary>
    public static JsonArray Selection(SelectionSnapshot snapshot) =>
        new(snapshot.Items.Select(item =>
        {
            // kind is always written; name and detail are written only when non-null, so an empty
            // string still appears.
            var node = new JsonObject { ["kind"] = item.Kind };
            if (item.Name is not null) node["name"] = item.Name;
            if (item.Detail is not null) node["detail"] = item.Detail;
            return (JsonNode)node;
        }).ToArray());

    /// <summary>
    /// Описание модели; состав выдачи задаётся набором разделов <paramref name="sections"/>.
    /// </summary>
    public static JsonObject Model(ModelDescription d, InspectionText.ModelSections sections)
    {
        // A null description throws ArgumentNullException. documentType, isAssembly and isEmpty
        // are always present.
        ArgumentNullException.ThrowIfNull(d);

        var root = new JsonObject
        {
            ["documentType"] = d.DocumentTypeName,
            ["isAssembly"] = d.IsAssembly,
            ["isEmpty"] = d.IsEmpty,
        };
        if (!string.IsNullOrWhiteSpace(d.Name)) root["document"] = d.Name;
        // With ComponentIndex set, the same facts are written under owner-prefixed keys. For
        // example, a component gets ownerDocumentHasFile and ownerDocumentPath instead of
        // documentHasFile and documentPath.
        string hasFile = d.ComponentIndex is null ? "documentHasFile" : "ownerDocumentHasFile";
        string pathField = d.ComponentIndex is null ? "documentPath" : "ownerDocumentPath";
        // If the document identity could not be read, neither flag nor path is written, only
        // documentIdentityRead false. The path is written only for a saved document.
        if (d.DocumentIdentityRead)
        {
            root[hasFile] = d.IsSaved;
            if (d.IsSaved) root[pathField] = d.DocumentPath;
        }
        else root["documentIdentityRead"] = false;
        // documentFile is always present, with text from InspectionText.DocumentFileText whether
        // or not the identity was read.
        root["documentFile"] = InspectionText.DocumentFileText(d);
        if (!string.IsNullOrWhiteSpace(d.PartName)) root["partName"] = d.PartName;
        if (!string.IsNullOrWhiteSpace(d.PartMarking)) root["partMarking"] = d.PartMarking;
        if (d.ComponentIndex is { } owner) root["componentIndex"] = owner;

        // Notes are built from the sections as requested. Moving this call below the mask would
        // pass InspectionText the narrowed set instead.
        var notes = InspectionText.Notes(d, sections);
        if (notes.Count > 0)
        {
            var noteList = new JsonArray();
            foreach (var note in notes) noteList.Add(note);
            root["notes"] = noteList;
        }
        // As in the text, a component's passport has no errors, components or mates of the whole
        // document; the notes above already say they were skipped.
        if (d.ComponentIndex is not null) sections &= ~InspectionText.DocumentOnlySections;

        // The legend appears only for a component and only when box, mass or bodies was requested.
        // It says box and mass are in world coordinates and bodies in component-local ones.
        if (d.ComponentIndex is not null
            && (sections.HasFlag(InspectionText.ModelSections.Box)
                || sections.HasFlag(InspectionText.ModelSections.Mass)
                || sections.HasFlag(InspectionText.ModelSections.Bodies)))
            root["coordinateSystems"] = new JsonObject
            {
                ["box"] = "world",
                ["mass"] = "world",
                ["bodies"] = "componentLocal",
            };

        // Both the section flag and a non-null box are needed; if the data is missing, the key is
        // simply absent.
        if (sections.HasFlag(InspectionText.ModelSections.Box) && d.Box is { } box)
            root["box"] = Box(box);

        if (sections.HasFlag(InspectionText.ModelSections.Mass) && d.Mass is { } mass)
        {
            // massG is Mass times 1000, rounded after scaling, so Mass 0.12345 gives massG 123.45.
            // Volume and area stay at 3 digits.
            var massNode = new JsonObject
            {
                ["volume"] = Round(mass.Volume, 3),
                ["massG"] = Round(mass.Mass * 1000.0, 3),
                ["area"] = Round(mass.Area, 3),
                ["center"] = Vector(mass.CenterX, mass.CenterY, mass.CenterZ),
            };
            // The inertia block is nested only when the description carries one.
            if (mass.Inertia is { } inertia) massNode["inertia"] = Inertia(inertia);
            root["mass"] = massNode;
        }

        // The bodies array is written whenever the flag is set, even if it is empty. Each body box
        // maps X1..Z2 to minX..maxZ at 2 digits.
        if (sections.HasFlag(InspectionText.ModelSections.Bodies))
        {
            var bodies = new JsonArray();
            foreach (var b in d.Bodies)
            {
                var node = new JsonObject
                {
                    ["index"] = b.Index,
                    ["isSolid"] = b.IsSolid,
                    ["faceCount"] = b.FaceCount,
                };
                if (b.Box is { } bb)
                    node["box"] = new JsonObject
                    {
                        ["minX"] = Round(bb.X1, 2), ["minY"] = Round(bb.Y1, 2),
                        ["minZ"] = Round(bb.Z1, 2), ["maxX"] = Round(bb.X2, 2),
                        ["maxY"] = Round(bb.Y2, 2), ["maxZ"] = Round(bb.Z2, 2),
                    };
                bodies.Add(node);
            }
            root["bodies"] = bodies;
        }

        // faceCount and edgeCount are the lengths of the type lists, one entry per face or edge,
        // which ByKey then tallies by type.
        if (sections.HasFlag(InspectionText.ModelSections.Topology))
            root["topology"] = new JsonObject
            {
                ["faceCount"] = d.FaceTypes.Count,
                ["faceTypes"] = ByKey(d.FaceTypes),
                ["edgeCount"] = d.EdgeTypes.Count,
                ["edgeTypes"] = ByKey(d.EdgeTypes),
            };

        // imported is written only together with the tree; excluded appears only when true.
        if (sections.HasFlag(InspectionText.ModelSections.Tree))
        {
            var tree = new JsonArray();
            foreach (var f in d.Features)
            {
                var node = new JsonObject
                {
                    ["index"] = f.Index,
                    ["name"] = f.Name,
                    ["kind"] = f.Kind,
                };
                if (!string.IsNullOrEmpty(f.Detail)) node["detail"] = f.Detail;
                if (f.Excluded) node["excluded"] = true;
                tree.Add(node);
            }
            root["tree"] = tree;
            root["imported"] = d.Imported;
        }

        if (sections.HasFlag(InspectionText.ModelSections.Variables))
        {
            var variables = new JsonArray();
            foreach (var v in d.Variables)
            {
                var node = new JsonObject
                {
                    ["name"] = v.Name,
                    ["value"] = v.Value,
                };
                // The expression is left out when it is just the value as a number. For example,
                // "25" with value 25 is dropped, while "2*h" or "25,5" is kept.
                if (!IsPlainNumber(v.Expression, v.Value)) node["expression"] = v.Expression;
                if (v.External) node["external"] = true;
                if (v.Information) node["information"] = true;
                if (!string.IsNullOrWhiteSpace(v.Note)) node["note"] = v.Note;
                // Unused is matched by exact, case-sensitive name against UnusedVariables.
                if (d.UnusedVariables.Contains(v.Name, StringComparer.Ordinal)) node["unused"] = true;
                variables.Add(node);
            }
            root["variables"] = variables;
        }

        // The flags undefined and redefined are written only when true, and componentIndex only
        // when the error belongs to a component.
        if (sections.HasFlag(InspectionText.ModelSections.Errors))
        {
            var errors = new JsonArray();
            foreach (var e in d.Errors)
            {
                var node = new JsonObject
                {
                    ["feature"] = e.Name,
                    ["code"] = e.ErrorCode,
                    ["description"] = e.Description,
                    ["valid"] = e.Valid,
                    ["needsRebuild"] = e.NeedsRebuild,
                };
                if (e.ComponentIndex is { } componentIndex) node["componentIndex"] = componentIndex;
                if (e.Undefined) node["undefined"] = true;
                if (e.Redefined) node["redefined"] = true;
                errors.Add(node);
            }
            root["errors"] = errors;
        }

        if (sections.HasFlag(InspectionText.ModelSections.Components))
        {
            var components = new JsonArray();
            foreach (var c in d.Components)
            {
                var node = new JsonObject
                {
                    ["index"] = c.Index,
                    ["name"] = c.Name,
                    ["marking"] = c.Marking,
                    ["isDetail"] = c.IsDetail,
                    ["size"] = Vector(c.SizeX, c.SizeY, c.SizeZ),
                };
                // origin needs HasPlacement and fixed needs HasFixedState, so an unknown state is
                // omitted rather than written as false.
                if (c.HasPlacement)
                    node["origin"] = Vector(c.OriginX, c.OriginY, c.OriginZ);
                if (c.HasFixedState) node["fixed"] = c.IsFixed;
                // rotation and mirrored never appear together. An oriented, unmirrored component
                // gets rotation angles at 3 digits, a mirrored one gets only mirrored true, and
                // one without orientation gets neither.
                if (c.HasOrientation && !c.IsMirrored)
                    node["rotation"] = new JsonObject
                    {
                        ["rx"] = Round(c.RotationX, 3),
                        ["ry"] = Round(c.RotationY, 3),
                        ["rz"] = Round(c.RotationZ, 3),
                    };
                if (c.HasOrientation && c.IsMirrored) node["mirrored"] = true;
                components.Add(node);
            }
            root["components"] = components;
        }

        if (sections.HasFlag(InspectionText.ModelSections.Mates))
        {
            var mates = new JsonArray();
            foreach (var m in d.Mates)
            {
                var node = new JsonObject
                {
                    ["index"] = m.Index,
                    ["type"] = m.Type,
                    ["object1"] = m.Object1,
                    ["object2"] = m.Object2,
                };
                // name is written only when non-empty; unit is written only when it is non-empty
                // and a value is present.
                if (m.Name.Length > 0) node["name"] = m.Name;
                if (m.Value is { } value)
                {
                    node["value"] = Round(value, 3);
                    if (m.Unit.Length > 0) node["unit"] = m.Unit;
                }
                // valid is written only when the mate reports a validity state.
                if (m.HasValidState) node["valid"] = m.Valid;
                mates.Add(node);
            }
            root["mates"] = mates;
        }

        // needsRebuild appears only when true.
        if (d.NeedsRebuild) root["needsRebuild"] = true;

        // The count and current embodiment do not depend on the Embodiments flag. They appear only
        // when there are two or more embodiments.
        if (d.EmbodimentCount > 1)
        {
            root["embodimentCount"] = d.EmbodimentCount;
            root["currentEmbodiment"] = d.CurrentEmbodiment;
        }

        if (sections.HasFlag(InspectionText.ModelSections.Embodiments))
        {
            var embodiments = new JsonArray();
            foreach (EmbodimentInfo e in d.Embodiments)
            {
                var node = new JsonObject
                {
                    ["index"] = e.Index,
                    ["marking"] = e.Marking,
                    ["fullMarking"] = e.FullMarking,
                    ["current"] = e.IsCurrent,
                    ["depth"] = e.Depth,
                };
                if (e.OwnerIndex is { } ownerIndex) node["ownerIndex"] = ownerIndex;
                // variantName is written only for a variant.
                if (e.IsVariant)
                {
                    node["variant"] = true;
                    node["variantName"] = e.VariantName;
                }
                if (e.Mirrored) node["mirrored"] = true;
                if (e.Mass is { } embodimentMass) node["massG"] = Round(embodimentMass, 3);
                if (e.Box is { } embodimentBox) node["box"] = Box(embodimentBox);
                if (!string.IsNullOrEmpty(e.Material)) node["material"] = e.Material;
                embodiments.Add(node);
            }
            root["embodiments"] = embodiments;
        }

        return root;
    }

    /// <summary>
    /// Сечение: пара осей, габарит в координатах сечения, осевые и полярные
    /// моменты относительно <em>центра геометрии</em>, главные моменты и их
    /// угол. Моменты сопротивления выдаются только тогда, когда они известны.
    /// </summary>
    public static JsonObject Section(SectionResult r)
    {
        // A null result throws ArgumentNullException. Every key that names an axis is derived from
        // the plane's axis names.
        ArgumentNullException.ThrowIfNull(r);

        var plane = r.Request.Plane;
        var properties = r.Properties;
        // The axis names are lowercased into keys. Example: AName "X" and BName "Y" give the keys
        // x and y, and the product of inertia key xy.
        string a = plane.AName.ToLowerInvariant();
        string b = plane.BName.ToLowerInvariant();
        // The centroid is computed in plane coordinates and mapped to world coordinates with
        // plane.ToWorld before output.
        var centroid = plane.ToWorld(properties.CentroidA, properties.CentroidB);
        var (i1, i2) = properties.Principal;

        var bodies = new JsonArray();
        foreach (var (index, area) in r.Bodies)
            bodies.Add(new JsonObject { ["index"] = index, ["area"] = Round(area, 3) });

        var inertia = new JsonObject
        {
            [a] = Round(properties.Iaa, 3),
            [b] = Round(properties.Ibb, 3),
            [a + b] = Round(properties.Iab, 3),
            ["i1"] = Round(i1, 3),
            ["i2"] = Round(i2, 3),
            ["polar"] = Round(properties.Polar, 3),
        };
        // The four angle fields appear only when the principal angle is known; the angle is
        // measured from axis a towards axis b.
        if (properties.PrincipalAngleDeg is { } angle)
        {
            inertia["principalAngleDeg"] = Round(angle, 2);
            inertia["principalAngleOf"] = "i1"; // без этого угол нельзя читать однозначно
            inertia["principalAngleFrom"] = a;
            inertia["principalAngleTowards"] = b;
        }

        // Section modulus values are written only when known, and the object is attached only if
        // it holds at least one.
        var modulus = new JsonObject();
        if (properties.Waa is { } waa) modulus[a] = Round(waa, 3);
        if (properties.Wbb is { } wbb) modulus[b] = Round(wbb, 3);

        // size is max minus min for each axis. Example: MinA -10 and MaxA 15 give size 25 on axis
        // a.
        var node = new JsonObject
        {
            ["plane"] = plane.Plane.ToString(),
            ["normalAxis"] = plane.NormalName.ToLowerInvariant(),
            ["offset"] = Round(plane.Offset, 3),
            ["bodies"] = bodies,
            ["area"] = Round(properties.Area, 3),
            ["centroid"] = Vector(centroid.X, centroid.Y, centroid.Z, digits: 3),
            ["box"] = new JsonObject
            {
                [a] = new JsonArray(Round(properties.MinA, 3), Round(properties.MaxA, 3)),
                [b] = new JsonArray(Round(properties.MinB, 3), Round(properties.MaxB, 3)),
            },
            ["size"] = new JsonObject
            {
                [a] = Round(properties.MaxA - properties.MinA, 3),
                [b] = Round(properties.MaxB - properties.MinB, 3),
            },
            ["inertiaCentral"] = inertia,
        };
        if (modulus.Count > 0) node["sectionModulus"] = modulus;
        var accuracy = r.Accuracy;
        // The accuracy counters and flags are copied unchanged, without rounding.
        node["accuracy"] = new JsonObject
        {
            ["exact"] = accuracy.Exact,
            ["curvedFacesCut"] = accuracy.CurvedFacesCut,
            ["curvedChords"] = accuracy.CurvedChords,
            ["refinedChords"] = accuracy.RefinedChords,
            ["unrefinedChords"] = accuracy.UnrefinedChords,
            ["refinedPoints"] = accuracy.RefinedPoints,
            ["projectionFailures"] = accuracy.ProjectionFailures,
            ["curvedFacesWithoutSurface"] = accuracy.CurvedFacesWithoutSurface,
            ["maxJoinGap"] = accuracy.MaxJoinGap,
        };
        // Unlike Measurement and Model, notes is always present here, even as an empty array.
        var notes = new JsonArray();
        foreach (string note in SectionText.Notes(r)) notes.Add(note);
        node["notes"] = notes;
        return node;
    }

    /// <summary>
    /// Nine fields, all rounded to 2 digits.
    /// </summary>
    private static JsonObject Box(BoundingBox b) =>
        new()
        {
            ["sizeX"] = Round(b.SizeX, 2),
            ["sizeY"] = Round(b.SizeY, 2),
            ["sizeZ"] = Round(b.SizeZ, 2),
            ["minX"] = Round(b.MinX, 2),
            ["minY"] = Round(b.MinY, 2),
            ["minZ"] = Round(b.MinZ, 2),
            ["maxX"] = Round(b.MaxX, 2),
            ["maxY"] = Round(b.MaxY, 2),
            ["maxZ"] = Round(b.MaxZ, 2),
        };

    /// <summary>
    /// Every moment uses 4 digits, and each principal axis that is present uses 6 digits.
    /// </summary>
    private static JsonObject Inertia(InertiaInfo i)
    {
        var node = new JsonObject
        {
            ["units"] = "kg*mm^2",
            ["centralJx"] = Round(i.Central.Item1, 4),
            ["centralJy"] = Round(i.Central.Item2, 4),
            ["centralJz"] = Round(i.Central.Item3, 4),
            ["centralJxy"] = Round(i.CentralProducts.Item1, 4),
            ["centralJxz"] = Round(i.CentralProducts.Item2, 4),
            ["centralJyz"] = Round(i.CentralProducts.Item3, 4),
            ["aboutOriginJx"] = Round(i.AboutOrigin.Item1, 4),
            ["aboutOriginJy"] = Round(i.AboutOrigin.Item2, 4),
            ["aboutOriginJz"] = Round(i.AboutOrigin.Item3, 4),
            ["principalJ1"] = Round(i.Principal.Item1, 4),
            ["principalJ2"] = Round(i.Principal.Item2, 4),
            ["principalJ3"] = Round(i.Principal.Item3, 4),
            ["gyrationRadiusMm"] = Round(i.GyrationRadius, 4),
        };
        if (i.Axis1 is { } p1) node["principalAxis1"] = Vector(p1.Item1, p1.Item2, p1.Item3, 6);
        if (i.Axis2 is { } p2) node["principalAxis2"] = Vector(p2.Item1, p2.Item2, p2.Item3, 6);
        if (i.Axis3 is { } p3) node["principalAxis3"] = Vector(p3.Item1, p3.Item2, p3.Item3, 6);
        return node;
    }

    /// <summary>
    /// Three digits unless the caller passes digits; each coordinate goes through Round, so NaN
    /// becomes 0.
    /// </summary>
    private static JsonObject Vector(double x, double y, double z, int digits = 3) =>
        new()
        {
            ["x"] = Round(x, digits),
            ["y"] = Round(y, digits),
            ["z"] = Round(z, digits),
        };

    /// <summary>
    /// Groups keys by ordinal comparison and writes them in order of descending count, then by key.
    /// Example: line, circle, line, arc gives {line: 2, arc: 1, circle: 1}. Grouping means no key
    /// is assigned twice.
    /// </summary>
    private static JsonObject ByKey(IEnumerable<string> keys)
    {
        var node = new JsonObject();
        foreach (var g in keys.GroupBy(k => k, StringComparer.Ordinal)
                             .OrderByDescending(g => g.Count())
                             .ThenBy(g => g.Key, StringComparer.Ordinal))
            node[g.Key] = g.Count();
        return node;
    }

    // NaN и бесконечность не выдаются за измерение: вместо них 0.
    private static double Round(double value, int digits = 2)
    {
        // Math.Round rounds exact midpoints to even, and digits must be between 0 and 15 or
        // Math.Round throws.
        if (!double.IsFinite(value)) return 0.0;
        return Math.Round(value, digits);
    }

    // Выражение считается простым числом, только если оно разбирается в
    // инвариантном формате и равно значению переменной.
    private static bool IsPlainNumber(string expression, double value) =>
        double.TryParse(
            expression,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double parsed) && parsed == value;
}

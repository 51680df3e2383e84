namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Built-in base planes for sketches.
/// </summary>
public enum BasePlane
{
    XOY = 0,
    XOZ = 1,
    YOZ = 2
}

/// <summary>
/// Coordinate axis.
/// </summary>
public enum CoordinateAxis
{
    X = 0,
    Y = 1,
    Z = 2
}

/// <summary>
/// Simple parametric primitive kinds.
/// </summary>
public enum PrimitiveKind
{
    Block = 0,
    Cylinder = 1,
    Sphere = 2,
    Cone = 3
}

/// <summary>
/// How a primitive merges with the part.
/// </summary>
public enum PrimitiveResult
{
    NewBody = 0,
    Union = 1,
    Subtract = 2,
    Intersect = 3
}

/// <summary>
/// Left is 0, so an unset alignment reads as left-aligned.
/// </summary>
public enum TextAlign
{
    Left = 0,
    Center = 1,
    Right = 2
}

/// <summary>
/// Baseline is 0, so an unset vertical alignment reads as baseline rather than bottom.
/// </summary>
public enum TextVAlign
{
    Baseline = 0,
    Bottom = 1,
    Middle = 2,
    Top = 3
}

/// <summary>
/// Kinds of build handles.
/// </summary>
public enum BuildHandleKind
{
    Sketch = 0,
    Feature = 1
}

/// <summary>
/// Reference within a sketch.
/// </summary>
public enum SketchRef
{
    /// <summary>Absent (e.g. <c>ent2</c> unused by a single-entity dimension).</summary>
    None = 0,

    /// <summary>The sketch origin.</summary>
    Origin = 1,

    /// <summary>The sketch X axis.</summary>
    XAxis = 2,

    /// <summary>The sketch Y axis.</summary>
    YAxis = 3
}

/// <summary>
/// Kind of a sketch dimension or relation.
/// </summary>
public enum SketchDimensionKind
{
    /// <summary>
    /// Constraint kinds share this enum with measured dimensions, so not every member carries a
    /// numeric value.
    /// </summary>
    Length = 0,
    Horizontal = 1,
    Vertical = 2,
    Diameter = 3,
    Radius = 4,
    Angle = 5,
    Distance = 6,
    Coincident = 7,
    Tangent = 8,
    Symmetric = 9
}

/// <summary>
/// How a new sketch entity interacts with existing geometry.
/// </summary>
public enum SketchUpdateMode
{
    /// <summary>
    /// Replace is 0, so an unset mode replaces existing geometry instead of appending.
    /// </summary>
    Replace = 0,
    Append = 1
}

/// <summary>
/// Kind of a sketch entity.
/// </summary>
public enum SketchEntityKind
{
    /// <summary>
    /// Values are explicit, so a new member must take an unused number at the end.
    /// </summary>
    Line = 0,
    Circle = 1,
    Rectangle = 2,
    Arc = 3,
    Arc3Points = 4,
    Ellipse = 5,
    Polyline = 6,
    Polygon = 7,
    Spline = 8,
    Point = 9,
    Axis = 10,
    Text = 11
}

/// <summary>
/// Characteristic point of a sketch entity.
/// </summary>
public enum SketchPointKind
{
    Start = 0,
    End = 1,
    Center = 2,
    Curve = 3
}

/// <summary>
/// Constraint state of a sketch.
/// </summary>
public enum SketchConstraintState
{
    /// <summary>Fully constrained.</summary>
    Full = 0,

    /// <summary>Under-constrained.</summary>
    Under = 1,

    /// <summary>Over-constrained (redundant membership).</summary>
    Redundant = 2
}

// Второй экземпляр PatternKind: в сборку входит копия из PatternModeling.cs.
#if PATTERNKIND_SECOND_COPY
/// <summary>
/// Geometric kind of a pattern.
/// </summary>
public enum PatternKind
{
    /// <summary>Copies translated along a direction.</summary>
    Linear = 0,

    /// <summary>Copies rotated about an axis.</summary>
    Circular = 1,

    /// <summary>One mirror copy across a plane.</summary>
    Mirror = 2
}
#endif

/// <summary>
/// Which side of a thin feature's contour the offset applies to.
/// </summary>
public enum ThinSide
{
    /// <summary>
    /// Outward is 0 and is what an unset side resolves to.
    /// </summary>
    Outward = 0,
    Inward = 1,
    Both = 2
}

/// <summary>
/// Direction of an auxiliary axis.
/// </summary>
public enum AuxAxisKind
{
    /// <summary>
    /// Edge is the only member not tied to a coordinate axis.
    /// </summary>
    X = 0,
    Y = 1,
    Z = 2,
    Edge = 3
}

/// <summary>
/// Fillet or chamfer operation.
/// </summary>
public enum EdgeSizeOperation
{
    Fillet = 0,
    Chamfer = 1
}

/// <summary>
/// Placement kind of an inserted part fragment.
/// </summary>
public enum FragmentPlaceMode
{
    /// <summary>
    /// Copy is 0 and is what an unset placement resolves to.
    /// </summary>
    Copy = 0,
    Reference = 1,
    Local = 2,
    Explode = 3
}

/// <summary>
/// Outcome of mirroring a single source.
/// </summary>
public enum MirrorOutcome
{
    /// <summary>
    /// Mirrored is 0, so an unset outcome reads as success.
    /// </summary>
    Mirrored = 0,
    RolledBack = 1,
    LeftInPlace = 2,
    NotFound = 3
}

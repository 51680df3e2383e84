/*
 * Turns string codes for primitive shapes and operation modes into enums, maps those enums onto
 * KOMPAS API constants, and checks axis and size arguments before any KOMPAS call is made.
 * ParseKind and ParseResult first pass the input through EnumInput.Key, then switch on the
 * returned key, accepting synonyms such as box for block or cut for subtract. The To* methods
 * translate the parsed values into API constants. ValidateAxis and Validate throw
 * ArgumentException on bad combinations. The class holds no state.
 */
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Разбор стабильных строковых кодов конструктивных примитивов и валидация их размеров до вызовов КОМПАС.
/// </summary>
public static class Primitives
{
    /// <summary>Стабильный код примитива → <see cref="PrimitiveKind"/>. Принимает синонимы (box/block,…).</summary>
    public static PrimitiveKind ParseKind(string value) =>
        EnumInput.Key(value, "kind") switch
        {
            "block" or "box" => PrimitiveKind.Block,
            "cylinder" => PrimitiveKind.Cylinder,
            "sphere" => PrimitiveKind.Sphere,
            "cone" => PrimitiveKind.Cone,
            _ => throw new ArgumentException(
                $"Неизвестный примитив '{value}'. Допустимо: block | cylinder | sphere | cone.", nameof(value)),
        };

    /// <summary>Стабильный код режима операции → <see cref="PrimitiveResult"/>. Принимает синонимы.</summary>
    public static PrimitiveResult ParseResult(string value) =>
        EnumInput.Key(value, "result") switch
        {
            "new" or "newbody" or "new_body" or "" => PrimitiveResult.NewBody,
            "add" or "union" => PrimitiveResult.Union,
            "cut" or "subtract" => PrimitiveResult.Subtract,
            "intersect" => PrimitiveResult.Intersect,
            _ => throw new ArgumentException(
                $"Неизвестный режим '{value}'. Допустимо: new | union | subtract | intersect.", nameof(value)),
        };

    /// <summary>
    /// Any value outside the four named members falls back to ksOpNew instead of throwing, unlike
    /// the two kind mappings below.
    /// </summary>
    public static ksOperationResultEnum ToOperationResult(PrimitiveResult result) =>
        result switch
        {
            PrimitiveResult.NewBody => ksOperationResultEnum.ksOpNew,
            PrimitiveResult.Union => ksOperationResultEnum.ksOpUnion,
            PrimitiveResult.Subtract => ksOperationResultEnum.ksOpSubtract,
            PrimitiveResult.Intersect => ksOperationResultEnum.ksOpIntersect,
            _ => ksOperationResultEnum.ksOpNew,
        };

    /// <summary>
    /// An enum value outside the four defined kinds throws ArgumentOutOfRangeException rather than
    /// falling back to a default.
    /// </summary>
    public static ksObj3dTypeEnum ToObj3dType(PrimitiveKind kind) =>
        kind switch
        {
            PrimitiveKind.Block => ksObj3dTypeEnum.ko_E_BLOCK,
            PrimitiveKind.Cylinder => ksObj3dTypeEnum.ko_E_CYLINDER,
            PrimitiveKind.Sphere => ksObj3dTypeEnum.ko_E_SPHERE,
            PrimitiveKind.Cone => ksObj3dTypeEnum.ko_E_CONE,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный примитив."),
        };

    /// <summary>
    /// Mirrors ToObj3dType case for case, so a new PrimitiveKind needs a branch in both switches or
    /// it will throw here.
    /// </summary>
    public static Obj3dType ToTreeNodeType(PrimitiveKind kind) =>
        kind switch
        {
            PrimitiveKind.Block => Obj3dType.o3d_primitiveBlock,
            PrimitiveKind.Cylinder => Obj3dType.o3d_primitiveCylinder,
            PrimitiveKind.Sphere => Obj3dType.o3d_primitiveSphere,
            PrimitiveKind.Cone => Obj3dType.o3d_primitiveCone,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный примитив."),
        };

    /// <summary>Ось, отличная от <see cref="CoordinateAxis.Z"/>, применима только к цилиндру и конусу.</summary>
    public static void ValidateAxis(PrimitiveKind kind, CoordinateAxis axis)
    {
        // Z is accepted for every kind, including sphere and block, so callers can pass it without
        // checking the shape.
        if (axis == CoordinateAxis.Z)
        {
            return;
        }
        // Only cylinder and cone may take X or Y.
        if (kind == PrimitiveKind.Cylinder || kind == PrimitiveKind.Cone)
        {
            return;
        }
        // Only sphere or block reach this point. For example, block with axis X gets the message
        // saying that orientation comes from length, width and height.
        throw new ArgumentException(
            kind == PrimitiveKind.Sphere
                ? "kind=sphere: у сферы нет оси — параметр axis применим только к cylinder и cone."
                : "kind=block: ось задаётся размерами (length по X, width по Y, height по Z), а не параметром axis — он применим только к cylinder и cone.",
            nameof(axis));
    }

    /// <summary>Bounds-превалидация до вызова: каждый размер должен быть конечным числом &gt; 0.</summary>
    public static void Validate(
        PrimitiveKind kind,
        double? length, double? width, double? height, double? diameter)
    {
        // Each kind checks only its own dimensions. Extra arguments, such as a diameter passed for
        // a block, are ignored rather than rejected, and a kind outside these cases passes without
        // any check.
        switch (kind)
        {
            case PrimitiveKind.Block:
                Positive(length, nameof(length), kind);
                Positive(width, nameof(width), kind);
                Positive(height, nameof(height), kind);
                break;
            case PrimitiveKind.Cylinder:
            case PrimitiveKind.Cone:
                Positive(diameter, nameof(diameter), kind);
                Positive(height, nameof(height), kind);
                break;
            case PrimitiveKind.Sphere:
                // A sphere needs only a diameter, and any height is ignored.
                Positive(diameter, nameof(diameter), kind);
                break;
        }
    }

    /// <summary>
    /// A null value and a bad value get different messages, and the kind is lowercased into the
    /// message, e.g. Cone gives "kind=cone". Height 0 fails the &lt;= 0 test and NaN or infinity
    /// fails IsFinite. These exceptions carry no parameter name.
    /// </summary>
    private static void Positive(double? value, string name, PrimitiveKind kind)
    {
        if (!value.HasValue)
        {
            throw new ArgumentException($"kind={kind.ToString().ToLowerInvariant()} требует параметр {name}.");
        }
        if (!double.IsFinite(value.Value) || value.Value <= 0)
        {
            throw new ArgumentException($"kind={kind.ToString().ToLowerInvariant()}: {name} должен быть конечным числом > 0 (передано {value}).");
        }
    }
}

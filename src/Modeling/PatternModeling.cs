/*
 * Parses a pattern kind string and checks that the other arguments fit that kind, without touching
 * COM. Mirror requires a plane and rejects axis, count, step, and a true reverse or geometric.
 * Linear and circular reject any plane, need at least one source, and need axis, count and step
 * that are not null or blank. Linear also rejects reverse. The parsed kind is returned only when
 * every check passes.
 */
using System;
using System.Linq;
using Kompas.Mcp.Core.Interop;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>Дискриминатор вида массива: три разных примитива.</summary>
public enum PatternKind
{
    /// <summary><c>obj3d_typeMeshCopy</c> — линейный массив, параметры count/step/axis, реверса нет.</summary>
    Linear,
    /// <summary><c>obj3d_typeCircularCopy</c> — кольцевой массив, те же count/step, плюс <c>reverse</c>.</summary>
    Circular,
    /// <summary><c>obj3d_typeMirrorCopy</c> — зеркальная копия относительно плоскости <c>plane</c>.</summary>
    Mirror
}

/// <summary>
/// Разбор вида массива и проверка параметров по виду. Чистый, без COM.
/// </summary>
public static class PatternKinds
{
    /// <summary>Дискриминатор вида с проверкой инварианта источника и конфликтов параметров по виду.</summary>
    public static PatternKind Parse(string kind, int sources, string axis, object? count, object? step,
        string? plane, bool reverse = false, bool geometric = false)
    {
        // The key returned by EnumInput.Key must equal one of the three names exactly, or the call
        // throws and lists the allowed values.
        var k = EnumInput.Key(kind, nameof(kind)) switch
        {
            "linear" => PatternKind.Linear,
            "circular" => PatternKind.Circular,
            "mirror" => PatternKind.Mirror,
            _ => throw new ArgumentException($"Неизвестный kind '{kind}'. Допустимо: linear | circular | mirror.")
        };
        if (k == PatternKind.Mirror)
        {
            if (string.IsNullOrWhiteSpace(plane))
            {
                throw new ArgumentException("kind=mirror: нужна plane (XOY | XOZ | YOZ).");
            }
            // Reverse and geometric count as given only when true, because false is mapped to
            // null; axis, count and step count whenever they are not null, even as an empty
            // string.
            string foreign = Named(("axis", axis), ("count", count), ("step", step), ("reverse", reverse ? (object)true : null), ("geometric", geometric ? (object)true : null));
            if (foreign.Length > 0)
            {
                throw new ArgumentException($"kind=mirror не принимает {foreign}: это параметры linear/circular.");
            }
        }
        else
        {
            string name = k == PatternKind.Linear ? "linear" : "circular";
            // Plane is checked only for null, so even an empty string is rejected for linear and
            // circular.
            if (plane is not null)
            {
                throw new ArgumentException($"kind={name} не принимает plane: она нужна только mirror.");
            }
            // The source count is checked only here, so Parse does not check sources for mirror.
            if (sources == 0)
            {
                throw new ArgumentException($"kind={name}: нужны featureIds — хендлы копируемых операций.");
            }
            // For example, axis " " with count null and step 2 gives the message "не заданы axis,
            // count".
            string missing = Missing(("axis", axis), ("count", count), ("step", step));
            if (missing.Length > 0)
            {
                throw new ArgumentException($"kind={name}: не заданы {missing}.");
            }
            if (k == PatternKind.Linear && reverse)
            {
                throw new ArgumentException("kind=linear не принимает reverse: обратное вращение — только у circular.");
            }
        }
        return k;
    }

    /// <summary>
    /// Joins with ", " the names whose values are not null.
    /// </summary>
    private static string Named(params (string, object?)[] values) =>
        string.Join(", ", values.Where(v => v.Item2 is not null).Select(v => v.Item1));

    /// <summary>
    /// Joins the names whose values are null or strings that are empty after Trim.
    /// </summary>
    private static string Missing(params (string, object?)[] values) =>
        string.Join(", ", values.Where(v => v.Item2 is null || (v.Item2 is string s && s.Trim().Length == 0)).Select(v => v.Item1));
}

using System.Globalization;

namespace Kompas.Mcp.Core.Embodiments;

/// <summary>
/// The state of a model's embodiments after an operation on them: the full list,
/// the current one, and what was selected, added, deleted or renamed.
/// </summary>
public sealed record EmbodimentChange
{
    private readonly IReadOnlyList<EmbodimentInfo> embodiments;

    /// <summary>Everything the document offers.</summary>
    public required IReadOnlyList<EmbodimentInfo> Embodiments
    {
        get => embodiments;
        init => embodiments = value;
    }

    /// <summary>The embodiment the body section now shows.</summary>
    public EmbodimentInfo Current { get; init; } = null!;

    /// <summary>The embodiment that was current before — <c>null</c> when the select changed nothing.</summary>
    public EmbodimentInfo? Previous { get; init; }

    /// <summary>The embodiment just copied in — <c>null</c> when nothing was added.</summary>
    public EmbodimentInfo? Added { get; init; }

    /// <summary>The embodiment just deleted — <c>null</c> when nothing was deleted.</summary>
    public EmbodimentInfo? Deleted { get; init; }

    /// <summary>The embodiment that was renamed — <c>null</c> otherwise.</summary>
    public EmbodimentInfo? Renamed { get; init; }

    /// <summary>True when the wanted embodiment was already the current one and nothing changed.</summary>
    public bool AlreadyCurrent { get; init; }
}

/// <summary>
/// Resolves a caller-supplied name to one embodiment from a table's variant list.
/// </summary>
/// <remarks>
/// An assembly of identical parts names a copy by its marking, which repeats
/// (<c>200.2084C[2]</c>, <c>[3]</c> and <c>[4]</c> have the same text), so the
/// text alone cannot say which copy is meant. <see cref="EmbodimentInfo.Index"/>
/// is the address that does not repeat, and is the one every answer carries —
/// this type takes it in exactly that.
/// </remarks>
public static class EmbodimentTarget
{
    /// <summary>
    /// The embodiment a <paramref name="target"/> names.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A <paramref name="target"/> is matched in this order: exactly against a
    /// marking, full marking or variant name; then, if it is plain digits, as a
    /// document index; otherwise against the same texts ignoring case.
    /// </para>
    /// <para>
    /// Text must match exactly before it is matched loosely: asked with
    /// <c>200.2084c[2]</c> while its sheet already shows <c>200.2084C[2]</c>,
    /// the exact match wins over any case-insensitive one.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// Nothing is named by <paramref name="target"/>, or several things are —
    /// and either way the message spells out what the document does offer.
    /// </exception>
    public static EmbodimentInfo Resolve(IReadOnlyList<EmbodimentInfo> list, string target)
    {
        ArgumentNullException.ThrowIfNull(list);

        if (list.Count == 0)
        {
            throw new ArgumentException("У модели нет исполнений.");
        }

        if (string.IsNullOrWhiteSpace(target))
        {
            throw new ArgumentException("Не указано исполнение. " + Available(list));
        }

        // Surrounding spaces are dropped here because NumberStyles.None below rejects them, so " 3
        // " still counts as index 3 while "+3", "-3" and "3.0" are never indices.
        var probe = target.Trim();

        // Exact text is tried first, so an embodiment whose marking is all digits is found by that
        // marking before the same digits are read as an index.
        var matches = Match(list, probe, StringComparison.Ordinal);

        // Plain digits are read as an index only when no marking or name matched them exactly, and
        // this runs before the case-insensitive pass.
        if (matches.Count == 0
            && int.TryParse(probe, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            // A number that is not the index of any embodiment is reported as
            // such rather than being tried again as a marking.
            return list.FirstOrDefault(e => e.Index == index)
                ?? throw new ArgumentException($"Исполнения с индексом {index} нет. {Available(list)}");
        }

        if (matches.Count == 0)
        {
            matches = Match(list, probe, StringComparison.OrdinalIgnoreCase);
        }

        // An embodiment matching on several of its texts still counts once. Several matches means
        // repeated markings, which only an index can tell apart.
        return matches.Count switch
        {
            1 => matches[0],
            0 => throw new ArgumentException($"Исполнение «{probe}» не найдено. {Available(list)}"),

            _ => throw new ArgumentException(
                $"Под «{probe}» подходит {matches.Count} исполнений " +
                $"(индексы {string.Join(", ", matches.Select(e => e.Index))}) — укажите индекс."
            ),
        };
    }

    /// <summary>
    /// Looks up the embodiment's own Index, not its position in the list, and never falls back to
    /// matching text.
    /// </summary>
    public static EmbodimentInfo ByIndex(IReadOnlyList<EmbodimentInfo> list, int index)
    {
        ArgumentNullException.ThrowIfNull(list);

        if (list.Count == 0)
        {
            throw new ArgumentException("У модели нет исполнений.");
        }

        return list.FirstOrDefault(e => e.Index == index)
            ?? throw new ArgumentException($"Исполнения с индексом {index} нет. {Available(list)}");
    }

    /// <summary>
    /// The name to ask for an embodiment by: its variant name when it is a
    /// named variant, otherwise its marking.
    /// </summary>
    public static string Address(EmbodimentInfo e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // A variant without a name is addressed by its marking. When copies share that marking,
        // Resolve reports several matches for it.
        return e.IsVariant && !string.IsNullOrEmpty(e.VariantName)
            ? e.VariantName
            : e.Marking;
    }

    /// <summary>
    /// True when a marking the task asserted differs from the one KOMPAS actually shows.
    /// </summary>
    /// <remarks>
    /// Compared case-sensitively against <see cref="EmbodimentInfo.FullMarking"/>;
    /// an empty marking on either side contradicts nothing.
    /// </remarks>
    public static bool MarkingContradicts(string actualMarking, EmbodimentInfo wanted)
    {
        ArgumentNullException.ThrowIfNull(wanted);

        // A null actual marking counts as empty, so it never contradicts.
        return !string.IsNullOrEmpty(actualMarking)
               && !string.IsNullOrEmpty(wanted.FullMarking)
               && !string.Equals(actualMarking, wanted.FullMarking, StringComparison.Ordinal);
    }

    /// <summary>
    /// The list of what is there, indexed, with the current one flagged — the tail
    /// of every error here, so a wrong name is corrected by reading it and not by
    /// listing the document separately.
    /// </summary>
    public static string Available(IReadOnlyList<EmbodimentInfo> list)
    {
        ArgumentNullException.ThrowIfNull(list);

        if (list.Count == 0)
        {
            return "У модели нет исполнений.";
        }

        var parts = list.Select(e =>
        {
            var label = Label(e);
            // For example "2=200.2084C[2] (текущее)" for the current one and "3=200.2084C[2]" for
            // a copy.
            return e.IsCurrent ? $"{e.Index}={label} (текущее)" : $"{e.Index}={label}";
        });

        return "Есть: " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// What the embodiment is called in prose: its variant name, or its marking,
    /// or its full marking, or the bare section.
    /// </summary>
    public static string Label(EmbodimentInfo e)
    {
        ArgumentNullException.ThrowIfNull(e);

        if (e.IsVariant && !string.IsNullOrEmpty(e.VariantName))
        {
            return $"вариант «{e.VariantName}»";
        }

        // Falls back in order to marking, then full marking, then "базовое" when both are empty.
        return !string.IsNullOrEmpty(e.Marking)
            ? e.Marking
            : string.IsNullOrEmpty(e.FullMarking) ? "базовое" : e.FullMarking;
    }

    private static List<EmbodimentInfo> Match(
        IReadOnlyList<EmbodimentInfo> list,
        string probe,
        StringComparison comparison)
    {
        return list.Where(e =>
                Same(e.Marking, probe, comparison)
                || Same(e.FullMarking, probe, comparison)
                || Same(e.VariantName, probe, comparison)
            )
            .ToList();
    }

    private static bool Same(string value, string probe, StringComparison comparison)
    {
        // An empty field never matches, so embodiments without a marking or variant name are not
        // matched through it.
        return !string.IsNullOrEmpty(value) && string.Equals(value, probe, comparison);
    }
}

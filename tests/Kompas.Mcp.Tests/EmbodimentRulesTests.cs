/*
 * Checks the embodiment rules that run without the CAD system. EmbodimentTarget turns a user's
 * target text into one row of the list, or into an ArgumentException that lists what exists.
 * EmbodimentFileName builds per-embodiment export names and uses a shared set of names already
 * handed out.
 */
using Kompas.Mcp.Core.Embodiments;

namespace Kompas.Mcp.Tests;

/// <summary>Правила исполнений без КОМПАС: какое исполнение названо и как называются файлы по исполнениям.</summary>
public sealed class EmbodimentRulesTests
{
    /// <summary>
    /// The rows clash on purpose so each lookup rule has a case to settle. Rows 1 and 2 share the
    /// marking "-01", rows 4 and 5 differ only in letter case, and row 3's marking "7" also looks
    /// like an index.
    /// </summary>
    private static readonly IReadOnlyList<EmbodimentInfo> List =
    [
        Row(0, "АБВ.001", "АБВ.001", current: true),
        Row(1, "-01", "АБВ.001-01"),
        Row(2, "-01", "АБВ.001-01", variant: "Лёгкий"),
        Row(3, "7", "АБВ.0017"),
        Row(4, "-A", "АБВ.001-A"),
        Row(5, "-a", "АБВ.001-a"),
    ];

    /// <summary>
    /// IsVariant follows from a non-empty variant name, so only row 2 of the list is a variant and
    /// can be addressed by its name.
    /// </summary>
    private static EmbodimentInfo Row(int index, string marking, string full, bool current = false, string variant = "") => new()
    {
        Index = index, Marking = marking, FullMarking = full, IsCurrent = current,
        IsVariant = variant.Length > 0, VariantName = variant, Mirrored = false,
    };

    /// <summary>
    /// Traced against the list: "АБВ.001-A" matches row 4 exactly rather than row 5. " лёгкий " is
    /// trimmed and matches row 2's variant name ignoring case. "7" matches row 3's marking. "1"
    /// matches no marking and falls back to index 1. "-a" matches row 5 exactly. "абв.001" matches
    /// row 0 only when case is ignored.
    /// </summary>
    [Theory]
    [InlineData("АБВ.001-A", 4)]
    [InlineData(" лёгкий ", 2)]
    [InlineData("7", 3)]
    [InlineData("1", 1)]
    [InlineData("-a", 5)]
    [InlineData("абв.001", 0)]
    public void TargetIsResolvedExactlyThenAsIndexThenIgnoringCase(string target, int index) =>
        Assert.Equal(index, EmbodimentTarget.Resolve(List, target).Index);

    /// <summary>
    /// Only the start of each message is compared. "-01" hits rows 1 and 2, so the user must pick
    /// an index. "9" is numeric but past the last index 5. Whitespace alone counts as no target at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("-01", "Под «-01» подходит 2 исполнений (индексы 1, 2) — укажите индекс.")]
    [InlineData("9", "Исполнения с индексом 9 нет. Есть: 0=АБВ.001 (текущее), 1=-01, 2=вариант «Лёгкий», 3=7, 4=-A, 5=-a.")]
    [InlineData("-99", "Исполнение «-99» не найдено. Есть: 0=АБВ.001 (текущее)")]
    [InlineData(" ", "Не указано исполнение. Есть:")]
    public void UnresolvedTargetSaysWhatThereIs(string target, string message) =>
        Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => EmbodimentTarget.Resolve(List, target)).Message);

    [Fact]
    public void IndexAddressesTheRowAndEmptyModelHasNone()
    {
        Assert.Equal("вариант «Лёгкий»", EmbodimentTarget.Label(EmbodimentTarget.ByIndex(List, 2)));
        Assert.Equal("Лёгкий", EmbodimentTarget.Address(List[2]));
        // An empty list fails before any matching is tried, with its own message.
        Assert.Equal("У модели нет исполнений.", Assert.Throws<ArgumentException>(() => EmbodimentTarget.Resolve([], "x")).Message);
        // A row with an empty marking and no variant name is labelled "базовое".
        Assert.Equal("базовое", EmbodimentTarget.Label(Row(0, "", "")));
        // A marking given next to row 1 that differs from its full marking "АБВ.001-01" counts as
        // a contradiction, while an empty marking never does.
        Assert.True(EmbodimentTarget.MarkingContradicts("АБВ.001", List[1]));
        Assert.False(EmbodimentTarget.MarkingContradicts("", List[1]));
    }

    [Fact]
    public void ExportFileNamesCarryTheEmbodimentOnce()
    {
        // One set is shared by all calls below, so names handed out earlier affect later ones.
        var used = new HashSet<string>();
        var dir = Path.Combine("out", "parts");
        // The directory part of the source path is kept and the marking is appended after an
        // underscore before the extension.
        Assert.Equal(Path.Combine(dir, "bolt_АБВ.001.step"), EmbodimentFileName.ForEmbodiment(Path.Combine(dir, "bolt.step"), List[0], used));
        Assert.Equal("bolt_-01.m3d", EmbodimentFileName.ForEmbodiment("bolt.m3d", List[1], used));
        Assert.Equal("bolt_Лёгкий.m3d", EmbodimentFileName.ForEmbodiment("bolt.m3d", List[2], used));
        // Row 7 also has marking "-01", whose name row 1 already used, so its index is appended to
        // keep the name distinct.
        Assert.Equal("bolt_-01_7.m3d", EmbodimentFileName.ForEmbodiment("bolt.m3d", Row(7, "-01", "x"), used));
        // The expected result drops the leading underscore and trailing ": " and turns "/" into
        // "_", leaving "A_B".
        Assert.Equal("bolt_A_B.m3d", EmbodimentFileName.ForEmbodiment("bolt.m3d", Row(8, "_A/B: ", "x"), used));
        // A marking of only "/" leaves nothing usable, so the name falls back to "#" plus the row
        // index.
        Assert.Equal("bolt_#9.m3d", EmbodimentFileName.ForEmbodiment("bolt.m3d", Row(9, "/", "x"), used));
    }
}

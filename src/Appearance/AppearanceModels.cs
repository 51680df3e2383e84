namespace Kompas.Mcp.Core.Appearance;

/// <param name="Color">Цвет объекта (COLORREF).</param>
/// <param name="Opacity">Непрозрачность от 0 (прозрачно) до 1 (непрозрачно).</param>
/// <param name="Optics">Оптические свойства объекта.</param>
/// <param name="UseColor"><c>use</c> того слоя, из которого взят <see cref="Color"/>.</param>
public sealed record AppearanceState(
    int Color,
    double Opacity,
    AppearanceOptics Optics,
    int UseColor)
{
    /// <summary>
    /// Текстура объекта.
    /// </summary>
    public TextureState Texture { get; init; }

    /// <summary>
    /// Свой ли у объекта цвет: <c>use</c> слоя равен нулю.
    /// </summary>
    public bool Own => UseColor == 0;

    /// <summary>
    /// Есть ли оптика: оба коэффициента неотрицательны.
    /// </summary>
    public bool HasOptics =>
        Optics.Ambient >= 0 && Optics.Specularity >= 0;

    /// <summary>
    /// Отделка, которой соответствует эта оптика, или <c>null</c>, если
    /// ни одна не подходит в пределах допуска.
    /// </summary>
    public AppearanceFinish? Finish
    {
        // Checks every finish value on each read, so the result is never cached and follows the
        // current Optics.
        get
        {
            foreach (AppearanceFinish candidate in Enum.GetValues<AppearanceFinish>())
            {
                // The expected optics are built from the current Optics, so For can carry over
                // coefficients the finish does not fix; only Specularity and Shininess decide the
                // match.
                AppearanceOptics expected = AppearanceOptics.For(candidate, Optics);
                // Both differences must be under 0.02: a specularity of 0.51 matches an expected
                // 0.50, but 0.53 does not. The first finish in enum order that fits wins, even if
                // a later one is closer.
                if (Math.Abs(expected.Specularity - Optics.Specularity) < FinishTolerance &&
                    Math.Abs(expected.Shininess - Optics.Shininess) < FinishTolerance)
                    return candidate;
            }
            // Neither an empty enum nor optics far from every finish throws; both come back as
            // null.
            return null;
        }
    }

    /// <summary>
    /// Допуск при сравнении оптики с именованной отделкой.
    /// </summary>
    private const double FinishTolerance = 0.02;
}

/// <param name="Target">Объект, вид которого заменён.</param>
/// <param name="Before">Состояние, считанное до замены.</param>
/// <param name="After">Состояние, считанное после записи.</param>
public sealed record AppearanceChange(string Target, AppearanceState Before, AppearanceState After);

/// <param name="Request">Запрос, как он был принят.</param>
/// <param name="Changes">Выполненные замены.</param>
public sealed record AppearanceResult(
    AppearanceRequest Request,
    IReadOnlyList<AppearanceChange> Changes);

/// <param name="Index">Порядковый номер объекта в своей группе.</param>
/// <param name="Name">Имя объекта.</param>
/// <param name="State">Состояние вида объекта.</param>
public sealed record AppearanceItem(
    int Index,
    string Name,
    AppearanceState State);

/// <summary>
/// The item lists start as empty arrays rather than null, so callers can iterate them without
/// checking.
/// </summary>
public sealed record ModelAppearance
{
    public ModelAppearance() { }

    public required bool IsAssembly { get; init; }

    public AppearanceState Part { get; init; }

    public IReadOnlyList<AppearanceItem> Bodies { get; init; } =
        Array.Empty<AppearanceItem>();

    public IReadOnlyList<AppearanceItem> Features { get; init; } =
        Array.Empty<AppearanceItem>();
    public IReadOnlyList<AppearanceItem> Faces { get; init; } =
        Array.Empty<AppearanceItem>();

    public IReadOnlyList<AppearanceItem> Components { get; init; } =
        Array.Empty<AppearanceItem>();

    /// <summary>
    /// Stored apart from Faces, so it can differ from Faces.Count.
    /// </summary>
    public int FaceCount { get; init; }

    public int Unreadable { get; init; }

    public int DocumentRef { get; init; }
}

/// <param name="Items">Описание прозрачных граней в порядке обхода.</param>
/// <param name="Unreadable">Число граней, вид которых не прочитался.</param>
/// <param name="DocumentRef">Ссылка на документ.</param>
public sealed record TranslucentReport(
    IReadOnlyList<string> Items,
    int Unreadable,
    int DocumentRef);

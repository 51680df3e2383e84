using KompasAPI7;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>One circular object of a drawing view, addressable by <c>Kind[Index]</c> — the
/// same address <c>describe_drawing</c> prints (<c>circle[0]</c>, <c>arc[2]</c>).
/// Position + radius is not an identity: coincident but distinct objects can exist, so
/// <see cref="Index"/> is the per-kind position kept alongside the geometry.</summary>
public sealed record CircleCandidate(double Xc, double Yc, double Radius, string Kind = CircleCandidate.CircleKind, int Index = 0)
{
    /// <summary>Kind token for a full <c>Circle2D</c>.</summary>
    public const string CircleKind = "circle";
    /// <summary>Kind token for an <c>Arc2D</c>.</summary>
    public const string ArcKind = "arc";

    /// <summary>Human name for refusal text.</summary>
    public string Label => Kind == ArcKind ? "дуга" : "окружность";

    /// <summary>The address this object prints as — the <c>objectKind</c> +
    /// <c>objectIndex</c> an agent passes back.</summary>
    public string Address => $"{Kind}[{Index}]";
}

/// <summary>
/// Every selection path here returns a position in the candidates list or throws. None of them
/// falls back to a nearest guess.
/// </summary>
public static class CircularObjectMatch
{
    /// <summary>Multiple of the tolerance within which a non-matching circular object still
    /// counts as "near" for the refusal message.</summary>
    private const double HintReach = 5.0;

    /// <summary>
    /// Built from the kind constants, so the list in refusal text stays in step with what
    /// NormalizeKind accepts.
    /// </summary>
    public static string KnownKinds => $"{CircleCandidate.CircleKind} | {CircleCandidate.ArcKind}";

    /// <summary>Matches by position and radius within <paramref name="tol"/>. No match and more
    /// than one match are both refused; an ambiguity is reported with every candidate's
    /// address and never broken by a guess.</summary>
    public static int SelectMatchIndex(IReadOnlyList<CircleCandidate> candidates, double keyX, double keyY, double keyR, double tol)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var matches = new List<int>();
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            double dx = c.Xc - keyX, dy = c.Yc - keyY;
            // Both limits are inclusive and share one tolerance. With tol 0.1, a centre at (10.06,
            // 10) matches a key at (10, 10) only if its radius is also within 0.1 of keyR.
            if (Math.Sqrt(dx * dx + dy * dy) <= tol && Math.Abs(c.Radius - keyR) <= tol)
                matches.Add(i);
        }
        // The returned value is the position in candidates, not the candidate's per-kind Index.
        return matches.Count switch
        {
            0 => throw new InvalidOperationException(
                $"Круглый объект не найден рядом с ({keyX},{keyY}) R≈{keyR} (допуск {tol} мм). " +
                Hint(candidates, keyX, keyY, tol) +
                "Проверьте координаты/радиус и наличие окружности или дуги на этом виде."),
            1 => matches[0],
            _ => throw new InvalidOperationException(
                $"Неоднозначный выбор у ({keyX},{keyY}) R≈{keyR}: подходит {matches.Count} — " +
                string.Join(", ", matches.Select(i => candidates[i].Address)) + ". " +
                "Это норма для окружности, разрезанной соседней геометрией. " +
                "Выберите нужный объект адресом: objectKind + objectIndex " +
                "(тот же адрес печатает describe_drawing)."),
        };
    }

    /// <summary>Selection by address — <c>objectKind</c> (<c>"circle"</c> | <c>"arc"</c>) +
    /// <c>objectIndex</c>, the per-kind position inside the view's objects.
    /// <para>Unknown kind throws; an out-of-range index states how many objects of that kind
    /// actually exist on the view, so the caller knows what the address can be.</para></summary>
    public static int SelectByAddress(IReadOnlyList<CircleCandidate> candidates, string kind, int index)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // The kind is checked before the index, so an unknown kind is refused even when the index
        // is also bad.
        string normalized = NormalizeKind(kind);
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(index), "objectIndex должен быть ≥ 0.");
        // Returns the list position of the first candidate with this kind and Index.
        for (int i = 0; i < candidates.Count; i++)
            if (candidates[i].Kind == normalized && candidates[i].Index == index)
                return i;
        // The message gives the range from the count of that kind. With 3 arcs it offers 0..2, and
        // with none it points to describe_drawing instead.
        int available = candidates.Count(c => c.Kind == normalized);
        throw new ArgumentOutOfRangeException(nameof(index),
            $"На виде объектов типа {normalized}: {available}. " +
            (available == 0
                ? "Привязать размер не к чему — посмотрите describe_drawing(kind=circle|arc, viewNumber=…)."
                : $"Допустимый objectIndex 0..{available - 1}."));
    }

    /// <summary>The address contract in one place, with no COM in it.
    /// <list type="bullet"><item><term>index absent (negative), kind absent</term><description>returns
    /// <c>null</c>; selection falls back to position + radius.</description></item>
    /// <item><term>kind present, index absent</term><description>refused.</description></item>
    /// <item><term>index present</term><description>kind normalized (absent kind means circle) +
    /// index returned.</description></item></list></summary>
    public static (string Kind, int Index)? ParseAddressInput(string? kind, int index)
    {
        bool hasKind = !string.IsNullOrWhiteSpace(kind);
        // A negative index means "no address given". Kind alone is refused so a half-address is
        // never silently ignored.
        if (index < 0)
            return hasKind
                ? throw new ArgumentException(
                    $"objectKind='{kind}' задан без objectIndex. Укажите objectIndex ≥ 0 (индекс из describe_drawing) " +
                    "либо уберите objectKind.", nameof(index))
                : default(ValueTuple<string, int>?);
        // A blank kind becomes circle here, and an unknown kind throws from NormalizeKind.
        return (NormalizeKind(kind), index);
    }

    /// <summary>Kind token normalized and validated. English and Russian tokens are accepted,
    /// an empty token means a circle; an unknown token stays in the refusal so the caller
    /// sees what was actually asked for.</summary>
    public static string NormalizeKind(string? kind) =>
        (kind ?? "").Trim().ToLowerInvariant() switch
        {
            ""       or "circle" or "окружность" => CircleCandidate.CircleKind,
            "arc"    or "дуга"                   => CircleCandidate.ArcKind,
            var k    => throw new ArgumentException(
                $"Неизвестный тип объекта привязки '{kind}'. Допустимо: {KnownKinds}.", nameof(kind)),
        };

    /// <summary>Hint for a refusal: up to three circular objects near the request, closest
    /// first, each with the address an agent passes back to select it by.</summary>
    private static string Hint(IReadOnlyList<CircleCandidate> candidates, double keyX, double keyY, double tol)
    {
        // Only centre distance is used, so candidates of any radius appear. With tol 0.1 the reach
        // is 0.5 mm.
        var near = candidates
            .Select(c => (C: c, D: Math.Sqrt((c.Xc - keyX) * (c.Xc - keyX) + (c.Yc - keyY) * (c.Yc - keyY))))
            .Where(p => p.D <= tol * HintReach)
            .OrderBy(p => p.D)
            .Take(3)
            .Select(p => $"{p.C.Label} {p.C.Address}"
                       + $" R{p.C.Radius:0.###} в ({p.C.Xc:0.###},{p.C.Yc:0.###})")
            .ToList();
        // The trailing space keeps the hint apart from the next sentence. No near objects adds
        // nothing to the message.
        return near.Count == 0 ? "" : "Рядом: " + string.Join("; ", near) + ". ";
    }
}

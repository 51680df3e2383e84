namespace Kompas.Mcp.Core.Appearance;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Запрос на перекраску — уже разобранный, но ещё не проверенный по документу.</summary>
/// <remarks>
/// Разбор текста (<see cref="Parse"/>) делается без живого КОМПАСа: «какого типа цель»,
/// «годится ли цвет» и «не сочетаны ли несовместимые способы адресации» — вопросы, на которые
/// отвечает само тело запроса.
/// </remarks>
public sealed record AppearanceRequest
{
    /// <summary>На что красят: деталь целиком, тело, грань, операцию или компонент.</summary>
    public required AppearanceTarget Target { get; init; }

    /// <summary>Индексы адресуемых объектов — пусто для <see cref="AppearanceTarget.Part"/>.</summary>
    public IReadOnlyList<int> Indices { get; init; } = Array.Empty<int>();

    /// <summary>Хендлы операций в дереве (<c>op_…</c>) — для target=<see cref="AppearanceTarget.Feature"/>.</summary>
    public IReadOnlyList<string> Handles { get; init; } = Array.Empty<string>();

    /// <summary>Цвет; <c>null</c> — не меняется.</summary>
    public int? Color { get; init; }

    /// <summary>Непрозрачность (<c>(0; 1]</c>); <c>null</c> — не меняется.</summary>
    public double? Opacity { get; init; }

    /// <summary>Отделка поверхности; <c>null</c> — не меняется.</summary>
    public AppearanceFinish? Finish { get; init; }

    /// <summary>Снимает собственный вид с адресованных объектов.</summary>
    public bool Reset { get; init; }

    /// <summary>Процедурная текстура поверхности; <c>null</c> — не меняется.</summary>
    public TextureRequest? Texture { get; init; }

    /// <summary>Вырез по карте наложения; <c>null</c> — не меняется.</summary>
    public CutoutRequest? Cutout { get; init; }

    /// <summary>Положение и поворот карт на поверхности; <c>null</c> — не меняются.</summary>
    public TextureLayout? Layout { get; init; }

    /// <summary>Меняет ли запрос карты — текстуру, вырез или их раскладку.</summary>
    public bool TouchesMaps => Texture != null || Cutout != null || Layout != null;

    /// <summary>Разбирает аргументы инструмента. Бросает <see cref="ArgumentException"/> — ошибкой
    /// входа, читаемой LLM-клиенткой без обращения к документу.</summary>
    /// <param name="target">Тип цели — <c>part</c> | <c>body</c> | <c>face</c> | <c>feature</c> | <c>component</c>, без учёта регистра.</param>
    /// <param name="indices">Индексы тел/граней/операций/компонентов, <see cref="AppearanceTarget"/>.</param>
    /// <param name="handles">Хендлы операций (<c>op_…</c>) — альтернативная адресация для <see cref="AppearanceTarget.Feature"/>.</param>
    /// <param name="color">Цвет строкой — см. <see cref="AppearanceColor.Parse"/>.</param>
    /// <param name="opacity"><c>1</c> — сплошное, меньше — прозрачнее; ноль недопустим.</param>
    /// <param name="finish">См. <see cref="ParseFinish"/>.</param>
    /// <param name="reset">Вернуть наследуемый вид вместо явного цвета.</param>
    /// <param name="texture">Процедурная текстура поверхности (см. <see cref="AppearanceTextures"/>).</param>
    /// <param name="textureSize">Масштаб повтора карт; <c>null</c> — по умолчанию.</param>
    /// <param name="textureLibrary">Библиотека рисунков для текстуры и выреза.</param>
    /// <param name="cutout">Вырез по карте наложения.</param>
    /// <param name="textureOffset">Смещение рисунка на поверхности; <c>null</c> — без смещения.</param>
    /// <param name="textureAngle">Поворот рисунка; <c>null</c> — без поворота.</param>
    public static AppearanceRequest Parse(
        string target,
        IReadOnlyList<int>? indices,
        IReadOnlyList<string>? handles,
        string? color,
        double? opacity,
        string? finish,
        bool reset,
        string? texture = null,
        double? textureSize = null,
        string? textureLibrary = null,
        string? cutout = null,
        IReadOnlyList<double>? textureOffset = null,
        double? textureAngle = null)
    {
        var parsed = ParseTarget(target);
        // Duplicates are removed before validation and before Count, so indices [2, 2, 5] address
        // two objects and Count gives 2.
        var distinctIndices = (indices ?? Array.Empty<int>()).Distinct().ToArray();
        // Handles are deduplicated with ordinal comparison, so "op_A" and "op_a" stay as two
        // distinct handles.
        var distinctHandles = (handles ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();

        // Negative indices are rejected for every target, including part, so this message takes
        // priority over the target-specific ones below.
        if (distinctIndices.Any(i => i < 0))
            throw new ArgumentException("Индексы не могут быть отрицательными.", nameof(indices));

        if (parsed == AppearanceTarget.Part)
        {
            // Деталь целиком адресуется без индексов и хендлов.
            if (distinctIndices.Length > 0 || distinctHandles.Length > 0)
                throw new ArgumentException(
                    "target=part красит деталь целиком — indices и ids здесь не нужны. "
                    + "Для тела, грани или операции задайте target=body|face|feature.",
                    nameof(target));
        }
        else if (parsed == AppearanceTarget.Feature)
        {
            // Операцию адресуют либо индексом узла дерева, либо хендлом — смешивать нельзя.
            var bothGiven = distinctIndices.Length > 0 && distinctHandles.Length > 0;
            // Mixing is checked before emptiness, so supplying both kinds of address reports the
            // mixing error first.
            if (bothGiven)
                throw new ArgumentException(
                    "Смешивать адресацию нельзя: операции задаются либо хендлами ids, либо "
                    + "индексами узлов дерева indices. Сделайте два вызова.",
                    nameof(indices));
            // A feature needs at least one address of either kind; the error is tagged "ids"
            // because handles are the first choice offered.
            if (distinctIndices.Length == 0 && distinctHandles.Length == 0)
                throw new ArgumentException(
                    "target=feature: передайте хендлы операций в ids (\u00abop_…\u00bb) либо индексы "
                    + "узлов describe_model(sections=tree) в indices.",
                    "ids");
        }
        else
        {
            // For body, face and component, handles are refused before the empty-indices check, so
            // a call with only ids reports the handle error rather than missing indices.
            if (distinctHandles.Length > 0)
                throw new ArgumentException(
                    "ids (хендлы) адресуют только операции, а target="
                        + parsed.ToString().ToLowerInvariant()
                        + " задаётся индексами indices.",
                    "ids");
            // After the check above, these targets always carry at least one index; Count for them
            // is then just the index count.
            if (distinctIndices.Length == 0)
                throw new ArgumentException(
                    $"target={parsed.ToString().ToLowerInvariant()}: передайте indices — "
                    + IndexSource(parsed) + ".",
                    nameof(indices));
        }

        // Finish and colour are parsed only after addressing passes, so addressing errors are
        // reported before value errors.
        var parsedFinish = ParseFinish(finish);
        // A null colour means "leave unchanged"; a non-null string that fails parsing throws
        // instead of being treated as absent.
        var parsedColor = color is not null ? AppearanceColor.Parse(color, nameof(color)) : (int?)null;

        if (opacity is { } o)
        {
            // The NaN check is explicit because every comparison with NaN is false, so without it
            // NaN would slip past both bounds. Zero is excluded, so 0.0001 passes and 0 fails; 1
            // is the upper inclusive bound.
            if (double.IsNaN(o) || o <= 0 || o > 1)
                throw new ArgumentException(
                    $"opacity={o} вне (0; 1]: 1 — сплошное, 0.3 — заметно прозрачное. "
                    + "Ноль сделал бы объект невидимым — для этого цвет не нужен.",
                    nameof(opacity));
        }

        var textureIsNone = AppearanceTextures.IsNone(texture);
        var cutoutIsNone = AppearanceTextures.IsNone(cutout);

        // Layout parameters only make sense alongside maps laid down by this same call; a texture
        // or cutout of "none" counts as absent here, so size, offset or angle with only "none"
        // values is rejected.
        if ((textureSize is not null || textureOffset is not null || textureAngle is not null)
            && (texture is null || textureIsNone)
            && (cutout is null || cutoutIsNone))
            throw new ArgumentException(
                "textureSize, textureOffset и textureAngle задаются вместе с texture или cutout (не none) —"
                + " они раскладывают именно те карты, что кладёт этот вызов. Повернуть уже наложенное —"
                + " повторите и texture, и cutout, если он есть, иначе окна разойдутся с рисунком."
                + (reset ? " С reset=true карты не задаются вовсе — это два разных вызова." : ""),
                textureAngle is not null ? nameof(textureAngle)
                    : textureOffset is not null ? nameof(textureOffset)
                    : nameof(textureSize));

        // A "none" texture removes the map, so its size is dropped rather than passed on; the same
        // rule applies to the cutout below.
        TextureRequest? resolvedTexture = texture is not null
            ? AppearanceTextures.Resolve(texture, textureIsNone ? null : textureSize, textureLibrary)
            : null;

        CutoutRequest? resolvedCutout = cutout is not null
            ? AppearanceTextures.ResolveCutout(cutout, cutoutIsNone ? null : textureSize, textureLibrary)
            : null;

        // Layout is parsed even when no map is given, but by this point an offset or angle without
        // a texture or cutout has already been rejected.
        var layout = AppearanceTextures.ParseLayout(textureOffset, textureAngle);

        // reset убирает собственные свойства — новый цвет, непрозрачность, отделка, текстура и
        // вырез вместе с ним не задаются.
        if (reset)
        {
            // Reset is checked after texture and cutout are resolved, so a "none" texture still
            // counts as a change and cannot be combined with reset.
            if (parsedColor is not null || opacity is not null || parsedFinish is not null || resolvedTexture is not null
                || resolvedCutout is not null)
                throw new ArgumentException(
                    "reset=true снимает собственный вид целиком — color, opacity, finish, "
                    + "texture и cutout вместе с ним не задаются.",
                    nameof(reset));

            // У детали цвет наследовать не от кого.
            if (parsed == AppearanceTarget.Part)
                throw new ArgumentException(
                    "У детали наследовать цвет не от кого — задайте его явно, например "
                    + "color=\"#909090\" (серый КОМПАС по умолчанию).",
                    nameof(reset));
        }
        else if (parsedColor is null && opacity is null && parsedFinish is null && resolvedTexture is null
                 && resolvedCutout is null)
            throw new ArgumentException(
                "Нечего менять: задайте color, opacity, finish, texture или cutout — либо reset=true, чтобы вернуть наследуемый вид.",
                nameof(color));

        // Indices and Handles hold the deduplicated arrays, and at most one of the two is
        // non-empty for any target.
        return new AppearanceRequest
        {
            Target = parsed,
            Indices = distinctIndices,
            Handles = distinctHandles,
            Color = parsedColor,
            Opacity = opacity,
            Finish = parsedFinish,
            Reset = reset,
            Texture = resolvedTexture,
            Cutout = resolvedCutout,
            Layout = layout,
        };
    }

    /// <summary>Сколько адресов затронет запрос.</summary>
    public int Count => Target == AppearanceTarget.Part
        ? 1
        : Indices.Count + Handles.Count;

    /// <summary>Текст на вход: <c>part</c>/<c>body</c>/<c>face</c>/<c>feature</c>/<c>component</c>.</summary>
    /// <exception cref="ArgumentException">Неизвестное значение.</exception>
    public static AppearanceTarget ParseTarget(string? text) => EnumInput.Key(text ?? "part", "target") switch
    {
        "part" or "" => AppearanceTarget.Part,
        "body" => AppearanceTarget.Body,
        "face" => AppearanceTarget.Face,
        "feature" or "operation" => AppearanceTarget.Feature,
        "component" => AppearanceTarget.Component,
        _ => throw new ArgumentException(
            $"Неизвестная цель «{text}». Допустимо: part | body | face | feature | component.",
            "target"),
    };

    /// <summary>Текст на вход: <c>matte</c>/<c>satin</c>/<c>glossy</c>/<c>metal</c>; пусто = не менять.</summary>
    /// <exception cref="ArgumentException">Неизвестное значение.</exception>
    public static AppearanceFinish? ParseFinish(string? text)
    {
        // Null means no change, and an empty or blank key also maps to null through the switch
        // below, so both leave the finish untouched.
        if (text is null) return null;
        return EnumInput.Key(text, "finish") switch
        {
            "matte" or "матовый" => AppearanceFinish.Matte,
            "satin" or "полуматовый" => AppearanceFinish.Satin,
            "glossy" or "глянцевый" => AppearanceFinish.Glossy,
            "metal" or "metallic" or "металл" => AppearanceFinish.Metal,
            null or "" => null,
            _ => throw new ArgumentException(
                $"Неизвестная отделка «{text}». Допустимо: matte | satin | glossy | metal.",
                "finish"),
        };
    }

    /// <summary>Откуда взять индексы — для текста ошибки.</summary>
    public static string IndexSource(AppearanceTarget t) => t switch
    {
        AppearanceTarget.Body => "индексы тел из describe_model(sections=bodies)",
        AppearanceTarget.Face => "индексы граней из list_faces",
        AppearanceTarget.Feature => "индексы узлов из describe_model(sections=tree)",
        AppearanceTarget.Component => "индексы компонентов из describe_model(sections=components)",
        _ => "",
    };
}

using Kompas.Mcp.Core.Query;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Переименование операции дерева — и ложь, которую обязано отбить молчание COM.
/// </summary>
/// <remarks>
/// <para>
/// <b>Откуда риск.</b> Запись имени может пройти без ошибки, а имя при этом не записаться.
/// «Переименовал, молчит в ответ, на деле имя не записалось» обязано стать ошибкой MCP,
/// а не ответом «готово».
/// </para>
/// <para>
/// <b>Метод подтверждения.</b> Имя считается записанным, только если его
/// перечитывает <i>независимый</i> держатель (узел дерева); если узел дерева перечитать
/// нельзя, — перечитывает сам объект, и это помечается отдельно.
/// </para>
/// <para>
/// <b>Чистая логика</b> (валидация входа, вердикт «приняли/соврали», короткий пересказ)
/// без COM-объектов.
/// </para>
/// </remarks>
public static class FeatureRename
{
    /// <summary>
    /// Пересказ, когда имя записано, но перечитать его не удалось — ни в дереве,
    /// ни у самого объекта.
    /// </summary>
    public const string UnconfirmedNote =
        "Перечитать имя не удалось ни у объекта, ни в дереве — подтвердить переименование нечем; "
        + "сверьтесь с describe_model(sections=tree).";

    /// <summary>
    /// Пересказ, когда имя у самого объекта перечиталось, но узел дерева перечитать нельзя.
    /// Это считается подтверждением, но с явной пометкой, каким каналом — чтобы агент не
    /// принял самоотчёт объекта за имя узла дерева.
    /// </summary>
    public const string EchoOnlyNote =
        "Имя подтверждено только чтением у самого объекта: узел дерева перечитать не удалось "
        + "— сверьтесь с describe_model(sections=tree).";

    /// <summary>
    /// Имя для записи — непустое. Сбросить пользовательское имя до автоматического
    /// нельзя — это сообщается явно, вместо «готово».
    /// </summary>
    /// <exception cref="ArgumentException">Имя не задано.</exception>
    public static string Require(string? name, string parameterName = "name")
    {
        // A null from Normalize is the only case rejected here. Any non-null value it returns is
        // passed on unchanged.
        string? normalized = FeatureName.Normalize(name, parameterName);
        return normalized
            ?? throw new ArgumentException(
                "Новое имя не задано: переименование требует непустого name. "
                + "Вернуть узлу автоматическое имя («Операция выдавливания:3») КОМПАС не позволяет.",
                parameterName);
    }

    /// <summary>Текст ошибки «КОМПАС отверг имя» — общий для последовательной и пакетной команды.</summary>
    public static string RejectedText(string target, string requested, string actual)
    {
        // An empty read-back is named as empty rather than shown as «». A quoted blank would look
        // like a rendering glitch.
        string should = string.IsNullOrEmpty(actual) ? "имя оказалось пустым" : $"осталось «{actual}»";

        return $"КОМПАС не принял имя: {target} просили назвать «{requested}», а после записи и "
            + $"перестроения {should}. Операция НЕ переименована — узел в дереве прежний. "
            + "Проверьте имя (дубль в дереве, недопустимые символы) либо пересоздайте операцию с нужным name.";
    }

    /// <summary>
    /// Вердикт переименования — чистая логика, чтобы её можно было проверить без COM:
    /// было имя, стало имя, откуда подтвердилось. Первым источником подтверждения служит
    /// узел дерева, вторым — сам объект.
    /// </summary>
    /// <param name="treeName">Имя за читателем дерева; <c>null</c> — держатель не виден ему.</param>
    /// <param name="entityName">Имя, прочитанное у самого объекта; <c>null</c> — объект отверг чтение.</param>
    /// <exception cref="InvalidOperationException">Перечитанное имя — НЕ записанное имя.</exception>
    public static FeatureRenameResult Confirm(
        string target,
        string before,
        string wanted,
        string? entityName,
        string? treeName)
    {
        // An empty previous name becomes null, so SuccessText leaves out the "(было …)" part
        // instead of printing empty quotes.
        var done = new FeatureRenameResult(
            target,
            string.IsNullOrEmpty(before) ? null : before,
            wanted);

        // The tree reader takes priority. When it returns a name, that name alone decides the
        // verdict and entityName is ignored, even if the two differ.
        if (treeName is not null)
        {
            // The comparison is ordinal, so any change in case or whitespace counts as a
            // rejection. For example, "Boss" read back for "boss" throws instead of returning
            // success.
            if (!string.Equals(treeName, wanted, StringComparison.Ordinal))
                throw new InvalidOperationException(RejectedText(target, wanted, treeName));

            return done;
        }

        if (entityName is not null)
        {
            if (!string.Equals(entityName, wanted, StringComparison.Ordinal))
                throw new InvalidOperationException(RejectedText(target, wanted, entityName));

            // A read-back from the object itself still counts as Confirmed. The note records that
            // only the object echoed the name, so the text never implies the tree node was
            // checked.
            return done with { Note = EchoOnlyNote };
        }

        // When neither source can be read, no exception is thrown. The result is returned with
        // Confirmed = false, and the caller decides how to present an unverified rename.
        return done with { Note = UnconfirmedNote, Confirmed = false };
    }

    /// <summary>
    /// Короткий пересказ для ответа сервера (<c>TextOutput</c>). Вместо полного
    /// JSON — факт и канал проверки.
    /// </summary>
    public static string SuccessText(FeatureRenameResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        string was = string.IsNullOrEmpty(result.Before) ? "" : $" (было «{result.Before}»)";
        string note = result.Note is null ? "" : $" {result.Note}";
        // The verdict wording depends only on Confirmed. An echo-only confirmation therefore also
        // says "перечитано", and its note supplies the caveat.
        string verdict = result.Confirmed ? "имя перечитано из модели" : "имя записано";

        return $"{result.Target} переименована в «{result.Name}»{was}; {verdict}.{note}";
    }
}

/// <summary>Результат <c>rename_*</c>: что стало, что было и как подтверждено.</summary>
/// <param name="Target">Кто переименован.</param>
/// <param name="Before">Имя до записи — <c>null</c>, если не прочиталось.</param>
/// <param name="Name">Записанное имя.</param>
/// <param name="Note">Как подтверждено и чего не хватает.</param>
/// <param name="Confirmed">
/// <c>true</c> — имя перечитано. <c>false</c> — имя записано, но перечитать его не получилось.
/// </param>
public sealed record FeatureRenameResult(
    string Target,
    string? Before,
    string Name,
    string? Note = null,
    bool Confirmed = true);

/// <summary>
/// Чистая проверка входа <c>suppress_features</c> — без КОМПАС.
/// </summary>
public static class FeatureSuppressInput
{
    /// <param name="handleCount">Сколько хендлов передано.</param>
    /// <param name="treeIndexCount">Сколько индексов узлов дерева передано.</param>
    /// <param name="treeIndices">Сами индексы — на проверку неотрицательности.</param>
    public static void Validate(int handleCount, int treeIndexCount, IEnumerable<int> treeIndices)
    {
        // The mixed-addressing check runs first, so input that mixes handles and indices gets that
        // specific error. The empty case is only reached when both counts are zero.
        if (handleCount > 0 && treeIndexCount > 0)
        {
            throw new ArgumentException(
                "Смешивать адресацию нельзя: хендлы и индексы узлов дерева указывают на объекты "
                + "разными системами. Сделайте два вызова.");
        }

        if (handleCount == 0 && treeIndexCount == 0)
        {
            throw new ArgumentException(
                "Не задано, что исключать: передайте хендл в id/ids либо индекс узла дерева в "
                + "featureIndex/featureIndices (describe_model(sections=tree)).");
        }

        // The counts are trusted as given and the sequence is enumerated only here. All negatives
        // are gathered, so one error lists every bad index, for example "-1, -3".
        List<int> negative = treeIndices.Where(i => i < 0).ToList();
        if (negative.Count > 0)
            throw new ArgumentOutOfRangeException(
                nameof(treeIndices),
                "Индекс узла дерева не может быть отрицательным: "
                + string.Join(", ", negative) + ". Сверьтесь с describe_model(sections=tree).");
    }
}

public sealed record FeatureSuppressResult(int Changed, IReadOnlyList<string> Lines);

/// <summary>
/// Режимы вставки фрагмента и их чистая логика — без COM.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><b>Copy</b> — вставка с типом 0.</description></item>
/// <item><description><b>Reference</b> — ссылка на файл, вставка с типом 1; <b>Local</b> — локальный фрагмент, вставка с типом 3.</description></item>
/// <item><description><b>Explode</b> — россыпь примитивов, вставка не создаётся.</description></item>
/// </list>
/// </remarks>
public static class FragmentPlaceModes
{
    /// <summary>Зеркалить россыпь нечем — отвергается полностью, до любого COM.</summary>
    /// <exception cref="ArgumentException">Зеркало не укладывается в <c>explode</c>.</exception>
    public static void RequireMirrorable(FragmentPlaceMode mode, bool mirror)
    {
        // Mirroring is refused only for Explode. Copy, Reference and Local accept mirror = true.
        if (mirror && mode == FragmentPlaceMode.Explode)
        {
            throw new ArgumentException(
                "Зеркалить россыпь нечем: зеркало живёт в самой вставке (API7), а explode вставки "
                + "не создаёт. Возьмите mode=copy — содержимое так же остаётся в документе.",
                nameof(mirror));
        }
    }

    /// <summary>
    /// Разбор <c>mode</c>: ключ (<c>copy</c>/<c>link</c>/<c>reference</c>/<c>local</c>/
    /// <c>explode</c>). Пустой режим — <c>copy</c>. Неизвестный режим — ошибка с перечислением
    /// ключей, не значение по умолчанию.
    /// </summary>
    public static FragmentPlaceMode Parse(string? value)
    {
        // Null, empty and the aliases body, ref and read map to the modes shown. The error quotes
        // the caller's original value, not the normalized key.
        return EnumInput.Key(value, "mode") switch
        {
            null or "" or "copy" or "body" => FragmentPlaceMode.Copy,
            "link" or "reference" or "ref" => FragmentPlaceMode.Reference,
            "local" => FragmentPlaceMode.Local,
            "explode" or "read" => FragmentPlaceMode.Explode,
            _ => throw new ArgumentException(
                $"Неизвестный режим вставки '{value}'. Допустимо: copy, reference, local, explode.",
                nameof(value)),
        };
    }

    /// <summary>
    /// Тип КОМПАС-вставки для режима. Для <see cref="FragmentPlaceMode.Explode"/> — ошибка:
    /// россыпь создаёт не вставку, а примитивы напрямую.
    /// </summary>
    public static short InsertionType(FragmentPlaceMode mode) => mode switch
    {
        FragmentPlaceMode.Copy => 0,
        FragmentPlaceMode.Reference => 1,
        FragmentPlaceMode.Local => 3,
        _ => throw new ArgumentOutOfRangeException(
            nameof(mode), mode, "Режим explode вставки не создаёт — у него нет типа вставки."),
    };

    /// <summary>Человекочитаемое имя режима — для пересказа в TextOutput.</summary>
    public static string Describe(FragmentPlaceMode mode) => mode switch
    {
        FragmentPlaceMode.Copy => "копия",
        FragmentPlaceMode.Reference => "ссылка на файл",
        FragmentPlaceMode.Local => "локальный фрагмент",
        FragmentPlaceMode.Explode => "россыпь примитивов",
        _ => mode.ToString(),
    };
}

/// <summary>
/// Чем вставка встала и что получилось — результат <c>place_fragment</c>.
/// </summary>
/// <remarks>
/// <see cref="Content"/> — содержимое чертежа в том же виде, что отдаёт <c>describe_drawing_2d</c>.
/// </remarks>
public sealed record FragmentPlacement(
    FragmentPlaceMode Mode,
    string Path,
    string Name,
    double X,
    double Y,
    double Angle,
    double Scale,
    bool Mirror,
    Drawing2dContent Content)
{
    /// <summary>
    /// Краткий пересказ для текстового ответа: где и каким режимом встала вставка,
    /// и состав — <see cref="Drawing2dContent.Describe"/>.
    /// </summary>
    /// <remarks>
    /// Имя вставки берётся у вставки в <c>Content.Insertions</c> на той же позиции, а НЕ
    /// из запрошенного <c>Name</c>: у вставок одного файла имя <b>общее</b>.
    /// </remarks>
    public string Describe()
    {
        // Angle 0 and scale 1 are left out by exact comparison. A tiny nonzero angle such as 1e-7
        // is still shown, formatted as "угол 0°".
        string where = $"в ({F(X)}, {F(Y)})"
            + (Angle == 0 ? "" : $", угол {F(Angle)}°")
            + (Scale == 1 ? "" : $", масштаб {F(Scale)}")
            + (Mirror ? ", зеркально" : "");

        if (Mode == FragmentPlaceMode.Explode)
        {
            return $"Фрагмент «{System.IO.Path.GetFileName(Path)}» вчитан россыпью {where}."
                + "\n" + Content.Describe();
        }

        return $"Фрагмент «{System.IO.Path.GetFileName(Path)}» вставлен как "
            + $"{FragmentPlaceModes.Describe(Mode)} {where}{DescribeName()}"
            + "\n" + Content.Describe();
    }

    /// <summary>
    /// Имя вставки в пересказе: фактическое — по позиции в <see cref="Drawing2dContent.Insertions"/>,
    /// запрошенное — отдельной явной фразой, когда оно не применилось.
    /// </summary>
    private string DescribeName()
    {
        // The insertion is matched by position within 0.001 on each axis. If several insertions
        // sit at the same point, the first one in the list supplies the name.
        string? actual = Content.Insertions
            .FirstOrDefault(i => Math.Abs(i.X - X) < 0.001 && Math.Abs(i.Y - Y) < 0.001)?.Name;
        // A blank requested name counts as not requested. A non-blank one is trimmed before the
        // ordinal comparison, so "  A " matches "A".
        string? wanted = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();

        // With no insertion at the requested point, the sentence simply ends and no name is
        // reported.
        if (actual is null)
            return ".";

        if (wanted is null || string.Equals(actual, wanted, StringComparison.Ordinal))
            return $", имя «{actual}».";

        return $", имя «{actual}» — запрошенное «{wanted}» НЕ применено: у вставок одного файла имя "
            + "общее (его задаёт первая вставка этого файла в документе).";
    }

    /// <summary>
    /// Invariant culture with at most three decimals. For example, 12.34567 becomes "12.346" and
    /// 5.0 becomes "5", whatever the server locale.
    /// </summary>
    private static string F(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Что осталось в документе после работы с фрагментом: число объектов, габарит и путь сохранения.
/// </summary>
public sealed record FragmentResult(int Count, (double MinX, double MinY, double MaxX, double MaxY)? Gabarit, string SavedPath)
{
    /// <summary>Габарит одной строкой для пересказа — без угадывания, когда КОМПАС не отдал габарит.</summary>
    public string DescribeGabarit()
    {
        // A null Gabarit gives a fixed phrase, so no zero or default box is ever invented.
        if (Gabarit is not (var minX, var minY, var maxX, var maxY))
            return "габарит КОМПАС не вернул";

        // Width and height come first, then the ranges. For example, (0, 0, 120.5, 40) gives
        // "120.5 × 40 мм (X 0…120.5, Y 0…40)".
        return $"{F(maxX - minX)} × {F(maxY - minY)} мм " + $"(X {F(minX)}…{F(maxX)}, Y {F(minY)}…{F(maxY)})";
    }

    private static string F(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

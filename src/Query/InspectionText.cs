/*
 * Turns a ModelDescription and related snapshots into plain-text Russian reports, and adds small
 * helpers that classify or format single values such as edges, faces, selections and gabarits.
 * ParseSections turns the user's sections spec into a flag set. Render then writes a header,
 * warning notes and each requested section in a fixed order through the Append helpers. Notes
 * builds the same warnings as a separate list. When ComponentIndex is set, both Render and Notes
 * strip the document-wide sections (errors, components, mates) and say so. The class is static,
 * and fractional numbers are formatted with the invariant culture, so decimals always use a point.
 */
using System.Globalization;
using System.Text;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Чистая текстовая сборка отчётов осмотра: свойства модели, дерево построения,
/// переменные, ошибки, компоненты и сопряжения. Только строки;
/// текст отдают инструменты документа, состав собирает сервис (для активного и
/// открытого неактивного документов).
/// </summary>
public static partial class InspectionText
{
    /// <summary>
    /// Порог пустого габарита: у модели без единого тела КОМПАС может вернуть
    /// значение-заполнитель огромной величины, а не ноль.
    /// </summary>
    private const double EmptyGabaritThreshold = 1e12;

    /// <summary>Один раздел описания модели: осмотр возвращает только запрошенные (bitmask).</summary>
    [Flags]
    public enum ModelSections
    {
        /// <summary>
        /// Each section is a single bit, so a set of sections is a bitwise union and a membership
        /// test is a mask against that bit.
        /// </summary>
        None = 0,
        Box = 1 << 0,
        Mass = 1 << 1,
        Bodies = 1 << 2,
        Topology = 1 << 3,
        Tree = 1 << 4,
        Variables = 1 << 5,
        Errors = 1 << 6,
        Components = 1 << 7,
        Mates = 1 << 8,
        Embodiments = 1 << 9,
        /// <summary>
        /// All covers bits 0 to 9 only, so requesting "all" or passing an empty spec never brings
        /// in Selection or Appearance.
        /// </summary>
        All = Box | Mass | Bodies | Topology | Tree | Variables | Errors
              | Components | Mates | Embodiments,
        /// <summary>
        /// Selection and Appearance sit outside All and are set only when named. For example,
        /// "all,selection" gives All | Selection.
        /// </summary>
        Selection = 1 << 10,
        Appearance = 1 << 11
    }

    /// <summary>
    /// Разделы, которые относятся к ДОКУМЕНТУ целиком: ошибки, компоненты, сопряжения.
    /// По компоненту они не читаются.
    /// </summary>
    public const ModelSections DocumentOnlySections =
        ModelSections.Errors | ModelSections.Components | ModelSections.Mates;

    /// <summary><see cref="DocumentOnlySections"/>: локальное имя для сравнений.</summary>
    private const ModelSections DocumentOnly = DocumentOnlySections;

    /// <summary>
    /// Паспорт компонента с телами и габаритом или МЦХ: у этих разделов разные системы координат.
    /// </summary>
    private const string CoordinateSystemsNote =
        "Системы координат в этом ответе РАЗНЫЕ: box и mass компонента — в МИРОВОЙ СК сборки, "
        + "а bodies[].box — в ЛОКАЛЬНОЙ СК самого компонента (перевод точки между ними — "
        + "assembly_transform_point).";

    /// <summary>
    /// Пустая модель: нет тел, габарит не определён.
    /// </summary>
    private const string EmptyModelNote =
        "Модель пуста: нет тел (габарит не определён).";

    /// <summary>
    /// Запрошенные разделы, которые по компоненту не читаются:
    /// ошибки, компоненты и сопряжения относятся к документу целиком.
    /// </summary>
    private static string SkippedSectionsNote(ModelSections skipped) =>
        $"Разделы {Names(skipped)} относятся к документу целиком и по компоненту не читаются"
        + " — вызовите describe_model без component.";

    /// <summary>
    /// У компонента без собственных переменных: параметрика живёт в файле-источнике,
    /// размер экземпляра может задаваться и исполнением.
    /// </summary>
    private const string ComponentVariablesNote =
        "Своих переменных у экземпляра в сборке нет: параметрика живёт в ФАЙЛЕ-ИСТОЧНИКЕ"
        + " — откройте его (document_open) и смотрите describe_model(sections=variables) там"
        + ". Размер экземпляра может задаваться и исполнением:"
        + " describe_model(sections=embodiments, component=N).";

    /// <summary>
    /// Модель с <see cref="ModelDescription.NeedsRebuild"/> = true: прочитанное относится к состоянию
    /// до последних правок. Осмотр сам не перестраивает.
    /// </summary>
    private const string NeedsRebuildNote =
        "Документ ТРЕБУЕТ ПЕРЕСТРОЕНИЯ: габарит, МЦХ и положения компонентов относятся"
        + " к состоянию до последних правок. Осмотр не перестраивает — вызовите rebuild и повторите.";

    /// <summary>
    /// Сводка ребра: индекс, тип и длина (или «не прочитана»).
    /// </summary>
    public static string EdgeSummary(EdgeDetail edge)
    {
        // A missing length prints "не прочитана" instead of a number. A read length uses F2 with
        // the invariant culture, so 12.3456 becomes "12.35 мм".
        string len = edge.Length is double l ? l.ToString("F2", CultureInfo.InvariantCulture) + " мм" : "не прочитана";
        return $"Ребро [{edge.Index}]: {edge.Type}, длина {len}";
    }

    /// <summary>
    /// Сводка грани: индекс, тип, площадь и число ограничивающих рёбер.
    /// </summary>
    public static string FaceSummary(FaceDetail face)
    {
        // Area and edge count fall back independently, so a face can show a read area next to an
        // unread count. The count's fallback is the neuter "не прочитано" to agree with its noun.
        string area = face.Area is double a ? a.ToString("F2", CultureInfo.InvariantCulture) + " мм²" : "не прочитана";
        string num = face.EdgeCount?.ToString(CultureInfo.InvariantCulture) ?? "не прочитано";
        return $"Грань [{face.Index}]: {face.Type}, площадь {area}, ограничивающих рёбер: {num}";
    }

    /// <summary>Разбор <c>sections</c>: "all" или имена через запятую/пробел/;.</summary>
    public static ModelSections ParseSections(string? spec)
    {
        // A null, empty or whitespace-only spec means "everything in All", not "nothing".
        if (string.IsNullOrWhiteSpace(spec))
        {
            return ModelSections.All;
        }
        ModelSections result = ModelSections.None;
        // Commas, semicolons and spaces all separate names, and empty pieces are dropped. So "box,
        // mass" and "box;;mass" both yield exactly two tokens.
        string[] tokens = spec.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string token in tokens)
        {
            // Matching ignores case, so "BOX" and "Box" both select ModelSections.Box.
            string name = token.ToLowerInvariant();
            // "all" adds every section of All to the names beside it, such as selection; the other
            // tokens are still checked.
            if (name == "all")
            {
                result |= ModelSections.All;
                continue;
            }
            // On a value-tuple array, FirstOrDefault returns the default tuple when nothing
            // matches. Its Name is then null, which is the not-found test on the next line.
            var match = SectionNames.FirstOrDefault(s => s.Name == name);
            if (match.Name == null)
            {
                // The first unknown token aborts the whole parse with an ArgumentException, so no
                // partial set is returned. The message lists every known name plus "all".
                throw new ArgumentException(
                    $"Неизвестный раздел '{token}'. Допустимо: {string.Join(" | ", SectionNames.Select(s => s.Name))} | all.");
            }
            result |= match.Section;
        }
        // The result is still None only when the spec had no tokens at all, e.g. ",;". That case
        // falls back to All, like an empty spec.
        return result == ModelSections.None ? ModelSections.All : result;
    }

    // Имена разделов для ParseSections, сообщения об ошибке и перечня пропущенных разделов.
    private static readonly (string Name, ModelSections Section)[] SectionNames =
    [
        ("box", ModelSections.Box),
        ("mass", ModelSections.Mass),
        ("bodies", ModelSections.Bodies),
        ("topology", ModelSections.Topology),
        ("tree", ModelSections.Tree),
        ("variables", ModelSections.Variables),
        ("errors", ModelSections.Errors),
        ("components", ModelSections.Components),
        ("mates", ModelSections.Mates),
        ("embodiments", ModelSections.Embodiments),
        ("selection", ModelSections.Selection),
        ("appearance", ModelSections.Appearance),
    ];

    // Виды узлов дерева, которые являются операциями построения.
    private static readonly System.Collections.Generic.HashSet<string> OpKinds =
    [
        "sketch", "extrusion", "cut_extrusion", "revolve", "cut_revolve", "fillet", "chamfer", "primitive"
    ];

    /// <summary>
    /// Импортированная модель: есть тела, в дереве нет операций построения,
    /// а узлов не больше, чем тел плюс один.
    /// </summary>
    public static bool IsImported(System.Collections.Generic.IReadOnlyList<FeatureInfo> features, int bodyCount)
    {
        // Only a model with at least one body and no construction-operation node can count as
        // imported. Kinds are compared exactly, with the default ordinal string comparer.
        if (bodyCount > 0
            && !features.Any(f => OpKinds.Contains(f.Kind)))
        {
            // The tree may hold at most one node beyond one per body. With 2 bodies, 3
            // non-operation nodes give true and 4 give false.
            return features.Count <= bodyCount + 1;
        }
        // A model with zero bodies, or with any sketch, extrusion or similar operation, is never
        // treated as imported.
        return false;
    }

    /// <summary>
    /// Габарит неопределим: хотя бы один размер NaN, по модулю больше порога-заполнителя
    /// или все три размера нулевые.
    /// </summary>
    public static bool IsEmptyGabarit(double sizeX, double sizeY, double sizeZ)
    {
        // NaN is tested first because every comparison with NaN is false. A NaN size would
        // otherwise pass the threshold test and reach the all-zero test, and be reported as a
        // valid gabarit.
        if (double.IsNaN(sizeX) || double.IsNaN(sizeY) || double.IsNaN(sizeZ))
        {
            return true;
        }
        // Absolute values are compared, so a huge placeholder of either sign, above 1e12, counts
        // as empty.
        if (Math.Abs(sizeX) > EmptyGabaritThreshold
            || Math.Abs(sizeY) > EmptyGabaritThreshold
            || Math.Abs(sizeZ) > EmptyGabaritThreshold)
        {
            return true;
        }
        // Only all three sizes zero counts as empty. A flat gabarit such as 10 × 5 × 0 is still a
        // real one.
        return sizeX == 0 && sizeY == 0 && sizeZ == 0;
    }

    /// <summary>
    /// Наименование и обозначение детали для строки заголовка; если нет ни того, ни другого —
    /// подсказка задать их через set_part_info.
    /// </summary>
    public static string PartIdentityText(ModelDescription d)
    {
        // A null name or marking is treated as empty, and whitespace-only values are trimmed down
        // to empty.
        string name = (d.PartName ?? "").Trim();
        string marking = (d.PartMarking ?? "").Trim();
        if (name.Length == 0 && marking.Length == 0)
        {
            // When both are missing, the text names the document type and points to set_part_info
            // instead of showing blanks.
            return $" — {d.DocumentTypeName} без наименования (задайте через set_part_info)";
        }
        var bits = new System.Collections.Generic.List<string>(2);
        if (name.Length > 0)
        {
            bits.Add($"наименование «{name}»");
        }
        if (marking.Length > 0)
        {
            bits.Add($"обозначение «{marking}»");
        }
        // The result starts with " — " so it can follow the title on the header line. A name "Вал"
        // with no marking gives " — наименование «Вал»".
        return " — " + string.Join(", ", bits);
    }

    /// <summary>
    /// <c>«имя»</c>, «без имени» (имя прочитано, но пусто) или «имя прочитать не удалось».
    /// </summary>
    public static string DocumentTitleText(ModelDescription d)
    {
        // A null description throws at once rather than producing a partial title.
        ArgumentNullException.ThrowIfNull(d);
        string name = (d.Name ?? "").Trim();
        if (name.Length > 0)
        {
            return $"«{name}»";
        }
        // DocumentIdentityRead separates a name that was read and found empty from a read that
        // failed, and each gets its own wording.
        return d.DocumentIdentityRead ? "без имени" : "имя прочитать не удалось";
    }

    /// <summary>
    /// Вывод для <c>get_selection</c>: что выделено в КОМПАС перед вызовом, по одной строке на объект.
    /// </summary>
    public static string RenderSelection(SelectionSnapshot snapshot)
    {
        // An empty snapshot gives one fixed line and no count header.
        if (snapshot.IsEmpty)
        {
            return "Выделение: ничего не выделено.";
        }
        // Items are numbered from 1 via index + 1. Name and Detail are appended only when
        // non-null, so a missing part leaves no empty quotes or brackets.
        var lines = snapshot.Items.Select((item, index) =>
        {
            string line = $"  {index + 1}. {item.Kind}";
            if (item.Name != null)
            {
                line += $" «{item.Name}»";
            }
            if (item.Detail != null)
            {
                line += $" ({item.Detail})";
            }
            return line;
        });
        // Lines are joined with "\n" rather than AppendLine, so this output always uses LF
        // regardless of platform.
        return $"Выделено человеком: {snapshot.Items.Count}\n" + string.Join("\n", lines);
    }

    /// <summary>Группировка типов поверхностей/кривых: "5 плоскость, 2 цилиндр" — по убыванию счёта, затем по имени.</summary>
    public static string GroupTypes(System.Collections.Generic.IReadOnlyList<string> types)
    {
        // An empty list prints a dash rather than an empty string, so the enclosing parentheses
        // are never empty.
        if (types.Count == 0)
        {
            return "—";
        }
        // Grouping is ordinal and case-sensitive. ["plane", "cylinder", "plane"] gives "2 plane, 1
        // cylinder", and equal counts fall back to ordinal name order.
        return string.Join(", ", types
            .GroupBy(t => t, StringComparer.Ordinal)
            .Select(g => (Type: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Type, StringComparer.Ordinal)
            .Select(x => $"{x.Count} {x.Type}"));
    }

    /// <summary>Имена разделов, входящих в набор, через запятую.</summary>
    private static string Names(ModelSections sections) =>
        string.Join(", ", SectionNames.Where(s => sections.HasFlag(s.Section)).Select(s => s.Name));

    /// <summary>Пометка, что описан отдельный компонент, а не вся сборка.</summary>
    private static string ComponentPassportNote(int component) =>
        $"Паспорт КОМПОНЕНТА [{component}] — не всей сборки.";

    /// <summary>Переменные, которые ничего не ведут, и что с ними сделать.</summary>
    private static string UnusedVariablesNote(System.Collections.Generic.IReadOnlyCollection<string> unused) =>
        $"Ничего не ведут ({unused.Count}): {string.Join(", ", unused)} — "
        + "свяжите (link_parameter) или удалите (delete_variable).";

    /// <summary>
    /// Заметки о том, чего этот снимок не содержит или на что обратить внимание.
    /// Учитываются только запрошенные <paramref name="sections"/>; по умолчанию — все разделы.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Notes(
        ModelDescription d,
        ModelSections sections = ModelSections.All)
    {
        // A null description throws. The returned list may be empty when nothing deserves a
        // remark.
        ArgumentNullException.ThrowIfNull(d);
        var notes = new System.Collections.Generic.List<string>();
        // Only a component passport gets the passport note, the skipped-sections note and the
        // coordinate-systems note.
        if (d.ComponentIndex is int component)
        {
            notes.Add(ComponentPassportNote(component));
            // Разделы документа по компоненту не читаются: о них говорится явно и они исключаются.
            var skipped = sections & DocumentOnlySections;
            // The skipped note names only the document-wide sections that were actually requested.
            // For example, sections "tree,errors,mates" for a component yields "errors, mates".
            if (skipped != ModelSections.None)
            {
                notes.Add(SkippedSectionsNote(skipped));
            }
            // The document-wide bits are cleared from the local copy, matching what Render does,
            // so the checks below see the same set Render prints.
            sections &= ~DocumentOnlySections;
            // The coordinate warning is needed only when per-body boxes, which are in local
            // coordinates, appear together with the component box or mass, which are in world
            // coordinates.
            if ((sections & ModelSections.Bodies) != 0
                && (((sections & ModelSections.Box) != 0) || ((sections & ModelSections.Mass) != 0)))
            {
                notes.Add(CoordinateSystemsNote);
            }
        }
        if (d.NeedsRebuild)
        {
            // Inserting at index 0 keeps the rebuild warning first, ahead of the passport note and
            // every later note.
            notes.Insert(0, NeedsRebuildNote);
        }
        if (d.IsEmpty)
        {
            notes.Add(EmptyModelNote);
        }
        // The hint to open the source file is added only for a component whose variable list came
        // back empty. A whole document with no variables gets no note here.
        if ((sections & ModelSections.Variables) != 0 && d.ComponentIndex != null
            && d.Variables.Count == 0)
        {
            notes.Add(ComponentVariablesNote);
        }
        // The unused-variables note requires the variables section to be requested, so unrequested
        // sections do not produce this remark.
        if ((sections & ModelSections.Variables) != 0 && d.UnusedVariables.Count > 0)
        {
            notes.Add(UnusedVariablesNote(d.UnusedVariables));
        }
        // The embodiment note depends only on there being more than one embodiment, not on the
        // sections. The sections only decide whether the listing hint is repeated.
        if (HasEmbodimentChoice(d))
        {
            notes.Add(EmbodimentsNote(d, (sections & ModelSections.Embodiments) != 0));
        }
        return notes;
    }

    /// <summary>
    /// Напоминание о наличии исполнений и о том, какое из них описано. Если раздел исполнений
    /// уже запрошен, подсказка о нём не повторяется.
    /// </summary>
    private static string EmbodimentsNote(ModelDescription d, bool listed)
    {
        // A null or empty current embodiment is reported as the base one. With 3 embodiments and
        // current "-01" the head reads "Исполнений у модели: 3; описано текущее — «-01»."
        string current = string.IsNullOrEmpty(d.CurrentEmbodiment)
            ? "базовое"
            : $"«{d.CurrentEmbodiment}»";
        string head = $"Исполнений у модели: {d.EmbodimentCount}; "
            + $"описано текущее — {current}.";
        // When the embodiments section is not being listed, the text also points to
        // describe_model(sections=embodiments). Otherwise it only says how to switch.
        if (!listed)
        {
            return head
                + " Все — describe_model(sections=embodiments), "
                + "переключает embodiment(action=set).";
        }
        return head + " Переключает embodiment(action=set).";
    }

    /// <summary>Признак «есть, что сказать про исполнения»: у модели их больше одного.</summary>
    private static bool HasEmbodimentChoice(ModelDescription d) => d.EmbodimentCount > 1;

    /// <summary>
    /// Writes the full report: the header and file lines, warnings, then the requested sections in
    /// one fixed order (box, mass, bodies, topology, tree, variables, errors, components, mates,
    /// embodiments), whatever order the spec used. Selection and Appearance bits produce no output
    /// here.
    /// </summary>
    public static string Render(
        ModelDescription d,
        ModelSections sections = ModelSections.All)
    {
        var sb = new StringBuilder();
        // The header joins the quoted title, the document type in parentheses and the identity
        // suffix, which already begins with " — ".
        sb.AppendLine($"Документ: {DocumentTitleText(d)} ({d.DocumentTypeName}){PartIdentityText(d)}");
        sb.AppendLine(DocumentFileText(d));
        // Unlike Notes, where it is first in the list, the rebuild warning here follows the header
        // and file lines.
        if (d.NeedsRebuild)
        {
            sb.AppendLine(NeedsRebuildNote);
        }
        // То же, что в Notes: разделы по документу целиком по компоненту не выводятся молча.
        if (d.ComponentIndex is int component)
        {
            sb.AppendLine(ComponentPassportNote(component));
            var skipped = sections & DocumentOnlySections;
            if (skipped != ModelSections.None)
            {
                sb.AppendLine(SkippedSectionsNote(skipped));
            }
            sections &= ~DocumentOnlySections;
            if ((sections & ModelSections.Bodies) != 0
                && ((sections & ModelSections.Box) != 0 || (sections & ModelSections.Mass) != 0))
            {
                sb.AppendLine(CoordinateSystemsNote);
            }
        }
        // Embodiments is not a document-wide section, so clearing those bits above never changes
        // the listed flag passed here.
        if (HasEmbodimentChoice(d))
        {
            sb.AppendLine(EmbodimentsNote(d, (sections & ModelSections.Embodiments) != 0));
        }
        // An empty model returns early. Box, mass, bodies and topology are not printed even if
        // requested, because they would show placeholder or meaningless values.
        if (d.IsEmpty)
        {
            sb.AppendLine(EmptyModelNote);
            // Без тел габарит, МЦХ, тела и топология не выводятся; остальные разделы — как обычно.
            if ((sections & ModelSections.Tree) != 0)
            {
                AppendTree(sb, d);
            }
            if ((sections & ModelSections.Variables) != 0)
            {
                AppendVariables(sb, d);
            }
            if ((sections & ModelSections.Errors) != 0)
            {
                AppendErrors(sb, d.Errors);
            }
            if ((sections & ModelSections.Components) != 0)
            {
                AppendComponents(sb, d);
            }
            if ((sections & ModelSections.Mates) != 0)
            {
                AppendMates(sb, d);
            }
            if ((sections & ModelSections.Embodiments) != 0)
            {
                AppendEmbodiments(sb, d);
            }
            // TrimEnd drops the newline left by the last AppendLine, so the text never ends in a
            // line break.
            return sb.ToString().TrimEnd();
        }
        // Both the flag and a non-null Box are required. A requested box that was not read is
        // simply omitted, with no placeholder line.
        if ((sections & ModelSections.Box) != 0 && d.Box is { } b)
        {
            // The sizes and then the min…max ranges per axis go on one line, e.g. "Габарит
            // (Д×Ш×В): 100.00 × 50.00 × 20.00 мм [X 0.00…100.00; …]".
            sb.AppendLine(FormattableString.Invariant(
                $"Габарит (Д×Ш×В): {b.SizeX:F2} × {b.SizeY:F2} × {b.SizeZ:F2} мм ")
                + FormattableString.Invariant($"[X {b.MinX:F2}…{b.MaxX:F2}; Y {b.MinY:F2}…{b.MaxY:F2}; Z {b.MinZ:F2}…{b.MaxZ:F2}]"));
        }
        if ((sections & ModelSections.Mass) != 0 && d.Mass is { } m)
        {
            // Mass is multiplied by 1000 and labelled in grams, so a stored 0.0785 prints as
            // "78.50 г". Volume and area use one decimal, the centre of mass two.
            sb.AppendLine(FormattableString.Invariant(
                $"МЦХ: объём {m.Volume:F1} мм³, масса {m.Mass * 1000:F2} г, площадь {m.Area:F1} мм², ")
                + FormattableString.Invariant($"центр масс ({m.CenterX:F2}, {m.CenterY:F2}, {m.CenterZ:F2})"));
            // The inertia lines appear only when inertia was read. Otherwise the report stops at
            // the single mass line.
            if (m.Inertia is { } i)
            {
                sb.AppendLine(FormattableString.Invariant(
                    $"  моменты инерции, кг·мм²: центральные (оси через центр масс ∥ мировым) ")
                    + FormattableString.Invariant($"Jx {i.Central.Item1:F3}, Jy {i.Central.Item2:F3}, Jz {i.Central.Item3:F3}; ")
                    + FormattableString.Invariant($"центробежные Jxy {i.CentralProducts.Item1:F3}, Jxz {i.CentralProducts.Item2:F3}, ")
                    + FormattableString.Invariant($"Jyz {i.CentralProducts.Item3:F3}"));
                sb.AppendLine(FormattableString.Invariant(
                    $"  относительно мировых осей через начало координат: ")
                    + FormattableString.Invariant($"Jx {i.AboutOrigin.Item1:F3}, Jy {i.AboutOrigin.Item2:F3}, Jz {i.AboutOrigin.Item3:F3}"));
                // This uses Append rather than AppendLine so that the principal axes, when
                // present, continue on the same line. The AppendLine after the axes block ends it
                // in both cases.
                sb.Append(FormattableString.Invariant(
                    $"  главные центральные: J1 {i.Principal.Item1:F3}, J2 {i.Principal.Item2:F3}, J3 {i.Principal.Item3:F3}"));
                // The axes are printed only when all three were read, so a partial set of
                // directions is never shown.
                if (i.Axis1 is { } a1 && i.Axis2 is { } a2 && i.Axis3 is { } a3)
                {
                    sb.Append(FormattableString.Invariant(
                        $"; оси ({a1.Item1:F4}, {a1.Item2:F4}, {a1.Item3:F4}), ({a2.Item1:F4}, {a2.Item2:F4}, {a2.Item3:F4}), ")
                        + FormattableString.Invariant($"({a3.Item1:F4}, {a3.Item2:F4}, {a3.Item3:F4})"));
                }
                sb.AppendLine();
            }
        }
        if ((sections & ModelSections.Bodies) != 0)
        {
            // The count always prints. The per-body details follow after " — " only when there is
            // at least one body.
            sb.AppendLine($"Тела: {d.Bodies.Count}{FormatBodies(d.Bodies)}");
        }
        if ((sections & ModelSections.Topology) != 0)
        {
            // The counts are list lengths, so repeated types count each time, and the grouped
            // summary in parentheses breaks the same total down by type.
            sb.AppendLine($"Топология: граней {d.FaceTypes.Count} ({GroupTypes(d.FaceTypes)}); " +
                          $"рёбер {d.EdgeTypes.Count} ({GroupTypes(d.EdgeTypes)})");
        }
        if ((sections & ModelSections.Tree) != 0)
        {
            AppendTree(sb, d);
        }
        if ((sections & ModelSections.Variables) != 0)
        {
            AppendVariables(sb, d);
        }
        if ((sections & ModelSections.Errors) != 0)
        {
            AppendErrors(sb, d.Errors);
        }
        if ((sections & ModelSections.Components) != 0)
        {
            AppendComponents(sb, d);
        }
        if ((sections & ModelSections.Mates) != 0)
        {
            AppendMates(sb, d);
        }
        if ((sections & ModelSections.Embodiments) != 0)
        {
            AppendEmbodiments(sb, d);
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Lists each embodiment on its own line, indented by nesting depth and tagged with current,
    /// variant and mirrored flags. The index is printed because it is the address the embodiment
    /// tool uses.
    /// </summary>
    private static void AppendEmbodiments(StringBuilder sb, ModelDescription d)
    {
        // An empty list means the model has only its base embodiment, which gets its own wording
        // instead of an empty header.
        if (d.Embodiments.Count == 0)
        {
            sb.AppendLine("Исполнения: нет (у модели одно, базовое).");
            return;
        }
        sb.AppendLine(
            $"Исполнения: {d.Embodiments.Count} (индекс — адрес для embodiment(action=…); "
            + "после удаления индексы смещаются)");
        foreach (var e in d.Embodiments)
        {
            // The indent is two spaces plus two per depth level, so depth 0 gets 2 spaces and
            // depth 2 gets 6.
            string indent = new(' ', 2 + e.Depth * 2);
            var flags = new List<string>();
            if (e.IsCurrent)
            {
                flags.Add("ТЕКУЩЕЕ");
            }
            if (e.IsVariant)
            {
                flags.Add("вариант");
            }
            if (e.Mirrored)
            {
                flags.Add("зеркальное");
            }
            // The flags appear in a fixed order, current, then variant, then mirrored, inside one
            // pair of brackets, or not at all when none apply.
            string flagText = flags.Count > 0 ? " [" + string.Join(", ", flags) + "]" : "";
            string boxText = e.Box is { } eb
                ? FormattableString.Invariant(
                    $", габарит {eb.SizeX:F1}×{eb.SizeY:F1}×{eb.SizeZ:F1} мм")
                : "";
            // The embodiment mass is printed as stored, in grams, without the ×1000 conversion
            // applied to the model mass.
            string massText = e.Mass is double em
                ? FormattableString.Invariant($", масса {em:F2} г")
                : "";
            sb.AppendLine(
                $"{indent}[{e.Index}] {EmbodimentLabel(e)}{flagText}{boxText}{massText}");
        }
    }

    /// <summary>
    /// Always returns a non-empty label, because each branch either checks its text for emptiness
    /// or ends in the base-embodiment fallback.
    /// </summary>
    private static string EmbodimentLabel(Kompas.Mcp.Core.Embodiments.EmbodimentInfo e)
    {
        // Для варианта — его имя; иначе обозначение, затем полное обозначение, иначе «базовое».
        if (e.IsVariant && !string.IsNullOrEmpty(e.VariantName))
        {
            return $"вариант «{e.VariantName}»";
        }
        if (!string.IsNullOrEmpty(e.Marking))
        {
            return e.Marking;
        }
        return string.IsNullOrEmpty(e.FullMarking) ? "базовое" : e.FullMarking;
    }

    /// <summary>
    /// Returns an empty string for no bodies, so the caller's line reads just "Тела: 0".
    /// </summary>
    private static string FormatBodies(System.Collections.Generic.IReadOnlyList<BodyInfo> bodies)
    {
        if (bodies.Count == 0)
        {
            return "";
        }
        var parts = bodies.Select(b =>
        {
            // Each body shows its index, a solid marker only for solids, and its face count. Its
            // box, when read, follows as X, Y and Z ranges in the body's own coordinates.
            string head = $"тело #{b.Index}{(b.IsSolid ? " (твёрдое)" : "")}, граней {b.FaceCount}";
            if (b.Box is { } box)
            {
                return head + FormattableString.Invariant(
                    $", габарит X {box.X1:F2}…{box.X2:F2}, Y {box.Y1:F2}…{box.Y2:F2}, ")
                    + FormattableString.Invariant($"Z {box.Z1:F2}…{box.Z2:F2}");
            }
            return head;
        });
        return " — " + string.Join("; ", parts);
    }

    /// <summary>
    /// The imported check comes first, so a model without a build history reports its node names
    /// only, not an operation list.
    /// </summary>
    private static void AppendTree(StringBuilder sb, ModelDescription d)
    {
        if (d.Imported)
        {
            string names = string.Join(", ", d.Features.Select(f => $"«{f.Name}»"));
            sb.AppendLine("Дерево построения: импортированная модель без истории построения (доступна только топология)."
                          + (names.Length > 0 ? " Узлы: " + names + "." : ""));
            return;
        }
        if (d.Features.Count == 0)
        {
            sb.AppendLine("Дерево построения: нет операций.");
            return;
        }
        sb.AppendLine($"Дерево построения ({d.Features.Count} операц.):");
        foreach (var f in d.Features)
        {
            // Detail is added after " — " only when non-empty. Excluded operations are tagged so
            // that they are not mistaken for active ones.
            sb.AppendLine($"  [{f.Index}] «{f.Name}»{(string.IsNullOrEmpty(f.Detail) ? "" : " — " + f.Detail)}" +
                          (f.Excluded ? " [исключена из расчёта]" : ""));
        }
    }

    private static void AppendVariables(StringBuilder sb, ModelDescription d)
    {
        System.Collections.Generic.IReadOnlyList<VariableInfo> vars = d.Variables;
        System.Collections.Generic.IReadOnlyList<string> unused = d.UnusedVariables;
        // Without variables, a component gets the hint to look in its source file, while a
        // document just gets "нет".
        if (vars.Count == 0)
        {
            // У компонента переменные живут в файле-источнике, а не в экземпляре.
            sb.AppendLine(d.ComponentIndex == null
                ? "Переменные: нет"
                : "Переменные: " + ComponentVariablesNote);
            return;
        }
        // Unused names are matched against variable names by exact ordinal comparison, so the
        // marker depends on identical spelling and case.
        var unusedSet = unused.ToHashSet(StringComparer.Ordinal);
        sb.AppendLine($"Переменные ({vars.Count}):");
        foreach (var v in vars)
        {
            string markers = (v.External ? " [внешняя]" : "") + (v.Information ? " [справочная]" : "")
                + (unusedSet.Contains(v.Name) ? " ⚠ ничего не ведёт" : "");
            string note = string.IsNullOrWhiteSpace(v.Note) ? "" : " — " + v.Note;
            // The value uses the general G format with the invariant culture, so 0.5 prints as
            // "0.5" and large values may switch to exponent form.
            sb.AppendLine(FormattableString.Invariant($"  {v.Name} = {v.Expression} (= {v.Value:G}){markers}{note}"));
        }
        // The closing advice repeats the full unused list once, after every variable line.
        if (unusedSet.Count > 0)
        {
            sb.AppendLine("  " + UnusedVariablesNote(unused));
        }
    }

    /// <summary>
    /// Prints one line per operation in error, or a single all-clear line when the list is empty.
    /// </summary>
    private static void AppendErrors(
        StringBuilder sb,
        System.Collections.Generic.IReadOnlyList<Kompas.Mcp.Core.Validation.OperationError> errors)
    {
        if (errors.Count == 0)
        {
            sb.AppendLine("Построение: чистое, операций в ошибке нет.");
            return;
        }
        sb.AppendLine($"Построение: проблемных операций {errors.Count}:");
        foreach (var e in errors)
        {
            // "вырождена" is shown only for an invalid operation that is neither under- nor
            // over-defined, and the rebuild flag is added independently.
            string flags = (!e.Valid && !e.Undefined && !e.Redefined ? "вырождена; " : "")
                + (e.NeedsRebuild ? "требует перестроения; " : "");
            // The error code is printed only when Errors3d.IsOk rejects it, so an OK code does not
            // clutter the line.
            string codeText = Kompas.Mcp.Core.Validation.Errors3d.IsOk(e.ErrorCode) ? "" : $"код {e.ErrorCode} — ";
            // The component suffix appears only when the error carries a component index.
            string where = e.ComponentIndex is int cIdx ? $" [компонент {cIdx}]" : "";
            sb.AppendLine($"  • «{e.Name}»{where}: {flags}{codeText}{e.Description}");
        }
    }

    private static void AppendComponents(StringBuilder sb, ModelDescription d)
    {
        // A non-assembly and an assembly without components get different messages, so an empty
        // assembly can be told apart from a part.
        if (!d.IsAssembly)
        {
            sb.AppendLine("Компоненты: активный документ не сборка — компонентов нет.");
            return;
        }
        if (d.Components.Count == 0)
        {
            sb.AppendLine("Компоненты: сборка пуста.");
            return;
        }
        sb.AppendLine($"Компоненты верхнего уровня ({d.Components.Count}):");
        foreach (var c in d.Components)
        {
            string mark = string.IsNullOrWhiteSpace(c.Marking) ? "" : $", обозн. «{c.Marking}»";
            string kind = c.IsDetail ? "деталь" : "узел";
            sb.AppendLine(FormattableString.Invariant($"  [{c.Index}] {kind} «{c.Name}», габарит {c.SizeX:F1}×{c.SizeY:F1}×{c.SizeZ:F1} мм") + mark);
            // Each component takes two lines: identity and size, then its placement indented by
            // six spaces.
            sb.AppendLine("      " + DescribePlacement(c));
        }
    }

    /// <summary>
    /// The same non-assembly and empty checks as for components apply. An assembly with no mates is
    /// described as positioned only by insertion coordinates.
    /// </summary>
    private static void AppendMates(StringBuilder sb, ModelDescription d)
    {
        if (!d.IsAssembly)
        {
            sb.AppendLine("Сопряжения: активный документ не сборка — сопряжений нет.");
            return;
        }
        if (d.Mates.Count == 0)
        {
            sb.AppendLine("Сопряжения: ни одного (компоненты держатся только координатами вставки).");
            return;
        }
        sb.AppendLine($"Сопряжения ({d.Mates.Count}):");
        foreach (var m in d.Mates)
        {
            // The value prints with two decimals, and the unit follows only when it is non-empty.
            // A mate without a value shows no number at all.
            string value = m.Value is { } val ? FormattableString.Invariant($" {val:F2}{(m.Unit.Length > 0 ? " " + m.Unit : "")}") : "";
            string name = string.IsNullOrWhiteSpace(m.Name) ? "" : $" «{m.Name}»";
            // HasValidState is checked before Valid, so a state that could not be read is never
            // reported as degenerate.
            string invalid = !m.HasValidState ? " — состояние неизвестно (прочитать не удалось)"
                : m.Valid ? "" : " — ВЫРОЖДЕНО (связь не работает)";
            sb.AppendLine($"  [{m.Index}] {m.Type}{value}{name}: {m.Object1} ↔ {m.Object2}{invalid}");
        }
    }

    // Положение компонента: начало координат, ориентация и фиксация;
    // HasFixedState отличает прочитанное «свободен» от непрочитанного состояния.
    private static string DescribePlacement(ComponentInfo c)
    {
        // Three outcomes: unknown when the state was not read, then fixed or free from IsFixed.
        string fixedText = !c.HasFixedState ? "фиксация неизвестна" : c.IsFixed ? "зафиксирован" : "свободен";
        // Without a placement, neither origin nor rotation is printed, only the fixed state.
        if (!c.HasPlacement)
        {
            return "положение недоступно, " + fixedText;
        }
        // Зеркальное размещение углами поворота не описывается.
        string rot = !c.HasOrientation ? ", ориентация недоступна"
            : c.IsMirrored ? ", ЗЕРКАЛЬНОЕ размещение (поворотами не описывается)"
            : c.IsRotated
                ? FormattableString.Invariant($", поворот (rx {c.RotationX:F1}°, ry {c.RotationY:F1}°, rz {c.RotationZ:F1}°)")
                : ", без поворота";
        // The origin is in millimetres with two decimals, and rotation text and the fixed state
        // follow after commas.
        return FormattableString.Invariant($"origin ({c.OriginX:F2}, {c.OriginY:F2}, {c.OriginZ:F2}) мм") + rot + ", " + fixedText;
    }

    /// <summary>
    /// Параметры круглого ребра (<see cref="EdgeDetail"/>): радиус, центр и ось — те, что прочитаны.
    /// </summary>
    public static string EdgeCircular(EdgeDetail e)
    {
        // Each part that was read starts with ", ", so the result can be appended directly after
        // other text. When nothing was read it is an empty string.
        ArgumentNullException.ThrowIfNull(e);
        string s = "";
        if (e.Radius is double r)
        {
            // The radius and centre use three decimals, and the axis direction uses four.
            s += FormattableString.Invariant($", радиус {r:F3} мм");
        }
        if (e.Center is { } c)
        {
            s += FormattableString.Invariant($", центр ({c.X:F3}, {c.Y:F3}, {c.Z:F3})");
        }
        if (e.Axis is { } axis)
        {
            s += FormattableString.Invariant($", ось ({axis.X:F4}, {axis.Y:F4}, {axis.Z:F4})");
        }
        return s;
    }

    // Числа форматируются в инвариантной культуре (с точкой, а не запятой).
    private static string Inv(FormattableString fs) => FormattableString.Invariant(fs);
}

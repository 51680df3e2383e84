/*
 * Builds the Russian-language text reports and the JSON "appearance" branch that describe part and
 * assembly appearance, and holds no state of its own. Render reports a finished write: it prints
 * one before/after line per target and adds warnings about textures or cutouts that are file links
 * and about colours that became frozen, which it gets from FrozenInherited. TranslucentNote adds a
 * footnote to a snapshot only when the snapshot's document matches the one whose appearance was
 * read. RenderModel and Json present the same ModelAppearance, and both cap the face list at
 * FaceLines. Describe, Item, State and Items are the shared formatters that give every state one
 * wording.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Kompas.Mcp.Core.Appearance;

/// <summary>
/// Текстовый и JSON-вид внешнего вида — одна формулировка для задающего и отчёта.
/// </summary>
public static class AppearanceText
{
    /// <summary>Сколько граней со своим цветом в отчёте; остальное — числом.</summary>
    public const int FaceLines = 30;

    /// <summary>
    /// Отчёт о выполненной записи. Before/After прочитаны из модели.
    /// </summary>
    public static string Render(AppearanceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        StringBuilder b = new();
        string head = result.Request.Reset ? "Собственный вид снят" : "Внешний вид задан";
        // The count is the number of change entries, so a request that matched nothing still
        // reports "0 объект(ов)".
        b.Append(CultureInfo.InvariantCulture, $"{head}: {result.Changes.Count} объект(ов); перечитано из модели.");
        foreach (AppearanceChange c in result.Changes)
        {
            // Each target gets one line, with Before and After passed through the same Describe so
            // the two sides can be compared word for word.
            b.Append("\n  ").Append(c.Target).Append(": ").Append(Describe(c.Before)).Append(" → ").Append(Describe(c.After));
        }
        if (result.Request.Reset)
        {
            b.Append("\nОбъект снова наследует вид владельца (операции/тела/детали).");
        }
        // The warning appears only when a cutout file is named and it was not taken from the
        // library, because only then does the model keep just a path to it.
        if (result.Request.Cutout is { File: not null } cut && !cut.FromLibrary)
        {
            // Вырез из своего файла — ссылка: отчёт предупреждает о ней.
            b.Append("\n⚠ Вырез — ССЫЛКА на «").Append(cut.File).Append("»: модель маску не хранит — переместите или удалите файл, и выреза не будет.");
        }
        // The same link rule applies to the texture: a non-null File that does not come from the
        // library produces the warning.
        if (result.Request.Texture is { File: { } tex } && !result.Request.Texture.FromLibrary)
        {
            b.Append("\n⚠ Текстура — ССЫЛКА на «").Append(tex).Append("»: модель картинку не хранит. Переместите или удалите файл — при следующем открытии ")
                .Append("текстуры не будет (замерено). Библиотека КОМПАС такой проблемы не имеет.");
        }
        // Skipped on reset, since reset is itself the way back to inheriting; the list also comes
        // back empty whenever an explicit colour was requested.
        if (!result.Request.Reset &&
            FrozenInherited(result) is { Count: > 0 } frozen)
        {
            // Объекты наследовали цвет, а после записи держат свой.
            b.Append("\n⚠ Цвет закреплён: ").Append(string.Join(", ", frozen))
             .Append(" наследовали цвет, а теперь держат его своим и не последуют за владельцем. ")
             .Append("Вернуть, как было, — reset=true (снимет и только что заданные прозрачность, отделку, текстуру), ")
             .Append("а не обратное значение.");
        }
        // Every report ends by pointing to model_snapshot for a visual check, whatever branch ran
        // above.
        b.Append("\nПроверить на глаз — model_snapshot.");
        return b.ToString();
    }

    /// <summary>
    /// Объекты, что до записи наследовали вид, а после неё держат свой. Пусто при сбросе
    /// и при явно заданном цвете.
    /// </summary>
    public static IReadOnlyList<string> FrozenInherited(AppearanceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // An explicit colour means an owned colour was the goal, so nothing counts as frozen by
        // accident; otherwise a change with Before.Own false and After.Own true is listed by its
        // Target.
        if (result.Request.Reset || result.Request.Color != null) return [];
        return [.. result.Changes.Where(c =>
            !c.Before.Own && c.After.Own)
            .Select(c => c.Target)];
    }

    /// <summary>
    /// Сноска о полупрозрачном к снимку: снимок его рисует сплошным — перечислить, а про
    /// непрочитанное сказать числом. Документ снимка должен совпасть с прочитанным.
    /// </summary>
    public static string? TranslucentNote(TranslucentReport report, int snapshotRef)
    {
        ArgumentNullException.ThrowIfNull(report);
        // A zero reference on either side means the document was not identified, and this check
        // comes before the mismatch check.
        if (snapshotRef == 0 || report.DocumentRef == 0)
        {
            return "Прозрачность модели не сверена: документ снимка опознать не удалось. На снимке её в любом случае не видно — describe_model(sections=appearance).";
        }

        // Both references are known but differ, so the translucent list belongs to another
        // document and is not shown.
        if (snapshotRef != report.DocumentRef)
        {
            return "Прозрачность модели не сверена: активный документ сменился во время снимка.";
        }

        List<string> notes = [];
        // Items lists objects read as translucent by their opacity, which the snapshot renders as
        // solid.
        if (report.Items.Count > 0)
        {
            notes.Add("⚠ Прозрачность снимок не рисует — полупрозрачное выглядит на нём сплошным: " +
                      string.Join(", ", report.Items) +
                      " (непрозрачность; свои прозрачности граней не проверялись). Подтверждение — describe_model(sections=appearance).");
        }

        // A partial read is reported as a count, because the translucent list may then be missing
        // objects.
        if (report.Unreadable > 0)
        {
            notes.Add(FormattableString.Invariant($"Вид {report.Unreadable} объект(ов) прочитать не удалось — список полупрозрачного может быть неполон."));
        }

        // Null means there is nothing to add, for example when Items is empty and Unreadable is 0.
        return notes.Count == 0 ? null : string.Join("\n", notes);
    }

    /// <summary>
    /// Отчёт о модели — владелец, тела, операции и грани со своим цветом; у сборки —
    /// компоненты.
    /// </summary>
    public static string RenderModel(ModelAppearance m)
    {
        ArgumentNullException.ThrowIfNull(m);
        StringBuilder b = new("Внешний вид:");
        // «Нет» под неполным чтением неотличимо от истины — об этом говорится прямо.
        if (m.Unreadable > 0)
        {
            // Placed first so the reader sees before any list that "нет" below may only mean "not
            // read".
            b.Append(CultureInfo.InvariantCulture, $"\n  ⚠ не прочитано объектов: {m.Unreadable} — списки ниже неполны, «нет» значит «не известно».");
        }
        // A null Part prints a could-not-read text instead of a state.
        b.Append("\n  ").Append(m.IsAssembly ? "сборка" : "деталь")
            .Append(": ").Append(m.Part == null ? "прочитать не удалось" : Describe(m.Part));
        // An assembly returns right after its components, so bodies, features and faces are never
        // printed for it.
        if (m.IsAssembly)
        {
            // У сборки — только компоненты.
            b.Append("\n  компоненты:");
            if (m.Components.Count == 0)
            {
                b.Append(" нет");
            }
            foreach (AppearanceItem i in m.Components)
            {
                b.Append("\n    ").Append(Item(i, "[{0}]"));
            }
            return b.ToString();
        }
        // The bodies header is left out entirely when there are none, unlike features and faces,
        // which print "нет".
        if (m.Bodies.Count > 0)
        {
            b.Append("\n  тела:");
            foreach (AppearanceItem i in m.Bodies)
            {
                b.Append("\n    ").Append(Item(i, "[{0}]"));
            }
        }
        b.Append("\n  операции со своим цветом:");
        if (m.Features.Count == 0)
        {
            b.Append(" нет");
        }
        foreach (AppearanceItem i in m.Features)
        {
            b.Append("\n    ").Append(Item(i, "#{0}"));
        }
        // Граней может быть много: показываются первые FaceLines, остальные — числом.
        b.Append(CultureInfo.InvariantCulture, $"\n  грани со своим цветом ({m.Faces.Count} из {m.FaceCount}):");
        if (m.Faces.Count == 0)
        {
            b.Append(" нет");
        }
        // Only the first FaceLines faces are itemised; the heading above already shows the
        // own-colour count against the model's total FaceCount.
        foreach (AppearanceItem i in m.Faces.Take(FaceLines))
        {
            b.Append("\n    ").Append(Item(i, "[{0}]"));
        }
        // For example, 45 own-colour faces print 30 lines and then "… ещё 15".
        if (m.Faces.Count > FaceLines)
        {
            b.Append(CultureInfo.InvariantCulture, $"\n    … ещё {m.Faces.Count - FaceLines}");
        }
        return b.ToString();
    }

    /// <summary>JSON-ветвь «appearance».</summary>
    public static JsonObject Json(ModelAppearance m)
    {
        ArgumentNullException.ThrowIfNull(m);
        JsonObject obj = new();
        // 0 не выводится: ключа нет — значит всё прочитано.
        if (m.Unreadable > 0)
        {
            obj["unreadable"] = m.Unreadable;
        }

        // The "part" key is omitted when the part could not be read, rather than written as null.
        if (m.Part != null)
        {
            obj["part"] = State(m.Part);
        }
        // Mirrors RenderModel: an assembly gets only components, with no body, feature or face
        // keys.
        if (m.IsAssembly)
        {
            obj["components"] = Items(m.Components);
            return obj;
        }
        obj["bodies"] = Items(m.Bodies);
        obj["ownFeatures"] = Items(m.Features);
        // ToList turns the capped sequence into the IReadOnlyList that Items expects.
        obj["ownFaces"] = Items(m.Faces.Take(FaceLines).ToList());
        if (m.Faces.Count > FaceLines)
        {
            // The key is present only when faces were cut off; 45 faces give ownFacesHidden = 15.
            obj["ownFacesHidden"] = m.Faces.Count - FaceLines;
        }
        // Число граней по всей модели — не длина ownFaces.
        obj["faceCount"] = m.FaceCount;
        return obj;
    }

    public static string Describe(AppearanceState s)
    {
        List<string> parts = [AppearanceColor.Format(s.Color)];
        // Full opacity is not printed, and the threshold lets a read-back value slightly under 1
        // count as opaque; 0.456 prints as "непрозрачность 0.46".
        if (s.Opacity < 0.999999)
        {
            parts.Add(FormattableString.Invariant($"непрозрачность {s.Opacity:0.##}"));
        }
        // A null Finish is described as its own finish instead of being left out, so every line
        // names a finish.
        parts.Add(s.Finish is { } f ? FinishName(f) : "отделка своя");
        if (s.Texture is { } tex)
        {
            parts.Add(AppearanceTextures.Describe(tex));
        }
        // Own/inherited always comes last, which is the flag FrozenInherited compares.
        parts.Add(s.Own ? "свой" : "унаследован");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// The four known finishes map to fixed lowercase names, and any other value falls back to its
    /// enum name in lowercase.
    /// </summary>
    public static string FinishName(AppearanceFinish f) =>
        f switch
        {
            AppearanceFinish.Matte => "matte",
            AppearanceFinish.Satin => "satin",
            AppearanceFinish.Glossy => "glossy",
            AppearanceFinish.Metal => "metal",
            _ => f.ToString().ToLowerInvariant(),
        };

    private static string Item(AppearanceItem i, string indexFormat)
    {
        // Bodies, faces and components pass "[{0}]" and features pass "#{0}", so index 3 becomes
        // "[3]" or "#3".
        string id = string.Format(CultureInfo.InvariantCulture, indexFormat, i.Index);
        if (!string.IsNullOrEmpty(i.Name))
        {
            // An empty or null name adds nothing, leaving just the index.
            id += " «" + i.Name + "»";
        }

        return id + ": " + Describe(i.State);
    }

    private static JsonObject State(AppearanceState s)
    {
        // Opacity is rounded to 3 decimals, and colour uses the same AppearanceColor.Format as the
        // text report.
        JsonObject o = new() { ["color"] = AppearanceColor.Format(s.Color), ["opacity"] = Math.Round(s.Opacity, 3), ["own"] = s.Own };
        if (s.Finish is { } f)
        {
            o["finish"] = FinishName(f);
        }

        if (s.Texture is { } tex)
        {
            // Параметры — как заданы; имя — по рисунку, а без него — по рельефу.
            o["texture"] = new JsonObject
            {
                ["name"] = AppearanceTextures.DisplayName(tex.File.Length > 0 ? tex.File : (tex.ReliefFile ?? "")),
                ["file"] = tex.File, // пусто — рисунка нет
                ["width"] = Math.Round(tex.Width, 3),
                ["height"] = Math.Round(tex.Height, 3),
                ["relief"] = tex.ReliefFile != null,
                ["reliefFile"] = tex.ReliefFile,
                ["reliefPlacement"] = tex.ReliefFile == null ? null : new JsonObject
                {
                    ["width"] = Math.Round(tex.ReliefWidth, 3), ["height"] = Math.Round(tex.ReliefHeight, 3),
                    ["offsetX"] = Math.Round(tex.ReliefOffsetX, 3), ["offsetY"] = Math.Round(tex.ReliefOffsetY, 3),
                    ["angle"] = Math.Round(tex.ReliefAngle, 3),
                },
                ["offsetX"] = Math.Round(tex.OffsetX, 3), ["offsetY"] = Math.Round(tex.OffsetY, 3),
                ["angle"] = Math.Round(tex.Angle, 3),
                ["cutout"] = tex.CutoutFile == null ? null : new JsonObject
                {
                    ["name"] = AppearanceTextures.DisplayName(tex.CutoutFile), ["file"] = tex.CutoutFile,
                    ["width"] = Math.Round(tex.CutoutWidth, 3), ["height"] = Math.Round(tex.CutoutHeight, 3),
                    ["offsetX"] = Math.Round(tex.CutoutOffsetX, 3), ["offsetY"] = Math.Round(tex.CutoutOffsetY, 3),
                    ["angle"] = Math.Round(tex.CutoutAngle, 3),
                },
            };
        }

        return o;
    }

    /// <summary>
    /// Each entry is the State object with "index" added and "name" added only when it is
    /// non-empty; the JsonNode cast gives the collection expression the element type that JsonArray
    /// takes.
    /// </summary>
    private static JsonArray Items(IReadOnlyList<AppearanceItem> items) =>
        new([.. items.Select(i =>
        {
            JsonObject o = State(i.State);
            o["index"] = i.Index;
            if (!string.IsNullOrEmpty(i.Name))
            {
                o["name"] = i.Name;
            }

            return (JsonNode)o;
        })]);
}

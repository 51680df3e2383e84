/*
 * Exercises embodiments through ServerHarness: each test creates a part with a marking, adds
 * embodiments and reads the JSON returned by the embodiment tool, document_list and
 * describe_model. A number is appended to the base marking, so АБВ.001 plus 01 gives АБВ.001-01.
 * Later actions address embodiments by that suffix, by full marking or by index. xUnit builds a
 * fresh instance per test, so each test gets its own temporary directory, which Dispose deletes
 * recursively.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Исполнения через сервер: список, добавление, переключение, переименование, удаление, файлы по исполнениям.</summary>
public sealed class EmbodimentJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-emb").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task AddSwitchRenameAndDeleteEmbodiments()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", name = "Болт", marking = "АБВ.001" });
        // Adding number 01 appends "-01" to the base marking.
        Assert.Contains("\"fullMarking\": \"АБВ.001-01\"", await server.OkAsync("embodiment", new { action = "add", number = "01" }));
        // A mirror embodiment is added under parent -01 and reports that parent's suffix as
        // ownerMarking.
        var mirror = await server.OkAsync("embodiment", new { action = "add", kind = "mirror", number = "02", parent = "-01" });
        Assert.Contains("\"mirrored\": true", mirror);
        Assert.Contains("\"ownerMarking\": \"-01\"", mirror);
        Assert.Contains("\"variantName\": \"Лёгкий\"", await server.OkAsync("embodiment", new { action = "add", kind = "variant", number = "Лёгкий", parent = "-01" }));

        // Switching reports the embodiment that was current before, and document_list then shows
        // the new marking.
        var set = await server.OkAsync("embodiment", new { action = "set", target = "-02" });
        Assert.Contains("\"previous\": {", set);
        Assert.Contains("\"marking\": \"АБВ.001-02\"", await server.OkAsync("document_list"));
        // Index 2 is -02, which is already current, so the call reports that instead of switching.
        Assert.Contains("\"alreadyCurrent\": true", await server.OkAsync("embodiment", new { action = "set", index = 2 }));

        Assert.Contains("\"fullMarking\": \"АБВ.001-03\"", await server.OkAsync("embodiment", new { action = "rename", target = "-02", number = "03" }));
        // A variant carries a name rather than a marking, so renaming it is refused.
        Assert.Contains("вариант, своего обозначения у него нет", await server.FailAsync("embodiment", new { action = "rename", target = "Лёгкий", number = "04" }));
        // 03 is already taken by the renamed embodiment, so adding it again fails, and the message
        // gives that as the usual cause.
        Assert.Contains("Обычная причина — такое обозначение уже занято", await server.FailAsync("embodiment", new { action = "add", number = "03" }));

        var deleted = await server.OkAsync("embodiment", new { action = "delete", target = "-03" });
        // The delete records exactly one entry in server.Asked.
        Assert.Single(server.Asked);
        Assert.Contains("\"deleted\": {", deleted);
        Assert.Contains("Базовое исполнение удалить нельзя", await server.FailAsync("embodiment", new { action = "delete", target = "0" }));
        // After the deletion the variant moves up to index 2, and the error lists every remaining
        // embodiment with its index.
        Assert.Contains("Исполнение «-99» не найдено. Есть: 0=АБВ.001 (текущее), 1=-01, 2=вариант «Лёгкий».", await server.FailAsync("embodiment", new { action = "set", target = "-99" }));
        Assert.Contains("Неизвестное действие «copy»", await server.FailAsync("embodiment", new { action = "copy" }));
    }

    [Fact]
    public async Task EmbodimentsKeepTheirOwnPartInfoAndVariablesThroughSaveAndOpen()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", name = "Вал", marking = "ВАЛ.01" });
        await server.OkAsync("set_variable", new { variables = new[] { new { name = "L", expression = "10" } } });
        // depended = false is passed so that -01 can keep its own name, material and variable
        // value.
        await server.OkAsync("embodiment", new { action = "add", number = "01", depended = false });
        await server.OkAsync("embodiment", new { action = "set", target = "-01" });
        await server.OkAsync("set_part_info", new { name = "Вал короткий", material = "Сталь 45", density = 7.85 });
        await server.OkAsync("set_variable", new { variables = new[] { new { name = "L", expression = "20" } } });
        var path = Path.Combine(_dir, "val.m3d");
        await server.OkAsync("document_save", new { path });
        await server.OkAsync("document_close");
        await server.OkAsync("document_open", new { path });

        var list = Rows(await server.OkAsync("embodiment", new { action = "list" }));
        // The base row has an empty material, which produces the double space. -01 reads back as
        // current because it was current when saved.
        Assert.Equal(["ВАЛ.01 Вал  False", "-01 Вал короткий Сталь 45 True"],
            list.Select(e => $"{e.GetProperty("marking")} {e.GetProperty("name")} {e.GetProperty("material")} {e.GetProperty("isCurrent")}"));
        Assert.All(list, e => Assert.Equal(0, e.GetProperty("depth").GetInt32()));
        await server.OkAsync("embodiment", new { action = "set", target = "ВАЛ.01" });
        Assert.Contains("\"name\": \"Вал\"", await server.OkAsync("document_list"));
        // Switching back to the base shows that the material set on -01 did not leak into it.
        Assert.Equal("", Rows(await server.OkAsync("embodiment", new { action = "list" }))[0].GetProperty("material").GetString());
        Assert.Contains("\"value\": 10", await server.OkAsync("set_variable", new { name = "L" }));
        await server.OkAsync("embodiment", new { action = "set", index = 1 });
        // Each embodiment keeps its own value of L: 10 for the base, 20 for -01.
        Assert.Contains("\"value\": 20", await server.OkAsync("set_variable", new { name = "L" }));
    }

    [Fact]
    public async Task ExportFileNamesFollowTheEmbodiments()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", marking = "АБВ.001" });
        await server.OkAsync("embodiment", new { action = "add", number = "01" });
        var path = Path.Combine(_dir, "bolt.m3d");
        await server.OkAsync("document_save", new { path });
        var names = await server.OkAsync("embodiment", new { action = "file_names" });
        // Each embodiment gets the saved file name with "_" and its marking or suffix appended.
        Assert.Contains(ToolJson(Path.Combine(_dir, "bolt_АБВ.001.m3d")), names);
        Assert.Contains(ToolJson(Path.Combine(_dir, "bolt_-01.m3d")), names);
        // Given an explicit path, its folder and extension replace those of the saved file.
        Assert.Contains(ToolJson(Path.Combine(_dir, "out", "bolt_-01.step")),
            await server.OkAsync("embodiment", new { action = "file_names", path = Path.Combine(_dir, "out", "bolt.step") }));
    }

    [Fact]
    public async Task ComponentEmbodimentIsListedAndSwitched()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part", name = "Болт", marking = "АБВ.001" });
        await server.OkAsync("embodiment", new { action = "add", number = "01" });
        var bolt = Path.Combine(_dir, "bolt.m3d");
        await server.OkAsync("document_save", new { path = bolt });
        await server.OkAsync("document_create", new { type = "assembly" });
        await server.OkAsync("assembly_add_component", new { path = bolt });
        // Embodiments of a component are listed through its index: base plus -01 gives 2.
        Assert.Equal(2, Rows(await server.OkAsync("embodiment", new { action = "list", component = 0 })).Count);
        await server.OkAsync("embodiment", new { action = "set", index = 1, component = 0 });
        Assert.Contains("обозн. «АБВ.001-01»", await server.OkAsync("describe_model", new { sections = "components" }));
        // An out-of-range component index is refused with the count and the valid range.
        Assert.Contains("Компонента с индексом 3 нет: в сборке их 1 (0…0)", await server.FailAsync("embodiment", new { action = "list", component = 3 }));
    }

    /// <summary>
    /// Reads the tool's JSON text as a top-level array and returns its elements.
    /// </summary>
    private static List<System.Text.Json.JsonElement> Rows(string json) =>
        [.. System.Text.Json.JsonDocument.Parse(json).RootElement.EnumerateArray()];

    /// <summary>
    /// Relaxed escaping keeps Cyrillic unescaped, so the quoted path compares with the tool's JSON
    /// output as raw text.
    /// </summary>
    private static string ToolJson(string text) => System.Text.Json.JsonSerializer.Serialize(text,
        new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}

/*
 * Integration tests that drive a server harness by tool name and assert on the text each tool
 * returns. `OkAsync` expects success and `FailAsync` expects a tool error. Each test starts its
 * own harness with `await using`, so connection, open documents and the operation log do not carry
 * over between tests. Within a test the call order matters: tools like `set_part_info`,
 * `document_save` and `document_close` act on whatever document the earlier calls left active.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Работы платформы через сервер: подключение, документы, журнал операций.</summary>
public sealed class ServerJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary folder for saved
    /// documents and logs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kompas-jobs").FullName;

    /// <summary>
    /// Recursive delete is needed because the tests write into subfolders such as "new" and "log".
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ConnectAndStatusReportTheInstance()
    {
        await using var server = await ServerHarness.StartAsync();
        // Before any `kompas_connect` call, the status reports that nothing is connected.
        Assert.Contains("Не подключено", await server.OkAsync("kompas_status"));
        // An unknown instance mode comes back as a tool error that quotes the rejected value.
        Assert.Contains("Неизвестный режим подключения «weird»", await server.FailAsync("kompas_connect", new { instance = "weird" }));
        // The reply for the "private" mode names the application and its version, and calls the
        // instance private.
        var connected = await server.OkAsync("kompas_connect", new { instance = "private" });
        Assert.Contains("KOMPAS.Application.7, версия 25.0.0.1", connected);
        Assert.Contains("приватный", connected);
        Assert.Contains("Подключено", await server.OkAsync("kompas_status"));
    }

    [Fact]
    public async Task PartKeepsNameMarkingAndMaterialThroughSaveCloseAndOpen()
    {
        await using var server = await ServerHarness.StartAsync();
        // The reply is JSON, and the part name given at creation appears as `partName`.
        Assert.Contains("\"partName\": \"Вал\"", await server.OkAsync("document_create", new { type = "part", name = "Вал", marking = "АБВ.001" }));
        await server.OkAsync("set_part_info", new { material = "Сталь 45", density = 7.85 });
        // The "new" subfolder does not exist yet, so this save only passes if a missing folder is
        // handled.
        var path = Path.Combine(_dir, "new", "val.m3d");
        Assert.Contains(path, await server.OkAsync("document_save", new { path }));
        await server.OkAsync("document_create", new { type = "drawing" });
        // Closing all covers both the saved part and the unsaved drawing.
        Assert.Contains("Закрыто документов: 2", await server.OkAsync("document_close", new { all = true }));
        // Closing both documents leaves exactly one entry in `server.Asked`, not one per document.
        Assert.Single(server.Asked);
        // Reopening the saved file must restore the name, marking and material set before the
        // save.
        await server.OkAsync("document_open", new { path });
        var list = await server.OkAsync("document_list");
        Assert.Contains("\"material\": \"Сталь 45\"", list);
        Assert.Contains("\"name\": \"Вал\"", list);
        Assert.Contains("\"marking\": \"АБВ.001\"", list);
    }

    [Fact]
    public async Task ActivateSaveAndCloseOneDocument()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "fragment" });
        await server.OkAsync("document_create", new { type = "assembly" });
        // Indexes are zero-based, so 0 is the fragment created first.
        Assert.Contains("сделан активным", await server.OkAsync("document_activate", new { index = 0 }));
        // With two documents open, index 5 is out of range and the error states how many are open.
        Assert.Contains("Документа [5] нет — открыто 2", await server.FailAsync("document_activate", new { index = 5 }));
        // A newly created document has no file yet, so saving it without a path fails.
        Assert.Contains("передайте path", await server.FailAsync("document_save"));
        await server.OkAsync("document_save", new { path = Path.Combine(_dir, "f.frw") });
        // After the first save with a path, a save without one reuses that file.
        Assert.Equal("Сохранено.", await server.OkAsync("document_save"));
        // Without `all`, only the active document is closed.
        Assert.Equal("Документ закрыт.", await server.OkAsync("document_close"));
        Assert.DoesNotContain("f.frw", await server.OkAsync("document_list"));
    }

    [Fact]
    public async Task CodeOwnErrorsComeBackAsToolErrors()
    {
        await using var server = await ServerHarness.StartAsync();
        // Failures detected by the server's own code come back as tool errors here, not as thrown
        // exceptions.
        Assert.Contains("Не удалось открыть документ", await server.FailAsync("document_open", new { path = Path.Combine(_dir, "missing.m3d") }));
        Assert.Contains("Неизвестный тип", await server.FailAsync("document_create", new { type = "mesh" }));
        await server.OkAsync("document_create", new { type = "part" });
        // The empty material check fires even though a density is given.
        Assert.Contains("Наименование материала не задано", await server.FailAsync("set_part_info", new { material = "", density = 1.2 }));
        Assert.Contains("material без density", await server.FailAsync("set_part_info", new { material = "PLA" }));
    }

    [Fact]
    public async Task DeclinedConfirmationLeavesDocumentsOpen()
    {
        await using var server = await ServerHarness.StartAsync();
        await server.OkAsync("document_create", new { type = "part" });
        // From here on the harness declines confirmation requests, so `document_close` with `all`
        // fails and the part stays open.
        server.ConfirmAction = "decline";
        Assert.Contains("не подтвердил", await server.FailAsync("document_close", new { all = true }));
        Assert.Contains("\"type\": \"Part\"", await server.OkAsync("document_list"));
    }

    [Fact]
    public async Task OperationLogWritesOneLinePerCall()
    {
        await using var server = await ServerHarness.StartAsync();
        var file = Path.Combine(_dir, "log", "ops.jsonl");
        // Enabling the log echoes the file path; the "log" subfolder does not exist yet.
        Assert.Contains(file, await server.OkAsync("operation_log", new { enabled = true, path = file }));
        await server.FailAsync("kompas_connect", new { instance = "weird" });
        Assert.Contains("выключен", await server.OkAsync("operation_log", new { enabled = false }));
        var lines = File.ReadAllLines(file);
        // Only two lines are written: the enabling call itself, then the failed connect. The
        // disabling call is not logged.
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"tool\":\"operation_log\"", lines[0]);
        Assert.Contains("\"tool\":\"kompas_connect\"", lines[1]);
        Assert.Contains("\"ok\":false", lines[1]);
    }
}

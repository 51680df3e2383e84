/*
 * Pins down, through xUnit facts and theories, the parsing, error-text, operation-log, output-path
 * and interop-discovery rules of the server's core library. Each test builds its input directly
 * (strings, JSON documents, exception chains, temporary folders and zip archives) and checks the
 * exact result or exception message the core code gives back. All file-system tests work inside
 * one temporary directory that is created per class instance and removed in Dispose. The helpers
 * Dir, DirWith and Install lay out folders, empty DLL files and a fake SDK archive under it. The
 * session test uses real KompasSession connections rather than stubs.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Diagnostics;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Permissions;
using Kompas.Mcp.Core.Startup;

namespace Kompas.Mcp.Tests;

/// <summary>
/// xUnit creates a new instance for every test, so each test gets its own _temp folder and its own
/// Dispose call.
/// </summary>
public sealed class PlatformRulesTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named folder with this prefix under the system temp
    /// path, so parallel test classes never collide.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("platform-rules-").FullName;

    public void Dispose()
    {
        // Cleanup swallows only I/O and access errors, so a file still held open does not fail the
        // test. The folder is then left behind, and any other exception still propagates.
        try { Directory.Delete(_temp, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Describe puts this prefix before the reason when the tool is named "t"; tests append the
    /// expected reason to it.
    /// </summary>
    private const string Failed = "Инструмент «t» не выполнен: ";

    private string Dir(params string[] parts)
    {
        // The collection expression prepends _temp to the parts. CreateDirectory succeeds on an
        // existing folder, so calling Dir("cache") again returns the same folder.
        var dir = Path.Combine([_temp, .. parts]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Parse trims and ignores case, accepts English and Russian synonyms, and maps null to Shared.
    /// </summary>
    [Theory]
    [InlineData(null, KompasInstanceMode.Shared)]
    [InlineData(" Shared ", KompasInstanceMode.Shared)]
    [InlineData("ОБЩИЙ", KompasInstanceMode.Shared)]
    [InlineData("private", KompasInstanceMode.Private)]
    [InlineData("OWN", KompasInstanceMode.Private)]
    [InlineData("new", KompasInstanceMode.Private)]
    [InlineData("Приватный", KompasInstanceMode.Private)]
    [InlineData("attach", KompasInstanceMode.AttachOnly)]
    [InlineData("Attach-Only", KompasInstanceMode.AttachOnly)]
    [InlineData("attachonly", KompasInstanceMode.AttachOnly)]
    public void InstanceParse_MapsSynonyms(string? value, KompasInstanceMode expected) =>
        Assert.Equal(expected, KompasInstanceSettings.Parse(value));

    [Fact]
    public void InstanceParse_UnknownValueThrowsInsteadOfFallingBack()
    {
        // A typo must not silently become the default mode; the message lists the allowed values,
        // starting with shared.
        var ex = Assert.Throws<ArgumentException>(() => KompasInstanceSettings.Parse("shard"));
        Assert.StartsWith("Неизвестный режим подключения «shard». Допустимы: shared", ex.Message);
        Assert.Equal("value", ex.ParamName);
        // The optional form does not swallow a typo either.
        Assert.Throws<ArgumentException>(() => KompasInstanceSettings.ParseOptional("shard"));
    }

    /// <summary>
    /// A blank string yields null (no mode chosen), while known words map exactly as Parse maps
    /// them.
    /// </summary>
    [Theory]
    [InlineData(" ", null)]
    [InlineData("shared", KompasInstanceMode.Shared)]
    [InlineData("own", KompasInstanceMode.Private)]
    public void InstanceParseOptional_BlankMeansNotSet(string? value, KompasInstanceMode? expected) =>
        Assert.Equal(expected, KompasInstanceSettings.ParseOptional(value));

    /// <summary>
    /// Only the exact, case-sensitive tokens "--version" and "-v" count, in any position ("-v"
    /// after "--stdio" still counts). "-V", "--Version" and a bare "version" do not, and an empty
    /// argument list gives false.
    /// </summary>
    [Theory]
    [InlineData(true, "--version")]
    [InlineData(true, "--stdio", "-v")]
    [InlineData(false, "-V")]
    [InlineData(false, "--Version", "version")]
    [InlineData(false)]
    public void VersionRequest_IsExactAndCaseSensitive(bool expected, params string[] args) =>
        Assert.Equal(expected, CliArguments.IsVersionRequest(args));

    [Fact]
    public void Describe_KeepsThreeDistinctReasonsOfTheChain()
    {
        // The messages run A, B, B, C, D. Describe joins them with " ← ", drops the repeated B and
        // stops after three reasons, so D never shows.
        var chain = new InvalidOperationException("A",
            new InvalidOperationException("B",
                new InvalidOperationException("B",
                    new InvalidOperationException("C", new InvalidOperationException("D")))));
        Assert.Equal("Инструмент «extrude» не выполнен: A ← B ← C", ToolErrorText.Describe("extrude", chain));
        // A blank tool name drops the quoted name from the prefix rather than printing empty
        // quotes.
        Assert.Equal("Инструмент не выполнен: A", ToolErrorText.Describe(" ", new InvalidOperationException("A")));
        // No link gives text: only the type name is left.
        Assert.Equal(Failed + "InvalidOperationException", ToolErrorText.Describe("t", new InvalidOperationException("  ")));
    }

    [Fact]
    public void Describe_HidesInternalFaultsAndHiddenDetailRecoversThem()
    {
        // Describe looks through the AggregateException and keeps the readable message. It
        // replaces the NullReferenceException link with InternalFailure so internal details are
        // not shown to the client.
        var ex = new AggregateException(new InvalidOperationException("сборка не выполнена",
            new NullReferenceException("obj was null")));
        Assert.Equal($"{Failed}сборка не выполнена ← {ToolErrorText.InternalFailure}", ToolErrorText.Describe("t", ex));
        // HiddenDetail returns "Type: message" of the internal fault that Describe hid, so it can
        // still be logged.
        Assert.Equal("NullReferenceException: obj was null", ToolErrorText.HiddenDetail(ex));
        // When the top exception is itself an internal fault, that one is reported, not the
        // NullReferenceException below it.
        Assert.Equal("InvalidCastException: bad cast",
            ToolErrorText.HiddenDetail(new InvalidCastException("bad cast", new NullReferenceException("later"))));
        // ArgumentException and InvalidOperationException are not internal faults, so nothing is
        // hidden and the result is null.
        Assert.Null(ToolErrorText.HiddenDetail(new InvalidOperationException("x", new ArgumentException("y"))));
        Assert.StartsWith("внутренний сбой сервера; повтор с теми же аргументами не поможет", ToolErrorText.InternalFailure);
    }

    /// <summary>
    /// .NET appends the parameter name to an ArgumentException message. Describe drops that tail
    /// and adds "[параметр name]" only when the name is not "value" and the message does not
    /// already contain it; a null name adds nothing.
    /// </summary>
    [Theory]
    [InlineData("Bad value", "path", "Bad value [параметр path]")]
    [InlineData("Bad input", "value", "Bad input")]
    [InlineData("Bad path here", "path", "Bad path here")]
    [InlineData("Bad value", null, "Bad value")]
    public void Describe_ArgumentExceptionDropsParameterTail(string message, string? param, string expected) =>
        Assert.Equal(Failed + expected, ToolErrorText.Describe("t", new ArgumentException(message, param)));

    /// <summary>
    /// JSON binding errors become "wrong argument shape" text, with " по пути &lt;path&gt;" only
    /// when a path exists. The .NET target type is rewritten as a kind: Int32 becomes integer,
    /// Double becomes number, String[] becomes an array of String, and nested A.Outer+Dto becomes
    /// object Dto. Other messages are cut before " Line".
    /// </summary>
    [Theory]
    [InlineData("Could not be converted to System.Int32. Path: $.n", "$.n", " по пути $.n: ожидается целое число")]
    [InlineData("converted to System.Double.", null, ": ожидается число")]
    [InlineData("converted to System.String[].", "$", " по пути $: ожидается массив String")]
    [InlineData("converted to A.Outer+Dto.", "$", " по пути $: ожидается объект Dto")]
    [InlineData("'x' is invalid. Line 0", "$", " по пути $: 'x' is invalid")]
    public void Describe_RewritesJsonErrors(string message, string? path, string expected) =>
        Assert.Equal($"{Failed}неверная форма аргумента{expected}; сверьтесь со схемой инструмента",
            ToolErrorText.Describe("t", new JsonException(message, path, null, null)));

    [Fact]
    public void Describe_AddsReconnectAdviceWhenServerIsLost()
    {
        // unchecked is needed because this HRESULT is above int.MaxValue and so is negative as an
        // int.
        const int rpcUnavailable = unchecked((int)0x800706BA);
        // The COM error is the second inner exception of the aggregate, so detection must scan all
        // inner exceptions, not only the first.
        var lost = new AggregateException(new InvalidOperationException("A"), new COMException("RPC", rpcUnavailable));
        var text = ToolErrorText.Describe("t", lost);
        Assert.StartsWith(Failed + "A ← процесс КОМПАС не отвечает", text);
        Assert.EndsWith("несохранённая работа потеряна вместе со старым.", text);
        // The advice comes on top of the three-reason cap.
        var deep = new InvalidOperationException("A", new InvalidOperationException("B",
            new InvalidOperationException("C", new COMException("D", rpcUnavailable))));
        // Three kept reasons plus the reconnect advice split into exactly four parts on the arrow
        // separator.
        Assert.Equal(4, ToolErrorText.Describe("t", deep).Split(" ← ").Length);
        // A COM error with a different HRESULT gets no reconnect hint, so the advice depends on
        // that one code.
        Assert.DoesNotContain("kompas_connect", ToolErrorText.Describe("t", new COMException("E", unchecked((int)0x80004005))));
    }

    /// <summary>
    /// The "&lt;server&gt;_" prefix is removed regardless of case, but only when the underscore
    /// follows it directly; another server's prefix is left alone.
    /// </summary>
    [Theory]
    [InlineData("kompas_feature_delete", "kompas", "feature_delete")]
    [InlineData("KOMPAS_feature_delete", "kompas", "feature_delete")]
    [InlineData("cad_feature_delete", "cad", "feature_delete")]
    [InlineData("cad_feature_delete", "kompas", "cad_feature_delete")]
    [InlineData("kompasfeature_delete", "kompas", "kompasfeature_delete")]
    public void Normalize_StripsServerPrefix(string tool, string server, string expected) =>
        Assert.Equal(expected, DestructiveTools.Normalize(tool, server));

    /// <summary>
    /// Delete tools always ask, even with a JSON null root, in any case and with or without the
    /// prefix. document_close asks only when "all" is JSON true, and embodiment asks only when
    /// action trims and case-folds to "delete". feature_create ignores the same keys, so the tool
    /// name chooses which argument rule applies.
    /// </summary>
    [Theory]
    [InlineData("feature_delete", "{}", "удаление операции из дерева")]
    [InlineData("Kompas_Assembly_Delete", "null", "удаление компонента или сопряжения")]
    [InlineData("drawing_delete", "{}", "удаление вида или объекта чертежа")]
    [InlineData("delete_variable", "{\"unused\":true}", "удаление переменной")]
    [InlineData("kompas_document_close", "{\"all\":true}", "закрытие ВСЕХ документов без сохранения")]
    [InlineData("document_close", "{\"all\":\"true\"}", null)]
    [InlineData("document_close", "[true]", null)]
    [InlineData("document_close", "{}", null)]
    [InlineData("EMBODIMENT", "{\"action\":\" Delete \"}", "удаление исполнения")]
    [InlineData("embodiment", "{\"action\":\"set\"}", null)]
    [InlineData("embodiment", "{\"action\":true}", null)]
    [InlineData("feature_create", "{\"all\":true,\"action\":\"delete\"}", null)]
    public void Judge_AsksOnlyForDestructiveCalls(string tool, string args, string? reason)
    {
        // RootElement is valid only while its JsonDocument lives, so the using keeps it alive
        // through Judge.
        using var doc = JsonDocument.Parse(args);
        var verdict = DestructiveTools.Judge(tool, doc.RootElement);
        // The verdict's flag must be true exactly when a reason is given.
        Assert.Equal(new DestructiveVerdict(reason is not null, reason), verdict);
    }

    /// <summary>
    /// Keys match regardless of case, with "-" or "_" as optional separators, and the value is
    /// trimmed. Non-string values give null, and the first matching key decides: a blank first
    /// match returns null even though a later key has a value. The separate keys "trace" and
    /// "parent" never combine.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("{\"traceparent\":\"  00-ab  \"}", "00-ab")]
    [InlineData("{\"x\":1,\"Trace-Parent\":\"t1\"}", "t1")]
    [InlineData("{\"TRACE_PARENT\":\"t2\"}", "t2")]
    [InlineData("{\"traceparent\":5}", null)]
    [InlineData("{\"traceparent\":{\"a\":\"b\"}}", null)]
    [InlineData("{\"traceparent\":null}", null)]
    [InlineData("{\"traceparent\":\"  \",\"trace_parent\":\"late\"}", null)]
    [InlineData("{\"trace\":\"x\",\"parent\":\"y\"}", null)]
    public void Traceparent_ReadsFirstMatchingKey(string? meta, string? expected) =>
        Assert.Equal(expected, TraceContext.Traceparent(meta is null ? null : JsonNode.Parse(meta)!.AsObject()));

    /// <summary>
    /// The timestamp has a +03:00 offset so the tests can see conversion to UTC; other tests change
    /// fields through record "with" copies.
    /// </summary>
    private static OperationLogEntry Entry(string tool = "extrude") => new()
    {
        Timestamp = new DateTimeOffset(2024, 1, 2, 3, 4, 5, 678, TimeSpan.FromHours(3)),
        Tool = tool,
        Ok = true,
    };

    /// <summary>
    /// Returns property names in written order, so assertions can check field order, not just
    /// presence.
    /// </summary>
    private static string[] Names(JsonElement e) => e.EnumerateObject().Select(p => p.Name).ToArray();

    [Fact]
    public void ToJson_WritesFixedFieldsFirstAndSkipsUnsetOptionalOnes()
    {
        // Empty strings, null, ProgressRequested false and an empty argument map all count as
        // unset and are left out. Mrtr false is still written.
        var entry = Entry() with
        {
            Ok = false, Duration = TimeSpan.FromMilliseconds(1.6), Session = "", Client = null,
            Trace = "", Mrtr = false, ProgressRequested = false,
            Arguments = new Dictionary<string, JsonElement>(),
        };
        using var doc = JsonDocument.Parse(entry.ToJson());
        var root = doc.RootElement;
        Assert.Equal(["ts", "tool", "ms", "ok", "mrtr"], Names(root));
        // The +03:00 time 03:04 is written as 00:04 with a Z suffix.
        Assert.Equal("2024-01-02T00:04:05.678Z", root.GetProperty("ts").GetString());
        // 1.6 ms is written as 2, so the duration is rounded rather than truncated.
        Assert.Equal(2, root.GetProperty("ms").GetInt64());
        Assert.False(root.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void ToJson_WritesAllFieldsAndTruncatesLongOnes()
    {
        using var args = JsonDocument.Parse("{\"d\":5,\"name\":\"Вал\"}");
        // Trace has 250 characters and Result has 1200, so both go past their limits.
        var entry = Entry() with
        {
            Session = "s1", Client = "claude 1.0", Trace = new string('t', 250), Protocol = "2025-06-18",
            Negotiated = "2025-03-26", Elicitation = "accepted", Mrtr = true, ProgressRequested = true,
            Arguments = args.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value),
            Result = new string('r', 1200),
        };
        var line = entry.ToJson();
        Assert.Contains("\"name\":\"Вал\"", line); // Cyrillic stays readable
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        Assert.Equal(["ts", "tool", "ms", "ok", "session", "client", "traceparent", "protocol", "negotiated",
            "elicitation", "mrtr", "progress", "args", "result", "resultChars"], Names(root));
        // "+50" means TraceLimit is 200: 250 − 200 = 50 characters dropped.
        Assert.Equal(new string('t', OperationLogEntry.TraceLimit) + "…[+50 симв.]", root.GetProperty("traceparent").GetString());
        Assert.Equal(5, root.GetProperty("args").GetProperty("d").GetInt32());
        // "+700" means ResultLimit is 500: 1200 − 500 = 700.
        Assert.Equal(new string('r', OperationLogEntry.ResultLimit) + "…[+700 симв.]", root.GetProperty("result").GetString());
        // resultChars keeps the length before truncation.
        Assert.Equal(1200, root.GetProperty("resultChars").GetInt32());
    }

    [Fact]
    public void ToJson_ErrorSuppressesResultAndOversizedArgsBecomeString()
    {
        // The root is a JSON string of 9000 "x" characters.
        using var big = JsonDocument.Parse(JsonSerializer.Serialize(new string('x', 9000)));
        var entry = Entry() with
        {
            Ok = false, Error = "нет активного документа", Result = "ignored",
            Arguments = new Dictionary<string, JsonElement> { ["text"] = big.RootElement },
        };
        using var doc = JsonDocument.Parse(entry.ToJson());
        var root = doc.RootElement;
        Assert.Equal("нет активного документа", root.GetProperty("error").GetString());
        // On failure the result is left out even though Result is set.
        Assert.False(root.TryGetProperty("result", out _));
        Assert.False(root.TryGetProperty("resultChars", out _));
        var args = root.GetProperty("args");
        // Arguments over ArgumentsLimit are logged as truncated text instead of a JSON object.
        Assert.Equal(JsonValueKind.String, args.ValueKind);
        Assert.StartsWith("{\"text\":\"xxx", args.GetString());
        // The serialized map is {"text":" (9 characters) plus 9000 x plus "} (2 characters), so
        // 9011 characters; the tail counts 9011 minus the limit.
        Assert.EndsWith($"…[+{9000 + 11 - OperationLogEntry.ArgumentsLimit} симв.]", args.GetString());
    }

    /// <summary>
    /// Text at or under the limit is kept unchanged. Longer text keeps the first limit characters
    /// plus an ellipsis and the count of what was dropped ("abcdef" at 4 drops 2). A limit of 0
    /// turns truncation off.
    /// </summary>
    [Theory]
    [InlineData("abcdef", 4, "abcd…[+2 симв.]")]
    [InlineData("abcd", 4, "abcd")]
    [InlineData("abcdef", 0, "abcdef")]
    public void Truncate_CutsAndCountsTheRest(string text, int limit, string expected) =>
        Assert.Equal(expected, OperationLogEntry.Truncate(text, limit));

    /// <summary>
    /// Null or blank leaves logging on. Only the trimmed, case-insensitive words 0, false, off, no
    /// and disabled turn it off; anything else, "2" included, turns it on.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(" ", true)]
    [InlineData("0", false)]
    [InlineData(" FALSE ", false)]
    [InlineData("off", false)]
    [InlineData("No", false)]
    [InlineData("disabled", false)]
    [InlineData("yes", true)]
    [InlineData("2", true)]
    public void ParseEnabled_OnlyExplicitNoTurnsOff(string? value, bool expected) =>
        Assert.Equal(expected, OperationLogSettings.ParseEnabled(value));

    /// <summary>
    /// Input is trimmed and blank gives null. A trailing separator, or a last segment with no
    /// extension (even below a dotted folder like a.b), is taken as a directory and gets
    /// DefaultFileName appended.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("  ", null)]
    [InlineData(" run.log ", "run.log")]
    [InlineData("logs/", "logs/|")]
    [InlineData("a.b/c", "a.b/c|")]
    public void ResolveFile_AppendsDefaultNameToDirectories(string? path, string? expected)
    {
        // "dir|" stands for Path.Combine(dir, DefaultFileName).
        var want = expected is not null && expected.EndsWith('|')
            ? Path.Combine(expected[..^1], OperationLogSettings.DefaultFileName)
            : expected;
        Assert.Equal(want, OperationLogSettings.ResolveFile(path));
    }

    /// <summary>
    /// "off" keeps the path while turning logging off. An enabled flag with no usable path gives
    /// disabled and a null path, because there is nowhere to write.
    /// </summary>
    [Theory]
    [InlineData(null, "x.jsonl", true, "x.jsonl")]
    [InlineData("off", "x.jsonl", false, "x.jsonl")]
    [InlineData("1", null, false, null)]
    [InlineData("1", " ", false, null)]
    public void SettingsParse_LogNeedsAPath(string? enabled, string? path, bool expectEnabled, string? expectPath) =>
        Assert.Equal(new OperationLogOptions(expectEnabled, expectPath), OperationLogSettings.Parse(enabled, path));

    [Fact]
    public void OperationLog_EnableWriteDisableCycle()
    {
        // The log starts off, so it has nowhere to write yet.
        var log = new OperationLog(new OperationLogOptions(false, null));
        var built = 0;
        log.Write(() => { built++; return Entry(); });
        Assert.Equal(0, built); // a disabled log never builds entries

        // A trailing slash marks a folder, so Enable appends DefaultFileName and returns the
        // resulting file path.
        var file = log.Enable(Path.Combine(_temp, "logs") + "/");
        Assert.Equal(Path.Combine(_temp, "logs", OperationLogSettings.DefaultFileName), file);
        Assert.True(log.Enabled);

        log.Write(() => Entry("a"));
        log.Write(Entry("b"));
        // A null entry is skipped and not counted.
        log.Write((OperationLogEntry?)null);
        Assert.Equal(2, log.WrittenCount);

        // An exception from the factory is caught and kept as LastError, not thrown; nothing is
        // written and the count stays at 2.
        log.Write(() => throw new InvalidOperationException("фабрика упала"));
        Assert.Equal("фабрика упала", log.LastError);
        Assert.Equal(2, log.WrittenCount);
        log.Write(Entry("c"));
        Assert.Null(log.LastError); // a successful write clears the error

        // Entry "d" is written while disabled and must never reach the file.
        log.Disable();
        log.Write(Entry("d"));
        Assert.Equal(file, log.Enable()); // the path is kept after Disable
        log.Write(Entry("e"));

        // Each entry is one JSON line. The file order a, b, c, e shows that d was skipped and the
        // failed factory added no line.
        var tools = File.ReadAllLines(file).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("tool").GetString());
        Assert.Equal(["a", "b", "c", "e"], tools);
        // WrittenCount keeps counting across Disable and Enable.
        Assert.Equal(4, log.WrittenCount);
    }

    [Fact]
    public void OperationLog_WriteFailureIsKeptNotThrown()
    {
        var file = Path.Combine(_temp, "w.jsonl");
        // Options that are enabled and carry a file path turn the log on at construction.
        var log = new OperationLog(new OperationLogOptions(true, file));
        Assert.True(log.Enabled);
        Assert.Equal(file, log.Path);
        // A folder at the file's path makes the append fail, and the failure must land in
        // LastError.
        Directory.CreateDirectory(file); // the log file is now a directory
        log.Write(Entry());
        Assert.NotNull(log.LastError);
        Assert.Equal(0, log.WrittenCount);
    }

    [Fact]
    public void OperationLog_BadPathLeavesLogOff()
    {
        // A path ending in a separator is rejected at construction: the log stays off with no path
        // and keeps the reason in LastError.
        var log = new OperationLog(new OperationLogOptions(true, _temp + "/"));
        Assert.False(log.Enabled);
        Assert.Null(log.Path);
        Assert.Contains("указывает на каталог, а не на файл", log.LastError);
        Assert.Equal("Журнал операций выключен.", log.Describe());

        // Enable() without arguments falls back to the environment variable, so the check runs
        // only when that variable is unset; otherwise the user's path could turn the log on.
        if (Environment.GetEnvironmentVariable(OperationLogSettings.PathVariable) is null)
        {
            var ex = Assert.Throws<ArgumentException>(() => log.Enable());
            Assert.StartsWith("Путь к файлу журнала не задан: укажите параметр path или переменную окружения KOMPAS_MCP_OPLOG_PATH.", ex.Message);
            Assert.False(log.Enabled);
        }
    }

    /// <summary>
    /// Prepare creates the missing parent folders and returns the full path, but it does not create
    /// the file itself.
    /// </summary>
    [Fact]
    public void OutputPath_CreatesMissingFoldersAndReturnsFullPath()
    {
        var target = Path.Combine(_temp, "a", "b", "part.m3d");
        Assert.Equal(target, OutputPath.Prepare(target));
        Assert.True(Directory.Exists(Path.Combine(_temp, "a", "b")));
        Assert.False(File.Exists(target));
    }

    /// <summary>
    /// Empty paths, trailing separators and paths the system rejects (a NUL character) fail with
    /// ArgumentException tagged with the caller's parameter name. The NUL case ends in the system's
    /// own message after the colon.
    /// </summary>
    [Theory]
    [InlineData("", "Путь к файлу не задан.")]
    [InlineData("dir/", "Путь «dir/» указывает на каталог, а не на файл.")]
    [InlineData("a\0b", "Некорректный путь «a\0b»: ")]
    public void OutputPath_RejectsBadPaths(string path, string message)
    {
        var ex = Assert.Throws<ArgumentException>(() => OutputPath.Prepare(path, "target"));
        Assert.StartsWith(message, ex.Message);
        Assert.Equal("target", ex.ParamName);
    }

    [Fact]
    public void OutputPath_FolderThatCannotBeCreatedIsInvalidOperation()
    {
        var blocker = Path.Combine(_temp, "blocker");
        // A file named "blocker" stands where a folder must be created, so creating the folder
        // fails; this is reported as InvalidOperationException, not as a bad argument.
        File.WriteAllText(blocker, "");
        var ex = Assert.Throws<InvalidOperationException>(() => OutputPath.Prepare(Path.Combine(blocker, "sub", "f.txt")));
        Assert.StartsWith($"Каталог «{Path.Combine(blocker, "sub")}» не существует и не создаётся: ", ex.Message);
    }

    /// <summary>
    /// A folder counts as usable only when it contains all four of these assemblies.
    /// </summary>
    private static readonly string[] Required = ["KompasAPI7.dll", "Kompas6API5.dll", "Kompas6Constants.dll", "Kompas6Constants3D.dll"];

    /// <summary>
    /// Empty files are enough here: the tests pass with them, so resolution looks at which files
    /// exist.
    /// </summary>
    private string DirWith(string name, IEnumerable<string> files)
    {
        var dir = Dir(name);
        foreach (var f in files) File.WriteAllBytes(Path.Combine(dir, f), []);
        return dir;
    }

    /// <summary>
    /// Builds a fake install root with SDK/Samples/CSharp.zip holding empty entries with the given
    /// names. Disposing the archive at the end of the method finishes the file, and the method
    /// returns the root, not the SDK folder.
    /// </summary>
    private string Install(string name, params string[] entries)
    {
        var sdk = Dir(name, "SDK", "Samples");
        using var zip = ZipFile.Open(Path.Combine(sdk, "CSharp.zip"), ZipArchiveMode.Create);
        foreach (var e in entries) zip.CreateEntry(e);
        return Path.Combine(_temp, name);
    }

    [Fact]
    public void Interop_OverrideWinsAndNeverFallsBack()
    {
        var good = DirWith("override", Required);
        var baseDir = DirWith("base", Required);
        var installCalls = 0;
        // The local function counts calls to the install locator and reports that nothing was
        // found.
        string? Find() { installCalls++; return null; }

        // The override is trimmed before use.
        Assert.Equal(good, new KompasInteropProvider($"  {good} ", baseDir, Dir("cache"), Find).ResolveDirectory());

        var partial = DirWith("partial", Required.Skip(1));
        // An override missing one assembly fails outright, even though baseDir is complete, and
        // the locator is never called.
        var ex = Assert.Throws<KompasInteropException>(() =>
            new KompasInteropProvider(partial, baseDir, Dir("cache"), Find).ResolveDirectory());
        Assert.StartsWith($"В каталоге из переменной KOMPAS_INTEROP_DIR ({partial}) нет интероп-сборок КОМПАС", ex.Message);
        Assert.Equal(0, installCalls);

        // A blank override is ignored; the server's own directory comes next.
        Assert.Equal(baseDir, new KompasInteropProvider(" ", baseDir, Dir("cache"), Find).ResolveDirectory());
        // Even when the fallback is used, a complete baseDir is enough without asking the locator.
        Assert.Equal(0, installCalls);
    }

    [Fact]
    public void Interop_MissingInstallOrSdkFailsAndFailureIsNotCached()
    {
        // baseDir lacks one assembly, so resolution has to go on to the install locator.
        var baseDir = DirWith("base", Required.Take(3));
        var bare = Dir("bare-install");
        string? install = null;
        var calls = 0;
        var provider = new KompasInteropProvider(null, baseDir, Dir("cache"), () => { calls++; return install; });

        var ex = Assert.Throws<KompasInteropException>(provider.ResolveDirectory);
        Assert.StartsWith($"Не удалось найти интероп-сборки КОМПАС ({string.Join(", ", Required)}).", ex.Message);
        Assert.Contains("Причина: КОМПАС-3D не найден: COM-класс KOMPAS.Application не зарегистрирован", ex.Message);

        // The next call finds an install without the SDK archive, and the error names the exact
        // missing file.
        install = bare;
        ex = Assert.Throws<KompasInteropException>(provider.ResolveDirectory);
        Assert.Contains($"({bare}) нет компонента SDK — отсутствует файл {Path.Combine(bare, "SDK", "Samples", "CSharp.zip")}.", ex.Message);
        // Two locator calls show that a failure is not cached and each ResolveDirectory tries
        // again.
        Assert.Equal(2, calls);
    }

    [Fact]
    public void Interop_ExtractsCommonDllsIntoKeyedCacheAndReusesIt()
    {
        // The entries mix Common/ and lowercase common/deep/ paths with a .DLL extension, a text
        // file and another top-level folder. The expected files show that nested Common entries
        // are flattened and that readme.txt and the Other/ entry are left out.
        var install = Install("install",
            [.. Required.Select(f => "Common/" + f), "common/deep/KAPITypes.DLL", "Common/readme.txt", "Other/Kompas6API2D5COM.dll"]);
        var cache = Path.Combine(_temp, "cache"); // created on demand
        var archive = new FileInfo(Path.Combine(install, "SDK", "Samples", "CSharp.zip"));
        var calls = 0;
        var provider = new KompasInteropProvider(null, Dir("base"), cache, () => { calls++; return install; });

        var dir = provider.ResolveDirectory();
        // The extracted folder is named after the archive's CacheKey.
        Assert.Equal(Path.Combine(cache, KompasInteropProvider.CacheKey(archive)), dir);
        Assert.Equal(Required.Append("KAPITypes.DLL").Order(), Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        // Only the final folder remains, so the staging folder was renamed or removed.
        Assert.Equal([dir], Directory.GetDirectories(cache)); // staging is gone
        Assert.Equal(dir, provider.ResolveDirectory());
        // The second call returns the remembered folder without asking the locator again.
        Assert.Equal(1, calls); // success is remembered

        // Same size and write time → same key: a fresh provider reuses the cache without opening the archive.
        var stamp = archive.LastWriteTimeUtc;
        // Rewriting the archive as zeros of the same length, then restoring its write time, keeps
        // the key the same. Success then proves the cached folder is reused, since the zero-filled
        // file is no valid zip.
        File.WriteAllBytes(archive.FullName, new byte[archive.Length]);
        File.SetLastWriteTimeUtc(archive.FullName, stamp);
        Assert.Equal(dir, new KompasInteropProvider(null, Dir("base"), cache, () => install).ResolveDirectory());
    }

    [Fact]
    public void Interop_ArchiveWithoutCommonDllsFails()
    {
        // Neither entry qualifies: one DLL sits outside Common/ and the Common/ entry is not a
        // DLL.
        var install = Install("install", "Other/KompasAPI7.dll", "Common/KompasAPI7.txt");
        var cache = Dir("cache");
        var ex = Assert.Throws<KompasInteropException>(
            new KompasInteropProvider(null, Dir("base"), cache, () => install).ResolveDirectory);
        Assert.Contains("нет ожидаемых сборок в каталоге Common/.", ex.Message);
        // A failed extraction leaves no ".tmp-" staging folder in the cache.
        Assert.DoesNotContain(Directory.GetDirectories(cache), d => Path.GetFileName(d).StartsWith(".tmp-"));
    }

    [Fact]
    public void CacheKey_IsShortHexThatFollowsTheArchive()
    {
        var file = new FileInfo(Path.Combine(_temp, "a.zip"));
        // Appending a byte changes the file size. Refresh is needed because FileInfo caches its
        // length and times after the first read.
        File.WriteAllBytes(file.FullName, [1, 2, 3]);
        var key = KompasInteropProvider.CacheKey(file);
        Assert.Matches("^[0-9a-f]{16}$", key);
        File.AppendAllText(file.FullName, "x");
        file.Refresh();
        Assert.NotEqual(key, KompasInteropProvider.CacheKey(file));
    }

    /// <summary>
    /// Names are compared without extension and regardless of case, so a name that includes ".dll"
    /// fails, and null gives false.
    /// </summary>
    [Theory]
    [InlineData("kompasapi7", true)]
    [InlineData("KAPITypes", true)]
    [InlineData("KompasAPI7.dll", false)]
    [InlineData(null, false)]
    public void IsKompasAssembly_MatchesSimpleNamesIgnoringCase(string? name, bool expected) =>
        Assert.Equal(expected, KompasInteropProvider.IsKompasAssembly(name));

    /// <summary>
    /// A quoted command yields the text inside the quotes, while empty or unclosed quotes give
    /// null. An unquoted command is trimmed and cut after ".exe" regardless of case; without ".exe"
    /// the whole trimmed text is returned.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("  ", null)]
    [InlineData("\"C:\\K\\Bin\\kompas.exe\" /x", "C:\\K\\Bin\\kompas.exe")]
    [InlineData("\"\" /x", null)]
    [InlineData("\"", null)]
    [InlineData("\"C:\\K\\kompas.exe", null)]
    [InlineData("  C:\\K\\Bin\\KOMPAS.EXE /Automation ", "C:\\K\\Bin\\KOMPAS.EXE")]
    [InlineData("C:\\K\\Bin\\kompas /x", "C:\\K\\Bin\\kompas /x")]
    public void ParseServerCommand_ExtractsExecutable(string? command, string? expected) =>
        Assert.Equal(expected, KompasInstallLocator.ParseServerCommand(command));

    /// <summary>
    /// After the executable is removed, a trailing Bin folder is dropped regardless of case, with
    /// either separator. Another parent folder is kept, and Bin is kept when dropping it would
    /// leave only the root. A bare file name gives null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\K\\Bin\\kompas.exe\" /x", "C:\\K")]
    [InlineData("C:\\K\\bin\\kompas.exe", "C:\\K")]
    [InlineData("/opt/k/Bin/kompas.exe", "/opt/k")]
    [InlineData("C:\\K\\Tools\\kompas.exe", "C:\\K\\Tools")]
    [InlineData("\\Bin\\kompas.exe", "\\Bin")]
    [InlineData("\\kompas.exe", null)]
    [InlineData("kompas.exe", null)]
    [InlineData("", null)]
    public void InstallRoot_StripsExecutableThenBin(string command, string? expected) =>
        Assert.Equal(expected, KompasInstallLocator.InstallRootFromServerCommand(command));

    /// <summary>
    /// Returns the single pid in after but not in before, and 0 when there is none or more than
    /// one. So {1,2} to {7} gives 7, while {1} to {1,2,3} gives 0 because two pids are new.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1, 2 }, new[] { 1, 2, 3 }, 3)]
    [InlineData(new[] { 1, 2 }, new[] { 7 }, 7)]
    [InlineData(new[] { 1, 2 }, new[] { 1, 2 }, 0)]
    [InlineData(new[] { 1 }, new[] { 1, 2, 3 }, 0)]
    [InlineData(new int[0], new int[0], 0)]
    public void SingleNew_PicksOnlyAnUnambiguousNewPid(int[] before, int[] after, int expected) =>
        Assert.Equal(expected, KompasProcesses.SingleNew([.. before], [.. after]));

    [Fact]
    public void Session_AttachFindsInstanceStartedSharedButNotPrivate()
    {
        // These are real connections, and disposing them at the end of the test releases each
        // session.
        using var shared = new KompasSession().Connect(KompasInstanceMode.Shared);
        using var own = new KompasSession().Connect(KompasInstanceMode.Private);
        using var attached = new KompasSession().Connect(KompasInstanceMode.AttachOnly);
        // AttachOnly gets the same application object as the shared session and never the
        // privately started one.
        Assert.Same(shared.Application, attached.Application);
        Assert.NotSame(own.Application, attached.Application);
    }

    [Theory]
    [InlineData(" Shared ", "shared", "SHARED")]
    [InlineData(null, "", "")]
    [InlineData("gost_2_302 ", "gost_2_302", "GOST_2_302")]
    [InlineData("a{b", "a{b", "A{B")]
    public void EnumKey_TrimsAndChangesCase(string? value, string lower, string upper)
    {
        // Key trims and lower-cases, KeyUpper trims and upper-cases, null becomes "", and
        // non-letters pass through.
        Assert.Equal(lower, EnumInput.Key(value, "kind"));
        Assert.Equal(upper, EnumInput.KeyUpper(value, "kind"));
    }

    /// <summary>
    /// Fallback advice used when the packed JSON cannot be turned into a key=value list.
    /// </summary>
    private const string NoExample = "в параметр — только его значение (слово или список через запятую), остальные аргументы — своими полями";

    /// <summary>
    /// An object with fields, even after leading spaces, is echoed back as key=value pairs with
    /// strings quoted and numbers and booleans bare. Arrays, empty objects and broken JSON get the
    /// general advice. Key and KeyUpper run the same check before any case change.
    /// </summary>
    [Theory]
    [InlineData(" {\"type\":\"hole\",\"d\":5,\"deep\":true}", "type=\"hole\", d=5, deep=true")]
    [InlineData("[\"a\",\"b\"]", NoExample)]
    [InlineData("{}", NoExample)]
    [InlineData("{broken", NoExample)]
    public void PackedJson_IsRejectedWithTheIntendedSplit(string value, string example)
    {
        var expected = $"в kind пришёл JSON с аргументами — передайте их отдельными полями: {example}.";
        Assert.Equal(expected, Assert.Throws<ArgumentException>(() => EnumInput.RejectPackedJson(value, "kind")).Message);
        Assert.Equal(expected, Assert.Throws<ArgumentException>(() => EnumInput.Key(value, "kind")).Message);
        Assert.Equal(expected, Assert.Throws<ArgumentException>(() => EnumInput.KeyUpper(value, "kind")).Message);
    }

    /// <summary>
    /// ThrowsAny also accepts ArgumentOutOfRangeException, which the too-large-density case raises
    /// through PartMaterial.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, null, "Передайте name, marking и/или material с density — иначе менять нечего.")]
    [InlineData("Вал", null, null, 1.24, "density без material: плотность задаётся вместе с наименованием материала.")]
    [InlineData(null, null, "PLA", null, "material без density: укажите плотность в г/см³ (PLA 1.24, сталь 7.85).")]
    [InlineData(null, null, "PLA", 1240.0, "Плотность 1240 г/см³ больше")]
    public void PartInfo_RejectsEmptyOrUnpairedInput(string? name, string? marking, string? material, double? density, string message) =>
        Assert.StartsWith(message, Assert.ThrowsAny<ArgumentException>(() => PartInfoInput.Validate(name, marking, material, density)).Message);

    /// <summary>
    /// Any single field is enough, and material with density counts as one pair.
    /// </summary>
    [Theory]
    [InlineData("Вал", null, null, null)]
    [InlineData(null, "АБВГ.123", null, null)]
    [InlineData(null, null, "Сталь 45", 7.85)]
    public void PartInfo_AcceptsAnyFieldAndMaterialPairs(string? name, string? marking, string? material, double? density) =>
        PartInfoInput.Validate(name, marking, material, density);

    // "м*255" stands for 255 letters м.
    private static string? Expand(string? s) =>
        s is not null && s.Split('*') is [var c, var n] ? new string(c[0], int.Parse(n)) : s;

    [Theory]
    [InlineData(" PLA ", 1.24, "PLA")]
    [InlineData("Сталь", 30.0, "Сталь")]
    [InlineData("м*255", 1e-9, "м*255")]
    public void PartMaterial_TrimsNameAndKeepsDensity(string name, double density, string expected) =>
        Assert.Equal((Expand(expected)!, density), PartMaterial.Validate(Expand(name) + " ", density));

    [Theory]
    [InlineData(null, "Наименование материала не задано.")]
    [InlineData("  ", "Наименование материала не задано.")]
    [InlineData("м*256", "Наименование материала длиннее 255 символов.")]
    public void PartMaterial_RejectsBadName(string? name, string message)
    {
        // A 256-character name fails, so 255 is the largest allowed length.
        var ex = Assert.Throws<ArgumentException>(() => PartMaterial.Validate(Expand(name), 1));
        Assert.StartsWith(message, ex.Message);
        Assert.Equal("name", ex.ParamName);
    }

    private const string Positive = "Плотность должна быть положительным конечным числом (г/см³)";

    /// <summary>
    /// 30 itself passes, so the ceiling is inclusive. Values above it fail, and 7850 gets a hint
    /// that kg/m³ was probably meant.
    /// </summary>
    [Theory]
    [InlineData(0.0, Positive)]
    [InlineData(-1.0, Positive)]
    [InlineData(double.NaN, Positive)]
    [InlineData(double.PositiveInfinity, Positive)]
    [InlineData(7850.0, "Плотность 7850 г/см³ больше плотности любого металла (30). Похоже, значение задано в кг/м³")]
    [InlineData(31.0, "Плотность 31 г/см³ больше")]
    public void PartMaterial_RejectsBadDensity(double density, string message)
    {
        var ex = Assert.Throws<ArgumentOutOfRangeException>(() => PartMaterial.Validate("PLA", density));
        Assert.StartsWith(message, ex.Message);
        Assert.Equal("density", ex.ParamName);
    }
}

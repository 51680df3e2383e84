/*
 * Finds the KOMPAS-3D install through its COM registration. For each ProgId in turn, ProgId\CLSID
 * gives a class id, and CLSID\{id}\LocalServer32 gives the server command line. ParseServerCommand
 * cuts the executable path out of that command, and InstallRootFromServerCommand steps up past the
 * file and an optional Bin folder. The first candidate that exists on disk wins. The two parsing
 * methods are plain string work with no registry access.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Interop;

/// <summary>Находит установку КОМПАС-3D через её COM-регистрацию.</summary>
public static class KompasInstallLocator
{
    /// <summary>
    /// Tried in this order, so the first registered ProgId whose path exists wins.
    /// </summary>
    internal static readonly string[] ProgIds =
    [
        "KOMPAS.Application.7",
        "KOMPAS.Application.5",
        "KOMPASLT.Application.5",
    ];

    /// <summary>
    /// Both separators are accepted, so backslash and forward-slash paths parse the same way.
    /// </summary>
    private static readonly char[] Separators = ['\\', '/'];

    /// <summary>Корневой каталог установки КОМПАС-3D, если он зарегистрирован.</summary>
    [SupportedOSPlatform("windows")]
    public static string? TryFindInstallDirectory()
    {
        // An unregistered ProgId, or one whose directory is missing, is skipped rather than
        // reported.
        foreach (var progId in ProgIds)
        {
            var directory = InstallRootFromServerCommand(TryReadLocalServer(progId));
            if (directory != null && Directory.Exists(directory)) return directory;
        }
        return null;
    }

    /// <summary>
    /// Каталог установки КОМПАС: на Windows — зарегистрированной (<see cref="TryFindInstallDirectory"/>); где COM нет,
    /// приложение берётся из сборки рядом с сервером — там и его установка (<see cref="AppContext.BaseDirectory"/>).
    /// </summary>
    public static string? InstallDirectoryOrBesideServer() =>
        OperatingSystem.IsWindows() ? TryFindInstallDirectory() : AppContext.BaseDirectory;

    /// <summary>Исполняемый файл COM-сервера, если он зарегистрирован и существует.</summary>
    [SupportedOSPlatform("windows")]
    public static string? TryFindServerExecutable()
    {
        foreach (var progId in ProgIds)
        {
            var executable = ParseServerCommand(TryReadLocalServer(progId));
            if (executable != null && File.Exists(executable)) return executable;
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? TryReadLocalServer(string progId)
    {
        using var clsid = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID");
        // The class id is the key's default value; a missing key, a non-string value or an empty
        // id stops here with null.
        if (clsid?.GetValue(null) is not string classId || classId.Length == 0) return null;

        using var server = Registry.ClassesRoot.OpenSubKey("CLSID\\" + classId + "\\LocalServer32");
        // Null when LocalServer32 or its default value is absent.
        return server?.GetValue(null) as string;
    }

    /// <summary>Из команды регистрации вырезает исполняемый файл: она может быть с кавычками и аргументами.</summary>
    public static string? ParseServerCommand(string? rawServerCommand)
    {
        if (string.IsNullOrWhiteSpace(rawServerCommand)) return null;

        var value = rawServerCommand.Trim();
        // Quoted form: the path is the text inside the first pair of quotes, so
        // "\"C:\K\Bin\app.exe\" /x" gives C:\K\Bin\app.exe.
        if (value[0] == '"')
        {
            var closingQuote = value.IndexOf('"', 1);
            // closingQuote <= 1 covers both a missing closing quote (-1) and an empty pair "" (1),
            // and both return null.
            return closingQuote <= 1 ? null : value[1..closingQuote];
        }

        // Unquoted form: the path is cut just after the first ".exe", so "C:\K\Bin\app.exe
        // /Automation" gives C:\K\Bin\app.exe; without ".exe" the whole trimmed string is used.
        var exeIndex = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex < 0 ? value : value[..(exeIndex + 4)];
    }

    /// <summary>Сначала режет имя исполняемого файла, затем каталог Bin.</summary>
    public static string? InstallRootFromServerCommand(string? rawServerCommand)
    {
        var executable = ParseServerCommand(rawServerCommand);
        if (executable is null) return null;

        // Example: C:\K\Bin\app.exe trims to C:\K\Bin; its last segment is Bin, so the root
        // becomes C:\K.
        var directory = TrimLastSegment(executable);
        if (directory is null) return null;
        if (!string.Equals(LastSegment(directory), "Bin", StringComparison.OrdinalIgnoreCase)) return directory;
        // If nothing lies above Bin, the Bin directory itself is returned.
        return TrimLastSegment(directory) ?? directory;
    }

    private static string? TrimLastSegment(string path)
    {
        // Trailing separators are stripped first, so "C:\K\" trims to "C:" and not to "C:\K".
        var end = path.TrimEnd(Separators);
        var cut = end.LastIndexOfAny(Separators);
        // A path with no separator, or only a leading one such as "\app.exe", gives null instead
        // of an empty string.
        return cut <= 0 ? null : end[..cut];
    }

    private static string LastSegment(string path)
    {
        var end = path.TrimEnd(Separators);
        var cut = end.LastIndexOfAny(Separators);
        return cut < 0 ? end : end[(cut + 1)..];
    }
}

/*
 * Picks the directory holding the KOMPAS interop assemblies, once per instance, in a fixed order.
 * An explicit override directory comes first and must contain the required files, or an error is
 * thrown. The server's own directory comes next. Last is a cache folder filled from the SDK
 * archive of the installed KOMPAS and named by a hash of that archive's path, size and write time.
 * Extraction goes into a temporary sibling folder that is then moved into place, and each failure
 * is reported as a KompasInteropException that says where the files are expected.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Kompas.Mcp.Core.Interop;

/// <summary>Находит каталог интероп-сборок КОМПАС-3D. Сервер эти сборки не поставляет: каталог берётся из
/// переменной окружения, из каталога сервера или распаковывается из SDK установленного КОМПАС-3D
/// (SDK\Samples\CSharp.zip) в локальный кеш.</summary>
public sealed class KompasInteropProvider
{
    public const string OverrideVariable = "KOMPAS_INTEROP_DIR";

    /// <summary>
    /// Only zip entries under this folder are extracted; the prefix is compared case-insensitively.
    /// </summary>
    private const string ZipEntryFolder = "Common/";

    private readonly string? _overrideDirectory;
    private readonly string _baseDirectory;
    private readonly string _cacheRoot;
    /// <summary>
    /// Passed as a function, so the registry lookup runs only when neither the override nor the
    /// base directory has the files.
    /// </summary>
    private readonly Func<string?> _installDirectory;
    private readonly object _gate = new();
    /// <summary>
    /// Set only after a successful Locate, so a failed attempt leaves it null and the next call
    /// tries again.
    /// </summary>
    private string? _resolved;

    public KompasInteropProvider(string? overrideDirectory, string baseDirectory, string cacheRoot, Func<string?> installDirectory)
    {
        _overrideDirectory = overrideDirectory;
        _baseDirectory = baseDirectory;
        _cacheRoot = cacheRoot;
        _installDirectory = installDirectory ?? throw new ArgumentNullException(nameof(installDirectory));
    }

    /// <summary>
    /// The cache root is %LOCALAPPDATA%\kompas-mcp\interop.
    /// </summary>
    public static KompasInteropProvider CreateDefault() => new(
        overrideDirectory: Environment.GetEnvironmentVariable(OverrideVariable),
        baseDirectory: AppContext.BaseDirectory,
        cacheRoot: Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "kompas-mcp",
            "interop"),
        installDirectory: TryFindInstallDirectory);

    /// <summary>Сборки КОМПАС, которые загружаются из найденного каталога.</summary>
    public static readonly IReadOnlyList<string> AssemblyNames =
    [
        "KompasAPI7",
        "Kompas6API5",
        "Kompas6Constants",
        "Kompas6Constants3D",
        "Kompas6API2D5COM",
        "Kompas6API3D5COM",
        "KAPITypes",
    ];

    /// <summary>
    /// Only these four files are checked; the remaining AssemblyNames are loaded by the resolver
    /// only if their files happen to be present.
    /// </summary>
    private static readonly string[] RequiredFiles =
    [
        "KompasAPI7.dll",
        "Kompas6API5.dll",
        "Kompas6Constants.dll",
        "Kompas6Constants3D.dll",
    ];

    /// <summary>
    /// Matched case-insensitively, so a load request that differs in case is still claimed.
    /// </summary>
    public static bool IsKompasAssembly(string? simpleName) =>
        simpleName is not null && AssemblyNames.Any(name =>
            string.Equals(name, simpleName, StringComparison.OrdinalIgnoreCase));

    public string ResolveDirectory()
    {
        // The lock makes concurrent first callers run Locate just once.
        lock (_gate) return _resolved ?? (_resolved = Locate());
    }

    private string Locate()
    {
        if (!string.IsNullOrWhiteSpace(_overrideDirectory))
        {
            var overridden = _overrideDirectory.Trim();
            if (!HasRequiredFiles(overridden))
                throw new KompasInteropException(
                    $"В каталоге из переменной {OverrideVariable} ({overridden}) нет интероп-сборок КОМПАС " +
                    $"({string.Join(", ", RequiredFiles)}). Уберите переменную, чтобы сервер взял сборки из " +
                    "установленного КОМПАС-3D, либо укажите каталог, где эти файлы лежат.");
            // The files are checked but the directory is not, so no later source is tried.
            return overridden; // явно заданный каталог важнее обнаружения
        }

        // Files shipped beside the server take precedence over anything taken from the install.
        if (HasRequiredFiles(_baseDirectory)) return _baseDirectory;

        var install = _installDirectory();
        if (string.IsNullOrWhiteSpace(install))
            throw new KompasInteropException(Unavailable(
                "КОМПАС-3D не найден: COM-класс KOMPAS.Application не зарегистрирован в системе."));

        var archive = Path.Combine(install, "SDK", "Samples", "CSharp.zip");
        if (!File.Exists(archive))
            throw new KompasInteropException(Unavailable(
                $"в установке КОМПАС ({install}) нет компонента SDK — отсутствует файл {archive}."));

        // Example: if the archive is replaced and its write time changes, the key changes too, so
        // a fresh subfolder is extracted and the old one is left in place.
        var extracted = Path.Combine(_cacheRoot, CacheKey(new FileInfo(archive)));
        // A previous extraction with this key is reused without opening the zip.
        if (HasRequiredFiles(extracted)) return extracted;

        Extract(archive, extracted);
        // Checked again because the archive may lack some of the required DLLs under Common/.
        if (!HasRequiredFiles(extracted))
            throw new KompasInteropException(Unavailable(
                $"в архиве {archive} нет ожидаемых сборок в каталоге {ZipEntryFolder}."));
        return extracted;
    }

    private static string Unavailable(string reason) =>
        "Не удалось найти интероп-сборки КОМПАС (" + string.Join(", ", RequiredFiles) + "). Они не входят " +
        "в поставку сервера и берутся из установленного КОМПАС-3D (SDK\\Samples\\CSharp.zip, каталог " +
        "Common). Причина: " + reason + " Установите КОМПАС-3D вместе с компонентом SDK или укажите " +
        "каталог с этими сборками в переменной окружения " + OverrideVariable + ".";

    /// <summary>Ключ кеша: путь, размер и точное время архива. Меняется архив — меняется ключ, и сервер
    /// распакует заново.</summary>
    public static string CacheKey(FileInfo archive)
    {
        // The path is lowercased, so the same archive spelled with different letter case gives the
        // same key.
        var material = string.Join('|', archive.FullName.ToLowerInvariant(),
            archive.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
            archive.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Keeps the first 16 hex characters, which are 64 bits of the SHA-256 digest.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..16];
        return digest.ToLowerInvariant();
    }

    private static bool HasRequiredFiles(string? directory) =>
        !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) &&
        RequiredFiles.All(file => File.Exists(Path.Combine(directory, file)));

    private static void Extract(string archivePath, string targetDirectory)
    {
        var parent = Path.GetDirectoryName(targetDirectory)
            ?? throw new KompasInteropException("Некорректный путь кеша: " + targetDirectory);
        Directory.CreateDirectory(parent);
        // Staging sits beside the target under the same parent, so Directory.Move only has to
        // rename it.
        var staging = Path.Combine(parent, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(staging);

        try
        {
            using (var archive = ZipFile.OpenRead(archivePath))
            foreach (var entry in archive.Entries)
            {
                if (!entry.FullName.StartsWith(ZipEntryFolder, StringComparison.OrdinalIgnoreCase) ||
                    !entry.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                // entry.Name drops the zip's folder structure, so DLLs in nested folders under
                // Common/ land flat in staging, and a later entry with the same name overwrites an
                // earlier one.
                entry.ExtractToFile(Path.Combine(staging, entry.Name), overwrite: true);
            }

            // неполная прошлая распаковка на месте цели помешала бы переносу — убираем её
            if (Directory.Exists(targetDirectory) && !HasRequiredFiles(targetDirectory))
                try { Directory.Delete(targetDirectory, recursive: true); } catch { /* не фатально */ }

            try
            {
                // The move fails with IOException if the target exists; when another process has
                // already filled it with the required files, that case is accepted.
                Directory.Move(staging, targetDirectory);
            }
            catch (IOException) when (HasRequiredFiles(targetDirectory))
            {
                // другой процесс поспел раньше: ключ кеша совпадает, содержимое то же
            }
        }
        finally
        {
            // Staging remains only when the move did not happen, and it is removed even if
            // extraction threw.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { /* не фатально */ }
        }
    }

    /// <summary>
    /// Off Windows, or on any registry error, this returns null, which Locate reports as KOMPAS not
    /// being found.
    /// </summary>
    private static string? TryFindInstallDirectory()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { return KompasInstallLocator.TryFindInstallDirectory(); }
        catch { return null; }
    }
}

/// <summary>
/// Carries a message that explains where the assemblies are expected and how to supply them.
/// </summary>
public sealed class KompasInteropException : Exception
{
    public KompasInteropException(string message) : base(message) { }
}

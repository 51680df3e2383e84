namespace Kompas.Mcp.Core.Startup;

/// <summary>
/// Exact, case-sensitive match, so "-V" or "--Version" are not version requests.
/// </summary>
public static class CliArguments
{
    //Запрос версии: --version или -v в любом месте командной строки
    public static bool IsVersionRequest(string[] args)
        => args.Any(a => string.Equals(a, "--version", StringComparison.Ordinal)
                         || string.Equals(a, "-v", StringComparison.Ordinal));
}

/*
 * Decides whether a local HTTP request may be served. IsAllowed rejects any client that is not on
 * loopback. It then rebuilds the request's own origin from the scheme and Host, and requires it to
 * be a bare loopback http(s) origin. A missing Origin header is accepted; a present one must match
 * that origin in scheme and port, with the host compared case-insensitively. TryLocalOrigin parses
 * both origins, and IsLoopback first unwraps IPv4-mapped IPv6 addresses.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Kompas.Mcp.Core.Startup;

//Доступ к локальному HTTP: только loopback-клиент, локальный Host и (если есть) Origin того же адреса
public static class LocalHttpAccess
{
    public static bool IsAllowed(IPAddress remote, string scheme, string host, string? origin)
    {
        if (remote is null || !IsLoopback(remote) || string.IsNullOrWhiteSpace(host))
            return false;

        if (!TryLocalOrigin(scheme + "://" + host, out var self))
            return false;

        return origin is null
            || (TryLocalOrigin(origin, out var other)
                && other.Scheme == self.Scheme
                && other.Port == self.Port
                && string.Equals(other.Host, self.Host, StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryLocalOrigin(string value, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("http" or "https")
            || parsed.UserInfo.Length != 0
            || parsed.AbsolutePath != "/"
            || parsed.Query.Length != 0
            || parsed.Fragment.Length != 0)
            return false;

        // Uri.Host keeps the brackets of an IPv6 literal such as [::1], so they are trimmed before
        // parsing. Any name other than localhost must parse as a loopback address.
        if (!string.Equals(parsed.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            && (!IPAddress.TryParse(parsed.Host.Trim('[', ']'), out var address) || !IsLoopback(address)))
            return false;

        uri = parsed;
        return true;
    }

    private static bool IsLoopback(IPAddress address)
        => IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);
}

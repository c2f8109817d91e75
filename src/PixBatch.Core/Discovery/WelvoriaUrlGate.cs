/*
 * Accepts a string as a link only if it parses as an absolute https URI on the single allowed
 * host, with no user info and no port other than 443. TryValidate runs the checks in order and
 * stops at the first failure, setting a short reason code and leaving uri null. IsAllowed wraps it
 * when only the yes/no answer is needed.
 */
namespace PixBatch.Core.Discovery;

public static class WelvoriaUrlGate
{
    public const string AllowedHost = "welvoria.cc";

    public static bool TryValidate(string? value, out Uri? uri, out string? reason)
    {
        uri = null;
        reason = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            reason = "empty";
            return false;
        }

        // Relative strings such as "/apps" fail here, because only absolute URIs are accepted.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed))
        {
            reason = "not-absolute";
            return false;
        }

        if (!parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            reason = "scheme";
            return false;
        }

        if (!string.IsNullOrEmpty(parsed.UserInfo))
        {
            reason = "userinfo";
            return false;
        }

        if (!parsed.IsDefaultPort && parsed.Port != 443)
        {
            reason = "port";
            return false;
        }

        // Host must be exactly welvoria.cc; IsDefaultPort/Port already blocks odd ports
        if (!string.Equals(parsed.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
        {
            reason = "host";
            return false;
        }

        if (parsed.Host.Contains(':', StringComparison.Ordinal)
            || (parsed.AbsoluteUri.Contains('@', StringComparison.Ordinal) && !string.IsNullOrEmpty(parsed.UserInfo)))
        {
            reason = "host";
            return false;
        }

        uri = parsed;
        return true;
    }

    public static bool IsAllowed(string? value) => TryValidate(value, out _, out _);
}

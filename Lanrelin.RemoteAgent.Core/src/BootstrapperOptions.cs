namespace Lanrelin.RemoteAgent.Core;

public sealed record BootstrapperOptions(string EnrollmentToken, Uri ApiBase, Uri? RelayUrl, bool Quiet)
{
    public static bool TryParse(string[] args, out BootstrapperOptions? options, out string? error)
    {
        options = null;
        error = null;
        string? token = null, api = null, relay = null;
        var quiet = false;
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            if (argument.Equals("/quiet", StringComparison.OrdinalIgnoreCase) || argument.Equals("/qn", StringComparison.OrdinalIgnoreCase)) quiet = true;
            else
            {
                // Any argument that is not a flag needs a value, even an unknown one, so a
                // trailing "/foo" reports a missing value rather than an unknown option.
                if (index + 1 >= args.Length) { error = $"A value is required after {argument}."; return false; }
                var value = args[++index];
                if (argument.Equals("/token", StringComparison.OrdinalIgnoreCase)) token = value;
                else if (argument.Equals("/api", StringComparison.OrdinalIgnoreCase)) api = value;
                else if (argument.Equals("/relay", StringComparison.OrdinalIgnoreCase)) relay = value;
                else { error = $"Unknown option: {argument}."; return false; }
            }
        }

        if (string.IsNullOrWhiteSpace(token)) { error = "The one-time enrollment token is missing. Open the RackApp installer page and use its download link or command."; return false; }
        // Allows up to 512 characters from ASCII letters, digits and - _ . ~, the unreserved URI
        // characters of RFC 3986.
        if (token.Length > 512 || token.Any(static character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_' && character != '.' && character != '~')) { error = "The enrollment token is not valid."; return false; }
        if (!TrySecureUri(api, webSocket: false, out var apiUri)) { error = "The RackApp API address is missing or must use HTTPS."; return false; }
        Uri? relayUri = null;
        // A blank relay counts as absent; otherwise it must be wss, or ws on a loopback host.
        if (!string.IsNullOrWhiteSpace(relay) && !TrySecureUri(relay, webSocket: true, out relayUri)) { error = "The relay address must use WSS."; return false; }
        options = new(token, apiUri!, relayUri, quiet);
        return true;
    }
    private static bool TrySecureUri(string? value, bool webSocket, out Uri? uri)
    {
        uri = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed)) return false;
        var secure = webSocket ? "wss" : Uri.UriSchemeHttps;
        var development = webSocket ? "ws" : Uri.UriSchemeHttp;
        if (!parsed.Scheme.Equals(secure, StringComparison.OrdinalIgnoreCase) && !(parsed.IsLoopback && parsed.Scheme.Equals(development, StringComparison.OrdinalIgnoreCase))) return false;
        uri = parsed;
        return true;
    }
}

/*
 * Builds and parses lobby join invites. Link puts the code in the fragment of the play page.
 * TryRead accepts either such a link or a bare code. On success it yields either a canonical
 * lowercase hyphenated GUID or a six-character uppercase code taken from CodeAlphabet.
 */
namespace HorrorTag.Networking;

/// <summary>Privacy-preserving join invite: the fragment never reaches the page server.</summary>
public static class LobbyInvite
{
    public const string HomePage = "https://game.example/";
    public const string PlayPage = "https://game.example/play";
    // Excludes ambiguous pairs 0/O and 1/I.
    public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string FragmentPrefix = "#join=";

    public static string Link(string code) => $"{PlayPage}{FragmentPrefix}{code}";

    public static bool TryRead(string input, out string code)
    {
        var normalized = input.Trim();
        code = string.Empty;
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            // The link must match exactly. Any mismatch returns false at once rather than falling
            // back to bare-code parsing.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "game.example" || !uri.IsDefaultPort
                || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/play" || uri.Query.Length != 0
                || !uri.Fragment.StartsWith(FragmentPrefix, StringComparison.Ordinal)) return false;
            normalized = uri.Fragment[FragmentPrefix.Length..];
        }
        // Format "D" accepts only the 36-character hyphenated form, and the all-zero GUID is
        // rejected.
        if (Guid.TryParseExact(normalized, "D", out var lobbyId) && lobbyId != Guid.Empty)
        {
            code = lobbyId.ToString("D");
            return true;
        }
        normalized = normalized.ToUpperInvariant();
        // For example, "ab3kmz" becomes "AB3KMZ" and passes, but "ab0kmz" fails on the zero.
        if (normalized.Length is not 6 || !normalized.All(CodeAlphabet.Contains)) return false;
        code = normalized;
        return true;
    }
}

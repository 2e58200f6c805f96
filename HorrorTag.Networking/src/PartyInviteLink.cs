/*
 * Builds invite links of the form origin + "play#party=" + code, and reads back either such a link
 * or a bare code, returning the code only when it has the expected shape.
 */
namespace HorrorTag.Networking;

public static class PartyInviteLink
{
    /// <summary>
    /// 32 hex digits, a '.', then 43 characters from letters, digits, '-' and '_'.
    /// </summary>
    public const int CodeLength = 76;
    private const string FragmentPrefix = "#party=";

    /// <summary>
    /// The code sits in the fragment.
    /// </summary>
    public static string Create(Uri origin, string code) => new Uri(origin, "play").AbsoluteUri + FragmentPrefix + code;

    public static bool TryRead(Uri origin, string input, out string code)
    {
        code = string.Empty;
        string value = input.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            // A pasted link must match origin's scheme, host (case-insensitive), port and exact
            // /play path, with no query.
            if (uri.Scheme != origin.Scheme || !string.Equals(uri.IdnHost, origin.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                uri.Port != origin.Port || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/play" || uri.Query.Length != 0 ||
                !uri.Fragment.StartsWith(FragmentPrefix, StringComparison.Ordinal)) return false;
            value = uri.Fragment[FragmentPrefix.Length..];
        }
        // Position 32 must be the dot, and the part before it must parse as a non-empty Guid in
        // "N" format.
        if (value.Length != CodeLength || value[32] != '.' ||
            !Guid.TryParseExact(value.AsSpan(0, 32), "N", out var id) || id == Guid.Empty) return false;
        foreach (char c in value.AsSpan(33))
            if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_') return false;
        code = value;
        return true;
    }
}

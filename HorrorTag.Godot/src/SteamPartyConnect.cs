using System;
using System.Security.Cryptography;
using System.Text;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

/// <summary>Prefixes Steam invites with the relay identity without extending the party link format.</summary>
internal static class SteamPartyConnect
{
    internal static string Create(Uri relay, string code) => Prefix(relay) + code;

    internal static bool TryRead(Uri relay, string connect, out string code)
    {
        code = string.Empty;
        var prefix = Prefix(relay);
        // The length is checked first, so a connect string must be exactly the prefix plus one
        // invite code before anything else is parsed.
        return connect.Length == prefix.Length + PartyInviteLink.CodeLength
            && connect.StartsWith(prefix, StringComparison.Ordinal)
            && PartyInviteLink.TryRead(relay, connect[prefix.Length..], out code);
    }

    /// <summary>
    /// The prefix carries the first 8 bytes, as 16 hex characters, of a SHA-256 of the relay's
    /// scheme, host and port. Invites from a different relay fail the prefix match, and the path is
    /// ignored.
    /// </summary>
    static string Prefix(Uri relay)
    {
        var authority = relay.GetLeftPart(UriPartial.Authority);
        var identity = SHA256.HashData(Encoding.UTF8.GetBytes(authority));
        return "lorvonor-party=" + Convert.ToHexString(identity.AsSpan(0, 8)) + ".";
    }
}

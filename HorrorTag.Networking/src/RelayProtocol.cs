/*
 * Resolves the relay service's base address and defines the records used for transport and
 * verified-identity exchanges. FromEnvironment feeds Parse, which falls back to the default URL,
 * validates the address and ends its path with a slash. PublicLobbiesUri and WebSocketBaseUri
 * derive from that base.
 */
using System;

namespace HorrorTag.Networking;

public readonly record struct TransportPacket(
    string SenderId,
    ReadOnlyMemory<byte> Payload,
    DeliveryMode Delivery);

public sealed record RelayConfiguration
{
    public const string DefaultBaseUrl = "https://haunted-hunter.example/";

    public RelayConfiguration(Uri BaseUri) => this.BaseUri = BaseUri;

    public Uri BaseUri { get; init; }

    /// <summary>
    /// Relative resolution needs the trailing slash: a base path /relay would resolve to
    /// /api/lobbies rather than /relay/api/lobbies. Only Parse adds the slash; the constructor does
    /// not.
    /// </summary>
    public Uri PublicLobbiesUri => new(BaseUri, "api/lobbies");

    /// <summary>
    /// Trims before appending, so a base path of /relay/ gives /relay/ws and a base path of / gives
    /// /ws.
    /// </summary>
    public Uri WebSocketBaseUri =>
        new UriBuilder(BaseUri)
        {
            Scheme = BaseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = BaseUri.AbsolutePath.TrimEnd('/') + "/ws",
        }.Uri;

    /// <summary>
    /// The second variable is read only when the first is unset; a first variable set to whitespace
    /// still wins, and Parse then returns the default.
    /// </summary>
    public static RelayConfiguration FromEnvironment() =>
        Parse(
            Environment.GetEnvironmentVariable("HAUNTED_HUNTER_RELAY_URL")
                ?? Environment.GetEnvironmentVariable("HORROR_TAG_RELAY_URL"));

    public static RelayConfiguration Parse(string? value)
    {
        var raw = string.IsNullOrWhiteSpace(value)
            ? DefaultBaseUrl
            : value.Trim();

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException(
                "Relay URL must be an absolute HTTP(S) URL without a query or fragment.");
        }

        // Collapses any trailing slashes to one, for example /relay// becomes /relay/.
        var normalized = new UriBuilder(uri)
        {
            Path = uri.AbsolutePath.TrimEnd('/') + "/",
        };

        return new RelayConfiguration(normalized.Uri);
    }

    public void Deconstruct(out Uri BaseUri)
    {
        BaseUri = this.BaseUri;
    }
}

public sealed record VerifiedIdentityStatus(
    bool Required,
    bool CredentialVerified,
    bool CredentialValid = false);

public sealed record VerifiedIdentityStartRequest(string DisplayName);

public sealed record VerifiedIdentityChallenge(
    Uri BrowserUrl,
    string PollToken,
    DateTimeOffset ExpiresAt);

public sealed record VerifiedIdentityPollRequest(string PollToken);

public sealed record VerifiedIdentityPollResult(
    VerifiedIdentityPollState State,
    PartyCredentials? Credentials = null,
    string? Detail = null);

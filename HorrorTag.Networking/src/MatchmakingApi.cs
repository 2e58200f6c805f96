/*
 * Wraps the matchmaking HTTP endpoints under the lobby API's origin: queueing, polling,
 * cancelling, claiming a relay ticket for an allocation, and listing, blocking or reporting match
 * peers. Every authenticated call goes through Send, which adds the caller's access token as a
 * bearer header and an optional JSON body. Responses then pass through Read or EnsureSuccessful,
 * which turn non-success statuses into LobbyApiException and a JSON null body into
 * InvalidDataException. The class owns one HttpClient created in the constructor, which Dispose
 * releases.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace HorrorTag.Networking;

/// <summary>
/// Sent as the JSON body of JoinAsync; when only a playlist is given, the role is Either and no
/// region or latency is sent.
/// </summary>
public sealed record MatchmakingRequest(
    MatchmakingPlaylist Playlist,
    MatchmakingRole Role = MatchmakingRole.Either,
    string? PreferredRegion = null,
    int? ObservedLatencyMs = null);

public sealed record MatchmakingView(
    MatchmakingPlaylist Playlist,
    MatchmakingState State,
    DateTimeOffset QueuedAt,
    DateTimeOffset ExpiresAt,
    Guid? AllocationId = null,
    MatchmakingRole? AssignedRole = null,
    string? RelayRegion = null);

public sealed record MatchmakingRegions(string[] Available);

/// <summary>Public authenticated-profile presence, deliberately excluding IP and clock data.</summary>
public sealed record PublicMatchPeer(Guid PlayerId, string DisplayName, bool IsBlocked);

/// <summary>
/// Same-origin public matchmaking client for the production web API.
/// It deliberately reuses HorrorTag's current bearer token instead of acquiring an
/// old relay token, because account parties, profile identity and relay tickets all
/// share the same durable identity.
/// </summary>
public sealed class PublicMatchmakingApi : IDisposable
{
    private const string Route = "api/matchmaking/queue";

    private readonly OnlineLobbyApi _gameApi;
    private readonly HttpClient _http;

    public PublicMatchmakingApi(OnlineLobbyApi gameApi)
    {
        _gameApi = gameApi;
        // Redirects are not followed, so a 3xx reply fails the IsSuccessStatusCode check and
        // raises LobbyApiException. With cookies off, the bearer header set in Send is the only
        // credential sent.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            // Relative routes such as the queue route resolve against this origin; a call that
            // runs past the 12 second timeout is cancelled by HttpClient.
            BaseAddress = gameApi.Origin,
            Timeout = TimeSpan.FromSeconds(12)
        };
    }

    public async Task<MatchmakingRegions> GetRegionsAsync(CancellationToken token = default)
    {
        // Uses the client directly rather than Send, so this request carries no Authorization
        // header.
        using var response = await _http.GetAsync($"{Route}/regions", token);
        return await Read<MatchmakingRegions>(response, token);
    }

    public async Task<MatchmakingView> JoinAsync(
        PartyCredentials identity,
        MatchmakingRequest request,
        CancellationToken token = default)
    {
        using var response = await Send(HttpMethod.Post, Route, identity, request, token);
        return await Read<MatchmakingView>(response, token);
    }

    public async Task<MatchmakingView?> GetCurrentAsync(
        PartyCredentials identity,
        CancellationToken token = default)
    {
        using var response = await Send(HttpMethod.Get, Route, identity, null, token);
        // A 204 means the caller has no current queue entry; returning null here keeps Read from
        // trying to parse the empty body.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        return await Read<MatchmakingView>(response, token);
    }

    public async Task CancelAsync(PartyCredentials identity, CancellationToken token = default)
    {
        using var response = await Send(HttpMethod.Delete, Route, identity, null, token);
        await EnsureSuccessful(response, token);
    }

    /// <summary>
    /// Exchanges a live allocation for the ordinary authenticated-profile relay ticket.
    /// Matchmaking itself never embeds IP addresses or a relay endpoint.
    /// </summary>
    public async Task<OnlineTicket> ClaimAsync(
        PartyCredentials identity,
        Guid allocationId,
        CancellationToken token = default)
    {
        // The D format gives the hyphenated 36-character GUID, so the path is the queue route
        // followed by that GUID and then ticket.
        using var response = await Send(HttpMethod.Post, $"{Route}/{allocationId:D}/ticket", identity, null, token);
        var ticket = await Read<OnlineTicket>(response, token);
        // The ticket reaches the caller only after the lobby API's ValidateTicket has run on it;
        // anything that call throws propagates instead.
        _gameApi.ValidateTicket(ticket);
        return ticket;
    }

    /// <summary>
    /// Returns the human beings actually verified into the current open match. There is no
    /// IP address, route, gameplay state or match secret in this response.
    /// </summary>
    public async Task<PublicMatchPeer[]> ListPeersAsync(
        PartyCredentials identity,
        Guid lobbyId,
        CancellationToken token = default)
    {
        using var response = await Send(HttpMethod.Get, PeerRoute(lobbyId), identity, null, token);
        return await Read<PublicMatchPeer[]>(response, token);
    }

    public async Task<PartyBlockResult> BlockPeerAsync(
        PartyCredentials identity,
        Guid lobbyId,
        Guid playerId,
        CancellationToken token = default)
    {
        using var response = await Send(
            HttpMethod.Post,
            $"{PeerRoute(lobbyId)}/{playerId:D}/block",
            identity,
            null,
            token);
        return await Read<PartyBlockResult>(response, token);
    }

    public async Task<PartyReportReceipt> ReportPeerAsync(
        PartyCredentials identity,
        Guid lobbyId,
        Guid playerId,
        PartyReportReason reason,
        string? detail = null,
        CancellationToken token = default)
    {
        // JsonContent.Create uses web serializer defaults, so this anonymous object is sent with
        // camelCase reason and detail properties.
        var body = new { reason, detail };
        using var response = await Send(
            HttpMethod.Post,
            $"{PeerRoute(lobbyId)}/{playerId:D}/report",
            identity,
            body,
            token);
        return await Read<PartyReportReceipt>(response, token);
    }

    private static string PeerRoute(Guid lobbyId) => $"api/matchmaking/matches/{lobbyId:D}/peers";

    private async Task<HttpResponseMessage> Send(
        HttpMethod method,
        string path,
        PartyCredentials identity,
        object? body,
        CancellationToken token)
    {
        // Disposing the request does not dispose the response, which callers own and release
        // through their own using.
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", identity.AccessToken);
        // GET, DELETE and the ticket claim pass null, so those requests go out with no content.
        if (body is not null) request.Content = JsonContent.Create(body);
        return await _http.SendAsync(request, token);
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken token) where T : class
    {
        await EnsureSuccessful(response, token);
        // A body that is the JSON literal null deserializes to null and is turned into
        // InvalidDataException here.
        return await response.Content.ReadFromJsonAsync<T>(token)
            ?? throw new InvalidDataException("The relay returned an empty matchmaking response.");
    }

    private static async Task EnsureSuccessful(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        Problem? problem = null;
        try
        {
            // Only JSON and unsupported-content errors are swallowed, so a 503 with an HTML body
            // still reports "unavailable (503)"; other exceptions propagate.
            problem = await response.Content.ReadFromJsonAsync<Problem>(token);
        }
        catch (JsonException) { }
        catch (NotSupportedException) { }
        throw new LobbyApiException(
            problem?.Detail ?? $"The matchmaking service is unavailable ({(int)response.StatusCode}).",
            response.StatusCode);
    }

    /// <summary>
    /// Disposes the HttpClient, which also releases the handler it created.
    /// </summary>
    public void Dispose() => _http.Dispose();
    /// <summary>
    /// Only the detail member of an error body is read; any other fields are ignored.
    /// </summary>
    private sealed record Problem(string? Detail);
}

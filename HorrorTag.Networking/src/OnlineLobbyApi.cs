/*
 * Wraps the HTTP calls to a lobby service under one fixed origin: a readiness and protocol probe,
 * lobby listing, roster lookup, and create, join and resume calls that return connection tickets.
 * Every response goes through Read, which turns a non-success status into a LobbyApiException,
 * using the server's Detail text when the error body parses. The ticket calls share PostTicket, so
 * ValidateTicket checks each ticket against the same Origin before the caller gets it. The
 * instance owns one HttpClient, which Dispose releases.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace HorrorTag.Networking;

public sealed class OnlineLobbyApi : IDisposable
{
    public static readonly Uri ProductionOrigin = new("https://lobby.example/");
    private readonly HttpClient _http;
    public Uri Origin { get; }

    public OnlineLobbyApi(Uri? origin = null)
    {
        Origin = origin ?? ProductionOrigin;
        if (!Origin.IsAbsoluteUri || Origin.UserInfo.Length != 0 || Origin.AbsolutePath != "/" ||
            Origin.Query.Length != 0 || Origin.Fragment.Length != 0 ||
            (Origin.Scheme != Uri.UriSchemeHttps && (Origin.Scheme != Uri.UriSchemeHttp || !Origin.IsLoopback)))
            throw new ArgumentException("The game server must use HTTPS (or local HTTP for development).", nameof(origin));
        // Redirects are off, so no response can move a request away from Origin; relative paths
        // such as "ready" resolve against BaseAddress, which works because Origin's path is always
        // "/".
        _http = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Origin, Timeout = TimeSpan.FromSeconds(12) };
    }
    private sealed record ReadyResponse(int Protocol);
    private sealed record Problem(string Detail);

    /// <summary>
    /// Same check as ProbeReadinessAsync, with the measured latency dropped.
    /// </summary>
    public Task CheckVersionAsync(CancellationToken token = default) => ProbeReadinessAsync(token);

    public async Task<TimeSpan> ProbeReadinessAsync(CancellationToken token = default)
    {
        long started = Stopwatch.GetTimestamp();
        using var response = await _http.GetAsync("ready", token);
        // GetAsync buffers the body by default, so this latency covers the whole response but not
        // the JSON parse.
        var latency = Stopwatch.GetElapsedTime(started);
        // A 404 is reported as an upgrade here, before Read would raise it as a LobbyApiException.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("The multiplayer service is being upgraded. Please try again shortly.");
        var ready = await Read<ReadyResponse>(response, token);
        if (ready.Protocol != MessageCodec.ProtocolVersion)
            throw new InvalidOperationException("This build and the server need matching game updates. Check for updates and try again.");
        return latency;
    }

    public async Task<OnlineLobby[]> ListAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync("api/lobbies", token);
        return await Read<OnlineLobby[]>(response, token);
    }
    public async Task<OnlineRoster> RosterAsync(Guid lobbyId, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"api/lobbies/{lobbyId:D}", token);
        return await Read<OnlineRoster>(response, token);
    }
    public Task<OnlineTicket> CreateAsync(OnlineCreateRequest request, CancellationToken token = default) => PostTicket("api/lobbies", request, token);

    public Task<OnlineTicket> CreateRegionalPrivateAsync(OnlineCreateRequest request, string region, CancellationToken token = default)
    {
        // Only private rooms can carry a region; the region is escaped so it stays one query
        // value.
        if (!request.IsPrivate) throw new ArgumentException("A regional room must be private.", nameof(request));
        ArgumentException.ThrowIfNullOrWhiteSpace(region);
        return PostTicket("api/lobbies?region=" + Uri.EscapeDataString(region), request, token);
    }
    /// <summary>
    /// The id or code is trimmed and escaped so it fills exactly one path segment.
    /// </summary>
    public Task<OnlineTicket> JoinAsync(string idOrCode, string name, CancellationToken token = default, bool observatoryDemoOnly = false)
        => PostTicket("api/lobbies/" + Uri.EscapeDataString(idOrCode.Trim()) + "/join",
            new { name, observatoryDemoOnly }, token);

    /// <summary>
    /// The resume path reuses the lobby and player ids from an earlier ticket and sends its
    /// ResumeToken.
    /// </summary>
    internal Task<OnlineTicket> ResumeAsync(OnlineTicket ticket, CancellationToken token)
        => PostTicket($"api/lobbies/{ticket.Lobby.Id:D}/players/{ticket.PlayerId:D}/resume", new { ticket.ResumeToken }, token);

    private async Task<OnlineTicket> PostTicket(string path, object body, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(path, body, token);
        var ticket = await Read<OnlineTicket>(response, token);
        ValidateTicket(ticket);
        return ticket;
    }

    public void ValidateTicket(OnlineTicket ticket)
    {
        if (!Uri.TryCreate(ticket.WebSocketUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != (Origin.Scheme == Uri.UriSchemeHttps ? "wss" : "ws") || uri.Host != Origin.Host ||
            uri.Port != Origin.Port || uri.AbsolutePath != "/ws" || uri.UserInfo.Length != 0 ||
            ticket.Lobby.Protocol != MessageCodec.ProtocolVersion ||
            ticket.PlayerId == Guid.Empty ||
            ticket.ReconnectGraceSeconds is < 1 or > 600)
            throw new InvalidDataException("The server returned an incompatible or untrusted connection ticket.");
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken token)
    {
        if (!response.IsSuccessStatusCode)
        {
            Problem? problem = null;
            // An error body that is not JSON is ignored, so the message falls back to the numeric
            // status.
            try { problem = await response.Content.ReadFromJsonAsync<Problem>(token); } catch (JsonException) { }
            throw new LobbyApiException(problem?.Detail ?? $"The multiplayer service is unavailable ({(int)response.StatusCode}).", response.StatusCode);
        }
        // A body of JSON null becomes InvalidDataException instead of returning null.
        return await response.Content.ReadFromJsonAsync<T>(token) ?? throw new InvalidDataException("The server response was empty.");
    }
    public void Dispose() => _http.Dispose();
}

/*
 * Client for the relay's account sign-in flow, sharing the lobby API's origin. BeginAsync starts a
 * sign-in and returns a browser address and a poll token, PollAsync checks that token, and
 * GetStatusAsync reads the current state. Every call goes through Send, which adds an optional
 * bearer token and a JSON body. Read then turns a success into the typed record and any failure
 * into a LobbyApiException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HorrorTag.Networking;

[JsonConverter(typeof(JsonStringEnumConverter<VerifiedIdentityPollState>))]
public enum VerifiedIdentityPollState { Waiting = 1, Verified, Failed }

public sealed class VerifiedIdentityApi : IDisposable
{
    private const string Route = "api/account";

    private readonly HttpClient _http;

    public VerifiedIdentityApi(OnlineLobbyApi gameApi)
    {
        // Redirects and cookies are off, so each response comes straight from the configured
        // origin and only the explicit bearer header carries identity.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = gameApi.Origin,
            Timeout = TimeSpan.FromSeconds(12),
        };
    }

    public async Task<VerifiedIdentityStatus> GetStatusAsync(
        PartyCredentials? identity = null,
        CancellationToken token = default)
    {
        using var response = await Send(HttpMethod.Get, $"{Route}/status", identity, null, token);
        // A 404 is not an error here; it becomes a status of two false flags plus whether
        // credentials were supplied.
        return response.StatusCode == HttpStatusCode.NotFound
            ? new(false, false, identity is not null)
            : await Read<VerifiedIdentityStatus>(response, token);
    }

    public async Task<VerifiedIdentityChallenge> BeginAsync(
        string displayName,
        PartyCredentials? identity = null,
        CancellationToken token = default)
    {
        using var response = await Send(
            HttpMethod.Post,
            $"{Route}/sign-in",
            identity,
            new VerifiedIdentityStartRequest(displayName),
            token);
        var challenge = await Read<VerifiedIdentityChallenge>(response, token);
        var origin = _http.BaseAddress!;
        var browser = challenge.BrowserUrl;
        // The browser address must be absolute and have the client's own scheme, host and port. It
        // must carry no user info and have exactly the sign-in browser path, and the poll token
        // must not be blank; otherwise the challenge is rejected.
        if (browser is null
            || !browser.IsAbsoluteUri
            || browser.Scheme != origin.Scheme
            || browser.IdnHost != origin.IdnHost
            || browser.Port != origin.Port
            || browser.UserInfo.Length != 0
            || browser.AbsolutePath != $"/{Route}/sign-in/browser"
            || string.IsNullOrWhiteSpace(challenge.PollToken))
            throw new InvalidDataException("The relay returned an untrusted sign-in address.");
        return challenge;
    }

    public async Task<VerifiedIdentityPollResult> PollAsync(
        string pollToken,
        PartyCredentials? identity = null,
        CancellationToken token = default)
    {
        using var response = await Send(
            HttpMethod.Post,
            $"{Route}/sign-in/poll",
            identity,
            new VerifiedIdentityPollRequest(pollToken),
            token);
        return await Read<VerifiedIdentityPollResult>(response, token);
    }

    private async Task<HttpResponseMessage> Send(
        HttpMethod method,
        string path,
        PartyCredentials? identity,
        object? body,
        CancellationToken token)
    {
        // The request is disposed once sent, but the response is returned undisposed, so each
        // caller owns it and wraps it in a using.
        using var request = new HttpRequestMessage(method, path);
        if (identity is not null)
            request.Headers.Authorization = new("Bearer", identity.AccessToken);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        return await _http.SendAsync(request, token);
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken token)
        where T : class
    {
        if (response.IsSuccessStatusCode)
        {
            // A success body that deserializes to null is reported as an empty response rather
            // than returned.
            return await response.Content.ReadFromJsonAsync<T>(token)
                ?? throw new InvalidDataException("The sign-in response was empty.");
        }

        Problem? problem = null;
        // An unparseable error body is ignored so the generic message is used, while the HTTP
        // status code is kept either way.
        try { problem = await response.Content.ReadFromJsonAsync<Problem>(token); }
        catch (Exception error) when (error is JsonException or NotSupportedException) { }
        throw new LobbyApiException(problem?.Detail ?? "The relay could not complete sign-in.", response.StatusCode);
    }

    public void Dispose() => _http.Dispose();

    private sealed record Problem(string Detail);
}

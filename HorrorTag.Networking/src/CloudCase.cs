/*
 * Client for the profile cases endpoint on the game server's origin, covering fetching a profile,
 * merging evidence, issuing a device code and linking a device. Every public call goes through
 * Send, which attaches the bearer token and an optional JSON body. Read then either deserializes
 * the success body or raises a LobbyApiException built from the problem body's Detail. GetAsync
 * alone treats 204 No Content as having no profile. The instance owns its HttpClient and releases
 * it in Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace HorrorTag.Networking;

/// <summary>
/// Disallow makes deserialization reject JSON carrying properties this record does not declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CloudCaseMergeRequest(CloudCaseEvidence[] Evidence);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CloudCaseLinkRequest(string Code);

public sealed record CloudCaseDeviceCode(string Code, DateTimeOffset ExpiresAt);

public sealed class CloudCaseProfileApi : IDisposable
{
    private const string Route = "api/profile/cases";

    private readonly HttpClient _http;

    public CloudCaseProfileApi(OnlineLobbyApi gameApi)
    {
        // Redirects are not followed, so a 3xx reply counts as a non-success status and Read
        // throws on it.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            // Relative routes resolve against the game API's origin, and each request is limited
            // to 12 seconds.
            BaseAddress = gameApi.Origin,
            Timeout = TimeSpan.FromSeconds(12)
        };
    }

    public async Task<CloudCaseProfile?> GetAsync(
        PartyCredentials identity,
        CancellationToken token = default)
    {
        using var response = await Send(HttpMethod.Get, Route, identity, null, token)
            .ConfigureAwait(false);
        // Only 204 maps to null; every other status goes through Read, so a failed status throws
        // rather than returning null.
        return response.StatusCode == HttpStatusCode.NoContent
            ? null
            : await Read<CloudCaseProfile>(response, token).ConfigureAwait(false);
    }

    public Task<CloudCaseProfile> MergeAsync(
        PartyCredentials identity,
        CloudCaseEvidence[] evidence,
        CancellationToken token = default)
        => Request<CloudCaseProfile>(
            HttpMethod.Put,
            Route,
            identity,
            new CloudCaseMergeRequest(evidence),
            token);

    public Task<CloudCaseDeviceCode> CreateDeviceCodeAsync(
        PartyCredentials identity,
        CancellationToken token = default)
        => Request<CloudCaseDeviceCode>(
            HttpMethod.Post,
            $"{Route}/device-code",
            identity,
            null,
            token);

    public Task<CloudCaseProfile> LinkDeviceAsync(
        PartyCredentials identity,
        string code,
        CancellationToken token = default)
        => Request<CloudCaseProfile>(
            HttpMethod.Post,
            $"{Route}/device-link",
            identity,
            new CloudCaseLinkRequest(code),
            token);

    private async Task<T> Request<T>(
        HttpMethod method,
        string path,
        PartyCredentials identity,
        object? body,
        CancellationToken token)
        where T : class
    {
        using var response = await Send(method, path, identity, body, token)
            .ConfigureAwait(false);
        return await Read<T>(response, token).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> Send(
        HttpMethod method,
        string path,
        PartyCredentials identity,
        object? body,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", identity.AccessToken);
        // A null body sends the request with no content, as in GetAsync and the device-code call.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        return await _http.SendAsync(request, token).ConfigureAwait(false);
    }

    private static async Task<T> Read<T>(
        HttpResponseMessage response,
        CancellationToken token)
        where T : class
    {
        // Any status outside 200 to 299 lands here; the problem body is read on a best-effort
        // basis first.
        if (!response.IsSuccessStatusCode)
        {
            Problem? problem = null;
            try
            {
                problem = await response.Content
                    .ReadFromJsonAsync<Problem>(token)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (
                error is JsonException or NotSupportedException)
            {
            }

            // If the body is unreadable or has no Detail, the message falls back to the numeric
            // status, e.g. 503 gives "Evidence sync is unavailable (503)."
            throw new LobbyApiException(
                problem?.Detail ?? $"Evidence sync is unavailable ({(int)response.StatusCode}).",
                response.StatusCode);
        }

        // A success body of literal JSON null deserializes to null and is rejected here.
        return await response.Content.ReadFromJsonAsync<T>(token).ConfigureAwait(false)
            ?? throw new InvalidDataException("The relay returned an empty evidence profile.");
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Only Detail is mapped; any other problem fields are ignored.
    /// </summary>
    private sealed record Problem(string? Detail);
}

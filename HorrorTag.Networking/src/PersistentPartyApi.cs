/*
 * Client for a party service reached at the same origin as the game lobby API. Each public call
 * builds a relative path and goes through Send, which attaches the party credential as a bearer
 * token and writes any body as JSON. Calls that return data then go through ReadRequired, which
 * demands a success status and a non-null JSON body, while Delete checks only the status. Failures
 * become a LobbyApiException that carries the service's detail text when it can be parsed. The
 * room calls link parties to game lobbies, and the lobby API validates tickets before one is
 * published and after one is issued.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using HorrorTag.Core;

namespace HorrorTag.Networking;

/// <summary>
/// Returned by PublishRoomAsync; Region defaults to null when the service omits it.
/// </summary>
public sealed record PartyRoomView(
        Guid LobbyId,
        string Name,
        RoundPhase Phase,
        MatchMode MatchMode,
        HouseStyle Style,
        string? Region = null);

/// <summary>
/// Issued inside PartyCreation by CreateAsync and on its own by RotateInviteAsync.
/// </summary>
public sealed record PartyInvite(
        string InviteCode,
        DateTimeOffset ExpiresAt,
        int UsesRemaining);

public sealed record PartyCreation(
        PartyView Party,
        PartyInvite Invite);

/// <summary>
/// Result of BlockAsync; LeftParty is whatever flag the service reports.
/// </summary>
public sealed record PartyBlockResult(bool LeftParty);

public sealed record PartyReportReceipt(Guid ReportId, DateTimeOffset ReceivedAt);

public sealed class PersistentPartyApi : IDisposable
{
        /// <summary>
        /// Has no leading slash, so it resolves against BaseAddress under standard URI rules, and
        /// any path after the origin's last slash is replaced.
        /// </summary>
        const string Route = "api/parties";
        readonly HttpClient _http;
        /// <summary>
        /// Used here only for its Origin and for ValidateTicket.
        /// </summary>
        readonly OnlineLobbyApi _gameApi;

        public PersistentPartyApi(OnlineLobbyApi gameApi)
        {
                _gameApi = gameApi;
                // With redirects off, a 3xx response comes back as is and fails the success check
                // in CheckResponse. With cookies off, identity comes only from the bearer header.
                _http = new HttpClient(new HttpClientHandler
                {
                        AllowAutoRedirect = false,
                        UseCookies = false
                })
                {
                        // When the 12-second timeout expires, SendAsync throws a cancellation
                        // exception rather than a LobbyApiException.
                        BaseAddress = gameApi.Origin,
                        Timeout = TimeSpan.FromSeconds(12)
                };
        }

        /// <summary>
        /// Passes a null identity, so no Authorization header is sent; every other call here sends
        /// credentials.
        /// </summary>
        public Task<PartyCredentials> CreateIdentityAsync(
                string displayName,
                CancellationToken token = default) =>
                RequestRequired<PartyCredentials>(
                        HttpMethod.Post,
                        "api/parties/identity",
                        identity: null,
                        new { displayName },
                        token);

        public Task DeleteIdentityAsync(
                PartyCredentials identity,
                CancellationToken token = default) =>
                Delete("api/parties/identity", identity, token);

        public Task<PartyCreation> CreateAsync(
                PartyCredentials identity,
                CancellationToken token = default) =>
                RequestRequired<PartyCreation>(
                        HttpMethod.Post,
                        Route,
                        identity,
                        body: null,
                        token);

        /// <summary>
        /// A 204 response means the caller has no party and yields null before ReadRequired runs.
        /// Any other success status must carry a body, and error statuses still throw inside
        /// ReadRequired.
        /// </summary>
        public async Task<PartyView?> GetCurrentAsync(
                PartyCredentials identity,
                CancellationToken token = default)
        {
                using var response = await Send(
                        HttpMethod.Get,
                        "api/parties/current",
                        identity,
                        body: null,
                        token);
                return response.StatusCode == HttpStatusCode.NoContent
                        ? null
                        : await ReadRequired<PartyView>(response, token);
        }

        public Task<PartyView> JoinAsync(
                PartyCredentials identity,
                string inviteCode,
                CancellationToken token = default) =>
                RequestRequired<PartyView>(
                        HttpMethod.Post,
                        "api/parties/join",
                        identity,
                        new { inviteCode },
                        token);

        /// <summary>
        /// The "D" format writes the hyphenated 36-character form of the GUID into the path.
        /// </summary>
        public Task<PartyInvite> RotateInviteAsync(
                PartyCredentials identity,
                Guid partyId,
                CancellationToken token = default) =>
                RequestRequired<PartyInvite>(
                        HttpMethod.Post,
                        $"{Route}/{partyId:D}/invite",
                        identity,
                        body: null,
                        token);

        public Task RevokeInviteAsync(
                PartyCredentials identity,
                Guid partyId,
                CancellationToken token = default) =>
                Delete($"{Route}/{partyId:D}/invite", identity, token);

        public Task<PartyView> TransferLeadershipAsync(
                PartyCredentials identity,
                Guid partyId,
                Guid memberId,
                CancellationToken token = default) =>
                RequestRequired<PartyView>(
                        HttpMethod.Post,
                        $"{Route}/{partyId:D}/leader",
                        identity,
                        new { memberId },
                        token);

        public Task KickAsync(
                PartyCredentials identity,
                Guid partyId,
                Guid memberId,
                CancellationToken token = default) =>
                Delete($"{Route}/{partyId:D}/members/{memberId:D}", identity, token);

        /// <summary>
        /// Uses the literal "me" segment, so the service identifies the member from the bearer
        /// token rather than from an id.
        /// </summary>
        public Task LeaveAsync(
                PartyCredentials identity,
                Guid partyId,
                CancellationToken token = default) =>
                Delete($"{Route}/{partyId:D}/members/me", identity, token);

        public Task<PartyMember[]> ListBlocksAsync(
                PartyCredentials identity,
                CancellationToken token = default) =>
                RequestRequired<PartyMember[]>(
                        HttpMethod.Get,
                        "api/parties/blocks",
                        identity,
                        body: null,
                        token);

        public Task<PartyBlockResult> BlockAsync(
                PartyCredentials identity,
                Guid memberId,
                CancellationToken token = default) =>
                RequestRequired<PartyBlockResult>(
                        HttpMethod.Post,
                        "api/parties/blocks",
                        identity,
                        new { memberId },
                        token);

        /// <summary>
        /// Builds the same prefix as the literal "api/parties/blocks" used by ListBlocksAsync and
        /// BlockAsync.
        /// </summary>
        public Task UnblockAsync(
                PartyCredentials identity,
                Guid memberId,
                CancellationToken token = default) =>
                Delete($"{Route}/blocks/{memberId:D}", identity, token);

        public Task<PartyReportReceipt> ReportAsync(
                PartyCredentials identity,
                Guid memberId,
                PartyReportReason reason,
                string? detail = null,
                CancellationToken token = default) =>
                RequestRequired<PartyReportReceipt>(
                        HttpMethod.Post,
                        "api/parties/reports",
                        identity,
                        new { memberId, reason, detail },
                        token);

        /// <summary>
        /// Not async, so argument and ticket checks throw on the caller's thread before any task
        /// exists.
        /// </summary>
        public Task<PartyRoomView> PublishRoomAsync(
                PartyCredentials identity,
                Guid partyId,
                OnlineTicket hostTicket,
                CancellationToken token = default)
        {
                _gameApi.ValidateTicket(hostTicket);
                // All three conditions must hold. The host's access token is then sent to the
                // party service in the body.
                if (!hostTicket.IsHost ||
                        !hostTicket.Lobby.FriendsNight ||
                        !hostTicket.Lobby.IsPrivate)
                {
                        throw new ArgumentException(
                                "The party needs a private Friends Night host ticket.",
                                nameof(hostTicket));
                }

                return RequestRequired<PartyRoomView>(
                        HttpMethod.Post,
                        $"{Route}/{partyId:D}/room",
                        identity,
                        new
                        {
                                lobbyId = hostTicket.Lobby.Id,
                                hostId = hostTicket.PlayerId,
                                hostAccessToken = hostTicket.AccessToken
                        },
                        token);
        }

        public async Task<OnlineTicket> JoinRoomAsync(
                PartyCredentials identity,
                Guid partyId,
                CancellationToken token = default)
        {
                // The service issues the ticket, and it is validated by the lobby API before being
                // returned; a validation failure faults the returned task.
                var ticket = await RequestRequired<OnlineTicket>(
                        HttpMethod.Post,
                        $"{Route}/{partyId:D}/room/join",
                        identity,
                        body: null,
                        token);
                _gameApi.ValidateTicket(ticket);
                return ticket;
        }

        public async Task<OnlineTicket> CreateRoomAsync(
                PartyCredentials identity,
                Guid partyId,
                OnlineCreateRequest room,
                string? preferredRegion = null,
                CancellationToken token = default)
        {
                // Sends the room request and the optional region together as one JSON object.
                var ticket = await RequestRequired<OnlineTicket>(
                        HttpMethod.Post,
                        $"{Route}/{partyId:D}/room/create",
                        identity,
                        new { room, preferredRegion },
                        token);
                _gameApi.ValidateTicket(ticket);
                return ticket;
        }

        public void Dispose() => _http.Dispose();

        /// <summary>
        /// Shared path for calls that must return a non-null body of type T.
        /// </summary>
        async Task<T> RequestRequired<T>(
                HttpMethod method,
                string path,
                PartyCredentials? identity,
                object? body,
                CancellationToken token)
                where T : class
        {
                // The response is disposed only after ReadRequired has finished reading its
                // content.
                using var response = await Send(method, path, identity, body, token);
                return await ReadRequired<T>(response, token);
        }

        async Task Delete(
                string path,
                PartyCredentials? identity,
                CancellationToken token)
        {
                // Sends no body and reads none; only the status matters.
                using var response = await Send(
                        HttpMethod.Delete,
                        path,
                        identity,
                        null,
                        token);
                await CheckResponse(response, token);
        }

        async Task<HttpResponseMessage> Send(
                HttpMethod method,
                string path,
                PartyCredentials? identity,
                object? body,
                CancellationToken token)
        {
                // The request is disposed once SendAsync returns, and this also disposes any
                // content attached to it. The response is a separate object that the caller owns.
                using var request = new HttpRequestMessage(method, path);
                if (identity is not null)
                {
                        request.Headers.Authorization =
                                new AuthenticationHeaderValue(
                                        "Bearer",
                                        identity.AccessToken);
                }

                // A null body sends no content, so no content type header goes out.
                if (body is not null)
                        request.Content = JsonContent.Create(body);

                // With the default completion option, the whole response body is buffered before
                // this returns.
                return await _http.SendAsync(request, token);
        }

        static async Task<T> ReadRequired<T>(
                HttpResponseMessage response,
                CancellationToken token)
                where T : class
        {
                await CheckResponse(response, token);
                // A body of the JSON literal null reads as null and becomes InvalidDataException.
                // A body that is not valid JSON throws from the reader itself.
                return await response.Content.ReadFromJsonAsync<T>(token)
                        ?? throw new InvalidDataException(
                                "The party service returned an empty response.");
        }

        static async Task CheckResponse(
                HttpResponseMessage response,
                CancellationToken token)
        {
                // Any 2xx status passes, including 204.
                if (response.IsSuccessStatusCode)
                        return;

                // Stays null if the error body cannot be read as a problem object, so the generic
                // message is used.
                PartyProblem? problem = null;
                try
                {
                        // A JsonException (malformed body) or a NotSupportedException (non-JSON
                        // content type) is swallowed. Other errors, such as cancellation, still
                        // propagate.
                        problem = await response.Content
                                .ReadFromJsonAsync<PartyProblem>(token);
                }
                catch (Exception error) when (
                        error is System.Text.Json.JsonException or
                        NotSupportedException)
                {
                }

                // The original status code is kept, so callers can tell, for example, 404 from 409
                // whether or not a detail string arrived.
                throw new LobbyApiException(
                        problem?.Detail ??
                                "The party service could not complete the request.",
                        response.StatusCode);
        }
        /// <summary>
        /// Only the detail text is read from the error body; any other fields are ignored.
        /// </summary>
        sealed record PartyProblem(string Detail);
}

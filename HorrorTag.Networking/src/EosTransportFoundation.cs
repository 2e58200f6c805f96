/*
 * Contracts over the EOS peer-to-peer layer and lobby service, keyed by product user ids. The P2P
 * API is initialized asynchronously, ticked regularly and read per channel. Sends carry a channel
 * and a reliable flag. The lobby service creates, joins, invites to and leaves lobbies by id.
 */
namespace HorrorTag.Networking;

public interface IEosP2PApi : IAsyncDisposable
{
    string? LocalProductUserId { get; }
    bool IsLoggedIn { get; }
    ValueTask InitializeAsync(CancellationToken cancellationToken);
    void Tick();
    /// <summary>
    /// Reads one pending packet from the given channel only, returning the sender's product user id
    /// and the raw payload bytes.
    /// </summary>
    bool TryReceive(byte channel, out string remoteProductUserId, out byte[] payload);
    ValueTask SendAsync(
        string remoteProductUserId,
        byte channel,
        ReadOnlyMemory<byte> payload,
        bool reliable,
        CancellationToken cancellationToken);
}

public interface IEosLobbyService
{
    ValueTask<HorrorLobby> CreateAsync(int maxMembers, CancellationToken cancellationToken = default);
    ValueTask<HorrorLobby> JoinAsync(string lobbyId, CancellationToken cancellationToken = default);
    ValueTask InviteFriendAsync(string lobbyId, string friendProductUserId, CancellationToken cancellationToken = default);
    ValueTask LeaveAsync(string lobbyId, CancellationToken cancellationToken = default);
}

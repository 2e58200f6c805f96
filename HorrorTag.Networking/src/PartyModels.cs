/*
 * Immutable records for a party: member credentials, members, invite expiry and remaining uses,
 * and a snapshot with an optional current room.
 */
namespace HorrorTag.Networking;

public sealed record PartyCredentials(Guid MemberId, string AccessToken);
public sealed record PartyMember(Guid MemberId, string DisplayName);
public sealed record PartyInviteStatus(DateTimeOffset ExpiresAt, int UsesRemaining);
public sealed record PartyView(Guid Id, Guid LeaderId, PartyMember[] Members, DateTimeOffset UpdatedAt, PartyInviteStatus InviteStatus, PartyRoomView? CurrentRoom = null);

/*
 * Carries one received voice packet with its speaker and arrival timestamp.
 */
namespace HorrorTag.Networking;

public sealed record ReceivedVoice(Guid SpeakerId, byte[] Packet, long ArrivalTimestamp);

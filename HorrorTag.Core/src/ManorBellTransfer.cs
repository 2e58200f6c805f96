namespace HorrorTag.Core;

/// <summary>A manor bell handoff: the receiving carrier and the tick it was sent at.</summary>
public readonly record struct ManorBellTransfer(Guid? CarrierId, int SentAtTick);

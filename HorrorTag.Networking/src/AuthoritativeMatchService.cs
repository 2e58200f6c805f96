/*
 * Immutable records for replay cases: build, rules and content identity, each actor's team, bot
 * settings, hunter, appearance and last command sequence, and per-actor control changes.
 */
using HorrorTag.Core;

namespace HorrorTag.Networking;

public sealed record CaseReplayIdentity(string BuildId, string RulesId, string ContentId);
public sealed record CaseReplayActor(
    Guid Id,
    Team Team,
    bool IsBot = false,
    AiDifficulty Difficulty = AiDifficulty.Normal,
    HunterArchetype Hunter = HunterArchetype.Wraith,
    PlayerAppearance Appearance = default,
    uint LastCommandSequence = 0);
public readonly record struct CaseReplayControlChange(Guid ActorId, CaseReplayControlKind Kind, uint LastCommandSequence = 0);

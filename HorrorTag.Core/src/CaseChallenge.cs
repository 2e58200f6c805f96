namespace HorrorTag.Core;

/// <summary>A reproducible solo challenge over a showcase seed.</summary>
public sealed record CaseChallenge(
    string Id,
    string Title,
    HouseStyle Style,
    int Seed,
    AiDifficulty Difficulty,
    int RulesVersion = 0,
    int ContentVersion = 0,
    HunterArchetype Hunter = HunterArchetype.Wraith);

using System;
using System.Collections.Generic;
using System.Linq;

namespace HorrorTag.Core;

/// <summary>
/// The weekly Case is a pure function of its UTC date.
/// </summary>
public static class CaseSchedule
{
    /// <summary>
    /// Origin of the weekly rotation; changing it shifts which challenge every date maps to.
    /// </summary>
    static readonly DateOnly FirstMonday = new(2026, 11, 16);

    /// <summary>
    /// The challenges that rotate week by week, in schedule order.
    /// </summary>
    static readonly string[] StarterRotation =
    {
        "observatory-last-exposure-v1",
        "manor-chapel-bell-v1",
        "rail-depot-final-dispatch-v1",
        "flooded-estate-high-water-v1"
    };

    /// <summary>The authored set of weekly challenges, in stable identifier order.</summary>
    public static IReadOnlyList<CaseChallenge> All { get; } = Array.AsReadOnly(new[]
    {
        new CaseChallenge(
            "observatory-last-exposure-v1", "Last Exposure", HouseStyle.Observatory,
            1, Difficulty: AiDifficulty.Hard,
            RulesVersion: 1, ContentVersion: 2, Hunter: HunterArchetype.PorcelainDoll),
        new CaseChallenge(
            "manor-chapel-bell-v1", "The Chapel Bell", HouseStyle.Victorian,
            21, Difficulty: AiDifficulty.Hard,
            RulesVersion: 1, ContentVersion: 3, Hunter: HunterArchetype.Wraith),
        new CaseChallenge(
            "rail-depot-final-dispatch-v1", "Final Dispatch", HouseStyle.RailDepot,
            37, Difficulty: AiDifficulty.Nightmare,
            RulesVersion: 1, ContentVersion: 2, Hunter: HunterArchetype.Wraith),
        new CaseChallenge(
            "flooded-estate-high-water-v1", "High Water", HouseStyle.FloodedEstate,
            53, Difficulty: AiDifficulty.Hard,
            RulesVersion: 1, ContentVersion: 2, Hunter: HunterArchetype.Mourner),
    });

    /// <summary>The challenge scheduled for <paramref name="utcDay"/> (UTC date) — a total function.</summary>
    public static CaseChallenge Weekly(DateOnly utcDay)
    {
        // Day 0 is the origin Monday, so each week slot runs Monday to Sunday.
        var totalDays = utcDay.DayNumber - FirstMonday.DayNumber;
        // Plain integer division truncates toward zero, so days -1 to -6 would join week 0;
        // subtracting 6 first floors instead, putting day -1 in week -1 and day -7 in week -1.
        var week = totalDays >= 0 ? totalDays / 7 : (totalDays - 6) / 7;     // floor for pre-origin dates
        // Adding the length back keeps a negative remainder in range: week -1 gives ((-1 % 4) + 4)
        // % 4 = 3, the last rotation entry.
        var slot = ((week % StarterRotation.Length) + StarterRotation.Length) % StarterRotation.Length;
        // Every rotation id is also listed in All, so the lookup cannot return null here.
        return Find(StarterRotation[slot])!;
    }

    /// <summary>
    /// Ordinal comparison, so ids match only on exact case; an unknown id yields null.
    /// </summary>
    public static CaseChallenge? Find(string id) => All.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The site definition for a challenge's house: the challenge's own authored content when the
    /// challenge matches the style, otherwise the standard map site.
    /// </summary>
    public static CaseSiteDefinition Site(string? challengeId, HouseStyle style, ObservatoryCaseSiteKind kind)
    {
        // A challenge whose style differs from the requested one falls back to the standard site
        // rather than using its own content.
        if (challengeId is not null && Find(challengeId) is { } challenge && challenge.Style == style)
            return CaseArchiveContent.Get(challenge).Definition(kind);
        return CaseMapRules.GetSite(style, kind);
    }

    /// <summary>Deterministic Case authority applied after UI configuration, before any map/seed RNG.</summary>
    internal static GameConfig ApplyRules(GameConfig config, CaseChallenge challenge) => challenge.RulesVersion switch
    {
        1 => config with
        {
            MatchMode = MatchMode.Case,
            Style = challenge.Style,
            Seed = challenge.Seed,
            TickRate = 20,
            Modifier = RoundModifier.Standard,
            ProceduralHouses = true,
            RitualTutorial = false,
            SurvivalMissions = false,
            CuratedVersus = false,
            HidingTimeSeconds = config.CaseSoloSelfRelease ? 10f : 15f, RoundTimeSeconds = 720f,
            HunterSpeedMultiplier = 1f, StartingTools = 2,
            HiderWalkSpeed = 3.5f, HiderCrouchSpeed = 1.8f, HiderSprintSpeed = 5.8f,
            HunterSpeed = 4.25f, JumpVelocity = 4.8f, Gravity = 13.5f,
            CaptureDistance = 1.15f, TagImmunitySeconds = 2.25f, TagSeparationDistance = 2.4f,
            StillRevealSeconds = 25f, RevealDurationSeconds = 6f,
            FloorBendSeconds = 0.75f, FloorCrackSeconds = 0.45f, FloorBreakSeconds = 0.65f,
            FloorRecoverySeconds = 0.9f
        },
        _ => throw new System.IO.InvalidDataException(
            $"Unsupported rules version {challenge.RulesVersion} for {challenge.Id}.")
    };
}

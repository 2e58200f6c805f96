/*
 * Small immutable value types: a player's cosmetic choices, and optional scare fixtures (a phone
 * and two hatches) with their room, floor and position.
 */
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct PlayerAppearance(
    SkinTone SkinTone, SurvivorHat Hat, SurvivorCoat Coat,
    HunterAdornment HunterAdornment = HunterAdornment.Classic,
    FlareHue FlareHue = FlareHue.Ember);

public readonly record struct PracticalScareFixture(int RoomId, int Floor, Vector2 Position, float Inward);

/// <summary>
/// Each fixture is nullable, so a layout may lack any of them.
/// </summary>
public readonly record struct PracticalScareFixtures(PracticalScareFixture? Phone, PracticalScareFixture? LowerHatch, PracticalScareFixture? UpperHatch);

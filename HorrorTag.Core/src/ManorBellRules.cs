/*
 * Connects a carried bell at the dumbwaiter's upper hatch to a timed descent that ends at the
 * lower hatch, for Victorian houses that have an observatory case. HasDumbwaiter builds on
 * Applies. FindInteraction combines the carrier check, the reach check and DescentProgress to
 * choose what a player can do. The shared state is the case's ManorBell transfer record, whose
 * SentAtTick marks when the descent began.
 */
using System;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Connects the library bell to the chapel altar through the dumbwaiter between its upper and
/// lower hatches.
/// </summary>
public static class ManorBellRules
{
    public const byte DefinitionVersion = 2;
    public const float TransferSeconds = 2.2f;
    public const float ControlsInset = 1.1f;
    public const string BellRestored = "The iron bell is back on its stand in the library.";
    public const string BellSent = "The dumbwaiter is taking the iron bell down.";
    public const string BellReceived = "You have the bell. Carry it to the chapel altar.";

    public static bool Applies(GameState state) =>
        state.House.Style == HouseStyle.Victorian && state.ObservatoryCase is not null;

    public static bool HasDumbwaiter(GameState state) =>
        Applies(state)
        && state.House.Layout?.PracticalFixtures is { } fixtures
        && fixtures.UpperHatch.HasValue
        && fixtures.LowerHatch.HasValue;

    /// <summary>
    /// Gives the fraction of the descent done, from 0 to 1, counted in whole ticks. For example,
    /// with tickSeconds 0.5 the trip takes ceil(4.4) = 5 ticks, so two ticks after sending it
    /// returns 0.4.
    /// </summary>
    public static float DescentProgress(GameState state, float tickSeconds)
    {
        var sentAt = state.ObservatoryCase?.ManorBell.SentAtTick;
        // A missing, zero or negative send tick means the bell has not been sent.
        if (sentAt is null or <= 0) return 0;
        return Math.Clamp(
            (state.Tick - sentAt.Value) / MathF.Ceiling(TransferSeconds / tickSeconds),
            0,
            1);
    }

    public static ManorBellInteraction? FindInteraction(
        GameState state,
        ActorState actor,
        float tickSeconds)
    {
        // Bots never interact with the bell.
        if (actor.IsBot || !HasDumbwaiter(state)) return null;
        var caseState = state.ObservatoryCase;
        if (caseState is null) return null;

        var fixtures = state.House.Layout!.PracticalFixtures;
        var transfer = caseState.ManorBell;
        // The carrier at the upper hatch is checked first, so Send wins over any lower-hatch
        // action.
        if (transfer.CarrierId == actor.Id && CanReach(state, actor, fixtures.UpperHatch!.Value))
            return ManorBellInteraction.Send;

        // After sending, any actor at the lower hatch waits until progress reaches 1 and can then
        // receive the bell.
        if (transfer.SentAtTick > 0 && CanReach(state, actor, fixtures.LowerHatch!.Value))
            return DescentProgress(state, tickSeconds) >= 1
                ? ManorBellInteraction.Receive
                : ManorBellInteraction.AwaitArrival;
        return null;
    }

    /// <summary>
    /// The sign of Inward chooses which side of the hatch, along Y, the controls sit on.
    /// </summary>
    public static Vector2 Controls(PracticalScareFixture hatch) =>
        hatch.Position + Vector2.UnitY * (hatch.Inward * ControlsInset);

    /// <summary>
    /// The actor must stand in the hatch's room, be able to reach its controls point, and see the
    /// hatch itself.
    /// </summary>
    public static bool CanReach(GameState state, ActorState actor, PracticalScareFixture hatch)
    {
        var roomId = HouseGeometry.FindRoom(state.House, actor.Floor, actor.Position)?.Id;
        return roomId == hatch.RoomId
            && MissionRules.CanReach(state, actor, new MissionSite(hatch.RoomId, hatch.Floor, Controls(hatch)))
            && HouseGeometry.HasLineOfSight(
                state.House, hatch.Floor, actor.Position, hatch.Position, false);
    }

    /// <summary>
    /// True only while no transfer has started and the shutter is not aligned.
    /// </summary>
    internal static bool BellAtLibrary(ObservatoryCaseState caseState) =>
        caseState.ManorBell == default(ManorBellTransfer)
        && !caseState.Has(ObservatoryCaseProgress.ShutterAligned);
}

/*
 * Helpers of the partial game simulation that read and change the shared State and report what
 * happens through Emit. Three searches each pick one scare placement for a target actor and return
 * null when nothing fits: a haunted mirror, a room for a false bell and a spot by a flickering
 * lamp. UpdateRailDepotLockdown runs across repeated calls: the first call that passes its checks
 * stores a deadline tick, and a later call switches the depot gates. The file also handles relic
 * tactics and team pings, whose pings are limited by a cooldown kept per sender. It holds a
 * swept-box hit test and small record types.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// Cooldown value for each ability kind; a kind not listed here has no entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<AbilityKind, float> AbilityCooldowns = new Dictionary<AbilityKind, float> { [AbilityKind.DoorSlam] = 12.0f, [AbilityKind.ShadowDash] = 7.0f, [AbilityKind.HauntEcho] = 9.0f, [AbilityKind.Jumpscare] = 14.0f, [AbilityKind.RevealPulse] = 24.0f, [AbilityKind.HauntSeal] = 10.0f };

    /// <summary>
    /// Picks the nearest mirror room on the target's floor whose mirror is more than 1.5 units away
    /// (2.25 squared). The target's facing must also point toward the mirror with a dot product
    /// above .2, and the mirror must be visible within range 13.
    /// </summary>
    private MansionRoom? FindHauntedMirror(ActorState target) => (from room in State.House.Layout.Rooms
                                                                  where room.Floor == target.Floor && RoomScareRules.HasMirror(room)
                                                                  let mirror = RoomScareRules.MirrorPosition(room)
                                                                  let toMirror = mirror - target.Position
                                                                  where toMirror.LengthSquared() > 2.25f && Vector2.Dot(target.Facing, toMirror) > .2f && RoomScareRules.CanSeeRoomScare(State, target, room.Floor, mirror, 13.0f)
                                                                  orderby Vector2.DistanceSquared(target.Position, RoomScareRules.MirrorPosition(room))
                                                                  select room).FirstOrDefault();

    private MansionRoom? FindFalseBellRoom(ActorState target)
    {
        // targetRoom is null when the target stands outside every room; the Id test below then
        // excludes no room.
        var targetRoom = HouseGeometry.FindRoom(State.House, target.Floor, target.Position);
        // Keeps rooms 4 to about 19.5 units away (squared 16 to 380) that the target can hear.
        // Rooms rank by loss plus a penalty for distance from 11, and chapels get a bonus of 2.
        // For example, a loss of 10 at distance 15 scores 10 + 4 × .32 = 11.28, or 9.28 for a
        // chapel; ties go to the lower room Id.
        return (from room in State.House.Layout.Rooms
                where room.Floor == target.Floor && room.Id != targetRoom?.Id && room.Size.Y > 5.0f
                let distance = Vector2.DistanceSquared(room.Center, target.Position)
                where distance > 16.0f && distance < 380.0f
                let sound = AcousticRules.Propagation(State.House, target.Floor, target.Position, room.Floor, room.Center, 39.0f)
                where sound.IsAudible
                orderby sound.TotalLossDb + MathF.Abs(sound.Distance - 11) * .32f - (room.Kind == MansionRoomKind.Chapel ? 2 : 0), room.Id
                select (room, sound)).Select(source => source.room).FirstOrDefault();
    }

    private (HouseLightState Light, Vector2 Position)? FindFlickerFigure(ActorState target)
    {
        // Searches powered lights on the target's floor, nearest first, with ties broken by Id so
        // the result is repeatable.
        foreach (var source in State.House.Lights.Values.Where(light => light.Floor == target.Floor && !FuseCircuitRules.IsUnpowered(State.House, light)).OrderBy(light => Vector2.DistanceSquared(target.Position, light.Position)).ThenBy(light => light.Id))
        {
            var room = HouseGeometry.FindRoom(State.House, source.Floor, source.Position);
            if (room is null) continue;
            // Tries four fixed offsets around the lamp in order and returns the first that stays
            // inside the room under margin -.45. That spot must be more than 3 units from the
            // target, unblocked and visible within range 14.
            foreach (var offset in new[] { new Vector2(.95f, .4f), new Vector2(-.95f, -.4f), new Vector2(.5f, -1.15f), new Vector2(-.5f, 1.15f) })
            {
                var position = source.Position + offset;
                if (room.Contains(position, -.45f) && Vector2.DistanceSquared(target.Position, position) > 9.0f && !HidingRules.IsPositionBlocked(State.House, source.Floor, position, ignoredSpotId: null) && RoomScareRules.CanSeeRoomScare(State, target, source.Floor, position, 14.0f)) return (source, position);
            }
        }
        return null;
    }

    private void UpdateRailDepotLockdown()
    {
        // Bails out unless the house is a rail depot, the trigger holds and both gates exist. A
        // sealed direct gate also stops it, so the switch happens only once.
        if (State.House.Style != HouseStyle.RailDepot || !RailDepotRules.ShouldTrigger(State) || !State.House.Doors.TryGetValue(RailDepotRules.DirectGateId, out var gate) || gate.IsSealed || !State.House.Doors.TryGetValue(RailDepotRules.ServiceGateId, out var bypass)) return;
        // A value of 0 means no deadline is set yet, so the first pass only warns. The gates
        // switch only once the deadline tick is reached and nobody occupies the gate.
        if (State.DepotLockdownAtTick == 0) { State.DepotLockdownAtTick = DeadlineAfter(RailDepotRules.LockdownWarningSeconds); Emit(IncidentKind.DepotLockdown, gate.Position, detail: "Depot lockdown warning.", floor: gate.Floor); }
        else if (State.Tick >= State.DepotLockdownAtTick && !DoorInteractionRules.IsOccupied(State, gate)) { gate.IsOpen = false; gate.IsSealed = true; bypass.IsSealed = false; bypass.IsOpen = true; State.House.TopologyRevision++; Emit(IncidentKind.DepotLockdown, bypass.Position, detail: "Depot gates switched.", floor: bypass.Floor); }
    }

    private bool TryUseRitualRelicTactic(ActorState actor)
    {
        // Returns false only when the tactic does not apply. Every later path returns true and
        // consumes the input, even when the action is rejected.
        if (_config.RitualTutorial || State.Phase != RoundPhase.Hunting || actor.IsBot || !actor.IsCrouching || RitualRules.HeldRelic(State, actor.Id) is not { } relic) return false;
        // The ash reliquary only shows a hint; it costs no stamina and needs no held breath.
        if (relic.Kind == RitualRelicKind.AshReliquary) { ShowRelicTacticHint(actor, "The reliquary dims nearby lamps while you carry it.", actor.Position); return true; }
        if (!actor.IsHoldingBreath || actor.Stamina < RitualRelicTacticsRules.ActivationStamina) { RejectAction(actor, "Stand still and catch your breath before using the relic."); return true; }
        if (relic.Kind == RitualRelicKind.BoneEffigy)
        {
            // Stamina is spent only when a passage is found.
            if (!RitualRelicTacticsRules.HasWorkingLamplight(State, actor)) RejectAction(actor, "The effigy needs a working lamp nearby.");
            else if (RitualRelicTacticsRules.FindEffigyPassage(State, actor) is { } passage) { actor.Stamina -= RitualRelicTacticsRules.ActivationStamina; ShowRelicTacticHint(actor, "The effigy points to a nearby service passage.", passage.Position); }
            else RejectAction(actor, "The effigy finds no passage in the lamplight.");
            return true;
        }
        // Any other relic kind takes the bell path: it costs stamina and raises noise to at least
        // 2.7.
        actor.Stamina -= RitualRelicTacticsRules.ActivationStamina;
        actor.Noise = MathF.Max(actor.Noise, 2.7f);
        Emit(IncidentKind.RitualRelicNoise, actor.Position, sourceActorId: actor.Id, detail: "The iron bell rings through the house.", floor: actor.Floor);
        // Floor is shown plus one, so floor 0 displays as floor 1.
        if (RitualRelicTacticsRules.FindBellEvidence(State, actor) is { } answered) ShowRelicTacticHint(actor, $"Another relic answers from {answered.Name} on floor {answered.Floor + 1}.", actor.Position);
        else ShowRelicTacticHint(actor, "No other relic answers nearby.", actor.Position);
        return true;
    }

    private void ShowRelicTacticHint(ActorState actor, string detail, Vector2 position) => Emit(IncidentKind.RitualTacticHint, position, null, actor.Id, detail, actor.Floor);
    private void TrySendTeamPing(ActorState sender, TeamPingKind kind)
    {
        // A sender with no stored deadline reads as 0, so their first ping is allowed.
        if (!TeamPingRules.CanSend(State, sender) || _nextTeamPingAt.GetValueOrDefault(sender.Id) > State.Tick) return;
        var source = TeamPingRules.ResolvePosition(State, sender, kind, _config.FixedDelta); _nextTeamPingAt[sender.Id] = DeadlineAfter(TeamPingRules.CooldownSeconds);
        Emit(IncidentKind.TeamPing, source, sourceActorId: sender.Id, detail: kind.ToString(), floor: sender.Floor);
    }

    /// <summary>
    /// False when the id is null or names no known actor.
    /// </summary>
    private bool CanHoldCaseJointRole(Guid? id, CaseJointRole role) => id is { } value && State.Actors.TryGetValue(value, out var actor) && CaseJointWorkRules.CanHold(State, actor, role);

    /// <summary>
    /// Grows the box by radius on every side and maps the 2D center X/Y to world X/Z. It clips the
    /// segment start + delta·t for t in [0, 1] against each axis slab.
    /// </summary>
    private static void ClipSweepAgainstBox(Vector2 center, Vector2 half, float bottom, float top, ActorState? actor, float radius, Vector3 start, Vector3 delta, ref float hitTime, ref ActorState? target)
    {
        var min = new Vector3(center.X - half.X - radius, bottom - radius, center.Y - half.Y - radius);
        var max = new Vector3(center.X + half.X + radius, top + radius, center.Y + half.Y + radius);
        float enter = 0.0f, exit = 1.0f;
        if (!(Clip(start.X, delta.X, min.X, max.X, ref enter, ref exit) && Clip(start.Z, delta.Z, min.Z, max.Z, ref enter, ref exit) && Clip(start.Y, delta.Y, min.Y, max.Y, ref enter, ref exit) && enter <= hitTime)) return;
        // A strictly earlier entry wins. At an equal time the actor with the lower Id wins, but
        // only when both actor and target are non-null.
        if (enter < hitTime || actor is not null && target is not null && actor.Id.CompareTo(target.Id) < 0) { hitTime = enter; target = actor; }
    }

    private static bool Clip(float origin,float delta,float min,float max,ref float entry,ref float exit)
    {
        // When the segment is parallel to the slab, it hits only if the origin already lies within
        // it.
        if(MathF.Abs(delta)<.00001f)return origin>=min&&origin<=max;
        // Example: origin 0, delta 10 and slab 2..4 give 0.2 and 0.4, which narrow the interval
        // [0, 1] to [0.2, 0.4].
        float first=(min-origin)/delta,second=(max-origin)/delta;
        entry=MathF.Max(entry,MathF.Min(first,second));
        exit=MathF.Min(exit,MathF.Max(first,second));
        return entry<=exit;
    }

    private void EmitHatchDistraction(string detail, PracticalScareFixture hatch, ActorState actor) => Emit(IncidentKind.NoiseDecoy, hatch.Position, sourceActorId: actor.Id, detail: detail, floor: hatch.Floor);

    /// <summary>
    /// A footprint spot needs a safe ritual drop, sight from origin and a surface other than water.
    /// </summary>
    private bool IsFootprintSpotUsable(Vector2 origin, Vector2 foot, HouseState house, int floor) => IsRitualDropSafe(floor, foot) && MournerRules.HasFootprintSight(house, floor, origin, foot) && AcousticRules.SurfaceAt(house, floor, foot) != AcousticSurface.Water;

    /// <summary>
    /// The target itself, then the four axis steps of one unit, then the four diagonals at 1.5.
    /// </summary>
    private static readonly Vector2[] RitualApproachOffsets = [Vector2.Zero, Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, 1.5f), new Vector2(1.5f, -1.5f), new Vector2(-1.5f, -1.5f)];
    private static readonly HunterArchetype[] TagArchetypes = Enum.GetValues<HunterArchetype>();

    private sealed class CaseDoorTrace
    {
        public Queue<(int DoorId, int Tick)> Recent { get; } = new();
        public (int DoorId, float Sign)? Pending { get; set; }

        public void Record(int doorId, int tick)
        {
            // A new record clears any pending door, and the queue drops its oldest entries beyond
            // CaseDoorHistoryLimit.
            Pending = null;
            Recent.Enqueue((doorId, tick));
            while (Recent.Count > CaseDoorHistoryLimit) Recent.Dequeue();
        }
    }

    private readonly record struct CircleCandidate(RitualCircle Circle, float ExitWalk, int Entrances, bool FacesGallery, bool HasSideApproach);
    private sealed record TagLure(IncidentKind Kind, Vector2 Source, Vector2 StartPosition, int Floor, int CreatedAtTick, int ExpiresAtTick, List<HunterApproach> Approaches);
    private readonly record struct HunterApproach(Guid HunterId, float StartDistance);
}

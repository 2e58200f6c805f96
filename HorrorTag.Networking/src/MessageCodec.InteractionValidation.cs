/*
 * Checks the interaction, hide-spot, voodoo-doll and Wraith-cling state held in a GameState
 * against its current tick, phase, team and match mode, and throws InvalidDataException when any
 * value is out of range. It also reads and writes the binary form of voodoo dolls and Wraith
 * clings, with matching field order on both sides. Small predicates handle vector bounds, layout
 * containment and optional actor references. ReplaySnapshotWriter is a BinaryWriter that swaps
 * actor ids for aliases from a fixed map.
 */
using System.Buffers;
using System.IO;
using System.Numerics;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public static partial class MessageCodec
{
	    /// <summary>
	    /// Runs a fixed series of checks on one actor, each with its own error message: loose-prop
	    /// immunity, flare, veil dash, steam, night vision and fuse puzzle, round score, then door
	    /// puzzle.
	    /// </summary>
	    private static void ValidateInteractionState(GameState state, ActorState actor)
    {
	        // Zero means no immunity. A nonzero deadline needs a Hunting phase and must fall
	        // strictly after the current tick, so at tick 100 a deadline of 100 is rejected.
	        if (actor.PropStaggerImmuneUntilTick != 0 &&
	            (state.Phase != RoundPhase.Hunting || actor.PropStaggerImmuneUntilTick <= state.Tick ||
	                !IsValidInteractionDeadline(actor.PropStaggerImmuneUntilTick, state.Tick)))
	        {
	            throw new InvalidDataException("Actor has invalid loose-prop immunity timing.");
	        }

	        // Because && binds tighter than ||, there are three separate failures: blindness on a
	        // non-Haunted actor or with a bad deadline, flare charges outside 0 to 1 or held by a
	        // non-hider, and a spent flare that still has a charge. With no Flare entry,
	        // flareCharges is 0, so FlareSpent alone passes.
	        if (actor.BlindedUntilTick != 0 && (actor.Team != Team.Haunted || actor.BlindedUntilTick <= state.Tick ||
	                !IsValidInteractionDeadline(actor.BlindedUntilTick, state.Tick)) ||
	            actor.Tools.TryGetValue(ToolKind.Flare, out var flareCharges) &&
	            (actor.Team != Team.Hider || flareCharges < 0 || flareCharges > 1) ||
	            actor.FlareSpent && flareCharges > 0)
	            throw new InvalidDataException("Actor has invalid flare state.");
	        // The veil dash belongs only to Wraith hunters, with a deadline 1 to 128 ticks
	        // ahead. The long cast stops the subtraction from overflowing.
	        if (actor.VeiledUntilTick != 0 && (state.Phase != RoundPhase.Hunting || actor.Team != Team.Haunted ||
	                actor.HunterArchetype != HunterArchetype.Wraith || actor.VeiledUntilTick <= state.Tick ||
	                (long)actor.VeiledUntilTick - state.Tick > MaxVeilDashLeadTicks))
	            throw new InvalidDataException("Actor has an invalid veil-dash deadline.");
	        // Steam blindness needs either an active pipe-burst haunting or a steam hazard
	        // somewhere on this house's routes.
	        if (actor.SteamBlindedUntilTick != 0 &&
	            (state.Phase != RoundPhase.Hunting || actor.SteamBlindedUntilTick <= state.Tick ||
	                !IsValidInteractionDeadline(actor.SteamBlindedUntilTick, state.Tick) ||
	                state.HorrorDirector.ActiveHaunting?.Kind != HauntingKind.PipeBurst &&
	                    !RoomRouteRules.ForHouse(state.House).Any(risk => risk.Hazard == RoomRouteHazard.SteamJet)))
	        {
	            throw new InvalidDataException("Actor has invalid steam blindness.");
	        }
	        // Charge must be finite and within 0 to Capacity. Night vision may only be on for a
	        // hider whose flashlight is off and whose charge is above zero. A fuse puzzle needs a
	        // hider on that floor, no door puzzle, and an unpowered circuit on that floor.
	        if (!float.IsFinite(actor.NightVisionCharge) || actor.NightVisionCharge is < 0f or > NightVisionRules.Capacity ||
	            actor.NightVisionActive && (actor.Team != Team.Hider || actor.FlashlightOn || actor.NightVisionCharge <= 0f) ||
	            (actor.FusePuzzleFloor is { } fuseFloor && (actor.Team != Team.Hider || actor.Floor != fuseFloor ||
	                actor.DoorPuzzleId is not null || !state.House.FuseCircuits.TryGetValue(fuseFloor, out var circuit) || circuit.Powered)))
	        {
	            throw new InvalidDataException("Actor has invalid camera or fuse puzzle state.");
	        }
	        // A hide streak can't exceed the longest hide, and neither can exceed the elapsed
	        // ticks. Noise bonus comes in steps of 5, so Tag allows 0, 5 or 10.
	        if (actor.HideStreakTicks < 0 || actor.HideStreakTicks > actor.LongestHideTicks || actor.LongestHideTicks > state.Tick ||
	            actor.NoiseBonusPoints < 0 || actor.NoiseBonusPoints > (state.MatchMode == MatchMode.Tag ? 10 : RoundScoreRules.MaximumNoiseBonusPoints) ||
	            actor.NoiseBonusPoints % 5 != 0 || actor.HunterTags < 0 || actor.HunterTags > state.Tick ||
	            actor.ManorTasks is < 0 or > RoundCreditRules.MaximumManorTasks ||
	            (actor.RestoredFloorCircuit && state.MatchMode != MatchMode.Tag) ||
	            !IsValidInteractionDeadline(actor.RattleCooldownUntilTick, state.Tick) ||
	            actor.HideStreakTicks > 0 && (state.Phase != RoundPhase.Hunting || actor.IsBot || actor.Team != Team.Hider || actor.HiddenSpotId is null))
	        {
	            throw new InvalidDataException("Actor has an invalid round score.");
	        }
	        // The rune index must stay below RuneCount. The read deadline must be positive and
	        // within the lead cap, the door must exist, and HauntSealRules must agree the actor
	        // can still continue.
	        if (actor.DoorPuzzleId is { } puzzleId)
	        {
	            if (actor.DoorPuzzleProgress >= HauntSealRules.RuneCount || actor.DoorPuzzleReadUntilTick <= 0 ||
	                !IsValidInteractionDeadline(actor.DoorPuzzleReadUntilTick, state.Tick) ||
	                !state.House.Doors.TryGetValue(puzzleId, out var puzzleDoor) ||
	                !HauntSealRules.CanContinuePuzzle(state, actor, puzzleDoor))
	            {
	                throw new InvalidDataException("Actor has invalid door puzzle progress.");
	            }
	        }
	        else if (actor.DoorPuzzleProgress != 0 || actor.DoorPuzzleReadUntilTick != 0)
	        {
	            throw new InvalidDataException("Actor has door puzzle progress without a seal.");
	        }
	    }

    /// <summary>
    /// Accepts any non-negative deadline, including past ones, and only caps how far ahead it lies;
    /// callers add their own strictly-future checks. The long subtraction keeps the difference
    /// exact for any pair of ints.
    /// </summary>
    private static bool IsValidInteractionDeadline(int deadline, int tick) =>
        deadline >= 0 && (long)deadline - tick <= MaxInteractionDeadlineLeadTicks;
	    /// <summary>
	    /// Ids run 1 to 4,096, floors 0 to 15, and half extents 0.1 to 16 on each axis. The
	    /// IsFinite checks are what reject NaN, because a NaN value matches neither side of the
	    /// range patterns.
	    /// </summary>
	    private static void ValidateHideSpot(HideSpotState hideSpot)
    {
        if (hideSpot.Id is < 1 or > 4_096 || hideSpot.Floor is < 0 or > 15 ||
            !Enum.IsDefined(typeof(HideSpotKind), hideSpot.Kind) ||
            !IsBoundedVector(hideSpot.Position) || !IsBoundedVector(hideSpot.InteractionPosition) ||
            !IsBoundedVector(hideSpot.HiddenPosition) || !IsBoundedVector(hideSpot.ExitPosition) ||
            !IsBoundedVector(hideSpot.AlternateExitPosition) ||
            !float.IsFinite(hideSpot.FootprintHalfExtents.X) || !float.IsFinite(hideSpot.FootprintHalfExtents.Y) ||
            hideSpot.FootprintHalfExtents.X is < 0.1f or > 16f || hideSpot.FootprintHalfExtents.Y is < 0.1f or > 16f)
        {
            throw new InvalidDataException("Hide spot state is outside protocol bounds.");
        }
    }

    /// <summary>
    /// True only when both components are finite and their magnitudes are at most
    /// MaxWorldCoordinate.
    /// </summary>
    private static bool IsBoundedVector(Vector2 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) &&
        MathF.Abs(value.X) <= MaxWorldCoordinate && MathF.Abs(value.Y) <= MaxWorldCoordinate;

    /// <summary>
    /// Writes a one-byte count, then for each doll: owner id, floor as a byte, position, facing,
    /// and next scare tick as Int32. ReadVoodooDolls expects exactly this order.
    /// </summary>
    private static void WriteVoodooDolls(BinaryWriter writer, GameState state)
    {
        writer.Write((byte)state.VoodooDolls.Count);
        foreach (var doll in state.VoodooDolls.Values)
        {
            WriteGuid(writer, doll.OwnerId);
            writer.Write((byte)doll.Floor);
            WriteVector(writer, doll.Position);
            WriteVector(writer, doll.Facing);
            writer.Write(doll.NextScareTick);
        }
    }

    private static void ReadVoodooDolls(BinaryReader reader, GameState state)
    {
        // The count is read as a byte, and anything over 16 is rejected before any doll is read.
        var count = reader.ReadByte();
        if (count > 16) throw new InvalidDataException("Too many voodoo dolls.");
        for (var index = 0; index < count; index++)
        {
            // Floor comes from a single byte, so it is 0 to 255 here; ValidateVoodooDolls narrows
            // it to the layout.
            var doll = new VoodooDollState
            {
                OwnerId = ReadGuid(reader),
                Floor = reader.ReadByte(),
                Position = ReadVector(reader),
                Facing = ReadVector(reader),
                NextScareTick = reader.ReadInt32()
            };
            // Dolls are added to the state's existing dictionary keyed by owner, so a repeated
            // owner fails the whole read.
            if (!state.VoodooDolls.TryAdd(doll.OwnerId, doll)) throw new InvalidDataException("Duplicate voodoo doll owner.");
        }
    }

    private static void ValidateVoodooDolls(GameState state)
    {
        // The VoodooRitual modifier belongs to Ritual mode; dolls need an enabled rule set and a
        // hunting round. Otherwise the collection must be empty.
        if (state.Modifier == RoundModifier.VoodooRitual && state.MatchMode != MatchMode.Ritual || state.VoodooDolls.Count > 16 ||
            state.VoodooDolls.Count > 0 && (!VoodooRules.IsEnabled(state) || state.Phase != RoundPhase.Hunting)) throw new InvalidDataException("Voodoo dolls are unavailable in this round.");
        // A scare tick may lie in the past, but at most 10,000 ticks ahead; at tick 500, a value
        // of 10,501 passes and 10,501 plus one fails.
        foreach (var (ownerId, doll) in state.VoodooDolls)
        {
            // The key must equal the doll's owner, who must be a captured hider. The floor must
            // fall below the layout's floor count, which defaults to 3. The facing must be near
            // unit length, with squared length 0.8 to 1.2.
            if (doll.OwnerId != ownerId || !state.Actors.TryGetValue(ownerId, out var owner) || owner is null || owner.Team != Team.Hider ||
                owner.Condition != ActorCondition.Captured || doll.Floor < 0 || doll.Floor >= (state.House.Layout?.Floors ?? 3) ||
                !IsBoundedVector(doll.Position) || !IsBoundedVector(doll.Facing) ||
                doll.Facing.LengthSquared() is < 0.8f or > 1.2f || doll.NextScareTick < 0 ||
                (long)doll.NextScareTick - state.Tick > 10_000) throw new InvalidDataException("Invalid voodoo doll state.");
        }
    }

    /// <summary>
    /// A presence flag comes first; for null only the flag is written. The wall index is narrowed
    /// to ushort.
    /// </summary>
    private static void WriteWraithCling(BinaryWriter writer, WraithClingState? value)
    {
        writer.Write(value.HasValue);
        if (value is not { } cling) return;
        writer.Write((byte)cling.Surface);
        writer.Write((ushort)cling.WallIndex);
        WriteVector(writer, cling.WallNormal);
        writer.Write(cling.UntilTick);
    }

    /// <summary>
    /// Reads the fields in the writer's order and returns null when the flag is false.
    /// </summary>
    private static WraithClingState? ReadWraithCling(BinaryReader reader) =>
        reader.ReadBoolean() ? new WraithClingState(
            ReadEnum<WraithClingSurface>(reader), reader.ReadUInt16(), ReadVector(reader), reader.ReadInt32()) : null;

    private static void ValidateWraithCling(GameState state, ActorState actor)
    {
        // No cling is always valid.
        if (actor.WraithCling is not { } cling) return;
        // Wall clinging allows heights from 0.1 to 3.36. Ceiling clinging requires exactly 3.36
        // and no motion. Dropping allows a fall down to -24.
        var anchored = cling.Surface switch
        {
            WraithClingSurface.Wall => actor.VerticalPosition is >= .1f and <= WraithClingRules.CeilingHeight && actor.VerticalVelocity == 0f,
            WraithClingSurface.Ceiling => actor.VerticalPosition == WraithClingRules.CeilingHeight && actor.VerticalVelocity == 0f,
            WraithClingSurface.Dropping => actor.VerticalPosition is > 0f and <= WraithClingRules.CeilingHeight && actor.VerticalVelocity is <= 0f and >= -24f,
            _ => false
        };
        // The cling deadline must lie 1 to MaxWraithClingLeadTicks ahead, so at tick 500 an
        // UntilTick of 500 is rejected. A veil dash and a cling can't coexist, and the anchor
        // itself is checked last by WraithClingRules.
        if (state.Phase != RoundPhase.Hunting || actor.Team != Team.Haunted ||
            actor.HunterArchetype != HunterArchetype.Wraith || actor.IsInFallSequence ||
            actor.HiddenSpotId is not null || actor.VeiledUntilTick != 0 ||
            cling.UntilTick < 0 || (long)cling.UntilTick - state.Tick is <= 0 or > MaxWraithClingLeadTicks || anchored is false ||
            !WraithClingRules.HasValidAnchor(state.House, actor, cling))
            throw new InvalidDataException("Actor has an invalid Wraith surface attachment.");
    }

    /// <summary>
    /// Treats the layout as centered on the origin, so a width of 40 allows X from -20 to 20.
    /// </summary>
    private static bool IsWithinLayout(Vector2 point, HouseLayout layout) => IsBoundedVector(point) &&
        MathF.Abs(point.X) <= layout.Width * .5f && MathF.Abs(point.Y) <= layout.Depth * .5f;

    /// <summary>
    /// Null passes. Guid.Empty is rejected outright; any other id must name a hider in Actors, bot
    /// or human alike, unlike LocalTeammate, which needs a human.
    /// </summary>
    private static bool IsNoneOrSurvivor(Guid? id, GameState state) =>
        !id.HasValue || id.Value != Guid.Empty && state.Actors.TryGetValue(id.Value, out var target) &&
        target.Team == Team.Hider;

    /// <summary>
    /// Null counts as an unclaimed role. Otherwise the id must name a human hider in Actors.
    /// </summary>
    private static bool LocalTeammate(Guid? id, GameState state) =>
        !id.HasValue || state.Actors.TryGetValue(id.Value, out var teammate) && !teammate.IsBot &&
        teammate.Team == Team.Hider;

    private sealed class ReplaySnapshotWriter : BinaryWriter
    {
        /// <summary>
        /// Maps each actor id in the initial roster to its alias.
        /// </summary>
        private readonly IReadOnlyDictionary<Guid, Guid> _aliases;

        /// <summary>Writes UTF-8 into output, which stays open, replacing actor ids by their aliases.</summary>
        internal ReplaySnapshotWriter(Stream output, IReadOnlyDictionary<Guid, Guid> aliases)
            : base(output, System.Text.Encoding.UTF8, leaveOpen: true) => _aliases = aliases;

        internal Guid Anonymize(Guid actorId)
        {
            // The empty id stays empty. An id missing from the map throws, so the original id is
            // never returned.
            if (actorId == Guid.Empty) return Guid.Empty;
            if (!_aliases.TryGetValue(actorId, out var alias))
                throw new InvalidDataException("Replay state referenced an actor outside its initial roster.");
            return alias;
        }
	    }
}

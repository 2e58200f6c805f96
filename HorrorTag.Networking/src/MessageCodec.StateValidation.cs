/*
 * Reads, writes and checks the authoritative game state for the binary protocol. WriteActor and
 * ReadActor handle one actor's fields, and ReadActor takes them in the order WriteActor writes
 * them. WriteFloorCollapses and ReadFloorCollapses do the same for the house's collapse map. The
 * bounded read and write helpers throw InvalidDataException on any out-of-range count, integer or
 * unit float, so bad input stops processing instead of producing a partial state. ValidateState
 * checks rules that span several fields of a full GameState, such as timings, doors, actors and
 * hide spots, and throws at the first rule that fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public static partial class MessageCodec
{
    /// <summary>
    /// Writes one actor's fields in a fixed order. When redactInvestigation is set, the
    /// investigation target is written as absent, the floor as the actor's own floor and the timer
    /// as 0. When withholdGaze is set, the gaze-lock window is written without its source id, so a
    /// recipient gets the actor without those details.
    /// </summary>
    private static void WriteActor(
        BinaryWriter writer,
        ActorState actor,
        bool redactInvestigation,
        bool withholdGaze
    )
    {
        WriteGuid(writer, actor.Id);
        // Replay snapshot writers leave out the display name, and every other writer puts it right
        // after the id.
        if (writer is not ReplaySnapshotWriter)
            WriteString(writer, actor.DisplayName);
        writer.Write((byte)actor.Team);
        writer.Write((byte)actor.Kind);
        writer.Write(actor.IsBot);
        writer.Write((byte)actor.Difficulty);
        writer.Write((byte)actor.HunterArchetype);
        WriteAppearance(writer, actor.Appearance);
        WriteVector(writer, actor.Position);
        writer.Write(actor.Floor);
        WriteVector(writer, actor.Facing);
        writer.Write((byte)actor.Condition);
        writer.Write(actor.Stamina);
        writer.Write(actor.Fear);
        writer.Write(actor.Noise);
        writer.Write(actor.FlashlightOn);
        writer.Write(actor.NightVisionCharge);
        writer.Write(actor.NightVisionActive);
        writer.Write(actor.FlareSpent);
        writer.Write(actor.BlindedUntilTick);
        writer.Write(actor.VeiledUntilTick);
        WriteWraithCling(writer, actor.WraithCling);
        writer.Write(actor.SteamBlindedUntilTick);
        writer.Write(actor.VoiceActivity);
        writer.Write(actor.IsWhispering);
        writer.Write(actor.IsCrouching);
        writer.Write(actor.IsHoldingBreath);
        writer.Write(actor.IsSprinting);
        writer.Write(actor.VerticalPosition);
        writer.Write(actor.VerticalVelocity);
        // WriteUnitFloat throws unless fall progress is finite and within [0,1], the same range
        // ReadUnitFloat accepts.
        WriteUnitFloat(writer, actor.FallProgress, "actor fall progress");
        // Each optional value is written as a presence boolean, followed by the value only when it
        // is present. ReadActor reads the same flag to decide whether a payload follows.
        writer.Write(actor.HiddenSpotId.HasValue);
        if (actor.HiddenSpotId.HasValue)
            writer.Write(actor.HiddenSpotId.Value);
        writer.Write(actor.DoorPuzzleId.HasValue);
        if (actor.DoorPuzzleId is { } puzzleId)
        {
            writer.Write(puzzleId);
        }
        writer.Write(actor.DoorPuzzleProgress);
        writer.Write(actor.DoorPuzzleReadUntilTick);
        writer.Write(actor.FusePuzzleFloor.HasValue);
        if (actor.FusePuzzleFloor is { } fuseFloor)
            writer.Write((byte)fuseFloor);
        writer.Write(actor.HideStreakTicks);
        writer.Write(actor.LongestHideTicks);
        writer.Write(actor.NoiseBonusPoints);
        writer.Write(actor.HunterTags);
        writer.Write(actor.ManorTasks);
        writer.Write(actor.RestoredFloorCircuit);
        writer.Write(actor.RattleCooldownUntilTick);
        writer.Write(actor.StillTime);
        writer.Write(actor.RevealedTimer);
        // With redaction on, the target is treated as null, so only a false presence flag is
        // written and no vector follows.
        var investigationTarget = redactInvestigation ? null : actor.InvestigationTarget;
        writer.Write(investigationTarget.HasValue);
        if (investigationTarget is { } target)
            WriteVector(writer, target);
        // Writing the actor's own floor keeps the field filled without showing which floor is
        // under investigation.
        writer.Write(redactInvestigation ? actor.Floor : actor.InvestigationFloor);
        writer.Write(redactInvestigation ? 0f : actor.InvestigationTimer);
        writer.Write(actor.ConditionTimer);
        // ReadActor only accepts 0 through int.MaxValue for this tick, so a negative value is
        // refused here rather than written as bytes the reader would reject.
        if (actor.TagImmunityUntilTick < 0)
        {
            throw new InvalidDataException("Actor tag immunity tick cannot be negative.");
        }
        writer.Write(actor.TagImmunityUntilTick);
        writer.Write(actor.LastCommandSequence);
        writer.Write(actor.PropStaggerImmuneUntilTick);
        WriteSignatureWindow(
            writer,
            withholdGaze ? null : actor.GazeLockSourceId,
            actor.GazeLockReadyTick,
            actor.GazeLockUntilTick
        );
        // Tools and cooldowns are each written as a count, then key-byte and value pairs in
        // enumeration order. ReadActor refuses counts above 16.
        writer.Write(actor.Tools.Count);
        foreach (var tool in actor.Tools)
        {
            writer.Write((byte)tool.Key);
            writer.Write(tool.Value);
        }
        writer.Write(actor.Cooldowns.Count);
        foreach (var cooldown in actor.Cooldowns)
        {
            writer.Write((byte)cooldown.Key);
            writer.Write(cooldown.Value);
        }
    }

    /// <summary>
    /// Object initializer assignments run in textual order, so the order of members here is the
    /// order fields are taken from the stream. Any bad enum, bound, unit float or count throws
    /// InvalidDataException before the actor is returned.
    /// </summary>
    private static ActorState ReadActor(BinaryReader reader)
    {
        var actor = new ActorState
        {
            Id = ReadGuid(reader),
            DisplayName = ReadString(reader),
            Team = ReadEnum<Team>(reader),
            Kind = ReadEnum<ActorKind>(reader),
            IsBot = reader.ReadBoolean(),
            Difficulty = ReadEnum<AiDifficulty>(reader),
            HunterArchetype = ReadEnum<HunterArchetype>(reader),
            Appearance = ReadAppearance(reader),
            Position = ReadVector(reader),
            Floor = reader.ReadInt32(),
            Facing = ReadVector(reader),
            Condition = ReadEnum<ActorCondition>(reader),
            Stamina = reader.ReadSingle(),
            Fear = reader.ReadSingle(),
            Noise = reader.ReadSingle(),
            FlashlightOn = reader.ReadBoolean(),
            NightVisionCharge = reader.ReadSingle(),
            NightVisionActive = reader.ReadBoolean(),
            FlareSpent = reader.ReadBoolean(),
            BlindedUntilTick = reader.ReadInt32(),
            VeiledUntilTick = reader.ReadInt32(),
            WraithCling = ReadWraithCling(reader),
            SteamBlindedUntilTick = reader.ReadInt32(),
            VoiceActivity = reader.ReadSingle(),
            IsWhispering = reader.ReadBoolean(),
            IsCrouching = reader.ReadBoolean(),
            IsHoldingBreath = reader.ReadBoolean(),
            IsSprinting = reader.ReadBoolean(),
            VerticalPosition = reader.ReadSingle(),
            VerticalVelocity = reader.ReadSingle(),
            FallProgress = ReadUnitFloat(reader, "actor fall progress"),
            HiddenSpotId = reader.ReadBoolean() ? reader.ReadInt32() : null,
            DoorPuzzleId = reader.ReadBoolean() ? reader.ReadInt32() : null,
            DoorPuzzleProgress = reader.ReadByte(),
            DoorPuzzleReadUntilTick = reader.ReadInt32(),
            FusePuzzleFloor = reader.ReadBoolean() ? reader.ReadByte() : null,
            HideStreakTicks = reader.ReadInt32(),
            LongestHideTicks = reader.ReadInt32(),
            NoiseBonusPoints = reader.ReadInt32(),
            HunterTags = reader.ReadInt32(),
            ManorTasks = reader.ReadInt32(),
            RestoredFloorCircuit = reader.ReadBoolean(),
            RattleCooldownUntilTick = reader.ReadInt32(),
            StillTime = reader.ReadSingle(),
            RevealedTimer = reader.ReadSingle(),
            InvestigationTarget = reader.ReadBoolean() ? ReadVector(reader) : null,
            InvestigationFloor = reader.ReadInt32(),
            InvestigationTimer = reader.ReadSingle(),
            ConditionTimer = reader.ReadSingle(),
            TagImmunityUntilTick = ReadBoundedInt(
                reader,
                0,
                int.MaxValue,
                "actor tag immunity tick"
            ),
            LastCommandSequence = reader.ReadUInt32(),
            PropStaggerImmuneUntilTick = reader.ReadInt32()
        };
        (
            actor.GazeLockSourceId,
            actor.GazeLockReadyTick,
            actor.GazeLockUntilTick
        ) = ReadSignatureWindow(reader);
        // The count is checked before the loop, so a corrupt count such as 1,000,000 fails at once
        // instead of driving a long read.
        var toolCount = ReadCount(reader, 16, "tools");
        for (var index = 0; index < toolCount; index += 1)
            actor.Tools.Add(ReadEnum<ToolKind>(reader), reader.ReadInt32());
        var cooldownCount = ReadCount(reader, 16, "cooldowns");
        for (var index = 0; index < cooldownCount; index += 1)
            actor.Cooldowns.Add(ReadEnum<AbilityKind>(reader), reader.ReadSingle());
        return actor;
    }

    /// <summary>
    /// Entries are written sorted by floor, then X, then Y, so the same set of collapses always
    /// encodes to the same bytes whatever the dictionary's order. The count limit is checked before
    /// anything is written.
    /// </summary>
    private static void WriteFloorCollapses(BinaryWriter writer, HouseState house)
    {
        if (house.FloorCollapses.Count > GameConfig.MaximumAuthoredStageCollapses)
        {
            throw new InvalidDataException(
                $"Floor collapse count exceeds {GameConfig.MaximumAuthoredStageCollapses}."
            );
        }

        writer.Write(house.FloorCollapses.Count);
        foreach (var entry in house.FloorCollapses.OrderBy(item => item.Key.Floor)
            .ThenBy(item => item.Key.X)
            .ThenBy(item => item.Key.Y))
        {
            var collapse = entry.Value;
            // ReadFloorCollapses rebuilds each key from the encoded cell, so a key that differs
            // from its state's cell could not survive a round trip.
            if (entry.Key != collapse.Cell)
            {
                throw new InvalidDataException(
                    "Floor collapse dictionary key does not match its state cell."
                );
            }

            var cell = collapse.Cell;
            // Floor grids have no subfloor; encoding rejects any authoritative
            // state outside the protocol's closed coordinate and phase domains.
            if (
                cell.Floor is < 1 or > GameConfig.MaxFloor ||
                cell.X is < -GameConfig.MaximumFloorGridCoordinate or > GameConfig.MaximumFloorGridCoordinate ||
                cell.Y is < -GameConfig.MaximumFloorGridCoordinate or > GameConfig.MaximumFloorGridCoordinate ||
                !Enum.IsDefined(typeof(FloorCollapseStage), collapse.Stage)
            )
            {
                // These are the same ranges ReadFloorCollapses enforces, so any collapse that gets
                // written can be read back.
                throw new InvalidDataException("Floor collapse state is outside protocol bounds.");
            }
            writer.Write(cell.Floor);
            writer.Write(cell.X);
            writer.Write(cell.Y);
            writer.Write((byte)collapse.Stage);
            WriteUnitFloat(writer, collapse.StageProgress, "collapse stage progress");
            // The trigger actor is optional and written as a nullable guid after the stage and its
            // progress.
            WriteNullableGuid(writer, collapse.TriggerActorId);
        }
    }

    /// <summary>
    /// Adds each decoded collapse to house.FloorCollapses, keyed by its cell. Each coordinate is
    /// range-checked as it is read, so a floor of 0 throws before X is read.
    /// </summary>
    private static void ReadFloorCollapses(BinaryReader reader, HouseState house)
    {
        var count = ReadCount(
            reader,
            MaxFloorCollapses,
            "floor collapses"
        );
        for (var index = 0; index < count; index += 1)
        {
            // Every floor has an explicit grid; reject coordinates it cannot contain.
            var cell = new FloorCell(
                ReadBoundedInt(
                    reader,
                    1,
                    GameConfig.MaxFloor,
                    "collapse floor"
                ),
                ReadBoundedInt(
                    reader,
                    -GameConfig.MaximumFloorGridCoordinate,
                    GameConfig.MaximumFloorGridCoordinate,
                    "collapse X"
                ),
                ReadBoundedInt(
                    reader,
                    -GameConfig.MaximumFloorGridCoordinate,
                    GameConfig.MaximumFloorGridCoordinate,
                    "collapse Y"
                ));
            // Stage, progress and trigger follow the cell in the order WriteFloorCollapses emits
            // them.
            var collapse = new FloorCollapseState
            {
                Cell = cell,
                Stage = ReadEnum<FloorCollapseStage>(reader),
                StageProgress = ReadUnitFloat(reader, "collapse stage progress"),
                TriggerActorId = ReadNullableGuid(reader)
            };
            // TryAdd refuses a cell already in the map, whether it came earlier in this stream or
            // was already in the house.
            if (!house.FloorCollapses.TryAdd(cell, collapse))
            {
                throw new InvalidDataException($"Duplicate floor collapse at {cell}.");
            }
        }
    }

    /// <summary>
    /// Reads an int32 count and accepts 0 through maximum inclusive. With maximum 16, the values -1
    /// and 17 throw, while 0 and 16 are returned.
    /// </summary>
    private static int ReadCount(BinaryReader reader, int maximum, string label)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > maximum)
        {
            throw new InvalidDataException($"Invalid {label} count: {count}.");
        }
        return count;
    }

    /// <summary>
    /// Both bounds are inclusive. For example, with bounds 1 and MaxFloor, the values 1 and
    /// MaxFloor pass and 0 throws, and the message names the label and the value received.
    /// </summary>
    private static int ReadBoundedInt(
        BinaryReader reader,
        int minimum,
        int maximum,
        string label
    )
    {
        var value = reader.ReadInt32();
        if (value < minimum || value > maximum)
        {
            throw new InvalidDataException(
                $"{label} must be between {minimum} and {maximum}; received {value}."
            );
        }
        return value;
    }

    /// <summary>
    /// NaN and infinities fail IsFinite, and the pattern refuses anything below 0 or above 1, so 0
    /// and 1 themselves are accepted.
    /// </summary>
    private static float ReadUnitFloat(BinaryReader reader, string label)
    {
        var value = reader.ReadSingle();
        if (!float.IsFinite(value) || value is < 0f or > 1f)
        {
            throw new InvalidDataException(label + " must be finite and between zero and one.");
        }
        return value;
    }

    /// <summary>
    /// Applies the same check as ReadUnitFloat before writing, so encoding fails on any value
    /// decoding would refuse.
    /// </summary>
    private static void WriteUnitFloat(BinaryWriter writer, float value, string label)
    {
        if (!float.IsFinite(value) || value is < 0f or > 1f)
        {
            throw new InvalidDataException(label + " must be finite and between zero and one.");
        }
        writer.Write(value);
    }

    /// <summary>
    /// Checks cross-field consistency in a fixed order: modifier, tick and timed events, then the
    /// delegated checks, then lights, doors, actors, hide-spot geometry and spot occupancy. The
    /// first failure throws InvalidDataException.
    /// </summary>
    private static void ValidateState(GameState state)
    {
        // A ServiceRoute modifier needs an existing door that is sealed. Every other modifier must
        // carry no door id at all.
        if (
            !Enum.IsDefined<RoundModifier>(state.Modifier) ||
            (state.Modifier == RoundModifier.ServiceRoute
                ? state.ModifierDoorId is null ||
                    !state.House.Doors.TryGetValue(state.ModifierDoorId.Value, out var modifierDoor) ||
                    !modifierDoor.IsSealed
                : state.ModifierDoorId is not null)
        )
            throw new InvalidDataException("Invalid round modifier state.");
        // The timing checks below measure other ticks against this one, so it must be non-negative
        // first.
        if (state.Tick < 0)
        {
            throw new InvalidDataException("Simulation tick cannot be negative.");
        }
        // The shutter tick must lie between 0 and the current tick. A non-zero value is allowed
        // only in an Observatory house outside the Waiting and Hiding phases, while 0 passes in
        // any house or phase.
        if (
            state.DomeShutterAtTick < 0 ||
            state.DomeShutterAtTick > state.Tick ||
            (
                state.DomeShutterAtTick != 0 &&
                (state.House.Style != HouseStyle.Observatory ||
                    state.Phase is RoundPhase.Waiting or RoundPhase.Hiding)
            )
        )
            throw new InvalidDataException("Invalid Observatory shutter timing.");
        // The lockdown tick may run up to 280 ticks past the current tick, and the sum is done in
        // long so a tick near int.MaxValue cannot overflow. At tick 1000, for example, values up
        // to 1280 pass.
        if (
            state.DepotLockdownAtTick < 0 ||
            state.DepotLockdownAtTick > state.Tick + 280L ||
            (
                state.DepotLockdownAtTick != 0 &&
                (state.House.Style != HouseStyle.RailDepot ||
                    state.Phase is RoundPhase.Waiting or RoundPhase.Hiding)
            )
        )
            throw new InvalidDataException("Invalid depot lockdown timing.");
        ValidateFinalAct(state);
        if (!GameConfig.IsValidHunterSpeedMultiplier(state.HunterSpeedMultiplier))
        {
            throw new InvalidDataException(
                "Hunter speed multiplier is outside protocol bounds."
            );
        }
        ValidateFuseCircuits(state);
        ValidateMission(state);
        ValidateEscape(state);
        ValidateObservatoryCase(state);
        // A haunting that LivingHouseRules treats as a passage warning is accepted only in Escape
        // or Ritual matches. No haunting, or any other kind, passes.
        var haunting = state.HorrorDirector.ActiveHaunting;
        if (
            haunting is not null &&
            LivingHouseRules.IsVersusPassageWarning(haunting) &&
            state.MatchMode is not (MatchMode.Escape or MatchMode.Ritual)
        )
        {
            throw new InvalidDataException("Shared passage warnings require Escape or Ritual.");
        }
        ValidateFlares(state);
        ValidateLooseProps(state);
        ValidateVoodooDolls(state);
        ValidateSignatureWindows(state);
        // Only lights that have a switch position are checked. The position must be bounded, and
        // the component-wise absolute normal must equal a unit axis exactly: (0,-1) becomes (0,1)
        // and passes, while (0.7,0.7) fails.
        foreach (var light in state.House.Lights.Values)
        {
            // The client projects this simplified mount; an impossible normal
            // must not force renderer-only work or affect authority.
            var mountAxis = Vector2.Abs(light.SwitchNormal);
            if (
                light.SwitchPosition is { } mount &&
                (!IsBoundedVector(mount) ||
                    (mountAxis != Vector2.UnitX && mountAxis != Vector2.UnitY))
            )
                throw new InvalidDataException("Light switch mount is outside protocol bounds.");
        }
        // Counts haunt-sealed doors as they pass validation. The increment is the last term of a
        // short-circuit OR, so a door is counted only after every earlier check on it has passed.
        var hauntSealedDoors = 0;
        foreach (var door in state.House.Doors.Values)
        {
            // Doors can be ajar only in Case mode during active play, and only on a door that
            // is otherwise free: not fallen, sealed, locked, barricaded, haunt-sealed or a managed
            // depot passage.
            if (
                !Enum.IsDefined<DoorOpening>(door.Opening) ||
                (
                    door.IsAjar &&
                    (
                        state.MatchMode != MatchMode.Case ||
                        state.Phase is RoundPhase.Waiting or RoundPhase.Hiding ||
                        door.HasFallen ||
                        door.IsSealed ||
                        door.IsLocked ||
                        door.IsBarricaded ||
                        HauntSealRules.IsActive(door) ||
                        RailDepotRules.IsManagedPassage(state.House, door)
                    )
                )
            )
                throw new InvalidDataException("Invalid door opening.");
            // The slam-ready tick must be non-negative and no more than 10000 ticks ahead. The
            // difference is taken in long to avoid overflow, and ticks already in the past are
            // accepted.
            if (
                door.SlamReadyTick < 0 ||
                (long)door.SlamReadyTick - state.Tick > 10000L
            )
                throw new InvalidDataException("Invalid door slam timing.");
            // A non-zero haunt-seal deadline must lie in the future and pass
            // IsValidInteractionDeadline. It is allowed only on an active haunt seal of a closed,
            // unbarricaded, unsealed door during Hunting, and only up to MaximumActiveSeals such
            // doors.
            if (
                door.HauntSealUntilTick != 0 &&
                (
                    door.HauntSealUntilTick <= state.Tick ||
                    !IsValidInteractionDeadline(door.HauntSealUntilTick, state.Tick) ||
                    !HauntSealRules.IsActive(door) ||
                    door.IsOpen ||
                    door.IsBarricaded ||
                    door.IsSealed ||
                    state.Phase != RoundPhase.Hunting ||
                    ++hauntSealedDoors > HauntSealRules.MaximumActiveSeals
                )
            )
                throw new InvalidDataException("Door has an invalid haunted seal.");
        }

        foreach (var actor in state.Actors.Values)
        {
            // These are the allowed pairings. Hider humans are Human and Hider bots are
            // HiderBot. Haunted humans are Hunter, and Haunted bots are HunterBot or Wraith. Any
            // other team is rejected.
            var validTeamKind = actor.Team switch
            {
                Team.Hider => actor.Kind == (actor.IsBot ? ActorKind.HiderBot : ActorKind.Human),
                Team.Haunted => actor.IsBot
                    ? actor.Kind is ActorKind.HunterBot or ActorKind.Wraith
                    : actor.Kind == ActorKind.Hunter,
                _ => false
            };
            if (!validTeamKind)
            {
                throw new InvalidDataException(
                    $"Actor {actor.Id} has an invalid team, kind, and ownership combination."
                );
            }
            // The immunity deadline must be non-negative and at most MaxTagImmunityLeadTicks past
            // the current tick, with the difference taken in long. Deadlines already passed are
            // accepted.
            if (
                actor.TagImmunityUntilTick < 0 ||
                (long)actor.TagImmunityUntilTick - state.Tick > MaxTagImmunityLeadTicks
            )
            {
                throw new InvalidDataException(
                    $"Actor {actor.Id} has an invalid tag-immunity deadline."
                );
            }
            // Only hunters can be recovering from a tag. Their recovery timer must be finite and
            // in the range (0, 5]; zero, negative values and NaN are refused.
            if (
                actor.Condition == ActorCondition.RecoveringFromTag &&
                (
                    actor.Team != Team.Haunted ||
                    !float.IsFinite(actor.ConditionTimer) ||
                    actor.ConditionTimer is <= 0f or > GameSimulation.HunterTagRecoverySeconds
                )
            )
            {
                throw new InvalidDataException($"Actor {actor.Id} has an invalid tag recovery.");
            }
            // Per-actor interaction and wraith-cling rules run only after the team, kind, immunity
            // and recovery checks have passed for that actor.
            ValidateInteractionState(state, actor);
            ValidateWraithCling(state, actor);
        }

        foreach (var (id, hideSpot) in state.House.HideSpots)
        {
            // Each spot must be stored under its own id, and none of its four positions may be
            // blocked on its floor. The hidden-position check also passes the spot's id.
            if (
                id != hideSpot.Id ||
                HidingRules.IsPositionBlocked(
                    state.House,
                    hideSpot.Floor,
                    hideSpot.InteractionPosition
                ) ||
                HidingRules.IsPositionBlocked(
                    state.House,
                    hideSpot.Floor,
                    hideSpot.ExitPosition
                ) ||
                HidingRules.IsPositionBlocked(
                    state.House,
                    hideSpot.Floor,
                    hideSpot.AlternateExitPosition
                ) ||
                HidingRules.IsPositionBlocked(
                    state.House,
                    hideSpot.Floor,
                    hideSpot.HiddenPosition,
                    hideSpot.Id
                )
            )
            {
                throw new InvalidDataException(
                    $"Hide spot {id} has invalid authoritative geometry."
                );
            }
        }

        // Collects spot ids already claimed while the actors are scanned; actors that are not
        // hidden are skipped.
        var occupiedSpots = new HashSet<int>();
        foreach (var actor in state.Actors.Values)
        {
            if (actor.HiddenSpotId is not { } spotId)
            {
                continue;
            }

            // Only non-captured hiders may hide. They must be on the spot's floor and
            // at its hidden position.
            if (
                actor.Team != Team.Hider ||
                actor.Condition == ActorCondition.Captured ||
                !state.House.HideSpots.TryGetValue(spotId, out var hideSpot) ||
                actor.Floor != hideSpot.Floor ||
                Vector2.DistanceSquared(actor.Position, hideSpot.HiddenPosition) > 0.0001f
            )
            {
                throw new InvalidDataException(
                    $"Actor {actor.Id} has an invalid hidden-spot assignment."
                );
            }
            // HashSet.Add returns false on the second actor claiming the same spot, which makes
            // the state invalid.
            if (!occupiedSpots.Add(spotId))
            {
                throw new InvalidDataException(
                    $"Hide spot {spotId} has more than one occupant."
                );
            }
        }
    }
}

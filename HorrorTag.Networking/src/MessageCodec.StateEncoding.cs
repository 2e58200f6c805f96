/*
 * Encodes the game state snapshot to binary and decodes it back, and checks the Ritual objective
 * and the Deadbolt and Gaze Lock windows for consistency, throwing InvalidDataException on any
 * breach. WriteState validates the state, then writes the fields in a fixed order. ReadState reads
 * them in exactly that order and validates the rebuilt state, so a new field must go in the same
 * position on both sides. Some sections are present only behind a presence flag, a house style or
 * a nullable owner, and the reader must test the same condition before reading them. The layout is
 * sent either in full or as a seed resolved against a baseline state.
 */
using System.Numerics;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public static partial class MessageCodec
{
    /// <summary>
    /// Rebuilds a RitualState from a fixed byte sequence in which no field is tagged, so any change
    /// to the read order corrupts every later field.
    /// </summary>
    private static RitualState ReadRitual(BinaryReader reader)
    {
        int anchorRoomId = reader.ReadInt32();
        byte anchorFloor = reader.ReadByte();
        Vector2 anchor = ReadVector(reader);
        RitualCircle? alternate = null;
        RitualCircleChoice? committed = null;
        // A flag marks an alternate circle. The committed choice is read only inside this branch,
        // so a block without an alternate can never decode a committed circle.
        if (reader.ReadBoolean())
        {
            alternate = new RitualCircle(reader.ReadInt32(), reader.ReadByte(), ReadVector(reader));
            if (reader.ReadBoolean()) committed = ReadEnum<RitualCircleChoice>(reader);
        }
        Vector2 exit = ReadVector(reader);
        int required = reader.ReadInt32();
        int ticks = reader.ReadInt32();
        bool contested = reader.ReadBoolean();
        bool requiresPlayer = reader.ReadBoolean();
        Guid? escapedActorId = ReadNullableGuid(reader);
        // The relic count is not on the wire: the reader always expects exactly
        // RitualRules.RelicCount relic records.
        var relics = new RitualRelic[RitualRules.RelicCount];
        for (int i = 0; i < relics.Length; i++)
        {
            // Object initializer assignments run in textual order, so the reads happen in the
            // listed order: kind, spawn room, spawn floor, spawn position, current floor,
            // position, carrier, delivered flag.
            relics[i] = new RitualRelic
            {
                Kind = ReadEnum<RitualRelicKind>(reader),
                SpawnRoomId = reader.ReadInt32(),
                SpawnFloor = reader.ReadByte(),
                SpawnPosition = ReadVector(reader),
                Floor = reader.ReadByte(),
                Position = ReadVector(reader),
                CarrierId = ReadNullableGuid(reader),
                Delivered = reader.ReadBoolean()
            };
        }
        return new RitualState
        {
            Relics = Array.AsReadOnly(relics),
            AnchorRoomId = anchorRoomId,
            AnchorFloor = anchorFloor,
            AnchorPosition = anchor,
            AlternateCircle = alternate,
            CommittedCircle = committed,
            ExitPosition = exit,
            HoldoutRequiredTicks = required,
            HoldoutTicks = ticks,
            HoldoutContested = contested,
            RequiresPlayer = requiresPlayer,
            EscapedActorId = escapedActorId
        };
    }

    /// <summary>
    /// Checks the decoded Ritual objective against the house, the phase and the actors, and throws
    /// on the first inconsistency. The checks go from whole-objective rules, to circle choice, to
    /// holdout, to each relic, to floor coverage, and last to the winner.
    /// </summary>
    private static void ValidateRitual(GameState state)
    {
        bool outbuildings = state.House.Style == HouseStyle.Outbuildings;
        // Outbuildings needs one floor, RailDepot two, and every other style three. The layout
        // must match this count, and the relic spawn floors must cover that many floors.
        int requiredFloors = state.House.Style switch
        {
            HouseStyle.Outbuildings => 1,
            HouseStyle.RailDepot => 2,
            _ => 3
        };
        // A Ritual cannot coexist with an Escape objective. The anchor must sit on floor 0, inside
        // an unblocked part of a suitable room. HoldoutRequiredTicks must be a positive multiple
        // of the hold value: with a value of 30, 900 passes and 905 fails. Progress must stay
        // between 0, the requirement and the current tick.
        if (state.Escape is not null ||
            state.Ritual is null ||
            state.House.Layout is not { } layout ||
            layout.Floors != requiredFloors ||
            state.Ritual.Relics.Count != RitualRules.RelicCount ||
            state.Ritual.AnchorFloor != 0 ||
            !layout.Rooms.Any(room => room.Id == state.Ritual.AnchorRoomId &&
                                             room.Floor == state.Ritual.AnchorFloor &&
                                             (outbuildings ? room.Kind == MansionRoomKind.RitualRoom : room.Kind != MansionRoomKind.GuestLanding) &&
                                             IsRitualRoomPoint(state.House, room, state.Ritual.AnchorPosition)) ||
            state.Ritual.ExitPosition != EscapeRules.ExitPosition(layout) ||
            state.Ritual.HoldoutRequiredTicks <= 0 ||
            state.Ritual.HoldoutRequiredTicks % (state.Mission is { } requiredHoldMission ? MissionRules.RitualHoldSeconds(requiredHoldMission.TeamSize) : RitualRules.HoldoutSeconds) != 0 ||
            state.Ritual.HoldoutTicks < 0 ||
            state.Ritual.HoldoutTicks > state.Ritual.HoldoutRequiredTicks ||
            state.Ritual.HoldoutTicks > state.Tick)
            throw new InvalidDataException("Invalid Ritual objective.");
        // Waiting and Hiding count as before the hunt, and nothing is allowed to have moved yet.
        bool beforeHunt = state.Phase is RoundPhase.Waiting or RoundPhase.Hiding;
        bool active = state.Ritual.ActiveCircle.HasValue;
        if (state.Ritual.AlternateCircle is { } alternate)
        {
            var anchorRoom = layout.Rooms.First(room => room.Id == state.Ritual.AnchorRoomId);
            // An alternate circle is rejected in Outbuildings, in the anchor room, or off floor 0.
            // It also needs a clear footprint around both circles and must lie at least 6 units
            // farther from the exit than the anchor: with the anchor 10 from the exit, the
            // alternate needs at least 16. A commitment is allowed only after the hunt starts and
            // once every relic is delivered.
            bool invalidChoice = outbuildings || alternate.RoomId == state.Ritual.AnchorRoomId || alternate.Floor != 0 ||
                layout.Rooms.FirstOrDefault(room => room.Id == alternate.RoomId && room.Floor == alternate.Floor) is not { } alternateRoom ||
                !RitualRules.IsCircleFootprintClear(state.House, anchorRoom, state.Ritual.AnchorPosition) ||
                !RitualRules.IsCircleFootprintClear(state.House, alternateRoom, alternate.Position) ||
                Vector2.Distance(alternate.Position, state.Ritual.ExitPosition) < Vector2.Distance(state.Ritual.AnchorPosition, state.Ritual.ExitPosition) + 6f ||
                state.Ritual.CommittedCircle is { } committed &&
                (!Enum.IsDefined(committed) || beforeHunt || state.Ritual.DeliveredCount != RitualRules.RelicCount);
            if (invalidChoice) throw new InvalidDataException("Invalid Ritual circle choice.");
        }
        else if (state.Ritual.CommittedCircle.HasValue)
        {
            throw new InvalidDataException("A standard Ritual cannot commit a second circle.");
        }
        // Holdout progress and contest both require an active circle, and holdout also requires
        // every relic to be delivered. A contest is valid only while hunting with the exit still
        // locked.
        if (!active && (state.Ritual.HoldoutTicks != 0 || state.Ritual.HoldoutContested))
            throw new InvalidDataException("Ritual holdout started before a circle was selected.");
        if ((state.Ritual.DeliveredCount < RitualRules.RelicCount && (state.Ritual.HoldoutTicks != 0 || state.Ritual.HoldoutContested)) ||
            state.Ritual.HoldoutContested && (state.Phase != RoundPhase.Hunting || state.Ritual.ExitUnlocked))
            throw new InvalidDataException("Invalid Ritual holdout.");
        // These sets collect values across relics to catch duplicate carriers and kinds and to
        // count the distinct spawn floors.
        var actors = new HashSet<Guid>();
        var kinds = new HashSet<RitualRelicKind>();
        var floors = new HashSet<int>();
        foreach (var relic in state.Ritual.Relics)
        {
            // floors.Add always runs, because it is the left operand, but a repeated spawn floor
            // is rejected only when three floors are required. With two floors, repeats pass here,
            // and the check at the end of the method still demands both floors. The current
            // position must lie within half the layout width and depth of the origin.
            bool invalidRelic = !Enum.IsDefined(relic.Kind) ||
                                !kinds.Add(relic.Kind) ||
                                !floors.Add(relic.SpawnFloor) && requiredFloors == 3 ||
                                !layout.Rooms.Any(room => room.Id == relic.SpawnRoomId &&
                                                                room.Floor == relic.SpawnFloor &&
                                                                room.Kind == RitualRules.RelicRoomKind(relic.Kind, state.House.Style) &&
                                                                IsRitualRoomPoint(state.House, room, relic.SpawnPosition)) ||
                                relic.Floor < 0 || relic.Floor >= layout.Floors ||
                                !IsBoundedVector(relic.Position) ||
                                MathF.Abs(relic.Position.X) > layout.Width / 2f ||
                                MathF.Abs(relic.Position.Y) > layout.Depth / 2f;
            if (invalidRelic) throw new InvalidDataException("Invalid Ritual relic position.");
            // Before the hunt, a relic must sit at its spawn point, with no carrier and not
            // delivered.
            if (beforeHunt && (relic.Delivered || relic.CarrierId is not null || relic.Floor != relic.SpawnFloor || relic.Position != relic.SpawnPosition))
                throw new InvalidDataException("Ritual relic moved before the hunt.");
            if (relic.Delivered)
            {
                // A delivered relic must lie exactly at the anchor with no carrier. It skips the
                // carrier and accessibility checks.
                if (relic.CarrierId is not null || relic.Floor != state.Ritual.AnchorFloor || relic.Position != state.Ritual.AnchorPosition)
                    throw new InvalidDataException("Delivered Ritual relic outside the anchor.");
                continue;
            }
            if (relic.CarrierId is { } carrierId)
            {
                // One hider may carry only one relic, and must be conscious, not escaped, not
                // falling, with the flashlight off and standing exactly on the relic.
                bool invalidCarrier = !actors.Add(carrierId) ||
                                      !state.Actors.TryGetValue(carrierId, out var carrier) ||
                                      (carrier.Team != Team.Hider || carrier.Condition is ActorCondition.Captured or ActorCondition.Escaped) ||
                                      carrier.IsInFallSequence || carrier.FlashlightOn || carrier.Floor != relic.Floor ||
                                      carrier.Position != relic.Position;
                if (invalidCarrier) throw new InvalidDataException("Invalid Ritual relic carrier.");
                continue;
            }
            // Only loose relics reach this point, and they must not lie on a blocked position.
            if (HidingRules.IsPositionBlocked(state.House, relic.Floor, relic.Position))
                throw new InvalidDataException("Loose Ritual relic is inaccessible.");
        }
        // Example: in a three-floor house the spawn floors must be exactly {0, 1, 2}, so every
        // floor holds a relic.
        if (floors.Count != requiredFloors)
            throw new InvalidDataException("Ritual relics do not cover every floor.");
        if (state.Ritual.EscapedActorId is { } escapedId)
        {
            // A winner is only valid once the exit is unlocked, with an escaped hider at the
            // exit, in the HidersWon phase or, in missions, still during the hunt.
            bool validWinner = (state.Phase == RoundPhase.HidersWon ||
                                state.Mission is not null && state.Phase == RoundPhase.Hunting) &&
                               state.Ritual.ExitUnlocked &&
                               state.Actors.TryGetValue(escapedId, out var escaped) &&
                               escaped.Team == Team.Hider &&
                               escaped.Condition == ActorCondition.Escaped &&
                               RitualRules.IsAtExit(state.Ritual, escaped, state.House.Style);
            if (!validWinner) throw new InvalidDataException("Invalid Ritual winner.");
        }
        else if (state.Phase == RoundPhase.HidersWon)
        {
            // Reaching HidersWon without a recorded escaped actor is inconsistent.
            throw new InvalidDataException("Ritual win has no escaped actor.");
        }
    }

    /// <summary>
    /// A point qualifies when it lies inside the room and is not blocked on that room's floor.
    /// </summary>
    private static bool IsRitualRoomPoint(HouseState house, MansionRoom room, Vector2 point) => room.Contains(point) && !HidingRules.IsPositionBlocked(house, room.Floor, point);

    /// <summary>
    /// Writes the owner, then writes the two ticks only when an owner exists. ReadSignatureWindow
    /// returns zero ticks when there is no owner, which is what both validators demand of ownerless
    /// windows.
    /// </summary>
    private static void WriteSignatureWindow(BinaryWriter writer, Guid? source, int startsAt, int endsAt)
    {
        WriteNullableGuid(writer, source);
        if (source is null) return;
        writer.Write(startsAt);
        writer.Write(endsAt);
    }

    private static (Guid? Source, int StartsAt, int EndsAt) ReadSignatureWindow(BinaryReader reader)
    {
        var source = ReadNullableGuid(reader);
        return source is null ? (null, 0, 0) : (source, reader.ReadInt32(), reader.ReadInt32());
    }

    /// <summary>
    /// Example: start 100, end 400 and tick 250 pass if the interaction deadline check also accepts
    /// 400. An end at or before the current tick fails, and so does a span over 10000 ticks.
    /// </summary>
    private static bool IsValidSignatureWindow(int startsAt, int endsAt, int tick) =>
        startsAt > 0 && endsAt > startsAt && endsAt > tick &&
        endsAt - startsAt <= 10000 &&
        IsValidInteractionDeadline(endsAt, tick);

    /// <summary>
    /// Checks door Deadbolts and actor Gaze Locks. Both use the same owner and two-tick window
    /// encoding and share the window rule above.
    /// </summary>
    private static void ValidateSignatureWindows(GameState state)
    {
        // Only one door at a time may carry a Deadbolt. A second owned door fails once this flag
        // is set.
        bool deadboltDoorSeen = false;
        foreach (var door in state.House.Doors.Values)
        {
            if (door.DeadboltOwnerId is not { } ownerId)
            {
                if (door.DeadboltLatchAtTick != 0 || door.DeadboltUntilTick != 0) throw new InvalidDataException("Deadbolt has no owner.");
                continue;
            }
            // The owner must be a Haunted Caretaker during the hunt, and the door must be intact
            // and free of other seals. The door must be locked exactly once the latch tick is
            // reached: with latch 120 it is unlocked at tick 119, and from tick 120 it is locked
            // and closed.
            bool invalid = deadboltDoorSeen ||
                           state.House.Layout is null ||
                           state.Phase != RoundPhase.Hunting ||
                           door.HasFallen || door.IsSealed || door.IsBarricaded || door.HauntSealUntilTick != 0 ||
                           !IsValidSignatureWindow(door.DeadboltLatchAtTick, door.DeadboltUntilTick, state.Tick) ||
                           !state.Actors.TryGetValue(ownerId, out var owner) ||
                           owner.Team != Team.Haunted || owner.HunterArchetype != HunterArchetype.Caretaker ||
                           door.IsLocked != (door.DeadboltLatchAtTick <= state.Tick) ||
                           door.IsLocked && door.IsOpen;
            if (invalid) throw new InvalidDataException("Door has an invalid Deadbolt state.");
            deadboltDoorSeen = true;
        }
        // Created only when the first locked actor appears. Add fails when a source already locks
        // another actor, so each source holds at most one Gaze Lock.
        HashSet<Guid>? locked = null;
        foreach (var actor in state.Actors.Values)
        {
            if (actor.GazeLockSourceId is not { } source)
            {
                if (actor.GazeLockReadyTick != 0 || actor.GazeLockUntilTick != 0) throw new InvalidDataException("Gaze Lock has no source.");
                continue;
            }
            bool invalid = state.Phase != RoundPhase.Hunting ||
                           !IsValidSignatureWindow(actor.GazeLockReadyTick, actor.GazeLockUntilTick, state.Tick) ||
                           !GazeLockRules.CanMaintain(state, actor) ||
                           !(locked ??= []).Add(source);
            if (invalid) throw new InvalidDataException("Actor has an invalid Gaze Lock state.");
        }
    }

    /// <summary>
    /// Validates first, so an inconsistent state throws before any bytes are written. The recipient
    /// argument, the withheld poses and the layout mode change only what is written, never the
    /// field order.
    /// </summary>
    private static void WriteState(BinaryWriter writer, GameState state, bool includeMournerTracks, bool useLayoutReference, IReadOnlyList<SprintTrack> visibleTracks, Guid? personalStateRecipient = null, IReadOnlySet<Guid>? withheldPoses = null)
    {
        ValidateState(state);
        writer.Write(state.Tick);
        WriteRoundGeneration(writer, state.RoundGeneration);
        writer.Write(state.FinalActStartedAtTick);
        writer.Write((byte)state.Phase);
        writer.Write(state.PhaseTimeRemaining);
        writer.Write(state.HunterSpeedMultiplier);
        writer.Write((byte)state.Modifier);
        // A missing modifier door is written as 0, and ReadState turns 0 back into no door.
        // Because of this, a door id of 0 cannot be sent as the modifier door.
        writer.Write(state.ModifierDoorId ?? 0);
        writer.Write(state.Actors.Count);
        foreach (var sourceActor in state.Actors.Values)
        {
            // Actors whose pose is withheld are replaced with a stripped copy. The original actor
            // is still used for the identity and Gaze Lock checks.
            var actor = withheldPoses?.Contains(sourceActor.Id) == true ? WithholdActorPose(sourceActor) : sourceActor;
            // Tells WriteActor when this actor's Gaze Lock source is itself withheld.
            bool gazeSourceWithheld = sourceActor.GazeLockSourceId is { } gazeSourceId && withheldPoses?.Contains(gazeSourceId) == true;
            WriteActor(writer, actor, personalStateRecipient is { } recipient && recipient != sourceActor.Id, gazeSourceWithheld);
        }
        writer.Write((byte)state.House.Style);
        // These tick fields exist only for their styles. ReadState reads the style first and
        // applies the same two tests.
        if (state.House.Style == HouseStyle.Observatory) writer.Write(state.DomeShutterAtTick);
        if (state.House.Style == HouseStyle.RailDepot) writer.Write(state.DepotLockdownAtTick);
        // The reference form writes only the layout seed. The receiver must pass a baseline to
        // ReadState so that ReadLayoutReference can resolve it.
        if (useLayoutReference) writer.Write((state.House.Layout ?? throw new InvalidDataException("Snapshot has no reusable layout.")).Seed);
        else WriteLayout(writer, state.House.Layout);
        writer.Write(state.House.TopologyRevision);
        writer.Write(state.House.Doors.Count);
        foreach (var door in state.House.Doors.Values)
        {
            writer.Write(door.Id);
            WriteVector(writer, door.Position);
            writer.Write(door.Floor);
            writer.Write((byte)door.Orientation);
            writer.Write((byte)door.Opening);
            writer.Write(door.IsLocked);
            writer.Write(door.IsBarricaded);
            writer.Write(door.HasFallen);
            writer.Write(door.IsSealed);
            writer.Write(door.HauntSealUntilTick);
            writer.Write(door.SlamReadyTick);
            WriteSignatureWindow(writer, door.DeadboltOwnerId, door.DeadboltLatchAtTick, door.DeadboltUntilTick);
        }
        writer.Write(state.House.Staircases.Count);
        foreach (var stair in state.House.Staircases.Values)
        {
            writer.Write(stair.Id);
            WriteVector(writer, stair.Position);
            writer.Write(stair.LowerFloor);
            writer.Write(stair.UpperFloor);
            writer.Write(stair.IsRotated);
        }
        // The cap matches the one ReadState uses for hide spots, so an oversized house fails when
        // written rather than when read.
        if (state.House.HideSpots.Count > MaxHideSpots)
            throw new InvalidDataException($"Hide spot count exceeds {MaxHideSpots}.");
        writer.Write(state.House.HideSpots.Count);
        foreach (var hideSpot in state.House.HideSpots.Values)
        {
            ValidateHideSpot(hideSpot);
            writer.Write(hideSpot.Id);
            WriteVector(writer, hideSpot.Position);
            writer.Write(hideSpot.Floor);
            writer.Write((byte)hideSpot.Kind);
            WriteString(writer, hideSpot.Label);
            WriteVector(writer, hideSpot.FootprintHalfExtents);
            WriteVector(writer, hideSpot.InteractionPosition);
            WriteVector(writer, hideSpot.HiddenPosition);
            WriteVector(writer, hideSpot.ExitPosition);
            WriteVector(writer, hideSpot.AlternateExitPosition);
        }
        writer.Write(state.House.Lights.Count);
        foreach (var light in state.House.Lights.Values)
        {
            writer.Write(light.Id);
            WriteVector(writer, light.Position);
            writer.Write(light.Floor);
            writer.Write(light.IsOn);
            writer.Write(light.DesiredOn);
            writer.Write(light.FlickerTimer);
            // The switch normal is written only together with a switch position, behind this flag.
            writer.Write(light.SwitchPosition.HasValue);
            if (light.SwitchPosition is { } switchPosition)
            {
                WriteVector(writer, switchPosition);
                WriteVector(writer, light.SwitchNormal);
            }
        }
        WriteFuseCircuits(writer, state.House);
        writer.Write(state.House.CreakingFloorCells.Count);
        foreach (var cell in state.House.CreakingFloorCells)
        {
            writer.Write(cell.Floor);
            writer.Write(cell.Cell);
        }
        // The remaining sections are written in the same order in which ReadState reads them.
        WriteHorrorDirector(writer, state, personalStateRecipient);
        WriteEscape(writer, state);
        WriteFlares(writer, state);
        WriteMournerTracks(writer, state, includeMournerTracks, visibleTracks);
        WriteFloorCollapses(writer, state.House);
        WriteLooseProps(writer, state);
        WriteVoodooDolls(writer, state);
        WriteMission(writer, state);
    }

    /// <summary>
    /// A non-null layoutBaseline means the layout arrives as a reference and is resolved against
    /// it. Otherwise the full layout is decoded.
    /// </summary>
    private static GameState ReadState(BinaryReader reader, GameState? layoutBaseline = null)
    {
        var state = new GameState
        {
            Tick = reader.ReadInt32(),
            RoundGeneration = ReadRoundGeneration(reader),
            FinalActStartedAtTick = reader.ReadInt32(),
            Phase = ReadEnum<RoundPhase>(reader),
            PhaseTimeRemaining = reader.ReadSingle(),
            HunterSpeedMultiplier = reader.ReadSingle(),
            Modifier = ReadEnum<RoundModifier>(reader)
        };
        // 0 stands for no modifier door, mirroring the write side.
        int modifierDoorId = reader.ReadInt32();
        if (modifierDoorId != 0) state.ModifierDoorId = modifierDoorId;
        // ReadCount bounds each collection size before any loop runs, limiting how much a message
        // can make the reader allocate.
        int actorCount = ReadCount(reader, MaxActors, "actors");
        for (int i = 0; i < actorCount; i++)
        {
            var actor = ReadActor(reader);
            state.Actors.Add(actor.Id, actor);
        }
        // The style is read before the house is built, because the optional tick fields and the
        // layout reference depend on it.
        var style = ReadEnum<HouseStyle>(reader);
        if (style == HouseStyle.Observatory) state.DomeShutterAtTick = reader.ReadInt32();
        if (style == HouseStyle.RailDepot) state.DepotLockdownAtTick = reader.ReadInt32();
        state.House = new HouseState
        {
            Style = style,
            Layout = layoutBaseline is null
                ? ReadLayout(reader)
                : ReadLayoutReference(reader, layoutBaseline, state.RoundGeneration, style),
            TopologyRevision = reader.ReadInt32()
        };
        int doorCount = ReadCount(reader, 256, "doors");
        for (int i = 0; i < doorCount; i++)
        {
            var door = new DoorState
            {
                Id = reader.ReadInt32(),
                Position = ReadVector(reader),
                Floor = reader.ReadInt32(),
                Orientation = ReadEnum<DoorOrientation>(reader),
                Opening = ReadEnum<DoorOpening>(reader),
                IsLocked = reader.ReadBoolean(),
                IsBarricaded = reader.ReadBoolean(),
                HasFallen = reader.ReadBoolean(),
                IsSealed = reader.ReadBoolean(),
                HauntSealUntilTick = reader.ReadInt32(),
                SlamReadyTick = reader.ReadInt32()
            };
            (door.DeadboltOwnerId, door.DeadboltLatchAtTick, door.DeadboltUntilTick) = ReadSignatureWindow(reader);
            state.House.Doors.Add(door.Id, door);
        }
        int stairCount = ReadCount(reader, 32, "staircases");
        for (int i = 0; i < stairCount; i++)
        {
            var stair = new StaircaseState
            {
                Id = reader.ReadInt32(),
                Position = ReadVector(reader),
                LowerFloor = reader.ReadInt32(),
                UpperFloor = reader.ReadInt32(),
                IsRotated = reader.ReadBoolean()
            };
            state.House.Staircases.Add(stair.Id, stair);
        }
        int hideSpotCount = ReadCount(reader, MaxHideSpots, "hide spots");
        for (int i = 0; i < hideSpotCount; i++)
        {
            var hideSpot = new HideSpotState
            {
                Id = reader.ReadInt32(),
                Position = ReadVector(reader),
                Floor = reader.ReadInt32(),
                Kind = ReadEnum<HideSpotKind>(reader),
                Label = ReadString(reader),
                FootprintHalfExtents = ReadVector(reader),
                InteractionPosition = ReadVector(reader),
                HiddenPosition = ReadVector(reader),
                ExitPosition = ReadVector(reader),
                AlternateExitPosition = ReadVector(reader)
            };
            ValidateHideSpot(hideSpot);
            // A repeated hide spot id raises InvalidDataException rather than overwriting the
            // first entry.
            if (!state.House.HideSpots.TryAdd(hideSpot.Id, hideSpot))
            {
                throw new InvalidDataException($"Duplicate hide spot id {hideSpot.Id}.");
            }
        }
        int lightCount = ReadCount(reader, 256, "lights");
        for (int i = 0; i < lightCount; i++)
        {
            var light = new HouseLightState
            {
                Id = reader.ReadInt32(),
                Position = ReadVector(reader),
                Floor = reader.ReadInt32(),
                IsOn = reader.ReadBoolean(),
                DesiredOn = reader.ReadBoolean(),
                FlickerTimer = reader.ReadSingle()
            };
            if (reader.ReadBoolean())
            {
                light.SwitchPosition = ReadVector(reader);
                light.SwitchNormal = ReadVector(reader);
            }
            state.House.Lights.Add(light.Id, light);
        }
        ReadFuseCircuits(reader, state.House);
        int creakingCellCount = ReadCount(reader, 2048, "creaking floor cells");
        for (int i = 0; i < creakingCellCount; i++)
        {
            // Tuple elements are evaluated left to right, so the floor is read before the cell,
            // matching the write order.
            state.House.CreakingFloorCells.Add((reader.ReadInt32(), reader.ReadInt32()));
        }
        ReadHorrorDirector(reader, state);
        ReadEscape(reader, state);
        ReadFlares(reader, state);
        ReadMournerTracks(reader, state);
        ReadFloorCollapses(reader, state.House);
        ReadLooseProps(reader, state);
        ReadVoodooDolls(reader, state);
        ReadMission(reader, state);
        // The full state is validated only after every section is read, so checks that span
        // sections see complete data.
        ValidateState(state);
        return state;
    }
    /// <summary>
    /// Keeps the actor's identity, team, appearance and tags, and moves it to the shared withheld
    /// position. Facing, flashlight, stamina and night-vision charge are zeroed, and properties not
    /// listed keep their defaults.
    /// </summary>
    private static ActorState WithholdActorPose(ActorState actor) => new()
    {
        Id = actor.Id,
        DisplayName = actor.DisplayName,
        Team = actor.Team,
        Kind = actor.Kind,
        IsBot = actor.IsBot,
        Difficulty = actor.Difficulty,
        HunterArchetype = actor.HunterArchetype,
        Appearance = actor.Appearance,
        Position = SpectatorVisibilityRules.WithheldPosition,
        Facing = Vector2.Zero,
        FlashlightOn = false,
        Stamina = 0f,
        NightVisionCharge = 0f,
        HunterTags = actor.HunterTags
    };
}

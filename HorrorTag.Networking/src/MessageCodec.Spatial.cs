/*
 * Encodes, decodes and checks the spatial parts of a game snapshot: the living house's haunting
 * director, loose props, the survival mission with its rescues, sprint tracks and the observatory
 * case. Each Write method emits a fixed binary layout that its Read partner consumes in exactly
 * the same field order, so a change on one side must be mirrored on the other. Read methods append
 * to collections already on the passed GameState and check little beyond counts, while the
 * Validate methods enforce cross-field rules and throw InvalidDataException on any breach.
 * ReadMission and ReadMournerTracks also depend on house, escape and tick state already present on
 * that GameState.
 */
using System.IO;
using System.Numerics;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public static partial class MessageCodec
{
    /// <summary>
    /// Checks the director and house first and returns early when no haunting is active; otherwise
    /// the haunting must pass every general and per-kind rule below. Any failure throws
    /// InvalidDataException.
    /// </summary>
    private static void ValidateLivingHouse(GameState state)
    {
        var director = state.HorrorDirector;
        ValidateHorrorTimer(director.HauntingCooldown, "haunting cooldown");
        // A sealed door is accepted only when a layout exists and the door is closed, standing,
        // unlocked and not barricaded. Serials and topology revisions are bounded to 0 through
        // 1,000,000.
        if (!Enum.IsDefined(director.Stage) || !Enum.IsDefined(director.LastHauntingKind) ||
            director.HauntingSerial is < 0 or > 1_000_000 ||
            state.House.TopologyRevision is < 0 or > 1_000_000 ||
            state.House.Doors.Values.Any(door => door.IsSealed &&
                (!(state.House.Layout is not null && !door.IsOpen && !door.HasFallen &&
                   !door.IsLocked) || door.IsBarricaded)))
            throw new InvalidDataException("Invalid living house state.");
        var haunting = director.ActiveHaunting;
        if (haunting is null)
            return;
        // When this is true, the haunting's target actor is not required to exist in state.Actors.
        var cinematic = LivingHouseRules.IsVersusPassageWarning(haunting);
        // Because && binds tighter than ||, each Kind == X && (...) clause applies only to its own
        // kind. The early floor test also keeps the later Layout dereferences safe: with no layout
        // the floor bound is 0, so any floor fails and short-circuits first. Durations must lie in
        // (0, 12] with 0 <= Elapsed <= Duration. Several kinds need an exact float match with a
        // rule constant. A LightWave with PropId 0 is not tied to a light; otherwise the light
        // must be within squared distance 2, so a light at (0,0) accepts (1,1) but rejects
        // (1,1.1).
        if (!Enum.IsDefined(haunting.Kind) || haunting.Serial <= 0 || haunting.Serial > director.HauntingSerial ||
            !cinematic && !state.Actors.ContainsKey(haunting.TargetActorId) ||
            !IsBoundedVector(haunting.Position) || haunting.Floor < 0 ||
            haunting.Floor >= (state.House.Layout?.Floors ?? 0) ||
            !float.IsFinite(haunting.Elapsed) || !float.IsFinite(haunting.Duration) ||
            haunting.Elapsed < 0f || haunting.Duration is <= 0f or > 12f ||
            haunting.Elapsed > haunting.Duration ||
            haunting.Kind == HauntingKind.RockingChair &&
            !state.House.Layout.Props.Any(prop => prop.Id == haunting.PropId &&
                                                  prop.Kind == HousePropKind.RockingChair &&
                                                  prop.Floor == haunting.Floor) ||
            haunting.Kind == HauntingKind.DoorPressure &&
            (!state.House.Doors.TryGetValue(haunting.PropId, out var hauntedDoor) ||
             hauntedDoor.Floor != haunting.Floor ||
             hauntedDoor.Position != haunting.Position) ||
            haunting.Kind == HauntingKind.ShelterSearch &&
            (!state.House.HideSpots.TryGetValue(haunting.PropId, out var hauntedHide) ||
             hauntedHide.Floor != haunting.Floor) ||
            haunting.Kind == HauntingKind.MirrorFigure &&
            !state.House.Layout.Rooms.Any(room => room.Floor == haunting.Floor &&
                room.Id == haunting.PropId &&
                RoomScareRules.HasMirror(room) &&
                RoomScareRules.MirrorPosition(room) == haunting.Position) ||
            haunting.Kind == HauntingKind.FalseBell &&
            !state.House.Layout.Rooms.Any(room => room.Floor == haunting.Floor &&
                                                   room.Id == haunting.PropId &&
                                                   room.Center == haunting.Position) ||
            haunting.Kind == HauntingKind.PipeBurst &&
            (!(director.PipeBurstUsed && state.Phase == RoundPhase.Hunting && haunting.Duration == RoomScareRules.PipeBurstDurationSeconds) ||
             !state.House.Layout.Rooms.Any(room => room.Floor == haunting.Floor &&
                 room.Id == haunting.PropId &&
                 RoomScareRules.PipeBurstPosition(state.House, room) == haunting.Position)) ||
            haunting.Kind is HauntingKind.CupboardSlam or HauntingKind.GarageShutter &&
            (state.Phase != RoundPhase.Hunting ||
             haunting.Duration != (haunting.Kind == HauntingKind.CupboardSlam
                 ? RoomScareRules.CupboardDurationSeconds
                 : RoomScareRules.ShutterDurationSeconds) ||
             !state.House.Layout.Rooms.Any(room => room.Floor == haunting.Floor &&
                 room.Id == haunting.PropId &&
                 RoomScareRules.FixtureHauntPosition(state.House, room,
                     haunting.Kind) == haunting.Position)) ||
            haunting.Kind == HauntingKind.ThresholdPursuit &&
            (state.Phase != RoundPhase.Hunting ||
             haunting.Duration != 6.55f ||
             !ThresholdPursuitRules.TryGetRoute(state.House, haunting.PropId,
                 haunting.Floor, haunting.Position).HasValue) ||
            LivingHouseRules.IsPassageWarning(haunting) &&
            (state.Phase != RoundPhase.Hunting ||
             haunting.Duration != 3f ||
             !state.House.Doors.TryGetValue(haunting.PropId, out var telegraphedDoor) ||
             telegraphedDoor.IsSealed ||
             telegraphedDoor.Floor != haunting.Floor ||
             telegraphedDoor.Position != haunting.Position) ||
            !IsValidStagedHaunting(state, haunting) ||
            haunting.Kind == HauntingKind.LightWave &&
            haunting.PropId != 0 &&
            (!state.House.Lights.TryGetValue(haunting.PropId, out var hauntedLight) ||
             hauntedLight.Floor != haunting.Floor ||
             Vector2.DistanceSquared(hauntedLight.Position, haunting.Position) > 2f))
            throw new InvalidDataException("Invalid active haunting.");
    }

    /// <summary>
    /// Applies the rules for staged, wet and practical scares; every other kind passes here. Each
    /// listed kind is valid only while Hunting and only with its rule's exact duration where one is
    /// checked. A blackout light must have power and must be off while IsBlackoutDark is true. An
    /// aftermath needs an apparition placement only before AftermathImpact.
    /// </summary>
    private static bool IsValidStagedHaunting(GameState state, HauntingEventState haunting) =>
        haunting.Kind switch
        {
            HauntingKind.BlackoutFigure => state.Phase == RoundPhase.Hunting &&
                haunting.Duration == StagedScareRules.BlackoutDuration &&
                ThresholdApparitionPlacement.ResolveBlackout(state.House, haunting.PropId, haunting.Position,
                    haunting.Floor) is not null &&
                state.House.Lights.TryGetValue(haunting.PropId, out var light) &&
                StagedScareRules.HasPower(state.House, light) &&
                (!StagedScareRules.IsBlackoutDark(haunting.Elapsed) || !light.IsOn),
            HauntingKind.FootstepAftermath => state.Phase == RoundPhase.Hunting &&
                haunting.Duration == StagedScareRules.AftermathDuration &&
                StagedScareRules.FindChair(state.House, haunting.PropId, haunting.Floor,
                    haunting.Position) is not null &&
                (haunting.Elapsed >= StagedScareRules.AftermathImpact ||
                 ThresholdApparitionPlacement.ResolveAftermath(state.House, haunting.PropId, haunting.Position,
                     haunting.Floor) is not null),
            HauntingKind.WetPressure => state.Phase == RoundPhase.Hunting &&
                haunting.Duration == WetPressureRules.Duration &&
                WetPressureRules.FindOutlet(state.House, haunting.PropId) is { } outlet &&
                outlet.Floor == haunting.Floor && outlet.Position == haunting.Position,
            HauntingKind.ServicePhoneRing or HauntingKind.ServicePhoneReceiver or HauntingKind.Dumbwaiter =>
                state.Phase == RoundPhase.Hunting &&
                PracticalScareRules.IsValidEvent(state.House.Layout, haunting),
            _ => true
        };

    /// <summary>
    /// Writes one flag byte followed by the four-byte pitch. The pitch is checked before anything
    /// is written, so a rejected command adds no bytes.
    /// </summary>
    private static void WriteLoosePropCommand(BinaryWriter writer, PlayerCommand command)
    {
        if (!LoosePropRules.IsValidThrowPitch(command.PropThrowPitch))
            throw new InvalidDataException("Loose-prop pitch is outside protocol bounds.");
        writer.Write((byte)((command.ThrowProp ? ThrowPropBit : 0) | (command.DropProp ? DropPropBit : 0)));
        writer.Write(command.PropThrowPitch);
    }

    /// <summary>
    /// Both fields are read before checking, so the stream stays aligned even when the input is
    /// rejected.
    /// </summary>
    private static PlayerCommand ReadLoosePropCommand(BinaryReader reader, PlayerCommand command)
    {
        var flags = reader.ReadByte();
        var pitch = reader.ReadSingle();
        // Any bit beyond the lowest two is rejected.
        if ((flags & ~3) != 0 ||
            !LoosePropRules.IsValidThrowPitch(pitch))
            throw new InvalidDataException("Invalid loose-prop input.");
        // Only the three loose-prop fields are replaced; every other field comes from the command
        // passed in.
        return command with
        {
            ThrowProp = (flags & ThrowPropBit) != 0,
            DropProp = (flags & DropPropBit) != 0,
            PropThrowPitch = pitch
        };
    }

    /// <summary>
    /// Per prop: id, kind and spawn-floor bytes, spawn position, floor byte, position, height,
    /// horizontal velocity, vertical velocity, then the carrier and thrower ids. ReadLooseProps
    /// relies on this exact order.
    /// </summary>
    private static void WriteLooseProps(BinaryWriter writer, GameState state)
    {
        writer.Write((byte)state.LooseProps.Count);
        foreach (var prop in state.LooseProps)
        {
            writer.Write((byte)prop.Id);
            writer.Write((byte)prop.Kind);
            writer.Write((byte)prop.SpawnFloor);
            WriteVector(writer, prop.SpawnPosition);
            writer.Write((byte)prop.Floor);
            WriteVector(writer, prop.Position);
            writer.Write(prop.Height);
            WriteVector(writer, prop.Velocity);
            writer.Write(prop.VerticalVelocity);
            WriteNullableGuid(writer, prop.CarrierId);
            WriteNullableGuid(writer, prop.ThrowerId);
        }
    }

    /// <summary>
    /// Appends to state.LooseProps without clearing it. Only the count is bounded here;
    /// ValidateLooseProps checks the field values.
    /// </summary>
    private static void ReadLooseProps(BinaryReader reader, GameState state)
    {
        var count = reader.ReadByte();
        // The bound is checked before any prop is read, so an oversized count adds nothing.
        if (count > LoosePropRules.MaximumCount) throw new InvalidDataException("Too many loose props.");
        for (var index = 0; index < count; index++)
            state.LooseProps.Add(new()
            {
                Id = reader.ReadByte(),
                Kind = ReadEnum<LoosePropKind>(reader),
                SpawnFloor = reader.ReadByte(),
                SpawnPosition = ReadVector(reader),
                Floor = reader.ReadByte(),
                Position = ReadVector(reader),
                Height = reader.ReadSingle(),
                Velocity = ReadVector(reader),
                VerticalVelocity = reader.ReadSingle(),
                CarrierId = ReadNullableGuid(reader),
                ThrowerId = ReadNullableGuid(reader)
            });
    }

    private static void ValidateLooseProps(GameState state)
    {
        // Props are only placed in a generated layout, at most MaximumPerFloor per spawn floor, so
        // the count, id, kind and floor bytes WriteLooseProps narrows are never truncated.
        int floors = state.House.Layout?.Floors ?? 0;
        // These sets detect duplicate ids and a carrier that appears on more than one prop.
        var ids = new HashSet<int>();
        var carriers = new HashSet<Guid>();
        if (state.LooseProps.Count > LoosePropRules.MaximumCount)
            throw new InvalidDataException("Too many loose props.");
        foreach (var prop in state.LooseProps)
        {
            // Height must leave the prop's radius clear of both the floor and the ceiling.
            var radius = LoosePropRules.Radius(prop.Kind);
            // The per-floor count is recomputed for each prop, which stays cheap because the total
            // is already capped at MaximumCount.
            if (prop.Id is < 1 or > LoosePropRules.MaximumCount || !ids.Add(prop.Id) || !Enum.IsDefined(prop.Kind) ||
                prop.SpawnFloor < 0 || prop.SpawnFloor >= floors || prop.Floor < 0 || prop.Floor >= floors ||
                state.LooseProps.Count(other => other.SpawnFloor == prop.SpawnFloor) > LoosePropRules.MaximumPerFloor ||
                !IsBoundedVector(prop.SpawnPosition) || !IsBoundedVector(prop.Position) || !IsBoundedVector(prop.Velocity) ||
                !float.IsFinite(prop.VerticalVelocity) || !float.IsFinite(prop.Height) ||
                prop.Height < radius || prop.Height > LoosePropRules.CeilingHeight - radius)
                throw new InvalidDataException("Loose prop is outside protocol bounds.");
            // Props are only carried or thrown during Hiding or Hunting. A carried prop has no
            // thrower and its carrier, an existing hider, holds no other prop; a free prop is
            // airborne exactly when it was thrown by an existing actor.
            if ((prop.CarrierId is not null || prop.ThrowerId is not null || prop.IsAirborne) &&
                state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting) ||
                (prop.CarrierId is { } carrierId
                    ? prop.ThrowerId is not null || !carriers.Add(carrierId) ||
                        !state.Actors.TryGetValue(carrierId, out var carrier) || carrier.Team != Team.Hider
                    : prop.IsAirborne != prop.ThrowerId.HasValue ||
                        prop.ThrowerId is { } throwerId && !state.Actors.ContainsKey(throwerId)))
                throw new InvalidDataException("Loose prop has an invalid carrier or thrower.");
        }
    }

    /// <summary>
    /// A presence flag comes first. When there is no mission, nothing else follows, including the
    /// rescues.
    /// </summary>
    private static void WriteMission(BinaryWriter writer, GameState state)
    {
        writer.Write(state.Mission is not null);
        if (state.Mission is not { } mission) return;
        WriteSite(writer, mission.Key);
        writer.Write(mission.KeyDoorId);
        writer.Write(mission.KeyDoorRoomId);
        writer.Write(mission.ShortcutDoorId);
        writer.Write(mission.KeyFound);
        writer.Write(mission.MainDoorUnlocked);
        writer.Write(mission.ShortcutUnlocked);
        // TeamSize and MechanismMask are narrowed to a byte; ValidateMission bounds TeamSize to
        // 1..8.
        writer.Write((byte)mission.TeamSize);
        writer.Write((byte)mission.MechanismMask);
        // The mechanism count is written as a full Int32 so ReadCount can bound it on the read
        // side.
        writer.Write(mission.Mechanisms.Count);
        foreach (var site in mission.Mechanisms) WriteSite(writer, site);
        WriteMissionRescues(writer, state);
    }

    /// <summary>
    /// Per rescue: actor id, Used flag, optional rescuer id and completion tick. The case writer
    /// reuses this layout.
    /// </summary>
    private static void WriteMissionRescues(BinaryWriter writer, GameState state)
    {
        writer.Write(state.MissionRescues.Count);
        foreach (var (actorId, rescue) in state.MissionRescues)
        {
            WriteGuid(writer, actorId);
            writer.Write(rescue.Used);
            WriteNullableGuid(writer, rescue.RescuerId);
            writer.Write(rescue.CompleteAtTick);
        }
    }

    private static void ReadMission(BinaryReader reader, GameState state)
    {
        // The reader must see the same presence flag WriteMission wrote, or every later field will
        // be misread.
        if (!reader.ReadBoolean()) return;
        var key = ReadSite(reader);
        var keyDoor = reader.ReadInt32();
        var keyDoorRoom = reader.ReadInt32();
        var shortcutDoor = reader.ReadInt32();
        var keyFound = reader.ReadBoolean();
        var mainUnlocked = reader.ReadBoolean();
        var shortcutUnlocked = reader.ReadBoolean();
        var teamSize = reader.ReadByte();
        var completed = reader.ReadByte();
        var count = ReadCount(reader, MissionRules.MaximumMechanisms, "mechanisms");
        var mechanisms = new MissionSite[count];
        for (var index = 0; index < count; index++) mechanisms[index] = ReadSite(reader);
        state.Mission = new()
        {
            Key = key,
            KeyDoorId = keyDoor,
            KeyDoorRoomId = keyDoorRoom,
            ShortcutDoorId = shortcutDoor,
            KeyFound = keyFound,
            MainDoorUnlocked = mainUnlocked,
            ShortcutUnlocked = shortcutUnlocked,
            TeamSize = teamSize,
            MechanismMask = completed,
            Mechanisms = Array.AsReadOnly(mechanisms)
        };
        // The drain flag and escape flags are derived from the decoded mission rather than read.
        // Escape flags are set only if state.Escape was decoded before this call.
        state.House.WaterDrained = MissionRules.DrainsWater(state);
        if (state.Escape is { } escape)
        {
            escape.RequiresMission = true;
            escape.MissionReady = state.Mission.Ready;
        }
        // Rescues follow the mechanisms, matching the order WriteMission uses.
        ReadMissionRescues(reader, state);
    }

    /// <summary>
    /// Accepts at most 16 entries. A repeated actor id is rejected rather than overwriting the
    /// earlier entry.
    /// </summary>
    private static void ReadMissionRescues(BinaryReader reader, GameState state)
    {
        var count = ReadCount(reader, 16, "rescues");
        for (var index = 0; index < count; index++)
        {
            var actorId = ReadGuid(reader);
            // C# evaluates constructor arguments left to right, so the three reads follow the
            // stream order.
            var rescue = new MissionRescue(reader.ReadBoolean(), ReadNullableGuid(reader),
                reader.ReadInt32());
            if (!state.MissionRescues.TryAdd(actorId, rescue))
                throw new InvalidDataException("Duplicate survivor rescue.");
        }
    }

    /// <summary>
    /// Writes a site as a room id, a floor byte and a position; ReadSite reads them back in the
    /// same order.
    /// </summary>
    private static void WriteSite(BinaryWriter writer, MissionSite site)
    {
        writer.Write(site.RoomId);
        writer.Write((byte)site.Floor);
        WriteVector(writer, site.Position);
    }

    private static MissionSite ReadSite(BinaryReader reader) => new(
        reader.ReadInt32(), reader.ReadByte(), ReadVector(reader));

    private static void ValidateMission(GameState state)
    {
        // The drain flag must equal what either the mission rule or the case map rule would
        // derive, so it cannot be set on its own.
        if (state.House.WaterDrained != (MissionRules.DrainsWater(state) ||
                CaseMapRules.DrainsWater(state)))
            throw new InvalidDataException("Invalid mission drain state.");
        if (state.Mission is not { } mission)
        {
            // && binds tighter than ||. Rescues without a mission are allowed only in
            // Case, while an escape that requires a mission is never allowed without
            // one.
            if (state.MatchMode != MatchMode.Case &&
                state.MissionRescues.Count != 0 ||
                state.Escape?.RequiresMission == true)
                throw new InvalidDataException("Mission progress without a mission.");
            return;
        }
        var layout = state.House.Layout;
        var roomIds = layout?.Rooms.Select(room => room.Id).ToHashSet();
        // Only Tag and Ritual matches may carry a mission.
        var missionMode = state.MatchMode is MatchMode.Tag or MatchMode.Ritual;
        // Missions exist only in Tag and Ritual and need a layout. The key door's room
        // must be a real room.
        if (!(missionMode && layout is not null &&
              ValidSite(mission.Key) && roomIds?.Contains(mission.KeyDoorRoomId) == true &&
              ValidDoor(mission.KeyDoorId, mission.MainDoorUnlocked) &&
              ValidDoor(mission.ShortcutDoorId, mission.ShortcutUnlocked)) ||
            mission.KeyDoorId != 0 && mission.KeyDoorId == mission.ShortcutDoorId ||
            mission.TeamSize is < 1 or > 8 || mission.Mechanisms.Count > MissionRules.MaximumMechanisms ||
            !mission.Mechanisms.All(ValidSite) ||
            mission.Mechanisms.Select(site => site.RoomId).Append(mission.Key.RoomId).Distinct().Count() !=
            mission.Mechanisms.Count + 1 || mission.MechanismMask < 0 ||
            mission.MechanismMask >= 1 << mission.Mechanisms.Count ||
            !mission.KeyFound &&
            (mission.MainDoorUnlocked || mission.ShortcutUnlocked || mission.MechanismMask != 0) ||
            state.Escape is { } escape &&
            (!escape.RequiresMission || escape.MissionReady != mission.Ready))
            throw new InvalidDataException("Invalid survival mission.");
        // Rescues are checked only after the mission itself passes.
        ValidateMissionRescues(state);

        // A site lies inside its own room, on that room's floor.
        bool ValidSite(MissionSite site) => IsBoundedVector(site.Position) &&
            layout?.Rooms.Any(room => room.Id == site.RoomId && room.Floor == site.Floor &&
                room.Contains(site.Position)) == true;

        // Door id 0 means no such door, which can never be unlocked. A real door stays sealed
        // until it is unlocked, and unlocking opens the seal for good.
        bool ValidDoor(int doorId, bool unlocked) => doorId == 0
            ? !unlocked
            : state.House.Doors.TryGetValue(doorId, out var door) && door.IsSealed != unlocked;
    }

    /// <summary>
    /// Every entry must be keyed by an existing hider. A rescue with a rescuer must not be marked
    /// used, and the rescuer must not be the captured actor. A rescue without a rescuer must have a
    /// CompleteAtTick of 0, whether used or not.
    /// </summary>
    private static void ValidateMissionRescues(GameState state)
    {
        foreach (var (actorId, rescue) in state.MissionRescues)
        {
            // An unused rescue needs a captured hider. A rescue in progress needs another
            // actor who may rescue, and a finish tick that is in the future and within the
            // interaction deadline.
            if (!state.Actors.TryGetValue(actorId, out var actor) ||
                actor.Team != Team.Hider ||
                !rescue.Used && actor.Condition != ActorCondition.Captured ||
                (rescue.RescuerId is { } rescuerId
                    ? rescue.Used || actorId == rescuerId ||
                      !state.Actors.TryGetValue(rescuerId, out var rescuer) ||
                      !MissionRules.CanRescue(state, rescuer, actor) ||
                      rescue.CompleteAtTick <= state.Tick ||
                      !IsValidInteractionDeadline(rescue.CompleteAtTick, state.Tick)
                    : rescue.CompleteAtTick != 0))
                throw new InvalidDataException("Invalid survivor rescue.");
        }
    }

    /// <summary>
    /// When include is false, a zero count is written so the reader decodes an empty list. A
    /// non-null visibleTracks replaces state.SprintTracks as the source.
    /// </summary>
    private static void WriteMournerTracks(BinaryWriter writer, GameState state,
        bool include, IReadOnlyList<SprintTrack>? visibleTracks)
    {
        if (!include)
        {
            writer.Write(0);
            return;
        }
        var tracks = visibleTracks ?? state.SprintTracks;
        if (tracks.Count > MournerRules.MaximumTracks) throw new InvalidDataException("Too many sprint tracks.");
        writer.Write(tracks.Count);
        foreach (var track in tracks)
        {
            // Each track is checked against the current tick and layout before it is written.
            ValidateSprintTrack(state, track);
            WriteVector(writer, track.Position);
            writer.Write(track.Floor);
            WriteVector(writer, track.Direction);
            writer.Write(track.ExpiresAtTick);
        }
    }

    /// <summary>
    /// Each track is checked against state.Tick and the house layout, so both must be decoded
    /// before this call.
    /// </summary>
    private static void ReadMournerTracks(BinaryReader reader, GameState state)
    {
        var count = ReadCount(reader, MournerRules.MaximumTracks, "sprint tracks");
        for (var index = 0; index < count; index++)
        {
            // Arguments are read left to right: position, floor, direction, expiry tick.
            var track = new SprintTrack(ReadVector(reader), reader.ReadInt32(),
                ReadVector(reader), reader.ReadInt32());
            ValidateSprintTrack(state, track);
            state.SprintTracks.Add(track);
        }
    }

    private static void ValidateSprintTrack(GameState state, SprintTrack track)
    {
        // Direction must be a unit vector within about 2 percent on squared length. With no
        // layout, three floors are assumed. Expiry must fall 1 to 960 ticks ahead, and the long
        // cast keeps the subtraction from overflowing: at tick 1000, expiry 1960 passes and 1961
        // fails.
        if (!IsBoundedVector(track.Position) || !IsBoundedVector(track.Direction) ||
            track.Direction.LengthSquared() is < 0.98f or > 1.02f ||
            track.Floor < 0 || track.Floor >= (state.House.Layout?.Floors ?? 3) ||
            track.ExpiresAtTick <= state.Tick ||
            (long)track.ExpiresAtTick - state.Tick > 960)
            throw new InvalidDataException("Invalid sprint track.");
    }

    /// <summary>
    /// The case is validated before any byte is written. The leading version value tells the reader
    /// whether the manor-bell fields follow.
    /// </summary>
    private static void WriteObservatoryCase(BinaryWriter writer, GameState state)
    {
        ValidateObservatoryCase(state);
        var @case = state.ObservatoryCase;
        var manorBell = ManorBellRules.Applies(state);
        writer.Write(manorBell ? ManorBellRules.DefinitionVersion : ObservatoryCaseRules.DefinitionVersion);
        writer.Write((byte)@case.Progress);
        if (manorBell)
        {
            WriteNullableGuid(writer, @case.ManorBell.CarrierId);
            writer.Write(@case.ManorBell.SentAtTick);
        }
        // Sites are written with no count in front of them.
        foreach (var site in @case.Sites)
        {
            writer.Write((byte)site.Kind);
            writer.Write(site.RoomId);
            writer.Write((byte)site.Floor);
            WriteVector(writer, site.Position);
        }
        WriteCaseJointWork(writer, @case.JointWork);
        WriteMissionRescues(writer, state);
        writer.Write(@case.SoloSelfReleaseUntilTick);
        writer.Write(@case.RescueSignalReadyAtTicks.Count);
        // Entries are sorted by actor id, so the bytes do not depend on dictionary enumeration
        // order.
        foreach (var (actorId, readyTick) in @case.RescueSignalReadyAtTicks
                     .OrderBy(entry => entry.Key))
        {
            WriteGuid(writer, actorId);
            writer.Write(readyTick);
        }
        writer.Write(@case.Journal.Count);
        foreach (var entry in @case.Journal)
        {
            writer.Write((byte)entry.Kind);
            writer.Write(entry.Tick);
            WriteNullableGuid(writer, entry.ActorId);
            WriteNullableGuid(writer, entry.TargetActorId);
            // A presence flag precedes the optional site-kind byte.
            writer.Write(entry.SiteKind is not null);
            if (entry.SiteKind is { } siteKind) writer.Write((byte)siteKind);
        }
    }
}

/*
 * Encodes, decodes and checks the Escape objective, its shortcut doorway, the final act, flares,
 * the horror director and the mansion layout within the network codec. Each Write method has a
 * Read counterpart that must consume fields in exactly the order they were emitted, because the
 * stream carries no field tags. The Validate methods reject state that breaks match rules by
 * throwing InvalidDataException. The director is validated before it is written and again after it
 * is read. When a recipient is given, the writer filters the director so that one client receives
 * only its own watcher, its own personal haunting and its own player entry.
 */
using System.Numerics;
using System.Security.Cryptography;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public static partial class MessageCodec
{
    /// <summary>
    /// Dispatches by match mode. Ritual state goes to ValidateRitual, and a Ritual objective in any
    /// other mode is rejected. Tag and Case pass when they carry no Escape objective. Every other
    /// case must be a complete Escape objective backed by a layout.
    /// </summary>
    private static void ValidateEscape(GameState state)
    {
        if (state.MatchMode == MatchMode.Ritual)
        {
            ValidateRitual(state);
            return;
        }
        if (state.Ritual is not null) throw new InvalidDataException("Ritual objective outside Ritual mode.");
        // Tag and Case may carry no Escape objective. If one is present in those
        // modes, the next check rejects it because the mode is not Escape.
        if (state.MatchMode is MatchMode.Tag or MatchMode.Case && state.Escape is null) return;
        EscapeState? escape = state.Escape;
        // The exit position is recomputed from the layout and compared, so a received exit can
        // never differ from the one EscapeRules derives. The seal count must also equal
        // EscapeRules.SealCount.
        if (state.MatchMode != MatchMode.Escape || escape is null || state.House.Layout is not { } layout
            || escape.Seals.Count != EscapeRules.SealCount || escape.ExitPosition != EscapeRules.ExitPosition(layout))
            throw new InvalidDataException("Invalid Escape objective.");
        var firstSeal = escape.Seals[0];
        ValidateEscapeShortcut(state, escape.Shortcut);
        var secondSeal = escape.Seals[1];
        // Separate floors are only required in multi-floor houses. With Floors=1, two seals on
        // floor 0 in rooms 3 and 5 pass. With Floors=3, two seals on floor 1 fail even though
        // their rooms differ.
        if (firstSeal.RoomId == secondSeal.RoomId || (layout.Floors > 1 && firstSeal.Floor == secondSeal.Floor))
            throw new InvalidDataException("Escape seals must be in separate rooms and floors.");
        if (escape.BackupCircuitFloor is { } backupFloor)
        {
            // The backup circuit is looked up by floor in FuseCircuits. It must resolve to a room
            // that holds neither seal and, in multi-floor houses, it must not share the first
            // seal's floor. Because of short-circuiting, circuit is only read at the next check
            // when the lookup succeeded.
            var circuitValid = state.House.FuseCircuits.TryGetValue(backupFloor, out var circuit)
                && EscapeRules.BackupCircuitRoom(state.House, circuit) is { } backupRoom
                && backupRoom.Id != firstSeal.RoomId && backupRoom.Id != secondSeal.RoomId
                && (layout.Floors <= 1 || backupFloor != firstSeal.Floor);
            // The restored flag must mirror the circuit's Powered flag, so the objective and the
            // house cannot disagree about backup power.
            if (!circuitValid || escape.BackupCircuitRestored != circuit.Powered)
            {
                throw new InvalidDataException("Invalid Escape backup circuit.");
            }
            // Backup power cannot already be restored while the round has not yet passed
            // Hiding.
            if (escape.BackupCircuitRestored && state.Phase <= RoundPhase.Hiding)
            {
                throw new InvalidDataException("Invalid Escape backup circuit.");
            }
        }
        else if (escape.BackupCircuitRestored) throw new InvalidDataException("Escape backup power has no circuit.");

        // A seal must sit exactly at the Center of a non-hatch room whose id and floor both match
        // the seal's own.
        foreach (var seal in escape.Seals)
        {
            if (!layout.Rooms.Any(room => room.Id == seal.RoomId && room.Floor == seal.Floor
                && room.Kind != MansionRoomKind.EscapeHatch && room.Center == seal.Position))
                throw new InvalidDataException("Escape seal is outside its room.");
            if (seal.InteractingActorId is { } actorId)
            {
                // An in-progress interaction needs several things together: the exit still locked,
                // the seal intact, a deadline strictly after the current tick and accepted by
                // IsValidInteractionDeadline, a known actor, and that actor able to reach the
                // seal. A seal with no actor must have a zero deadline.
                if (escape.ExitUnlocked || seal.IsBroken || seal.CompleteAtTick <= state.Tick
                    || !IsValidInteractionDeadline(seal.CompleteAtTick, state.Tick) || !state.Actors.TryGetValue(actorId, out var actor)
                    || !EscapeRules.CanReachSeal(state, actor, seal))
                    throw new InvalidDataException("Invalid Escape seal interaction.");
            }
            else if (seal.CompleteAtTick != 0) throw new InvalidDataException("Escape seal deadline has no actor.");
        }
        // The else branch below also makes HidersWon in Escape mode require a recorded escaped
        // actor, so an Escape win can never be anonymous.
        if (escape.EscapedActorId is { } escapedActorId)
        {
            // An escaped actor is accepted in HidersWon, or mid-round when a mission is running.
            // Either way the exit must be unlocked and the winner must be an escaped hider
            // standing at the exit.
            if ((state.Phase != RoundPhase.HidersWon && (state.Mission is null || state.Phase != RoundPhase.Hunting))
                || !escape.ExitUnlocked
                || !state.Actors.TryGetValue(escapedActorId, out var winner) || winner.Team != Team.Hider
                || winner.Condition != ActorCondition.Escaped || !EscapeRules.IsAtExit(escape, winner, state.House.Style))
                throw new InvalidDataException("Invalid Escape winner.");
        }
        else if (state.Phase == RoundPhase.HidersWon) throw new InvalidDataException("Escape win has no escaped actor.");
    }

    /// <summary>
    /// The layout is a presence flag, then the door id and opened flag, then an armed flag that is
    /// followed by side, arming actor and expiry. ArmedBy.Value throws if a side is set without an
    /// actor, which is a combination ValidateEscapeShortcut rejects.
    /// </summary>
    private static void WriteEscapeShortcut(BinaryWriter writer, EscapeShortcutState? shortcut)
    {
        writer.Write(shortcut is not null);
        if (shortcut is null) return;
        writer.Write(shortcut.DoorId);
        writer.Write(shortcut.IsOpened);
        writer.Write(shortcut.ArmedSide is not null);
        if (shortcut.ArmedSide is { } side)
        {
            writer.Write((byte)side);
            WriteGuid(writer, shortcut.ArmedBy!.Value);
            writer.Write(shortcut.ExpiresAtTick);
        }
    }

    /// <summary>
    /// Mirrors WriteEscapeShortcut. An unarmed shortcut leaves ArmedSide, ArmedBy and ExpiresAtTick
    /// at their initial values, and the validator's final branch then requires the expiry to be
    /// zero.
    /// </summary>
    private static EscapeShortcutState? ReadEscapeShortcut(BinaryReader reader)
    {
        if (!reader.ReadBoolean()) return null;
        var shortcut = new EscapeShortcutState { DoorId = reader.ReadInt32(), IsOpened = reader.ReadBoolean() };
        if (reader.ReadBoolean())
        {
            shortcut.ArmedSide = ReadEnum<EscapeShortcutSide>(reader);
            shortcut.ArmedBy = ReadGuid(reader);
            shortcut.ExpiresAtTick = reader.ReadInt32();
        }
        return shortcut;
    }

    private static void ValidateEscapeShortcut(GameState state, EscapeShortcutState? shortcut)
    {
        if (shortcut is null) return;
        // The door must exist, and its sealed flag must be the opposite of IsOpened. A closed
        // shortcut therefore rides on a sealed door, and an opened shortcut on an unsealed one.
        bool closedMatchesAvailability = state.House.Doors.TryGetValue(shortcut.DoorId, out var door)
            && door.IsSealed != shortcut.IsOpened;
        // A shortcut cannot be opened in any phase up to and including Hiding.
        bool openedBeforeRound = shortcut.IsOpened && state.Phase <= RoundPhase.Hiding;
        // A closed shortcut's door must also be shut, unlocked, unbarricaded and standing. door is
        // only dereferenced when the lookup succeeded, because the first operand already throws
        // otherwise.
        if (!closedMatchesAvailability || openedBeforeRound || (!shortcut.IsOpened && (door.IsOpen || door.IsLocked || door.IsBarricaded || door.HasFallen)))
            throw new InvalidDataException("Invalid Escape shortcut doorway.");
        // Both sides must resolve to handles in different rooms, so the shortcut connects two
        // distinct rooms.
        var firstHandle = EscapeShortcutRules.GetHandle(state.House, door.Id, EscapeShortcutSide.A);
        var secondHandle = EscapeShortcutRules.GetHandle(state.House, door.Id, EscapeShortcutSide.B);
        if (firstHandle is null || secondHandle is null || firstHandle.Value.RoomId == secondHandle.Value.RoomId)
            throw new InvalidDataException("Invalid Escape shortcut doorway.");
        // Arming is accepted only during Hunting, on a still-closed shortcut, by a known hider,
        // and with an expiry later than the current tick that IsValidInteractionDeadline accepts.
        if (shortcut.ArmedSide is { } side)
        {
            // Only the A and B sides are accepted. This also rejects undefined enum
            // values that could arrive from the wire.
            if ((side is not EscapeShortcutSide.A and not EscapeShortcutSide.B) || shortcut.IsOpened
                || state.Phase != RoundPhase.Hunting || shortcut.ExpiresAtTick <= state.Tick
                || !IsValidInteractionDeadline(shortcut.ExpiresAtTick, state.Tick)
                || shortcut.ArmedBy is not { } actorId || !state.Actors.TryGetValue(actorId, out var actor)
                || actor.Team != Team.Hider)
                throw new InvalidDataException("The Escape shortcut has an invalid active handle.");
        }
        else if (shortcut.ArmedBy is not null || shortcut.ExpiresAtTick != 0)
            throw new InvalidDataException("The Escape shortcut has timing without an active handle.");
    }

    /// <summary>
    /// A start tick of zero means no final act has begun. Any other value must lie between 1 and
    /// the current tick, in a phase after Hiding.
    /// </summary>
    private static void ValidateFinalAct(GameState state)
    {
        var startedAt = state.FinalActStartedAtTick;
        if (startedAt == 0) return;
        // Each mode has its own trigger. In Tag, at most 36 seconds of phase time may remain.
        // In Escape, the exit must be unlocked. In Ritual, there must be an active circle with
        // holdout ticks.
        if (startedAt < 0 || startedAt > state.Tick || state.Phase <= RoundPhase.Hiding
            || (state.MatchMode == MatchMode.Tag && state.PhaseTimeRemaining > FinalActRules.TagDawnSeconds)
            || (state.MatchMode == MatchMode.Escape && state.Escape is not { ExitUnlocked: true })
            || (state.MatchMode == MatchMode.Ritual && state.Ritual is not { ActiveCircle: not null, HoldoutTicks: > 0 }))
            throw new InvalidDataException("Invalid final-act start tick or objective state.");
    }

    /// <summary>
    /// The count, id, floor and hue are each narrowed to one byte, and the expiry is written as an
    /// int. ReadFlares must read them in this same order.
    /// </summary>
    private static void WriteFlares(BinaryWriter writer, GameState state)
    {
        writer.Write((byte)state.Flares.Count);
        foreach (var flare in state.Flares)
        {
            writer.Write((byte)flare.Id);
            writer.Write((byte)flare.Floor);
            WriteVector(writer, flare.Position);
            writer.Write(flare.ExpiresAtTick);
            writer.Write((byte)flare.Hue);
        }
    }

    private static void ReadFlares(BinaryReader reader, GameState state)
    {
        byte count = reader.ReadByte();
        // The count is bounded before the loop, so a received count cannot add more than
        // MaximumActive flares.
        if (count > FlareRules.MaximumActive) throw new InvalidDataException("Too many active flares.");
        for (int i = 0; i < count; i++)
            state.Flares.Add(new FlareState(reader.ReadByte(), reader.ReadByte(), ReadVector(reader),
                reader.ReadInt32(), ReadEnum<FlareHue>(reader)));
    }

    private static void ValidateFlares(GameState state)
    {
        // Without a layout, three floors are assumed as the upper bound for flare floors.
        int floors = state.House.Layout?.Floors ?? 3;
        // usedIds is a bitmask where bit n marks flare id n as seen. Ids 1 and 3 give 0b1010, so a
        // second flare with id 3 finds bit 3 set and is rejected.
        int usedIds = 0;
        // Flares may exist only during Hiding or Hunting, and never more than MaximumActive at
        // once.
        if (state.Flares.Count > FlareRules.MaximumActive || (state.Flares.Count > 0 && state.Phase != RoundPhase.Hiding && state.Phase != RoundPhase.Hunting))
            throw new InvalidDataException("Flares are outside match bounds.");
        foreach (var flare in state.Flares)
        {
            // Ids must run from 1 to MaximumActive with no repeats. Expiry must be after the
            // current tick and within the interaction-deadline range.
            if (flare.Id is < 1 or > FlareRules.MaximumActive || (usedIds & (1 << flare.Id)) != 0 || flare.Floor < 0 || flare.Floor >= floors
                || !IsBoundedVector(flare.Position) || !Enum.IsDefined(flare.Hue) || flare.ExpiresAtTick <= state.Tick
                || !IsValidInteractionDeadline(flare.ExpiresAtTick, state.Tick))
                throw new InvalidDataException("Flare is outside match bounds.");
            usedIds |= 1 << flare.Id;
        }
    }

    /// <summary>
    /// A null recipient writes the full director. Otherwise the output is trimmed to what that
    /// actor may see. Validation runs first, so out-of-bounds director state fails before any bytes
    /// are written.
    /// </summary>
    private static void WriteHorrorDirector(BinaryWriter writer, GameState state, Guid? recipient)
    {
        ValidateHorrorDirector(state);
        var director = state.HorrorDirector;
        var haunting = director.ActiveHaunting;
        // Personal hauntings aimed at someone else are withheld from this recipient. Non-personal
        // hauntings are sent to every recipient unchanged.
        if (recipient is not null && haunting is not null
            && MatchVisibilityRules.IsPersonalHaunting(haunting.Kind) && haunting.TargetActorId != recipient)
            haunting = null;
        WriteLivingHouse(writer, director, haunting);
        writer.Write(director.GlobalCooldown);

        var watcher = director.ActiveWatcher;
        // A watcher is only sent to the actor it targets.
        if (recipient is not null && watcher is not null && watcher.TargetActorId != recipient) watcher = null;
        writer.Write(watcher is not null);
        if (watcher is not null)
        {
            WriteGuid(writer, watcher.TargetActorId);
            WriteVector(writer, watcher.Position);
            writer.Write(watcher.Floor);
            writer.Write((byte)watcher.Pose);
            writer.Write((byte)watcher.Phase);
            writer.Write(watcher.PhaseTime);
            writer.Write(watcher.LookAwayTime);
        }

        // The count must equal the number of entries the loop emits: every player for a null
        // recipient, otherwise 1 if the recipient has an entry and 0 if not.
        writer.Write(recipient is null ? director.Players.Count : director.Players.ContainsKey(recipient.Value) ? 1 : 0);
        // Sorting by actor id makes the byte output independent of dictionary enumeration order.
        foreach (var entry in director.Players.Where(entry => recipient is null || entry.Key == recipient).OrderBy(entry => entry.Key))
        {
            WriteGuid(writer, entry.Key);
            writer.Write(entry.Value.WatcherAppearances);
            writer.Write(entry.Value.WatcherCooldown);
            writer.Write(entry.Value.LastWatcherPosition is not null);
            if (entry.Value.LastWatcherPosition is { } position) WriteVector(writer, position);
        }
    }

    /// <summary>
    /// Reads the haunting part, the global cooldown, an optional watcher and then the per-player
    /// entries, in the order WriteHorrorDirector emits them.
    /// </summary>
    private static void ReadHorrorDirector(BinaryReader reader, GameState state)
    {
        var director = ReadLivingHouse(reader);
        director.GlobalCooldown = reader.ReadSingle();
        if (reader.ReadBoolean())
        {
            director.ActiveWatcher = new WatcherEventState
            {
                TargetActorId = ReadGuid(reader),
                Position = ReadVector(reader),
                Floor = reader.ReadInt32(),
                Pose = ReadEnum<WatcherPose>(reader),
                Phase = ReadEnum<WatcherEventPhase>(reader),
                PhaseTime = reader.ReadSingle(),
                LookAwayTime = reader.ReadSingle()
            };
        }
        // ReadCount caps the entry count at MaxHorrorPlayerStates before any entries are read.
        int count = ReadCount(reader, MaxHorrorPlayerStates, "horror player states");
        for (int index = 0; index < count; index++)
        {
            var actorId = ReadGuid(reader);
            var playerState = new PlayerHorrorState { WatcherAppearances = reader.ReadInt32(), WatcherCooldown = reader.ReadSingle() };
            playerState.LastWatcherPosition = reader.ReadBoolean() ? ReadVector(reader) : null;
            // TryAdd fails on a repeated actor id, so a stream listing the same actor twice is
            // rejected rather than silently overwritten.
            if (!director.Players.TryAdd(actorId, playerState))
                throw new InvalidDataException($"Duplicate horror player state for actor {actorId}.");
        }
        // The director is assigned before validation because ValidateHorrorDirector reads it from
        // state, alongside the actors it must reference.
        state.HorrorDirector = director;
        ValidateHorrorDirector(state);
    }

    private static void ValidateHorrorDirector(GameState state)
    {
        ValidateLivingHouse(state);
        var director = state.HorrorDirector;
        ValidateHorrorTimer(director.GlobalCooldown, "global horror cooldown");
        if (director.Players.Count > MaxHorrorPlayerStates)
            throw new InvalidDataException("Horror player state count exceeds 16.");
        foreach (var (actorId, playerState) in director.Players)
        {
            // Every player entry must reference an existing actor, with watcher appearances
            // between 0 and MaxWatcherAppearancesPerPlayer.
            if (!state.Actors.ContainsKey(actorId) || playerState.WatcherAppearances is < 0 or > HorrorDirectorRules.MaxWatcherAppearancesPerPlayer)
                throw new InvalidDataException("Horror player state references an invalid target.");
            ValidateHorrorTimer(playerState.WatcherCooldown, "watcher cooldown");
            if (playerState.LastWatcherPosition is { } position && !IsBoundedVector(position))
                throw new InvalidDataException("Last watcher position is outside protocol bounds.");
        }
        if (director.ActiveWatcher is { } watcher)
        {
            // An active watcher is allowed only during Hunting. It must target a non-bot hider
            // standing on the watcher's own floor, with a floor from 0 to 15, a bounded position,
            // and defined pose and phase values.
            if (!state.Actors.TryGetValue(watcher.TargetActorId, out var target) || state.Phase != RoundPhase.Hunting
                || target.IsBot || target.Team != Team.Hider || target.Floor != watcher.Floor
                || watcher.Floor is < 0 or > 15 || !IsBoundedVector(watcher.Position)
                || !Enum.IsDefined(watcher.Phase) || !Enum.IsDefined(watcher.Pose))
                throw new InvalidDataException("Active watcher state is outside protocol bounds.");
            ValidateHorrorTimer(watcher.PhaseTime, "watcher phase timer");
            ValidateHorrorTimer(watcher.LookAwayTime, "watcher look-away timer");
        }
    }

    /// <summary>
    /// float.IsFinite excludes NaN and both infinities. The remaining checks bound the timer to the
    /// range from 0 to MaxHorrorTimerSeconds.
    /// </summary>
    private static void ValidateHorrorTimer(float value, string label)
    {
        if (!float.IsFinite(value) || value < 0f || value > MaxHorrorTimerSeconds)
            throw new InvalidDataException($"{label} is outside protocol bounds.");
    }

    /// <summary>
    /// Only the seed is on the wire. The layout object is taken from the baseline, which must share
    /// the round generation and house style and hold a layout with the same seed.
    /// </summary>
    private static HouseLayout? ReadLayoutReference(BinaryReader reader, GameState baseline, int roundGeneration,
        HouseStyle style)
    {
        var seed = reader.ReadInt32();
        if (baseline.RoundGeneration != roundGeneration || baseline.House.Style != style
            || baseline.House.Layout is not { } layout || layout.Seed != seed)
            throw new InvalidDataException("Snapshot layout reference does not match its baseline.");
        return layout;
    }

    /// <summary>
    /// The generator version is written first, and ReadLayout rejects any other version. Each
    /// collection is written as a count followed by its items.
    /// </summary>
    private static void WriteLayout(BinaryWriter writer, HouseLayout? layout)
    {
        writer.Write(layout is not null);
        if (layout is null) return;
        writer.Write(HouseLayout.CurrentGeneratorVersion);
        writer.Write(layout.Seed);
        writer.Write(layout.Floors);
        writer.Write(layout.Width);
        writer.Write(layout.Depth);
        writer.Write(layout.Rooms.Count);
        foreach (var room in layout.Rooms)
        {
            writer.Write(room.Id);
            writer.Write((byte)room.Kind);
            WriteString(writer, room.Name);
            writer.Write(room.Floor);
            WriteVector(writer, room.Center);
            WriteVector(writer, room.Size);
        }
        writer.Write(layout.Walls.Count);
        foreach (var wall in layout.Walls)
        {
            writer.Write(wall.Floor);
            WriteVector(writer, wall.Center);
            WriteVector(writer, wall.HalfExtents);
        }
        writer.Write(layout.Props.Count);
        foreach (var prop in layout.Props)
        {
            writer.Write(prop.Id);
            writer.Write((byte)prop.Kind);
            writer.Write(prop.Floor);
            WriteVector(writer, prop.Position);
            WriteVector(writer, prop.HalfExtents);
            writer.Write(prop.FacesSouth);
        }
        writer.Write(layout.ServicePassages.Count);
        foreach (var passage in layout.ServicePassages)
        {
            writer.Write(passage.Id);
            writer.Write(passage.Floor);
            WriteVector(writer, passage.Position);
            writer.Write((byte)passage.Orientation);
        }
    }

    private static HouseLayout? ReadLayout(BinaryReader reader)
    {
        if (!reader.ReadBoolean()) return null;
        if (reader.ReadInt32() != HouseLayout.CurrentGeneratorVersion) throw new InvalidDataException("Unsupported mansion layout version.");
        var seed = reader.ReadInt32();
        var floors = reader.ReadInt32();
        var width = reader.ReadSingle();
        var depth = reader.ReadSingle();
        // Every collection count is capped through ReadCount before its array is allocated, which
        // bounds memory for any received count.
        var rooms = new MansionRoom[ReadCount(reader, HouseLayout.MaximumRooms, "rooms")];
        for (int i = 0; i < rooms.Length; i++)
        {
            var id = reader.ReadInt32();
            var kind = ReadEnum<MansionRoomKind>(reader);
            var name = ReadString(reader);
            var floor = reader.ReadInt32();
            // C# evaluates arguments left to right, so Center is read before Size, matching the
            // order WriteLayout wrote them.
            rooms[i] = new MansionRoom(kind, name, floor, ReadVector(reader), ReadVector(reader)) { Id = id };
        }
        var walls = new HouseWall[ReadCount(reader, HouseLayout.MaximumWalls, "walls")];
        for (int i = 0; i < walls.Length; i++) walls[i] = new HouseWall(reader.ReadInt32(), ReadVector(reader), ReadVector(reader));
        // Props are capped at 192 inline, while the other collections use HouseLayout limits.
        var props = new HouseProp[ReadCount(reader, 192, "props")];
        for (int i = 0; i < props.Length; i++) props[i] = new HouseProp(reader.ReadInt32(), ReadEnum<HousePropKind>(reader),
            reader.ReadInt32(), ReadVector(reader), ReadVector(reader), reader.ReadBoolean());
        var passages = new ServicePassage[ReadCount(reader, HouseLayout.MaximumServicePassages, "service passages")];
        for (int i = 0; i < passages.Length; i++) passages[i] = new ServicePassage(reader.ReadInt32(), reader.ReadInt32(),
            ReadVector(reader), ReadEnum<DoorOrientation>(reader));
        // An ArgumentException from the HouseLayout constructor is rewrapped as
        // InvalidDataException, so callers handle every form of bad layout data through one
        // exception type.
        try { return new HouseLayout(seed, floors, width, depth, rooms, walls, props, passages); }
        catch (ArgumentException exception) { throw new InvalidDataException("Invalid mansion layout.", exception); }
    }

    /// <summary>
    /// The haunting argument is the already filtered one, not director.ActiveHaunting, so a
    /// withheld haunting is written as absent.
    /// </summary>
    private static void WriteLivingHouse(BinaryWriter writer, HorrorDirectorState director, HauntingEventState? haunting)
    {
        writer.Write((byte)director.Stage);
        writer.Write(director.HauntingCooldown);
        writer.Write(director.HauntingSerial);
        writer.Write((byte)director.LastHauntingKind);
        writer.Write(director.PipeBurstUsed);
        writer.Write(haunting is not null);
        if (haunting is null) return;
        writer.Write(haunting.Serial);
        writer.Write((byte)haunting.Kind);
        WriteGuid(writer, haunting.TargetActorId);
        WriteVector(writer, haunting.Position);
        writer.Write(haunting.Floor);
        writer.Write(haunting.PropId);
        writer.Write(haunting.Elapsed);
        writer.Write(haunting.Duration);
        // IsPaused is only written for practical haunting kinds. The reader applies the same
        // IsPractical test to the kind it has just read to decide whether this byte follows.
        if (PracticalScareRules.IsPractical(haunting.Kind)) writer.Write(haunting.IsPaused);
    }

    private static HorrorDirectorState ReadLivingHouse(BinaryReader reader)
    {
        var director = new HorrorDirectorState
        {
            Stage = ReadEnum<HauntingStage>(reader), HauntingCooldown = reader.ReadSingle(),
            HauntingSerial = reader.ReadInt32(), LastHauntingKind = ReadEnum<HauntingKind>(reader),
            PipeBurstUsed = reader.ReadBoolean()
        };
        if (reader.ReadBoolean())
        {
            // Serial and kind are read into locals first, so that kind is known when deciding
            // whether an IsPaused byte is present.
            var serial = reader.ReadInt32();
            var kind = ReadEnum<HauntingKind>(reader);
            // The object initializer assigns in source order, so these reads follow the writer's
            // sequence: target, position, floor, prop, elapsed, duration, then the optional pause
            // flag.
            director.ActiveHaunting = new HauntingEventState { Serial = serial, Kind = kind,
                TargetActorId = ReadGuid(reader), Position = ReadVector(reader), Floor = reader.ReadInt32(),
                PropId = reader.ReadInt32(), Elapsed = reader.ReadSingle(), Duration = reader.ReadSingle(),
                IsPaused = PracticalScareRules.IsPractical(kind) && reader.ReadBoolean() };
        }
        return director;
    }
}

/*
 * Decodes and checks the case-mode parts of a game-state snapshot, and encodes fuse circuits, case
 * station work and ritual state. Each Read method consumes fields in a fixed order and throws
 * InvalidDataException on a bad count, mask or duplicate key. The matching Validate method then
 * checks the assembled GameState for consistency between progress flags, phase, ticks, the layout
 * and the actors. Each Write method must emit fields in exactly the order its Read counterpart
 * consumes them, so changing one side means changing the other. ReadObservatoryCase needs
 * state.House (its style and layout) to be decoded first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public static partial class MessageCodec
{
    /// <summary>
    /// Wire order: definition byte, progress byte, the bell transfer (Victorian houses only),
    /// ObservatoryCaseSiteCount sites, joint work, mission rescues, the self-release tick, rescue
    /// signals, then the journal.
    /// </summary>
    private static void ReadObservatoryCase(BinaryReader reader, GameState state)
    {
        // The house style picks which definition version the first byte must carry. A snapshot
        // encoded for a Victorian manor therefore fails this check when read against an
        // Observatory house, and the reverse fails too.
        var manorCase = state.House.Style == HouseStyle.Victorian;
        var expectedStyleByte = manorCase ? ManorBellRules.DefinitionVersion : ObservatoryCaseRules.DefinitionVersion;
        if (reader.ReadByte() != expectedStyleByte)
        {
            throw new InvalidDataException("Unsupported case definition.");
        }
        // The byte is cast without range checks here. ValidateObservatoryCase rejects any
        // undefined high bits later.
        var progress = (ObservatoryCaseProgress)reader.ReadByte();
        // For non-Victorian houses no bytes are consumed and the transfer stays default, which
        // ValidateManorBell treats as "no transfer". Arguments are evaluated left to right, so the
        // nullable Guid precedes the tick on the wire.
        var manorBell = !manorCase ? default :
            new ManorBellTransfer(ReadNullableGuid(reader), reader.ReadInt32());
        // The site count is fixed by code and never sent. Only the per-site fields are on the
        // wire.
        var sites = new ObservatoryCaseSite[ObservatoryCaseSiteCount];
        for (var i = 0; i < sites.Length; i += 1)
        {
            // Argument order is wire order: kind, room id, floor byte, position.
            sites[i] = new ObservatoryCaseSite(
                ReadEnum<ObservatoryCaseSiteKind>(reader),
                reader.ReadInt32(),
                reader.ReadByte(),
                ReadVector(reader));
        }
        var observatory = new ObservatoryCaseState
        {
            Sites = Array.AsReadOnly(sites),
            Progress = progress,
            ManorBell = manorBell,
            JointWork = ReadCaseJointWork(reader)
        };
        // The case is stored on the state before DrainsWater and ReadMissionRescues run. Both
        // receive the whole state, so anything they read from it reflects the case just decoded
        // rather than an earlier one.
        state.ObservatoryCase = observatory;
        state.House.WaterDrained = CaseMapRules.DrainsWater(state);
        ReadMissionRescues(reader, state);
        // This is set after the object was stored. ObservatoryCaseState is a reference type, so
        // the write still reaches state.ObservatoryCase.
        observatory.SoloSelfReleaseUntilTick = reader.ReadInt32();
        // At most 16 signals are accepted. The key Guid is read before its tick, and a repeated
        // key throws instead of overwriting the earlier entry.
        var signalCount = ReadCount(reader, 16, "case rescue signals");
        for (var i = 0; i < signalCount; i += 1)
        {
            if (!observatory.RescueSignalReadyAtTicks.TryAdd(ReadGuid(reader), reader.ReadInt32()))
            {
                throw new InvalidDataException("Duplicate case rescue signal.");
            }
        }
        // Each entry is kind, tick, actor, target, then a presence flag followed by an optional
        // site kind.
        var journalCount = ReadCount(reader, ObservatoryCaseRules.MaxJournalEntries, "case journal");
        for (var i = 0; i < journalCount; i += 1)
        {
            var kind = ReadEnum<ObservatoryCaseEventKind>(reader);
            var tick = reader.ReadInt32();
            var actorId = ReadNullableGuid(reader);
            var targetId = ReadNullableGuid(reader);
            // The leading boolean means an entry with no site costs one byte for that field.
            var siteKind = reader.ReadBoolean() ? ReadEnum<ObservatoryCaseSiteKind>(reader) : (ObservatoryCaseSiteKind?)null;
            observatory.Journal.Add(new ObservatoryCaseEvent(kind, tick, actorId, targetId, siteKind));
        }
    }

    /// <summary>
    /// Outside Case mode, neither a case state nor a case-passage haunting warning may exist. In
    /// Case mode, the case must sit on a supported house, have exactly the fixed number of sites
    /// and coexist with no mission, escape or ritual. It must also keep its progress, sites,
    /// escapes, joint work, bell transfer, deadlines, signals and journal consistent.
    /// </summary>
    private static void ValidateObservatoryCase(GameState state)
    {
        var observatoryMatch = state.MatchMode == MatchMode.Case;
        var observatory = state.ObservatoryCase;
        var hauntingWarning = state.HorrorDirector.ActiveHaunting;
        if (!observatoryMatch &&
            (observatory != null || (hauntingWarning != null && LivingHouseRules.IsCasePassageWarning(hauntingWarning))))
        {
            throw new InvalidDataException("Case progress outside a case.");
        }
        if (!observatoryMatch)
        {
            return;
        }
        // Mapping an unsupported style to a null layout lets the single check below reject both a
        // bad style and a missing layout.
        var layout = CaseMapRules.IsSupported(state.House.Style) ? state.House.Layout : null;
        // When observatory is null, the lifted comparison null != ObservatoryCaseSiteCount is
        // true. A Case match without case state therefore throws here, and observatory is non-null
        // from this point on.
        if (layout == null || observatory?.Sites.Count != ObservatoryCaseSiteCount ||
            state.Mission != null || state.Escape != null || state.Ritual != null ||
            state.Modifier != RoundModifier.Standard)
        {
            throw new InvalidDataException("Invalid case.");
        }
        var progress = observatory.Progress;
        // The dome shutter tick is tied only to the Observatory style. A Victorian case with
        // ShutterAligned set must still have DomeShutterAtTick at 0. An Observatory case with the
        // shutter aligned but a tick of 0 is rejected.
        var shutterTickExpected = state.House.Style == HouseStyle.Observatory &&
            progress.HasFlag(ObservatoryCaseProgress.ShutterAligned);
        // Only the low five progress bits are defined, so any of 0xE0 set is rejected. The dome
        // shutter tick must be set exactly when an Observatory case has its shutter aligned. Each
        // later flag also needs its prerequisite (the shutter needs the plate, the signal needs the
        // shutter, the garage needs the crank), and no progress may exist before Hunting.
        if (((int)progress & 0xE0) != 0 ||
            shutterTickExpected != (state.DomeShutterAtTick > 0) ||
            (progress.HasFlag(ObservatoryCaseProgress.ShutterAligned) &&
             !progress.HasFlag(ObservatoryCaseProgress.PlateDeveloped)) ||
            (progress.HasFlag(ObservatoryCaseProgress.SignalSent) &&
             !progress.HasFlag(ObservatoryCaseProgress.ShutterAligned)) ||
            (progress.HasFlag(ObservatoryCaseProgress.GarageOpened) &&
             !progress.HasFlag(ObservatoryCaseProgress.CrankTaken)) ||
            (progress != 0 && state.Phase is RoundPhase.Waiting or RoundPhase.Hiding))
        {
            throw new InvalidDataException("Invalid case progress.");
        }
        // The set rejects a repeated site kind. Together with the fixed count, this means the
        // sites carry that many distinct defined kinds.
        var sites = new HashSet<ObservatoryCaseSiteKind>();
        foreach (var site in observatory.Sites)
        {
            if (!Enum.IsDefined(site.Kind) || !sites.Add(site.Kind) || !IsBoundedVector(site.Position))
            {
                throw new InvalidDataException("Invalid case site.");
            }
            // ExpectedRoom yields the room kind the site must sit in and, optionally, a required
            // floor. When the floor is null, any floor passes this first test.
            var (expectedKind, expectedFloor) = ObservatoryCaseRules.ExpectedRoom(state.House.Style, site.Kind);
            if (expectedFloor is { } floor && site.Floor != floor)
            {
                throw new InvalidDataException("Case site does not match its authored room.");
            }
            // The site's room id, floor and the expected room kind must all name one room of the
            // layout, and that room must contain the site's position.
            if (!layout.Rooms.Any(room =>
                    room.Id == site.RoomId && room.Floor == site.Floor && room.Kind == expectedKind &&
                    room.Contains(site.Position)))
            {
                throw new InvalidDataException("Case site does not match its authored room.");
            }
        }
        // A single escaped actor is enough to require that the dome exit or the garage exit is
        // ready.
        if (state.Actors.Values.Any(actor => actor.Condition == ActorCondition.Escaped) &&
            !observatory.ExitReady(ObservatoryCaseSiteKind.DomeExit) &&
            !observatory.ExitReady(ObservatoryCaseSiteKind.GarageExit))
        {
            throw new InvalidDataException("A survivor escaped before a case exit opened.");
        }
        ValidateMissionRescues(state);
        ValidateCaseJointWork(state, observatory);
        ValidateManorBell(state, observatory);
        // Zero means no deadline. Otherwise the deadline must lie strictly in the future and only
        // exists during Hunting.
        if (observatory.SoloSelfReleaseUntilTick != 0 &&
            (state.Phase != RoundPhase.Hunting || observatory.SoloSelfReleaseUntilTick <= state.Tick ||
             !IsValidInteractionDeadline(observatory.SoloSelfReleaseUntilTick, state.Tick)))
        {
            throw new InvalidDataException("Invalid case self-release deadline.");
        }
        // Every signal must belong to a currently captured hider and carry an acceptable
        // interaction deadline. Unlike the self-release deadline, no phase is checked here.
        if (observatory.RescueSignalReadyAtTicks.Count > 16 ||
            observatory.RescueSignalReadyAtTicks.Any(signal => !IsValidInteractionDeadline(signal.Value, state.Tick) ||
                !state.Actors.TryGetValue(signal.Key, out var actor) || actor.Condition != ActorCondition.Captured ||
                actor.Team != Team.Hider))
        {
            throw new InvalidDataException("Invalid case rescue signal.");
        }
        ValidateObservatoryJournal(state, observatory);
    }

    /// <summary>
    /// Checks the optional Manor bell transfer against case progress, the current tick and the
    /// carrier actor.
    /// </summary>
    private static void ValidateManorBell(GameState state, ObservatoryCaseState observatory)
    {
        var transfer = observatory.ManorBell;
        // The default value has a null carrier and a zero tick. A bell that is neither carried nor
        // sent is therefore the same as no transfer and skips every check.
        if (transfer == default)
        {
            return;
        }
        // A bell transfer only exists between developing the plate and aligning the shutter. Once
        // sent (SentAtTick > 0), nobody may still carry it, and the house must have a dumbwaiter.
        // A carrier must be an existing survivor who can act.
        if (!ManorBellRules.Applies(state) || !observatory.Progress.HasFlag(ObservatoryCaseProgress.PlateDeveloped) ||
            observatory.Progress.HasFlag(ObservatoryCaseProgress.ShutterAligned) || transfer.SentAtTick < 0 ||
            transfer.SentAtTick > state.Tick ||
            (transfer.SentAtTick > 0 && (transfer.CarrierId is not null || !ManorBellRules.HasDumbwaiter(state))) ||
            (transfer.CarrierId is { } carrierId && (!state.Actors.TryGetValue(carrierId, out var carrier) ||
                carrier.Team != Team.Hider || !carrier.CanAct)))
        {
            throw new InvalidDataException("Invalid Manor bell transfer.");
        }
    }

    /// <summary>
    /// Bit 1 marks an operator and bit 2 a support, and each present id follows in that order. The
    /// completion tick is written only when both are present. For example, an operator alone gives
    /// mask 1, one Guid and no tick.
    /// </summary>
    private static void WriteCaseJointWork(BinaryWriter writer, CaseJointWork work)
    {
        var mask = (work.OperatorId is not null ? 1 : 0) | (work.SupportId is not null ? 2 : 0);
        writer.Write((byte)mask);
        if (work.OperatorId is { } operatorId)
        {
            WriteGuid(writer, operatorId);
        }
        if (work.SupportId is { } supportId)
        {
            WriteGuid(writer, supportId);
        }
        if (mask == 3)
        {
            writer.Write(work.CompletesAtTick);
        }
    }

    /// <summary>
    /// Mirrors WriteCaseJointWork. A mask above 3 has undefined bits and is rejected. When the
    /// roles are incomplete, the tick defaults to 0, which ValidateCaseJointWork requires.
    /// </summary>
    private static CaseJointWork ReadCaseJointWork(BinaryReader reader)
    {
        var mask = reader.ReadByte();
        if (mask > 3)
        {
            throw new InvalidDataException("Invalid case station claims.");
        }
        var operatorId = (mask & 1) == 0 ? null : (Guid?)ReadGuid(reader);
        var supportId = (mask & 2) == 0 ? null : (Guid?)ReadGuid(reader);
        return new CaseJointWork(operatorId, supportId, mask == 3 ? reader.ReadInt32() : 0);
    }

    /// <summary>
    /// Checks claimed station roles against phase, progress and the completion deadline.
    /// </summary>
    private static void ValidateCaseJointWork(GameState state, ObservatoryCaseState observatory)
    {
        var work = observatory.JointWork;
        if (work == default)
        {
            return;
        }
        // Completion needs both roles. If both ids are null but the tick is nonzero, the value is
        // not default, and null == null makes the different-players test fail. Likewise,
        // incomplete work must have a zero tick, and complete work must finish strictly after the
        // current tick.
        var complete = work.OperatorId is not null && work.SupportId is not null;
        // Station work belongs to Hunting after the shutter is aligned and before the signal is
        // sent. The two roles must be different players.
        if (state.Phase != RoundPhase.Hunting || !observatory.Progress.HasFlag(ObservatoryCaseProgress.ShutterAligned) ||
            observatory.Progress.HasFlag(ObservatoryCaseProgress.SignalSent) ||
            work.OperatorId == work.SupportId || !LocalTeammate(work.OperatorId, state) ||
            !LocalTeammate(work.SupportId, state) ||
            (complete
                ? work.CompletesAtTick <= state.Tick || !IsValidInteractionDeadline(work.CompletesAtTick, state.Tick)
                : work.CompletesAtTick != 0))
        {
            throw new InvalidDataException("Invalid case station work.");
        }
    }

    /// <summary>
    /// Checks the journal's length, tick order, id fields and the fields each event kind must or
    /// must not carry.
    /// </summary>
    private static void ValidateObservatoryJournal(GameState state, ObservatoryCaseState observatory)
    {
        if (observatory.Journal.Count > ObservatoryCaseRules.MaxJournalEntries ||
            (observatory.Journal.Count > 0 && state.Phase is RoundPhase.Waiting or RoundPhase.Hiding))
        {
            throw new InvalidDataException("Invalid case journal length.");
        }
        // Ticks must be non-decreasing, start at 0 or later and not exceed the current tick. For
        // example, 5, 5, 7 passes, but 7 followed by 5 throws.
        var previousTick = 0;
        foreach (var entry in observatory.Journal)
        {
            if (entry.Tick < previousTick || entry.Tick > state.Tick ||
                entry.ActorId == Guid.Empty || entry.TargetActorId == Guid.Empty ||
                entry.SiteKind is { } siteKind && !Enum.IsDefined(siteKind))
            {
                throw new InvalidDataException("Invalid case journal entry.");
            }
            // StationActivated needs an actor and a non-exit site, and a target only for
            // DomeSignal when the target differs from the actor. Captured and Rescued need both
            // ids and no site. Escaped needs an actor and a ready exit site. RoundEnded and the
            // pursuit kinds are accepted only once the round has ended, and pursuit target may be
            // null. Unknown kinds fail.
            var valid = entry.Kind switch
            {
                ObservatoryCaseEventKind.StationActivated => entry.ActorId != null && entry.SiteKind is
                    { } stationKind && !ObservatoryCaseRules.IsExit(stationKind) &&
                    (entry.TargetActorId == null ||
                     (stationKind == ObservatoryCaseSiteKind.DomeSignal && entry.TargetActorId != entry.ActorId)),
                ObservatoryCaseEventKind.Captured or
                    ObservatoryCaseEventKind.Rescued => entry.ActorId is not null &&
                    entry.TargetActorId is not null && entry.SiteKind == null,
                ObservatoryCaseEventKind.Escaped => entry.ActorId is not null &&
                    entry.TargetActorId == null && entry.SiteKind is { } exitKind &&
                    observatory.ExitReady(exitKind),
                ObservatoryCaseEventKind.RoundEnded => entry.ActorId == null &&
                    entry.TargetActorId == null && entry.SiteKind == null &&
                    state.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon,
                ObservatoryCaseEventKind.PursuitSight or ObservatoryCaseEventKind.PursuitSound or
                    ObservatoryCaseEventKind.PursuitTracks or
                    ObservatoryCaseEventKind.PursuitReveal or ObservatoryCaseEventKind.PursuitDecoy =>
                    entry.ActorId is not null && entry.ActorId != entry.TargetActorId && entry.SiteKind == null &&
                    state.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon,
                _ => false
            };
            if (!valid)
            {
                throw new InvalidDataException("Invalid case journal event.");
            }
            // This is updated only after the entry passes, so each later entry is compared with
            // the last valid tick.
            previousTick = entry.Tick;
        }
    }

    /// <summary>
    /// The dictionary key is not written. ReadFuseCircuits rebuilds it from the floor byte, so the
    /// key and circuit.Floor must agree for a round trip.
    /// </summary>
    private static void WriteFuseCircuits(BinaryWriter writer, HouseState house)
    {
        writer.Write(house.FuseOverloadSpent);
        // The counts are cast to bytes. The reader accepts at most three circuits and between one
        // and MaximumLights lights per circuit.
        writer.Write((byte)house.FuseCircuits.Count);
        foreach (var circuit in house.FuseCircuits.Values)
        {
            writer.Write((byte)circuit.Floor);
            WriteVector(writer, circuit.Position);
            writer.Write(circuit.Goal);
            writer.Write(circuit.SwitchPositions);
            writer.Write(circuit.SustainedLoadTicks);
            writer.Write(circuit.OverloadWarningUntilTick);
            writer.Write(circuit.OutageUntilTick);
            writer.Write((byte)circuit.LightIds.Count);
            foreach (var id in circuit.LightIds)
            {
                writer.Write(id);
            }
        }
    }

    /// <summary>
    /// Reads the overload flag, then up to three circuits in WriteFuseCircuits order, each keyed by
    /// its floor byte.
    /// </summary>
    private static void ReadFuseCircuits(BinaryReader reader, HouseState house)
    {
        house.FuseOverloadSpent = reader.ReadBoolean();
        var count = reader.ReadByte();
        if (count > 3)
        {
            throw new InvalidDataException("Too many fuse circuits.");
        }
        for (var i = 0; i < count; i += 1)
        {
            var floor = reader.ReadByte();
            var position = ReadVector(reader);
            var goal = reader.ReadByte();
            var switchPositions = reader.ReadByte();
            var sustainedLoadTicks = reader.ReadInt32();
            var warningUntil = reader.ReadInt32();
            var outageUntil = reader.ReadInt32();
            var lightCount = reader.ReadByte();
            // lightCount is a byte, so the lower bound only rejects zero.
            if (lightCount is <= 0 or > FuseCircuitState.MaximumLights)
            {
                throw new InvalidDataException("Invalid number of lights on a fuse circuit.");
            }
            var ids = new int[lightCount];
            for (var j = 0; j < ids.Length; j += 1)
            {
                ids[j] = reader.ReadInt32();
            }
            // Two circuits on the same floor collide on the key and throw.
            if (!house.FuseCircuits.TryAdd(floor, new FuseCircuitState
                {
                    Floor = floor,
                    Position = position,
                    Goal = goal,
                    SwitchPositions = switchPositions,
                    LightIds = Array.AsReadOnly(ids),
                    SustainedLoadTicks = sustainedLoadTicks,
                    OverloadWarningUntilTick = warningUntil,
                    OutageUntilTick = outageUntil
                }))
            {
                throw new InvalidDataException("Duplicate fuse circuit.");
            }
        }
    }

    /// <summary>
    /// Checks every circuit's floor, pattern, load, deadlines and lights, and counts warnings and
    /// overloads across the house.
    /// </summary>
    private static void ValidateFuseCircuits(GameState state)
    {
        var house = state.House;
        var warnings = 0;
        var overloads = 0;
        foreach (var (floor, circuit) in house.FuseCircuits)
        {
            if (circuit.OverloadWarningUntilTick != 0)
            {
                warnings += 1;
            }
            if (circuit.IsOverloaded)
            {
                overloads += 1;
            }
            // The spent flag separates the two overload stages. Before it is set, only a load and
            // a warning may run; after it, only an outage may, and either kind needs the circuit
            // powered and the deadline active. For example, an outage tick with FuseOverloadSpent
            // false throws.
            if (house.Layout is not { } layout || floor < 0 || floor >= layout.Floors ||
                circuit.Floor != floor || !IsBoundedVector(circuit.Position) || circuit.Goal is < 1 or > FuseCircuitState.MaximumPattern ||
                circuit.SwitchPositions > FuseCircuitState.MaximumPattern || circuit.SustainedLoadTicks is < 0 or > 10_000 ||
                (((house.FuseOverloadSpent || !circuit.Powered) && circuit.SustainedLoadTicks != 0) ||
                 (circuit.OverloadWarningUntilTick != 0 && (house.FuseOverloadSpent || !circuit.Powered || !IsActiveFuseDeadline(circuit.OverloadWarningUntilTick, state))) ||
                 (circuit.OutageUntilTick != 0 && (!house.FuseOverloadSpent || !circuit.Powered || !IsActiveFuseDeadline(circuit.OutageUntilTick, state)))) ||
                circuit.LightIds.Count is > FuseCircuitState.MaximumLights or < 1)
            {
                throw new InvalidDataException("Invalid fuse circuit.");
            }
            for (var i = 0; i < circuit.LightIds.Count; i += 1)
            {
                var lightId = circuit.LightIds[i];
                // Each light must exist and share the circuit's floor. An unpowered circuit's
                // lights must be off and not wanted on, and an overloaded circuit's lights must be
                // off.
                if (!house.Lights.TryGetValue(lightId, out var light) || light.Floor != floor ||
                    (!circuit.Powered && (light.IsOn || light.DesiredOn)) ||
                    (circuit.IsOverloaded && light.IsOn))
                {
                    throw new InvalidDataException("Invalid light on a fuse circuit.");
                }
                // This pairwise scan is quadratic, which is bounded by MaximumLights.
                for (var previous = 0; previous < i; previous += 1)
                {
                    if (circuit.LightIds[previous] == lightId)
                    {
                        throw new InvalidDataException("Duplicate light on a fuse circuit.");
                    }
                }
            }
        }
        // Counting across all circuits enforces that at most one warning and at most one overload
        // exist per house.
        if (warnings > 1 || overloads > 1)
        {
            throw new InvalidDataException("Only one fuse circuit can be overloading at a time.");
        }
    }

    /// <summary>
    /// Fuse deadlines only run during Hiding or Hunting and must lie strictly after the current
    /// tick.
    /// </summary>
    private static bool IsActiveFuseDeadline(int deadline, GameState state) =>
        state.Phase is RoundPhase.Hiding or RoundPhase.Hunting && deadline > state.Tick &&
        IsValidInteractionDeadline(deadline, state.Tick);

    /// <summary>
    /// Writes the anchor, an optional alternate circle, the exit, holdout and escape fields, then
    /// each relic.
    /// </summary>
    private static void WriteRitual(BinaryWriter writer, RitualState ritual)
    {
        writer.Write(ritual.AnchorRoomId);
        writer.Write((byte)ritual.AnchorFloor);
        WriteVector(writer, ritual.AnchorPosition);
        writer.Write(ritual.AlternateCircle is not null);
        // The committed-circle flag is written only inside the alternate circle, so a committed
        // choice cannot be encoded without an alternate.
        if (ritual.AlternateCircle is { } circle)
        {
            writer.Write(circle.RoomId);
            writer.Write((byte)circle.Floor);
            WriteVector(writer, circle.Position);
            writer.Write(ritual.CommittedCircle is not null);
            if (ritual.CommittedCircle is { } committedCircle)
            {
                writer.Write((byte)committedCircle);
            }
        }
        WriteVector(writer, ritual.ExitPosition);
        writer.Write(ritual.HoldoutRequiredTicks);
        writer.Write(ritual.HoldoutTicks);
        writer.Write(ritual.HoldoutContested);
        writer.Write(ritual.RequiresPlayer);
        WriteNullableGuid(writer, ritual.EscapedActorId);
        // Relics carry no count prefix, so a reader must already know how many to expect.
        foreach (var relic in ritual.Relics)
        {
            writer.Write((byte)relic.Kind);
            writer.Write(relic.SpawnRoomId);
            writer.Write((byte)relic.SpawnFloor);
            WriteVector(writer, relic.SpawnPosition);
            writer.Write((byte)relic.Floor);
            WriteVector(writer, relic.Position);
            WriteNullableGuid(writer, relic.CarrierId);
            writer.Write(relic.Delivered);
        }
    }
}

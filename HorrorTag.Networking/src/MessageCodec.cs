/*
 * Turns network messages into length-limited binary packets and back again. A packet starts with a
 * protocol version byte and a kind byte, followed by the body. Encode picks the body layout from
 * the message's runtime type. DecodeBuffer picks it from the kind byte and rebuilds the message
 * with Read helpers that must consume fields in exactly the order the matching Write helpers emit
 * them. Decoding throws InvalidDataException or EndOfStreamException on a wrong version, undefined
 * enum bytes, oversized or truncated strings and GUIDs, or leftover bytes.
 * HashCanonicalCaseReplayState runs the same writers through a ReplaySnapshotWriter, which swaps
 * GUIDs and incident text for replay-stable values, and returns a SHA-256 hex digest of the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public static partial class MessageCodec
{
    /// <summary>
    /// Written as the first byte of every encoded packet; DecodeBuffer rejects any packet whose
    /// first byte differs, so both ends must be built with the same value.
    /// </summary>
    public const byte ProtocolVersion = 43;
    /// <summary>
    /// Upper bound of 65,536 bytes, enforced after Encode finishes writing and before any decode
    /// starts reading.
    /// </summary>
    const int MaxPacketBytes = 64 * 1024;
    /// <summary>
    /// Counted in UTF-8 bytes, not characters: 100 characters that each take 3 bytes come to 300
    /// bytes and are rejected.
    /// </summary>
    const int MaxStringBytes = 256;
    const int MaxHorrorPlayerStates = 16;
    const float MaxHorrorTimerSeconds = 300f;
    /// <summary>
    /// Single-bit flags with values 1 and 2, so both can be held in one byte at once.
    /// </summary>
    const byte ThrowPropBit = 1 << 0;
    const byte DropPropBit = 1 << 1;
    const int ObservatoryCaseSiteCount = 7;
    /// <summary>
    /// Union of the five listed ObservatoryCaseProgress flags.
    /// </summary>
    const ObservatoryCaseProgress KnownObservatoryProgress =
        ObservatoryCaseProgress.PlateDeveloped |
        ObservatoryCaseProgress.ShutterAligned |
        ObservatoryCaseProgress.SignalSent |
        ObservatoryCaseProgress.CrankTaken |
        ObservatoryCaseProgress.GarageOpened;
    const int MaxActors = 16;
    const int MaxFloorCollapses = 128;
    const int MaxHideSpots = 256;
    const int MaxTagImmunityLeadTicks = 10_000;
    const int MaxVeilDashLeadTicks = 128;
    const int MaxInteractionDeadlineLeadTicks = 10_000;
    const float MaxWorldCoordinate = 4096f;
    const int MaxWraithClingLeadTicks = 512;

    /// <summary>
    /// Builds a snapshot-shaped byte stream and returns the uppercase hex of its SHA-256 hash. The
    /// same state and the same alias map therefore always produce the same string. The third and
    /// fourth WriteState arguments sit in the positions Encode fills with IncludeMournerTracks and
    /// useLayoutReference; here the fourth is set only when initial is false and a house layout
    /// exists.
    /// </summary>
    internal static string HashCanonicalCaseReplayState(
        GameState state,
        IReadOnlyDictionary<Guid, Guid> aliases,
        bool initial)
    {
        using var stream = new MemoryStream();
        // The ReplaySnapshotWriter makes WriteGuid substitute aliased GUIDs and makes
        // WriteIncident write derived detail values instead of text.
        using (var writer = new ReplaySnapshotWriter(stream, aliases))
        {
            // Here the kind byte comes before the version, the reverse of Encode, so this stream
            // is only hashed and never passed to DecodeBuffer.
            writer.Write((byte)MessageKind.Snapshot);
            writer.Write(ProtocolVersion);
            WriteState(
                writer,
                state,
                true,
                !initial && state.House.Layout is not null,
                state.SprintTracks);
            // The incident count is written as a 4-byte int ahead of the incidents, so two states
            // whose incident bytes happen to line up still hash differently when their counts
            // differ.
            writer.Write(state.RecentIncidents.Count);
            foreach (var incident in state.RecentIncidents) WriteIncident(writer, incident);
#pragma warning disable CA1416
            // GetBuffer exposes the whole internal array, which can be longer than the data
            // written, so the span is cut to stream.Length; the checked cast throws
            // OverflowException instead of wrapping if the length exceeds int.MaxValue.
            return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length))));
#pragma warning restore CA1416
        }
    }

    /// <summary>
    /// Replaces incident detail text with values derived from it, so the hash tracks what the text
    /// means for door and hide events. Every other incident kind contributes no detail bytes at
    /// all.
    /// </summary>
    static void WriteReplayIncidentDetail(BinaryWriter writer, WorldIncident incident)
    {
        if (incident.Kind == IncidentKind.DoorToggled)
        {
            writer.Write(DoorInteractionRules.SoundRange(incident.Detail));
            writer.Write(DoorInteractionRules.IsQuiet(incident.Detail));
            // String equality here is an exact ordinal match, so any other wording of the slam
            // text writes false.
            writer.Write(incident.Detail == "The door slams shut.");
        }
        else if (incident.Kind == IncidentKind.HideStateChanged)
        {
            // Ordinal prefix test: only details beginning with exactly "Hidden " (capital H,
            // trailing space) write true.
            writer.Write(incident.Detail.StartsWith("Hidden ", StringComparison.Ordinal));
        }
    }

    public static byte[] Encode(INetworkMessage message) => Encode(message, false);
    /// <summary>
    /// Sends the SnapshotWithLayoutReference kind, so the receiver must decode it with the Decode
    /// overload that takes a non-null layoutBaseline.
    /// </summary>
    public static byte[] EncodeSnapshotUpdate(SnapshotMessage snapshot) =>
        Encode(snapshot, true);

    /// <summary>
    /// Writes header then body into a memory stream; leaveOpen keeps the stream usable after the
    /// writer is disposed so its length can be checked and copied out.
    /// </summary>
    static byte[] Encode(INetworkMessage message, bool useLayoutReference)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(ProtocolVersion);
            // With useLayoutReference the kind byte is replaced whatever the message type is; the
            // public entry point passes true only together with a SnapshotMessage.
            writer.Write((byte)(useLayoutReference
                ? MessageKind.SnapshotWithLayoutReference
                : message.Kind));

            switch (message)
            {
                case JoinRequestMessage request:
                    WriteString(writer, request.DisplayName);
                    writer.Write((byte)request.PreferredTeam);
                    writer.Write((byte)request.BotDifficulty);
                    WriteAppearance(writer, request.Appearance);
                    WriteHunterChoice(writer, request.HunterArchetype);
                    break;

                case WelcomeMessage welcome:
                    WriteGuid(writer, welcome.ActorId);
                    writer.Write(welcome.TickRate);
                    writer.Write(welcome.IsHost);
                    break;
                case StartMatchMessage start:
                    WriteRoundGeneration(writer, start.RoundGeneration);
                    break;
                case PlayAgainMessage restart:
                    WriteRoundGeneration(writer, restart.RoundGeneration);
                    break;
                case SelectStartingHunterMessage starter:
                    WriteRoundGeneration(writer, starter.RoundGeneration);
                    WriteHunterChoice(writer, starter.Archetype);
                    break;
                case AssignStartingHunterMessage starter:
                    WriteRoundGeneration(writer, starter.RoundGeneration);
                    WriteNullableGuid(writer, starter.ActorId);
                    break;
                case SetLobbyReadyMessage ready:
                    WriteRoundGeneration(writer, ready.RoundGeneration);
                    writer.Write(ready.Ready);
                    break;
                case VoteForMapMessage map:
                    WriteRoundGeneration(writer, map.RoundGeneration);
                    writer.Write(map.Style.HasValue);
                    // A presence bool comes before the style byte; an undefined style throws, and
                    // the partly written packet is discarded along with the exception.
                    if (map.Style is { } style)
                    {
                        if (!Enum.IsDefined(style)) throw new InvalidDataException("Invalid map.");
                        writer.Write((byte)style);
                    }
                    break;
                case SelectRoundModifierMessage select:
                    WriteRoundGeneration(writer, select.RoundGeneration);
                    // Validated before writing, because the reader's ReadEnum would reject an
                    // undefined byte anyway.
                    if (!Enum.IsDefined(select.Modifier)) throw new InvalidDataException("Invalid round modifier.");
                    writer.Write((byte)select.Modifier);
                    break;

                case PlayerInputMessage input:
                    // The command comes before the round generation here, and the reader's
                    // constructor arguments follow the same order.
                    WriteCommand(writer, input.Command);
                    WriteRoundGeneration(writer, input.RoundGeneration);
                    break;

                case SnapshotMessage snapshot:
                    WriteState(
                        writer,
                        snapshot.State,
                        snapshot.IncludeMournerTracks,
                        useLayoutReference,
                        snapshot.VisibleTracks,
                        snapshot.PersonalStateRecipient,
                        snapshot.WithheldPoses);
                    break;

                case IncidentMessage incident:
                    WriteIncident(writer, incident.Incident);
                    break;

                case DisconnectMessage disconnect:
                    WriteString(writer, disconnect.Reason);
                    break;

                default:
                    throw new InvalidDataException(
                        $"Unsupported message type {message.GetType().Name}.");
            }
        }

        // Checked only after the whole body is written, so an oversized message throws instead of
        // being truncated.
        if (stream.Length > MaxPacketBytes)
        {
            throw new InvalidDataException(
                $"Packet exceeds {MaxPacketBytes} bytes.");
        }

        // ToArray copies only the bytes written, not the stream's spare capacity.
        return stream.ToArray();
    }

    public static INetworkMessage Decode(ReadOnlySpan<byte> payload) =>
        Decode(payload, null);

    /// <summary>
    /// Length is checked before the span is copied into an array, so oversized payloads are
    /// rejected without allocating.
    /// </summary>
    public static INetworkMessage Decode(
        ReadOnlySpan<byte> payload,
        GameState? layoutBaseline)
    {
        ValidatePacketLength(payload.Length);
        return DecodeBuffer(payload.ToArray(), 0, payload.Length, layoutBaseline);
    }

    public static INetworkMessage DecodeBuffer(
        byte[] buffer,
        int offset,
        int length,
        GameState? layoutBaseline = null)
    {
        ValidatePacketLength(length);
        // The read-only stream wraps only the given slice of buffer, so Position and Length below
        // are relative to offset.
        using var stream = new MemoryStream(buffer, offset, length, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);

        var version = reader.ReadByte();
        if (version != ProtocolVersion)
        {
            throw new InvalidDataException(
                $"Protocol version {version} is not supported; expected {ProtocolVersion}.");
        }

        // The cast does not validate the byte; an unknown value reaches the default arm of the
        // switch and throws there.
        var kind = (MessageKind)reader.ReadByte();
        // C# evaluates constructor arguments left to right, so the order of the arguments in each
        // arm is the wire order; swapping two arguments changes which bytes feed which field.
        INetworkMessage message = kind switch
        {
            MessageKind.JoinRequest => new JoinRequestMessage(
                ReadString(reader),
                ReadEnum<Team>(reader),
                ReadEnum<AiDifficulty>(reader),
                ReadAppearance(reader),
                ReadHunterChoice(reader)),

            MessageKind.Welcome => new WelcomeMessage(
                ReadGuid(reader),
                reader.ReadInt32(),
                reader.ReadBoolean()),
            MessageKind.StartMatch => new StartMatchMessage(ReadRoundGeneration(reader)),
            MessageKind.PlayAgain => new PlayAgainMessage(ReadRoundGeneration(reader)),
            MessageKind.SelectStartingHunter => new SelectStartingHunterMessage(
                ReadRoundGeneration(reader),
                ReadHunterChoice(reader)),
            MessageKind.AssignStartingHunter => new AssignStartingHunterMessage(
                ReadRoundGeneration(reader),
                ReadNullableGuid(reader)),
            MessageKind.SetLobbyReady => new SetLobbyReadyMessage(
                ReadRoundGeneration(reader),
                reader.ReadBoolean()),
            MessageKind.VoteForMap => new VoteForMapMessage(
                ReadRoundGeneration(reader),
                reader.ReadBoolean()
                    ? ReadEnum<HouseStyle>(reader)
                    : null),
            MessageKind.SelectRoundModifier => new SelectRoundModifierMessage(
                ReadRoundGeneration(reader),
                ReadEnum<RoundModifier>(reader)),

            MessageKind.PlayerInput => new PlayerInputMessage(
                ReadCommand(reader),
                ReadRoundGeneration(reader)),

            MessageKind.Snapshot => new SnapshotMessage(
                ReadState(reader, null),
                true),
            MessageKind.SnapshotWithLayoutReference =>
                new SnapshotMessage(
                    ReadState(
                        reader,
                        layoutBaseline ?? throw new InvalidDataException(
                            "Snapshot layout baseline is missing.")),
                    true),

            MessageKind.Incident => new IncidentMessage(ReadIncident(reader)),

            MessageKind.Disconnect => new DisconnectMessage(
                ReadString(reader)),

            _ => throw new InvalidDataException(
                $"Unknown message kind {(byte)kind}.")
        };

        // A body that parses cleanly but leaves extra bytes unread is rejected, so any layout
        // mismatch that leaves leftover bytes fails here.
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Packet contains trailing data.");

        return message;
    }

    static void ValidatePacketLength(int length)
    {
        // Two bytes is the minimum: the version byte plus the kind byte; a message with no body is
        // exactly 2 bytes.
        if (length is < 2 or > MaxPacketBytes)
            throw new InvalidDataException("Packet size is invalid.");
    }

    /// <summary>
    /// The bounds 0 to int.MaxValue match the writer, which refuses negative generations.
    /// </summary>
    static int ReadRoundGeneration(BinaryReader reader) => ReadBoundedInt(
        reader,
        0,
        int.MaxValue,
        "round generation");

    static void WriteRoundGeneration(BinaryWriter writer, int generation)
    {
        if (generation < 0) throw new InvalidDataException(
            "Round generation cannot be negative.");
        writer.Write(generation);
    }

    /// <summary>
    /// All five enums are checked before any byte is written, then each is written as one byte in
    /// the order ReadAppearance reads them.
    /// </summary>
    static void WriteAppearance(BinaryWriter writer, PlayerAppearance appearance)
    {
        if (!Enum.IsDefined(appearance.SkinTone) || !Enum.IsDefined(appearance.Hat) ||
            !Enum.IsDefined(appearance.Coat) || !Enum.IsDefined(appearance.HunterAdornment) ||
            !Enum.IsDefined(appearance.FlareHue))
            throw new InvalidDataException("Invalid survivor appearance.");
        writer.Write((byte)appearance.SkinTone); writer.Write((byte)appearance.Hat);
        writer.Write((byte)appearance.Coat); writer.Write((byte)appearance.HunterAdornment);
        writer.Write((byte)appearance.FlareHue);
    }

    static PlayerAppearance ReadAppearance(BinaryReader reader) =>
        new(
            ReadEnum<SkinTone>(reader),
            ReadEnum<SurvivorHat>(reader),
            ReadEnum<SurvivorCoat>(reader),
            ReadEnum<HunterAdornment>(reader),
            ReadEnum<FlareHue>(reader));

    /// <summary>
    /// Field order here must match the constructor argument order in ReadCommand. VoiceActivity is
    /// the one float among the flags and is read back with ReadSingle.
    /// </summary>
    static void WriteCommand(BinaryWriter writer, PlayerCommand command)
    {
        WriteGuid(writer, command.ActorId);
        writer.Write(command.Sequence);
        WriteVector(writer, command.Movement);
        writer.Write(command.Sprint);
        writer.Write(command.Interact);
        WriteNullableEnum(writer, command.Tool);
        WriteNullableEnum(writer, command.Ability);
        WriteVector(writer, command.Aim);
        writer.Write(command.ToggleFlashlight);
        writer.Write(command.VoiceActivity);
        writer.Write(command.Whispering);
        writer.Write(command.Crouch);
        writer.Write(command.Jump);
        WriteNullableEnum(writer, command.Rune);
        writer.Write(command.Rattle);
        writer.Write(command.HoldBreath);
        writer.Write(command.ToggleNightVision);
        writer.Write(command.SlamDoor);
        WriteLoosePropCommand(writer, command);
        WriteNullableGuid(writer, command.SpectatorScareTarget);
        WriteNullableEnum(writer, command.Teamwork);
    }

    static PlayerCommand ReadCommand(BinaryReader reader)
    {
        // All fields up to SlamDoor are read inside the constructor arguments first.
        // ReadLoosePropCommand then gets the built command and reads its own section next, which
        // is where WriteLoosePropCommand sits in the writer. ThrowProp, DropProp and
        // PropThrowPitch start as false and 0.
        var command = ReadLoosePropCommand(reader, new PlayerCommand(
            ReadGuid(reader),
            reader.ReadUInt32(),
            ReadVector(reader),
            reader.ReadBoolean(),
            reader.ReadBoolean(),
            ReadNullableEnum<ToolKind>(reader),
            ReadNullableEnum<AbilityKind>(reader),
            ReadVector(reader),
            reader.ReadBoolean(),
            reader.ReadSingle(),
            reader.ReadBoolean(),
            reader.ReadBoolean(),
            reader.ReadBoolean(),
            ReadNullableEnum<SealRune>(reader),
            reader.ReadBoolean(),
            reader.ReadBoolean(),
            reader.ReadBoolean(),
            reader.ReadBoolean(),
            ThrowProp: false,
            DropProp: false,
            PropThrowPitch: 0f,
            SpectatorScareTarget: null,
            Teamwork: null));
        // The scare target and teamwork action follow the loose-prop section on the wire, so they
        // are read only after ReadLoosePropCommand returns.
        return command with
        {
            SpectatorScareTarget = ReadNullableGuid(reader),
            Teamwork = ReadNullableEnum<TeamworkAction>(reader)
        };
    }

    /// <summary>
    /// Writes the kind byte, tick, position, source and target, then the detail, the optional floor
    /// and the archetype. ReadIncident expects a length-prefixed string where the detail sits, so
    /// replay-written incidents do not follow the decode layout.
    /// </summary>
    static void WriteIncident(BinaryWriter writer, WorldIncident incident)
    {
        writer.Write((byte)incident.Kind);
        writer.Write(incident.Tick);
        WriteVector(writer, incident.Position);
        WriteNullableGuid(writer, incident.SourceActorId);
        WriteNullableGuid(writer, incident.TargetActorId);
        if (writer is ReplaySnapshotWriter) WriteReplayIncidentDetail(writer, incident);
        else WriteString(writer, incident.Detail);
        writer.Write(incident.Floor.HasValue);
        if (incident.Floor is int floor)
        {
            // Floors from 0 to 15 are accepted, matching the ReadBoundedInt bounds in
            // ReadIncident; the value is still written as a full 4-byte int.
            if (floor is < 0 or > 15)
                throw new InvalidDataException("Incident floor is outside protocol bounds.");
            writer.Write(floor);
        }
        WriteNullableEnum(writer, incident.SourceHunterArchetype);
    }

    static WorldIncident ReadIncident(BinaryReader reader) =>
        new(
            ReadEnum<IncidentKind>(reader),
            reader.ReadInt32(),
            ReadVector(reader),
            ReadNullableGuid(reader),
            ReadNullableGuid(reader),
            ReadString(reader),
            reader.ReadBoolean()
                ? ReadBoundedInt(reader, 0, 15, "incident floor")
                : null,
            ReadNullableEnum<HunterArchetype>(reader));

    /// <summary>
    /// Two 4-byte floats, X then Y, 8 bytes in all.
    /// </summary>
    static void WriteVector(BinaryWriter writer, Vector2 value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
    }

    static Vector2 ReadVector(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle());

    static void WriteGuid(BinaryWriter writer, Guid value)
    {
        // Through a ReplaySnapshotWriter the GUID is replaced by its anonymized form before its 16
        // bytes are written.
        writer.Write(
            (writer is ReplaySnapshotWriter replayWriter
                ? replayWriter.Anonymize(value)
                : value).ToByteArray());
    }

    static Guid ReadGuid(BinaryReader reader)
    {
        // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so the
        // length check turns truncation into an error.
        var bytes = reader.ReadBytes(16);
        if (bytes.Length != 16)
            throw new EndOfStreamException("A GUID was truncated.");
        return new Guid(bytes);
    }

    static void WriteNullableGuid(BinaryWriter writer, Guid? value)
    {
        writer.Write(value.HasValue);
        if (value.HasValue)
            WriteGuid(writer, value.Value);
    }

    static Guid? ReadNullableGuid(BinaryReader reader) =>
        reader.ReadBoolean() ? ReadGuid(reader) : null;
    /// <summary>
    /// Writes a presence bool, then the value as one byte; Convert.ToByte throws OverflowException
    /// for an underlying value outside 0 to 255.
    /// </summary>
    static void WriteNullableEnum<T>(BinaryWriter writer, T? value) where T : struct, Enum
    {
        writer.Write(value.HasValue);
        if (value.HasValue) writer.Write(Convert.ToByte(value.Value));
    }
    static T? ReadNullableEnum<T>(BinaryReader reader) where T : struct, Enum =>
        reader.ReadBoolean() ? ReadEnum<T>(reader) : null;

    static void WriteHunterChoice(BinaryWriter writer, HunterArchetype? choice)
    {
        if (choice is { } archetype && !Enum.IsDefined(archetype)) throw new InvalidDataException("Invalid hunter archetype.");
        // An absent choice gives a null ToString result and is written as the sentinel 255; a
        // defined archetype with value 2 is written as byte 2.
        writer.Write((byte)(choice?.ToString() is null ? 255 : (int)choice.Value));
    }
    static HunterArchetype? ReadHunterChoice(BinaryReader reader)
    {
        var raw = reader.ReadByte();
        // 255 is read as no choice before the enum check, so it is never treated as an archetype.
        if (raw == 255) return null;
        var archetype = (HunterArchetype)raw;
        if (!Enum.IsDefined(archetype)) throw new InvalidDataException("Invalid hunter archetype.");
        return archetype;
    }

    static T ReadEnum<T>(BinaryReader reader)
        where T : struct, Enum
    {
        // Every enum takes one byte on the wire, so only values from 0 to 255 can be carried.
        var raw = reader.ReadByte();
        if (!Enum.IsDefined(typeof(T), raw))
        {
            throw new InvalidDataException(
                $"{raw} is not a valid {typeof(T).Name} value.");
        }

        return (T)Enum.ToObject(typeof(T), raw);
    }

    /// <summary>
    /// A 2-byte length prefix comes before the raw UTF-8 bytes; the 256-byte cap keeps the length
    /// well within ushort range.
    /// </summary>
    static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > MaxStringBytes)
        {
            throw new InvalidDataException(
                $"String exceeds {MaxStringBytes} UTF-8 bytes.");
        }

        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    static string ReadString(BinaryReader reader)
    {
        var length = reader.ReadUInt16();
        // The length is checked before ReadBytes allocates, so a large declared length cannot
        // force a large buffer.
        if (length > MaxStringBytes)
        {
            throw new InvalidDataException(
                $"String exceeds {MaxStringBytes} UTF-8 bytes.");
        }

        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException("A string was truncated.");

        // Encoding.UTF8 swaps invalid byte sequences for U+FFFD rather than throwing.
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Writes the mode byte first, then at most one section: the observatory case, a ritual, or the
    /// escape layout.
    /// </summary>
    static void WriteEscape(BinaryWriter writer, GameState state)
    {
        writer.Write((byte)state.MatchMode);
        if (state.MatchMode == MatchMode.Case)
        {
            WriteObservatoryCase(writer, state);
            return;
        }
        // The writer picks the section from Ritual being set, but the reader picks it from the
        // mode byte; a ritual must therefore come with MatchMode.Ritual, or the two sides
        // read different layouts.
        if (state.Ritual is { } ritual)
        {
            WriteRitual(writer, ritual);
            return;
        }
        // In Escape mode the reader always reads the escape section, so state.Escape has to be set
        // whenever MatchMode is Escape.
        if (state.Escape is not { } escape) return;

        WriteVector(writer, escape.ExitPosition);
        WriteNullableGuid(writer, escape.EscapedActorId);
        writer.Write(escape.BackupCircuitFloor.HasValue);
        if (escape.BackupCircuitFloor is int backupCircuitFloor)
        {
            // The backup floor takes a single byte on the wire, and the restored flag is written
            // only when a floor is present.
            writer.Write((byte)backupCircuitFloor);
            writer.Write(escape.BackupCircuitRestored);
        }

        // No seal count is written; the reader always reads EscapeRules.SealCount entries, so
        // escape.Seals must hold exactly that many.
        foreach (var seal in escape.Seals)
        {
            writer.Write(seal.RoomId);
            writer.Write(seal.Floor);
            WriteVector(writer, seal.Position);
            writer.Write(seal.IsBroken);
            WriteNullableGuid(writer, seal.InteractingActorId);
            writer.Write(seal.CompleteAtTick);
        }
        WriteEscapeShortcut(writer, escape.Shortcut);
    }

    static void ReadEscape(BinaryReader reader, GameState state)
    {
        // MatchMode is stored on the state before its section is read, so the branches below test
        // the decoded value.
        state.MatchMode = ReadEnum<MatchMode>(reader);
        if (state.MatchMode == MatchMode.Case)
        {
            ReadObservatoryCase(reader, state);
            return;
        }
        if (state.MatchMode == MatchMode.Ritual)
        {
            state.Ritual = ReadRitual(reader);
            return;
        }
        // Modes other than Case, Ritual and Escape carry nothing after the mode
        // byte, so the reader stops here.
        if (state.MatchMode != MatchMode.Escape) return;

        var exitPosition = ReadVector(reader);
        var escapedActorId = ReadNullableGuid(reader);
        var backupCircuitFloor = reader.ReadBoolean() ? (int?)reader.ReadByte() : null;
        // The && short-circuits, so the restored flag is read only when a floor byte was present,
        // matching the writer.
        var backupCircuitRestored =
            backupCircuitFloor.HasValue && reader.ReadBoolean();
        var seals = new EscapeSeal[EscapeRules.SealCount];
        for (var i = 0; i < seals.Length; i++)
        {
            // Object initializer members run in textual order, which is the order each seal's
            // fields were written.
            seals[i] = new EscapeSeal
            {
                RoomId = reader.ReadInt32(),
                Floor = reader.ReadInt32(),
                Position = ReadVector(reader),
                IsBroken = reader.ReadBoolean(),
                InteractingActorId = ReadNullableGuid(reader),
                CompleteAtTick = reader.ReadInt32()
            };
        }
        // Shortcut is read inside the initializer after the seal loop has run, so it consumes the
        // bytes WriteEscapeShortcut wrote last.
        state.Escape = new EscapeState
        {
            ExitPosition = exitPosition,
            EscapedActorId = escapedActorId,
            BackupCircuitFloor = backupCircuitFloor,
            BackupCircuitRestored = backupCircuitRestored,
            Seals = Array.AsReadOnly(seals),
            Shortcut = ReadEscapeShortcut(reader)
        };
    }

}

/*
 * Converts a case replay to a compact binary form and reads its parts back, rejecting any replay
 * whose setup, inputs or size break the limits below. Encode validates format, identity and setup
 * first. It then writes a header, the three identity strings, the JSON config, the round
 * generation, the roster, an initial state hash and each frame in turn. Each frame holds control
 * changes, length-prefixed player input messages encoded by MessageCodec with the round
 * generation, and a 32-byte state hash. The Read helpers parse the pieces their Write counterparts
 * produce and apply the same checks to control changes and commands.
 */
using HorrorTag.Core;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HorrorTag.Networking;

public static class CaseReplayCodec
{
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes; Encode checks this after each frame is written.
    /// </summary>
    public const int MaximumFileBytes = 32 * 1024 * 1024;
    /// <summary>
    /// 60 × 20 × 60 = 72,000 frames at most per replay.
    /// </summary>
    public const int MaximumTicks = 60 * 20 * 60;

    /// <summary>
    /// Caps roster size, through the MaxPlayers range check, and commands per frame; doubled, it
    /// also allows 32 control changes per frame.
    /// </summary>
    private const int MaximumActors = 16;
    internal const int MaximumControlChanges = MaximumActors * 2;
    private const int MaximumCommandBytes = 128;
    private const int MaximumIdentityBytes = 128;
    private const int MaximumConfigBytes = 4096;
    private const int HashBytes = 32;
    /// <summary>
    /// Written as the first four bytes of every encoded replay.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "NDBR"u8;
    /// <summary>
    /// No byte-order mark, and it throws on invalid sequences instead of substituting replacement
    /// characters, so a lone surrogate in an identity string makes validation or encoding fail.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Read-only properties are left out of the JSON, and deserializing throws on any property the
    /// type does not map.
    /// </summary>
    private static readonly JsonSerializerOptions ConfigOptions = new()
    {
        IgnoreReadOnlyProperties = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Returns the whole replay as bytes or throws InvalidDataException. The setup checks run
    /// first, so the later one-byte and ushort length prefixes cannot overflow: the roster is at
    /// most 16 actors, identity strings at most 128 bytes, and the config at most 4096 bytes.
    /// </summary>
    public static byte[] Encode(CaseReplay replay)
    {
        ValidateFormat(replay.Format);
        ValidateIdentity(replay.Identity);
        ValidateSetup(replay.Config, replay.Roster, replay.RoundGeneration);
        if (replay.Frames.Count > MaximumTicks)
            throw new InvalidDataException("The replay contains too many ticks.");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Utf8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write((ushort)replay.Format);
        writer.Write((byte)43);
        WriteText(writer, replay.Identity.BuildId);
        WriteText(writer, replay.Identity.RulesId);
        WriteText(writer, replay.Identity.ContentId);
        byte[] config = JsonSerializer.SerializeToUtf8Bytes(replay.Config, ConfigOptions);
        if (config.Length > MaximumConfigBytes)
            throw new InvalidDataException("Replay config exceeds its size limit.");
        // The 4096-byte limit guarantees the length fits the ushort prefix.
        writer.Write((ushort)config.Length);
        writer.Write(config);
        writer.Write(replay.RoundGeneration);
        writer.Write((byte)replay.Roster.Count);
        foreach (CaseReplayActor slot in replay.Roster)
            WriteActor(writer, slot);
        WriteHash(writer, replay.InitialHash);
        // The frame count is stored as a 4-byte int ahead of the frames.
        writer.Write(replay.Frames.Count);
        // Frames must run 1, 2, 3 and so on with no gaps; for ticks 1, 2, 4 the third frame
        // throws.
        int expectedTick = 1;
        foreach (CaseReplayFrame frame in replay.Frames)
        {
            if (frame.Tick != expectedTick++)
                throw new InvalidDataException("Replay ticks are not consecutive.");
            WriteFrame(writer, frame, replay.RoundGeneration);
            // Checked after every frame, so an oversized replay stops as soon as it passes the
            // limit rather than after every frame is buffered.
            if (stream.Length > MaximumFileBytes)
                throw new InvalidDataException("The replay exceeds its file size limit.");
        }
        return stream.ToArray();
    }

    internal static void ValidateFormat(CaseReplayFormat format)
    {
        // Only Legacy and Canonical are accepted; any other value, including undefined enum
        // values, is rejected.
        if (format is not (CaseReplayFormat.Legacy or CaseReplayFormat.Canonical))
            throw new InvalidDataException("This replay uses an unsupported format.");
    }

    public static void ValidateIdentity(CaseReplayIdentity identity)
    {
        // Each of the three strings must be non-blank, at most 128 UTF-8 bytes and free of control
        // characters; the 128 cap keeps WriteText's one-byte length prefix in range.
        foreach (string value in new[] { identity.BuildId, identity.RulesId, identity.ContentId })
        {
            if (string.IsNullOrWhiteSpace(value) ||
                Utf8.GetByteCount(value) > MaximumIdentityBytes ||
                value.Any(char.IsControl))
                throw new InvalidDataException("The replay identity is invalid.");
        }
    }

    internal static void ValidateSetup(
        GameConfig config,
        IReadOnlyList<CaseReplayActor> roster,
        int generation)
    {
        // Each of these must be finite and between 0 and 3600; house width and height are further
        // held to 1 through 128.
        float[] boundedValues =
        {
            config.HouseWidth, config.HouseHeight, config.HidingTimeSeconds, config.RoundTimeSeconds,
            config.HiderWalkSpeed, config.HiderCrouchSpeed, config.HiderSprintSpeed,
            config.HunterSpeed, config.JumpVelocity, config.Gravity, config.CaptureDistance,
            config.TagImmunitySeconds, config.TagSeparationDistance, config.StillRevealSeconds,
            config.RevealDurationSeconds, config.FloorBendSeconds, config.FloorCrackSeconds,
            config.FloorBreakSeconds, config.FloorRecoverySeconds
        };
        CaseChallenge? challenge;
        // A case challenge id is allowed only in Case mode, and it must name a scheduled challenge
        // whose style and seed match the config exactly.
        if (generation < 0 || config.TickRate is < 1 or > 120 ||
            config.MaxPlayers is < 1 or > MaximumActors ||
            config.MansionFloors is < 1 or > 3 || config.StartingTools is < 0 or > 64 ||
            !Enum.IsDefined(typeof(MatchMode), config.MatchMode) ||
            !Enum.IsDefined(typeof(RoundModifier), config.Modifier) ||
            !Enum.IsDefined(typeof(HouseStyle), config.Style) ||
            config.CaseChallengeId is { } caseId &&
                (config.MatchMode != MatchMode.Case ||
                 (challenge = CaseSchedule.Find(caseId)) is null ||
                 challenge.Style != config.Style ||
                 challenge.Seed != config.Seed) ||
            !GameConfig.IsValidHunterSpeedMultiplier(config.HunterSpeedMultiplier) ||
            boundedValues.Any(value => !float.IsFinite(value) || value is < 0f or > 3600f) ||
            config.HouseWidth is < 1f or > 128f || config.HouseHeight is < 1f or > 128f)
            throw new InvalidDataException("The replay configuration is invalid.");
        // The roster needs 1 to MaxPlayers actors with non-empty, distinct ids, defined enum
        // values and at least one Hider. In the ritual tutorial it must be exactly one non-bot
        // actor, which the Hider rule makes a human Hider; otherwise at least one Haunted actor is
        // also required.
        if (roster.Count == 0 || roster.Count > config.MaxPlayers ||
            roster.Any(actor =>
                actor.Id == Guid.Empty ||
                !Enum.IsDefined(typeof(Team), actor.Team) ||
                !Enum.IsDefined(typeof(AiDifficulty), actor.Difficulty) ||
                !Enum.IsDefined(typeof(HunterArchetype), actor.Hunter) ||
                !Enum.IsDefined(typeof(SkinTone), actor.Appearance.SkinTone) ||
                !Enum.IsDefined(typeof(SurvivorHat), actor.Appearance.Hat) ||
                !Enum.IsDefined(typeof(SurvivorCoat), actor.Appearance.Coat) ||
                !Enum.IsDefined(typeof(HunterAdornment), actor.Appearance.HunterAdornment) ||
                !Enum.IsDefined(typeof(FlareHue), actor.Appearance.FlareHue)) ||
            roster.Select(actor => actor.Id).Distinct().Count() != roster.Count ||
            !roster.Any(actor => actor.Team == Team.Hider) ||
            (config.RitualTutorial
                ? roster.Count != 1 || roster[0].IsBot
                : !roster.Any(actor => actor.Team == Team.Haunted)))
            throw new InvalidDataException("The replay roster is invalid.");
    }

    /// <summary>
    /// Bounds each field of one input; Encode calls it before writing and ReadFrame calls it after
    /// decoding. Movement and aim allow a squared length up to 2.01, so a full diagonal (1, 1) at
    /// 2.0 passes while (1.5, 0) at 2.25 throws. Optional tool, ability, rune and teamwork values
    /// are checked only when present.
    /// </summary>
    internal static void ValidateCommand(PlayerCommand command)
    {
        if (command.ActorId == Guid.Empty || command.Sequence == 0 ||
            !float.IsFinite(command.Movement.LengthSquared()) ||
            command.Movement.LengthSquared() > 2.01f ||
            !float.IsFinite(command.Aim.LengthSquared()) || command.Aim.LengthSquared() > 2.01f ||
            !float.IsFinite(command.VoiceActivity) ||
            command.VoiceActivity is < 0 or > 1f ||
            !LoosePropRules.IsValidThrowPitch(command.PropThrowPitch) ||
            command.SpectatorScareTarget == Guid.Empty ||
            command.Tool is { } tool && !Enum.IsDefined(typeof(ToolKind), tool) ||
            command.Ability is { } ability && !Enum.IsDefined(typeof(AbilityKind), ability) ||
            command.Rune is { } rune && !Enum.IsDefined(typeof(SealRune), rune) ||
            command.Teamwork is { } teamwork && !Enum.IsDefined(typeof(TeamworkAction), teamwork))
            throw new InvalidDataException("The replay contains an invalid player input.");
    }

    /// <summary>
    /// Writes 29 bytes: 16 id bytes, then nine single bytes for team, bot flag, difficulty, hunter
    /// and the five appearance fields, then the 4-byte last command sequence.
    /// </summary>
    private static void WriteActor(BinaryWriter writer, CaseReplayActor slot)
    {
        writer.Write(slot.Id.ToByteArray());
        writer.Write((byte)slot.Team);
        writer.Write(slot.IsBot);
        writer.Write((byte)slot.Difficulty);
        writer.Write((byte)slot.Hunter);
        writer.Write((byte)slot.Appearance.SkinTone);
        writer.Write((byte)slot.Appearance.Hat);
        writer.Write((byte)slot.Appearance.Coat);
        writer.Write((byte)slot.Appearance.HunterAdornment);
        writer.Write((byte)slot.Appearance.FlareHue);
        writer.Write(slot.LastCommandSequence);
    }

    /// <summary>
    /// Reads the WriteActor layout field for field, starting with the 16 id bytes; the bot flag
    /// must be exactly 0 or 1.
    /// </summary>
    private static CaseReplayActor ReadActor(BinaryReader reader) => new(
        new Guid(ReadBytes(reader, MaximumActors)), (Team)reader.ReadByte(), ReadBool(reader),
        (AiDifficulty)reader.ReadByte(), (HunterArchetype)reader.ReadByte(),
        new PlayerAppearance(
            (SkinTone)reader.ReadByte(), (SurvivorHat)reader.ReadByte(),
            (SurvivorCoat)reader.ReadByte(), (HunterAdornment)reader.ReadByte(),
            (FlareHue)reader.ReadByte()),
        reader.ReadUInt32());

    private static void WriteFrame(
        BinaryWriter writer,
        CaseReplayFrame frame,
        int generation)
    {
        // Both counts are checked before writing because each is stored in a single byte: at most
        // 16 commands and 32 control changes per frame.
        if (frame.Commands.Count > MaximumActors || frame.ControlChanges.Count > MaximumControlChanges)
            throw new InvalidDataException("A replay tick exceeds its input limit.");
        writer.Write(frame.Tick);
        writer.Write((byte)frame.ControlChanges.Count);
        foreach (CaseReplayControlChange change in frame.ControlChanges)
        {
            ValidateControlChange(change);
            // Each control change takes 21 bytes: 16 id bytes, the kind byte and a 4-byte
            // sequence.
            writer.Write(change.ActorId.ToByteArray());
            writer.Write((byte)change.Kind);
            writer.Write(change.LastCommandSequence);
        }
        writer.Write((byte)frame.Commands.Count);
        foreach (PlayerCommand command in frame.Commands)
        {
            ValidateCommand(command);
            // Commands are stored as whole input messages that carry the round generation, so
            // reading can reject inputs recorded for another round.
            byte[] encoded = MessageCodec.Encode(new PlayerInputMessage(command, generation));
            if (encoded.Length > MaximumCommandBytes)
                throw new InvalidDataException("The replay command exceeds its size limit.");
            writer.Write((byte)encoded.Length);
            writer.Write(encoded);
        }
        WriteHash(writer, frame.Hash);
    }

    /// <summary>
    /// The tick comes from the caller rather than from the stream. Counts, sizes and control
    /// changes are checked as they are read, before anything is allocated for them.
    /// </summary>
    private static CaseReplayFrame ReadFrame(
        BinaryReader reader,
        int tick,
        int generation)
    {
        byte controlCount = reader.ReadByte();
        if (controlCount > MaximumControlChanges)
            throw new InvalidDataException("The replay control change count is invalid.");
        CaseReplayControlChange[] controlChanges = new CaseReplayControlChange[controlCount];
        for (int index = 0; index < controlChanges.Length; index++)
        {
            CaseReplayControlChange change = new(
                new Guid(ReadBytes(reader, MaximumActors)),
                (CaseReplayControlKind)reader.ReadByte(),
                reader.ReadUInt32());
            ValidateControlChange(change);
            controlChanges[index] = change;
        }
        byte count = reader.ReadByte();
        if (count > MaximumActors)
            throw new InvalidDataException("The replay command count is invalid.");
        PlayerCommand[] commands = new PlayerCommand[count];
        for (int index = 0; index < commands.Length; index++)
        {
            byte length = reader.ReadByte();
            // Lengths below 2 or above 128 are rejected before any message bytes are read.
            if (length is < 2 or > MaximumCommandBytes)
                throw new InvalidDataException("The replay command size is invalid.");
            byte[] encoded = ReadBytes(reader, length);
            // The decoded message must be a player input for the same round generation the replay
            // was recorded with.
            if (MessageCodec.Decode(encoded) is not PlayerInputMessage message ||
                message.RoundGeneration != generation)
                throw new InvalidDataException("The replay contains an invalid input message.");
            ValidateCommand(message.Command);
            commands[index] = message.Command;
        }
        // The frame hash follows the commands in the stream, so it is read last.
        return new CaseReplayFrame(
            tick,
            Array.AsReadOnly(commands),
            Array.AsReadOnly(controlChanges),
            ReadHash(reader));
    }

    internal static void ValidateControlChange(CaseReplayControlChange change)
    {
        // A Disconnect change must carry sequence 0; other defined kinds may carry any sequence.
        if (change.ActorId == Guid.Empty || !Enum.IsDefined(typeof(CaseReplayControlKind), change.Kind) ||
            change.Kind == CaseReplayControlKind.Disconnect && change.LastCommandSequence != 0)
            throw new InvalidDataException("The replay contains an invalid control change.");
    }

    private static void WriteHash(BinaryWriter writer, string hash)
    {
        // The hash must be exactly 64 hex characters for 32 bytes. Lowercase input parses, but the
        // round-trip comparison below rejects it: "ab" repeated converts back as "AB" and throws.
        if (hash.Length != HashBytes * 2)
            throw new InvalidDataException("The replay contains an invalid state hash.");
        Span<byte> bytes = stackalloc byte[HashBytes];
        try
        {
            Convert.FromHexString(hash).CopyTo(bytes);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The replay contains an invalid state hash.", exception);
        }
        if (Convert.ToHexString(bytes) != hash)
            throw new InvalidDataException("Replay state hashes must be uppercase hexadecimal.");
        writer.Write(bytes);
    }

    /// <summary>
    /// Produces uppercase hex, matching the only form WriteHash accepts.
    /// </summary>
    private static string ReadHash(BinaryReader reader)
        => Convert.ToHexString(ReadBytes(reader, HashBytes));

    private static void WriteText(BinaryWriter writer, string text)
    {
        byte[] bytes = Utf8.GetBytes(text);
        // A single-byte length prefix; ValidateIdentity keeps identity strings within 128 bytes.
        writer.Write((byte)bytes.Length);
        writer.Write(bytes);
    }

    private static string ReadText(BinaryReader reader)
    {
        byte length = reader.ReadByte();
        // Empty and over-128-byte strings are refused, and the decoder throws on invalid UTF-8
        // rather than substituting characters.
        if (length is 0 or > MaximumIdentityBytes)
            throw new InvalidDataException("The replay identity size is invalid.");
        return Utf8.GetString(ReadBytes(reader, length));
    }

    private static byte[] ReadBytes(BinaryReader reader, int length)
    {
        // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so a
        // short read is turned into EndOfStreamException.
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return bytes;
    }

    /// <summary>
    /// Any byte other than 0 or 1 is rejected, unlike BinaryReader.ReadBoolean, which treats any
    /// non-zero byte as true.
    /// </summary>
    private static bool ReadBool(BinaryReader reader) =>
        reader.ReadByte() switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException("The replay boolean value is invalid.")
        };
}

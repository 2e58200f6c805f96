/*
 * Records a deterministic game round tick by tick and replays it to check that the same inputs
 * give the same state hashes. CaseReplayRecorder runs a live simulation and builds one frame per
 * tick. Each frame holds the control changes, the filtered commands and the post-step hash.
 * Capture bundles these with the starting hash as a Canonical replay. CaseReplayVerifier rebuilds
 * the simulation from the replay's config, roster and round generation, repeats the same per-tick
 * order, and reports the first hash that differs. Both sides hash Canonical replays with aliases
 * made from the roster, so their hashes can be compared.
 */
using HorrorTag.Core;

namespace HorrorTag.Networking;

public sealed record CaseReplayFrame(
    int Tick,
    IReadOnlyList<PlayerCommand> Commands,
    IReadOnlyList<CaseReplayControlChange> ControlChanges,
    string Hash);

public sealed record CaseReplay(
    CaseReplayIdentity Identity,
    GameConfig Config,
    int RoundGeneration,
    IReadOnlyList<CaseReplayActor> Roster,
    string InitialHash,
    IReadOnlyList<CaseReplayFrame> Frames,
    CaseReplayFormat Format = CaseReplayFormat.Legacy);

public sealed class CaseReplayRecorder
{
    private readonly CaseReplayIdentity _identity;
    private readonly GameConfig _config;
    private readonly int _roundGeneration;
    private readonly CaseReplayActor[] _roster;
    private readonly GameSimulation _simulation;
    private readonly List<CaseReplayFrame> _frames = new();
    private readonly string _initialHash;
    private readonly Dictionary<Guid, Guid> _aliases;

    public CaseReplayRecorder(
        CaseReplayIdentity identity,
        GameConfig config,
        IReadOnlyList<CaseReplayActor> roster,
        int roundGeneration = 0
    )
    {
        CaseReplayCodec.ValidateIdentity(identity);
        _identity = identity;
        _config = config;
        _roundGeneration = roundGeneration;
        // The roster is copied into an array, so later changes to the caller's list do not alter
        // the captured roster.
        _roster = roster.ToArray();
        _simulation = CaseReplaySimulation.Start(config, _roster, roundGeneration);
        // The capture is Canonical, so its hashes use the roster aliases the verifier builds.
        _aliases = CaseReplaySimulation.MakeAliases(_roster);
        // The starting hash is taken before any tick runs, and the verifier compares it as a
        // divergence at tick 0.
        _initialHash = CaseReplaySimulation.Hash(_simulation.State, true, _aliases);
    }

    public GameState Snapshot() => _simulation.State.Clone();

    public IReadOnlyList<WorldIncident> Step(
        IReadOnlyList<PlayerCommand> commands,
        IReadOnlyList<CaseReplayControlChange>? controlChanges = null)
    {
        if (
            _simulation.State.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting)
        )
        {
            throw new InvalidOperationException("The replay round has ended.");
        }
        // The limit matches the verifier's check on the frame count, so any replay captured here
        // stays within what Verify accepts.
        if (_frames.Count == CaseReplayCodec.MaximumTicks)
        {
            throw new InvalidOperationException("The replay reached the recording tick limit.");
        }
        // The tick must equal the number of stored frames. If an earlier call advanced the
        // simulation but threw before adding its frame, recording stops here. Otherwise the
        // capture would skip a tick, and the verifier rejects that as non-consecutive.
        if (_simulation.State.Tick != _frames.Count)
        {
            throw new InvalidOperationException("A previous tick could not be recorded.");
        }
        if (controlChanges is not null && controlChanges.Count > CaseReplayCodec.MaximumControlChanges)
        {
            throw new InvalidDataException("The replay tick contains too many control changes.");
        }
        foreach (var command in commands)
        {
            CaseReplayCodec.ValidateCommand(command);
        }

        var appliedControlChanges =
            controlChanges?.ToArray() ?? Array.Empty<CaseReplayControlChange>();
        // Control changes are applied before command selection, which reads the state they modify.
        // The verifier keeps the same order, so swapping it on one side would break the command
        // check or the hashes.
        CaseReplaySimulation.ApplyControlChanges(_simulation, appliedControlChanges);
        // The filtered commands are stored, not the raw input. Verify throws unless a frame's
        // commands equal what selection returns on replay.
        var appliedCommands = CaseReplaySimulation.SelectEffectiveCommands(
            _simulation.State,
            commands
        );
        var incidents = _simulation.Step(appliedCommands).ToArray();
        var postState = _simulation.State;
        // The frame carries the post-step tick. For example, the first call starts at Tick 0 and
        // stores a frame for Tick 1.
        _frames.Add(new(
            postState.Tick,
            Array.AsReadOnly(appliedCommands),
            Array.AsReadOnly(appliedControlChanges),
            CaseReplaySimulation.Hash(postState, false, _aliases)
        ));
        return incidents;
    }

    public CaseReplay Capture() => new(
        _identity,
        _config,
        _roundGeneration,
        Array.AsReadOnly(_roster),
        _initialHash,
        Array.AsReadOnly(_frames.ToArray()),
        CaseReplayFormat.Canonical
    );
}

public sealed record CaseReplayVerification(
    CaseReplayStatus Status,
    int? DivergentTick = null,
    string? ExpectedHash = null,
    string? ActualHash = null);

public static class CaseReplayVerifier
{
    public static CaseReplayVerification Verify(
        CaseReplay replay,
        CaseReplayIdentity expectedIdentity,
        Action<GameState>? observeVerifiedState = null,
        CancellationToken cancellationToken = default)
    {
        // A wrong identity returns Incompatible before any other check. Format, tick-count and
        // frame-shape problems throw instead of returning a status.
        if (replay.Identity != expectedIdentity)
        {
            return new(CaseReplayStatus.Incompatible);
        }
        CaseReplayCodec.ValidateFormat(replay.Format);
        if (replay.Frames.Count > CaseReplayCodec.MaximumTicks)
        {
            throw new InvalidDataException("The replay contains too many ticks.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var simulation = CaseReplaySimulation.Start(
            replay.Config,
            replay.Roster,
            replay.RoundGeneration
        );
        // Legacy replays are hashed without aliases, and Canonical ones with aliases rebuilt from
        // the stored roster, as the recorder did.
        var aliases = replay.Format is CaseReplayFormat.Canonical
            ? CaseReplaySimulation.MakeAliases(replay.Roster)
            : null;
        var actualHash = CaseReplaySimulation.Hash(simulation.State, true, aliases);
        if (actualHash != replay.InitialHash)
        {
            return new(
                CaseReplayStatus.Diverged,
                0,
                replay.InitialHash,
                actualHash
            );
        }
        // The observer gets a clone of each state only after its hash matched, starting with the
        // initial state.
        observeVerifiedState?.Invoke(simulation.State.Clone());

        foreach (var frame in replay.Frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Frames must run 1, 2, 3 and so on after the initial Tick 0; a gap or a repeated tick
            // throws.
            if (frame.Tick != simulation.State.Tick + 1)
            {
                throw new InvalidDataException("Replay ticks are not consecutive.");
            }
            if (
                simulation.State.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting)
            )
            {
                throw new InvalidDataException("The replay contains ticks after the round ended.");
            }
            CaseReplaySimulation.ApplyControlChanges(simulation, frame.ControlChanges);

            var effectiveCommands = CaseReplaySimulation.SelectEffectiveCommands(
                simulation.State,
                frame.Commands
            );
            // Any difference in count, order or content from the selected commands throws, because
            // the recorder would never have stored such input.
            if (!effectiveCommands.SequenceEqual(frame.Commands))
            {
                throw new InvalidDataException(
                    "The replay contains inputs that the authority would discard."
                );
            }
            simulation.Step(effectiveCommands);
            actualHash = CaseReplaySimulation.Hash(simulation.State, false, aliases);
            // Verification stops at the first mismatching tick and returns both hashes; later
            // frames are not checked.
            if (actualHash != frame.Hash)
            {
                return new(
                    CaseReplayStatus.Diverged,
                    frame.Tick,
                    frame.Hash,
                    actualHash
                );
            }
            observeVerifiedState?.Invoke(simulation.State.Clone());
        }

        // An empty frame list verifies on the initial hash alone.
        return new(CaseReplayStatus.Verified);
    }
}

/*
 * Declares private immutable records that GameRoot uses to describe benchmark scenarios and record
 * each pass's results, plus one that pairs a world state with a listener and a sound source. No
 * logic lives here, since records only carry data.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using Godot;
using HorrorTag;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using NetVector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private sealed record ListeningPosition(GameState World, NetVector2 Ear, int EarFloor, NetVector2 Source, int SourceFloor);
    /// <summary>
    /// The optional flags default to false, so a scenario lists only the extra workloads it turns
    /// on.
    /// </summary>
    private sealed record BenchmarkScenario(
        string Name,
        int Seed,
        HouseStyle Style,
        MatchMode Mode,
        bool FirstAttack = false,
        bool DoorTraversal = false,
        bool PassageShift = false,
        bool FullRound = false);
    /// <summary>
    /// The trailing parameters have defaults, so a pass can leave them out. FrameTimesMs and Events
    /// are arrays, so record equality compares them by reference, not by contents.
    /// </summary>
    private sealed record BenchmarkPass(
        string Scenario,
        int Seed,
        int Repetition,
        bool Capped,
        double LoadMs,
        int Samples,
        int FocusedSamples,
        double P50Ms,
        double P95Ms,
        double P99Ms,
        double WorstMs,
        int FramesOver50Ms,
        double FirstAttackFrameMs,
        int Incidents,
        int CompletedFlights,
        long PeakWorkingSetBytes,
        long PeakVideoBytes,
        double[] FrameTimesMs,
        bool WorkloadVerified,
        int DoorCrossings,
        BenchmarkEvent[] Events,
        double? FocusedP95Ms,
        double? LocalRematchMs = null,
        bool ExactBackingThroughout = false,
        bool FocusedFromLoad = false,
        bool LocalRematchFocused = false,
        BenchmarkRoundEvidence? Round = null);
}

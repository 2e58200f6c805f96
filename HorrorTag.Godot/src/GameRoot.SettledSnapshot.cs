/*
 * Records a multiplayer test witness: it waits for a start-tick file, then collects per-tick
 * snapshot fingerprints while the client stays in the expected hunting round. When four seconds of
 * ticks have passed, it writes them to a JSON file. State comes from the class's current online
 * snapshot and connection generation, and each loop yields one process frame per check. The rest
 * declares private enums for the same class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Requires both paths to be absolute and the witness file to not yet exist, so an earlier
    /// run's output is never overwritten.
    /// </summary>
    private async Task WaitForOnlineSettledSnapshot(string startPath, ulong deadline, DedicatedGameClient client, Guid actorId, int round)
    {
        string path = OS.GetEnvironment("HORROR_TAG_ONLINE_QA_SNAPSHOT_FILE");
        if (!Path.IsPathFullyQualified(startPath) || !Path.IsPathFullyQualified(path) || File.Exists(path))
            throw new InvalidOperationException("Eight-player snapshot QA needs an absolute start path and unused witness path.");

        // Polls once per frame until the start file appears or the millisecond deadline passes.
        while (!File.Exists(startPath) && Time.GetTicksMsec() < deadline)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // NumberStyles.None accepts only plain digits, so signs, spaces or a trailing newline make
        // the parse fail.
        if (!File.Exists(startPath) ||
            !int.TryParse(File.ReadAllText(startPath), NumberStyles.None, CultureInfo.InvariantCulture, out int startTick) ||
            startTick is < 1 or > 100_000)
            throw new InvalidOperationException("Eight-player snapshot QA did not receive a valid start tick.");

        // The window spans four seconds of ticks, e.g. start tick 300 at tick rate 30 gives
        // threshold 420.
        int thresholdTick = startTick + client.Welcome.TickRate * 4;
        List<DiagnosticSnapshotDigest> archive = new();
        while (Time.GetTicksMsec() < deadline)
        {
            // Frames from a reconnect, another actor, another round or a non-hunting phase are
            // skipped rather than failing.
            if (client.Status == OnlineConnectionState.Connected &&
                client.Welcome?.ActorId == actorId &&
                _onlineGeneration == client.ConnectionGeneration &&
                _onlineCurrentSnapshot is GameState state &&
                state.Phase == RoundPhase.Hunting &&
                state.RoundGeneration == round)
            {
                // The witness is written once the threshold is reached, even if the archive is
                // still empty; the version falls back to "development".
                if (state.Tick >= thresholdTick)
                {
                    var witness = new DiagnosticSnapshotWitness(typeof(GameRoot).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "development", client.ConnectionGeneration, archive);
                    WriteDiagnosticJson(path, witness);
                    return;
                }

                // Only strictly increasing ticks are kept, so a snapshot seen on several frames is
                // archived once, and only when exactly eight humans are present.
                if (state.Tick >= startTick &&
                    (archive.Count == 0 || state.Tick > archive[^1].Tick) &&
                    DiagnosticHumanCount(state) == 8)
                    archive.Add(FingerprintDiagnosticSnapshot(state));
            }

            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // Reached only when the deadline expires before the threshold tick arrives.
        throw new InvalidOperationException("Eight-player snapshot QA did not complete the shared tick window.");
    }

    private enum AntialiasingQuality { Preset, Off, Smaa, Msaa2, Msaa4, Temporal }
    private enum AudioMixPreset { Headphones, Speakers, ReducedDynamicRange }
    /// <summary>
    /// Flags lets Main and Alternate combine, e.g. both set gives 3.
    /// </summary>
    [Flags] private enum CaseEvidence { None = 0, Main = 1, Alternate = 2 }
    private enum CrawlPhase { Standing, Advancing, Braced, Recovering }
    private enum DesktopUpdatePhase { Check, Download }
    private enum DoorContactKind { Open, Close, Slam, Lock, Barricade, Unlock, ForceOpen, CrackOpen, CrackClose }
    private enum DoorFoley { Open, Close, Slam, Latch, Knock }
    private enum FogQuality { Preset, Off, Atmospheric, Volumetric }
    private enum FriendDisplayPresentation { ProjectionCold, ProjectionLuma }
    private enum GraphicsQuality { Performance, Balanced, Cinematic }
    private enum HandGesture { Latch, Bolt, Flashlight, Shove, Brace, GiveRelic, ReceiveRelic, Revive, SlideUnderBed }
    private enum HideSpotVisualStyle { Table, Bed, Pew, Crib, Furnace, ButcherBlock, FoldingScreen, Cabinet, DeadTree, Trunks, PipeRack, Shelves, Rafters }
    private enum ListeningCue { OpenDoor, AjarDoor, ClosedDoor, Stairwell, ThroughFloor, Ceiling, Indoors, Outdoors, HeldBreath, Whisper, Left, Right }
    private enum ListeningPhase { Setup, Ready, Playing, Answer, Revealed, Complete }
    private enum MaterialQuality { Preset, Standard, High }
    private enum NavigationAid { MatchDefault, Full, Nearby, Explored }
    private enum ObjectiveHintKind { Key, KeyDoor, Relic, RitualAltar, EscapeSeal, Mechanism, RitualCircle, Exit, CaseSite }
    private enum RoomDressing { Household, Workshop, Records, Sacristy }
    private enum SculptShape { Garment, Sleeve, Trouser, Face, Mask, WraithFace, PoltergeistFace, DollFace, MournerFace, Hood, Coat, Apron, Shroud }
    private enum ShadowQuality { Preset, Low, Medium, High }
    private enum SurvivorVoiceCue { Discovery, PersonalExit, OtherExit, Rescued, SelfReleased }
}

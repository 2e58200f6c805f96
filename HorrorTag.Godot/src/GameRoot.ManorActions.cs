/*
 * Presents manor incidents to the local player, drives the dumbwaiter bell hatches from the
 * observatory case state, and builds and refreshes the manor HUD and the seal and fuse puzzle
 * panel. PresentManorAction filters each incident and shows text to the actors involved. For
 * audible kinds it works out how the sound carries through the house and plays it on a 3D player
 * that is cached per cue id in _manorSounds; StopManorActionAudio frees those players.
 * BuildManorDumbwaiterPanel fills the hatch fields that PresentManorBell animates each frame.
 * BuildManorHud creates the labels and the _puzzlePanel that MakePuzzleLabel and UpdateManorHud
 * later use.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Returns true when the incident is consumed here, even if nothing is shown or heard, and
    /// false only from the default case, for kinds this method does not handle.
    /// </summary>
    private bool PresentManorAction(WorldIncident incident)
    {
        // Hunter signature incidents are checked first; once PresentHunterSignature claims one,
        // none of the manor handling below runs for it.
        if (PresentHunterSignature(incident)) return true;
        // HauntEcho and HauntSeal spell casts are consumed here with no sound or text, so they
        // never reach the generic switch below.
        if (incident.Kind == IncidentKind.SpellCast && incident.Detail is "HauntEcho" or "HauntSeal") return true;
        // Door puzzle feedback and case-door listening are private: only the targeted actor sees
        // the text, but the incident is consumed for every client so it never falls into the
        // switch.
        if (incident.Kind is IncidentKind.DoorPuzzleFeedback or IncidentKind.CaseDoorListen)
        {
            if (incident.TargetActorId == _localActorId)
                ShowActionFeedback(incident.Detail);
            return true;
        }
        switch (incident.Kind)
        {
            case IncidentKind.Teamwork:
                // Teamwork text goes only to the two participants; the break leads to the final
                // return true, so the incident still counts as handled.
                if (incident.SourceActorId != _localActorId && incident.TargetActorId != _localActorId)
                    break;
                ShowActionFeedback(DisplayIncidentDetail(incident));
                break;
            case IncidentKind.MissionProgress or IncidentKind.HiderRattle or IncidentKind.EscapeSealStarted or IncidentKind.EscapeSealBroken or IncidentKind.PowerRestored or IncidentKind.FlareIgnited or IncidentKind.EscapeExitOpened or IncidentKind.EscapeProgress or IncidentKind.FuseCircuitTripped or IncidentKind.FuseCircuitRecovered or IncidentKind.RitualRelicTaken or IncidentKind.RitualRelicDropped or IncidentKind.RitualRelicDelivered or IncidentKind.RitualHoldoutStarted or IncidentKind.RitualRelicNoise or IncidentKind.RitualExitOpened or IncidentKind.HangingChainRattled or IncidentKind.EscapeShortcutChanged or IncidentKind.RoomRouteCrossed or IncidentKind.DepotLockdown:
                // The source actor sees text feedback only for its own courier, reroute and
                // investigation actions. For HiderRattle this holds only when the detail is
                // this exact decoy message. Everyone else gets sound only.
                if ((incident.SourceActorId == _localActorId &&
                        incident.Kind is IncidentKind.PowerRestored or IncidentKind.RitualRelicTaken or IncidentKind.RitualRelicDropped or IncidentKind.RitualRelicDelivered or IncidentKind.EscapeShortcutChanged) ||
                    (incident.SourceActorId == _localActorId &&
                        incident.Kind == IncidentKind.HiderRattle &&
                        incident.Detail == "You draw attention away from the objective."))
                    ShowActionFeedback(incident.Detail);
                // Chain rattles and room route crossings get their extra handling before the
                // headless and local-actor checks, so it runs even when no sound will be played.
                if (incident.Kind == IncidentKind.HangingChainRattled) ObserveChainIncident(incident);
                if (incident.Kind == IncidentKind.RoomRouteCrossed)
                    PresentRoomRouteCrossing(incident);
                // On a headless display, or with no simulation or local actor, the incident is
                // handled after any text feedback but before any audio work.
                if (DisplayServer.GetName() == "headless" ||
                    _simulation is null || !_simulation.State.Actors.TryGetValue(_localActorId, out var local)) return true;
                // An explicit floor on the incident wins; otherwise the floor is resolved using
                // the local actor.
                int sourceFloor = incident.Floor ?? ResolveIncidentFloor(incident, local);
                // Hearing range differs by kind. MissionProgress, EscapeSealStarted and
                // EscapeSealBroken fall through to the 26 default, and RitualRelicTaken has the
                // shortest range at 10.
                float hearingDistance = incident.Kind == IncidentKind.HiderRattle ? 15f :
                    incident.Kind == IncidentKind.PowerRestored ? 36f :
                    incident.Kind == IncidentKind.FlareIgnited ? 16f :
                    incident.Kind is IncidentKind.FuseCircuitTripped or IncidentKind.FuseCircuitRecovered ? 25f :
                    incident.Kind == IncidentKind.EscapeProgress ? 29f :
                    incident.Kind == IncidentKind.EscapeShortcutChanged ? 14f :
                    incident.Kind == IncidentKind.EscapeExitOpened ? 42f :
                    incident.Kind == IncidentKind.DepotLockdown ? 38f :
                    incident.Kind is IncidentKind.HangingChainRattled or IncidentKind.RoomRouteCrossed ? 18f :
                    incident.Kind is IncidentKind.RitualRelicDropped or IncidentKind.RitualRelicNoise ? 20f :
                    incident.Kind == IncidentKind.RitualRelicDelivered ? 29f :
                    incident.Kind == IncidentKind.RitualHoldoutStarted ? 40f :
                    incident.Kind == IncidentKind.RitualExitOpened ? 42f :
                    incident.Kind == IncidentKind.RitualRelicTaken ? 10f :
                    26f;
                // Propagation runs from the listener's floor and position to the source's floor
                // and position. Its IsAudible flag gates playback, and its loss, origin and bus
                // shape the sound below.
                var propagation = AcousticRules.Propagation(
                    _simulation.State.House,
                    local.Floor,
                    local.Position,
                    sourceFloor,
                    incident.Position,
                    hearingDistance);
                // An inaudible incident plays nothing, and for DepotLockdown it also shows no
                // banner.
                if (!propagation.IsAudible) return true;
                // The depot banner goes to anyone who can hear the lockdown, whoever caused it,
                // and its wording depends on whether this is the warning stage.
                if (incident.Kind == IncidentKind.DepotLockdown)
                    ShowActionFeedback(incident.Detail == "Depot lockdown warning." ? "Depot lockdown · Follow the relief passage" : "Direct gate shut · Relief passage open");
                // Maps the kind, and for some kinds the detail text, to a cue id that picks the
                // stream, volume and pitch. MissionProgress is the only listed kind with no case,
                // so it takes the default 2 + tick % 3: tick 10 gives cue 3 (knock), and tick 11
                // gives cue 4, which has no stream case and so uses the footstep fallback.
                int cueId = incident.Kind switch
                {
                    IncidentKind.HiderRattle => 0,
                    IncidentKind.EscapeSealStarted => 1,
                    IncidentKind.EscapeSealBroken => 5,
                    IncidentKind.PowerRestored => 6,
                    IncidentKind.FlareIgnited => 7,
                    IncidentKind.FuseCircuitTripped => 8,
                    IncidentKind.FuseCircuitRecovered => 9,
                    IncidentKind.EscapeProgress => 10,
                    IncidentKind.EscapeExitOpened or IncidentKind.RitualExitOpened => 11,
                    IncidentKind.HangingChainRattled => 12,
                    IncidentKind.RitualRelicTaken or IncidentKind.RitualRelicNoise => 13,
                    IncidentKind.RitualRelicDropped or IncidentKind.RitualRelicDelivered => 14,
                    IncidentKind.RitualHoldoutStarted => 15,
                    IncidentKind.EscapeShortcutChanged =>
                        incident.Detail == "The shortcut swings open." ? 17 : 16,
                    IncidentKind.DepotLockdown =>
                        incident.Detail == "Depot lockdown warning." ? 21 : 22,
                    IncidentKind.RoomRouteCrossed => incident.Detail switch
                    {
                        "LoosePans" => 18,
                        "GarageChain" => 12,
                        "SteamJet" => 19,
                        _ => 20
                    },
                    _ => 2 + incident.Tick % 3
                };
                // Each cue id gets one player, created the first time it is needed and reused
                // after that. MissionProgress can therefore create up to three players, for cues
                // 2, 3 and 4.
                if (!_manorSounds.TryGetValue(cueId, out var player))
                {
                    // Built-in distance attenuation is disabled because the loss from
                    // AcousticRules is applied through VolumeDb instead. MaxPolyphony 2 lets a cue
                    // overlap its own previous play once.
                    player = new AudioStreamPlayer3D
                    {
                        Stream = cueId switch
                        {
                            0 => _lockStream,
                            1 => _doorCloseStream,
                            2 => HorrorAudio.Breath(),
                            3 => HorrorAudio.Knock(),
                            5 => HorrorAudio.Knock(),
                            6 => HorrorAudio.LatchRattle(),
                            7 => HorrorAudio.FlareIgnition(),
                            8 => HorrorAudio.FuseRelayTrip(),
                            9 => HorrorAudio.LatchRattle(),
                            10 => HorrorAudio.EscapeSealCrack(),
                            11 => HorrorAudio.EscapeExitBell(),
                            12 => HorrorAudio.HangingChain(),
                            13 => HorrorAudio.LatchRattle(),
                            14 => HorrorAudio.CupboardImpact(),
                            15 => HorrorAudio.RitualCircleAwake(),
                            16 => HorrorAudio.LatchRattle(),
                            17 => HorrorAudio.DoorJambImpact(),
                            18 => HorrorAudio.CupboardImpact(),
                            19 => HorrorAudio.PipeBurst(),
                            20 => HorrorAudio.WetPressureDrip(),
                            21 => HorrorAudio.DepotAlarm(),
                            22 => HorrorAudio.ShutterImpact(),
                            _ => HorrorAudio.FootstepFallback()
                        },
                        AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled,
                        MaxPolyphony = 2,
                        PanningStrength = 1.2f
                    };
                    // The player joins the scene tree and is registered so that
                    // StopManorActionAudio can stop and free it later.
                    AddChild(player);
                    _manorSounds.Add(cueId, player);
                }
                // The player is repositioned on every play because a cached player is shared by
                // all incidents with the same cue id. Cue 7 sits at a fixed 0.12 height instead of
                // 1.1.
                player.Position = AcousticOrigin(
                    propagation,
                    SpatialPosition(incident.Position, sourceFloor, cueId == 7 ? 0.12f : 1.1f));
                player.Bus = AcousticBus(propagation);
                // Cues 5, 6, 8 and 11 start from -1 dB and all others from -4 dB, and the
                // propagation loss is then subtracted. For example, cue 6 with 10 dB of loss plays
                // at -11 dB.
                player.VolumeDb = (cueId is 5 or 6 or 8 or 11 ? -1f : -4f) - propagation.TotalLossDb;
                // Listed cues have a fixed pitch. The rest vary with the tick as 0.85 + (tick % 5)
                // * 0.04, ranging from 0.85 to 1.01; tick 13 gives 3 * 0.04 and so a pitch of
                // 0.97.
                player.PitchScale = cueId switch
                {
                    1 => 0.64f,
                    5 => 1.14f,
                    6 => 0.55f,
                    7 => 1f,
                    8 or 10 or 11 or 15 => 1f,
                    9 => 0.65f,
                    13 => 0.81f,
                    14 => 0.74f,
                    _ => 0.85f + incident.Tick % 5 * 0.04f
                };
                player.Play();
                return true;
            default: return false;
        }
        // Reached only through the Teamwork break.
        return true;
    }
    /// <summary>
    /// Resets the hunter signature and wet pressure presentation, then stops, detaches the stream
    /// from and queues for freeing every cached cue player. Clearing the dictionary means the next
    /// audible incident creates fresh players.
    /// </summary>
    private void StopManorActionAudio()
    {
        ResetHunterSignaturePresentation();
        ResetWetPressure();
        foreach (var player in _manorSounds.Values)
        {
            player.Stop();
            player.Stream = null;
            player.QueueFree();
        }
        _manorSounds.Clear();
    }
    /// <summary>
    /// Builds a small bell under a new root placed in the parent: an iron cylinder body, a brass
    /// rim torus at its base and a brass loop at its top turned a quarter turn about X so it stands
    /// upright. The root is returned so callers can show or hide the whole bell.
    /// </summary>
    static Node3D AddManorBell(Node3D parent, Vector3 position)
    {
        var root = new Node3D { Name = "IronBell", Position = position };
        parent.AddChild(root);
        var iron = MakeMaterial(new Color("#695a41"), 0f, null, 1f, 0.54f, 0.61f);
        var brass = MakeMaterial(new Color("#9d7e50"), 0f, null, 1f, 0.48f, 0.65f);
        AddPrimitive(root, new CylinderMesh { TopRadius = 0.035f, BottomRadius = 0.103f, Height = 0.141f }, Vector3.Up * 0.084f, iron);
        AddPrimitive(root, new TorusMesh { InnerRadius = 0.085f, OuterRadius = 0.111f, Rings = 20, RingSegments = 5 }, Vector3.Up * 0.016f, brass);
        AddPrimitive(root, new TorusMesh { InnerRadius = 0.015f, OuterRadius = 0.03f, Rings = 14, RingSegments = 5 },
            Vector3.Up * 0.169f, brass, rotation: Vector3.Right * (float)(Math.PI / 2));
        return root;
    }
    /// <summary>
    /// Builds one hatch. The bell rides on the carriage and starts hidden, and a placard with a
    /// text label plus a handle also start hidden. The finished ManorDumbwaiterHatch is stored in
    /// the upper or lower field, depending on the flag.
    /// </summary>
    void BuildManorDumbwaiterPanel(Node3D root, Node3D gate, Node3D carriage, Material iron, bool upper)
    {
        var bell = AddManorBell(carriage, new Vector3(0f, -0.342f, 0.026f));
        bell.Hide();
        var plate = new Node3D { Name = "BellTransferPlacard", Position = new Vector3(0f, 0.72f, 0.215f) };
        root.AddChild(plate);
        Box(plate, Vector3.Zero, new Vector3(0.67f, 0.24f, 0.036f), iron);
        var sign = new Label3D { Position = Vector3.Back * 0.021f, PixelSize = 0.0011f, FontSize = 31, OutlineSize = 4, Modulate = new Color("#efd19a"), OutlineModulate = new Color("#211810"), DoubleSided = false, AutowrapMode = TextServer.AutowrapMode.WordSmart, Width = 560f };
        plate.AddChild(sign);
        plate.Hide();
        var controls = new Node3D { Name = "BellTransferHandle", Position = new Vector3(0.42f, -0.52f, 1.1f) };
        root.AddChild(controls);
        Box(controls, new Vector3(0f, -0.28f, 0f), new Vector3(0.045f, 0.64f, 0.045f), iron);
        Box(controls, new Vector3(0f, 0.06f, 0f), new Vector3(0.18f, 0.055f, 0.07f), iron);
        // The handle follows the placard's visibility, so showing the placard in PresentManorBell
        // also reveals the handle.
        plate.VisibilityChanged += () => controls.Visible = plate.Visible;
        controls.Hide();
        var hatch = new ManorDumbwaiterHatch(gate, carriage, bell, sign);
        if (upper) _manorDumbwaiterUpper = hatch;
        else _manorDumbwaiterLower = hatch;
    }
    void PresentManorBell(GameState state)
    {
        // Shows the placard, which through the visibility handler also shows its handle, and
        // writes the dumbwaiter heading above the translated status.
        void SetPlacard(Label3D sign, string status)
        {
            ((Node3D)sign.GetParent()).Show();
            sign.Text = GameText("DUMBWAITER") + "\n" + GameText(status);
        }
        // Does nothing unless the bell rules apply and an observatory case exists.
        if (!ManorBellRules.Applies(state) || state.ObservatoryCase is not { } caseState) return;
        // The library bell shows only before the shutter is aligned and while the case's bell
        // state is still the default; the altar bell shows only after alignment.
        if (_manorLibraryBell is not null)
            _manorLibraryBell.Visible = !caseState.Progress.HasFlag(ObservatoryCaseProgress.ShutterAligned) &&
                caseState.ManorBell == default;
        if (_manorAltarBell is not null) _manorAltarBell.Visible = caseState.Progress.HasFlag(ObservatoryCaseProgress.ShutterAligned);
        // Hatch animation also needs the dumbwaiter rule and both built hatches; without them only
        // the two static bells above are updated.
        if (!ManorBellRules.HasDumbwaiter(state) ||
            _manorDumbwaiterUpper is null || _manorDumbwaiterLower is null) return;
        // A SentAtTick of zero or less means the bell has not been sent yet.
        bool sent = caseState.ManorBell.SentAtTick > 0;
        float progress = ManorBellRules.DescentProgress(state, _simulation!.Config.FixedDelta);
        bool arrived = sent && progress >= 1f;
        bool loadsUpperBell = !sent && caseState.ManorBell.CarrierId is not null;
        // The upper gate stays fully open while someone is carrying the bell toward it. After
        // sending, it closes as progress moves from 0.05 to 0.3, or shuts at once when reduced
        // scare motion is on.
        float upperGate = loadsUpperBell ? 1f : sent && !_reduceScareMotion ? 1f - SmoothRange(progress, 0.05f, 0.3f) : 0f;
        // The lower gate opens as progress moves from 0.85 to 1 and stays open once the bell has
        // arrived.
        float lowerGate = arrived ? 1f : sent && !_reduceScareMotion ? SmoothRange(progress, 0.85f, 1f) : 0f;
        _manorDumbwaiterUpper.Gate.Position = Vector3.Up * 0.8f * upperGate;
        _manorDumbwaiterLower.Gate.Position = Vector3.Up * 0.8f * lowerGate;
        // The upper carriage drops 0.8 units between progress 0 and 0.55, while the lower carriage
        // starts 0.8 units up and settles between 0.6 and 1. Between 0.55 and 0.6 neither carriage
        // is visible.
        _manorDumbwaiterUpper.Carriage.Position = Vector3.Down * (loadsUpperBell ? 0f : 0.8f * SmoothRange(progress, 0f, 0.55f));
        _manorDumbwaiterLower.Carriage.Position = Vector3.Up * 0.8f * (1f - SmoothRange(progress, 0.6f, 1f));
        // With reduced scare motion the carriages are hidden while in transit, and only the
        // loading and arrived states stay visible.
        _manorDumbwaiterUpper.Carriage.Visible = loadsUpperBell || (sent && !_reduceScareMotion && progress < 0.55f);
        _manorDumbwaiterLower.Carriage.Visible = arrived || (sent && !_reduceScareMotion && progress >= 0.6f);
        // Both bells show once sent, but because each bell is a child of its carriage, a hidden
        // carriage hides its bell too.
        _manorDumbwaiterUpper.Bell.Visible = sent;
        _manorDumbwaiterLower.Bell.Visible = sent;
        SetPlacard(_manorDumbwaiterUpper.Sign, loadsUpperBell ? "LOAD THE BELL" : sent ? "BELL SENT" : "UPPER HATCH");
        SetPlacard(_manorDumbwaiterLower.Sign, arrived ? "BELL READY" : sent ? "PLEASE WAIT" : "LOWER HATCH");
    }
    /// <summary>
    /// Returns null when there is no dumbwaiter interaction; the two hands-on steps include the
    /// interact key text.
    /// </summary>
    private string ManorDumbwaiterPrompt(GameState state, ActorState actor, string interact)
    {
        return ManorBellRules.FindInteraction(state, actor, _simulation!.Config.FixedDelta) switch
        {
            ManorBellInteraction.Send => interact + "  " + GameText("SEND THE BELL DOWN"),
            ManorBellInteraction.AwaitArrival => GameText("DUMBWAITER DESCENDING · WAIT"),
            ManorBellInteraction.Receive => interact + "  " + GameText("TAKE THE BELL FROM THE HATCH"),
            _ => null
        };
    }
    /// <summary>
    /// Returns an empty hint outside the hunting phase or without the dumbwaiter. The .Value reads
    /// assume the layout defines both hatch fixtures whenever HasDumbwaiter holds.
    /// </summary>
    private string ManorBellRouteHint(GameState state, ActorState actor, string interact)
    {
        string HatchRoom(PracticalScareFixture hatch) => ObjectiveRoom(state, hatch.RoomId, hatch.Floor);
        if (!ManorBellRules.HasDumbwaiter(state) ||
            state.ObservatoryCase is not { } caseState ||
            state.Phase != RoundPhase.Hunting) return string.Empty;
        var fixtures = state.House.Layout.PracticalFixtures;
        // Once the bell is sent, every player gets a hint pointing to the lower hatch: to meet the
        // bell while it descends, or to collect it once progress reaches 1.
        if (caseState.ManorBell.SentAtTick > 0)
            return ManorBellRules.DescentProgress(state, _simulation!.Config.FixedDelta) < 1f
                ? GameFormat("The bell is descending. Meet it in {0}.", HatchRoom(fixtures.LowerHatch!.Value))
                : GameFormat("Retrieve the bell in {0} with {1}.", HatchRoom(fixtures.LowerHatch!.Value), interact);
        // Before sending, only the actor carrying the bell gets a hint, pointing to the upper
        // hatch.
        return caseState.ManorBell.CarrierId == actor.Id
            ? GameFormat("You can send the bell down from {0} with {1}.", HatchRoom(fixtures.UpperHatch!.Value), interact)
            : string.Empty;
    }
    /// <summary>
    /// Creates the score label, the round modifier notice and the puzzle panel, all starting
    /// hidden. The panel has to exist before the three puzzle labels because MakePuzzleLabel
    /// parents them to it.
    /// </summary>
    void BuildManorHud(CanvasLayer layer)
    {
        _manorScore = CreateHudLabel(layer, new Vector2(900f, 594f), new Vector2(353f, 106f), 13, new Color("#cdbc94"));
        _manorScore.HorizontalAlignment = HorizontalAlignment.Right;
        _manorScore.VerticalAlignment = VerticalAlignment.Bottom;
        _manorScore.Hide();
        _roundModifierNotice = CreateHudLabel(layer, new Vector2(320f, 645f), new Vector2(640f, 55f), 16, new Color("#ded0a7"));
        _roundModifierNotice.HorizontalAlignment = HorizontalAlignment.Center;
        _roundModifierNotice.Hide();
        _puzzlePanel = new Panel { Position = new Vector2(432f, 430f), Size = new Vector2(416f, 143f), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _puzzlePanel.AddThemeStyleboxOverride("panel", HudPanelStyle(new Color(0.035f, 0.023f, 0.02f, 0.95f), new Color("#87614b"), 1));
        layer.AddChild(_puzzlePanel);
        _puzzleTitle = MakePuzzleLabel("BREAK THE SEAL", 12f, 22f, 14);
        _puzzlePattern = MakePuzzleLabel(string.Empty, 42f, 38f, 19);
        _puzzleHelp = MakePuzzleLabel(string.Empty, 88f, 44f, 12);
    }
    /// <summary>
    /// Places a centred label inside the puzzle panel, inset 14 on each side of the 416-wide panel.
    /// It ignores the mouse so it does not block input.
    /// </summary>
    Label MakePuzzleLabel(string text, float top, float height, int fontSize)
    {
        var label = OnlineText(_puzzlePanel!, text, new Vector2(14f, top), new Vector2(388f, height), fontSize);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        return label;
    }
    void UpdateManorHud(ActorState local, bool showReference)
    {
        if (_simulation is null) return;
        var state = _simulation.State;
        int rate = _simulation.Config.TickRate;
        bool active = state.Phase == RoundPhase.Hunting;
        // The modifier notice shows only during roughly the first five seconds of hiding, and only
        // for a non-standard modifier while the session panel is closed. At a tick rate of 30,
        // that means ticks up to 150.
        bool roomIntro = state.Phase == RoundPhase.Hiding && state.Tick <= rate * 5;
        _roundModifierNotice!.Visible = roomIntro && state.Modifier != RoundModifier.Standard && !_sessionPanel!.Visible;
        if (_roundModifierNotice.Visible)
            _roundModifierNotice.Text = RoundModifiers.Title(state.Modifier) + "\n" + RoundModifiers.Description(state.Modifier);
        _manorScore!.Visible = showReference && state.MatchMode == MatchMode.Tag;
        if (_manorScore.Visible)
        {
            // Ceiling division turns the remaining cooldown ticks into whole seconds, clamped at
            // zero. Cooldown until tick 100 at tick 41 with rate 30 gives (59 + 29) / 30 = 2
            // seconds.
            int rattleSeconds = Math.Max(0, (local.RattleCooldownUntilTick - state.Tick + rate - 1) / rate);
            // Remaining phase time is rounded up and clamped at zero so the clock never shows a
            // negative value.
            var remaining = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(state.PhaseTimeRemaining)));
            _manorScore.Text = $"{remaining:mm\\:ss}   ·   {RoundScoreRules.Score(local, rate, state.MatchMode):0.0} POINTS\n" +
                $"BEST HIDE {local.LongestHideTicks / rate}s     NOISE +{local.NoiseBonusPoints}";
            if (!active) _manorScore.Text += "\nHIDING PHASE";
            else if (local.Team == Team.Hider)
            {
                string hideText = local.HideStreakTicks > 0
                    ? $"HIDING {local.HideStreakTicks / rate}s   " : "";
                _manorScore.Text += $"\n{hideText}[ {KeyCap("slot_5")} ] RATTLE  {(rattleSeconds > 0 ? $"{rattleSeconds}s" : "READY")}";
            }
            if (state.MatchMode == MatchMode.Tag && local.Team == Team.Hider)
                _manorScore.Text += "\nOPTIONAL JOBS\n" + HiderObjectiveProgress(local, rate);
        }
        // An unpowered fuse panel on the local actor's puzzle floor takes the panel ahead of the
        // seal puzzle, and the early return skips the seal logic for that frame.
        if (!_sessionPanel!.Visible && local.FusePuzzleFloor is { } puzzleFloor &&
            state.House.FuseCircuits.TryGetValue(puzzleFloor, out var panel) && !panel.Powered)
        {
            _puzzlePanel!.Show();
            PresentFusePuzzle(panel);
            return;
        }
        // Whenever the fuse puzzle is not shown, _lastFusePuzzle is cleared.
        _lastFusePuzzle = null;
        DoorState? door = null;
        // The seal puzzle appears only for a hider during the hunt whose chosen door still has an
        // active haunt seal.
        if (active && !_sessionPanel!.Visible && local.Team == Team.Hider &&
            local.DoorPuzzleId is { } doorId && state.House.Doors.TryGetValue(doorId, out var candidateDoor) &&
            candidateDoor.HauntSealUntilTick > state.Tick)
            door = candidateDoor;
        _puzzlePanel!.Visible = door is not null;
        if (door is null) return;
        // Seconds left on the seal, rounded up, so a seal with one tick left still shows 1s.
        int seconds = (door.HauntSealUntilTick - state.Tick + rate - 1) / rate;
        bool reading = state.Tick < local.DoorPuzzleReadUntilTick;
        _puzzleTitle!.Text = $"BREAK THE SEAL  ·  {local.DoorPuzzleProgress}/{HauntSealRules.RuneCount}  ·  {seconds}s";
        // Solved runes always show with a check mark, and the rest are revealed only during the
        // read window. With progress 1 after the window, the first entry shows a check and its
        // rune and the others show dashes.
        _puzzlePattern!.Text = string.Join("   ·   ", Enumerable.Range(0, HauntSealRules.RuneCount).Select(index =>
        {
            string rune = HauntSealRules.RuneAt(door, index).ToString().ToUpperInvariant();
            if (index < local.DoorPuzzleProgress) return "✓ " + rune;
            return reading ? rune : "—";
        }));
        _puzzleHelp!.Text = $"[ {KeyCap("slot_1")} ] EYE     [ {KeyCap("slot_2")} ] BELL     [ {KeyCap("slot_3")} ] THORN\n" +
            $"[ {KeyCap("interact")} ] Show runes again   ·   Step away to close";
    }
}

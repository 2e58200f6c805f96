/*
 * Turns local input into simulation commands each tick, builds a small 3D preview scene for the
 * display settings, and drives door contact cues. Door incidents are mapped to a contact kind by
 * QueueDoorContact and parked as a pending cue on the matching door visual. UpdateDoorContactCues
 * promotes that cue to active once the simulation reaches the incident tick, plays its sound,
 * gesture and dust, and drops it if it has gone stale. PresentDoorContactPose then animates the
 * hinge, bolt, strike and knobs from the active cue each frame. ResetDoorContactRound is called
 * from both the queue and update paths, so a new round generation wipes every cue before any
 * comparison is made.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Builds one PlayerCommand for the local actor and either sends it to the online client or
    /// steps the local simulation with it. Nothing happens if there is no simulation or the local
    /// actor is absent from the state.
    /// </summary>
    private void SimulateTick()
    {
        if (_simulation == null || !_simulation.State.Actors.TryGetValue(_localActorId, out var me))
        {
            return;
        }

        // Online, input is sent only while connected and during Hunting or Hiding; otherwise
        // queued inputs and toggles are cleared so they are not sent once play resumes.
        if (_onlineClient is not null && (_onlineClient.Status != OnlineConnectionState.Connected ||
                                          _simulation.State.Phase is not (RoundPhase.Hunting or RoundPhase.Hiding)))
        {
            ClearQueuedInputs(false);
            ResetMatchInputToggles();
            return;
        }

        // Offline diagnostic capture steps the simulation with a null command list and shows the
        // resulting incidents instead of building a command.
        if (DiagnosticCapture && _onlineClient is null && _caseRouteDiagnostic is null)
        {
            IReadOnlyList<WorldIncident> diagnosticIncidents = _simulation.Step(null);
            foreach (WorldIncident incident in diagnosticIncidents)
            {
                ShowIncident(incident);
            }
            return;
        }

        if (_benchmarkRunning)
        {
            UpdateBenchmarkInput(me, _simulation.State);
        }
        bool spectating = IsVoodooSpectating(_simulation.State, me);
        // Most command fields are gated on freeLook: the player must not be spectating, look input
        // must come from a benchmark, a controller or a captured mouse, and neither the session
        // panel nor the ritual intro may be showing.
        bool freeLook = !spectating && (_benchmarkRunning || _usingController || Input.MouseMode == Input.MouseModeEnum.Captured) &&
                        !_sessionPanel.Visible && !RitualIntroActive;
        Vector2 controllerMove = freeLook
            ? Input.GetVector("move_left", "move_right", "move_up", "move_down")
            : Vector2.Zero;
        // The 0.01 squared-length threshold means the stick counts as moving once its length
        // exceeds 0.1.
        var (sprinting, crouching, breathing) = ReadMatchPosture(me, freeLook, controllerMove.LengthSquared() > 0.01f);
        // Yaw 0 gives forward (0,-1) and right (1,0); pushing up gives controllerMove.Y = -1, so
        // move = -forward * -1 = forward.
        System.Numerics.Vector2 forward = new(-MathF.Sin(_yaw), -MathF.Cos(_yaw));
        System.Numerics.Vector2 right = new(MathF.Cos(_yaw), -MathF.Sin(_yaw));
        System.Numerics.Vector2 move = right * controllerMove.X - forward * controllerMove.Y;
        // The move is capped at unit length so it never exceeds full speed.
        if (move.LengthSquared() > 1f)
        {
            move = System.Numerics.Vector2.Normalize(move);
        }
        System.Numerics.Vector2 look = new(-MathF.Sin(_yaw), -MathF.Cos(_yaw));
        // Tools are sent only for Hiders and abilities only for the Haunted; any other team sends
        // null.
        ToolKind? tool = me.Team != Team.Hider ? null : _queuedTool;
        AbilityKind? ability = me.Team != Team.Haunted ? null : _queuedAbility;
        bool wantsPuzzleKey = freeLook && HasPuzzleKeyContext(me);
        // A queued rune is dequeued only when a puzzle key is wanted, so runes queued outside that
        // context stay queued.
        SealRune? puzzleKey = wantsPuzzleKey && _queuedRunes.TryDequeue(out SealRune queuedPuzzleKey)
            ? queuedPuzzleKey
            : null;

        // Offline sequences continue from the actor's last command; online ones come from the
        // prediction counter. Drop overrides throw, pitch is clamped to ±π/2 and sent only with a
        // throw, and a spectator scare is sent only while the session panel is hidden.
        PlayerCommand command = new(
            me.Id,
            _onlineClient is null ? me.LastCommandSequence + 1 : _onlinePrediction.NextSequence(),
            move,
            sprinting,
            _interactQueued,
            tool,
            ability,
            look,
            _flashlightToggleQueued,
            freeLook ? _voiceActivity : 0,
            freeLook && Input.IsActionPressed("whisper"),
            crouching,
            _jumpQueued,
            puzzleKey,
            freeLook && me.Team == Team.Hider && _rattleQueued,
            breathing,
            freeLook && me.Team == Team.Hider && _nightVisionToggleQueued,
            freeLook && me.Team == Team.Hider && _doorSlamQueued,
            freeLook && me.Team == Team.Hider && _throwPropQueued && !_dropPropQueued,
            freeLook && me.Team == Team.Hider && _dropPropQueued,
            _throwPropQueued && !_dropPropQueued ? Math.Clamp(_pitch, -Mathf.Pi * 0.5f, Mathf.Pi * 0.5f) : 0f,
            spectating && !_sessionPanel.Visible ? _queuedSpectatorScare : null,
            freeLook || CanSendQueuedTeamPing(_simulation.State, me) ? _queuedTeamwork : null);
        // A running case-route diagnostic may replace the command built above before it is sent or
        // stepped.
        if (_caseRouteDiagnostic is not null)
        {
            command = DriveCaseRouteDiagnostic(_caseRouteDiagnostic, me, command);
        }

        if (_onlineClient is not null)
        {
            // Online, the flag passed to ClearQueuedInputs is true only when the command was
            // accepted and a puzzle key was wanted this tick.
            bool accepted = SendOnlineCommand(command);
            ClearQueuedInputs(accepted && wantsPuzzleKey);
            return;
        }
        // A benchmark may expand the single local command into a list for several actors.
        IReadOnlyList<PlayerCommand> commands = _benchmarkRunning
            ? BenchmarkCommands(command, _simulation.State)
            : [command];
        var incidents = _simulation.Step(commands);
        ClearQueuedInputs(wantsPuzzleKey);
        foreach (WorldIncident incident in incidents)
        {
            // Each incident is recorded for the benchmark before it is shown.
            RecordBenchmarkIncident(incident);
            ShowIncident(incident);
        }
    }

    /// <summary>
    /// Runs once: a viewport that already exists or a headless display server returns early. The
    /// preview uses its own World3D so its scene is kept separate from the game world.
    /// </summary>
    private void BuildDisplayPreview()
    {
        if (_displayPreviewViewport is not null || DisplayServer.GetName() == "headless")
        {
            return;
        }
        OnlineText(_settingsPanel, "VISIBILITY PREVIEW", new Vector2(554, 326), new Vector2(360, 26), 13);
        _settingsPanel.AddChild(new ColorRect
        {
            Position = new(553, 355),
            Size = new(563, 284),
            Color = new("#595145"),
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        var container = new SubViewportContainer
        {
            Position = new(554, 356),
            Size = new(561, 282),
            Stretch = true,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _settingsPanel.AddChild(container);
        var viewport = new SubViewport { OwnWorld3D = true, Size = new(561, 282), RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled, GuiDisableInput = true };
        container.AddChild(viewport);
        _displayPreviewViewport = viewport;
        _displayPreviewEnvironment = CreateManorEnvironment();
        viewport.AddChild(new WorldEnvironment { Environment = _displayPreviewEnvironment });
        var camera = new Camera3D { Current = true, Fov = 49, Near = 0.04f, Far = 25 };
        viewport.AddChild(camera);
        // The camera sits at eye height 1.62 and looks down the landing toward the back wall.
        camera.LookAtFromPosition(new(0, 1.62f, 3.5f), new(0, 1.2f, -3.15f), Vector3.Up);
        Node3D beam = CreateCarriedBeam(true);
        camera.AddChild(beam);
        var flashlight = new CheckButton { Text = "Preview flashlight", Position = new(930, 319), Size = new(185, 35f), ButtonPressed = true };
        flashlight.AddThemeColorOverride("font_color", new("#c4bba4"));
        flashlight.AddThemeFontSizeOverride("font_size", 14);
        _settingsPanel.AddChild(flashlight);
        // The toggle only shows or hides the beam attached to the preview camera.
        flashlight.Toggled += pressed => beam.Visible = pressed;
        OnlineText(_settingsPanel, "Adjust until the stair edges and door hardware are easy to read.", new(554, 647), new(561, 37), 14);
        // Quality is reapplied whenever the settings or controls panel is shown or hidden.
        _settingsPanel.VisibilityChanged += RefreshDisplayPreviewQuality;
        _controlsPanel.VisibilityChanged += RefreshDisplayPreviewQuality;
        // The first call applies quality and, because the landing is still null, builds it; the
        // second reapplies quality and refreshes the viewport with the landing now present.
        RefreshDisplayPreviewQuality();
        RefreshDisplayPreviewQuality();
    }

    /// <summary>
    /// Reapplies graphics quality to the preview viewport and builds the landing lazily the first
    /// time; later calls stop after refreshing the viewport.
    /// </summary>
    private void RefreshDisplayPreviewQuality()
    {
        if (_displayPreviewViewport is null || _displayPreviewEnvironment is null)
        {
            return;
        }
        ApplyGraphicsQuality(_displayPreviewViewport, _displayPreviewEnvironment);
        UpdatePreviewViewport(_displayPreviewViewport);
        if (_displayPreviewLanding is not null)
        {
            return;
        }
        _displayPreviewLanding = new Node3D { Name = "Landing" };
        _displayPreviewViewport.AddChild(_displayPreviewLanding);
        BuildPreviewLanding(_displayPreviewLanding);
    }

    /// <summary>
    /// Builds a fixed landing from box primitives plus a real door, cabinet and staircase. Plan
    /// positions map to world X and Z, so the door at plan (-2.78,-1.64) sits at world x -2.78, z
    /// -1.64.
    /// </summary>
    private void BuildPreviewLanding(Node3D landing)
    {
        void RoomBox(Vector3 position, Vector3 size, Material material) =>
            AddPrimitive(landing, new BoxMesh { Size = size }, position, material);

        Texture2D woodFloor = LoadMansionSurface("wood_floor_worn");
        StandardMaterial3D beech = StairTimber("#b0a991", woodFloor);
        StandardMaterial3D walnut = StairTimber("#513b2d", woodFloor);
        StandardMaterial3D wallpaper = MakeMaterial(new("#9a9d90"), 0, LoadMansionSurface("decrepit_wallpaper"), 1, 0.94f);
        ConfigureWorldAlignedBoxTexture(wallpaper, 0.28f);
        StandardMaterial3D ceiling = MakeMaterial(new("#262921"), 0, null, 1, 0.94f);
        RoomBox(new(0, -0.12f, -2.6f), new(9.45f, 0.24f, 16), beech);
        RoomBox(new(0, 2.7f, -10.5f), new(9.45f, 5.4f, 0.2f), wallpaper);
        RoomBox(new(0, 4.09f, -8.16f), new(9.45f, 0.22f, 5.2f), beech);
        foreach (float side in new[] { -1f, 1f })
        {
            // Each pass mirrors a side wall, skirting and ceiling strip across x = 0 using side -1
            // and then 1.
            RoomBox(new(side * 4.63f, 2.7f, -2.6f), new(0.23f, 5.4f, 16), wallpaper);
            RoomBox(new(side * 4.47f, 0.16f, -2.6f), new(0.11f, 0.32f, 16), walnut);
            RoomBox(new(side * 3.22f, 3.55f, -2.6f), new(2.94f, 0.18f, 16), ceiling);
        }

        // A real plan door, including its hinge and strike-plate gestures.
        var doorState = new DoorState { Id = 2, Position = new(-2.78f, -1.64f), Orientation = DoorOrientation.Horizontal };
        // Only the hinge and strike nodes are parented to the landing; stops and frame posts are
        // added separately around the same plan position.
        DoorVisual visual = CreateHingedDoor(doorState, woodFloor, false);
        landing.AddChild(visual.Hinge);
        landing.AddChild(visual.Strike);
        AddDoorStops(landing, doorState, woodFloor);
        foreach (float side in new[] { -1f, 1f })
        {
            // Frame posts sit 1.08 either side of the door centre, with the lintel and wall
            // sections added above and beside them.
            RoomBox(new(-2.78f + side * 1.08f, 1.51f, -1.64f), new(0.19f, 3.03f, 0.42f), walnut);
        }
        RoomBox(new(-2.78f, 2.99f, -1.64f), new(2.35f, 0.19f, 0.45f), walnut);
        RoomBox(new(-2.78f, 3.29f, -1.64f), new(2.35f, 0.39f, 0.24f), wallpaper);
        RoomBox(new(-4.24f, 1.73f, -1.64f), new(0.68f, 3.46f, 0.23f), wallpaper);
        // A scanned cabinet and a representative staircase occupy the same landing.
        AddScannedModel(landing, "GothicCabinet_01", new(2.83f, 0, -2.12f), new(1.41f, 2.35f, 0.86f), -0.14f, "HidingCabinet");
        AddStaircaseVisual(landing, new StaircaseState
            { Id = 1, Position = new(0, -3.12f), LowerFloor = 0, UpperFloor = 1 }, woodFloor);
    }

    /// <summary>
    /// Swing side alternates with the parity of Id + Floor: door 2 on floor 0 gives -1, door 3 on
    /// floor 0 gives 1.
    /// </summary>
    private static float HingeDirection(DoorState door) => (door.Id + door.Floor) % 2 != 0 ? 1f : -1f;

    /// <summary>
    /// Returns false only for incidents that are not door contacts. A recognised door incident
    /// returns true even when no door visual is queued, such as when there is no state or the
    /// incident has no floor.
    /// </summary>
    private bool QueueDoorContact(WorldIncident incident)
    {
        var contactKind = incident.Kind switch
        {
            IncidentKind.DoorToggled when incident.Detail == "The door slams shut." => DoorContactKind.Slam,
            IncidentKind.DoorToggled when incident.Detail is "The door creaks open." or "The latch opens quietly." => DoorContactKind.Open,
            IncidentKind.DoorToggled when incident.Detail is "The door groans shut." or "The latch closes quietly." => DoorContactKind.Close,
            IncidentKind.DoorToggled when incident.Detail == "The door eases ajar." => DoorContactKind.CrackOpen,
            IncidentKind.DoorToggled when incident.Detail == "The ajar door eases shut." => DoorContactKind.CrackClose,
            IncidentKind.DoorSecured => incident.Detail == "Barricade" ? DoorContactKind.Barricade : DoorContactKind.Lock,
            IncidentKind.DoorUnlocked => incident.Detail == "Forced" ? DoorContactKind.ForceOpen : DoorContactKind.Unlock,
            _ => (DoorContactKind?)null
        };
        if (contactKind is not { } kind)
        {
            return false;
        }
        GameState? state = _simulation?.State;
        if (state is null || incident.Floor is not { } floor)
        {
            return true;
        }
        // Reset runs before the tick comparisons so a previous round's PlayedThroughTick cannot
        // reject the new round's early ticks.
        ResetDoorContactRound(state.RoundGeneration);
        // Only the first door at the incident's floor and position is considered; the loop breaks
        // after it whether or not a cue was queued.
        foreach (DoorState door in state.House.Doors.Values)
        {
            if (door.Floor != floor || door.Position != incident.Position)
            {
                continue;
            }
            // Incidents at or before the last played tick are already-played replays and are
            // ignored.
            if (!_doorNodes.TryGetValue(door.Id, out DoorVisual? visual) || incident.Tick <= visual.PlayedThroughTick)
            {
                break;
            }
            if (visual.Pending is { } pending && incident.Tick < pending.Incident.Tick)
            {
                // If the replicated queue skips a slower contact, retain the newer,
                // more authoritative state rather than crossing cues backwards.
                break;
            }
            // The wall-clock queue time is kept so UpdateDoorContactCues can drop cues that wait
            // too long.
            visual.Pending = new(incident, kind, Time.GetTicksMsec());
            break;
        }
        return true;
    }

    /// <summary>
    /// Runs per frame with a millisecond timestamp; each door holds at most one pending cue, which
    /// is either dropped as stale or played once the simulation tick reaches it.
    /// </summary>
    private void UpdateDoorContactCues(GameState state, ulong now)
    {
        ResetDoorContactRound(state.RoundGeneration);
        foreach (DoorState door in state.House.Doors.Values)
        {
            if (!_doorNodes.TryGetValue(door.Id, out DoorVisual? visual))
            {
                continue;
            }
            if (visual.Pending is { } pending)
            {
                int tick = pending.Incident.Tick;
                // A stale cue should not play when a frame hitch or host catch-up
                // arrives much later than the authoritative event.
                if (now - pending.QueuedAt > 520 ||
                    state.Tick - tick > Math.Max(2, _simulation.Config.TickRate / 3) ||
                    door.IsSealed || door.HasFallen)
                {
                    visual.Pending = null;
                }
                else if (state.Tick >= tick)
                {
                    // PlayedThroughTick advances even when the cue no longer matches the door, so
                    // that incident is consumed without playing.
                    visual.Pending = null;
                    visual.PlayedThroughTick = tick;
                    if (pending.Matches(door))
                    {
                        visual.Active = pending;
                        visual.ContactAge = 0;
                        // Glide only from the current home/haunt angle. A fast re-contact
                        // cannot teleport a barely-moved door back to neutral.
                        visual.ContactStartAngle = Mathf.Clamp((visual.LastPose?.Rotation.Y ?? 0) / HingeDirection(door), 0, DoorOpenAngle);
                        PlayFirstPersonGesture(pending.Incident);
                        QueueHunterAnimationIncident(pending.Incident);
                        PlayDoorContactSound(state, door, visual, pending);
                        // Only slams raise dust.
                        if (pending.Kind == DoorContactKind.Slam)
                        {
                            StartDoorDust(state, door, visual, tick);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A no-op for the current generation; a new one clears cue state, attack ticks, voices and
    /// dust so nothing from the previous round carries over.
    /// </summary>
    private void ResetDoorContactRound(int generation)
    {
        if (generation == _doorContactRound)
        {
            return;
        }

        _doorContactRound = generation;
        _audibleAttackTicks.Clear();
        foreach (DoorVisual visual in _doorNodes.Values)
        {
            visual.Pending = null;
            visual.Active = null;
            visual.PlayedThroughTick = -1;
        }
        StopSpatialContactVoices();
        foreach (CpuParticles3D burst in _doorDustBursts)
        {
            burst.Emitting = false;
        }
    }

    /// <summary>
    /// Stops every contact voice, detaches its stream and clears the priority list.
    /// </summary>
    private void StopSpatialContactVoices()
    {
        foreach (AudioStreamPlayer3D voice in _doorContactVoices)
        {
            voice.Stop();
            voice.Stream = null;
        }
        _priorityContactVoices.Clear();
    }

    /// <summary>
    /// Per-frame pose: starts from the door's resting angle and latch travel, overlays the active
    /// contact's motion, then writes only the node properties that changed since the last pose.
    /// </summary>
    private void PresentDoorContactPose(DoorState door, DoorVisual visual, float delta)
    {
        float side = HingeDirection(door);
        float targetAngle = door.IsAjar ? 1.0471976f : door.IsOpen ? DoorOpenAngle : 0f;
        float knobCorrection = 0, boltCorrection = 0, strikeOffset = 0;
        float latchTravel = door.IsOpen || door.IsAjar ? 0.053f : 0.014f;
        if (visual.Active is { } contact)
        {
            // Age is read before it is advanced, so the first frame of a contact uses age 0.
            float age = visual.ContactAge;
            visual.ContactAge += delta;
            // The contact ends after DoorContactSeconds or as soon as the door falls, is sealed or
            // no longer matches the cue.
            if (age > DoorContactSeconds || door.HasFallen || door.IsSealed || !contact.Matches(door))
            {
                visual.Active = null;
            }
            else
            {
                // follow is time since the impact moment; inertial is a damped ring that decays by
                // exp(-1.7), about 0.18, after 0.1 s; impact ramps up until the impact moment and
                // fades over the next 0.085 s.
                float time = DoorContactTime(contact);
                float follow = Mathf.Max(0, age - time);
                float inertial = Mathf.Exp(-17 * follow) * Mathf.Sin(follow * 47);
                float impact = SmoothRange(age, 0, time) * (1 - SmoothRange(follow, 0, 0.085f));
                // At peak impact the latch retracts by 0.043, so a closed door's 0.014 becomes
                // -0.029.
                knobCorrection = contact.Heavy ? inertial * 0.39f : impact * 0.44f;
                latchTravel -= impact * 0.043f;
                if (contact.Kind is DoorContactKind.Close or DoorContactKind.CrackClose)
                {
                    // Closing eases from the recorded start angle to rest between half the impact
                    // time and 0.2 s after it.
                    targetAngle = Mathf.Lerp(visual.ContactStartAngle, targetAngle,
                        SmoothRange(age, time * 0.5f, time + 0.2f));
                }
                else if (contact.Opens)
                {
                    // Opening starts from the larger of a fixed minimum and the start angle,
                    // reaches DoorOpenAngle around the impact moment, then rings by the inertial
                    // term.
                    targetAngle = Mathf.Lerp(Mathf.Max(0.37573448f, visual.ContactStartAngle),
                        DoorOpenAngle, SmoothRange(age, time - 0.065f, time + 0.11f)) +
                        inertial * (contact.Heavy ? 0.095f : 0.046f);
                }
                else if (contact.Kind is DoorContactKind.Barricade or DoorContactKind.ForceOpen)
                {
                    // Barricade and forced contacts knock the door from 0.65 back to shut by the
                    // impact moment, with a bounce that never swings negative and a matching
                    // strike-plate jitter.
                    targetAngle = 0.65f * (1 - SmoothRange(age, 0, time)) + MathF.Max(0, inertial) *
                        (contact.Heavy ? 0.092f : 0.023f);
                    strikeOffset = inertial * (contact.Heavy ? 0.019f : 0.0045f);
                }
            }
        }

        ApplySignatureJambMotion(door, ref knobCorrection, ref strikeOffset);
        Vector3 outward = door.Orientation == DoorOrientation.Horizontal ? Vector3.Back : Vector3.Left;
        // A fallen door lies flat, rotated π/2 about X, and ignores its swing and haunted angles.
        Vector3 rotation = new(door.HasFallen ? Mathf.Pi * 0.5f : 0f, door.HasFallen ? 0f : targetAngle * side + HauntedDoorAngle(door, side), 0);
        var latest = visual.LastPose;
        // LastPose is null on the first frame, so every node is written once; afterwards only
        // changed values are applied.
        if (latest?.Rotation != rotation)
        {
            visual.Hinge.Rotation = rotation;
        }
        if (latest?.LatchTravel != latchTravel)
        {
            visual.Bolt.Position = visual.BoltRest + visual.LatchDirection * latchTravel;
        }
        if (latest?.StrikeOffset != strikeOffset)
        {
            visual.Strike.Position = visual.Seat + outward * strikeOffset;
        }
        if (latest?.KnobTurn != knobCorrection)
        {
            foreach (Node3D knob in visual.Knobs)
            {
                knob.Rotation = Vector3.Back * knobCorrection;
            }
        }
        visual.LastPose = new(rotation, latchTravel, knobCorrection, strikeOffset);
    }

    /// <summary>
    /// Silent on a headless server or without a local listener. Force-open carries 25 units; other
    /// contacts take their range from the incident detail, and inaudible propagation plays nothing.
    /// </summary>
    private void PlayDoorContactSound(GameState state, DoorState door, DoorVisual visual, DoorContact contact)
    {
        if (DisplayServer.GetName() == "headless" || !state.Actors.TryGetValue(_localActorId, out ActorState? listener))
        {
            return;
        }
        float maximumRange = contact.Kind == DoorContactKind.ForceOpen
            ? 25f
            : DoorInteractionRules.SoundRange(contact.Incident.Detail);
        var propagation = AcousticRules.Propagation(state.House, listener.Floor, listener.Position,
            door.Floor, door.Position, maximumRange);
        if (!propagation.IsAudible)
        {
            return;
        }
        string bus = AcousticBus(propagation);
        bool quietContact = DoorInteractionRules.IsQuiet(contact.Incident.Detail);
        // Quiet contacts play at 0.93 pitch and 8 dB more loss than the propagated loss.
        float pitch = DoorContactPitch(contact.Incident.Tick) * (quietContact ? 0.93f : 1f);
        float loss = propagation.TotalLossDb + (quietContact ? 8 : 0);
        Vector3 contactPosition = AcousticOrigin(propagation, visual.Seat);
        DoorFoley foley = contact.Kind switch
        {
            DoorContactKind.Open => DoorFoley.Open,
            DoorContactKind.Close => DoorFoley.Close,
            DoorContactKind.Slam or DoorContactKind.ForceOpen => DoorFoley.Slam,
            _ => DoorFoley.Latch
        };
        // Recorded foley is preferred; opens are placed 1.1 above the hinge, others at the seat,
        // with trims of -1 for slam, -5 for close and -7 otherwise.
        if (RecordedDoorContact(foley, contact.Incident.Tick) is { } source)
        {
            var origin = foley == DoorFoley.Open ? AcousticOrigin(propagation, visual.Hinge.Position + Vector3.Up * 1.1f) : contactPosition;
            float trim = foley switch
            {
                DoorFoley.Slam => -1f,
                DoorFoley.Close => -5f,
                _ => -7f
            };
            PlaySpatialContactSound(source, origin, bus, trim - loss, pitch);
            return;
        }

        // Without recorded foley, built-in streams are used; jamb impact and soft catch are
        // created on first use and cached in their fields.
        switch (contact.Kind)
        {
            case DoorContactKind.Slam:
            case DoorContactKind.ForceOpen:
                PlaySpatialContactSound(_doorJambImpact ?? (_doorJambImpact = HorrorAudio.DoorJambImpact()), contactPosition, bus, -3 - loss, pitch);
                break;
            case DoorContactKind.Close:
                PlaySpatialContactSound(_doorSoftCatch ?? (_doorSoftCatch = HorrorAudio.DoorSoftCatch()), contactPosition, bus, -12 - loss, pitch);
                PlaySpatialContactSound(_doorCloseStream, contactPosition, bus, -2 - loss, pitch * 1.16f, 0.43f);
                break;
            case DoorContactKind.Open:
                PlaySpatialContactSound(_doorOpenStream, AcousticOrigin(propagation, visual.Hinge.Position + Vector3.Up * 1.1f), bus, -2 - loss, pitch * 1.07f, 0.125f);
                break;
            default:
                PlaySpatialContactSound(_lockStream, contactPosition, bus, -3 - loss, pitch * 1.03f, 0.4f);
                break;
        }
    }

    /// <summary>
    /// Varies pitch by tick modulo 7 from 0.97 to 1.024; tick 12 gives 12 % 7 = 5, so 0.97 + 0.045
    /// = 1.015.
    /// </summary>
    private static float DoorContactPitch(int tick) => 0.97f + (tick % 7) * 0.009f;

    /// <summary>
    /// Impact time is the base duration divided by the tick's pitch, so higher-pitched contacts
    /// land sooner; an open at tick 9 gives 0.15 / 0.988, about 0.152 s.
    /// </summary>
    private static float DoorContactTime(DoorContact contact) => contact.Kind switch
    {
        DoorContactKind.Open => (contact.Incident.Tick % 3 == 0 ? 0.15f : 0.13f) / DoorContactPitch(contact.Incident.Tick),
        DoorContactKind.Close => (contact.Incident.Tick % 3 == 1 ? 0.275f : 0.25f) / DoorContactPitch(contact.Incident.Tick),
        DoorContactKind.Slam or DoorContactKind.ForceOpen =>
            0.12f / DoorContactPitch(contact.Incident.Tick),
        _ => ((contact.Incident.Tick % 3 == 2 ? 0.06f : 0.078f) / DoorContactPitch(contact.Incident.Tick))
    };
}

/*
 * Handles the matchmaking panel's cancel, close and control state, builds the title menu backdrop
 * and button and heading styles, picks the mission interaction prompt, and builds and updates the
 * 3D mission props. It also holds the motion-smoothing state for poses: local fixed-step poses and
 * a short buffer of remote network snapshots. Matchmaking methods share _matchmakingView and
 * _matchmakingBusy, and route async work through RunMatchmakingAction. PresentMissionWorld calls
 * BuildMissionWorld only when the built props no longer match the mission, then updates the cached
 * nodes each call. SampleFixedMotion and ReconcileLocalMotion keep a per-actor before/after pose
 * pair in _fixedMotion, while BufferRemoteMotion keeps tick-ordered snapshots.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Environment = System.Environment;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// While a verification is pending, only that verification is cancelled and the method returns
    /// at once; otherwise the search cancel goes through RunMatchmakingAction like other
    /// matchmaking work.
    /// </summary>
    private Task CancelMatchmakingOperation()
    {
        if (_matchmakingVerification != null)
        {
            _matchmakingVerification.Cancel();
            return Task.CompletedTask;
        }

        return RunMatchmakingAction(CancelMatchmakingSearch);
    }

    /// <summary>
    /// During verification this only cancels and leaves the panel open. Otherwise any active search
    /// is cancelled before the panels swap, so a closed panel does not leave a live search behind.
    /// </summary>
    private Task CloseMatchmaking()
    {
        if (_matchmakingVerification != null)
        {
            return CancelMatchmakingOperation();
        }

        return RunMatchmakingAction(async token =>
        {
            if (_matchmakingView != null)
            {
                await CancelMatchmakingSearch(token);
            }

            _matchmakingPanel.Hide();
            _onlinePanel.Show();
            _matchmakingEntry.GrabFocus();
        });
    }

    private bool TryCloseMatchmaking(InputEvent input)
    {
        // Escape is ignored while any of the three dropdown popups is open, so the key closes the
        // popup instead of the whole panel.
        if (!_matchmakingPanel.Visible || !input.IsActionPressed("ui_cancel") ||
            _matchmakingPlaylist.GetPopup().Visible || _matchmakingRole.GetPopup().Visible ||
            _matchmakingRegion.GetPopup().Visible)
        {
            return false;
        }

        // The returned task is not awaited; the input is marked handled right away so no other
        // handler also acts on the same cancel press.
        CloseMatchmaking();
        GetViewport().SetInputAsHandled();
        return true;
    }

    /// <summary>
    /// A null view stops status polling. A non-null view restarts the poll timer only if it is
    /// stopped, and moves the playlist dropdown to the item whose id is the view's playlist value.
    /// </summary>
    private void SetMatchmakingView(MatchmakingView? view)
    {
        _matchmakingView = view;
        if (view is null)
        {
            _matchmakingPoll.Stop();
            return;
        }

        if (_matchmakingPoll.IsStopped()) _matchmakingPoll.Start();
        _matchmakingPlaylist.Select(_matchmakingPlaylist.GetItemIndex((int)view.Playlist));
        _matchmakingStatus.Text = MatchmakingStatusText(view);
    }

    private void RefreshMatchmakingControls()
    {
        // arena is true when the Cooperative playlist is selected; in that mode the role is forced
        // to Either, when that item exists (index 0 or more), and the role dropdown is locked.
        var arena = _matchmakingPlaylist.GetSelectedId() is (int)MatchmakingPlaylist.Cooperative;
        var ready = _matchmakingView?.State is MatchmakingState.Matched;
        var searching = _matchmakingView?.State is MatchmakingState.Waiting;
        if (arena && _matchmakingRole.GetItemIndex((int)MatchmakingRole.Either) >= 0)
            _matchmakingRole.Select(_matchmakingRole.GetItemIndex((int)MatchmakingRole.Either));
        // Every selector locks while a request is busy or any view exists, so preferences cannot
        // change during a search or a found match.
        _matchmakingRole.Disabled = arena ||
                                    _matchmakingBusy || _matchmakingView is not null;
        _matchmakingPlaylist.Disabled = _matchmakingBusy || _matchmakingView is not null;
        _matchmakingRegion.Disabled = _matchmakingBusy || _matchmakingView is not null;
        _matchmakingRegion.TooltipText =
            GameText("This preference helps group players on the available relay.");
        _matchmakingDescription.Text = arena
            ? GameText("Escape together with up to four survivors against an AI hunter.")
            : GameText("One player hunts four survivors. A preferred role can help match you with a suitable group.");
        // Matched shows JOIN MATCH and stays clickable; Waiting shows SEARCHING… and is disabled;
        // no view shows SEARCH.
        _matchmakingAction.Text = ready
            ? GameText("JOIN MATCH")
            : searching ? GameText("SEARCHING…") : GameText("SEARCH");
        _matchmakingAction.Disabled = _matchmakingBusy || searching;
        _matchmakingCancel.Visible = _matchmakingView is not null;
        _matchmakingCancel.Disabled = _matchmakingBusy;
        _matchmakingBack.Disabled = _matchmakingBusy;
        RefreshMatchmakingAccountControls();
    }

    private void BuildTitleArtwork()
    {
        // The heading font loads only if the file exists; otherwise _menuHeadingFont stays null
        // and StyleMenuHeading keeps the theme font.
        if (ResourceLoader.Exists("res://assets/fonts/Cinzel.ttf"))
            _menuHeadingFont = ResourceLoader.Load<Font>("res://assets/fonts/Cinzel.ttf", cacheMode: ResourceLoader.CacheMode.Reuse);

        var key = ResourceLoader.Load<Texture2D>(KeyArtworkPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (key is not null)
        {
            _menu.AddChild(new TextureRect
            {
                Position = Vector2.Zero,
                Size = new Vector2(1280, 720),
                Texture = key,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
        }

        // Added after the artwork so it draws on top; the alpha merges the two ramps as
        // 1-(1-left)(1-bottom). At UV (0, 0.5) left is 0.88 and bottom 0, so alpha is 0.88; at (1,
        // 1) it is 0.48; at (0, 1) it is 1-0.12*0.52 = 0.9376. MouseFilter Ignore lets clicks
        // reach the menu controls below.
        _menu.AddChild(new ColorRect
        {
            Size = new Vector2(1280, 720),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = """
                    shader_type canvas_item;
                    render_mode unshaded;
                    void fragment() {
                        float left = 0.88 * (1.0 - smoothstep(0.21, 0.64, UV.x));
                        float bottom = 0.48 * smoothstep(0.66, 1.0, UV.y);
                        COLOR = vec4(0.025, 0.034, 0.037, 1.0 - (1.0 - left) * (1.0 - bottom));
                    }
                    """
                }
            }
        });
    }

    private void StyleMenuHeading(Label label)
    {
        if (_menuHeadingFont is not null) label.AddThemeFontOverride("font", _menuHeadingFont);
        label.AddThemeColorOverride("font_color", new Color("#ebdfbe"));
    }

    private static void AddMenuRule(Control parent, Vector2 position, Vector2 size)
    {
        parent.AddChild(new ColorRect
        {
            Position = position,
            Size = size,
            Color = new Color("#595145"),
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
    }

    /// <summary>
    /// Only the normal, hover and pressed states are overridden; other states keep the theme's
    /// look.
    /// </summary>
    private static void StylePrimaryButton(Button button)
    {
        button.AddThemeFontSizeOverride("font_size", 16);
        button.AddThemeColorOverride("font_color", new Color("#f4e9ce"));
        button.AddThemeStyleboxOverride("normal", HudPanelStyle(new Color("#493928"), new Color("#ae956b")));
        button.AddThemeStyleboxOverride("hover", HudPanelStyle(new Color("#655039"), new Color("#dcc087")));
        button.AddThemeStyleboxOverride("pressed", HudPanelStyle(new Color("#36291f"), new Color("#c2a370")));
    }

    /// <summary>
    /// Returns null unless a mission or an observatory case exists. Priority is: a rescue this
    /// actor is already doing, then a fallen actor to revive, then, with a mission only, key,
    /// locked door and mechanism. With only an observatory case, just the rescue prompts can
    /// appear.
    /// </summary>
    private string? MissionInteractionPrompt(GameState state, ActorState actor, string interact)
    {
        if (state.Mission is null && state.ObservatoryCase is null) return null;
        foreach (var (targetId, rescue) in state.MissionRescues)
        {
            // The first rescue whose rescuer is this actor and whose target still exists wins;
            // entries whose target is gone are skipped.
            if (rescue.RescuerId != actor.Id || !state.Actors.TryGetValue(targetId, out var target)) continue;
            return GameFormat("HELPING {0} · STAY CLOSE", DisplayActorName(target));
        }

        var faller = MissionRules.RescueTarget(state, actor);
        if (faller is not null)
            return GameFormat("{0}  REVIVE {1} · STAY CLOSE", interact, DisplayActorName(faller));

        var mission = state.Mission;
        if (mission is null) return null;

        if (!mission.KeyFound && MissionRules.CanReach(state, actor, mission.Key))
            return GameFormat("{0}  TAKE {1}", interact, GameText(MissionRules.KeyName(state.House.Style)).ToUpperInvariant());

        var lockedDoor = MissionRules.ReachableKeyDoor(state, actor);
        if (lockedDoor is not null)
            return mission.KeyFound ? interact + "  " + GameText("UNLOCK PASSAGE") : GameFormat("LOCKED · {0}", GameText(MissionRules.KeyName(state.House.Style)));

        // ReachableMechanism returns a mechanism index, so a negative value means none is in
        // reach.
        if (MissionRules.ReachableMechanism(state, actor) >= 0)
            return GameFormat("{0}  OPERATE {1}",
                interact, GameText(MissionRules.MechanismName(state.House.Style)).ToUpperInvariant());
        return null;
    }

    private bool IsMissionDoor(int id)
    {
        var mission = _simulation?.State.Mission;
        // False when no simulation or no mission exists; true for both the key door and the
        // shortcut door.
        return mission is not null && (id == mission.KeyDoorId || id == mission.ShortcutDoorId);
    }

    private void PresentMissionWorld(GameState state)
    {
        var mission = state.Mission;
        // With no mission the props stay in the tree but are hidden, so a later mission with the
        // same sites can reuse them.
        if (mission is null)
        {
            if (GodotObject.IsInstanceValid(_missionWorld)) _missionWorld.Hide();
            return;
        }
        // Rebuilds when the node was freed, moved off _houseRoot, or the key, door or mechanism
        // sites changed; otherwise only the state below is refreshed.
        if (!GodotObject.IsInstanceValid(_missionWorld) || _missionWorld.GetParent() != _houseRoot || !SameMissionSites(mission))
            BuildMissionWorld(state, mission);
        _missionWorld.Show();
        _missionKey.Visible = !mission.KeyFound;
        for (var i = 0; i < _missionMechanisms.Count; i++)
        {
            var (actuator, lamp, trainLever) = _missionMechanisms[i];
            var operated = mission.MechanismComplete(i);
            lamp.MaterialOverride = operated ? _missionReadyLamp : _missionIdleLamp;
            // Idle actuators tilt to -0.27 rad; operated ones rotate to 0.42 for the lever or 0.86
            // for the wheel, and the lamp turns to the ready material.
            actuator.Rotation = new Vector3(0f, 0f, operated
                ? trainLever ? 0.86f : 0.42f
                : -0.27f);
        }
        foreach (var (doorId, latch) in _missionLocks)
            latch.Visible = state.House.Doors.TryGetValue(doorId, out var door) && door.IsSealed;
    }

    /// <summary>
    /// False when nothing was built yet, which forces the first build; mechanism sites are compared
    /// in order with SequenceEqual.
    /// </summary>
    private bool SameMissionSites(SurvivalMissionState current) =>
        _builtMission is { } built && built.Key == current.Key && built.KeyDoorId == current.KeyDoorId &&
        built.ShortcutDoorId == current.ShortcutDoorId && _builtMissionSites.SequenceEqual(current.Mechanisms);

    private void BuildMissionWorld(GameState state, SurvivalMissionState mission)
    {
        // The old props are queued for freeing and _missionWorld points at the new node at once;
        // the lists below are cleared so each index matches mission.Mechanisms and
        // MechanismComplete(i).
        if (GodotObject.IsInstanceValid(_missionWorld)) _missionWorld.QueueFree();
        var world = _missionWorld = new Node3D { Name = "MissionObjects" };
        _houseRoot.AddChild(world);
        _builtMission = mission;
        _builtMissionSites = mission.Mechanisms;
        _missionMechanisms.Clear();
        _missionLocks.Clear();
        var iron = MakeMaterial(new Color("#282a29"), roughness: 0.71f, metallic: 0.56f);
        var brass = MakeMaterial(new Color("#a99259"), roughness: 0.68f);
        var wood = MakeMaterial(new Color("#4f3d36"), texture: LoadMansionSurface("wood_floor_worn"), roughness: 0.83f);
        // The lamp materials are made once and reused across rebuilds, because PresentMissionWorld
        // swaps them by reference.
        _missionIdleLamp ??= MakeMaterial(new Color("#683528"), 0.25f, roughness: 0.94f);
        _missionReadyLamp ??= MakeMaterial(new Color("#81b7ac"), 0.85f, roughness: 0.94f);
        var stand = new Node3D { Name = "KeyStand", Position = SpatialPosition(mission.Key.Position, mission.Key.Floor) };
        world.AddChild(stand);
        AddPrimitive(stand, new BoxMesh { Size = new Vector3(0.36f, 0.08f, 0.33f) },
            Vector3.Up * 0.04f, wood);
        foreach (var x in new[] { -0.13f, 0.13f })
            foreach (var z in new[] { -0.12f, 0.12f })
                AddPrimitive(stand, new BoxMesh { Size = new Vector3(0.035f, 0.32f, 0.035f) },
                    new Vector3(x, 0.18f, z), wood);
        // The key is a child of the stand, 0.11 above its base; PresentMissionWorld hides only the
        // key once found, leaving the stand.
        _missionKey = new Node3D { Name = "BrassKey", Position = Vector3.Up * 0.11f, Rotation = new Vector3(0f, 0.4f, 0f) };
        stand.AddChild(_missionKey);
        AddPrimitive(_missionKey, new TorusMesh
        {
            InnerRadius = 0.036f,
            OuterRadius = 0.054f
        }, new Vector3(-0.075f, 0f, 0f), brass);
        AddPrimitive(_missionKey, new BoxMesh { Size = new Vector3(0.19f, 0.018f, 0.025f) },
            new Vector3(0.049f, 0f, 0f), brass);
        AddPrimitive(_missionKey, new BoxMesh { Size = new Vector3(0.034f, 0.018f, 0.081f) },
            new Vector3(0.129f, 0f, 0.029f), brass);

        for (var index = 0; index < mission.Mechanisms.Count; index++)
        {
            var site = mission.Mechanisms[index];
            var station = new Node3D { Name = $"MissionStation{index + 1}", Position = SpatialPosition(site.Position, site.Floor) };
            world.AddChild(station);
            AddPrimitive(station, new BoxMesh { Size = new Vector3(0.33f, 0.15f, 0.36f) },
                Vector3.Up * 0.075f, iron);
            AddPrimitive(station, new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.08f, Height = 0.82f },
                Vector3.Up * 0.51f, iron);
            AddPrimitive(station, new BoxMesh { Size = new Vector3(0.34f, 0.25f, 0.25f) },
                Vector3.Up * 1.01f, iron);
            var actuator = new Node3D { Name = "Actuator", Position = new Vector3(0f, 1.065f, 0.14f) };
            station.AddChild(actuator);
            // Those two house styles get a wheel: a torus turned pi/2 about X plus three spokes at
            // 0, pi/3 and 2pi/3, which read as six arms.
            var trainLever = state.House.Style is HouseStyle.FloodedEstate or HouseStyle.HuntingLodge;
            if (trainLever)
            {
                AddPrimitive(actuator, new TorusMesh { InnerRadius = 0.105f, OuterRadius = 0.148f, Rings = 22, RingSegments = 8 },
                    Vector3.Zero, brass, rotation: Vector3.Right * (float)Math.PI / 2f);
                for (var spoke = 0; spoke < 3; spoke++)
                    AddPrimitive(actuator, new BoxMesh { Size = new Vector3(0.24f, 0.024f, 0.026f) },
                        Vector3.Zero, brass, rotation: Vector3.Back * (spoke * (float)Math.PI / 3f));
            }
            else
            {
            AddPrimitive(actuator, new BoxMesh { Size = new Vector3(0.24f, 0.035f, 0.09f) },
                Vector3.Zero, brass);
            }
            var lamp = AddPrimitive(station, LowPolySphere(0.033f), new Vector3(0f, 0.972f, 0.138f), _missionIdleLamp);
            lamp.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // Tuple order is actuator, lamp and wheel flag, as PresentMissionWorld unpacks it by
            // the same index.
            _missionMechanisms.Add((actuator, lamp, trainLever));
        }

        // Two physical latches sit beside sealed doors.
        foreach (var doorId in new[] { mission.KeyDoorId, mission.ShortcutDoorId })
        {
            // A door id missing from the house gets no latch and no _missionLocks entry.
            if (!state.House.Doors.TryGetValue(doorId, out var door)) continue;
            // The latch sits 1.2 up at the door and turns a quarter turn for horizontal doors; its
            // plates sit 0.105 to each side of the door plane.
            var latch = new Node3D { Name = $"KeyLatch{doorId}", Position = SpatialPosition(door.Position, door.Floor, 1.2f),
                Rotation = new Vector3(0f, door.Orientation == DoorOrientation.Horizontal ? (float)Math.PI / 2f : 0f, 0f) };
            world.AddChild(latch);
            foreach (var side in new[] { -1f, 1f })
            {
                AddPrimitive(latch, new BoxMesh { Size = new Vector3(0.22f, 0.24f, 0.04f) },
                    new Vector3(0.6f, 0f, side * 0.105f), iron);
                AddPrimitive(latch, new BoxMesh { Size = new Vector3(0.094f, 0.12f, 0.051f) },
                    new Vector3(0.6f, 0.015f, side * 0.134f), brass);
            }
            _missionLocks.Add(doorId, latch);
        }
    }

    private void ResetMotionPresentation()
    {
        // Clears local and remote motion and every camera smoothing value, so the next frame
        // starts with no carried offsets.
        _fixedMotion.Clear();
        ResetRemoteMotion();
        _onlineCameraCorrection = Vector3.Zero;
        _cameraEyeHeight = null;
        _cameraHideSpot = null;
        _headBobPhase = _headBobBlend = _strideCameraRoll = 0f;
        _trackedStepHeight = null;
        _doorwayBobScale = 1f;
        _cameraNearDoorway = false;
    }

    private void SampleFixedMotion()
    {
        if (_simulation is null) return;
        // Each fixed step the last After becomes the new Before. After a PoseBreak, or with no
        // stored pose, Before equals current, so nothing is interpolated across a jump.
        foreach (var actor in _simulation.State.Actors.Values)
        {
            // Online, remote actors render from the buffered network snapshots instead.
            if (_onlineClient is not null && actor.Id != _localActorId) continue;
            var current = ReadActorPose(actor);
            var before = _fixedMotion.TryGetValue(actor.Id, out var stored) && !PoseBreak(stored.After, current)
                ? stored.After
                : current;
            _fixedMotion[actor.Id] = new FixedMotion(before, current);
            // Only the local actor sets the doorway flag, using a 1.35 radius around its feet on
            // its floor.
            if (actor.Id == _localActorId)
                _cameraNearDoorway = HouseGeometry.IsNearDoorway(_simulation.State.House,
                    actor.Floor, actor.Position, 1.35f);
        }
    }

    private void ReconcileLocalMotion(ActorState actor, bool reset)
    {
        var current = ReadActorPose(actor);
        // On a reset, a missing entry or a pose break, both poses snap to current and camera
        // correction, eye height and head-bob blend are cleared.
        if (reset || !_fixedMotion.TryGetValue(actor.Id, out var stored) || PoseBreak(stored.After, current))
        {
            _fixedMotion[actor.Id] = new FixedMotion(current, current);
            _onlineCameraCorrection = Vector3.Zero;
            _cameraEyeHeight = null;
            _headBobBlend = 0f;
            return;
        }
        // Fixed simulation owns prediction and wall collision. Render-frame correction only removes a
        // bounded amount of visual extrapolation error.
        var correction = current.Feet - stored.After.Feet;
        // Before shifts by the same correction, so the interpolated segment keeps its shape but
        // ends on the corrected pose; the camera takes the opposite offset so the view does not
        // jump. Example: correction (0.3,0,0) with a stored offset of (-0.6,0,0) gives (-0.9,0,0),
        // capped to length 0.75.
        _fixedMotion[actor.Id] = new FixedMotion(stored.Before with { Feet = stored.Before.Feet + correction }, current);
        _onlineCameraCorrection = (_onlineCameraCorrection - correction).LimitLength(0.75f);
    }

    private void ResetRemoteMotion()
    {
        _remoteMotion.Clear();
        // The remote render clock restarts from the next buffered snapshot.
        _remoteClockStarted = false;
        _remoteRenderTick = 0;
    }

    private void BufferRemoteMotion(GameState snapshot, bool reset)
    {
        // A reset request, or a snapshot older than the newest buffered tick, clears the buffer so
        // ticks stay in rising order.
        if (reset || _remoteMotion.Count > 0 && snapshot.Tick < _remoteMotion[^1].Tick) ResetRemoteMotion();
        if (_remoteMotion.Count == 0) _remoteRenderTick = snapshot.Tick;
        // A repeat of the newest tick replaces it. Otherwise it is appended and the buffer holds
        // at most eight: with ticks 10 to 17 held, tick 18 drops 10.
        if (_remoteMotion.Count > 0 && snapshot.Tick == _remoteMotion[^1].Tick) _remoteMotion[^1] = snapshot;
        else
        {
            if (_remoteMotion.Count == 8) _remoteMotion.RemoveAt(0);
            _remoteMotion.Add(snapshot);
        }
    }
}

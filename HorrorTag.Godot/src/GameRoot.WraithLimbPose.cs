/*
 * Gathers GameRoot helpers: small predicates that filter staircases, rooms, doors, actors, lights
 * and props; menu code for mission columns, the audio mix chooser and the settings preview; a JSON
 * benchmark report writer; creation of an online friends session; and the wraith's limb posing on
 * floors, walls and ceilings. WraithLimbPose is filled in field by field by its caller, then
 * PoseBody and PoseLimbPair run for each side. PoseLimbPair sends every hand and foot through
 * PlaceContact, which plants or swings the GroundContact and snaps points with ProjectOntoSurface.
 * Contact state lives in the GroundContact objects and carries over between frames until
 * ResetContacts clears it.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Networking;
using HorrorTag.Updates;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Declared async void, so callers cannot await it; it hands StartRitualTutorial to the local
    /// match loader as the step to run.
    /// </summary>
    private async void StartLocalRitual()
    {
        await RunLocalMatchLoadingAsync(StartRitualTutorial);
    }

    /// <summary>
    /// Adds a fixed-width vertical column to the row, headed by a 26-pixel-tall label, and returns
    /// it so the caller can stack that mission field's controls under the label.
    /// </summary>
    private static Control AddMissionColumn(HBoxContainer missionFields, string label, float width)
    {
        VBoxContainer column = new VBoxContainer { CustomMinimumSize = new Vector2(width, 0f) };
        column.AddThemeConstantOverride("separation", 8);
        missionFields.AddChild(column);
        OnlineText(column, label, Vector2.Zero, Vector2.Zero, 15).CustomMinimumSize = new Vector2(0f, 26f);
        return column;
    }

    /// <summary>
    /// A stair arrives at the floor it leads up to: a stair with UpperFloor 2 arrives at floor 2
    /// only.
    /// </summary>
    private static bool StairArrivesAt(StaircaseState stair, int floor)
    {
        return stair.UpperFloor == floor;
    }

    /// <summary>
    /// A stair leaves from its lower floor only.
    /// </summary>
    private static bool StairLeavesFrom(StaircaseState stair, int floor)
    {
        return stair.LowerFloor == floor;
    }

    /// <summary>
    /// Service stairs get a wider sign, 2.14 against 1.72; when no paint anchor fits that width on
    /// the floor, no sign is added.
    /// </summary>
    private void AddStairSign(bool service, HouseState house, StaircaseState stair, string section, int floor, int destination, string side, string arrow)
    {
        float width = service ? 2.14f : 1.72f;
        if (FindStairPaintAnchor(house, stair, floor, width) is not { } anchor)
        {
            return;
        }

        // The node name joins stair id and side so each side of a stair gets its own sign; the
        // number 113 + stair.Id * 2 + floor is 120 for stair 3 on floor 1, and the label is a
        // lambda, so AddPaintedWayfinding decides when the text is built.
        AddPaintedWayfinding(
            $"StairSign{stair.Id}{side}",
            "",
            SpatialPosition(anchor.Item1, floor, 2.12f),
            new Vector3(anchor.Item2.X, 0f, anchor.Item2.Y),
            width,
            113 + stair.Id * 2 + floor,
            () => arrow + "  " + GameText(section) + ManorFloorName(destination),
            null);
    }

    private void OnAudioMixPresetSelected(OptionButton chooser, long index)
    {
        // The item index is turned into the item id before the cast, so the preset does not depend
        // on the order of entries.
        AudioMixPreset preset = (AudioMixPreset)chooser.GetItemId((int)index);
        DescribeAudioMixChooser(chooser);
        ApplyAudioMixPreset(preset);
        using (ConfigFile settings = new ConfigFile())
        {
            // The load result is not checked; with no settings file the config starts empty and
            // the save writes just this key.
            settings.Load("user://settings.cfg");
            settings.SetValue("audio", AudioMixPresetKey, preset.ToString());
            if (settings.Save("user://settings.cfg") != Error.Ok)
            {
                GD.PushWarning("The audio mix preset could not be saved.");
            }
        }
    }

    private static void DescribeAudioMixChooser(OptionButton chooser)
    {
        // Shows the selected entry's tooltip, run through GameText, on the chooser itself.
        chooser.TooltipText = GameText(chooser.GetItemTooltip(chooser.Selected));
    }

    /// <summary>
    /// Holds what one benchmark run has gathered so WriteReport can serialize it at any point,
    /// either as an interim snapshot or as the final report.
    /// </summary>
    private sealed class BenchmarkReportContext
    {
        public GameRoot Owner;
        public int LostFocus;
        public List<BenchmarkPass> Passes;
        public Window BenchmarkWindow;
        public Vector2I MeasuredBacking;
        public GraphicsQuality SelectedQuality;
        public bool Quick;
        public bool Showcase;
        public bool Headless;
        public bool Gate;
        public BenchmarkScenario[] Scenarios;
        public List<string> GateIssues;
        public string ReportPath;

        internal void CountLostFocus()
        {
            LostFocus++;
        }

        internal bool IsCleanPass(BenchmarkPass pass)
        {
            // A pass counts as clean only outside headless mode, with its workload verified and
            // every sample taken while the window had focus.
            return !Headless && pass.WorkloadVerified && pass.Samples == pass.FocusedSamples;
        }

        internal void WriteReport(bool interim = false)
        {
            // The launch gate can pass only in a final report, with one pass for each scenario and
            // no gate issues. RepeatedHitches takes clean passes, keeps events whose own or next
            // frame went over 50 ms, and removes duplicates per repetition. It groups them by
            // scenario, cap and kind, and keeps a group found in two or more repetitions. Hitches
            // of one kind in repetitions 1, 1 and 3 give Repetitions = 2.
            var report = new
            {
                Version = typeof(GameRoot).Assembly.GetName().Version?.ToString(),
                Build = ReadDesktopBuildIdentity(),
                TitleReadyMs = Owner._benchmarkTitleReadyMs,
                FirstLoadMs = Passes.Count != 0 ? (double?)Passes[0].LoadMs : null,
                Os = OS.GetName(),
                Processor = OS.GetProcessorName(),
                Adapter = RenderingServer.GetVideoAdapterName(),
                Renderer = RenderingServer.GetCurrentRenderingMethod(),
                WindowWidth = BenchmarkWindow.Size.X,
                WindowHeight = BenchmarkWindow.Size.Y,
                BackingWidth = MeasuredBacking.X,
                BackingHeight = MeasuredBacking.Y,
                Scaling3DScale = Owner.GetViewport().Scaling3DScale,
                ContentScale = BenchmarkWindow.ContentScaleFactor,
                SchemaVersion = 3,
                Quality = SelectedQuality.ToString(),
                Quick,
                Showcase,
                Headless,
                LaunchGate = Gate
                    ? new
                    {
                        Passed = !interim && Passes.Count == Scenarios.Length && GateIssues.Count == 0,
                        CompletedPasses = Passes.Count,
                        ExpectedPasses = Scenarios.Length,
                        FrameBudgetMs = LaunchBenchmarkFrameBudgetMs,
                        BackingWidth = LaunchBenchmarkBacking.X,
                        BackingHeight = LaunchBenchmarkBacking.Y,
                        Issues = GateIssues.ToArray(),
                    }
                    : null,
                Passes,
                RepeatedHitches = Passes
                    .Where(IsCleanPass)
                    .SelectMany(pass => pass.Events
                        .Where(item => Math.Max(item.FrameMs, item.NextFrameMs) > 50d)
                        .Select(item => new { pass.Scenario, pass.Capped, item.Kind, pass.Repetition }))
                    .Distinct()
                    .GroupBy(item => new { item.Scenario, item.Capped, item.Kind })
                    .Where(group => group.Count() >= 2)
                    .Select(group => new { group.Key.Scenario, group.Key.Capped, group.Key.Kind, Repetitions = group.Count() })
                    .ToArray(),
            };

            // Every call overwrites the same report path, so the last write, interim or final, is
            // what remains on disk.
            File.WriteAllText(ReportPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            if (!interim)
            {
                // Only the final report prints this marker line with the report path.
                GD.Print("HAUNTED_BENCHMARK_REPORT " + ReportPath);
            }
        }
    }

    private static bool IsOtherHider(ActorState actor, ActorState hider)
    {
        // Matches hiders other than the given one, by id.
        return actor.Team == Team.Hider && actor.Id != hider.Id;
    }

    private static bool IsObservatoryStair(StaircaseState stair, bool observatory)
    {
        // The observatory stair starts on floor 1; any other lookup wants the stair starting on
        // floor 0.
        return stair.LowerFloor == (observatory ? 1 : 0);
    }

    private static bool MatchesRoomName(MansionRoom room, string roomName)
    {
        // Substring match ignoring case; guest landings never match, even when their name contains
        // the text.
        return room.Name.Contains(roomName, StringComparison.OrdinalIgnoreCase) && room.Kind != MansionRoomKind.GuestLanding;
    }

    private static bool IsOpenDoorOnFloor(DoorState candidate, ActorState actor)
    {
        // A usable door is on the actor's floor and is neither sealed nor fallen.
        return candidate.Floor == actor.Floor && !candidate.IsSealed && !candidate.HasFallen;
    }

    private bool IsSearchableShelter(HideSpotState shelter)
    {
        // Only shelters of kind Behind can be searchable, and only when the house rules find a
        // start point for searching them.
        if (shelter.Kind == HideSpotKind.Behind)
        {
            return LivingHouseRules.FindShelterSearchStart(_simulation.State.House, shelter).HasValue;
        }
        return false;
    }

    private static bool IsOtherActor(ActorState other, ActorState actor)
    {
        return other.Id != actor.Id;
    }

    private static bool IsPoweredGroundLight(HouseState house, HouseLightState light)
    {
        // The light must be on the ground floor and powered, and the point offset by (0.95, 0.4)
        // from it must not be blocked.
        if (light.Floor == 0 && !FuseCircuitRules.IsUnpowered(house, light))
        {
            return !HidingRules.IsPositionBlocked(house, light.Floor, light.Position + new System.Numerics.Vector2(0.95f, 0.4f), null, false);
        }
        return false;
    }

    private static void SetPreviewBeam(SpotLight3D beam, bool enabled)
    {
        beam.Visible = enabled;
    }

    private void UpdatePreviewViewport(SubViewport viewport)
    {
        // The preview renders only while the settings panel is open and the controls panel is not
        // covering it; otherwise its updates stop.
        viewport.RenderTargetUpdateMode = _settingsPanel.Visible && !_controlsPanel.Visible
            ? SubViewport.UpdateMode.WhenVisible
            : SubViewport.UpdateMode.Disabled;
    }

    private static bool IsSealRoom(MansionRoom room, EscapeSeal seal)
    {
        return room.Id == seal.RoomId;
    }

    private static void ReleaseSoundStream(AudioStreamPlayer3D sound)
    {
        sound.Stream = null;
    }

    private async Task CreateFriendsSessionAsync(CaseChallenge challenge, MatchMode mode)
    {
        // Without a challenge, the typed friends name becomes the online name; a challenge keeps
        // the current online name.
        if (challenge == null)
        {
            _onlineName.Text = _friendsName.Text.Trim();
        }

        // The version check runs before anything is created, with the same cancellation token as
        // the create call.
        await LobbyApi.CheckVersionAsync(_onlineUiStop.Token);

        AiDifficulty difficulty = challenge?.Difficulty ?? (AiDifficulty)_friendsDifficulty.GetSelectedId();
        // A challenge fixes the style. Case mode resolves the chosen map randomly here,
        // while other modes pass the choice through as it stands.
        HouseStyle? style = challenge != null
            ? challenge.Style
            : mode == MatchMode.Case
                ? MatchSelection.ResolveMap(MapChoice(_friendsMap), Random.Shared)
                : MapChoice(_friendsMap);

        OnlineTicket ticket = await LobbyApi.CreateAsync(
            new OnlineCreateRequest(
                "Friends Night",
                _onlineName.Text,
                true,
                8,
                3,
                2,
                difficulty,
                1f,
                mode,
                true,
                style,
                mode != MatchMode.Case && _dailyChallenge.ButtonPressed,
                false,
                challenge?.Id,
                false,
                false),
            _onlineUiStop.Token);

        await EnterOnlineSession(ticket, null);
    }

    /// <summary>
    /// Per-frame posing data for the wraith rig, filled in by the caller before PoseBody and
    /// PoseLimbPair run.
    /// </summary>
    private sealed class WraithLimbPose
    {
        public GameRoot Owner;
        public WraithSurfaceRig Surface;
        public bool Moving;
        public bool Reset;
        public ActorState Actor;
        public float ContactGait;
        public Basis RenderedBasis;
        public Vector3 Support;
        public HunterAnimationRig Rig;
        public Quaternion DesiredRotation;
        public Vector3 ContactOrigin;
        public Basis SurfaceBasis;
        public float Scale;
        public Vector3 TangentTravel;
        public Vector3 Direction;
        public bool Ceiling;
        public HouseState World;
        public Vector3 Anchor;
        public HouseWall? Wall;
        public Vector3 Normal;
        public HunterReach LeftHand;
        public HunterReach RightHand;
        public HunterFoot LeftFoot;
        public HunterFoot RightFoot;

        internal void PoseLimbPair(HunterReach hand, HunterFoot foot, float side)
        {
            // Each side's hand and foot are half a cycle apart, so the left hand steps with the
            // right foot and the right hand with the left foot.
            float handCycle = Surface.Cycle + (side < 0f ? 0f : 0.5f);
            float footCycle = Surface.Cycle + (side < 0f ? 0.5f : 0f);
            // Read before PlaceContact changes it: a swing that ends this frame, while moving and
            // not resetting, counts as a touchdown and is presented.
            bool wasSwinging = hand.Contact.Swinging;
            Vector3 handTarget = PlaceContact(hand.Contact, new Vector3(side * 0.36f, 0.038f, -0.58f), handCycle, Moving, 0.11f);
            if (!Reset && Moving && wasSwinging && !hand.Contact.Swinging)
            {
                Owner.PresentWraithSurfaceContact(Actor, Surface, handTarget, side);
            }

            Vector3 footTarget = PlaceContact(foot.Contact, new Vector3(side * 0.29f, 0.048f, 0.58f), footCycle, Moving, 0.095f);
            hand.Shoulder.Position = new Vector3(side * 0.216f, 0.56f, -0.29f + side * ContactGait * 0.045f);
            foot.Hip.Position = new Vector3(side * 0.16f, 0.43f, 0.19f - side * ContactGait * 0.034f);

            // Grip is 1 when the rendered up axis lines up with Support and falls to 0 at 1.48
            // rad; at 0.74 rad it is 0.5. Low grip pulls targets back toward a rest pose held by
            // the rig root.
            float grip = Math.Clamp(1f - RenderedBasis.Y.AngleTo(Support) / 1.48f, 0f, 1f);
            handTarget = Rig.Root.ToGlobal(new Vector3(side * 0.39f, 0.055f, -0.52f)).Lerp(handTarget, grip);
            footTarget = Rig.Root.ToGlobal(new Vector3(side * 0.26f, 0.06f, 0.55f)).Lerp(footTarget, grip);

            SolveHunterLimb(Rig.Root, hand.Shoulder, handTarget, hand.UpperLength, hand.LowerLength, new Vector3(side * 0.7f, 0.26f, 0.6f), out Quaternion shoulder, out Quaternion elbow);
            hand.Shoulder.Quaternion = shoulder;
            // The solver's elbow rotation is put relative to the shoulder's rotation before being
            // stored on the elbow.
            hand.Elbow.Quaternion = shoulder.Inverse() * elbow;

            Quaternion surfaceRotation = Surface.Rotation.Slerp(DesiredRotation, grip);
            // The palm tilts 1.04 rad about the right axis while swinging and 1.52 rad while
            // planted.
            Quaternion palm = surfaceRotation * new Quaternion(Vector3.Right, hand.Contact.Swinging ? 1.04f : 1.52f);
            hand.Hand.Quaternion = elbow.Inverse() * Surface.Rotation.Inverse() * palm;

            // The thigh length is a fixed 0.46; only the shin uses the shared HunterShinLength.
            SolveHunterLimb(Rig.Root, foot.Hip, footTarget, 0.46f, HunterShinLength, new Vector3(side * 0.65f, 0.36f, -0.59f), out Quaternion hip, out Quaternion knee);
            foot.Hip.Quaternion = hip;
            foot.Knee.Quaternion = hip.Inverse() * knee;
            foot.Ankle.Quaternion = knee.Inverse() * Surface.Rotation.Inverse() * surfaceRotation;
        }

        internal Vector3 PlaceContact(GroundContact contact, Vector3 nominal, float cycle, bool isMoving, float lift)
        {
            // The nominal offset is scaled, turned into the surface frame and moved to the contact
            // origin; phase is the fractional cycle, so 2.3 gives 0.3.
            Vector3 nominalPoint = ContactOrigin + SurfaceBasis * (nominal * Scale);
            float phase = cycle - MathF.Floor(cycle);

            // Re-plants at the nominal point when the contact is not ready yet, or when idle with
            // the plant more than 0.57 away (0.3249 is 0.57 squared).
            if (!contact.Ready || (!isMoving && contact.Plant.DistanceSquaredTo(nominalPoint) > 0.3249f))
            {
                contact.Ready = true;
                contact.Target = contact.Plant = ProjectOntoSurface(nominalPoint, nominal.Y * Scale);
            }

            // Stance phase, or standing still, holds the plant; a contact that stops in mid-swing
            // is snapped to the surface where it hangs.
            if (!isMoving || phase < LimbStance)
            {
                if (!isMoving && contact.Swinging)
                {
                    contact.Plant = ProjectOntoSurface(contact.Target, nominal.Y * Scale);
                }
                contact.Target = contact.Plant;
                contact.Swinging = false;
                return contact.Target;
            }

            // On the first swing frame the start point is recorded and the next plant is chosen
            // ahead, along the tangent travel when it is not near zero, otherwise along Direction.
            if (!contact.Swinging)
            {
                contact.Swinging = true;
                contact.SwingStart = contact.Target;
                Vector3 heading = TangentTravel.LengthSquared() > 1.6e-06f ? TangentTravel.Normalized() : Direction;
                contact.Plant = ProjectOntoSurface(nominalPoint + heading * WraithSurfaceStride * 0.72f, nominal.Y * Scale);
            }

            // Swing runs from 0 to 1 over the rest of the cycle. Halfway it is 0.5, the position
            // is eased between start and plant, and the lift along Support peaks at the full lift
            // value.
            float swing = (phase - LimbStance) / (1f - LimbStance);
            contact.Target = contact.SwingStart.Lerp(contact.Plant, SmoothRange(swing, 0f, 1f)) + Support * (MathF.Sin(swing * MathF.PI) * lift);
            return contact.Target;
        }

        internal Vector3 ProjectOntoSurface(Vector3 requested, float clearance)
        {
            // Ceiling contacts are kept inside the actor's room, inset by 0.34, and held 3.46
            // above the floor base minus clearance. Wall contacts are placed on the wall face.
            // With no wall the point is returned unchanged.
            float floorBase = Actor.Floor * FloorHeight;
            if (Ceiling)
            {
                System.Numerics.Vector2 point = new System.Numerics.Vector2(requested.X, requested.Z);
                MansionRoom room = HouseGeometry.FindRoom(World, Actor.Floor, Actor.Position);
                if (room != null)
                {
                    System.Numerics.Vector2 half = room.Size * 0.5f - new System.Numerics.Vector2(0.34f);
                    point = System.Numerics.Vector2.Clamp(point, room.Center - half, room.Center + half);
                }

                // A ceiling point within 0.035 of a stair cutout falls back to the anchor, so a
                // hand does not grip the opening.
                foreach (StaircaseState stair in World.Staircases.Values.Where(IsStairBelowCeiling))
                {
                    System.Numerics.Vector2 gap = System.Numerics.Vector2.Abs(point - stair.Position) - stair.CutoutHalfExtents;
                    if (gap.X < 0.035f && gap.Y < 0.035f)
                    {
                        point = new System.Numerics.Vector2(Anchor.X, Anchor.Z);
                    }
                }

                return new Vector3(point.X, floorBase + 3.46f - clearance, point.Y);
            }

            if (Wall is not { } wall)
            {
                return requested;
            }

            Vector3 along = Vector3.Up.Cross(Normal);
            Vector3 center = SpatialPosition(wall.Center, wall.Floor, 0f);
            // A normal with X equal to 0 faces along Z, so the wall runs along X and its X extent
            // is its length.
            float halfLength = Normal.X == 0f ? wall.HalfExtents.X : wall.HalfExtents.Y;
            float halfDepth = Normal.X == 0f ? wall.HalfExtents.Y : wall.HalfExtents.X;
            float height = Math.Clamp(requested.Y - floorBase, 0.07f, 3.41f);
            // The gap grows near the floor and the top: height 0.1 gives 0.04, height 0.5 gives
            // 0.0175, height 3.35 gives 0.06.
            float trim = height < 0.26f ? 0.04f : height > 0.175f && height < 1.225f ? 0.0175f : height > 3.31f ? 0.06f : 0f;
            // The point stays at least 0.065 from either end of the wall.
            float offset = Math.Clamp((requested - center).Dot(along), -halfLength + 0.065f, halfLength - 0.065f);
            return center + along * offset + Vector3.Up * height + Normal * (halfDepth + trim + clearance);
        }

        /// <summary>
        /// Picks stairs that start on the actor's floor, the ones whose cutouts ProjectOntoSurface
        /// keeps ceiling contacts away from.
        /// </summary>
        internal bool IsStairBelowCeiling(StaircaseState stair)
        {
            return stair.LowerFloor == Actor.Floor;
        }

        internal void PoseBody(float bodyHeight, float headHeight, float look, float lean)
        {
            Rig.Body.Position = new Vector3(0f, bodyHeight, 0.18f);
            Rig.Body.Rotation = new Vector3(-1.12f, 0f, lean);
            Rig.Head.Position = new Vector3(0f, headHeight, -0.55f);
            // The head takes a fifth of the tracking yaw and rolls against the body lean by 80
            // percent; the coat, when present, follows the body.
            Rig.Head.Rotation = new Vector3(look, Rig.TrackingYaw * 0.2f, -lean * 0.8f);
            Node3D coat = Rig.Coat;
            if (coat != null)
            {
                coat.Position = new Vector3(0f, bodyHeight - 0.015f, 0.58f);
                coat.Rotation = new Vector3(-0.97f, 0f, lean);
            }
        }

        internal void ResetContacts()
        {
            // Clearing Ready makes each next PlaceContact re-plant that limb at its nominal spot.
            LeftHand.Contact.Ready = RightHand.Contact.Ready = false;
            LeftFoot.Contact.Ready = RightFoot.Contact.Ready = false;
        }
    }

    private static bool IsRattledProp(HouseProp prop, RattledFixture fixture)
    {
        // Props and rattled fixtures are paired by equal id.
        return prop.Id == fixture.Id;
    }
}

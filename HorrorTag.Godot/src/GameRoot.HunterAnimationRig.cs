/*
 * Holds the per-actor animation state for the Godot scene. HunterAnimationRig looks up named child
 * nodes under a model root, records their rest rotations and positions, and keeps settable
 * sampling state such as speed, blends, yaws and countdowns. WraithSurfaceRig,
 * FixtureRattleVisual, VeilVisual, ScareStyle and WarmedAttack hold data and carry no update logic
 * here. HunterRadarDial draws a dial with a direction pointer. Rest values are read from the
 * nodes' transforms when the rig is built, so a model should be in its rest pose at that moment.
 */
using Godot;
using System.Collections.Generic;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private sealed class HunterAnimationRig
    {
        /// <summary>
        /// Starts at -1, which no tick counted up from zero can match, so it reads as "no capture
        /// recorded yet"; ResetSample leaves it untouched.
        /// </summary>
        public int LastCaptureTick { get; set; } = -1;

        /// <summary>
        /// Every lookup uses GetNodeOrNull, so a model missing any child still builds a rig with
        /// that member null and its rest values at zero.
        /// </summary>
        public HunterAnimationRig(Node3D root, ActorState actor, float baseHeight, int tick, bool forceBootContacts = false)
        {
            Root = root;
            Head = root.GetNodeOrNull<Node3D>("Head");
            Body = root.GetNodeOrNull<Node3D>("Body");
            Arms = root.GetNodeOrNull<Node3D>("Arms");
            LeftArm = root.GetNodeOrNull<Node3D>("LeftArm");
            RightArm = root.GetNodeOrNull<Node3D>("RightArm");
            LeftLeg = root.GetNodeOrNull<Node3D>("LeftLeg");
            RightLeg = root.GetNodeOrNull<Node3D>("RightLeg");
            // The feet and reaches are built from the leg and arm nodes, so these lines must stay
            // after those lookups or they would receive null.
            LeftFoot = HunterFoot.Create(LeftLeg);
            RightFoot = HunterFoot.Create(RightLeg);
            LeftReach = HunterReach.Create(LeftArm);
            RightReach = HunterReach.Create(RightArm);
            Coat = root.GetNodeOrNull<Node3D>("Coat");
            // These rest positions sit beside the rest rotations captured below, so code that
            // offsets or rotates a part can return it to its exact starting transform.
            BodyPositionRest = Body?.Position ?? Vector3.Zero;
            HeadPositionRest = Head?.Position ?? Vector3.Zero;
            CoatPositionRest = Coat?.Position ?? Vector3.Zero;
            // True for every hider, for Wraith and Caretaker hunters, or when the caller forces
            // it; any other hunter archetype gets false unless forced.
            PlaysBootContacts = forceBootContacts
                || actor.Team == Team.Hider
                || actor.HunterArchetype == HunterArchetype.Wraith
                || actor.HunterArchetype == HunterArchetype.Caretaker;
            Keys = root.GetNodeOrNull<Node3D>("Keys");
            FloorGlow = root.GetNodeOrNull<Node3D>("FloorGlow");
            GlowLight = root.GetNodeOrNull<OmniLight3D>("GlowLight");
            // The path resolves the light beneath the Head child, and LanternGlow is searched only
            // under Lantern, so a missing lantern leaves both null.
            FaceLight = root.GetNodeOrNull<OmniLight3D>("Head/FaceLight");
            Lantern = root.GetNodeOrNull<Node3D>("LeftArm/Lantern");
            LanternGlow = Lantern?.GetNodeOrNull<OmniLight3D>("Glow");
            HeadRest = Rest(Head);
            BodyRest = Rest(Body);
            ArmsRest = Rest(Arms);
            LeftArmRest = Rest(LeftArm);
            RightArmRest = Rest(RightArm);
            LeftLegRest = Rest(LeftLeg);
            RightLegRest = Rest(RightLeg);
            KeysRest = Rest(Keys);
            // Each array has a fixed length with null slots for missing nodes, and the rest arrays
            // line up with it index for index.
            Tendrils = ResolveNodes(root, "Tendril", 7);
            TendrilRests = ResolveRotations(Tendrils);
            Fragments = ResolveNodes(root, "Fragment", 4);
            FragmentPositionRests = ResolvePositions(Fragments);
            FragmentRotationRests = ResolveRotations(Fragments);
            Debris = ResolveNodes(root, "Debris", 7);
            // Takes the low 8 bits of the id's hash and scales them, giving 0 to 7.905; a masked
            // value of 100, for example, yields 3.1.
            Seed = (actor.Id.GetHashCode() & 255) * 0.031f;
            // The lowest hash bit picks the side: an even hash gives -1 and an odd hash gives 1.
            PeekSide = (actor.Id.GetHashCode() & 1) == 0 ? -1f : 1f;
            // Seeds the sampling fields from the actor's current position, height and tick rather
            // than leaving them at their defaults.
            ResetSample(actor, baseHeight, tick);
        }

        public Node3D Root { get; }
        public Node3D Head { get; }
        public Node3D Body { get; }
        public Node3D Arms { get; }
        public Node3D LeftArm { get; }
        public Node3D RightArm { get; }
        public Node3D LeftLeg { get; }
        public Node3D RightLeg { get; }
        public HunterFoot LeftFoot { get; }
        public HunterFoot RightFoot { get; }
        public HunterReach LeftReach { get; }
        public HunterReach RightReach { get; }
        public Node3D Coat { get; }
        public Vector3 BodyPositionRest { get; }
        public Vector3 HeadPositionRest { get; }
        public Vector3 CoatPositionRest { get; }
        public bool PlaysBootContacts { get; }
        public Node3D Keys { get; }
        public Node3D FloorGlow { get; }
        public OmniLight3D GlowLight { get; }
        public OmniLight3D FaceLight { get; }
        public Node3D Lantern { get; }
        public OmniLight3D LanternGlow { get; }
        public Node3D[] Tendrils { get; }
        public Vector3[] TendrilRests { get; }
        public Node3D[] Fragments { get; }
        public Vector3[] FragmentPositionRests { get; }
        public Vector3[] FragmentRotationRests { get; }
        public Node3D[] Debris { get; }
        public Vector3 HeadRest { get; }
        public Vector3 BodyRest { get; }
        public Vector3 ArmsRest { get; }
        public Vector3 LeftArmRest { get; }
        public Vector3 RightArmRest { get; }
        public Vector3 LeftLegRest { get; }
        public Vector3 RightLegRest { get; }
        public Vector3 KeysRest { get; }
        public float Seed { get; }
        public float PeekSide { get; }
        public System.Numerics.Vector2 LastPosition { get; set; }
        public int LastTick { get; set; }
        public float LastBaseHeight { get; set; }
        public bool WasAirborne { get; set; }
        public float SmoothedSpeed { get; set; }
        public float MeasuredSpeed { get; set; }
        public float BrakeRemaining { get; set; }
        public Vector3 LastRenderFeet { get; set; }
        public bool HasRenderSample { get; set; }
        public float BodyYaw { get; set; }
        public float TurnLean { get; set; }
        public float GaitCycle { get; set; }
        public float CrawlBlend { get; set; }
        public CrawlPhase Crawl { get; set; }
        public float CrawlPhaseAge { get; set; }
        public float BraceBlend { get; set; }
        public float WalkOnStairsBlend { get; set; }
        public int FootContactSequence { get; set; }
        public Vector3 FootContactPosition { get; set; }
        public float LocomotionPhase { get; set; }
        public float AmbientTime { get; set; }
        public WraithSurfaceRig WraithSurface { get; set; }
        public float StairPitch { get; set; }
        public float TargetStairPitch { get; set; }
        public float PeekBlend { get; set; }
        public float InspectionBlend { get; set; }
        public float ListeningBlend { get; set; }
        public float TrackingYaw { get; set; }
        public float InspectionYaw { get; set; }
        public float InvestigationYaw { get; set; }
        public bool NearDoorway { get; set; }
        public bool NearInspectableSpot { get; set; }
        public bool HasInvestigationLook { get; set; }
        public float TagReactionRemaining { get; set; }
        public HunterCapture? Capture { get; set; }
        public float VeilWindupRemaining { get; set; }
        public float InspectionReactionRemaining { get; set; }
        public System.Numerics.Vector2? InspectionPoint { get; set; }
        public int InspectionFloor { get; set; }
        public float ListeningReactionRemaining { get; set; }
        public float FloorTransitionRemaining { get; set; }
        public float DoorReachRemaining { get; set; }

        /// <summary>
        /// Restarts motion sampling from the actor's present state. It clears the speeds, the brake
        /// timer, the crawl phase and age, the crawl, brace and stairs blends, and the stair-pitch
        /// target. Yaws, gait cycle, StairPitch and the reaction timers keep their values.
        /// </summary>
        public void ResetSample(ActorState actor, float baseHeight, int tick)
        {
            LastPosition = actor.Position;
            LastBaseHeight = baseHeight;
            // The actor counts as airborne while in a fall sequence or when its vertical position
            // is more than 0.025 above zero.
            WasAirborne = actor.IsInFallSequence || actor.VerticalPosition > 0.025f;
            LastTick = tick;
            SmoothedSpeed = 0f;
            MeasuredSpeed = 0f;
            BrakeRemaining = 0f;
            Crawl = CrawlPhase.Standing;
            CrawlPhaseAge = 0f;
            CrawlBlend = BraceBlend = WalkOnStairsBlend = 0f;
            TargetStairPitch = 0f;
        }

        /// <summary>
        /// Returns the node's rotation, not its position, and returns zero when the node is absent.
        /// </summary>
        private static Vector3 Rest(Node3D node)
        {
            return node?.Rotation ?? Vector3.Zero;
        }

        /// <summary>
        /// Looks up children named by prefix and index, for example "Tendril0" through "Tendril6"
        /// when count is 7.
        /// </summary>
        private static Node3D[] ResolveNodes(Node3D root, string prefix, int count)
        {
            var nodes = new Node3D[count];
            for (int i = 0; i < count; i++)
            {
                nodes[i] = root.GetNodeOrNull<Node3D>($"{prefix}{i}");
            }
            return nodes;
        }

        /// <summary>
        /// Returns the positions in the same order as the input, with zero wherever a node is null.
        /// </summary>
        private static Vector3[] ResolvePositions(Node3D[] nodes)
        {
            var positions = new Vector3[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                positions[i] = nodes[i]?.Position ?? Vector3.Zero;
            }
            return positions;
        }

        /// <summary>
        /// Does the same as ResolvePositions but for rotations, so a missing node's slot reads as
        /// zero.
        /// </summary>
        private static Vector3[] ResolveRotations(Node3D[] nodes)
        {
            var rotations = new Vector3[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                rotations[i] = nodes[i]?.Rotation ?? Vector3.Zero;
            }
            return rotations;
        }
    }

    /// <summary>
    /// Holds the state for a wraith moving on a surface. Previous is nullable, so "no prior
    /// surface" stays distinct from any real surface value.
    /// </summary>
    private sealed class WraithSurfaceRig
    {
        public WraithClingSurface? Previous { get; set; }
        public Quaternion Rotation { get; set; }
        public Vector3 VisibleOffset { get; set; }
        public float Cycle { get; set; }
        public float LandingRemaining { get; set; }
        public ulong NextScrapeAt { get; set; }
    }

    private sealed partial class HunterRadarDial : Control
    {
        public Vector2 Direction { get; set; }
        public float Signal { get; set; }

        /// <summary>
        /// Draws a background disc of radius 39 around the control's centre, with rings at 38 and
        /// 33. Eight ticks run from 25 to 30 pixels out, set every 45 degrees and starting straight
        /// up, and only the upward one is drawn lighter. Then comes a hub dot of radius 3.
        /// </summary>
        public override void _Draw()
        {
            Vector2 center = Size * 0.5f;
            DrawCircle(center, 39f, new Color("#100d09dd"), true, -1f, true);
            DrawArc(center, 38f, 0f, Mathf.Tau, 40, new Color("#766043"), 1.4f, true);
            DrawArc(center, 33f, 0f, Mathf.Tau, 32, new Color("#3c3328"), 1f, true);
            for (int i = 0; i < 8; i++)
            {
                Vector2 spoke = Vector2.Up.Rotated(i * Mathf.Pi / 4f);
                DrawLine(center + spoke * 25f, center + spoke * 30f, i == 0 ? new Color("#c0a47e") : new Color("#685546"), 1.5f, true);
            }
            DrawCircle(center, 3f, new Color("#766043"), true, -1f, true);
            // The pointer is drawn only for a positive Signal. At Signal 1 the line alpha is 0.95,
            // the tip radius is 4.9 and the tip alpha is 0.98.
            if (Signal > 0f)
            {
                // Direction is multiplied by 24 without normalising, so its length sets how far
                // the tip sits from the centre.
                Vector2 tip = center + Direction * 24f;
                DrawLine(center, tip, new Color(0.78f, 0.37f, 0.19f, 0.28f + 0.67f * Signal), 1.8f, true);
                DrawCircle(tip, 2.8f + 2.1f * Signal, new Color(0.85f, 0.39f, 0.19f, 0.38f + 0.6f * Signal), true, -1f, true);
            }
        }
    }

    /// <summary>
    /// Pairs each mesh with a transparency value and a shadow-casting setting stored beside it,
    /// under one root node.
    /// </summary>
    private sealed record VeilVisual(Node3D Root, (MeshInstance3D Mesh, float Transparency, GeometryInstance3D.ShadowCastingSetting ShadowCasting)[] Meshes);

    /// <summary>
    /// Rest is nullable, so an unset rest transform is told apart from a recorded identity
    /// transform; Age and Applied are settable state with no logic here.
    /// </summary>
    private sealed class FixtureRattleVisual
    {
        public FixtureRattleVisual(Node3D node)
        {
            Node = node;
        }

        public Node3D Node { get; }
        public float Age { get; set; }
        public Transform3D? Rest { get; set; }
        public Transform3D Applied { get; set; }
    }

    /// <summary>
    /// A readonly record struct, so styles are copied by value and compared field by field, the key
    /// colour included.
    /// </summary>
    private readonly record struct ScareStyle(float TimingOffset, float Height, float ImpactDepth, float Reach, float HeadTilt, float TremorRate, float KeyEnergy, Color KeyColor);

    private sealed partial record WarmedAttack(HunterArchetype Archetype, HunterAdornment Adornment, Node3D Model, WraithScareRig WraithRig, Vector3 LeftRest, Vector3 RightRest)
    {
        /// <summary>
        /// As fields of a record, these private fields take part in the generated equality. Two
        /// WarmedAttack values with the same parameters can therefore still differ by variant
        /// index, warmed flag or clip-dictionary reference.
        /// </summary>
        private int _variantIndex;
        private bool _isWarmed;
        /// <summary>
        /// Caches audio clips keyed by motion, an integer and a flag. The dictionary is created
        /// with the instance, and a with-expression copy shares the same dictionary reference.
        /// </summary>
        private readonly Dictionary<(ScareMotion, int, bool), AudioStreamWav> _audioClips = new();
    }
}

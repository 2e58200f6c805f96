/*
 * Nested view-state types for GameRoot: a casino table control that holds the ball angle, the bet,
 * the reel symbols, fixed panel styles and layout geometry; a credit-cache round that builds claim
 * strings; and door records for contacts, poses and per-door animation state. DoorVisual keeps the
 * door's scene nodes alongside a pending contact, an active contact and the last pose.
 */
using Godot;
using HorrorTag.Core;
using System;

namespace HorrorTag.Godot
{
    public partial class GameRoot : Node3D
    {
        private sealed partial class CasinoTableView : Control
        {
            public float BallAngle { get; set; } = -MathF.PI / 2;
            public CasinoRouletteBet Bet { get; set; } = new(CasinoRouletteBetKind.Red, 0);
            public CasinoSlotSymbol[] Reels { get; } = new[] { CasinoSlotSymbol.Key, CasinoSlotSymbol.Candle, CasinoSlotSymbol.Moon };
            private readonly StyleBoxFlat _wood = Surface("#201715", "#493426", 15, 2);
            private readonly StyleBoxFlat _iron = Surface("#161819", "#5d4630", 8, 2);
            private readonly StyleBoxFlat _glass = Surface("#211b19", "#8e6c42", 6, 2);
            private readonly StyleBoxFlat _felt = Surface("#132820", "#806345", 23, 2);
            private static readonly Color Brass = new("#ad8652"), BrightBrass = new("#e8bd78"), DarkBrass = new("#38291e"), Bone = new("#dfd1b1");
            /// <summary>
            /// Rect2 takes x, y, width, height. RedBet spans x 116 to 371 and BlackBet starts at
            /// 371 with the same width, so the two bet strips sit edge to edge.
            /// </summary>
            private static readonly Rect2 Lever = new(555, 121, 99, 223), GreenCell = new(69, 336, 47, 90), RedBet = new(116, 435, 255, 34), BlackBet = new(371, 435, 255, 34);
            private static readonly Vector2 WheelCenter = new(355, 166);
            /// <summary>
            /// Holds every CasinoSlotSymbol value, read once for all instances.
            /// </summary>
            private static readonly CasinoSlotSymbol[] Symbols = Enum.GetValues<CasinoSlotSymbol>();
            private static readonly Vector2[] ReelCenters = { new(190, 236), new(342, 236), new(494, 236) };
        }

        private readonly record struct CreditCacheRound(Guid Id, int Generation, bool Online)
        {
            /// <summary>
            /// Invariant formatting keeps the numbers culture-independent. For an online round at
            /// generation 3 on floor 2 this yields "o/", then the Id as 32 hex digits without
            /// hyphens, then "/3/2". Offline rounds start with 's', and a new Generation gives the
            /// same Id a different claim.
            /// </summary>
            public string Claim(int floor) => FormattableString.Invariant($"{(Online ? 'o' : 's')}/{Id:N}/{Generation}/{floor}");
        }

        private sealed record CreditCacheVisual(CreditCache Cache, string Claim, Node3D Node);

        private readonly record struct DoorContact(WorldIncident Incident, DoorContactKind Kind, ulong QueuedAt)
        {
            /// <summary>
            /// Opens covers Open, Slam and ForceOpen, and Heavy is the Slam and ForceOpen subset.
            /// CrackOpen counts as neither.
            /// </summary>
            public bool Opens => Kind is DoorContactKind.Open or DoorContactKind.Slam or DoorContactKind.ForceOpen;
            public bool Heavy => Kind is DoorContactKind.Slam or DoorContactKind.ForceOpen;
            /// <summary>
            /// A CrackOpen contact matches only an ajar door. Any other kind needs a door that is
            /// not ajar and whose open state equals Opens, so a Slam matches a fully open door and
            /// a non-opening kind matches a closed one.
            /// </summary>
            public bool Matches(DoorState door) => Kind == DoorContactKind.CrackOpen ? door.IsAjar : !door.IsAjar && door.IsOpen == Opens;
        }

        private readonly record struct DoorPose(Vector3 Rotation, float LatchTravel, float KnobTurn, float StrikeOffset);

        private sealed class DoorVisual
        {
            public DoorVisual(Node3D hinge, MeshInstance3D leaf, Node3D[] knobs, Node3D bolt, Node3D strike, Vector3 seat, Vector3 latchDirection)
            {
                Hinge = hinge; Leaf = leaf; Knobs = knobs; Bolt = bolt; Strike = strike;
                // BoltRest records the bolt's position at construction time, before anything moves
                // it.
                Seat = seat; LatchDirection = latchDirection; BoltRest = bolt.Position;
                // Starts at -1, below any non-negative tick.
                PlayedThroughTick = -1;
            }
            public Node3D Hinge { get; }
            public MeshInstance3D Leaf { get; }
            public Node3D[] Knobs { get; }
            public Node3D Bolt { get; }
            public Node3D Strike { get; }
            public Vector3 Seat { get; }
            public Vector3 LatchDirection { get; }
            public Vector3 BoltRest { get; }
            public DoorContact? Pending { get; set; }
            public DoorContact? Active { get; set; }
            public float ContactAge { get; set; }
            public float ContactStartAngle { get; set; }
            public int PlayedThroughTick { get; set; }
            public DoorPose? LastPose { get; set; }
        }

        private sealed record DoorSecurity(Node3D Bolt, Node3D Pins, Node3D Bar, float LatchSide);

        private sealed partial record ShortcutLever(EscapeShortcutSide Side, Node3D Pivot, StandardMaterial3D Witness);
    }
}

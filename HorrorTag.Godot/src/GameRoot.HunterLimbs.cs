/*
 * Nested helper types of GameRoot that hold scene-node handles and mutable state for flares, floor
 * collapses, hanging chains and hunter limbs. HunterReach and HunterFoot each find a three-joint
 * chain by child node names and keep a GroundContact with its own planting state.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
	sealed partial class ExplorationMap : Control
	{
		readonly HashSet<int> _visited = new();
		ObjectiveHint[] _objectives = Array.Empty<ObjectiveHint>();
		static readonly global::Godot.Color Ink = new("#c8bca5");
	}

	sealed record FlareVisual(FlareState State, Node3D Root, OmniLight3D Light, MeshInstance3D Glow);

	sealed class FloorCollapseVisual
	{
		public required Node3D Root { get; init; }
		public required MeshInstance3D Opening { get; init; }
		public required MeshInstance3D[] Boards { get; init; }
		public required MeshInstance3D[] Cracks { get; init; }
		public required MeshInstance3D[] Debris { get; init; }
		public required AudioStreamPlayer3D Sound { get; init; }
		/// <summary>
		/// Null until a stage has first been assigned; the two flags below start false.
		/// </summary>
		public FloorCollapseStage? LastStage { get; set; }
		public bool TransientsFreed { get; set; }
		public bool SlabsOpened { get; set; }
	}

	sealed class HangingChainVisual(Node3D pivot, Node3D[] links)
	{
		public Node3D Pivot { get; } = pivot;
		public Node3D[] Links { get; } = links;
		public float SwingAge { get; set; } = 3;
		public float Direction { get; set; } = 1;
	}

	/// <summary>
	/// Contact is fully qualified because the Godot namespace also defines a Vector2.
	/// </summary>
	readonly record struct HunterCapture(int Tick, int Floor, System.Numerics.Vector2 Contact, float Elapsed);
	readonly record struct HunterCapturePose(Vector3 Body, Vector3 Head,
		Vector3 LeftArm, Vector3 RightArm);
	sealed class HunterReach
	{
		/// <summary>
		/// Rest is the shoulder's local position at construction. Each segment length is the
		/// absolute local Y offset of the child joint, so an elbow at (0, -0.4, 0) gives
		/// UpperLength 0.4, and offsets on X and Z are ignored.
		/// </summary>
		public HunterReach(Node3D shoulder, Node3D elbow, Node3D hand)
		{
			Shoulder = shoulder;
			Elbow = elbow;
			Hand = hand;
			Rest = shoulder.Position;
			UpperLength = MathF.Abs(elbow.Position.Y);
			LowerLength = MathF.Abs(hand.Position.Y);
			Contact = new GroundContact();
		}

		public Node3D Shoulder { get; }
		public Node3D Elbow { get; }
		public Node3D Hand { get; }
		public Vector3 Rest { get; }
		public float UpperLength { get; }
		public float LowerLength { get; }
		public GroundContact Contact { get; }

		/// <summary>
		/// Returns null when the shoulder is null or the Elbow child or its Hand child is missing,
		/// so callers must check. Hand is looked up under Elbow, not under the shoulder.
		/// </summary>
		public static HunterReach Create(Node3D shoulder)
		{
			Node3D elbow = shoulder?.GetNodeOrNull<Node3D>("Elbow");
			return elbow?.GetNodeOrNull<Node3D>("Hand") is not Node3D hand
				? null : new HunterReach(shoulder, elbow, hand);
		}
	}

	sealed class HunterFoot
	{
		/// <summary>
		/// Unlike HunterReach, no segment lengths are measured here; only the hip's local rest
		/// position is kept.
		/// </summary>
		public HunterFoot(Node3D hip, Node3D knee, Node3D ankle)
		{
			Hip = hip;
			Knee = knee;
			Ankle = ankle;
			Rest = hip.Position;
			Contact = new GroundContact();
		}

		public Node3D Hip { get; }
		public Node3D Knee { get; }
		public Node3D Ankle { get; }
		public Vector3 Rest { get; }
		public GroundContact Contact { get; }

		/// <summary>
		/// Same lookup rule as HunterReach.Create: Ankle under Knee under hip, and null if any link
		/// is missing.
		/// </summary>
		public static HunterFoot Create(Node3D hip)
		{
			Node3D knee = hip?.GetNodeOrNull<Node3D>("Knee");
			return knee?.GetNodeOrNull<Node3D>("Ankle") is not Node3D ankle
				? null : new HunterFoot(hip, knee, ankle);
		}
	}
	/// <summary>
	/// All members start at zero or false, so Ready and Swinging stay false until set.
	/// </summary>
	sealed class GroundContact
	{
		public Vector3 Target { get; set; }
		public Vector3 Plant { get; set; }
		public Vector3 SwingStart { get; set; }
		public float Yaw { get; set; }
		public bool Swinging { get; set; }
		public bool Ready { get; set; }
	}
}

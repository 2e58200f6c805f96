/*
 * Partial GameRoot records that hold node handles and state for a wraith's bite scare and related
 * props. The bite rig swaps the plain face and original claw parts for separate bite meshes, and
 * claws keep rest transforms to return to. The warmed attack caches recorded stings per variant
 * until they are disposed.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using GCollections = System.Collections.Generic;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private sealed partial record WarmedAttack
    {
        public Vector3 RightRest { get; init; }
        public int SoundVariant { get; set; }
        public bool UsePreparedVariant { get; set; }
        /// <summary>
        /// Keyed by motion, variant and flicker flag, so each combination holds at most one cached
        /// stream.
        /// </summary>
        public GCollections.Dictionary<(ScareMotion Motion, int Variant, bool LightsFlicker), AudioStreamWav> RecordedStings { get; } = new();

        public void DisposeUnusedStings()
        {
            // Disposes every cached stream, then clears the map so later lookups miss instead of
            // returning disposed streams.
            foreach (var stream in RecordedStings.Values)
                stream.Dispose();
            RecordedStings.Clear();
        }
    }

    private sealed record WraithScareRig(
        MeshInstance3D Face,
        Node3D UpperFace,
        Node3D Jaw,
        Node3D Mouth,
        Node3D LowerTeeth,
        WraithClaw Left,
        WraithClaw Right)
    {
        public void SetBiteVisible(bool visible)
        {
            Face.Visible = !visible;
            // Bite face, jaw and both claw meshes share one visibility, the opposite of the plain
            // face and original claw parts.
            UpperFace.Visible = Jaw.Visible = Left.Mesh.Visible = Right.Mesh.Visible = visible;
            foreach (var part in Left.OriginalParts) part.Visible = !visible;
            foreach (var part in Right.OriginalParts) part.Visible = !visible;
            // Limbs reset only when hiding, so the next bite starts from rest; showing keeps the
            // current pose.
            if (!visible)
            {
                Left.ResetLimbPose();
                Right.ResetLimbPose();
            }
        }
    }

    private sealed record WraithClaw(
        HunterReach Arm,
        Node3D Mesh,
        MeshInstance3D[] OriginalParts,
        (Node3D Lower, Node3D Middle, Node3D Tip)[] Fingers,
        Vector3 Rest,
        Quaternion ElbowRest,
        Quaternion HandRest)
    {
        /// <summary>
        /// Restores shoulder position and elbow and hand rotations; finger joints are left
        /// unchanged.
        /// </summary>
        public void ResetLimbPose()
        {
            Arm.Shoulder.Position = Rest;
            Arm.Elbow.Quaternion = ElbowRest;
            Arm.Hand.Quaternion = HandRest;
        }
    }

    private sealed record LoosePropVisual(Node3D Model, Node3D Marker)
    {
        public System.Guid? Carrier { get; set; }
        public bool Airborne { get; set; }
    }

    private sealed partial record ManorDumbwaiterHatch(Node3D Gate, Node3D Carriage, Node3D Bell, Label3D Sign);
}

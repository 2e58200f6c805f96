/*
 * Declares the nested value types GameRoot uses for actor poses and pose pairs, objective hints,
 * diagnostic snapshot, debrief and rematch records, and the node handles for a fuse box visual.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : global::Godot.Node3D
{
    private sealed partial record ManorDumbwaiterHatch;

    /// <summary>
    /// As a readonly record struct, two poses are equal only when all six fields match, including
    /// both nullable ones.
    /// </summary>
    private readonly record struct ActorPose(
        Vector3 Feet,
        float Yaw,
        Team Team,
        int? HideSpot,
        bool Captured,
        WraithClingState? WraithCling);

    private readonly record struct FixedMotion(ActorPose Before, ActorPose After);
    /// <summary>
    /// Id is 0 when a caller omits it.
    /// </summary>
    private readonly record struct ObjectiveHint(
        ObjectiveHintKind Kind,
        MissionSite Site,
        int Id = 0)
    {
        /// <summary>A hint at a bare point; its room is not known, so RoomId is -1.</summary>
        public ObjectiveHint(ObjectiveHintKind kind, System.Numerics.Vector2 position, int floor, int id)
            : this(kind, new MissionSite(-1, floor, position), id) { }
    }

    private sealed record DiagnosticSnapshotDigest(int Tick, string World, string Poses);

    /// <summary>
    /// Record equality compares Samples by list reference, not by its contents.
    /// </summary>
    private sealed record DiagnosticSnapshotWitness(
        string Build,
        int ConnectionGeneration,
        List<DiagnosticSnapshotDigest> Samples);

    private sealed record DiagnosticDebrief(int Tick, int Round, string Result);

    private sealed record DiagnosticRematch(
        int Tick,
        int Round,
        int Seed,
        string Modifier,
        int ConnectionGeneration);

    /// <summary>
    /// Root, Indicator and Levers are fixed at construction, but the elements of the Levers array
    /// can still be replaced.
    /// </summary>
    private sealed class FuseBoxVisual(
        Node3D root,
        MeshInstance3D indicator,
        MeshInstance3D[] levers)
    {
        public Node3D Root { get; } = root;
        public MeshInstance3D Indicator { get; } = indicator;
        public MeshInstance3D[] Levers { get; } = levers;
        /// <summary>
        /// Starts as 255 until a concrete pattern is assigned.
        /// </summary>
        public byte Pattern { get; set; } = 255;
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public AudioStreamPlayer3D? WarningAudio { get; set; }
    }
}

/*
 * Holds the per-instance state of rail gates and depot trains. The scene nodes, materials, labels
 * and audio are fixed when each object is constructed. Only a few numeric values change later: a
 * gate's Opening, and a train's RoundGeneration, HeardCallTick and Progress.
 */
using HorrorTag.Core;
using Godot;
using System.Numerics;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Pairs a gate's shutter node with its status material. Opening starts from the constructor
    /// value and is the only member that can change.
    /// </summary>
    private sealed class RailGate(Node3D shutter, StandardMaterial3D status, float opening)
    {
        public Node3D Shutter { get; } = shutter;
        public StandardMaterial3D Status { get; } = status;
        public float Opening { get; set; } = opening;
    }
    /// <summary>
    /// Scene references and DockX are read-only. RoundGeneration starts at -1, and HeardCallTick
    /// and Progress start at 0.
    /// </summary>
    private sealed class RailDepotTrain(
        Node3D carriage,
        Node3D leftDoor,
        Node3D rightDoor,
        Label3D boardingSign,
        Label3D barrierInstructions,
        Label3D vestibuleInstructions,
        MeshInstance3D barrier,
        StandardMaterial3D signal,
        AudioStreamPlayer3D arrival,
        float dockX)
    {
        public Node3D Carriage { get; } = carriage;
        public Node3D LeftDoor { get; } = leftDoor;
        public Node3D RightDoor { get; } = rightDoor;
        public Label3D BoardingSign { get; } = boardingSign;
        public Label3D BarrierInstructions { get; } = barrierInstructions;
        public Label3D VestibuleInstructions { get; } = vestibuleInstructions;
        public MeshInstance3D Barrier { get; } = barrier;
        public StandardMaterial3D Signal { get; } = signal;
        public AudioStreamPlayer3D Arrival { get; } = arrival;
        public float DockX { get; } = dockX;
        public int RoundGeneration { get; set; } = -1;
        public int HeardCallTick { get; set; }
        public float Progress { get; set; }
    }
}

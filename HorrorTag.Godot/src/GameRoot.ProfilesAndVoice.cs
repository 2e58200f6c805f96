/*
 * Defines the nested data and helper types GameRoot uses for survivor stories, remote voice
 * playback, voodoo doll visuals, wardrobe choices and fixture building. A survivor profile turns
 * its lead route into a pair of observatory case sites and a story clue. Each remote voice owns a
 * 3D audio player, its generator playback and a jitter buffer, and releases the player and buffer
 * together on disposal. Wardrobe items are matched against a player's appearance by category.
 * FixtureModel builds geometry under a root node and can group dressing by mesh and material.
 */
using System;
using System.Collections.Generic;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private sealed record SurvivorProfile(
        string Id,
        string Name,
        string Occupation,
        string Background,
        HouseStyle LeadMap,
        CaseEvidence LeadRoute,
        string Lead,
        string Discovery,
        string RouteOpen,
        string Recovered,
        string FindingTitle,
        string Finding)
    {
        /// <summary>
        /// Only CaseEvidence.Main sends the clue to Darkroom; every other route, including unlisted
        /// values, falls back to WorkshopCrank.
        /// </summary>
        public ObservatoryCaseSiteKind ClueSite => LeadRoute == CaseEvidence.Main ? ObservatoryCaseSiteKind.Darkroom : ObservatoryCaseSiteKind.WorkshopCrank;
        /// <summary>
        /// Follows the same rule as ClueSite, so a Main route always pairs Darkroom with DomeExit.
        /// </summary>
        public ObservatoryCaseSiteKind ExitSite => LeadRoute == CaseEvidence.Main ? ObservatoryCaseSiteKind.DomeExit : ObservatoryCaseSiteKind.GarageExit;
        /// <summary>
        /// A new StoryClue is built on every read, with an id that is the Id prefixed by
        /// "survivor/", so an Id of "a" gives "survivor/a".
        /// </summary>
        public StoryClue Note => new("survivor/" + Id, FindingTitle, Finding);
    }
    private readonly record struct PresentedActorRole(Team Team, HunterArchetype Archetype, PlayerAppearance Appearance);
    private readonly record struct DesktopBuildIdentity(string Version, long Sequence, int Attempt);
    private readonly record struct DesktopReleaseTarget(string Platform, string Architecture);
    /// <summary>
    /// Holds the per-speaker playback state; Dispose is the only cleanup path for the player node
    /// and the buffer.
    /// </summary>
    private sealed class RemoteVoice : IDisposable
    {
        public RemoteVoice(AudioStreamPlayer3D player, AudioStreamGeneratorPlayback playback)
        {
            Player = player;
            Playback = playback;
            Buffer = new VoiceJitterBuffer();
            // Negative infinity compares as earlier than any real timestamp, so the voice counts
            // as never heard until a packet sets it.
            LastAudiblePacket = double.NegativeInfinity;
        }
        public AudioStreamPlayer3D Player { get; }
        public AudioStreamGeneratorPlayback Playback { get; }
        public VoiceJitterBuffer Buffer { get; }
        public double LastPacket { get; set; }
        public double LastAudiblePacket { get; set; }
        public bool LastAudiblePacketWasWhisper { get; set; }
        public float Gain { get; set; }
        /// <summary>
        /// The player is stopped before QueueFree, because QueueFree only deletes the node at the
        /// end of the frame.
        /// </summary>
        public void Dispose()
        {
            Player.Stop();
            Player.QueueFree();
            Buffer.Dispose();
        }
    }

    /// <summary>
    /// Root, Gait, Limbs and OwnerLabel are fixed at construction, while Floor, Stride and
    /// StepWeight can change after it.
    /// </summary>
    private sealed class VoodooDollVisual
    {
        public VoodooDollVisual(Node3D root, Node3D gait, Node3D[] limbs, Label3D ownerLabel, int floor)
        {
            Root = root;
            Gait = gait;
            Limbs = limbs;
            OwnerLabel = ownerLabel;
            Floor = floor;
        }

        public Node3D Root { get; }
        public Node3D Gait { get; }
        public Node3D[] Limbs { get; }
        public Label3D OwnerLabel { get; }
        public int Floor { get; set; }
        public float Stride { get; set; }
        public float StepWeight { get; set; }
    }

    private readonly record struct WardrobeItem(string Category, int Value, string Name, int Cost = 0)
    {
        /// <summary>
        /// Combines category and value into one string, so "hat" with value 2 gives "hat/2".
        /// </summary>
        public string Key => $"{Category}/{Value}";

        /// <summary>
        /// Only the four named categories read a field from the appearance; any other category
        /// compares Value with -1.
        /// </summary>
        public bool Selected(PlayerAppearance appearance) => Value == Category switch
        {
            "hat" => (int)appearance.Hat,
            "coat" => (int)appearance.Coat,
            "hunter" => (int)appearance.HunterAdornment,
            "flare" => (int)appearance.FlareHue,
            _ => -1
        };
    }

    private readonly record struct WallMount(float X, float Z);

    private sealed partial class FixtureModel
    {
        private Node3D _root;
        /// <summary>
        /// Stays null unless batching is requested, and otherwise groups transforms by their mesh
        /// and material pair.
        /// </summary>
        private readonly Dictionary<(PrimitiveMesh Mesh, Material Material), List<Transform3D>> _dressing;

        public FixtureModel(Node3D root, bool batchDressing = false)
        {
            _root = root;
            _dressing = batchDressing ? new() : null;
        }

        /// <summary>
        /// Delegates to Place with the shared UnitBox mesh; the rotation defaults to zero.
        /// </summary>
        public void Box(Material material, Vector3 position, Vector3 dimensions, Vector3 rotation = default) => Place(UnitBox, material, position, dimensions, rotation);
    }
}

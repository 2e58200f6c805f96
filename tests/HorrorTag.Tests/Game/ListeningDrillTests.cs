using System.Numerics;
using HorrorTag.Core;
using Xunit;

namespace HorrorTag.Tests.Game;

/// <summary>The listening drill (GameRoot.ListeningDrill.cs and GameRoot.BenchmarkHarness.cs): the Core sound rules its answers rest on.</summary>
public class ListeningDrillTests
{
    /// <summary>GameRoot.BenchmarkHarness.cs ListeningWorld, with GameRoot.cs's ListeningSeed.</summary>
    static GameState ListeningWorld(HouseStyle style) => new()
    {
        House = HouseFactory.Create(new GameConfig
        {
            MatchMode = MatchMode.Case, Style = style, Seed = 1907, ProceduralHouses = true,
            MansionFloors = 2, HouseWidth = 40, HouseHeight = 28
        }),
        MatchMode = MatchMode.Case,
        Phase = RoundPhase.Hunting
    };

    [Fact]
    public void Each_answer_of_the_drill_sounds_different_in_its_world()
    {
        var house = ListeningWorld(HouseStyle.Observatory).House;
        // Door cues: GameRoot.BenchmarkHarness.cs ListeningDoor takes the first door whose open, ajar and closed
        // leaves, heard 1.5 m across the threshold, each give their own boundary; the drill cannot run without one.
        SoundPropagation Heard(DoorState door, DoorOpening opening)
        {
            var normal = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
            var midpoint = door.Position + (door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitX : Vector2.UnitY) * (door.Id % 2 == 0 ? -0.5f : 0.5f);
            door.Opening = opening;
            return AcousticRules.Propagation(house, door.Floor, midpoint - normal * 1.5f, door.Floor, midpoint + normal * 1.5f, 29);
        }
        var door = house.Doors.Values.OrderBy(door => door.Id).First(door => !door.HasFallen && !door.IsSealed
            && Heard(door, DoorOpening.Open).Boundary == AcousticBoundary.Open && Heard(door, DoorOpening.Ajar).Boundary == AcousticBoundary.AjarDoor
            && Heard(door, DoorOpening.Closed).Boundary == AcousticBoundary.Door);
        // Each step shut muffles the cue further.
        Assert.True(Heard(door, DoorOpening.Open).LowPassCutoffHz > Heard(door, DoorOpening.Ajar).LowPassCutoffHz);
        Assert.True(Heard(door, DoorOpening.Ajar).LowPassCutoffHz > Heard(door, DoorOpening.Closed).LowPassCutoffHz);

        // Through the floor: the same spot one floor up comes through the floor.
        var upstairs = house.Layout!.Rooms.First(room => room.Floor == 0 && HouseGeometry.FindRoom(house, 1, room.Center) != null);
        var floor = AcousticRules.Propagation(house, 0, upstairs.Center, 1, upstairs.Center, 29);
        Assert.Equal(AcousticBoundary.Floor, floor.Boundary);
        Assert.True(floor.IsAudible);

        // Indoors or outdoors: the lodge has both on its ground floor, and only indoors echoes.
        var lodge = ListeningWorld(HouseStyle.HuntingLodge).House;
        var outdoors = lodge.Layout!.Rooms.First(room => room.Floor == 0 && OutbuildingRules.IsOutdoors(room));
        var indoors = lodge.Layout.Rooms.First(room => room.Floor == 0 && !OutbuildingRules.IsOutdoors(room));
        Assert.Equal(0f, AcousticRules.RoomAt(lodge, 0, outdoors.Center).Wet);
        Assert.True(AcousticRules.RoomAt(lodge, 0, indoors.Center).Wet > 0f);

        // The nearby whisper, 1.25 m off, carries within the 7 m whisper range (GameRoot.VoodooSpectating.cs PresentProximityVoice).
        var whisper = ProximityVoiceRules.Trace(house, 0, upstairs.Center, 0, upstairs.Center + Vector2.UnitX * 1.25f, 24f);
        Assert.True(whisper.AtRange(7f).Sound.IsAudible);
    }
}

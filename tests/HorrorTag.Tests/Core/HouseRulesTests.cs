/*
 * Checks house rules on built houses: door leaf blocking, seeded blood stains, fixture placement
 * and the wraith's wall cling. Each test builds its own house or simulation through HouseFactory
 * or GameSimulation and asserts through HouseGeometry and the rule classes. Procedural houses use
 * a fixed seed, so results repeat from run to run.
 */
using System.Numerics;
using HorrorTag.Core;
using Xunit;

namespace HorrorTag.Tests.Core;

public class HouseRulesTests
{
    [Theory]
    [InlineData(DoorOrientation.Horizontal)]
    [InlineData(DoorOrientation.Vertical)]
    public void An_ajar_door_leaf_blocks_the_hinge_half_and_leaves_the_latch_crack_open(DoorOrientation orientation)
    {
        var house = HouseFactory.CreateDefault();
        var door = house.Doors.Values.First(candidate => candidate.Floor == 0 && candidate.Orientation == orientation);
        // Along runs from the hinge end (opposite the id-plus-floor hinge sign) to the latch end.
        var along = (orientation == DoorOrientation.Horizontal ? Vector2.UnitX : Vector2.UnitY)
                    * ((door.Id + door.Floor) % 2 != 0 ? 1f : -1f);
        // Swapping the components of an axis-aligned vector gives the perpendicular axis: along
        // (1, 0) yields across (0, 1).
        var across = new Vector2(along.Y, along.X);
        // Casts a 3-unit segment straight through the doorway, 1.5 units to each side, at the
        // given offset along the door.
        bool Sight(float offset) => HouseGeometry.HasLineOfSight(house, 0,
            door.Position + along * offset - across * 1.5f, door.Position + along * offset + across * 1.5f);

        door.Opening = DoorOpening.Open;
        // Negative offsets lie on the hinge half. With the door fully open, a sight line there
        // passes.
        Assert.True(Sight(-0.5f));
        door.Opening = DoorOpening.Ajar;
        Assert.False(Sight(-0.5f));
        // The same hinge-half line is blocked once the door is ajar, while the latch side at +0.6
        // still sees through.
        Assert.True(Sight(0.6f));
        // The leaf stands 60 degrees out on one side of the threshold only; its middle blocks a body.
        var middle = door.Position - along * (HouseGeometry.DoorHalfWidth * 0.5f);
        // The leaf's midpoint rises half a door width times sin 60 degrees off the threshold line.
        var lift = across * (HouseGeometry.DoorHalfWidth * MathF.Sin(MathF.PI / 3f));
        // The XOR requires exactly one of the two mirrored points to be inside a wall, which fixes
        // the leaf to one side.
        Assert.True(HouseGeometry.IsInsideWall(house, 0, middle + lift, 0.1f) ^ HouseGeometry.IsInsideWall(house, 0, middle - lift, 0.1f));
    }

    [Fact]
    public void Blood_stains_repeat_per_layout_seed_and_only_puddles_sound_wet_on_their_floor()
    {
        var config = new GameConfig { ProceduralHouses = true, Seed = 404 };
        var house = HouseFactory.Create(config);
        var stains = BloodStainRules.ForHouse(house);
        // Same seed gives equal stains, a different seed gives different stains, and the default
        // house has none.
        Assert.Equal(stains, BloodStainRules.ForHouse(HouseFactory.Create(config)));
        Assert.NotEqual(stains, BloodStainRules.ForHouse(HouseFactory.Create(config with { Seed = 405 })));
        Assert.Empty(BloodStainRules.ForHouse(HouseFactory.CreateDefault()));

        var puddle = stains.First(stain => stain.IsPuddle);
        var smear = stains.First(stain => !stain.IsPuddle);
        Assert.Equal(AcousticSurface.Blood, AcousticRules.SurfaceAt(house, puddle.Floor, puddle.Position));
        // The modulo wraps the top floor to floor 0, so the check always names a floor that
        // exists.
        Assert.False(BloodStainRules.IsPuddleAt(house, (puddle.Floor + 1) % house.Layout!.Floors, puddle.Position));
        Assert.False(BloodStainRules.IsPuddleAt(house, smear.Floor, smear.Position));
        // Each stain lies inside a room of its floor.
        Assert.All(stains, stain => Assert.NotNull(HouseGeometry.FindRoom(house, stain.Floor, stain.Position)));
    }

    [Fact]
    public void The_service_phone_hangs_right_below_the_upper_dumbwaiter_hatch()
    {
        var fixtures = HouseFactory.Create(new GameConfig { ProceduralHouses = true, Seed = 404 }).Layout!.PracticalFixtures;
        // The Value calls fail the test if either fixture is missing.
        var (phone, upper) = (fixtures.Phone!.Value, fixtures.UpperHatch!.Value);
        // Comparing tuples checks in one assert that the hatch is one floor above and at the same
        // position.
        Assert.Equal((phone.Floor + 1, phone.Position), (upper.Floor, upper.Position));
    }

    [Fact]
    public void A_wraith_hunter_clings_to_the_hallway_wall_he_walks_up_to()
    {
        // A one-second hiding time lets the hunt start after a few ticks.
        var sim = new GameSimulation(new GameConfig { ProceduralHouses = true, Seed = 7, HidingTimeSeconds = 1f });
        sim.AddActor("Hider", Team.Hider);
        var wraith = sim.AddActor("Wraith", Team.Haunted, hunterArchetype: HunterArchetype.Wraith);
        sim.StartRound();
        while (sim.State.Phase == RoundPhase.Hiding) sim.Step([]);
        var south = -Vector2.UnitY;
        uint sequence = 0;
        // Walks the wraith south for one second of ticks. Each command gets a new increasing
        // sequence number.
        for (var tick = 0; tick < sim.Config.TickRate; tick++)
            sim.Step([new PlayerCommand(wraith.Id, ++sequence, south, false, false, null, null, south)]);
        var room = HouseGeometry.FindRoom(sim.State.House, wraith.Floor, wraith.Position);
        // Cling is expected only in a room that is not open air, so this is checked first.
        Assert.False(HouseGeometry.IsOpenAir(sim.State.House, wraith.Floor, room));
        // Triggers the signature ability while standing still and facing the wall.
        sim.Step([new PlayerCommand(wraith.Id, ++sequence, Vector2.Zero, false, false, null, AbilityKind.Signature, south)]);
        Assert.NotNull(wraith.WraithCling);
    }
}

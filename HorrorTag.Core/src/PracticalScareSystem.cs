/*
 * Places the practical scare fixtures (a phone, a hatch and an upper hatch) against a house's
 * exterior wall and checks scare events against them. PlaceFixtures first looks for a phone with a
 * matching upper hatch on the floor directly above, at the same wall and the same X/Y point. It
 * then picks a separate hatch spaced away from both. Resolve maps a haunting kind to its fixture,
 * and IsValidEvent requires an event to match that fixture and the kind's fixed duration.
 */
namespace HorrorTag.Core;

internal readonly record struct PracticalScareProgress(
    PracticalScareStep Step,
    Guid WitnessId = default,
    bool VisitedPhone = false,
    bool WitnessLeft = false,
    bool SawEmpty = false,
    float WaitedSeconds = 0f);

public static class PracticalScareRules
{
    public const float PhoneRange = 28f, DumbwaiterRange = 30f;
    public const float RingDuration = 2.8f, ReceiverDuration = 3.4f, DumbwaiterDuration = 6.7f;
    public const float EmptyVisible = 2.7f, AwaitTurn = 3.65f, Shake = 4f;
    private const float WallInset = 0.3f;
    public static bool IsPractical(HauntingKind kind) => kind is HauntingKind.ServicePhoneRing or HauntingKind.ServicePhoneReceiver or HauntingKind.Dumbwaiter;
    public static float Duration(HauntingKind kind) => kind switch
    {
        HauntingKind.ServicePhoneRing => RingDuration, HauntingKind.ServicePhoneReceiver => ReceiverDuration,
        HauntingKind.Dumbwaiter => DumbwaiterDuration, _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
    /// <summary>
    /// Every kind other than Dumbwaiter resolves to the phone, so this alone does not reject
    /// non-practical kinds.
    /// </summary>
    public static PracticalScareFixture? Resolve(HouseLayout? layout, HauntingKind kind)
        => kind != HauntingKind.Dumbwaiter ? layout?.PracticalFixtures.Phone : layout?.PracticalFixtures.UpperHatch;
    public static bool IsValidEvent(HouseLayout? layout, HauntingEventState haunting)
    {
        var fixture = Resolve(layout, haunting.Kind);
        // A null fixture short-circuits to false before Duration runs. A resolved non-practical
        // kind makes Duration throw instead. Duration is compared exactly, so the event must carry
        // the constant itself.
        return fixture is { } f && haunting.PropId == f.RoomId && haunting.Floor == f.Floor && haunting.Position == f.Position
            && haunting.Duration == Duration(haunting.Kind);
    }
    public static bool CanSee(GameState state, ActorState viewer, PracticalScareFixture fixture)
        => RoomScareRules.CanSeeRoomScare(state, viewer, fixture.Floor, fixture.Position, 11f);
    public static SoundPropagation? Hear(HouseState house, ActorState listener, PracticalScareFixture source, float range)
        => AcousticRules.Propagation(house, listener.Floor, listener.Position, source.Floor, source.Position, range);
    /// <summary>
    /// Only human hiders who can act and are not in a fall sequence count as witnesses.
    /// </summary>
    internal static bool CanWitness(ActorState actor) => !actor.IsBot && actor.Team == Team.Hider && actor.CanAct && !actor.IsInFallSequence;
    /// <summary>
    /// True when any higher-priority situation applies: an active final act stage, a seal being
    /// interacted with, all relics delivered, or a hunter near the witness or the fixture.
    /// </summary>
    internal static bool YieldToPriority(GameState state, ActorState witness, PracticalScareFixture fixture)
        => FinalActRules.Stage(state) != FinalActStage.None
        || (state.Escape?.Seals.Any(seal => seal.InteractingActorId is not null) ?? false)
        || (state.Ritual?.AllRelicsDelivered ?? false)
        || StagedScareRules.HunterCloseTo(state, witness.Floor, witness.Position)
        || StagedScareRules.HunterCloseTo(state, fixture.Floor, fixture.Position);
    internal static bool Facing(ActorState actor, PracticalScareFixture fixture, float dot)
    {
        var delta = fixture.Position - actor.Position;
        // Actors within 0.1 units of the fixture fail, which also keeps Normalize away from a zero
        // vector.
        return delta.LengthSquared() > .01f && System.Numerics.Vector2.Dot(actor.Facing, System.Numerics.Vector2.Normalize(delta)) >= dot;
    }

    internal static PracticalScareFixtures PlaceFixtures(HouseLayout layout)
    {
        // In three-floor layouts with outdoor rooms, those rooms are dropped, and the exterior
        // depth comes from the remaining rooms rather than half the layout depth.
        var hasOutdoorExtension = layout.Floors == 3
            && layout.Rooms.Any(OutbuildingRules.IsOutdoors);
        var rooms = layout.Rooms
            .Where(room => room.Kind != MansionRoomKind.GuestLanding
                && (!hasOutdoorExtension || !OutbuildingRules.IsOutdoors(room)))
            .ToArray();
        var exteriorDepth = hasOutdoorExtension
            ? rooms.Max(room => System.MathF.Abs(ExteriorWall(room)))
            : layout.Depth / 2f;
        var eligible = rooms.Where(room => room.Size.X >= 3f
            && System.MathF.Abs(ExteriorWall(room)) >= exteriorDepth - .52f)
            .OrderByDescending(ServiceRoom).ThenBy(room => room.Id).ToArray();
        Nullable<PracticalScareFixture> upperHatch = null, phone = null;
        foreach (var room in eligible)
        {
            // The phone needs a floor above it for the upper hatch, so rooms on the top floor are
            // skipped here.
            if (room.Floor + 1 >= layout.Floors) continue;
            foreach (var position in Mounts(room))
            {
                if (!Fits(layout, room, position)) continue;
                // The room above must share the exterior wall line within 0.05 units and fit the
                // exact same position.
                var above = eligible.FirstOrDefault(candidate => candidate.Floor == room.Floor + 1
                    && System.MathF.Abs(ExteriorWall(candidate) - ExteriorWall(room)) < .05f && Fits(layout, candidate, position));
                if (above is null) continue;
                phone = Fixture(room, position);
                upperHatch = Fixture(above, position);
                break;
            }
            if (upperHatch is not null) break;
        }
        Nullable<PracticalScareFixture> hatch = null;
        // The hatch may be on any floor, but it must stay at least 1.5 units from the phone and
        // the upper hatch when on the same floor.
        foreach (var room in eligible)
        {
            foreach (var position in Mounts(room))
            {
                if (Fits(layout, room, position)
                    && (phone is not { } existing || existing.Floor != room.Floor
                        || System.Numerics.Vector2.DistanceSquared(position, existing.Position) >= 1.5f * 1.5f)
                    && (upperHatch is not { } above || above.Floor != room.Floor
                        || System.Numerics.Vector2.DistanceSquared(position, above.Position) >= 1.5f * 1.5f)) { hatch = Fixture(room, position); break; }
            }
            if (hatch is not null) break;
        }
        return new(phone, hatch, upperHatch);
    }
    private static int ServiceRoom(MansionRoom room) => room.Kind switch
    {
        MansionRoomKind.Kitchen => 3, MansionRoomKind.ServantsQuarters or MansionRoomKind.Laundry or MansionRoomKind.BoilerRoom => 2,
        MansionRoomKind.TrunkRoom or MansionRoomKind.RafterStorage => 1, _ => 0,
    };
    private static readonly float[] FixtureOffsets = [-.34f, .34f, -.24f, .24f];
    /// <summary>
    /// Gives the Y of the room's edge farthest from Y = 0. Center 4 with depth 6 gives 7, and
    /// center -4 gives -7.
    /// </summary>
    private static float ExteriorWall(MansionRoom room) => room.Center.Y + System.MathF.CopySign(room.Size.Y * .5f, room.Center.Y);
    private static System.Collections.Generic.IEnumerable<System.Numerics.Vector2> Mounts(MansionRoom room)
    {
        // Candidates are tried in offset order and set 0.3 units in from the wall. With center X
        // 10 and width 5 they are 8.3, 11.7, 8.8 and 11.2.
        foreach (var offset in FixtureOffsets) yield return new(room.Center.X + room.Size.X * offset, ExteriorWall(room) - System.MathF.CopySign(WallInset, room.Center.Y));
    }
    private static bool Fits(HouseLayout layout, MansionRoom room, System.Numerics.Vector2 position)
    {
        // Keeps 0.62 units from the side walls. In a 3-wide room, 1.02 + 0.62 = 1.64 exceeds the
        // 1.5 half-width, so only the ±0.24 mounts (1.34) can pass.
        if (System.MathF.Abs(room.Center.X - position.X) + .62f >= room.Size.X / 2f || !room.Contains(position, 0f)) return false;
        var wallPoint = new System.Numerics.Vector2(position.X, ExteriorWall(room) + System.MathF.CopySign(.1f, room.Center.Y));
        // A point 0.1 units past the wall must fall inside a wall segment with 0.58 units to spare
        // along X.
        if (!layout.GeometryOn(room.Floor).Walls.Any(wall => System.MathF.Abs(wallPoint.X - wall.Center.X) + .58f <= wall.HalfExtents.X && System.MathF.Abs(wallPoint.Y - wall.Center.Y) <= wall.HalfExtents.Y)) return false;
        foreach (var prop in layout.GeometryOn(room.Floor).Props)
        {
            var delta = System.Numerics.Vector2.Abs(position - prop.Position);
            if (delta.X < prop.HalfExtents.X + .6f && delta.Y < prop.HalfExtents.Y + WallInset) return false;
        }
        return true;
    }
    private static PracticalScareFixture Fixture(MansionRoom room, System.Numerics.Vector2 position)
        => new(room.Id, room.Floor, position, -System.MathF.CopySign(1, room.Center.Y));
}

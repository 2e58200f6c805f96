/*
 * Game rule helpers: casino slot and roulette payouts, where and when credit caches appear, daily
 * challenge seeds and modifiers, and caretaker deadbolt targeting, plus a small xorshift generator
 * and per-scope alias numbering. Casino spins draw from Random.Shared and hand the draw to a
 * Resolve method that holds the payout rules. Credit cache placement works on a cloned house with
 * its doors reset and shuffles candidates with DeterministicRandom, so the same seed, style and
 * house give the same caches. The rule classes keep no state between calls; DisplayAliasSlots
 * does.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Number is only read for Number bets, and then IsValidBet requires it to be a pocket from 0 to
/// 36.
/// </summary>
public readonly record struct CasinoRouletteBet(CasinoRouletteBetKind Kind, int Number = 0);
public readonly record struct CasinoRouletteResult(int Number, int Payout);

/// <summary>Casino odds and legality helpers.</summary>
public static class CasinoRules
{
    private static readonly CasinoSlotSymbol[] SlotSymbols = Enum.GetValues<CasinoSlotSymbol>();
    /// <summary>
    /// Pocket 0 is green; any pocket from 1 to 36 not in this set is black.
    /// </summary>
    private static readonly HashSet<int> RedPockets = [1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36];
    public const int MinimumStake = 1;
    public const int MaximumStake = 25;
    public const int RoulettePocketCount = 37;
    /// <summary>
    /// Lists every pocket 0 to 36 exactly once, in their order around a single-zero wheel starting
    /// at 0.
    /// </summary>
    public static IReadOnlyList<int> WheelOrder { get; } = Array.AsReadOnly<int>([
        0, 32, 15, 19, 4, 21, 2, 25, 17, 34, 6, 27, 13, 36, 11, 30,
        8, 23, 10, 5, 24, 16, 33, 1, 20, 14, 31, 9, 22, 18, 29, 7,
        28, 12, 35, 3, 26
    ]);
    /// <summary>
    /// Both bounds are inclusive, so 1 and 25 pass while 0 and 26 fail.
    /// </summary>
    public static bool IsValidStake(int stake) => stake is >= MinimumStake and <= MaximumStake;
    public static bool IsValidBet(CasinoRouletteBet bet) => bet.Kind is CasinoRouletteBetKind.Red or CasinoRouletteBetKind.Black ||
        (bet.Kind == CasinoRouletteBetKind.Number && IsPocket(bet.Number));

    public static CasinoWheelColor RouletteColor(int pocket) => pocket == 0 ? CasinoWheelColor.Green :
        RedPockets.Contains(pocket) ? CasinoWheelColor.Red : CasinoWheelColor.Black;

    /// <summary>
    /// Each reel draws on its own, uniformly over every enum value; ResolveSlots checks the stake.
    /// </summary>
    public static CasinoSlotsResult SpinSlots(int stake) => ResolveSlots(stake,
        SlotSymbols[Random.Shared.Next(SlotSymbols.Length)], SlotSymbols[Random.Shared.Next(SlotSymbols.Length)],
        SlotSymbols[Random.Shared.Next(SlotSymbols.Length)]);

    /// <summary>
    /// Next(37) yields 0 to 36 with equal chance, so 0 comes up one time in 37.
    /// </summary>
    public static CasinoRouletteResult SpinRoulette(int stake, CasinoRouletteBet bet) =>
        ResolveRoulette(stake, bet, Random.Shared.Next(RoulettePocketCount));
    /// <summary>
    /// Payout is the total return, stake times multiplier: three Skulls at stake 5 pay 40, three of
    /// another symbol pay 20, any two matching reels pay 10, no match pays 0.
    /// </summary>
    public static CasinoSlotsResult ResolveSlots(int stake, CasinoSlotSymbol first, CasinoSlotSymbol second, CasinoSlotSymbol third)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(stake, MinimumStake);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(stake, MaximumStake);
        var multiplier = 0;
        // Three of a kind is tested first, so a full match never falls into the pair branch.
        if (first == second && second == third)
            multiplier = first == CasinoSlotSymbol.Skull ? 8 : 4;
        else if (first == second || first == third || second == third)
            multiplier = 2;
        return new CasinoSlotsResult(first, second, third, stake * multiplier);
    }

    /// <summary>
    /// Taking the pocket as an argument lets a caller resolve a known result. A Red bet of 10 on
    /// pocket 3 pays 20, but on 0 pays nothing since 0 is green; a Number bet of 2 on 17 pays 72
    /// when 17 comes up.
    /// </summary>
    public static CasinoRouletteResult ResolveRoulette(int stake, CasinoRouletteBet bet, int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(stake, MinimumStake);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(stake, MaximumStake);
        if (!IsValidBet(bet)) throw new ArgumentOutOfRangeException(nameof(bet));
        if (!IsPocket(number)) throw new ArgumentOutOfRangeException(nameof(number));
        var color = RouletteColor(number);
        var multiplier = bet.Kind switch
        {
            CasinoRouletteBetKind.Red when color == CasinoWheelColor.Red => 2,
            CasinoRouletteBetKind.Black when color == CasinoWheelColor.Black => 2,
            CasinoRouletteBetKind.Number when bet.Number == number => 36,
            _ => 0
        };
        return new CasinoRouletteResult(number, stake * multiplier);
    }

    private static bool IsPocket(int number) => number is >= 0 and < RoulettePocketCount;
}
public readonly record struct CreditCache(int Floor, Vector2 Position)
{
    public const int Credits = 2;
}

public static class CreditCacheRules
{
    /// <summary>
    /// Compared squared in CanCollect, so the limit is 1.5625 squared units.
    /// </summary>
    private const float Reach = 1.25f;
    private const float InteractionClearance = 3.0f;
    /// <summary>
    /// Offsets scale by room size: four corners at 28%, four edge midpoints at 27% and the center,
    /// giving nine candidate points per room.
    /// </summary>
    private static readonly Vector2[] SearchPoints =
    [
        new(-0.28f, -0.28f), new(0.28f, -0.28f), new(-0.28f, 0.28f), new(0.28f, 0.28f),
        new(-0.27f, 0), new(0.27f, 0), new(0, -0.27f), new(0, 0.27f), Vector2.Zero
    ];

    public static IReadOnlyList<CreditCache> Place(GameState state)
    {
        // If Ritual or Relics is null the lifted comparison is false, so placement goes on; it
        // stops only when fewer than three relics exist or there is no layout.
        if (state.House.Layout is not { } layout || state.Ritual?.Relics?.Count < 3) return [];
        // The clone takes the door changes below, so the path check sees the layout rather than
        // the current door states.
        var house = state.House.Clone();
        foreach (var door in house.Doors.Values)
        {
            // Only the escape shortcut door stays sealed; every other door is opened and its haunt
            // seal and deadbolt timers cleared.
            door.IsSealed = door.Id == state.Escape?.Shortcut?.DoorId;
            door.IsOpen = !door.IsSealed;
            door.HauntSealUntilTick = 0;
            door.DeadboltLatchAtTick = 0;
            door.DeadboltUntilTick = 0;
        }
        if (HouseNavigation.TryCreate(house) is not { } navigation) return [];
        // The seed mixes the layout seed with the house style, so the shuffle order repeats for
        // the same pair.
        var random = new DeterministicRandom(layout.Seed ^ ((int)house.Style * 7919) ^ 667039085);
        var selected = new List<CreditCache>(layout.Floors);
        for (var floor = 0; floor < layout.Floors; floor++)
        {
            // Sorting by room id first fixes the order in which shuffle keys are drawn, so the
            // result does not depend on the order of layout.Rooms.
            var candidates = layout.Rooms
                .Where(room => room.Floor == floor && room.Kind is not MansionRoomKind.GuestLanding and not MansionRoomKind.AtticLanding)
                .OrderBy(room => room.Id)
                .SelectMany(room => SearchPoints.Select(offset => room.Center + room.Size * offset))
                .Where(point => CanPlace(state, house, floor, point))
                .OrderBy(_ => random.NextUInt())
                .ToArray();
            foreach (var candidate in candidates)
            {
                // Takes the first shuffled point reachable from the origin on floor 0; a floor
                // with no reachable point gets no cache, so the list can hold fewer entries than
                // floors.
                if (navigation.FindPath(Vector2.Zero, 0, candidate, floor) is null) continue;
                selected.Add(new CreditCache(floor, candidate));
                break;
            }
        }
        return selected;
    }

    /// <summary>
    /// 1.44 is 1.2 squared: a cache within 1.2 units of the center of any collapse cell on its
    /// floor is not safe.
    /// </summary>
    public static bool IsOnSafeFloor(HouseState house, CreditCache cache) => !house.FloorCollapses.Values.Any(collapse =>
        collapse.Cell.Floor == cache.Floor && Vector2.DistanceSquared(cache.Position, collapse.Cell.Center) <= 1.44f);

    /// <summary>
    /// Any team may collect while hunting, but only hiders during hiding. Bots, hidden, falling,
    /// clinging or puzzling actors, and actors above 0.2 height, are refused, and the straight line
    /// to the cache must stand on geometry without crossing a closed door.
    /// </summary>
    public static bool CanCollect(GameState state, ActorState actor, CreditCache cache) =>
        ((state.Phase == RoundPhase.Hunting) || (state.Phase == RoundPhase.Hiding && actor.Team == Team.Hider)) &&
        actor.CanAct && !actor.IsBot && actor.HiddenSpotId is null && !actor.IsInFallSequence &&
        actor.WraithCling is null && actor.DoorPuzzleId is null && actor.FusePuzzleFloor is null &&
        actor.VerticalPosition <= 0.2f && actor.Floor == cache.Floor &&
        Vector2.DistanceSquared(actor.Position, cache.Position) <= Reach * Reach &&
        IsOnSafeFloor(state.House, cache) && HouseGeometry.HasStandingGeometrySegment(state.House, cache.Floor, actor.Position, cache.Position) &&
        !HouseGeometry.CrossesClosedDoor(state.House, cache.Floor, actor.Position, cache.Position);

    private static bool CanPlace(GameState state, HouseState house, int floor, Vector2 point)
    {
        // 36 is 6 squared, so no cache lands within 6 units of the ground-floor origin.
        if (floor == 0 && point.LengthSquared() < 36f)
            return false;
        if (!HouseGeometry.HasWalkableSegment(house, floor, point, point) ||
            HidingRules.OverlapsFurniture(house, floor, point, 0.75f))
            return false;
        // Clearance is 3 units and applies only to objects on the same floor.
        bool Near(int otherFloor, Vector2 other) => otherFloor == floor && Vector2.DistanceSquared(point, other) <= InteractionClearance * InteractionClearance;
        if (house.Doors.Values.Any(door => Near(door.Floor, door.Position)) ||
            house.HideSpots.Values.Any(spot => Near(spot.Floor, spot.InteractionPosition)) ||
            house.FuseCircuits.Values.Any(circuit => Near(circuit.Floor, circuit.Position)) ||
            house.Lights.Values.Any(light => light.SwitchPosition is { } position && Near(light.Floor, position)))
            return false;
        if (state.Ritual is { } ritual &&
            (Near(0, ritual.ExitPosition) || Near(ritual.AnchorFloor, ritual.AnchorPosition) ||
             ritual.AlternateCircle is { } alternate && Near(alternate.Floor, alternate.Position) ||
             ritual.Relics.Any(relic => Near(relic.SpawnFloor, relic.SpawnPosition))))
            return false;
        // With no escape state the point passes once the earlier checks are cleared.
        return state.Escape is not { } escape ||
               (!Near(0, escape.ExitPosition) &&
                !escape.Seals.Any(seal => Near(seal.Floor, seal.Position)));
    }
}

public static class DailyChallengeRules
{
    public static int Seed(DateOnly utcDay, MatchMode mode, int generation)
    {
        // DayNumber 10, mode 1, generation 2 gives 1310 + 17 + 86 = 1413, returned as 1414; the +1
        // keeps non-negative sums from yielding 0.
        var value = (utcDay.DayNumber * 131L) + ((int)mode * 17) + (generation * 43L);
        return (int)(value % 2147483646L) + 1;
    }

    /// <summary>
    /// The sum cycles through three modifiers: a sum of 4 leaves 1 and gives PowerOut; a negative
    /// remainder falls to Standard.
    /// </summary>
    public static RoundModifier Modifier(DateOnly utcDay, MatchMode mode, int generation) =>
        ((utcDay.DayNumber + (int)mode + (long)generation) % 3) switch
        {
            1 => RoundModifier.PowerOut,
            2 => RoundModifier.ServiceRoute,
            _ => RoundModifier.Standard
        };
}
public static class DeadboltRules
{
    public const float WarningSeconds = 0.9f;
    public const float HoldSeconds = 5f;
    public const float Reach = 2.4f;

    /// <summary>
    /// Active means an owner is set, whether or not the door is locked right now.
    /// </summary>
    public static bool IsActive(DoorState door) => door.DeadboltOwnerId is not null;
    public static bool IsLatched(DoorState door) => IsActive(door) && door.IsLocked && !door.HasFallen;

    /// <summary>
    /// Only one deadbolt may exist at once. Candidates are sorted nearest first, ties by id, and
    /// the first whose id passes AllRoomsConnected is returned, else null.
    /// </summary>
    public static DoorState? FindSafeTarget(GameState state, ActorState hunter, Vector2 aim)
    {
        if (state.Phase != RoundPhase.Hunting || !CanCast(hunter) || state.House.Layout is null ||
            state.House.Doors.Values.Any(IsActive)) return null;
        return state.House.Doors.Values.Where(door => door.Floor == hunter.Floor && CanLatch(state, door) &&
                HunterSignatureAim.PointsAt(hunter, aim, door.Position, Reach, 0.7f) &&
                HauntSealRules.CanReachPanel(state.House, hunter, door))
            .OrderBy(door => Vector2.DistanceSquared(hunter.Position, door.Position)).ThenBy(door => door.Id)
            .FirstOrDefault(door => LivingHouseRules.AllRoomsConnected(state.House, door.Id));
    }

    public static DoorState? FindReleaseDoor(GameState state, ActorState actor)
    {
        if (state.Phase != RoundPhase.Hunting || !actor.CanAct || actor.HiddenSpotId is not null || actor.IsInFallSequence) return null;
        return DoorInteractionRules.FindDoor(state, actor, Reach, closedOnly: false, includeWalled: false, filter: IsActive);
    }

    internal static bool CanCast(ActorState hunter) => hunter.Team == Team.Haunted &&
        hunter.HunterArchetype == HunterArchetype.Caretaker && hunter.CanAct && !hunter.IsInFallSequence;

    internal static bool CanLatch(GameState state, DoorState door)
    {
        // 25 is 5 squared: doors within 5 units of a staircase serving their floor cannot be
        // latched.
        if (door.HasFallen || door.IsSealed || door.IsLocked || door.IsBarricaded ||
            DoorInteractionRules.IsManagedPassage(state.House, door) ||
            state.House.Staircases.Values.Any(stair => stair.Connects(door.Floor) && Vector2.DistanceSquared(stair.Position, door.Position) < 25) ||
            DoorInteractionRules.IsOccupied(state, door)) return false;
        // The sealed door footprint grows by 0.38 on each side; any hide spot position inside that
        // box blocks the latch.
        var half = HouseGeometry.SealedDoorHalfExtents(door) + new Vector2(0.38f);
        bool Blocks(Vector2 point) { var delta = Vector2.Abs(point - door.Position); return delta.X <= half.X && delta.Y <= half.Y; }
        return !state.House.HideSpots.Values.Any(spot => spot.Floor == door.Floor && (Blocks(spot.InteractionPosition) ||
            Blocks(spot.HiddenPosition) || Blocks(spot.ExitPosition) || Blocks(spot.AlternateExitPosition)));
    }
}

internal static class HunterSignatureAim
{
    internal static bool PointsAt(ActorState actor, Vector2 aim, Vector2 target, float range, float minimumDot)
    {
        // The dot product uses the unnormalized offset against the scaled distance, so no square
        // root or division is needed for the direction to the target.
        var toTarget = target - actor.Position;
        var distanceSquared = toTarget.LengthSquared();
        if (distanceSquared <= 0.001f || distanceSquared > range * range) return false;
        // Falls back to the actor's facing when the aim is near zero length.
        var direction = aim.LengthSquared() > 0.001f ? Vector2.Normalize(aim) : actor.Facing;
        return Vector2.Dot(direction, toTarget) >= minimumDot * MathF.Sqrt(distanceSquared);
    }
}
/// <summary>
/// Xorshift32 with shifts 13, 17 and 5; the same seed always gives the same sequence.
/// </summary>
public sealed class DeterministicRandom
{
    private uint _state;
    public DeterministicRandom(int seed)
    {
        _state = unchecked((uint)seed);
        // A zero state would stay zero forever under xorshift, so it is replaced with a fixed
        // nonzero value.
        if (_state == 0) _state = 0xA341316C;
    }

    public uint NextUInt()
    {
        var x = _state;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        _state = x;
        return x;
    }

    /// <summary>
    /// The low 24 bits divided by 2^24 give a value in [0, 1), never 1.
    /// </summary>
    public float NextFloat() => (NextUInt() & 0xFFFFFF) / 16777216f;

    public int Next(int exclusiveMaximum)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(exclusiveMaximum);
        // Returns 0 to exclusiveMaximum - 1; zero or negative limits throw.
        return (int)(NextUInt() % (uint)exclusiveMaximum);
    }
}
/// <summary>
/// Numbers identities from 1 in the order they are first seen within a scope; a call with another
/// scope clears all numbers, so returning to an earlier scope starts again from 1.
/// </summary>
public sealed class DisplayAliasSlots
{
    private Guid _scope;
    private readonly Dictionary<Guid, int> _slots = new();

    public int Get(Guid scope, Guid identity)
    {
        if (_scope != scope)
        {
            _scope = scope;
            _slots.Clear();
        }
        if (!_slots.TryGetValue(identity, out var slot))
        {
            slot = _slots.Count + 1;
            _slots.Add(identity, slot);
        }
        return slot;
    }
}

/*
 * Holds the state of a ritual match and the rule checks that read it. Relics start at a spawn
 * point, are carried by one actor at a time through CarrierId, and are delivered at the anchor
 * circle. An optional alternate circle must be chosen before a holdout timer can run, and the
 * timer gates the exit. Most player checks go through InReach, which requires the hunting phase, a
 * grounded hider who can act, the same floor, a distance within range, line of sight and no closed
 * door. The Clone methods copy the whole state so that changing a copy leaves the source alone.
 */
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct RitualCircle(int RoomId, int Floor, Vector2 Position);

/// <summary>
/// Spawn values are init-only and keep where the relic started. Floor and Position track where it
/// is now, and both move while it is carried.
/// </summary>
public sealed class RitualRelic
{
	public required RitualRelicKind Kind { get; init; }
	public required int SpawnRoomId { get; init; }
	public required int SpawnFloor { get; init; }
	public required Vector2 SpawnPosition { get; init; }
	public required int Floor { get; set; }
	public required Vector2 Position { get; set; }
	/// <summary>
	/// A non-null value means the relic is held. HeldRelic finds an actor's relic by matching this
	/// id.
	/// </summary>
	public Guid? CarrierId { get; set; }
	public bool Delivered { get; set; }

	/// <summary>
	/// MemberwiseClone makes a shallow copy. Every field here is a value type, so the copy shares
	/// no mutable data with the original.
	/// </summary>
	internal RitualRelic Clone() => (RitualRelic)MemberwiseClone();
}

public sealed class RitualState
{
	public required IReadOnlyList<RitualRelic> Relics { get; init; }
	public required int AnchorRoomId { get; init; }
	public required int AnchorFloor { get; init; }
	public required Vector2 AnchorPosition { get; init; }
	public RitualCircle? AlternateCircle { get; init; }
	/// <summary>
	/// Has an effect only when AlternateCircle is set. It stays null until FindReachableCircle
	/// offers a choice and one is committed.
	/// </summary>
	public RitualCircleChoice? CommittedCircle { get; set; }
	public required Vector2 ExitPosition { get; init; }
	public required int HoldoutRequiredTicks { get; set; }
	public int HoldoutTicks { get; set; }
	public bool HoldoutContested { get; set; }
	public bool RequiresPlayer { get; set; }
	public Guid? EscapedActorId { get; set; }

	/// <summary>
	/// Scans Relics on each call; nothing is cached.
	/// </summary>
	public int DeliveredCount => Relics.Count(relic => relic.Delivered);
	/// <summary>
	/// With an empty Relics list this is true, because 0 == 0.
	/// </summary>
	public bool AllRelicsDelivered => DeliveredCount == Relics.Count;
	/// <summary>
	/// The exit stays locked while no circle is active. If an active circle exists and
	/// HoldoutRequiredTicks is 0, the exit is unlocked at once.
	/// </summary>
	public bool ExitUnlocked => ActiveCircle is not null && HoldoutTicks >= HoldoutRequiredTicks;
	public RitualCircle PrimaryCircle => new(AnchorRoomId, AnchorFloor, AnchorPosition);
	/// <summary>
	/// With no alternate circle, the primary circle is always active. With one, the result is null
	/// until a choice is committed: Gallery picks the primary circle and Inner picks the alternate.
	/// </summary>
	public RitualCircle? ActiveCircle => AlternateCircle is null ? PrimaryCircle : CommittedCircle switch
	{
		RitualCircleChoice.Gallery => PrimaryCircle,
		RitualCircleChoice.Inner => AlternateCircle,
		_ => null
	};

	/// <summary>
	/// Relics are rebuilt from per-relic clones, so moving or carrying a cloned relic does not
	/// touch the source list.
	/// </summary>
	internal RitualState Clone() => new()
	{
		Relics = Array.AsReadOnly(Relics.Select(relic => relic.Clone()).ToArray()),
		AnchorRoomId = AnchorRoomId, AnchorFloor = AnchorFloor, AnchorPosition = AnchorPosition,
		AlternateCircle = AlternateCircle, CommittedCircle = CommittedCircle,
		ExitPosition = ExitPosition, HoldoutRequiredTicks = HoldoutRequiredTicks,
		HoldoutTicks = HoldoutTicks, HoldoutContested = HoldoutContested,
		RequiresPlayer = RequiresPlayer, EscapedActorId = EscapedActorId
	};
}

public static class RitualRules
{
	public const int RelicCount = 3;
	public const int HoldoutSeconds = 24;
	/// <summary>
	/// Compared as a squared distance in ReachesPoint, for example 1.65 × 1.65 = 2.7225. It is used
	/// for pickup, delivery and circle choice.
	/// </summary>
	public const float InteractionRange = 1.65f;
	/// <summary>
	/// Also used as the furniture clearance in IsCircleFootprintClear, so the whole holdout disc
	/// must be free of furniture.
	/// </summary>
	public const float HoldoutRadius = 3.1f;
	public const float ContestRadius = 5.4f;
	public const float CarrySpeedMultiplier = .88f;
	public const float RelicKnockRange = 20f;
	public const float RelicDeliveryRange = 29f;
	public const float HoldoutSoundRange = 40f;
	public const float MinimumCircleExitTradeoff = 10f;

	/// <summary>
	/// Returns the first relic whose carrier matches, or null if there is no ritual or the actor
	/// holds nothing.
	/// </summary>
	public static RitualRelic? HeldRelic(GameState state, Guid actorId) =>
		state.Ritual?.Relics.FirstOrDefault(relic => relic.CarrierId == actorId);

	public static RitualRelic? FindReachableRelic(GameState state, ActorState actor)
	{
		var ritual = state.Ritual;
		// An actor already holding a relic or a loose prop gets null. The Ash Reliquary can be
		// taken only when there is no mission, or when the mission key is found and its door
		// opened. Among eligible relics, MinBy picks the nearest; on a tie, the one earlier in
		// Relics wins.
		return ritual is null || HeldRelic(state, actor.Id) is not null || LoosePropRules.HeldProp(state, actor.Id) is not null ? null
			: ritual.Relics.Where(relic => !relic.Delivered && relic.CarrierId is null
				&& (state.Mission is null or { KeyFound: true, KeyDoorOpened: true } || relic.Kind != RitualRelicKind.AshReliquary)
				&& InReach(state, actor, relic.Floor, relic.Position, InteractionRange))
			.MinBy(relic => Vector2.DistanceSquared(relic.Position, actor.Position));
	}

	public static bool CanDeliver(GameState state, ActorState actor)
	{
		var ritual = state.Ritual;
		// Checks only the primary anchor, so relics are always delivered there, even when an
		// alternate circle exists.
		return ritual is not null && HeldRelic(state, actor.Id) is not null
			&& InReach(state, actor, ritual.AnchorFloor, ritual.AnchorPosition, InteractionRange);
	}

	/// <summary>
	/// Relies on ActiveCircle, so while an alternate circle is still uncommitted, no actor counts
	/// as inside.
	/// </summary>
	public static bool InsideHoldout(GameState state, ActorState actor) =>
		state.Ritual?.ActiveCircle is { } circle
		&& InReach(state, actor, circle.Floor, circle.Position, HoldoutRadius);
	// Bots bind the circle only when the ritual does not require a player.
	public static bool CanBindCircle(GameState state, ActorState actor) =>
		InsideHoldout(state, actor) && (!actor.IsBot || state.Ritual is { RequiresPlayer: false });
	public static RitualCircleChoice? FindReachableCircle(GameState state, ActorState actor)
	{
		// A circle is offered only when an alternate exists and nothing is committed yet. All
		// relics must be delivered, and the mission must be absent or Ready, since `is not {
		// Ready: false }` also matches null.
		if (state.Ritual is not { AlternateCircle: { } alternate } ritual
			|| (ritual.CommittedCircle is not null || !(ritual.AllRelicsDelivered
				&& state.Mission is not { Ready: false })))
			return null;
		// The primary is tested first, so an actor in reach of both circles gets Gallery.
		if (InReach(state, actor, ritual.AnchorFloor, ritual.AnchorPosition, InteractionRange)) return RitualCircleChoice.Gallery;
		return InReach(state, actor, alternate.Floor, alternate.Position, InteractionRange) ? RitualCircleChoice.Inner : null;
	}
	public static bool IsAtExit(RitualState ritual, ActorState actor, HouseStyle style = HouseStyle.Victorian) =>
		EscapeRules.IsAtExit(ritual.ExitPosition, actor, style);

	/// <summary>
	/// Rejects guest landings, ossuaries and outdoor rooms. It also rejects points that fail
	/// room.Contains with a -3.28 margin, that overlap furniture within HoldoutRadius, or that are
	/// blocked.
	/// </summary>
	public static bool IsCircleFootprintClear(HouseState house, MansionRoom room, Vector2 point) =>
		room.Kind is not (MansionRoomKind.GuestLanding or MansionRoomKind.Ossuary) && !OutbuildingRules.IsOutdoors(room)
		&& room.Contains(point, -3.28f) && !HidingRules.OverlapsFurniture(house, room.Floor, point, HoldoutRadius)
		&& !HidingRules.IsPositionBlocked(house, room.Floor, point);

	/// <summary>
	/// Any kind other than the three listed throws.
	/// </summary>
	public static string RelicName(RitualRelicKind kind) => kind switch
	{
		RitualRelicKind.IronBell => "Iron Bell",
		RitualRelicKind.BoneEffigy => "Bone Effigy",
		RitualRelicKind.AshReliquary => "Ash Reliquary",
		_ => throw new ArgumentOutOfRangeException(nameof(kind))
	};

	/// <summary>
	/// Maps each relic to its spawn room kind for the house style. Any style other than the three
	/// named ones falls back to the Victorian rooms.
	/// </summary>
	public static MansionRoomKind RelicRoomKind(RitualRelicKind kind, HouseStyle style = HouseStyle.Victorian) => kind switch
	{
		RitualRelicKind.IronBell => style switch
		{
			HouseStyle.Outbuildings => MansionRoomKind.Chapel,
			HouseStyle.Observatory => MansionRoomKind.DomeGallery,
			HouseStyle.RailDepot => MansionRoomKind.SignalTower,
			_ => MansionRoomKind.BellTower
		},
		RitualRelicKind.BoneEffigy => style switch
		{
			HouseStyle.Outbuildings => MansionRoomKind.ServantsQuarters,
			HouseStyle.Observatory => MansionRoomKind.InstrumentWorkshop,
			HouseStyle.RailDepot => MansionRoomKind.FreightShed,
			_ => MansionRoomKind.Ossuary
		},
		RitualRelicKind.AshReliquary => style switch
		{
			HouseStyle.Outbuildings => MansionRoomKind.BoilerRoom,
			HouseStyle.Observatory => MansionRoomKind.Darkroom,
			HouseStyle.RailDepot => MansionRoomKind.RelayOffice,
			_ => MansionRoomKind.AnatomyTheatre
		},
		_ => throw new ArgumentOutOfRangeException(nameof(kind))
	};
	/// <summary>
	/// Shared gate for all hider reach checks. It fails outside RoundPhase.Hunting, for hiders who
	/// cannot act, and for hiders who are not grounded.
	/// </summary>
	private static bool InReach(GameState state, ActorState actor, int floor, Vector2 point, float range) =>
		state.Phase == RoundPhase.Hunting && actor.Team == Team.Hider && actor.CanAct && IsGrounded(actor) && ReachesPoint(state, actor, floor, point, range);
	/// <summary>
	/// Grounded means not in a hiding spot, not falling, and at a vertical position of 0.2 or
	/// lower.
	/// </summary>
	private static bool IsGrounded(ActorState actor) => actor.HiddenSpotId is null && !actor.IsInFallSequence && actor.VerticalPosition <= .2f;
	/// <summary>
	/// Unlike InReach, this does not check the round phase. It applies to Haunted actors within
	/// ContestRadius (5.4, squared 29.16) of the circle.
	/// </summary>
	internal static bool IsContesting(GameState state, RitualCircle circle, ActorState actor) =>
		actor.Team == Team.Haunted && actor.CanAct && IsGrounded(actor)
		&& ReachesPoint(state, actor, circle.Floor, circle.Position, ContestRadius);
	/// <summary>
	/// The floor and squared distance are tested first, for example a range of 3.1 gives 9.61,
	/// before the more costly line-of-sight and closed-door tests.
	/// </summary>
	private static bool ReachesPoint(GameState state, ActorState actor, int floor, Vector2 point, float range) =>
		actor.Floor == floor && Vector2.DistanceSquared(actor.Position, point) <= range * range
		&& HouseGeometry.HasLineOfSight(state.House, floor, actor.Position, point, false) && !HouseGeometry.CrossesClosedDoor(state.House, floor, actor.Position, point);

	/// <summary>
	/// The squared limits give 4 m around either circle, 3 m around the exit on floor 0, and 2 m
	/// around loose undelivered relics. The 2 m spawn-point zone of an undelivered relic holds even
	/// while someone carries it.
	/// </summary>
	internal static bool IsProtectedFloorPoint(GameState state, int floor, Vector2 point) =>
		state.Ritual is { } ritual && (floor == ritual.AnchorFloor && Vector2.DistanceSquared(point, ritual.AnchorPosition) <= 16f
			|| ritual.AlternateCircle is { } circle && floor == circle.Floor && Vector2.DistanceSquared(point, circle.Position) <= 16f
			|| floor == 0 && Vector2.DistanceSquared(point, ritual.ExitPosition) <= 9f
			|| ritual.Relics.Any(relic => !relic.Delivered && (relic.CarrierId is null && relic.Floor == floor && Vector2.DistanceSquared(point, relic.Position) <= 4f
				|| relic.SpawnFloor == floor && Vector2.DistanceSquared(point, relic.SpawnPosition) <= 4f)));
}

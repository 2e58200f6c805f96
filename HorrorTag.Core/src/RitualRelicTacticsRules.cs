/*
 * Turns carried or loose relics into tactical effects by reading GameState only, without changing
 * it. A fixture dimmed by the reliquary carrier both drops to a reduced intensity scale and stops
 * counting as working lamplight, because HasWorkingLamplight excludes dimmed fixtures. The fixture
 * checks use OpenSightLine, and the passage search applies the same line-of-sight and closed-door
 * tests.
 */
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

// Ritual tactical layer: a carried Ash Reliquary dims nearby fixtures; Bone
// Effigy points to a nearby service passage; Iron Bell ranks the rooms of
// audible loose relics as evidence.
public static class RitualRelicTacticsRules
{
	public const float ActivationStamina = 24f;
	public const float ReliquaryDimRadius = 5.4f;
	private const float LamplightRange = 5f;
	private const float EffigyPassageRange = 9f;
	private const float BellEvidenceRange = 25f;
	public const string EffigyHint = "The effigy points to a nearby service passage.";
	public const string BellNoAnswer = "No other relic answers nearby.";

	/// <summary>
	/// Only the first undelivered reliquary in Relics counts. Its carrier must be a Hider who can
	/// act, is not falling, is on the light's floor, within 5.4 m, and has an open sight line. The
	/// keeper default exists only to satisfy the out parameter.
	/// </summary>
	public static bool IsFixtureDimmed(GameState state, HouseLightState light)
	{
		ActorState keeper = default;
		return light.IsOn && state.Phase == RoundPhase.Hunting
			&& state.Ritual?.Relics.FirstOrDefault(relic => relic.Kind == RitualRelicKind.AshReliquary && !relic.Delivered)?.CarrierId is { } carrierId
			&& state.Actors.TryGetValue(carrierId, out keeper) && keeper.Team == Team.Hider && keeper.CanAct && keeper.Floor == light.Floor
			&& !keeper.IsInFallSequence && System.Numerics.Vector2.DistanceSquared(keeper.Position, light.Position) <= ReliquaryDimRadius * ReliquaryDimRadius
			&& OpenSightLine(state.House, light.Floor, keeper.Position, light.Position);
	}
	/// <summary>
	/// A dimmed fixture is scaled to 12% intensity; any other fixture keeps full intensity.
	/// </summary>
	public static float FixtureIntensityScale(GameState state, HouseLightState light) => IsFixtureDimmed(state, light) ? .12f : 1f;

	/// <summary>
	/// True if any light that is on, powered, on the actor's floor, within 5 m, not dimmed and in
	/// open sight exists.
	/// </summary>
	internal static bool HasWorkingLamplight(GameState state, ActorState actor) => state.House.Lights.Values.Any(light => light.IsOn
		&& light.Floor == actor.Floor && !FuseCircuitRules.IsUnpowered(state.House, light)
		&& System.Numerics.Vector2.DistanceSquared(actor.Position, light.Position) <= LamplightRange * LamplightRange
		&& !IsFixtureDimmed(state, light) && OpenSightLine(state.House, light.Floor, actor.Position, light.Position));

	/// <summary>
	/// Returns null when the house has no layout. Passages within 9 m with a clear line are ordered
	/// by distance and then by Id, so ties resolve the same way every time.
	/// </summary>
	internal static ServicePassage? FindEffigyPassage(GameState state, ActorState actor) => state.House.Layout is not { } layout ? null
		: (from passage in layout.ServicePassages
			where passage.Floor == actor.Floor && System.Numerics.Vector2.DistanceSquared(actor.Position, passage.Position) <= EffigyPassageRange * EffigyPassageRange
				&& HouseGeometry.HasLineOfSight(state.House, actor.Floor, actor.Position, passage.Position)
				&& !HouseGeometry.CrossesClosedDoor(state.House, actor.Floor, actor.Position, passage.Position)
			orderby System.Numerics.Vector2.DistanceSquared(actor.Position, passage.Position), passage.Id select (ServicePassage?)passage).FirstOrDefault();

	/// <summary>
	/// The bell ignores its own kind and any relic that is delivered or carried. Audible relics are
	/// ranked by effective acoustic distance, then kind, and relics whose position lies in no room
	/// are skipped.
	/// </summary>
	internal static MansionRoom? FindBellEvidence(GameState state, ActorState actor) => state.Ritual is not { } ritual ? null
		: (from relic in ritual.Relics
			where relic.Kind != RitualRelicKind.IronBell && !relic.Delivered && relic.CarrierId is null
			let sound = AcousticRules.Propagation(state.House, actor.Floor, actor.Position, relic.Floor, relic.Position, BellEvidenceRange)
			where sound.IsAudible orderby sound.EffectiveDistance, relic.Kind
			select HouseGeometry.FindRoom(state.House, relic.Floor, relic.Position)).FirstOrDefault(room => room is not null);

	private static bool OpenSightLine(HouseState house, int floor, Vector2 origin, Vector2 target) =>
		HouseGeometry.HasLineOfSight(house, floor, origin, target, false) && !HouseGeometry.CrossesClosedDoor(house, floor, origin, target);
}

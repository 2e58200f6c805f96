/*
 * Decides whether a human player can order a companion bot, and which bot gets the order.
 * FindTarget picks the nearest bot on the same floor that is within reach, inside a forward cone
 * and in clear sight. UnavailableReason builds on FindTarget to return a player-facing message,
 * where null means the order is allowed. The internal helpers rank case stations for a bot, find a
 * blocking door ahead of a moving bot, and judge threats. ClearSight needs both line of sight and
 * no closed door between the two points.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class CaseBotOrderRules
{
    public const float OrderReach = 7f;
    public const float OrderSeconds = 30f;
    /// <summary>
    /// Cosine threshold for the aim cone: a bot passes when its direction is within about 49
    /// degrees of forward.
    /// </summary>
    private const float AimDot = .65f;

    public static bool IsBotOrder(TeamworkAction action)
    {
        return action is TeamworkAction.BotFollow or TeamworkAction.BotHold or TeamworkAction.BotInteract;
    }

    public static ActorState? FindTarget(GameState state, ActorState orderingActor, Vector2 aim = default)
    {
        if (state.ObservatoryCase is null || orderingActor.IsBot || !TeamworkRules.CanHelp(state, orderingActor))
        {
            return null;
        }

        // A zero aim falls back to Facing; if that is also near zero or not finite, no bot is
        // chosen.
        var forward = aim == Vector2.Zero ? orderingActor.Facing : aim;
        var length = forward.Length();
        if (!float.IsFinite(length) || length <= .01f)
        {
            return null;
        }

        forward /= length;
        // Ties in distance are broken by Id, so the same state always picks the same bot.
        return state.Actors.Values.Where(bot => bot.Id != orderingActor.Id && bot.IsBot && bot.Floor == orderingActor.Floor && TeamworkRules.CanHelp(state, bot) && InView(bot.Position) && ClearSight(state.House, bot.Floor, orderingActor.Position, bot.Position)).OrderBy(bot => Vector2.DistanceSquared(orderingActor.Position, bot.Position)).ThenBy(bot => bot.Id).FirstOrDefault();

        bool InView(Vector2 position)
        {
            var delta = position - orderingActor.Position;
            var distance = delta.Length();
            // Bots closer than .25 pass whatever the angle. Example: a bot 5 units away at 30
            // degrees gives a dot of 4.33, which is at least 3.25 and passes; at 60 degrees the
            // dot is 2.5 and the bot is rejected.
            return distance <= OrderReach && (distance < .25f || Vector2.Dot(forward, delta) >= AimDot * distance);
        }
    }

    public static string? UnavailableReason(GameState state, ActorState orderingActor, TeamworkAction action, float tickSeconds = .05f)
    {
        if (!IsBotOrder(action) || state.ObservatoryCase is null)
        {
            return "Companion orders are available during a case.";
        }

        // With no aim passed, the target is judged along the player's Facing.
        var bot = FindTarget(state, orderingActor);
        if (bot is null)
        {
            return "Face a nearby companion you can see.";
        }

        // BotFollow and BotHold need only a target; BotInteract also needs a ready station.
        return action != TeamworkAction.BotInteract || AvailableStations(state, bot, tickSeconds).Any() ? null : "No case station is ready for the companion.";
    }

    internal static IEnumerable<ObservatoryCaseSite> AvailableStations(GameState state, ActorState bot, float tickSeconds)
    {
        // Exits are skipped, as is the operator site while a pair is required. The score adds 240
        // per floor of difference: a station 10 units away on the same floor scores 100, and one 3
        // units away a floor up scores 249.
        return ObservatoryCaseRules.NextSites(state, tickSeconds).Where(site => !ObservatoryCaseRules.IsExit(site.Kind) && CaseJointWorkRules.CanBotActivate(state, site.Kind) && ObservatoryCaseRules.CanUseManorBellStation(state, bot, site.Kind)).OrderBy(site => Vector2.DistanceSquared(bot.Position, site.Position) + 240f * Math.Abs(bot.Floor - site.Floor)).ThenBy(site => site.Kind);
    }

    internal static DoorState? ApproachDoor(GameState state, ActorState bot, Vector2 move)
    {
        if (move.LengthSquared() < .01f) return null;
        // Only doors that lie ahead along the move and are closed, locked or barricaded are
        // returned.
        return DoorInteractionRules.FindDoor(state, bot, 1.55f, closedOnly: true, includeWalled: false, door => Vector2.Dot(move, door.Position - bot.Position) > .1f && DoorInteractionRules.LatchState(state, door) is DoorLatchState.Closed or DoorLatchState.Locked or DoorLatchState.Barricaded);
    }

    internal static bool IsInDanger(GameState state, ActorState bot)
    {
        // A bot is in danger if it is frightened, or if an active haunted hunter is either seen
        // unveiled within 6 units or loud (noise at least .55) and audible within 9.
        return bot.Condition == ActorCondition.Frightened || state.Actors.Values.Any(hunter => hunter.Team == Team.Haunted && hunter.CanAct && ((hunter.Floor == bot.Floor && bot.CanSeeAt(state.Tick) && Vector2.DistanceSquared(bot.Position, hunter.Position) <= 36f && !HunterSignatureRules.IsVeiled(state, hunter) && ClearSight(state.House, bot.Floor, bot.Position, hunter.Position)) || hunter.Noise >= .55f && AcousticRules.Propagation(state.House, bot.Floor, bot.Position, hunter.Floor, hunter.Position, 9f).IsAudible));
    }

    private static bool ClearSight(HouseState house, int floor, Vector2 origin, Vector2 target) => HouseGeometry.HasLineOfSight(house, floor, origin, target, false) && !HouseGeometry.CrossesClosedDoor(house, floor, origin, target);
}

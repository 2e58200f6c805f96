/*
 * Plans the movement and actions of bot-controlled hiders during the ritual round, and how bot
 * wraiths climb and crawl on walls and ceilings. Hider movement is tried in layers. Rescuing a
 * captured human's voodoo doll comes first, then the ritual exit, relic delivery and the ritual
 * circles, and last a loose relic chosen so that bots and nearby humans don't chase the same one.
 * The support methods share the per-actor `_nextRouteReport` cooldown: movement reads it and the
 * support action sets it, so door scouting repeats only after that delay. Both wraith methods
 * build their commands through WraithSurfaceCommand, stamped for the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    /// <summary>
    /// Returns null outside the Hunting phase or without a ritual, so the caller can fall back to
    /// other behaviour. A non-null result is either a route intent or a zero move that keeps the
    /// current facing.
    /// </summary>
    private (Vector2 Move, Vector2 Look)?
        DecideHiderRitualMovement(GameState state, ActorState actor)
    {
        // `ritual` is assigned inside the condition, so past this check it is the round's non-null
        // ritual.
        RitualState? ritual = null;
        if (state.Phase != RoundPhase.Hunting ||
            (ritual = state.Ritual) is null)
        {
            return null;
        }

        // Voodoo rescue outranks every ritual goal, including an unlocked exit.
        if (DecideVoodooRescueMovement(state, actor) is { } rescue)
        {
            return rescue;
        }

        if (ritual.ExitUnlocked)
        {
            // The exit target is nudged 0.3 units along +X from the exit position and is always
            // routed on floor 0.
            return ToIntent(RouteToward(state, actor, ritual.ExitPosition + Vector2.UnitX * 0.3f, 0));
        }

        // When a delivery or a relic pickup is possible from where the bot stands, it stops and
        // keeps its facing instead of walking past the spot.
        if (RitualRules.CanDeliver(state, actor) ||
            RitualRules.FindReachableRelic(state, actor) is not null)
        {
            return (Vector2.Zero, actor.Facing);
        }

        // Once every relic is delivered, the goal changes to the holdout circles. If neither an
        // active nor an alternate circle exists, control falls through to relic and anchor routing
        // below.
        if (ritual.DeliveredCount == RitualRules.RelicCount)
        {
            if (RitualRules.InsideHoldout(state, actor) ||
                RitualRules.FindReachableCircle(state, actor) is not null)
            {
                return (Vector2.Zero, actor.Facing);
            }

            // An active circle is always the destination; the nearer-circle choice below applies
            // only while none is active.
            if (ritual.ActiveCircle is RitualCircle current)
            {
                return ToIntent(RouteToward(
                    state, actor, current.Position, current.Floor));
            }

            if (ritual.AlternateCircle is RitualCircle alternate)
            {
                RitualCircle primary = ritual.PrimaryCircle;
                // The swap makes `primary` the nearer circle. For example, a bot 5 units from the
                // alternate and 8 from the primary compares 25 < 64, so it heads for the alternate
                // first.
                if (Vector2.DistanceSquared(actor.Position, alternate.Position) <
                    Vector2.DistanceSquared(actor.Position, primary.Position))
                {
                    (primary, alternate) = (alternate, primary);
                }

                Vector2 aim = RouteToward(
                    state, actor, primary.Position, primary.Floor);
                // The nearer circle's route is requested before IsRouteUnavailable is checked for
                // it, and the farther circle is routed only when that check fails.
                return IsRouteUnavailable(
                    actor, primary.Position, primary.Floor)
                    ? ToIntent(RouteToward(
                        state, actor, alternate.Position, alternate.Floor))
                    : ToIntent(aim);
            }
        }

        // A bot already carrying a relic skips selection and walks to the anchor, as it also does
        // when no loose relic is left for it.
        RitualRelic? loose = RitualRules.HeldRelic(state, actor.Id) is null
            ? SelectLooseRelic(state, ritual, actor)
            : null;
        return loose is null
            ? ToIntent(RouteToward(state, actor, ritual.AnchorPosition, ritual.AnchorFloor))
            : ToIntent(RouteToward(state, actor, loose.Position, loose.Floor));
    }

    /// <summary>
    /// Chooses which uncarried, undelivered relic this bot should fetch and records the choice in
    /// its hider plan, clearing the plan when nothing is left.
    /// </summary>
    private RitualRelic? SelectLooseRelic(
        GameState state,
        RitualState ritual,
        ActorState actor)
    {
        HiderPlan plan = GetHiderPlan(actor);
        List<RitualRelic> loose = ritual.Relics
            .Where(static relic => !relic.Delivered && relic.CarrierId is null).ToList();
        // Keeping a previously chosen kind while it is still loose stops the bot from switching
        // targets every tick as distances change.
        RitualRelic? prior = loose.Find(relic => relic.Kind == plan.RitualRelic);
        if (prior is not null)
        {
            return prior;
        }

        // Only human helpers count as peers. Humans count on any floor, others only on the bot's
        // floor, and wraiths only while disguised.
        ActorState[] peers = state.Actors.Values
            .Where(peer => !peer.IsBot && TeamworkRules.CanHelp(state, peer))
            .Where(peer => peer.Kind == ActorKind.Human ||
                peer.Floor == actor.Floor)
            .Where(peer => peer.Kind != ActorKind.Wraith ||
                DollRules.Disguise(state, peer.Id) is not null)
            .ToArray();
        foreach (ActorState peer in peers)
        {
            if (peer.Id != actor.Id &&
                _hiderPlans.TryGetValue(peer.Id, out HiderPlan? peerPlan))
            {
                // Kinds already planned by peers are taken out before the greedy split below, so
                // two actors never aim for the same relic kind.
                loose.RemoveAll(relic => relic.Kind == peerPlan.RitualRelic);
            }
        }

        if (loose.Count == 0)
        {
            // Clearing the stored kind means the next call starts from a fresh choice instead of
            // reviving a stale one.
            plan.RitualRelic = null;
            return null;
        }

        // Allies are handled nearest first, ties broken by Id, so every evaluation gives the same
        // order. Each ally ahead of this bot removes its cheapest relic. A bot is never among
        // peers, so it takes its cheapest relic of those the allies leave.
        foreach (ActorState ally in peers
            .OrderBy(peer => Vector2.DistanceSquared(actor.Position, peer.Position))
            .ThenBy(peer => peer.Id))
        {
            // Each ally's pick is its own cheapest relic by RelicTravelCost, not the bot's. With
            // three relics and two allies ahead, the bot receives the one relic left over.
            RitualRelic? owned = loose.MinBy(relic => RelicTravelCost(ally, relic));
            // `owned` is null once earlier allies have used up the list. For example, with two
            // relics and three allies, the third ally ends the search with null and the plan is
            // cleared.
            if (ally.Id == actor.Id || owned is null)
            {
                plan.RitualRelic = owned?.Kind;
                return owned;
            }

            loose.Remove(owned);
        }

        RitualRelic? mine = loose.MinBy(relic => RelicTravelCost(actor, relic));
        if (mine is not null)
        {
            plan.RitualRelic = mine.Kind;
        }

        return mine;
    }

    /// <summary>
    /// Squared planar distance plus 240 for each floor of difference. A relic 10 units away on the
    /// same floor costs 100, while one 3 units away a floor up costs 9 + 240 = 249, so the
    /// same-floor relic wins.
    /// </summary>
    private static float RelicTravelCost(ActorState actor, RitualRelic relic) =>
        Vector2.DistanceSquared(actor.Position, relic.Position) +
        240f * Math.Abs(relic.Floor - actor.Floor);

    private (Vector2 Move, Vector2 Look)?
        DecideVoodooRescueMovement(
            GameState state,
            ActorState actor)
    {
        // Without a rescue need this returns null, and ritual planning continues normally.
        if (!NeedsBotRescue(state, actor))
        {
            return null;
        }

        VoodooDollState? reachable = VoodooRules.FindReachableDoll(state, actor);
        // A doll already within reach is faced with a zero move, which matches the condition
        // ShouldBotReviveVoodooHider checks for the revive.
        if (reachable is not null && IsCapturedHumanDoll(state, reachable))
        {
            return (Vector2.Zero, SafeNormalize(reachable.Position - actor.Position));
        }

        // Dolls are ordered by the same distance-plus-240-per-floor cost as relics, with ties
        // broken by owner Id. The first doll whose route is not reported unavailable becomes the
        // target, and if none qualifies the result is null.
        foreach (VoodooDollState doll in state.VoodooDolls.Values
            .Where(doll => IsCapturedHumanDoll(state, doll))
            .OrderBy(doll =>
                Vector2.DistanceSquared(actor.Position, doll.Position) +
                240f * Math.Abs(doll.Floor - actor.Floor))
            .ThenBy(doll => doll.OwnerId))
        {
            Vector2 aim = RouteToward(
                state, actor, doll.Position, doll.Floor);
            if (!IsRouteUnavailable(actor, doll.Position, doll.Floor))
            {
                return ToIntent(aim);
            }
        }

        return null;
    }

    /// <summary>
    /// Signals a revive only in the same situation where DecideVoodooRescueMovement stands still
    /// facing a reachable doll, so movement and action agree.
    /// </summary>
    private static bool ShouldBotReviveVoodooHider(GameState state, ActorState actor)
    {
        return NeedsBotRescue(state, actor) &&
            VoodooRules.FindReachableDoll(state, actor) is { } doll &&
            IsCapturedHumanDoll(state, doll);
    }

    /// <summary>
    /// True only for an active bot while the ritual requires a player, voodoo is enabled and dolls
    /// exist, and no human hider remains uncaptured. With no human hiders at all, the final test
    /// also passes.
    /// </summary>
    private static bool NeedsBotRescue(GameState state, ActorState actor)
    {
        return actor.IsBot &&
            actor.Condition == ActorCondition.Active &&
            state.Ritual?.RequiresPlayer == true &&
            state.VoodooDolls.Count > 0 &&
            VoodooRules.IsEnabled(state) &&
            !state.Actors.Values.Any(candidate =>
                !candidate.IsBot &&
                candidate.Team == Team.Hider &&
                candidate.Condition != ActorCondition.Captured);
    }

    /// <summary>
    /// A doll qualifies only if its owner exists and is a captured human hider; dolls of bots or of
    /// free players are ignored.
    /// </summary>
    private static bool IsCapturedHumanDoll(GameState state, VoodooDollState doll)
    {
        return state.Actors.TryGetValue(doll.OwnerId, out ActorState? owner) &&
            !owner.IsBot &&
            owner.Team == Team.Hider &&
            owner.Condition == ActorCondition.Captured;
    }

    /// <summary>
    /// Matches only when the hunter's remembered lure contact has exactly this hider, incident kind
    /// and tick.
    /// </summary>
    internal bool IsInvestigatingTagLure(
        Guid hunterId,
        Guid hiderId,
        IncidentKind kind,
        int tick)
    {
        return _hunterPlans.TryGetValue(hunterId, out HunterPlan? plan) &&
            plan.TagLureContact is { } contact &&
            contact.HiderId == hiderId &&
            contact.Kind == kind &&
            contact.Tick == tick;
    }

    private static void RememberTagLureContact(
        HunterPlan plan,
        HunterObservation observation)
    {
        // A new lure observation always replaces the stored contact.
        if (observation.TagLure is TagLureContact current)
        {
            plan.TagLureContact = current;
        }
        else if (plan.TagLureContact is TagLureContact contact &&
            (observation.Stimulus != HunterStimulus.Sound ||
            observation.ActorId != contact.HiderId ||
            observation.Floor != contact.Floor ||
            Vector2.DistanceSquared(contact.Source, observation.Position) > 9f))
        {
            plan.TagLureContact = null;
        }
    }

    /// <summary>
    /// Finds the nearest human helper on the bot's floor within 14 units (196 squared). With
    /// `freeHands` set, only allies holding neither a relic nor a prop are considered.
    /// </summary>
    private static ActorState? NearbyHumanAlly(
        GameState state,
        ActorState actor,
        bool freeHands = false)
    {
        return state.Actors.Values
            .Where(peer => !peer.IsBot && TeamworkRules.CanHelp(state, peer))
            .Where(peer => peer.Floor == actor.Floor &&
                Vector2.DistanceSquared(actor.Position, peer.Position) < 196f)
            .Where(peer => !freeHands ||
                (RitualRules.HeldRelic(state, peer.Id) is null &&
                    LoosePropRules.HeldProp(state, peer.Id) is null))
            .MinBy(peer => Vector2.DistanceSquared(actor.Position, peer.Position));
    }

    private (Vector2 Move, Vector2 Look)?
        DecideHiderSupportMovement(GameState state, ActorState actor)
    {
        // All support movement needs a human ally within 14 units, and the bot itself must be able
        // to help.
        if (!TeamworkRules.CanHelp(state, actor) ||
            NearbyHumanAlly(state, actor) is not { } ally)
        {
            return null;
        }

        // A bot holding a prop faces a pass recipient if there is one. Otherwise it walks toward a
        // free-handed ally, or returns null when no such ally exists.
        if (LoosePropRules.HeldProp(state, actor.Id) is not null)
        {
            if (TeamworkRules.FindPassRecipient(state, actor) is { } recipient)
            {
                return (Vector2.Zero, SafeNormalize(recipient.Position - actor.Position));
            }

            return NearbyHumanAlly(state, actor, true) is { } idlePeer
                ? ToIntent(RouteToward(state, actor, idlePeer.Position, idlePeer.Floor))
                : null;
        }

        // Relic carriers give no support, which leaves their movement to the ritual logic.
        if (RitualRules.HeldRelic(state, actor.Id) is not null)
        {
            return null;
        }

        // Fetching is considered only when some nearby ally has free hands to receive the prop.
        if (NearbyHumanAlly(state, actor, true) is not null)
        {
            if (LoosePropRules.FindReachable(state, actor, true) is { } reachable)
            {
                return (Vector2.Zero, SafeNormalize(reachable.Position - actor.Position));
            }

            // With nothing in reach, the bot looks for the nearest grounded, uncarried prop on its
            // floor within 10 units and routes to it only if that route is not reported
            // unavailable.
            LoosePropState? distant = state.LooseProps
                .Where(prop =>
                    !prop.IsAirborne &&
                    prop.CarrierId is null &&
                    prop.Floor == actor.Floor &&
                    Vector2.DistanceSquared(prop.Position, actor.Position) <= 100f)
                .MinBy(prop => Vector2.DistanceSquared(prop.Position, actor.Position));
            if (distant is not null)
            {
                Vector2 aim = RouteToward(
                    state, actor, distant.Position, distant.Floor);
                if (!IsRouteUnavailable(
                    actor, distant.Position, distant.Floor))
                {
                    return ToIntent(aim);
                }
            }
        }

        // Door scouting waits until the cooldown that DecideHiderSupportAction sets after each
        // ScoutRoute has passed.
        if (_nextRouteReport.GetValueOrDefault(actor.Id) > state.Tick)
        {
            return null;
        }

        // Candidate doors are open and passable, on the bot's floor, and within 10 units of the
        // bot. The ally must be between 3 and 12 units from the door, neither on top of it nor far
        // away.
        DoorState? door = state.House.Doors.Values
            .Where(door =>
                door.Floor == actor.Floor &&
                door.IsOpen &&
                !door.HasFallen &&
                !door.IsSealed &&
                !door.IsBarricaded)
            .Where(door =>
            {
                float allyDistanceSquared =
                    Vector2.DistanceSquared(ally.Position, door.Position);
                return allyDistanceSquared > 9f &&
                    allyDistanceSquared < 144f &&
                    Vector2.DistanceSquared(actor.Position, door.Position) < 100f;
            })
            .MinBy(door => Vector2.DistanceSquared(actor.Position, door.Position));
        if (door is null)
        {
            return null;
        }

        // Within 1.8 units, the same radius DecideHiderSupportAction uses to find a door, the bot
        // stops and faces the door; otherwise it routes there.
        return Vector2.DistanceSquared(actor.Position, door.Position) <= 1.8f * 1.8f
            ? (Vector2.Zero, SafeNormalize(door.Position - actor.Position))
            : ToIntent(RouteToward(state, actor, door.Position, door.Floor));
    }

    private TeamworkAction? DecideHiderSupportAction(
        GameState state,
        ActorState actor,
        Vector2 movement)
    {
        // Actions fire only when the chosen movement is nearly still, below 0.1 units in length,
        // so they follow the stand-still intents from the movement methods.
        if (!TeamworkRules.CanHelp(state, actor) ||
            movement.LengthSquared() > 0.01f)
        {
            return null;
        }

        // The priority order matches the movement method: pass a held prop, then fetch one for a
        // free-handed ally, then scout.
        if (LoosePropRules.HeldProp(state, actor.Id) is not null &&
            TeamworkRules.FindPassRecipient(state, actor) is not null)
        {
            return TeamworkAction.PassItem;
        }

        if (NearbyHumanAlly(state, actor, true) is not null &&
            LoosePropRules.FindReachable(state, actor, true) is not null)
        {
            return TeamworkAction.FetchSupply;
        }

        if (_nextRouteReport.GetValueOrDefault(actor.Id) <= state.Tick &&
            NearbyHumanAlly(state, actor) is not null &&
            DoorInteractionRules.FindDoor(
                state, actor, 1.8f, false, false, door => door.IsOpen) is not null)
        {
            // Starts the scouting cooldown of 25 × `_tickRate` ticks; at a tick rate of 30 the
            // next report is allowed 750 ticks later.
            _nextRouteReport[actor.Id] = state.Tick + _tickRate * 25;
            return TeamworkAction.ScoutRoute;
        }

        return null;
    }

    private PlayerCommand? TryPlanWraithClimb(
        GameState state,
        ActorState wraith)
    {
        // Besides the role, phase and cooldown checks, the modulo test staggers wraiths. Each
        // wraith is considered once every 2 × `_tickRate` ticks, offset by its Id hash mod 61.
        // With a tick rate of 20 and an offset of 13, that happens on ticks 27, 67, 107 and so on.
        if (!wraith.IsBot ||
            wraith.Team != Team.Haunted ||
            state.Phase != RoundPhase.Hunting ||
            wraith.Cooldowns.GetValueOrDefault(
                AbilityKind.Signature) > 0f ||
            (state.Tick + (int)((uint)wraith.Id.GetHashCode() % 61U)) %
                Math.Max(1, _tickRate * 2) != 0)
        {
            return null;
        }

        HunterPlan plan = GetHunterPlan(wraith, state.Tick);
        Vector2 target = plan.LastKnownTarget.GetValueOrDefault();
        bool hasTarget = plan.LastKnownFloor == wraith.Floor &&
            plan.LastKnownTarget.HasValue;
        // A target counts only if it is on the wraith's floor and was seen or heard within the
        // last 2 × `_tickRate` ticks; otherwise the distance stays at float.MaxValue and fails the
        // range test.
        bool fresh = hasTarget &&
            plan.LastStimulus is HunterStimulus.Sight or HunterStimulus.Sound &&
            state.Tick - plan.LastContactTick <= _tickRate * 2;
        float targetDistanceSquared = fresh
            ? Vector2.DistanceSquared(wraith.Position, target)
            : float.MaxValue;
        // Climbing is attempted only at 4 to 10 units from the target (16 to 100 squared), and
        // only when the target is inside the same room as the wraith.
        bool close = targetDistanceSquared is >= 16f and <= 100f;
        MansionRoom? occupied = close
            ? HouseGeometry.FindRoom(state.House, wraith.Floor, wraith.Position)
            : null;
        if (!close || occupied is null ||
            !occupied.Contains(target))
        {
            return null;
        }

        foreach (Vector2 surface in WraithWallDirections)
        {
            // A direction is skipped unless it yields an attachment whose point can cross the
            // ceiling to 0.67 units along the surface normal; the first direction that passes
            // issues the Signature climb.
            if (WraithClingRules.FindAttachment(
                state,
                wraith,
                surface) is not var (_, point, normal) ||
                !WraithClingRules.CanTraverseCeiling(
                    state.House,
                    wraith.Floor,
                    point,
                    point + normal * 0.67f))
            {
                continue;
            }

            return WraithSurfaceCommand(
                state,
                wraith,
                Vector2.Zero,
                surface,
                AbilityKind.Signature);
        }

        return null;
    }

    private PlayerCommand DecideWraithSurfaceMovement(
        GameState state,
        ActorState wraith,
        WraithClingState cling)
    {
        // While dropping, the wraith neither moves nor turns.
        if (cling.Surface == WraithClingSurface.Dropping)
        {
            return WraithSurfaceCommand(
                state, wraith, Vector2.Zero, wraith.Facing);
        }

        if (cling.Surface == WraithClingSurface.Wall)
        {
            // On a wall, the bot pushes and looks into the surface, opposite the wall normal.
            Vector2 surface = -cling.WallNormal;
            return WraithSurfaceCommand(state, wraith, surface, surface);
        }

        HunterPlan plan = GetHunterPlan(wraith, state.Tick);
        // Without a last known target on this floor, the wraith holds position on the surface.
        if (plan.LastKnownFloor != wraith.Floor ||
            plan.LastKnownTarget is not Vector2 target)
        {
            return WraithSurfaceCommand(
                state, wraith, Vector2.Zero, wraith.Facing);
        }

        Vector2 delta = target - wraith.Position;
        Vector2 move = SafeNormalize(delta);
        // The wraith crawls only while more than 1.5 units from the target and while the ceiling
        // can be crossed 0.3 units ahead; otherwise it stays put but still turns toward the
        // target.
        bool open = delta.LengthSquared() > 1.5f * 1.5f &&
            WraithClingRules.CanTraverseCeiling(
                state.House,
                wraith.Floor,
                wraith.Position,
                wraith.Position + move * 0.3f);
        return WraithSurfaceCommand(
            state,
            wraith,
            open ? move : Vector2.Zero,
            move == Vector2.Zero ? wraith.Facing : move);
    }

    /// <summary>
    /// Tried in this order by TryPlanWraithClimb: +X, −X, +Y, −Y.
    /// </summary>
    private static readonly Vector2[] WraithWallDirections =
    [
        Vector2.UnitX,
        -Vector2.UnitX,
        Vector2.UnitY,
        -Vector2.UnitY
    ];

    /// <summary>
    /// Builds a command for the wraith stamped with the next tick. Only movement, look direction
    /// and the optional ability vary, and the remaining fields are fixed.
    /// </summary>
    private static PlayerCommand WraithSurfaceCommand(
        GameState state,
        ActorState wraith,
        Vector2 move,
        Vector2 look,
        AbilityKind? ability = null)
    {
        return new PlayerCommand(
            wraith.Id,
            (uint)(state.Tick + 1),
            move,
            false,
            false,
            null,
            ability,
            look);
    }

    private readonly partial record struct CaseBotOrder(
        TeamworkAction Action,
        Guid OwnerId,
        int UntilTick,
        Vector2 Anchor,
        int Floor,
        ObservatoryCaseSite? Station);
}

/*
 * Builds each bot's command for the next tick. Decide runs the whole pipeline: wraith cling, then
 * any standing case order, then hunter or hider movement, hunter guard and pace adjustments,
 * floor-collapse avoidance, and finally ability, tool, interact and teamwork choices. Per-actor
 * plans, path states and case orders live in dictionaries keyed by actor id, and ResetActor clears
 * all of them together. Case orders are stored by TrySetCaseBotOrder and read each tick by
 * DecideCaseBotOrder, which drops them as soon as any precondition fails.
 */
using System.Numerics;
namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    /// <summary>
    /// At most one case order per bot id; storing a new order replaces the old one.
    /// </summary>
    private readonly Dictionary<Guid, AiDirector.CaseBotOrder> _caseBotOrders = new();
    private const float CaseFollowDistance = 1.65f;
    private const float CaseHoldTolerance = 0.38f;
    private readonly DeterministicRandom _random;
    private readonly int _tickRate;
    private readonly RevealHistory? _revealHistory;
    /// <summary>
    /// For BotInteract the bot needs house navigation and a station it can path to, otherwise the
    /// call returns false and leaves existing plans untouched. Other actions store no station and
    /// hold or follow instead. The bot's position and floor at this moment become the hold anchor.
    /// </summary>
    internal bool TrySetCaseBotOrder(GameState state, ActorState owner, ActorState bot, TeamworkAction action, int untilTick, out ObservatoryCaseSite? station)
    {
        station = null;
        if (action == TeamworkAction.BotInteract)
        {
            var navigation = HouseNavigation.ForHouse(state.House);
            if (navigation is null) return false;
            // Takes the first available station, in the order AvailableStations yields them, that
            // has a navigation path; the nullable cast makes an empty sequence give null.
            station = CaseBotOrderRules.AvailableStations(state, bot, 1f / _tickRate).Where(site => navigation.FindPath(bot.Position, bot.Floor, site.Position, site.Floor) is not null).Select(site => (ObservatoryCaseSite?)site).FirstOrDefault();
            if (station is null) return false;
        }

        // Drops the bot's earlier plans and paths, so the order starts from a fresh route.
        ResetActor(bot.Id);
        _caseBotOrders[bot.Id] = new(action, owner.Id, untilTick, bot.Position, bot.Floor, station);
        return true;
    }
    internal bool TryGetCaseBotOrder(Guid actorId, out ObservatoryCaseSite? station) { bool found = _caseBotOrders.TryGetValue(actorId, out var order); station = order.Station; return found; }
    internal void FinishCaseBotOrder(Guid actorId) => _caseBotOrders.Remove(actorId);
    internal void ClearCaseBotOrders() => _caseBotOrders.Clear();
    /// <summary>
    /// Drops orders whose actor has left the game or is no longer a bot. It loops over a copy of
    /// the keys so that removals don't touch the collection being enumerated.
    /// </summary>
    internal void ClearOrdersForHumanControlledBots(GameState state)
    {
        // Skips allocating the key copy when there are no orders.
        if (_caseBotOrders.Count == 0) return;
        foreach (var id in _caseBotOrders.Keys.ToArray())
            if (!state.Actors.TryGetValue(id, out var actor) || !actor.IsBot) _caseBotOrders.Remove(id);
    }
    private PlayerCommand? DecideCaseBotOrder(GameState state, ActorState actor)
    {
        if (!_caseBotOrders.TryGetValue(actor.Id, out var order)) return null;
        // Any broken precondition (wrong phase, expired order, owner gone, now a bot, not a
        // survivor or unable to act, or the bot in danger) ends the order, and null hands the bot
        // back to the normal survivor logic.
        if (state.ObservatoryCase is null || state.Phase != RoundPhase.Hunting || !actor.IsBot || actor.Team != Team.Hider || order.UntilTick <= state.Tick || !state.Actors.TryGetValue(order.OwnerId, out var owner) || owner.IsBot || owner.Team != Team.Hider || !owner.CanAct || CaseBotOrderRules.IsInDanger(state, actor)) { _caseBotOrders.Remove(actor.Id); return null; }
        // A station order idles while the station is unavailable. Once the bot can reach a
        // matching objective, it stops, faces the station and interacts.
        if (order.Station is { } station)
        {
            if (!ObservatoryCaseRules.IsAvailable(state, station.Kind, 1f / _tickRate)) return Idle(state, actor);
            if (ObservatoryCaseRules.FindReachableObjective(state, actor, 1f / _tickRate)?.Kind == station.Kind) return Move(Vector2.Zero, SafeNormalize(station.Position - actor.Position), true, false);
        }
        bool following = order.Action == TeamworkAction.BotFollow;
        // Following tracks the owner live. Otherwise the target is the station, or the anchor
        // saved when the order was set.
        var anchor = following ? owner.Position : order.Station?.Position ?? order.Anchor;
        int floor = following ? owner.Floor : order.Station?.Floor ?? order.Floor;
        float tolerance = following ? CaseFollowDistance : CaseHoldTolerance;
        // Only orders without a station can settle in place. For a follower, for example, any spot
        // within 1.65 units (2.7225 squared) on the owner's floor counts as arrived.
        if (order.Station is null && actor.Floor == floor && Vector2.DistanceSquared(anchor, actor.Position) <= tolerance * tolerance) return Move(Vector2.Zero, actor.Facing, false, false);
        // A station order with no usable route idles instead of walking the partial route.
        var routed = RouteToward(state, actor, anchor, floor); if (order.Station is not null && IsRouteUnavailable(actor, anchor, floor)) return Idle(state, actor);
        // The routed direction serves as both move and aim before collapse avoidance.
        var intent = AvoidFloorCollapses(state, actor, (routed, routed));
        // Interacts when the move approaches a door. Sprints only while following a sprinting
        // owner with stamina above 25.
        return Move(intent.Item1, intent.Item2, CaseBotOrderRules.ApproachDoor(state, actor, intent.Item1) is not null, following && owner.IsSprinting && actor.Stamina > 25f);

        // The order's command is stamped for the next tick, like every other bot command.
        PlayerCommand Move(Vector2 move, Vector2 look, bool interact, bool sprint) =>
            new(actor.Id, (uint)(state.Tick + 1), move, sprint, interact, null, null, look);
    }
    /// <summary>
    /// A command for the next tick that stands still, keeps the current facing and does nothing else.
    /// </summary>
    private static PlayerCommand Idle(GameState state, ActorState actor) =>
        new(actor.Id, (uint)(state.Tick + 1), Vector2.Zero, false, false, null, null, actor.Facing);
    /// <summary>
    /// Public entry point with no reveal history.
    /// </summary>
    public AiDirector(GameConfig config, DeterministicRandom random) : this(config, random, null)
    {
    }
    /// <summary>
    /// Per-actor AI state, all keyed by actor id and all cleared by ResetActor.
    /// </summary>
    private readonly Dictionary<Guid, Vector2> _wanderDirections = new();
    private readonly Dictionary<Guid, AiDirector.HunterPlan> _hunterPlans = new();
    private readonly Dictionary<Guid, AiDirector.HunterPathState> _pathStates = new();
    private readonly Dictionary<Guid, AiDirector.HiderPlan> _hiderPlans = new();
    private readonly Dictionary<Guid, AiDirector.HiderPathState> _hiderPathStates = new();
    private readonly Dictionary<Guid, int> _nextRouteReport = new();
    /// <summary>
    /// Only config is null-checked; random is stored as given.
    /// </summary>
    internal AiDirector(GameConfig config, DeterministicRandom random, RevealHistory? revealHistory)
    {
        ArgumentNullException.ThrowIfNull(config);
        _random = random;
        _tickRate = config.TickRate;
        _revealHistory = revealHistory;
    }
    public PlayerCommand Decide(GameState state, ActorState actor)
    {
        // A clinging wraith bypasses every other decision, case orders included.
        if (actor.WraithCling is { } wraithCling)
                return DecideWraithSurfaceMovement(state, actor, wraithCling);
        // A live case order replaces normal hider logic entirely.
        if (DecideCaseBotOrder(state, actor) is { } caseBotOrderCommand) return caseBotOrderCommand;
        var intent = actor.Team == Team.Haunted ?
            ToIntent(DecideHauntedMovement(state, actor)) :
            ToIntent(DecideHiderMovement(state, actor));
        if (actor.Team == Team.Haunted)
        {
            // When the escape guard yields a target it overrides the hunting intent, before stuck
            // recovery sees it.
            intent = DecideHunterEscapeGuard(state, actor) ?? intent;
            intent = ApplyStuckRecovery(state, actor, intent);
            // Pace scales only the move vector, not the aim.
            if (actor.IsBot) intent.Item1 *= FinalActRules.HunterPace(state);
        }
        // Runs after pacing, so when a collapse is near, the returned unit-length escape vector
        // replaces the paced move.
        intent = AvoidFloorCollapses(state, actor, intent);
        // A planned wraith climb replaces the whole command, discarding the intent built so far.
        if (actor.HunterArchetype == HunterArchetype.Wraith &&
            TryPlanWraithClimb(state, actor) is { } wraithClimb)
            return wraithClimb;
        var ability = actor.Team == Team.Haunted ?
            DecideAbility(state, actor, intent.Item2) :
            null;
        var tool = actor.Team != Team.Haunted ? DecideHiderTool(state, actor) : null;
        // For hiders, objective, revive, seal and ritual interactions need a nearly stopped move
        // (length at most 0.1). Because && binds tighter than ||, ShouldHiderInteract can still
        // trigger interact while moving.
        bool interact = actor.Team == Team.Haunted
            ? ShouldHunterInteract(state, actor, intent.Item1.LengthSquared() > 0.01f)
            : intent.Item1.LengthSquared() <= 0.01f &&
              (ShouldInteractWithMission(state, actor) ||
               ShouldBotReviveVoodooHider(state, actor) ||
               EscapeRules.FindReachableSeal(state, actor) is { InteractingActorId: null } ||
               RitualRules.CanDeliver(state, actor) ||
               RitualRules.FindReachableRelic(state, actor) is not null ||
               state.Ritual?.RequiresPlayer == false && RitualRules.FindReachableCircle(state, actor) is not null) ||
              ShouldHiderInteract(state, actor);
        // Support actions are chosen only when the hider is neither interacting nor using a tool.
        var teamworkAction = actor.Team == Team.Hider && !interact && tool is null
            ? DecideHiderSupportAction(state, actor, intent.Item1)
            : null;
        // Hiders sprint whenever stamina exceeds 25, while hunters never sprint from this command.
        return new(
            actor.Id,
            (uint)(state.Tick + 1),
            intent.Item1,
            actor.Team == Team.Hider && actor.Stamina > 25,
            interact,
            tool,
            ability,
            intent.Item2,
            Teamwork: teamworkAction);
    }
    /// <summary>
    /// Removes every piece of per-actor state, including any case order, so the next Decide starts
    /// fresh.
    /// </summary>
    internal void ResetActor(Guid actorId)
    {
        _wanderDirections.Remove(actorId);
        _hunterPlans.Remove(actorId);
        _pathStates.Remove(actorId);
        _hiderPlans.Remove(actorId);
        _hiderPathStates.Remove(actorId);
        _nextRouteReport.Remove(actorId);
        _caseBotOrders.Remove(actorId);
    }
    private static (Vector2, Vector2) ToIntent((Vector2 Move, Vector2 Aim) intent) => intent;
    /// <summary>
    /// A move-only result aims along its own move direction.
    /// </summary>
    private static (Vector2, Vector2) ToIntent(Vector2 move) => (move, move);
    /// <summary>
    /// The Normal-tier hearing radius (DifficultyProfile), used where no hunter profile is at hand.
    /// </summary>
    private static readonly float HearingRadius = DifficultyProfile.For(AiDifficulty.Normal).HearingRadius;
    /// <summary>
    /// Added to the difficulty's sight radius when scanning for visible hunters.
    /// </summary>
    private const float HiderSenseRadius = 7f;
    private const float HiderPanicRadius = 4.5f;
    private const float HiderHideSearchRadius = 18f;
    /// <summary>
    /// Converted to ticks when a hider settles into a spot.
    /// </summary>
    private const float HiderDwellSeconds = 14f;
    private const float WaypointReachRadius = 0.95f;
    private const float StairWaypointReachRadius = 3.4f;
    private const float FinalReachRadius = 0.55f;
    /// <summary>
    /// Squared form of a 1.9 unit radius.
    /// </summary>
    private const float SearchReachRadiusSquared = 3.61f;
    private HouseNavigation? _navigation;
    private bool _navigationResolved;
    private HouseState? _navigationHouse;
    private HouseLayout? _navigationLayout;
    private int _navigationDoorCount;
    private int _navigationStairCount;
    /// <summary>
    /// Returns null outside the hunting phase or when no escape exists, so the caller falls through
    /// to other behaviour.
    /// </summary>
    private (Vector2 Move, Vector2 Aim)? DecideHiderEscapeMovement(GameState state, ActorState actor)
    {
        if (state.Phase != RoundPhase.Hunting ||
            state.Escape is not { } escape)
            return null;

        if (escape.ExitUnlocked)
        {
            // Targets a point 0.3 units along +X from the exit, on floor 0.
            var exit = escape.ExitPosition + Vector2.UnitX * 0.3f;
            return ToIntent(RouteToward(state, actor, exit, 0));
        }
        // At a reachable seal that is free or already theirs, the hider stands still and faces it.
        var ownedSeal = EscapeRules.FindReachableSeal(state, actor);
        if (ownedSeal is not null &&
            (ownedSeal.InteractingActorId is null || ownedSeal.InteractingActorId == actor.Id))
            return ((Vector2.Zero, SafeNormalize(ownedSeal.Position - actor.Position)));
        // Picks the nearest free, unbroken seal, adding 180 squared-distance units per floor of
        // difference. For example, a seal 10 units away on the same floor scores 100, while one 2
        // units away on the next floor scores 184, so the same-floor seal wins.
        var target = escape.RequiredSeals
            .Where(seal => !seal.IsBroken && seal.InteractingActorId is null)
            .MinBy(seal =>
                Vector2.DistanceSquared(actor.Position, seal.Position) +
                180f * Math.Abs(actor.Floor - seal.Floor));
        return target is null ? null : ToIntent(RouteToward(state, actor, target.Position, target.Floor));
    }
    /// <summary>
    /// Guards only hunters with a plan that aren't investigating, aren't watched by a hider and
    /// have no last known target. A null result leaves the normal hunting intent in place.
    /// </summary>
    private (Vector2 Move, Vector2 Aim)? DecideHunterEscapeGuard(GameState state, ActorState actor)
    {
        if (state.Phase != RoundPhase.Hunting ||
            state.Escape is not { } escape ||
            actor.InvestigationTarget.HasValue ||
            !_hunterPlans.TryGetValue(actor.Id, out var hunterPlan) ||
            hunterPlan.WatchedByHider || hunterPlan.LastKnownTarget.HasValue)
            return null;

        // With the exit open, the hunter camps 4 units on the −X side of it, on floor 0.
        if (escape.ExitUnlocked)
            return ToIntent(RouteToward(state, actor, escape.ExitPosition - Vector2.UnitX * 4, 0));
        // Heads to the first unfinished mechanism when on another floor or more than about 3.46
        // units (12 squared) away. Once close, it falls through to seal guarding.
        if (MissionRules.MayUseMechanisms(state) &&
            state.Mission is { } mission &&
            mission.Mechanisms
                .Where((_, index) => !mission.MechanismComplete(index))
                .Select(site => (MissionSite?)site)
                .FirstOrDefault() is { } site &&
            (actor.Floor != site.Floor ||
             Vector2.DistanceSquared(actor.Position, site.Position) > 12f))
            return ToIntent(RouteToward(state, actor, site.Position, site.Floor));

        // Yields 0 or 1 from the id's hash, since a negative remainder of −1 becomes 1. This
        // splits hunters between the first two seals.
        int index = Math.Abs(actor.Id.GetHashCode() % 2);
        var seal = escape.RequiresMission ? escape.Seals[0] :
            escape.Seals[index];
        // Switches to the other seal when the assigned one is broken. With a mission, only the
        // first seal is guarded.
        if (!escape.RequiresMission && seal.IsBroken) seal = escape.Seals[1 - index];
        if (seal.IsBroken) return null;
        var offset = actor.Position - seal.Position;
        // Within 3 units on the seal's floor, the guard yields null and normal behaviour takes
        // over.
        if (actor.Floor == seal.Floor && offset.LengthSquared() <= 9) return null;
        return ToIntent(RouteToward(state, actor, seal.Position, seal.Floor));
    }

    private static (Vector2 Move, Vector2 Aim) AvoidFloorCollapses(GameState state,
        ActorState actor, (Vector2 Move, Vector2 Aim) intent)
    {
        // Checks both the current position and a point 0.9 of the move ahead, so the bot steers
        // off before stepping in.
        var projected = actor.Position + intent.Move * 0.9f;
        FloorCollapseState? dangerous = null;
        float bestDistance = float.MaxValue;
        // Sorting by cell keeps the choice deterministic. With the >= test below, the first of
        // equally close collapses wins.
        foreach (var collapse in state.House.FloorCollapses.Values
            .Where(collapse => collapse.Cell.Floor == actor.Floor)
            .OrderBy(collapse => collapse.Cell.X)
            .ThenBy(collapse => collapse.Cell.Y))
        {
            float radius = AvoidanceRadius(collapse.Stage);
            float distance = MathF.Min(
                Vector2.DistanceSquared(actor.Position, collapse.Cell.Center),
                Vector2.DistanceSquared(projected, collapse.Cell.Center));
            if (distance > radius * radius || distance >= bestDistance) continue;
            dangerous = collapse;
            bestDistance = distance;
        }
        if (dangerous is null) return intent;

        var away = actor.Position - dangerous.Cell.Center;
        // Standing on the cell centre gives no direction, so one bit of the id bytes and cell
        // coordinates picks an axis deterministically.
        if (away.LengthSquared() < 0.01f)
        {
            byte[] identifier = actor.Id.ToByteArray();
            int value = identifier[0] ^ identifier[5] ^ dangerous.Cell.Floor ^
                dangerous.Cell.X ^ dangerous.Cell.Y;
            away = (value & 1) == 0 ? Vector2.UnitX : Vector2.UnitY;
        }
        away = Vector2.Normalize(away);
        var resolved = HouseGeometry.ResolveMovement(state.House, actor.Floor,
            actor.Position, actor.Position + away * 0.8f, allowServicePassage: false);
        // If the 0.8 unit step moves less than 0.2 units, it tries a perpendicular. When that is
        // blocked too, it takes the opposite perpendicular without testing it.
        if (Vector2.DistanceSquared(resolved, actor.Position) < 0.04f)
        {
            var side = new Vector2(-away.Y, away.X);
            resolved = HouseGeometry.ResolveMovement(state.House, actor.Floor,
                actor.Position, actor.Position + side * 0.8f, allowServicePassage: false);
            away = Vector2.DistanceSquared(resolved, actor.Position) >= 0.04f
                ? side : -side;
        }
        // Keeps the original aim unless it is near zero.
        return (away, intent.Aim.LengthSquared() > 0.001f ? intent.Aim : away);
    }

    /// <summary>
    /// Bending and Cracking cells get 2.2 units of clearance, and every other stage 1.55.
    /// </summary>
    private static float AvoidanceRadius(FloorCollapseStage stage) =>
        stage is FloorCollapseStage.Bending or FloorCollapseStage.Cracking ? 2.2f : 1.55f;
    /// <summary>
    /// Hider priority: frozen, already hiding, objectives when calm, panic flight, support, noise
    /// investigation, then wandering.
    /// </summary>
    private (Vector2 Move, Vector2 Aim) DecideHiderMovement(GameState state, ActorState hider)
    {
        if (!hider.CanAct)
        {
            return (Vector2.Zero, hider.Facing);
        }

        var plan = GetHiderPlan(hider);
        var difficulty = DifficultyProfile.For(hider.Difficulty);
        var (immediateThreat, threatDistance) = NearestVisibleHunter(
            state,
            hider,
            HiderSenseRadius + difficulty.SightRadius);
        var (audibleThreat, audibleDistance) = NearestAudibleHunter(
            state, hider, difficulty.HearingRadius * 1.1f);

        if (immediateThreat is not null)
        {
            // A visible hunter keeps the hider panicked for 1.6 seconds, at least one tick. At 30
            // ticks per second that is 48 ticks.
            plan.PanicUntilTick = state.Tick + Math.Max(1,
                (int)(1.6f * _tickRate));
        }
        bool isPanicked = immediateThreat is not null ||
            (audibleThreat is not null && audibleDistance < HiderPanicRadius) ||
            state.Tick < plan.PanicUntilTick ||
            hider.Condition == ActorCondition.Frightened;

        if (hider.HiddenSpotId is int hiddenSpotId &&
            state.House.HideSpots.TryGetValue(hiddenSpotId, out var currentSpot))
        {
            return MaintainHiding(state, hider, plan, currentSpot, immediateThreat, audibleThreat, isPanicked);
        }

        // The hider has left its spot, so the shelter targets are reset for a fresh choice.
        if (plan.OccupiedShelterId is not null)
        {
            plan.OccupiedShelterId = null;
            plan.CurrentShelter = null;
            plan.WanderGoal = null;
        }

        // Objectives run only when no hunter is seen or heard within the panic radius and the
        // hider isn't frightened. This holds even while a panic timer is still running.
        if (threatDistance >= HiderPanicRadius && audibleDistance >= HiderPanicRadius &&
            hider.Condition != ActorCondition.Frightened &&
            (DecideSurvivalMissionMovement(state, hider) ??
             DecideHiderRitualMovement(state, hider) ??
             DecideHiderEscapeMovement(state, hider)) is { } objectiveIntent)
            return objectiveIntent;

        if (isPanicked)
        {
            return FleeToShelter(state, hider, plan, immediateThreat, audibleThreat, audibleDistance, threatDistance, difficulty);
        }

        if (DecideHiderSupportMovement(state, hider) is { } supportIntent)
            return supportIntent;
        if (NearestInterestingNoise(state, hider, plan) is { } cue)
        {
            return InvestigateNoise(state, hider, plan, cue, immediateThreat, audibleThreat);
        }

        return WanderToShelter(state, hider, plan, difficulty);
    }

    /// <summary>
    /// Hiders stand still in the spot. Entering a new spot starts a 14 second dwell deadline, and
    /// panic pushes the deadline to at least 4 seconds from now.
    /// </summary>
    private (Vector2 Move, Vector2 Aim) MaintainHiding(
        GameState state,
        ActorState hider,
        HiderPlan plan,
        HideSpotState currentSpot,
        ActorState? immediateThreat,
        ActorState? audibleThreat,
        bool isPanicked)
    {
        if (plan.OccupiedShelterId != currentSpot.Id)
        {
            plan.OccupiedShelterId = currentSpot.Id;
            plan.DwellDeadlineTick = state.Tick + Math.Max(
                1,
                (int)(HiderDwellSeconds * _tickRate));
        }

        if (isPanicked)
        {
            plan.DwellDeadlineTick = Math.Max(
                plan.DwellDeadlineTick,
                state.Tick + (int)(4f * _tickRate));
        }

        // Faces a seen hunter first, then a heard one, otherwise the spot itself.
        var aim = immediateThreat is not null
            ? SafeNormalize(immediateThreat.Position - hider.Position)
            : audibleThreat is not null
                ? SafeNormalize(audibleThreat.Position - hider.Position)
                : SafeNormalize(currentSpot.Position - hider.Position);

        return (Vector2.Zero, aim);
    }

    /// <summary>
    /// Clears investigation and wander goals, raises low fear, picks a defensive tool, then either
    /// runs or heads for a shelter.
    /// </summary>
    private (Vector2 Move, Vector2 Aim) FleeToShelter(
        GameState state,
        ActorState hider,
        HiderPlan plan,
        ActorState? immediateThreat,
        ActorState? audibleThreat,
        float audibleDistance,
        float threatDistance,
        DifficultyProfile profile)
    {
        plan.PendingInvestigation = null;
        plan.WanderGoal = null;

        if (hider.Fear < 35f)
        {
            // Fear below 35 rises by 18; for example, 30 becomes 48.
            hider.Fear = Math.Min(100, hider.Fear + 18);
        }

        if (immediateThreat is not null && threatDistance < 4.5f && HasTool(hider, ToolKind.FlashCharm))
        {
            plan.PendingTool = ToolKind.FlashCharm;
        }
        else if (audibleThreat is not null && audibleDistance < 9f && HasTool(hider, ToolKind.NoiseMaker))
        {
            plan.PendingTool = ToolKind.NoiseMaker;
        }
        else
        {
            plan.PendingTool = null;
        }

        // A visible hunter within 4.5 units makes the hider run instead of seeking shelter.
        if (immediateThreat is not null && threatDistance < 4.5f)
        {
            return RunAway(state, hider, immediateThreat, audibleThreat);
        }

        // Keeps the current shelter when it is on the hider's floor, unblocked and within 2 units
        // (4 squared) of its interaction point.
        if (plan.CurrentShelter is int currentShelterId &&
            state.House.HideSpots.TryGetValue(
                currentShelterId,
                out var currentShelter) &&
            currentShelter.Floor == hider.Floor &&
            !HidingRules.IsPositionBlocked(
                state.House,
                currentShelter.Floor,
                currentShelter.HiddenPosition,
                currentShelter.Id) &&
            Vector2.DistanceSquared(
                hider.Position,
                currentShelter.InteractionPosition) <= 4)
        {
            return HiderArrivalIntent(
                state,
                hider,
                currentShelter,
                immediateThreat,
                audibleThreat);
        }

        // Runs when no hide spot can be chosen; otherwise the chosen spot becomes the current
        // shelter.
        var bestSpot = ChooseHideSpot(state, hider, plan, immediateThreat, audibleThreat, profile);
        if (bestSpot is null)
        {
            return RunAway(state, hider, immediateThreat, audibleThreat);
        }
        plan.CurrentShelter = bestSpot.Id;
        return HiderArrivalIntent(
            state,
            hider,
            bestSpot,
            immediateThreat,
            audibleThreat);
    }
}

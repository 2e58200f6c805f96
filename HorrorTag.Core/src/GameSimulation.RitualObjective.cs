/*
 * Sets up and runs the ritual match mode. At install it picks a spawn point for each relic kind,
 * an anchor circle and, on some layouts, an alternate circle, all from a random stream seeded by
 * the layout. During play, actors take, carry, drop and deliver relics through TryInteractRitual
 * and DropRitualRelic, and each tick UpdateRitualObjective moves carried relics with their
 * carriers, advances the holdout and checks for escapes. Everything shares State.Ritual, so
 * InstallRitualObjective must run on a generated mansion before the other ritual methods do
 * anything. The same partial also handles route-hazard noise, tag resolution and per-actor timer
 * decay.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    private void InstallRitualObjective()
    {
        if (State.MatchMode != MatchMode.Ritual) return;
        // Ritual mode with no layout throws rather than running without an objective.
        var layout = State.House.Layout ?? throw new InvalidOperationException("Ritual needs a generated mansion.");
        if (_config.RitualTutorial)
        {
            State.Ritual = RitualTutorialLayout.CreateObjective(layout, _config.TickRate);
            return;
        }
        var navigation = HouseNavigation.ForHouse(State.House) ?? throw new InvalidOperationException("Ritual needs a navigable mansion.");
        // The stream is derived only from the layout seed, so the same layout always yields the
        // same relic spots and anchor.
        var random = new DeterministicRandom(layout.Seed ^ 0x1537089C);
        // One relic per enum value; Single throws if the style maps a kind to a room kind that is
        // missing or appears twice.
        var relics = Enum.GetValues<RitualRelicKind>().Select(kind =>
        {
            var roomKind = RitualRules.RelicRoomKind(kind, State.House.Style);
            var room = layout.Rooms.Single(candidate => candidate.Kind == roomKind);
            // Candidate offsets are shuffled by a random sort key, and the first one reachable
            // from the origin on floor 0 wins; First throws if none is reachable.
            var spawn = RitualApproachOffsets.Select(offset => room.Center + offset)
                .Where(point => CanPlaceRitualObject(room, point))
                .OrderBy(_ => random.Next(2048))
                .First(point => navigation.FindPath(Vector2.Zero, 0, point, room.Floor) is not null);
            return new RitualRelic { Kind = kind, SpawnRoomId = room.Id, SpawnFloor = room.Floor, SpawnPosition = spawn, Floor = room.Floor, Position = spawn };
        }).ToArray();
        var outbuildings = State.House.Style == HouseStyle.Outbuildings;
        // First throws unless at least one relic spawned on the ground floor.
        var groundRelicRoom = layout.Rooms.Single(room => room.Id == relics.First(relic => relic.SpawnFloor == 0).SpawnRoomId);
        var exitPosition = EscapeRules.ExitPosition(layout);
        // Outbuildings never get an alternate circle, and even-seed layouts return null inside
        // FindRitualCircleChoices.
        var alternatePair = outbuildings ? null : FindRitualCircleChoices(layout, navigation, exitPosition);
        // Fallback anchor: in outbuildings the ritual room; otherwise a ground-floor room, not a
        // GuestLanding, on the opposite side of Y=0 from the ground relic. For example, relic room
        // Y=4 and room Y=-3 give -12<0, which qualifies. A room at Y=0 never does. Rooms with two
        // or more standing entrances sort first (true before false), then random order.
        var anchor = alternatePair is { } alternates ? alternates.Anchor : layout.Rooms.Where(room => room.Floor == 0 && (outbuildings
            ? room.Kind == MansionRoomKind.RitualRoom
            : room.Kind != MansionRoomKind.GuestLanding && room.Center.Y * groundRelicRoom.Center.Y < 0))
            .OrderByDescending(room => CountStandingEntrances(room) >= 2)
            .ThenBy(_ => random.Next(2048))
            .SelectMany(room => RitualApproachOffsets.Select(offset => (room, room.Center + offset)))
            .Where(candidate => CanPlaceRitualObject(candidate.room, candidate.Item2) && navigation.FindPath(Vector2.Zero, 0, candidate.Item2, candidate.room.Floor) is not null)
            .Select(candidate => new RitualCircle(candidate.room.Id, candidate.room.Floor, candidate.Item2))
            .First();
        // Required ticks scale with tick rate: if HoldoutSeconds were 10 at 30 ticks per second,
        // the holdout needs 300 ticks.
        State.Ritual = new RitualState { Relics = relics.AsReadOnly(), AnchorRoomId = anchor.RoomId, AnchorFloor = anchor.Floor, AnchorPosition = anchor.Position, ExitPosition = exitPosition, AlternateCircle = alternatePair is { } pair ? pair.Alternate : null, HoldoutRequiredTicks = RitualRules.HoldoutSeconds * _config.TickRate };
    }

    /// <summary>
    /// A point needs 0.6 units of clearance from furniture, plus the drop-safety checks.
    /// </summary>
    private bool CanPlaceRitualObject(MansionRoom room, Vector2 point) =>
        room.Contains(point) && IsRitualDropSafe(room.Floor, point) && !HidingRules.OverlapsFurniture(State.House, room.Floor, point, 0.6f);

    /// <summary>
    /// The priority is deliver a held relic, then commit to a circle, then pick up a relic. It
    /// returns true when one of these consumed the interaction.
    /// </summary>
    private bool TryInteractRitual(ActorState actor)
    {
        var ritual = State.Ritual;
        if (ritual is null) return false;
        if (RitualRules.CanDeliver(State, actor) && RitualRules.HeldRelic(State, actor.Id) is { } carried)
        {
            carried.CarrierId = null;
            carried.Delivered = true;
            carried.Position = ritual.AnchorPosition;
            carried.Floor = ritual.AnchorFloor;
            // Only human players outside the tutorial earn a manor task for a delivery.
            if (!actor.IsBot && !_config.RitualTutorial) actor.ManorTasks++;
            Emit(IncidentKind.RitualRelicDelivered, ritual.AnchorPosition, actor.Id, null, $"{RitualRules.RelicName(carried.Kind)} placed at the altar.", ritual.AnchorFloor);
            // The holdout is announced on delivery only when there is no alternate; with an
            // alternate it starts when someone commits a circle below.
            if (ritual.AllRelicsDelivered && ritual.AlternateCircle is null) Emit(IncidentKind.RitualHoldoutStarted, ritual.AnchorPosition, actor.Id, null, "The ritual awakens. Hold the circle.", ritual.AnchorFloor);
            return true;
        }
        // When the ritual requires a player, bots cannot commit a circle.
        if ((!ritual.RequiresPlayer || !actor.IsBot) && RitualRules.FindReachableCircle(State, actor) is { } chosen)
        {
            ritual.CommittedCircle = chosen;
            // Committing is expected to make ActiveCircle non-null, so the result is unwrapped
            // directly.
            var active = ritual.ActiveCircle!.Value;
            Emit(IncidentKind.RitualHoldoutStarted, active.Position, actor.Id, null, chosen == RitualCircleChoice.Gallery ? "The Gallery Circle ignites." : "The Inner Circle ignites.", active.Floor);
            return true;
        }
        if (RitualRules.FindReachableRelic(State, actor) is not { } relic) return false;
        relic.CarrierId = actor.Id;
        relic.Position = actor.Position;
        relic.Floor = actor.Floor;
        // Picking up a relic forces the flashlight off.
        actor.FlashlightOn = false;
        Emit(IncidentKind.RitualRelicTaken, actor.Position, actor.Id, null, $"{RitualRules.RelicName(relic.Kind)} taken.", actor.Floor);
        return true;
    }

    /// <summary>
    /// It returns false only when nothing is held. A refused voluntary drop still returns true so
    /// the action counts as handled.
    /// </summary>
    private bool DropRitualRelic(ActorState actor, bool forced = true)
    {
        var relic = RitualRules.HeldRelic(State, actor.Id);
        if (relic is null) return false;
        Vector2? dropPosition = null;
        // A voluntary drop needs the actor out of hiding and near floor level (≤0.2). Probe points
        // sit 1.45 times each approach offset out. A forced drop needs only line of sight, while a
        // voluntary one needs a walkable segment.
        if (forced || actor.HiddenSpotId is null && actor.VerticalPosition <= 0.2f)
            dropPosition = RitualApproachOffsets.Select(offset => actor.Position + 1.45f * offset)
                .Where(point => IsRitualDropSafe(actor.Floor, point) && !HouseGeometry.CrossesClosedDoor(State.House, actor.Floor, actor.Position, point)
                    && (forced ? HouseGeometry.HasLineOfSight(State.House, actor.Floor, actor.Position, point) : HouseGeometry.HasWalkableSegment(State.House, actor.Floor, actor.Position, point)))
                .Select(point => (Vector2?)point).FirstOrDefault();
        // A refused voluntary drop leaves the relic with its carrier.
        if (dropPosition is null && !forced)
        {
            RejectAction(actor, "Move onto clear floor to drop the relic."); return true;
        }
        relic.CarrierId = null;
        // A forced drop with no valid spot sends the relic back to its spawn room and floor.
        relic.Position = dropPosition ?? relic.SpawnPosition;
        relic.Floor = dropPosition is null ? relic.SpawnFloor : actor.Floor;
        Emit(IncidentKind.RitualRelicDropped, relic.Position, actor.Id, null, $"{RitualRules.RelicName(relic.Kind)} dropped.", relic.Floor);
        return true;
    }

    /// <summary>
    /// It rejects points within a 2.1 staircase margin on this floor and points closer than 1.8
    /// units to a collapse (3.24 is 1.8 squared).
    /// </summary>
    private bool IsRitualDropSafe(int floor, Vector2 point) => HidingRules.IsSafeWorldPosition(State.House, floor, point, _config)
        && !State.House.Staircases.Values.Any(stair => stair.Connects(floor) && stair.Contains(point, 2.1f, StairClearanceY))
        && !State.House.FloorCollapses.Values.Any(collapse => collapse.Cell.Floor == floor && Vector2.DistanceSquared(collapse.Cell.Center, point) < 3.24f);

    // Heavy relics drag a readable trail so climbers cannot simply outpace Observatory.
    private void RecordRitualRelicMovement(ActorState actor, RitualRelic relic, Vector2 previousPosition)
    {
        // Crouching, or moving less than about 0.032 units since the last position, makes no
        // trail.
        if (actor.IsCrouching || Vector2.DistanceSquared(actor.Position, previousPosition) < 0.001f) return;
        // A knock comes every 2 seconds when sprinting and every 4 otherwise, for example 60 or
        // 120 ticks at 30 per second; the minimum of 1 keeps the modulo valid.
        var cadence = Math.Max(1, (int)((actor.IsSprinting ? 2f : 4f) * _config.TickRate));
        // Each kind is offset by its value in seconds, so different relics knock on different
        // ticks. For kind 1 at 30 ticks per second with cadence 120, knocks fall on ticks 90, 210,
        // and so on.
        if ((State.Tick + (byte)relic.Kind * _config.TickRate) % cadence != 0) return;
        actor.Noise = MathF.Max(actor.Noise, 1.35f);
        Emit(IncidentKind.RitualRelicNoise, actor.Position, actor.Id, null, $"{RitualRules.RelicName(relic.Kind)} knocks against its carrier.", actor.Floor);
    }

    private void UpdateRitualObjective()
    {
        // Relic tracking and the holdout only advance during the hunting phase.
        if (State.Phase != RoundPhase.Hunting || State.Ritual is not { } ritual) return;
        foreach (var relic in ritual.Relics)
            if (relic.CarrierId is { } carrierId)
            {
                // If the carrier no longer exists, the relic resets to its spawn point instead of
                // staying orphaned.
                if (!State.Actors.TryGetValue(carrierId, out var carrier)) { relic.CarrierId = null; relic.Position = relic.SpawnPosition; relic.Floor = relic.SpawnFloor; }
                else { relic.Position = carrier.Position; relic.Floor = carrier.Floor; }
            }
        // Nothing advances while a mission is not ready, before every relic is delivered, or while
        // an alternate layout has no committed circle.
        if (State.Mission is { Ready: false } || !ritual.AllRelicsDelivered || ritual.ActiveCircle is not { } active) return;

        if (!ritual.ExitUnlocked)
        {
            // Any contesting actor freezes the holdout, and so does having no actor able to bind
            // the circle.
            ritual.HoldoutContested = State.Actors.Values.Any(actor => RitualRules.IsContesting(State, active, actor));
            if (ritual.HoldoutContested || !State.Actors.Values.Any(actor => RitualRules.CanBindCircle(State, actor))) return;
            ritual.HoldoutTicks++;
            // ExitUnlocked is re-read after the increment. Once it becomes true, the outer check
            // skips this block on later ticks, so the exit incident is emitted exactly once.
            if (!ritual.ExitUnlocked) return;
            Emit(IncidentKind.RitualExitOpened, ritual.ExitPosition, detail: State.House.Style == HouseStyle.Outbuildings
            ? "The escape hatch unlocks. Run for the yard."
            : "The front gate breaks open. Escape through the Entrance Gallery.", floor: 0);
        }
        foreach (var escaper in State.Actors.Values)
        {
            // Only acting hiders out of hiding, not falling, near floor level and at the exit can
            // escape; bots are excluded when a player is required.
            if ((ritual.RequiresPlayer && escaper.IsBot) || escaper.Team != Team.Hider || !escaper.CanAct || escaper.HiddenSpotId is not null
                || escaper.IsInFallSequence || escaper.VerticalPosition > 0.2f || !RitualRules.IsAtExit(ritual, escaper, State.House.Style)) continue;
            // In mission mode every eligible escaper is recorded. Otherwise the first escaper in
            // iteration order ends the round at once.
            if (State.Mission is not null) MarkMissionEscape(escaper);
            else
            {
                ritual.EscapedActorId = escaper.Id;
                escaper.Condition = ActorCondition.Escaped;
                EndRound(RoundPhase.HidersWon, "The ritual held and a hider escaped Blackwood Manor.");
                return;
            }
        }
    }

    /// <summary>
    /// It returns an anchor near the exit that faces the gallery and a farther alternate, or null
    /// when no such pair exists.
    /// </summary>
    private (RitualCircle Anchor, RitualCircle Alternate)? FindRitualCircleChoices(
        HouseLayout layout, HouseNavigation navigation, Vector2 exit)
    {
        // Reserve a reachable second circle for roughly half of the layouts.
        if ((layout.Seed & 1) == 0) return null;

        var house = State.House;
        var candidates = new List<CircleCandidate>();
        // At most one candidate per room: the first offset passing every check is kept and the
        // rest are skipped.
        foreach (var room in layout.Rooms.Where(room => room.Floor == 0
            && room.Kind is not (MansionRoomKind.GuestLanding or MansionRoomKind.Ossuary)))
            foreach (var offset in RitualApproachOffsets)
            {
                var point = room.Center + offset;
                if (!RitualRules.IsCircleFootprintClear(house, room, point) || !CanPlaceRitualObject(room, point)) continue;
                var (approaches, sideApproach, galleryApproach) = InspectCircleApproaches(house, room, point);
                if (approaches == 0) continue;
                var path = navigation.FindPath(point, 0, exit, 0);
                if (path is null) continue;
                // The walk is infinite when the route leaves the ground floor, which drops the
                // candidate.
                var walk = StandingPathLength(navigation, path, point, exit);
                if (!float.IsFinite(walk)) continue;
                candidates.Add(new(new(room.Id, 0, point), walk, approaches, sideApproach, galleryApproach));
                break;
            }

        // Primaries must have a vertical-door approach and lie within 26 walking units of the
        // exit. They are tried shortest first, with room id breaking ties.
        foreach (var primary in candidates.Where(candidate => candidate.FacesGallery && candidate.ExitWalk <= 26f)
            .OrderBy(candidate => candidate.ExitWalk).ThenBy(candidate => candidate.Circle.RoomId))
        {
            // An alternate needs a different room, two or more entrances and a side approach. Its
            // walk must be longer by the tradeoff and its straight-line distance at least 6
            // farther. Ones not facing the gallery sort first (false before true), then those with
            // three or more entrances, then shorter walks.
            if (candidates.Where(candidate => candidate.Circle.RoomId != primary.Circle.RoomId
                && candidate.Entrances >= 2 && candidate.HasSideApproach
                && candidate.ExitWalk >= primary.ExitWalk + RitualRules.MinimumCircleExitTradeoff
                && Vector2.Distance(candidate.Circle.Position, exit) >= Vector2.Distance(primary.Circle.Position, exit)
                    + 6f)
                .OrderBy(candidate => candidate.FacesGallery).ThenBy(candidate => candidate.Entrances < 3)
                .ThenBy(candidate => candidate.ExitWalk).ThenBy(candidate => candidate.Circle.RoomId)
                .Select(candidate => (RitualCircle?)candidate.Circle).FirstOrDefault() is { } alternate)
                return (primary.Circle, alternate);
        }
        return null;
    }

    /// <summary>
    /// It counts open doors on the room's floor that straddle its boundary and have a walkable
    /// segment from the point to the room beyond.
    /// </summary>
    private static (int ApproachCount, bool HasSideApproach, bool HasGalleryApproach) InspectCircleApproaches(
        HouseState house, MansionRoom room, Vector2 point)
    {
        int approaches = 0;
        var sideApproach = false;
        var galleryApproach = false;
        foreach (var door in house.Doors.Values)
        {
            if (door.Floor != room.Floor || door.IsLocked || door.IsBarricaded || door.IsSealed) continue;
            // Probes sit 1 unit either side of the door along its normal: Y for horizontal doors,
            // X for vertical ones.
            var normal = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
            var inside = door.Position + normal;
            var outside = door.Position - normal;
            var insideContained = room.Contains(inside);
            // If both probes fall inside, or both outside, the door is not on this room's edge.
            if (insideContained == room.Contains(outside)) continue;
            var outsidePoint = insideContained ? outside : inside;
            var target = HouseGeometry.FindRoom(house, room.Floor, outsidePoint);
            if (target is null || !HouseGeometry.HasWalkableSegment(house, room.Floor, point, outsidePoint)) continue;
            approaches++;
            // A side approach is a door into a GuestLanding that is at most 5 units deep in Y.
            sideApproach |= target.Kind == MansionRoomKind.GuestLanding && target.Size.Y <= 5f;
            galleryApproach |= door.Orientation == DoorOrientation.Vertical;
        }
        return (approaches, sideApproach, galleryApproach);
    }

    /// <summary>
    /// It sums the polyline from start through each waypoint to the destination. For example, (0,0)
    /// to waypoint (3,4) to (3,10) gives 5+6=11.
    /// </summary>
    private static float StandingPathLength(HouseNavigation navigation, List<int> path, Vector2 start, Vector2 destination)
    {
        float length = 0f;
        foreach (var id in path)
        {
            var waypoint = navigation.GetWaypoint(id);
            if (waypoint.Floor != 0) return float.PositiveInfinity;
            length += Vector2.Distance(start, waypoint.Position);
            start = waypoint.Position;
        }
        return length + Vector2.Distance(start, destination);
    }

    private void ObserveRoomRouteCrossing(ActorState actor, int previousFloor, Vector2 previousPosition)
    {
        // It only fires when a grounded, visible, non-crouching actor moves on the same floor from
        // outside a route zone into it.
        if (State.Phase != RoundPhase.Hunting || previousFloor != actor.Floor || actor.IsCrouching
            || actor.HiddenSpotId is not null || actor.IsInFallSequence || actor.VerticalPosition > 0.18f
            || Vector2.DistanceSquared(previousPosition, actor.Position) < 0.0025f
            || RoomRouteRules.At(State.House, actor.Floor, actor.Position) is not { } zone || zone.Contains(previousPosition)) return;
        // Pans and steam ignore a hider who is not sprinting and a non-hider whose noise is below
        // 0.35.
        if (zone.Hazard is RoomRouteHazard.LoosePans or RoomRouteHazard.SteamJet
            && (actor.Team == Team.Hider ? !actor.IsSprinting : actor.Noise < 0.35f)) return;
        actor.Noise = MathF.Max(actor.Noise, zone.Hazard == RoomRouteHazard.SteamJet ? 1.15f : 2.55f);
        // Steam also blinds the actor for 0.85 seconds, never shortening a longer existing
        // blindness.
        if (zone.Hazard == RoomRouteHazard.SteamJet) actor.SteamBlindedUntilTick = Math.Max(actor.SteamBlindedUntilTick, DeadlineAfter(0.85f));
        Emit(IncidentKind.RoomRouteCrossed, zone.Position, actor.Id, detail: zone.Hazard.ToString(), floor: zone.Floor);
    }

    private void ResolveTags()
    {
        // Both arrays are sorted by Id so tags resolve in a deterministic order; the Team checks
        // inside the loops read each actor's current team, not its team when the snapshot was
        // taken.
        var haunted = State.Actors.Values.Where(actor => actor.Team == Team.Haunted).OrderBy(actor => actor.Id).ToArray();
        var hiders = State.Actors.Values.Where(actor => actor.Team == Team.Hider).OrderBy(actor => actor.Id).ToArray();
        foreach (var hunter in haunted)
        {
            if (hunter.Team != Team.Haunted) continue;
            foreach (var hider in hiders)
            {
                if (hider.Team != Team.Hider || hider.IsInFallSequence || hider.HiddenSpotId is not null) continue;
                if (hunter.Floor != hider.Floor || Vector2.Distance(hunter.Position, hider.Position) > _config.CaptureDistance) continue;
                // The boolean flag is true when either actor stands in a service passage.
                if (!HouseGeometry.HasLineOfSight(State.House, hunter.Floor, hunter.Position, hider.Position,
                    HouseGeometry.IsInServicePassage(State.House, hider.Floor, hider.Position, 0f)
                        || HouseGeometry.IsInServicePassage(State.House, hunter.Floor, hunter.Position, 0f))) continue;
                // The announcement text is used only outside missions, the Observatory case and
                // voodoo mode.
                var message = State.Mission is null && State.ObservatoryCase is null && !VoodooRules.IsEnabled(State) ? "The hunt changes hands." : "";
                // After a successful tag, this hunter stops checking further hiders for the rest
                // of the call.
                if (TryTagActors(hunter, hider, message)) break;
            }
        }
    }

    private void UpdateTimers(ActorState actor)
    {
        // Noise decays at 0.25 and fear at 1.5 per second, and both clamp at zero.
        actor.Noise = MathF.Max(0f, actor.Noise - _config.FixedDelta * 0.25f);
        actor.Fear = MathF.Max(0f, actor.Fear - _config.FixedDelta * 1.5f);
        actor.RevealedTimer = MathF.Max(0f, actor.RevealedTimer - _config.FixedDelta);
        // Keys are copied first because the dictionary is written while iterating.
        foreach (var kind in actor.Cooldowns.Keys.ToArray()) actor.Cooldowns[kind] = MathF.Max(0f, actor.Cooldowns[kind] - _config.FixedDelta);
        // The RecoveringFromTag timer is not counted down here.
        if (actor.ConditionTimer <= 0f || actor.Condition == ActorCondition.RecoveringFromTag) return;
        actor.ConditionTimer = MathF.Max(0f, actor.ConditionTimer - _config.FixedDelta);
        // Only Frightened and Stunned return to Active when the timer expires; other conditions
        // stay with a zero timer.
        if (actor.ConditionTimer <= 0f && actor.Condition is ActorCondition.Frightened or ActorCondition.Stunned)
        {
            if (actor.IsRecoveringFromFall) actor.FallProgress = 0f;
            actor.Condition = ActorCondition.Active;
        }
    }
}

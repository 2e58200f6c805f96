/*
 * Runs the round clock and end-of-round teardown, tag-mode role swaps, hider lure scoring,
 * teamwork actions and the curated versus passage warning. AdvanceRoundClock moves Hiding into
 * Hunting and, when hunting time runs out, hands off to mission resolution or EndRound, which
 * clears per-round state including the _tagLures entries that TrackTagLure writes and
 * UpdateTagLures scores. TryTagActors checks CanTagActors, then either defers to voodoo or mission
 * capture or swaps both actors' roles through ConfigureForRole and pushes them apart with
 * SeparateTaggedPair. ApplyTeamworkAction routes player and bot requests to pings, door cracking,
 * bot orders, bracing, item passing and scouting, with bracing kept in _bracedDoors, _braceReadyAt
 * and _creditedBraces.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// Takes one fixed step off the phase timer, clamped at zero, so a timer of 0.01 with a step of
    /// 0.0167 lands on 0 rather than going negative.
    /// </summary>
    private void AdvanceRoundClock()
    {
        State.PhaseTimeRemaining = MathF.Max(0, State.PhaseTimeRemaining - _config.FixedDelta);
        if (State.Phase == RoundPhase.Hiding && State.PhaseTimeRemaining <= 0)
        {
            State.Phase = RoundPhase.Hunting;
            State.PhaseTimeRemaining = _config.RoundTimeSeconds;
            // Returning here keeps a zero or negative RoundTimeSeconds from ending the hunt in the
            // same step it starts.
            return;
        }

        if (State.Phase != RoundPhase.Hunting || State.PhaseTimeRemaining > 0) return;
        // Missions and observatory cases decide their own timeout outcome, so the mode-based
        // winners below apply only without them.
        if (State.Mission is not null || State.ObservatoryCase is not null)
        {
            ResolveMissionOutcome(timeExpired: true);
            return;
        }

        // In Escape and Ritual the clock favours the haunted side; every other mode, Tag included,
        // gives the win to the hiders.
        switch (State.MatchMode)
        {
            case MatchMode.Escape:
                EndRound(RoundPhase.HauntedWon, "The seals held until dawn.");
                break;
            case MatchMode.Ritual:
                EndRound(RoundPhase.HauntedWon, "The manor stopped the ritual.");
                break;
            default:
                EndRound(RoundPhase.HidersWon, "The current hiders survived until dawn.");
                break;
        }
    }

    private void EndRound(RoundPhase result, string detail)
    {
        State.HorrorDirector.ActiveWatcher = null;
        // The blackout figure's light must be restored while ActiveHaunting is still readable; it
        // ends up on only if its fuse circuit has power and it is normally lit.
        if (State.HorrorDirector.ActiveHaunting is { Kind: HauntingKind.BlackoutFigure } blackout
            && State.House.Lights.TryGetValue(blackout.PropId, out var blackoutLight))
            blackoutLight.IsOn = !FuseCircuitRules.IsUnpowered(State.House, blackoutLight) && IsNormallyLit(blackoutLight);
        State.HorrorDirector.ActiveHaunting = null;
        State.SprintTracks.Clear();
        State.Flares.Clear();
        State.LooseProps.Clear();
        ClearVoodooDolls();
        // Iterates a snapshot so the loop never enumerates the dictionary it is writing to; each
        // rescue keeps only its Used flag and loses its other state.
        foreach (var rescue in State.MissionRescues.ToArray())
            State.MissionRescues[rescue.Key] = new MissionRescue(rescue.Value.Used, null, 0);
        EndFuseOverloads();
        State.Escape?.ClearChannels();
        State.Escape?.Shortcut?.ClearPrime();
        _tagLures.Clear();
        if (State.Ritual is { } endedRitual) endedRitual.HoldoutContested = false;
        // Does nothing without an observatory case; otherwise clears joint work, the solo
        // self-release deadline and rescue signal timers, then records and publishes the round end
        // in the case journal.
        void FinishMissionPursuit()
        {
            if (State.ObservatoryCase is not { } caseState) return;
            caseState.JointWork = default;
            caseState.SoloSelfReleaseUntilTick = 0;
            caseState.RescueSignalReadyAtTicks.Clear();
            RecordCaseEvent(ObservatoryCaseEventKind.RoundEnded, null, null, null);
            caseState.PublishPursuitJournal();
        }
        FinishMissionPursuit();
        // Clears transient effects on every actor but leaves team, kind and archetype as they are.
        foreach (var actor in State.Actors.Values)
        {
            actor.IsSprinting = false;
            actor.HideStreakTicks = 0;
            actor.ClearDoorPuzzle();
            ReleaseGazeLock(actor, false, "The Doll's grip breaks.");
            actor.FusePuzzleFloor = null;
            actor.NightVisionActive = false;
            actor.BlindedUntilTick = 0;
            actor.VeiledUntilTick = 0;
            if (actor.WraithCling.HasValue) ClearWraithCling(actor);
            actor.SteamBlindedUntilTick = 0;
            actor.PropStaggerImmuneUntilTick = 0;
        }
        foreach (var door in State.House.Doors.Values.Where(door => door.HauntSealUntilTick > 0))
            ReleaseHauntSeal(door, null, false, false);
        foreach (var door in State.House.Doors.Values.Where(DeadboltRules.IsActive))
            ReleaseDeadbolt(door, null, false, false);
        // The result phase is written only after all cleanup, just before the RoundEnded incident
        // is emitted.
        State.Phase = result;
        Emit(IncidentKind.RoundEnded, Vector2.Zero, null, null, detail);
    }

    /// <summary>
    /// Returns false without side effects when the tag is not allowed. In plain tag the two actors
    /// trade teams, and the new hunter gets a random archetype other than the old hunter's.
    /// </summary>
    private bool TryTagActors(ActorState hunter, ActorState hider, string detail)
    {
        if (!CanTagActors(hunter, hider)) return false;
        if (VoodooRules.IsEnabled(State)) return KillVoodooHider(hunter, hider, detail);
        if (State.Mission is not null || State.ObservatoryCase is not null) return CaptureMissionHider(hunter, hider, detail);
        var currentArchetype = hunter.HunterArchetype;
        var currentIndex = Array.IndexOf(TagArchetypes, currentArchetype);
        var nextIndex = _tagArchetypes.Next(TagArchetypes.Length - 1);
        // Shifting draws at or above the current index skips it: with four archetypes and the
        // current at index 1, a draw of 0 stays 0 while draws of 1 or 2 become 2 or 3.
        if (nextIndex >= currentIndex) nextIndex++;
        // Captured before SeparateTaggedPair moves anyone, so the incident reports where the tag
        // happened.
        var taggedPosition = hider.Position;
        // Only human hunters accumulate tag counts.
        if (!hunter.IsBot) hunter.HunterTags++;
        // Held relics and props are dropped while the hider is still a hider, before it becomes
        // the hunter.
        DropRitualRelic(hider, forced: true);
        DropHeldLooseProp(hider);
        ConfigureForRole(hunter, Team.Hider, currentArchetype);
        ConfigureForRole(hider, Team.Haunted, TagArchetypes[nextIndex]);
        // Arguments are swapped on purpose: the tagged hider is now the hunter, and the former
        // hunter is the new hider that gets moved.
        SeparateTaggedPair(hider, hunter);
        _ai.ResetActor(hunter.Id);
        _ai.ResetActor(hider.Id);
        Emit(IncidentKind.ActorTagged, taggedPosition, hunter.Id, hider.Id,
            $"{hider.DisplayName} is now the hunter. {hunter.DisplayName} must hide. {detail}",
            hunter.Floor, currentArchetype);
        return true;
    }

    /// <summary>
    /// Every condition must hold. Because the floors must match, the closed-door test can use the
    /// hunter's floor for both positions; tag immunity on either side blocks the tag.
    /// </summary>
    private bool CanTagActors(ActorState hunter, ActorState hider) => State.Phase == RoundPhase.Hunting
        && hunter.Id != hider.Id
        && hunter.Team == Team.Haunted && hider.Team == Team.Hider
        && hunter.CanAct && hider.CanAct && !hunter.IsInFallSequence && !hider.IsInFallSequence
        && hunter.Floor == hider.Floor
        && hunter.WraithCling is null
        && hunter.VeiledUntilTick <= State.Tick
        && !IsTagImmune(hunter) && !IsTagImmune(hider)
        && !HouseGeometry.CrossesClosedDoor(State.House, hunter.Floor, hunter.Position, hider.Position);

    /// <summary>
    /// Fully resets an actor for a new role. Haunted actors begin in RecoveringFromTag with a
    /// timer, hiders start active with their flashlight on, and both receive fresh tag immunity.
    /// </summary>
    private void ConfigureForRole(ActorState actor, Team team, HunterArchetype archetype)
    {
        actor.Team = team;
        actor.Kind = team == Team.Haunted
            ? actor.IsBot ? ActorKind.HunterBot : ActorKind.Hunter
            : actor.IsBot ? ActorKind.HiderBot : ActorKind.Human;
        actor.HunterArchetype = archetype;
        actor.Condition = team == Team.Haunted ? ActorCondition.RecoveringFromTag : ActorCondition.Active;
        actor.ConditionTimer = team == Team.Haunted ? HunterTagRecoverySeconds : 0;
        actor.HiddenSpotId = null;
        actor.HideStreakTicks = 0;
        actor.ClearDoorPuzzle();
        ReleaseGazeLock(actor, true, "The Doll's grip breaks.");
        actor.Stamina = 100;
        actor.Fear = 0;
        actor.Noise = 0;
        actor.FlashlightOn = team == Team.Hider;
        actor.NightVisionActive = false;
        actor.BlindedUntilTick = 0;
        actor.VeiledUntilTick = 0;
        actor.WraithCling = null;
        actor.FusePuzzleFloor = null;
        actor.VoiceActivity = 0;
        actor.IsWhispering = false;
        actor.IsCrouching = false;
        actor.IsHoldingBreath = false;
        actor.IsSprinting = false;
        actor.VerticalPosition = 0;
        actor.VerticalVelocity = 0;
        actor.FallProgress = 0;
        actor.StillTime = 0;
        actor.RevealedTimer = 0;
        actor.InvestigationTarget = null;
        actor.InvestigationFloor = actor.Floor;
        actor.InvestigationTimer = team == Team.Haunted
            ? NextInvestigationInterval(actor.Difficulty) : 0;
        // The Max guarantees immunity runs for at least one step even when TagImmunitySeconds is
        // zero.
        actor.TagImmunityUntilTick = Math.Max(DeadlineAfter(_config.FixedDelta),
            DeadlineAfter(_config.TagImmunitySeconds));
        actor.Tools.Clear();
        actor.Cooldowns.Clear();
        if (team == Team.Hider)
        {
            actor.Tools[ToolKind.Barricade] = _config.StartingTools;
            actor.Tools[ToolKind.DoorLock] = 1;
            actor.Tools[ToolKind.FlashCharm] = 1;
            actor.Tools[ToolKind.NoiseMaker] = 1;
            // FlareSpent survives role swaps, so a hider who already used a flare does not get
            // another.
            if (!actor.FlareSpent) actor.Tools[ToolKind.Flare] = 1;
        }
        else foreach (var ability in Enum.GetValues<AbilityKind>()) actor.Cooldowns[ability] = 0;
    }

    /// <summary>
    /// Counts the recovery timer down in whole ticks to avoid float drift: a timer of 0.05 s at
    /// TickRate 60 rounds to 3 ticks, drops to 2, and is stored as 2 × FixedDelta. Reaching zero
    /// makes the actor Active.
    /// </summary>
    private void AdvanceTagRecovery(ActorState actor)
    {
        if (actor.Condition != ActorCondition.RecoveringFromTag) return;
        var remainingTicks = MathF.Round(actor.ConditionTimer * _config.TickRate) - 1;
        actor.ConditionTimer = MathF.Max(remainingTicks, 0) * _config.FixedDelta;
        if (remainingTicks <= 0) actor.Condition = ActorCondition.Active;
    }

    /// <summary>
    /// The deadline tick itself is no longer immune.
    /// </summary>
    private bool IsTagImmune(ActorState actor) => State.Tick < actor.TagImmunityUntilTick;

    /// <summary>
    /// Pushes the new hider at least CaptureDistance + 0.76 from the new hunter. It tries away,
    /// both sides, toward and the four diagonals, first at that distance and then 0.76 farther, and
    /// takes the first candidate that survives movement clipping and the safety and clearance
    /// checks. If none does, the hider stays where it is.
    /// </summary>
    private void SeparateTaggedPair(ActorState newHunter, ActorState newHider)
    {
        var distance = MathF.Max(_config.TagSeparationDistance, _config.CaptureDistance + 0.76f);
        var away = SafeDirection(newHider.Position - newHunter.Position, newHider.Id);
        var side = new Vector2(-away.Y, away.X);
        var directions = new[]
        {
            away, side, -side, -away,
            SafeDirection(away + side, newHider.Id), SafeDirection(away - side, newHider.Id),
            SafeDirection(-away + side, newHider.Id), SafeDirection(-away - side, newHider.Id),
        };
        foreach (var candidateDistance in new[] { distance, distance + 0.76f })
            foreach (var direction in directions)
            {
                var candidate = newHunter.Position + direction * candidateDistance;
                // Movement is resolved from the hider's current spot, so walls can shorten the
                // push; a result that ends up within CaptureDistance + 0.38 of the hunter is
                // rejected.
                candidate = HidingRules.ResolveMovement(State.House, newHider.Floor,
                    newHider.Position, candidate);
                if (Vector2.Distance(candidate, newHunter.Position) < _config.CaptureDistance + 0.38f
                    || !HidingRules.IsSafeWorldPosition(State.House, newHider.Floor, candidate, _config)
                    || !HidingRules.HasActorClearance(State, newHider, newHider.Floor, candidate)) continue;
                newHider.Position = candidate;
                return;
            }
    }

    /// <summary>
    /// Normalizes vectors longer than 0.01. Anything shorter falls back to one of eight 45°
    /// directions taken from the low three bits of the actor id's first byte, so the same actor
    /// always gets the same direction; bits equal to 3 give 135°.
    /// </summary>
    private static Vector2 SafeDirection(Vector2 value, Guid actorId)
    {
        if (value.LengthSquared() > 0.0001f) return Vector2.Normalize(value);
        var id = actorId.ToByteArray();
        var angle = (id[0] & 7) * MathF.PI / 4;
        return new(MathF.Cos(angle), MathF.Sin(angle));
    }

    /// <summary>
    /// Records a lure only for a human hider in Tag mode during Hunting who is still under the lure
    /// cap. It lists each able hunter on the hider's floor that is at least 4.25 from the source
    /// and can hear it. The entry is keyed by hider, so a newer lure replaces the older one, and
    /// nothing is stored when no hunter qualifies.
    /// </summary>
    private void TrackTagLure(ActorState actor, IncidentKind kind, Vector2 source)
    {
        if (State.MatchMode != MatchMode.Tag || State.Phase != RoundPhase.Hunting
            || actor.IsBot || TagJobsRules.CompletedLures(actor) >= TagJobsRules.MaximumLures) return;
        List<HunterApproach> approaches = [];
        foreach (var hunter in State.Actors.Values)
        {
            if (hunter.Team != Team.Haunted || !hunter.CanAct
                || hunter.IsInFallSequence || hunter.Floor != actor.Floor) continue;
            var startDistance = Vector2.Distance(hunter.Position, source);
            if (startDistance < 4.25f) continue;
            if (!CanHearTagLure(hunter, kind, source, actor.Floor)) continue;
            approaches.Add(new(hunter.Id, startDistance));
        }
        if (approaches.Count > 0)
            _tagLures[actor.Id] = new(kind, source, actor.Position, actor.Floor, State.Tick,
                DeadlineAfter(LureLifetimeSeconds), approaches);
    }

    /// <summary>
    /// Rattles use the rattle rule; other sounds use acoustic propagation with the hunter's
    /// difficulty hearing radius times its archetype multiplier times 1.9.
    /// </summary>
    private bool CanHearTagLure(ActorState hunter, IncidentKind kind, Vector2 source, int floor) =>
        kind == IncidentKind.HiderRattle
            ? RoundScoreRules.CanHearRattle(State.House, hunter, source, floor)
            : AcousticRules.Propagation(State.House, hunter.Floor, hunter.Position, floor, source,
                DifficultyProfile.For(hunter.Difficulty).HearingRadius
                    * HunterProfile.For(hunter.HunterArchetype).HearingMultiplier * 1.9f).IsAudible;

    /// <summary>
    /// Walks lures ordered by creation tick and then hider id so the results are deterministic, and
    /// works on a snapshot because entries are removed during the loop. Expired lures and lures
    /// whose hider is gone, a bot, no longer a hider, captured or escaped are dropped.
    /// </summary>
    private void UpdateTagLures()
    {
        if (_tagLures.Count == 0) return;
        foreach (var entry in _tagLures.OrderBy(entry => entry.Value.CreatedAtTick).ThenBy(entry => entry.Key).ToArray())
        {
            var hiderId = entry.Key;
            var lure = entry.Value;
            if (State.Tick >= lure.ExpiresAtTick || !State.Actors.TryGetValue(hiderId, out var actor)
                || actor.IsBot || actor.Team != Team.Hider
                || actor.Condition is ActorCondition.Captured or ActorCondition.Escaped)
            {
                _tagLures.Remove(hiderId);
                continue;
            }
            // The hider must have moved off, at least 3 from where the lure was made and 4 from
            // the source when on the same floor; a hider on another floor already counts as away.
            if (!actor.CanAct || actor.IsInFallSequence
                || (actor.Floor == lure.Floor && (Vector2.DistanceSquared(actor.Position, lure.StartPosition) < 9
                    || Vector2.DistanceSquared(actor.Position, lure.Source) < 16)))
                continue;
            foreach (var approach in lure.Approaches)
            {
                if (!State.Actors.TryGetValue(approach.HunterId, out var hunter)
                    || hunter.Team != Team.Haunted || !hunter.CanAct || hunter.IsInFallSequence
                    || hunter.Floor != lure.Floor) continue;
                var towardSource = lure.Source - hunter.Position;
                var distance = towardSource.Length();
                // A hunter counts only once it is within HunterArrivalDistance of the source and
                // has closed at least 2.25 from its starting distance.
                if (distance > HunterArrivalDistance || approach.StartDistance - distance < 2.25f) continue;
                if (!hunter.IsBot
                    ? !HumanFollowedTagLure(actor, hunter, towardSource, distance)
                    : !_ai.IsInvestigatingTagLure(hunter.Id, hiderId, lure.Kind, lure.CreatedAtTick)) continue;
                actor.NoiseBonusPoints += TagJobsRules.PointsPerLure;
                actor.ManorTasks++;
                Emit(IncidentKind.TagJobCompleted, actor.Position, actor.Id, actor.Id,
                    "The hunter took the bait.", actor.Floor);
                _tagLures.Remove(hiderId);
                // Once a hunter is credited, it is removed from other lures within 3 units on that
                // floor so one walk cannot pay out twice. The break credits at most one hunter per
                // lure.
                foreach (var other in _tagLures.Values)
                    if (other.Floor == lure.Floor && Vector2.DistanceSquared(other.Source, lure.Source) <= 9)
                        other.Approaches.RemoveAll(candidate => candidate.HunterId == hunter.Id);
                break;
            }
        }
    }

    /// <summary>
    /// The hunter must be at the source or facing it (dot product of at least 0.3 × distance). The
    /// hider must also not be the obvious target: on another floor, hidden, out of sight, behind a
    /// closed door, or far enough off the source direction that the cosine to the hider is at most
    /// 0.55.
    /// </summary>
    private bool HumanFollowedTagLure(ActorState actor, ActorState hunter, Vector2 towardSource, float distance) =>
        (distance <= 0.45f || Vector2.Dot(hunter.Facing, towardSource) >= distance * 0.3f) &&
        (actor.Floor != hunter.Floor || actor.HiddenSpotId is not null
            || !HouseGeometry.HasLineOfSight(State.House, hunter.Floor, hunter.Position, actor.Position)
            || HouseGeometry.CrossesClosedDoor(State.House, hunter.Floor, hunter.Position, actor.Position)
            || distance <= 0.45f || Vector2.Dot(towardSource / distance, actor.Position - hunter.Position) <= (actor.Position - hunter.Position).Length() * 0.55f);

    /// <summary>
    /// The tutorial blocks everything. Pings are handled before the CanHelp check, so they still go
    /// out when helping is not allowed. Bracing is for humans only, while fetching and scouting are
    /// for bots only.
    /// </summary>
    private void ApplyTeamworkAction(ActorState actor, TeamworkAction action)
    {
        if (_config.RitualTutorial) return;
        if (TeamPingRules.TryGetActionKind(action, out var pingKind))
        {
            TrySendTeamPing(actor, pingKind);
            return;
        }
        if (!TeamworkRules.CanHelp(State, actor)) return;
        if (action == TeamworkAction.CrackDoor)
        {
            TryCrackCaseDoor(actor);
            return;
        }
        if (CaseBotOrderRules.IsBotOrder(action))
        {
            TryIssueCaseBotOrder(actor, action);
            return;
        }
        switch (action)
        {
            case TeamworkAction.BraceDoor:
                if (actor.IsBot) return;
                TryBraceDoor(actor);
                break;
            case TeamworkAction.PassItem:
                PassTeammateItem(actor);
                break;
            case TeamworkAction.FetchSupply:
                if (!actor.IsBot) return;
                TryPickUpLooseProp(actor, allowNpc: true);
                break;
            case TeamworkAction.ScoutRoute:
                if (!actor.IsBot) return;
                ReportScoutedDoor(actor);
                break;
        }
    }

    private void TryCrackCaseDoor(ActorState actor)
    {
        // Only human players in an observatory case can crack doors; each failure sends its own
        // rejection message.
        if (State.ObservatoryCase is null || actor.IsBot) return;
        var door = DoorInteractionRules.FindCrackableDoor(State, actor);
        if (door is null) { RejectAction(actor, "Face a closed or ajar door within reach."); return; }
        if (DoorInteractionRules.IsCrackSweepOccupied(State, door)) { RejectAction(actor, "Someone is in the way of the door."); return; }
        // Crack and close share one station: each is the symmetric opposite of the other,
        // so a door can never ratchet toward wide open.
        door.Opening = door.IsAjar ? DoorOpening.Closed : DoorOpening.Ajar;
        Emit(IncidentKind.DoorToggled, door.Position, actor.Id, null,
            door.IsAjar ? "The door eases ajar." : "The ajar door eases shut.", door.Floor);
    }

    /// <summary>
    /// Human-only. The station name is built only in the default branch, which is the only one that
    /// reads the assignment TrySetCaseBotOrder returned.
    /// </summary>
    private void TryIssueCaseBotOrder(ActorState actor, TeamworkAction action)
    {
        if (actor.IsBot || State.ObservatoryCase is null) return;
        var bot = CaseBotOrderRules.FindTarget(State, actor);
        if (bot is null) { RejectAction(actor, "Face a nearby companion you can see."); return; }
        if (!_ai.TrySetCaseBotOrder(State, actor, bot, action, DeadlineAfter(CaseBotOrderRules.OrderSeconds), out var orderedAssignment))
        { RejectAction(actor, "No case station can be reached by the companion."); return; }
        var description = action switch
        {
            TeamworkAction.BotFollow => $"{bot.DisplayName} will follow you.",
            TeamworkAction.BotHold => $"{bot.DisplayName} will hold here.",
            _ => $"{bot.DisplayName} will operate {CaseSchedule.Site(_config.CaseChallengeId, State.House.Style, orderedAssignment!.Value.Kind).Name}.",
        };
        Emit(IncidentKind.Teamwork, bot.Position, actor.Id, bot.Id, description, bot.Floor);
    }

    /// <summary>
    /// Returns true whenever the bot holds an order, which claims the command even when nothing
    /// happens this step. The order finishes only when the bot reaches its site and the case
    /// interaction succeeds; otherwise the bot works through any door on its approach.
    /// </summary>
    private bool TryPerformCaseBotInteraction(ActorState actor, PlayerCommand command)
    {
        if (!actor.IsBot || !_ai.TryGetCaseBotOrder(actor.Id, out var assignment)) return false;
        var siteReached = assignment is ObservatoryCaseSite site
            && ObservatoryCaseRules.FindReachableObjective(State, actor, _config.FixedDelta)?.Kind == site.Kind;
        if (siteReached && TryInteractObservatoryCase(actor))
            _ai.FinishCaseBotOrder(actor.Id);
        else if (CaseBotOrderRules.ApproachDoor(State, actor, command.Movement) is { } door)
            InteractWithDoor(actor, door);
        return true;
    }

    /// <summary>
    /// Looks for an open, unlocked, unbarricaded door within 1.8 and probes 0.8 past it along the
    /// slam direction to name the room beyond. That room is reported to the nearest human helper on
    /// the same floor within 14 units, and every failure is silent.
    /// </summary>
    private void ReportScoutedDoor(ActorState actor)
    {
        var door = DoorInteractionRules.FindDoor(State, actor, 1.8f,
            closedOnly: false, includeWalled: false,
            candidate => candidate.IsOpen && !candidate.IsLocked && !candidate.IsBarricaded);
        if (door is null) return;
        var onward = door.Position + DoorInteractionRules.SlamDirection(actor, door) * 0.8f;
        var room = HouseGeometry.FindRoom(State.House, door.Floor, onward);
        if (room is null) return;
        var peer = State.Actors.Values
            .Where(peer => !peer.IsBot && TeamworkRules.CanHelp(State, peer)
                && peer.Floor == actor.Floor
                && Vector2.DistanceSquared(actor.Position, peer.Position) < 14 * 14)
            .MinBy(peer => Vector2.DistanceSquared(actor.Position, peer.Position));
        if (peer is null) return;
        Emit(IncidentKind.Teamwork, door.Position, actor.Id, peer.Id,
            $"Open route into {room.Name}.", door.Floor);
    }


    /// <summary>
    /// Checks run in order: personal cooldown, a suitable door, then no live brace already on it.
    /// Stamina is spent and both the brace expiry and the cooldown are recorded only after all
    /// checks pass.
    /// </summary>
    private void TryBraceDoor(ActorState actor)
    {
        if (_braceReadyAt.GetValueOrDefault(actor.Id) > State.Tick) { RejectAction(actor, "Catch your breath before bracing again."); return; }
        var door = TeamworkRules.FindBraceDoor(State, actor);
        if (door is null) { RejectAction(actor, "Face a closed door and leave enough stamina to brace."); return; }
        if (DoorIsBraced(door)) { RejectAction(actor, "A teammate is already holding this door."); return; }
        actor.Stamina -= TeamworkRules.BraceStamina;
        _bracedDoors[door.Id] = (actor.Id, DeadlineAfter(TeamworkRules.BraceSeconds));
        _braceReadyAt[actor.Id] = DeadlineAfter(TeamworkRules.BraceCooldownSeconds);
        Emit(IncidentKind.Teamwork, door.Position, actor.Id, null,
            "You brace the door. Stay close to hold it.", door.Floor);
    }

    /// <summary>
    /// A brace counts only while it is unexpired and its human holder can still help, stays on the
    /// door's floor within BraceReach and can reach the door face. Expired entries are not removed
    /// here.
    /// </summary>
    private bool DoorIsBraced(DoorState door) =>
        _bracedDoors.TryGetValue(door.Id, out var brace) && brace.ExpiresAtTick > State.Tick
        && State.Actors.TryGetValue(brace.HiderId, out var hider)
        && !hider.IsBot && TeamworkRules.CanHelp(State, hider) && hider.Floor == door.Floor
        && Vector2.DistanceSquared(hider.Position, door.Position) <= TeamworkRules.BraceReach * TeamworkRules.BraceReach
        && DoorInteractionRules.CanReachFace(State.House, hider, door);

    /// <summary>
    /// Requires the door to have a _bracedDoors entry whose holder is in Actors, or the indexers
    /// throw. Credit needs another human helper within 8 units, and the HashSet Add runs only after
    /// that check, limiting each holder to one ManorTasks credit.
    /// </summary>
    private void CreditUsefulBrace(DoorState door)
    {
        var holder = State.Actors[_bracedDoors[door.Id].HiderId];
        if (State.Actors.Values.Any(actor => actor.Id != holder.Id && !actor.IsBot
            && TeamworkRules.CanHelp(State, actor) && actor.Floor == holder.Floor
            && Vector2.DistanceSquared(actor.Position, holder.Position) < 8 * 8)
            && _creditedBraces.Add(holder.Id)) holder.ManorTasks++;
    }

    /// <summary>
    /// Bots that find no recipient fail silently. A held relic takes precedence over a loose prop,
    /// and receiving a relic turns off the recipient's flashlight and night vision. With nothing
    /// held, no event is emitted.
    /// </summary>
    private void PassTeammateItem(ActorState actor)
    {
        var recipient = TeamworkRules.FindPassRecipient(State, actor);
        if (recipient is null) { if (!actor.IsBot) RejectAction(actor, "Face a nearby hider with free hands to pass a held item."); return; }
        string name;
        var relic = RitualRules.HeldRelic(State, actor.Id);
        if (relic is not null)
        {
            relic.CarrierId = recipient.Id; relic.Position = recipient.Position;
            relic.Floor = recipient.Floor; recipient.FlashlightOn = recipient.NightVisionActive = false;
            name = RitualRules.RelicName(relic.Kind);
        }
        else if (LoosePropRules.HeldProp(State, actor.Id) is { } prop)
        {
            prop.CarrierId = recipient.Id; FollowPropCarrier(prop, recipient); name = prop.Kind.ToString().ToLowerInvariant();
        }
        else return;
        Emit(IncidentKind.Teamwork, recipient.Position, actor.Id, recipient.Id,
            $"{actor.DisplayName} passed the {name} to {recipient.DisplayName}.", recipient.Floor);
    }


    private bool UsesVersusPassageSchedule => _config.CuratedVersus && State.MatchMode is MatchMode.Escape or MatchMode.Ritual;

    /// <summary>
    /// A one-shot check, gated by VersusPassageWarningUsed, that closes a passage in curated Escape
    /// or Ritual versus rounds. If a passage-warning haunting is already live, it only marks the
    /// warning as used.
    /// </summary>
    private bool TryWarnVersusPassage()
    {
        var director = State.HorrorDirector;
        if (!UsesVersusPassageSchedule || director.VersusPassageWarningUsed || State.House.Layout is not { } roomLayout) return false;
        if (director.ActiveHaunting is { } liveShift && LivingHouseRules.IsVersusPassageWarning(liveShift))
        {
            director.VersusPassageWarningUsed = true;
            return false;
        }
        // Unchecked arithmetic mixes the layout seed and round generation into a value that is
        // stable for that round.
        var mix = unchecked((uint)(roomLayout.Seed * unchecked((int)0x9E3779B9) + State.RoundGeneration
            * unchecked((int)0x85EBCA6B) + unchecked((int)0xB5297A4D)));
        // The top byte modulo 21 gives 0–20, so the warning fires 60–80 s into the hunt: a top
        // byte of 200 gives 200 % 21 = 11, or 71 s.
        var warningSeconds = 60 + (int)((mix >> 24) % 21);
        if (_config.RoundTimeSeconds - State.PhaseTimeRemaining < warningSeconds) return false;
        director.VersusPassageWarningUsed = true; // committed: next doors are enumerated below
        // Sorting by id keeps the door order, and so the seeded choice, deterministic.
        var closable = State.House.Doors.Values.Where(door => !door.IsSealed
            && LivingHouseRules.IsMutablePassage(State, door)
            && !EscapeRules.IsProtectedFloorPoint(State, door.Floor, door.Position)
            && (State.Ritual is not { } ritual || FinalActRules.CanMoveRitualPassage(door, ritual)))
            .OrderBy(door => door.Id).ToArray();
        if (closable.Length == 0) return false;
        // Starts at a seeded index and wraps around the list, taking the first door that keeps a
        // doorway standing, keeps every room connected and preserves the versus objectives.
        // Because the flag is already set, finding no such door means the warning is not retried.
        var startIndex = new DeterministicRandom((int)mix).Next(closable.Length);
        for (var offset = 0; offset < closable.Length; offset++)
        {
            var door = closable[(startIndex + offset) % closable.Length];
            if (!LivingHouseRules.HasStandingDoorway(State.House, door)
                || !LivingHouseRules.AllRoomsConnected(State.House, door.Id)
                || !KeepsVersusObjectivesAfterClosing(door)) continue;
            StartHaunting(HauntingKind.PassageShift, Guid.Empty, door.Position, door.Floor, door.Id);
            return true;
        }
        return false;
    }
}

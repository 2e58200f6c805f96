/*
 * Handles per-tick actor movement and the bookkeeping for mission and case rounds. ApplyMovement
 * settles posture, sprint and speed from stacked multipliers. ResolveHorizontalMovement then
 * bounds the step to the house, walls, stair lanes, objective exits and closed doors. After that
 * come vertical motion, stair traversal, sprint trails, stillness reveals, noise and breathing.
 * Captures add a rescue entry to State.MissionRescues, UpdateMissionRescues releases a hider once
 * a claim's tick is reached, and ResolveMissionOutcome ends the round. InstallObservatoryCase
 * places one site per site kind, and TryInteractObservatoryCase and ActivateCaseSite set progress
 * flags on the shared ObservatoryCase state.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// Moves a caught hider to a standable point, either at its hide spot's interaction position
    /// or, when it has no spot or the spot id is not in the house, at its current position.
    /// Registers a rescue entry, credits the hunter, and emits the capture incident. It returns
    /// true on every path.
    /// </summary>
    private bool CaptureMissionHider(
        ActorState hunter,
        ActorState hider,
        string detail)
    {
        // The spot is read before PrepareCapturedHider runs, so the target comes from the hider's
        // state as it was at the moment of capture.
        Vector2 target = hider.HiddenSpotId is int spotId
            && State.House.HideSpots.TryGetValue(spotId, out HideSpotState? spot)
                ? spot.InteractionPosition
                : hider.Position;
        PrepareCapturedHider(hider);
        // ResolveStandingDestination snaps the target to a standable point on the hider's floor,
        // so a spot position inside furniture is not used as it is.
        hider.Position = HouseNavigation.ResolveStandingDestination(
            State.House,
            hider.Floor,
            target);
        // TryAdd leaves any entry already stored for this hider unchanged; only a hider with no
        // entry gets a fresh one with no rescuer and a zero completion tick.
        State.MissionRescues.TryAdd(
            hider.Id,
            new MissionRescue(false, null, 0));
        RecordCaseCapture(hunter, hider);
        // Bot hunters catch hiders without adding to the tag count.
        if (!hunter.IsBot)
        {
            hunter.HunterTags++;
        }

        Emit(
            IncidentKind.ActorCaptured,
            hider.Position,
            hunter.Id,
            hider.Id,
            $"{hider.DisplayName} was caught. {detail}",
            hider.Floor,
            hunter.HunterArchetype);
        return true;
    }

    /// <summary>
    /// Advances rescue claims. An entry with no rescuer is idle, a claim whose rescuer or target
    /// vanished or may no longer rescue is cleared, and a valid claim releases its target once the
    /// tick reaches its completion tick.
    /// </summary>
    private void UpdateMissionRescues()
    {
        // Loops over a copied array because the body overwrites dictionary entries, both here and
        // inside ReleaseCapturedMissionHider.
        foreach ((Guid targetId, MissionRescue claim) in State.MissionRescues.ToArray())
        {
            if (claim.RescuerId is not Guid rescuerId)
            {
                continue;
            }

            if (!State.Actors.TryGetValue(targetId, out ActorState? target)
                || !State.Actors.TryGetValue(rescuerId, out ActorState? rescuer)
                || !MissionRules.CanRescue(State, rescuer, target))
            {
                // Clearing the rescuer drops all progress, so an interrupted rescue has to be
                // started again from scratch.
                State.MissionRescues[targetId] = new MissionRescue(false, null, 0);
                continue;
            }

            // Example: a claim with CompleteAtTick 300 is skipped through tick 299 and released on
            // tick 300 or on the first later tick it is checked.
            if (State.Tick < claim.CompleteAtTick)
            {
                continue;
            }

            ReleaseCapturedMissionHider(target, rescuer);
        }
    }

    /// <summary>
    /// Frees a captured hider. The rescue entry is marked with its first flag set and no rescuer,
    /// and the target becomes active with full stamina, a protection window and no blindness. Its
    /// AI memory is reset so bots do not resume their captured behaviour.
    /// </summary>
    private void ReleaseCapturedMissionHider(
        ActorState target,
        ActorState rescuer)
    {
        State.MissionRescues[target.Id] = new MissionRescue(true, null, 0);
        target.Condition = ActorCondition.Active;
        target.Stamina = 100.0f;
        target.TagImmunityUntilTick = DeadlineAfter(MissionRules.RescueProtectionSeconds);
        target.BlindedUntilTick = target.SteamBlindedUntilTick = 0;
        target.FlashlightOn = true;
        _ai.ResetActor(target.Id);
        // When the rescuer is the target itself, this is a self-release: no task credit is given,
        // the solo self-release window is closed, and a different message is shown.
        bool self = target.Id == rescuer.Id;
        if (!self && !rescuer.IsBot)
        {
            rescuer.ManorTasks++;
        }

        if (State.ObservatoryCase is { } caseState)
        {
            // Drops any pending rescue-signal readiness for this target, because it has already
            // been rescued.
            caseState.RescueSignalReadyAtTicks.Remove(target.Id);
            if (self)
            {
                caseState.SoloSelfReleaseUntilTick = 0;
            }

            RecordCaseEvent(
                ObservatoryCaseEventKind.Rescued,
                rescuer.Id,
                target.Id);
        }

        Emit(
            IncidentKind.SurvivorRescued,
            target.Position,
            rescuer.Id,
            target.Id,
            self
                ? "You broke free. It won't work again."
                : $"{rescuer.DisplayName} brought {target.DisplayName} back.",
            target.Floor);
    }

    /// <summary>
    /// Ends a mission or case round in the hunting phase. Unless time ran out, it waits until every
    /// hider is captured or escaped and any solo self-release window has passed. Hiders win if at
    /// least one escaped. Example: with four hiders, one escaped and three captured, the message is
    /// "1 of 4 survivors escaped."
    /// </summary>
    private void ResolveMissionOutcome(bool timeExpired = false)
    {
        if ((State.Mission is null && State.ObservatoryCase is null)
            || State.Phase != RoundPhase.Hunting)
        {
            return;
        }

        ActorState[] survivors = State.Actors.Values
            .Where(actor => actor.Team == Team.Hider)
            .ToArray();
        // && binds tighter than ||, so the self-release window test is a separate reason to wait.
        // It holds even when every hider is already captured, which gives a lone captured hider
        // time to break free.
        if (!timeExpired
            && (survivors.Any(actor => actor.Condition
                    is not (ActorCondition.Captured or ActorCondition.Escaped))
                || State.ObservatoryCase is { } rescueCase
                && State.Tick < rescueCase.SoloSelfReleaseUntilTick))
        {
            return;
        }

        // Active hiders still count in survivors.Length when time expires, so they lower the
        // escaped fraction shown in the message.
        int escaped = survivors.Count(
            actor => actor.Condition == ActorCondition.Escaped);
        EndRound(
            escaped > 0 ? RoundPhase.HidersWon : RoundPhase.HauntedWon,
            escaped > 0
                ? $"{escaped} of {survivors.Length} survivors escaped."
                : timeExpired
                    ? "Dawn came before anyone escaped."
                    : "The hunter caught every survivor.");
    }

    /// <summary>
    /// Marks an actor as escaped and turns off its light, sprint and night vision. The escape and
    /// ritual states keep only the first escaper, because ??= never overwrites an id that is
    /// already set.
    /// </summary>
    private void MarkMissionEscape(ActorState actor)
    {
        if (State.Escape is { } escape)
        {
            escape.EscapedActorId ??= actor.Id;
        }

        if (State.Ritual is { } ritual)
        {
            ritual.EscapedActorId ??= actor.Id;
        }

        actor.Condition = ActorCondition.Escaped;
        actor.FlashlightOn = actor.IsSprinting = actor.NightVisionActive = false;
        Emit(
            IncidentKind.SurvivorEscaped,
            actor.Position,
            actor.Id,
            detail: actor.DisplayName + " escaped.",
            floor: actor.Floor);
    }

    /// <summary>
    /// Drops a directional footprint for a sprinting hider on the ground. Each actor is offset by
    /// its id's hash modulo TickRate, so different actors record on different ticks. Example: with
    /// TickRate 30 the period is max(1, 32/3) = 10 ticks, so each sprinter leaves about three
    /// tracks per second.
    /// </summary>
    private void RecordSprintTrack(
        ActorState actor,
        Vector2 from,
        int fromFloor)
    {
        // Casting the hash to uint keeps the modulo result non-negative when GetHashCode returns a
        // negative value.
        bool shouldRecord = State.Phase == RoundPhase.Hunting
            && actor.Team == Team.Hider
            && actor.IsSprinting
            && !actor.IsCrouching
            && actor.HiddenSpotId is null
            && !actor.IsInFallSequence
            && actor.VerticalPosition <= 0.25f
            && (State.Tick + (int)((uint)actor.Id.GetHashCode() % (uint)_config.TickRate))
                % Math.Max(1, (_config.TickRate + 2) / 3) == 0;
        if (!shouldRecord)
        {
            return;
        }

        // A step shorter than 0.05 units (0.0025 squared) records nothing, which also avoids
        // normalizing a near-zero vector.
        Vector2 direction = actor.Position - from;
        if (direction.LengthSquared() < 0.0025f)
        {
            return;
        }

        // If a staircase changed the floor this tick, the track goes at the start position on the
        // old floor, so it never pairs a new-floor position with the old floor number.
        AddSprintTrack(new SprintTrack(
            fromFloor == actor.Floor ? actor.Position : from,
            fromFloor,
            Vector2.Normalize(direction),
            DeadlineAfter(MournerRules.TrailSeconds)));
    }

    /// <summary>
    /// Keeps the track list as a bounded first-in, first-out list: once it holds MaximumTracks, the
    /// oldest track at index 0 is removed before the new one is added.
    /// </summary>
    private void AddSprintTrack(SprintTrack track)
    {
        if (State.SprintTracks.Count >= MournerRules.MaximumTracks)
        {
            State.SprintTracks.RemoveAt(0);
        }

        State.SprintTracks.Add(track);
    }

    /// <summary>
    /// Runs one tick of movement for an actor. Horizontal resolution comes first, then vertical
    /// motion, then stair traversal, which compares against the pre-move position. Trails,
    /// stillness, noise and breathing follow, all working from the position and floor captured
    /// before the move.
    /// </summary>
    private void ApplyMovement(
        ActorState actor,
        PlayerCommand command,
        bool recordSprintTrack = true)
    {
        if (actor.WraithCling is not null)
        {
            // Clinging actors use their own movement path and skip everything below, including
            // noise and stamina updates.
            ApplyWraithClingMovement(actor, command, recordSprintTrack);
            return;
        }

        if (State.Phase == RoundPhase.Hiding && actor.Team == Team.Haunted)
        {
            actor.IsSprinting = false;
            // Hunters stay frozen while hiders hide, and their noise falls by one unit per second
            // of simulated time.
            actor.Noise = MathF.Max(0.0f, actor.Noise - _config.FixedDelta);
            return;
        }

        // A command addressed to another actor counts as no input, but the actor still passes
        // through the noise decay, stamina and stillness updates.
        Vector2 direction = command.ActorId == actor.Id ? command.Movement : Vector2.Zero;
        // Inputs longer than 1 are normalized; shorter analog inputs keep their length, so a
        // half-tilted stick moves at half speed.
        if (direction.LengthSquared() > 1.0f)
        {
            direction = Vector2.Normalize(direction);
        }

        if (direction.LengthSquared() > 0.01f && actor.HiddenSpotId is not null)
        {
            // If the actor cannot leave the hide spot, the step is cancelled for this tick and the
            // actor counts as not moving.
            if (!TryLeaveHideSpot(actor, "You leave your hiding place.", direction))
            {
                direction = Vector2.Zero;
            }
        }
        bool isMoving = direction.LengthSquared() > 0.01f;
        // The passage test uses a 0.38 radius only when the actor is already crouching, so the
        // posture from the previous tick decides it.
        float actorRadius = actor.IsCrouching ? 0.38f : 0.0f;
        bool inAccessSpace = HouseGeometry.IsInServicePassage(
            State.House,
            actor.Floor,
            actor.Position,
            actorRadius);
        // Crouch is forced inside a service passage. Elsewhere it needs the crouch input, and
        // hunters also need a service passage found for them. Hidden or airborne actors never
        // crouch.
        actor.IsCrouching =
            (inAccessSpace ||
                (command.Crouch
                 && (actor.Team == Team.Hider
                     || HouseGeometry.FindServicePassage(State.House, actor) is not null)))
            && actor.HiddenSpotId is null
            && actor.VerticalPosition <= 0.0f;

        bool isSprinting = actor.Team == Team.Hider
            && isMoving
            && command.Sprint
            && !actor.IsCrouching
            && actor.Stamina > 0;
        actor.IsSprinting = isSprinting;

        // Hunter speed is the base speed times the round, difficulty and archetype multipliers.
        // Hider speed is the sprint, crouch or walk speed depending on posture.
        float speed = actor.Team == Team.Haunted
            ? _config.HunterSpeed * State.HunterSpeedMultiplier
                * DifficultyProfile.For(actor.Difficulty).HunterSpeedMultiplier
                * HunterProfile.For(actor.HunterArchetype).SpeedMultiplier
            : isSprinting
                ? _config.HiderSprintSpeed
                : actor.IsCrouching ? _config.HiderCrouchSpeed : _config.HiderWalkSpeed;
        // A crouching hunter, which only happens near service passages, moves at hider crouch
        // speed and drops every hunter multiplier. Bot hunters get the pursuit boost only in the
        // escape-run stage of the final act.
        if (actor.IsCrouching && actor.Team == Team.Haunted)
        {
            speed = _config.HiderCrouchSpeed;
        }
        else if (actor.Team == Team.Haunted
            && actor.IsBot
            && FinalActRules.Stage(State) == FinalActStage.EscapeRun)
        {
            speed *= FinalActRules.EscapePursuitSpeedMultiplier;
        }
        if (actor.Condition == ActorCondition.Frightened)
        {
            speed *= 0.82f;
        }
        // Carrying a relic overrides carrying a loose prop, so at most one carry multiplier ever
        // applies.
        RitualRelic? heldRelic = RitualRules.HeldRelic(State, actor.Id);
        if (heldRelic is not null)
        {
            speed *= RitualRules.CarrySpeedMultiplier;
        }
        else if (LoosePropRules.HeldProp(State, actor.Id) is not null)
        {
            speed *= LoosePropRules.CarrySpeedMultiplier;
        }

        // Aim input sets facing ahead of movement direction. With neither input, the previous
        // facing is kept.
        if (command.Aim.LengthSquared() > 0.001f)
        {
            actor.Facing = Vector2.Normalize(command.Aim);
        }
        else if (direction.LengthSquared() > 0.001f)
        {
            actor.Facing = Vector2.Normalize(direction);
        }
        if (GazeLockRules.IsSlowed(State.Tick, actor)
            && GazeLockRules.CanMaintain(State, actor))
        {
            speed *= GazeLockRules.MovementMultiplier;
        }

        speed *= RoomRouteRules.MovementScale(State.House, actor, actor.IsCrouching);

        // These values are captured before any movement step and are used by the stair, trail,
        // stillness, relic and crossing checks below.
        Vector2 previousPosition = actor.Position;
        int previousFloor = actor.Floor;
        // Example: speed 4, FixedDelta 1/30 and a unit direction give a desired step of about
        // 0.133 units this tick.
        Vector2 desired = actor.Position + direction * speed * _config.FixedDelta;
        actor.Position = ResolveHorizontalMovement(actor, desired, actor.IsCrouching);
        ApplyVerticalMovement(actor, command);
        TryTraverseStaircase(actor, previousPosition);
        // With recordSprintTrack false, the trail, relic movement and room or threshold crossing
        // records are all skipped, while movement and noise still apply.
        if (recordSprintTrack)
        {
            RecordSprintTrack(actor, previousPosition, previousFloor);
        }
        UpdateStillness(actor, previousPosition);

        // The noise floor for this tick is 2.2 when sprinting, otherwise input length times 0.45
        // for walking or 0.12 for crouching. Noise decays by 0.75 per second but never below that
        // floor, and it is clamped to 0–3. Example: noise 3 while walking at full stick with
        // FixedDelta 0.05 becomes 2.9625.
        float soundTarget = isSprinting
            ? 2.2f
            : direction.Length() * (actor.IsCrouching ? 0.12f : 0.45f);
        actor.Noise = Math.Clamp(
            MathF.Max(actor.Noise - _config.FixedDelta * 0.75f, soundTarget),
            0.0f,
            3.0f);
        actor.VoiceActivity = command.ActorId == actor.Id
            ? Math.Clamp(command.VoiceActivity, 0.0f, 1.0f)
            : 0.0f;
        actor.IsWhispering = command.ActorId == actor.Id && command.Whispering;
        // Voice activity 1 raises noise to 3 at full voice but only to 0.65 when whispering.
        float voiceScale = actor.IsWhispering ? 0.65f : 3.0f;
        actor.Noise = MathF.Max(actor.Noise, actor.VoiceActivity * voiceScale);
        UpdateBreathing(actor, command, isMoving, isSprinting);
        if (recordSprintTrack && heldRelic is not null)
        {
            RecordRitualRelicMovement(actor, heldRelic, previousPosition);
        }

        if (recordSprintTrack)
        {
            ObserveRoomRouteCrossing(actor, previousFloor, previousPosition);
            TrackCaseThresholdCrossing(actor, previousFloor, previousPosition);
        }

        (int cellX, int cellY) = ((int)MathF.Round(actor.Position.X), (int)MathF.Round(actor.Position.Y));
        // Positions round to the nearest integer cell. A creaking cell fires at most every half
        // second (every 15 ticks at TickRate 30) and raises noise to its maximum of 3.
        if (isMoving
            && State.House.CreakingFloorCells.Contains((cellX, cellY))
            && State.Tick % Math.Max(1, _config.TickRate / 2) == 0)
        {
            actor.Noise = 3.0f;
            Emit(
                IncidentKind.FloorCreak,
                actor.Position,
                actor.Id,
                detail: "The floorboards creaked.");
        }
        else if (isMoving
            && inAccessSpace
            && State.Tick % _config.TickRate == 0
            && Vector2.DistanceSquared(previousPosition, actor.Position) > 0.0004f)
        {
            actor.Noise = MathF.Max(actor.Noise, 0.65f);
            Emit(
                IncidentKind.FloorCreak,
                actor.Position,
                actor.Id,
                detail: "The service hatch creaks.",
                floor: actor.Floor);
        }
    }

    /// <summary>
    /// Clamps the step to the house rectangle, which is centred on the origin (a width of 40 gives
    /// X in −20..20). It then applies wall and furniture collision, the stair-lane limits and the
    /// objective-exit limit. A closed door cancels the whole step rather than sliding along it.
    /// </summary>
    private Vector2 ResolveHorizontalMovement(
        ActorState actor,
        Vector2 desired,
        bool allowServicePassage)
    {
        Vector2 clamped = new(
            Math.Clamp(
                desired.X,
                -_config.HouseWidth / 2.0f,
                _config.HouseWidth / 2.0f),
            Math.Clamp(
                desired.Y,
                -_config.HouseHeight / 2.0f,
                _config.HouseHeight / 2.0f));
        Vector2 resolved = HidingRules.ResolveMovement(
            State.House,
            actor.Floor,
            actor.Position,
            clamped,
            allowServicePassage: allowServicePassage);
        resolved = ConstrainObjectiveExit(
            actor,
            ClampToStairLane(actor, resolved));
        return IsBlockedByClosedDoor(actor.Floor, actor.Position, resolved)
            ? actor.Position
            : resolved;
    }

    /// <summary>
    /// Updates breath holding and stamina. Starting to hold needs stamina above 15, but keeping it
    /// needs only above 0. The gasp noise uses stamina from before this tick's drain.
    /// </summary>
    private void UpdateBreathing(
        ActorState actor,
        PlayerCommand command,
        bool moving,
        bool sprinting)
    {
        bool wasHolding = actor.IsHoldingBreath;
        // Holding is allowed only for hiders who are standing still on the ground while crouching
        // or hidden.
        bool allowed = actor.Team == Team.Hider && !moving
            && actor.VerticalPosition <= 0
            && (actor.IsCrouching || actor.HiddenSpotId is not null);
        actor.IsHoldingBreath = allowed && command.ActorId == actor.Id
            && command.HoldBreath && !command.Jump
            && actor.Stamina > (wasHolding ? 0.0f : 15.0f);

        // Running out of breath while holding makes an audible gasp of noise 1.05.
        if (wasHolding && actor.Stamina <= 0)
        {
            actor.Noise = MathF.Max(actor.Noise, 1.05f);
        }
        else if (allowed && !actor.IsHoldingBreath && State.Phase == RoundPhase.Hunting
            && actor.Fear > 55.0f)
        {
            // A frightened hider who could hold breath but does not breathes audibly. Example:
            // fear 100 gives (100 − 55) × 0.017 = 0.765 noise.
            actor.Noise = MathF.Max(actor.Noise, (actor.Fear - 55.0f) * 0.017f);
        }

        // Stamina changes at −24 per second when sprinting, −17 when holding breath, and +13
        // otherwise. From full stamina a held breath lasts about 5.9 seconds.
        float rate = sprinting ? -24.0f : actor.IsHoldingBreath ? -17.0f : 13.0f;
        actor.Stamina = Math.Clamp(actor.Stamina + rate * _config.FixedDelta, 0.0f, 100.0f);
    }

    /// <summary>
    /// Simple jump physics for hiders who are not hidden; everyone else is pinned to the ground. A
    /// jump starts only when the actor is grounded, standing and not rising. Landing noise comes
    /// only from an actor who was already airborne at the start of the tick.
    /// </summary>
    private void ApplyVerticalMovement(ActorState actor, PlayerCommand command)
    {
        if (actor.Team != Team.Hider || actor.HiddenSpotId is not null)
        {
            actor.VerticalPosition = 0;
            actor.VerticalVelocity = 0;
            return;
        }

        if (command.Jump
            && !actor.IsCrouching
            && actor.VerticalPosition <= 0
            && actor.VerticalVelocity <= 0)
        {
            actor.VerticalVelocity = _config.JumpVelocity;
            actor.Noise = MathF.Max(actor.Noise, 0.8f);
        }

        // Actors on the ground and not rising are snapped to exactly zero, so small float drift
        // never leaves them slightly airborne.
        if (actor.VerticalPosition <= 0
            && actor.VerticalVelocity <= 0)
        {
            actor.VerticalPosition = 0;
            actor.VerticalVelocity = 0;
            return;
        }

        // This is false on the launch tick, so a jump too weak to clear the ground in one step
        // lands silently.
        bool leftGround = actor.VerticalPosition > 0;
        actor.VerticalVelocity -= _config.Gravity * _config.FixedDelta;
        actor.VerticalPosition += actor.VerticalVelocity * _config.FixedDelta;
        if (actor.VerticalPosition > 0)
        {
            return;
        }

        actor.VerticalPosition = 0;
        actor.VerticalVelocity = 0;
        if (leftGround)
        {
            actor.Noise = MathF.Max(actor.Noise, 1.35f);
        }
    }

    /// <summary>
    /// Counts how long a hunting-phase hider stays put, meaning a move of no more than 0.02 units
    /// per tick. After StillRevealSeconds it reveals the hider: noise jumps to 3 and every bot
    /// hunter that can act gets the position to investigate. Hidden, captured or non-hider actors
    /// never accumulate time.
    /// </summary>
    private void UpdateStillness(ActorState actor, Vector2 previousPosition)
    {
        if (actor.Team != Team.Hider || actor.Condition == ActorCondition.Captured
            || actor.HiddenSpotId is not null || State.Phase != RoundPhase.Hunting)
        {
            actor.StillTime = 0;
            return;
        }

        if (Vector2.DistanceSquared(previousPosition, actor.Position) > 0.0004f)
        {
            actor.StillTime = 0;
            return;
        }

        actor.StillTime += _config.FixedDelta;
        if (actor.StillTime < _config.StillRevealSeconds)
        {
            return;
        }

        // The counter restarts after each reveal, so a hider who keeps standing still is revealed
        // again every StillRevealSeconds.
        actor.StillTime = 0;
        actor.RevealedTimer = _config.RevealDurationSeconds;
        actor.Noise = 3;
        foreach (ActorState hunter in State.Actors.Values.Where(
            candidate => candidate.IsBot && candidate.Team == Team.Haunted && candidate.CanAct))
        {
            hunter.InvestigationTarget = actor.Position;
            hunter.InvestigationFloor = actor.Floor;
        }

        Emit(
            IncidentKind.LocationRevealed,
            actor.Position,
            actor.Id,
            actor.Id,
            $"{actor.DisplayName} stayed still too long. The house told the hunters.");
    }

    /// <summary>
    /// Changes floor when the actor crosses a landing line inside a staircase lane. Moving toward
    /// local −Y past −LandingThreshold climbs from the lower floor, and moving toward +Y past
    /// +LandingThreshold descends from the upper floor. Only the first matching staircase applies,
    /// so there is at most one floor change per tick.
    /// </summary>
    private void TryTraverseStaircase(ActorState actor, Vector2 previousPosition)
    {
        foreach (StaircaseState staircase in State.House.Staircases.Values)
        {
            if (!staircase.Connects(actor.Floor)
                || !staircase.Contains(actor.Position, StaircaseState.LaneHalfWidth, StaircaseState.LaneHalfLength))
            {
                continue;
            }

            float previous = staircase.ToLocal(previousPosition).Y;
            float current = staircase.ToLocal(actor.Position).Y;
            bool climbing = actor.Floor == staircase.LowerFloor
                && previous > -StaircaseState.LandingThreshold && current <= -StaircaseState.LandingThreshold;
            bool descending = actor.Floor == staircase.UpperFloor
                && previous < StaircaseState.LandingThreshold && current >= StaircaseState.LandingThreshold;
            if (!climbing && !descending)
            {
                continue;
            }

            actor.Floor = climbing ? staircase.UpperFloor : staircase.LowerFloor;
            Emit(
                IncidentKind.FloorChanged,
                actor.Position,
                actor.Id,
                detail: $"Entered floor {actor.Floor + 1}.");
            return;
        }
    }

    /// <summary>
    /// Keeps movement on staircases inside their lane. An actor already in a footprint is held 0.22
    /// inside its side walls. An actor outside may enter only from this floor's open end: local +Y
    /// from the lower floor, −Y from the upper floor. The first staircase that changes the target
    /// decides the result.
    /// </summary>
    private Vector2 ClampToStairLane(ActorState actor, Vector2 desired)
    {
        foreach (StaircaseState staircase in State.House.Staircases.Values)
        {
            if (!staircase.Connects(actor.Floor))
            {
                continue;
            }

            Vector2 current = staircase.ToLocal(actor.Position);
            Vector2 target = staircase.ToLocal(desired);
            bool insideFootprint = MathF.Abs(current.X) <= StaircaseState.LaneHalfWidth
                && MathF.Abs(current.Y) <= StaircaseState.LaneHalfLength;
            if (insideFootprint)
            {
                const float wallLimit = StaircaseState.LaneHalfWidth - 0.22f;
                if (MathF.Abs(target.X) <= wallLimit)
                {
                    // The target is already within the walls, so the remaining staircases are
                    // still checked.
                    continue;
                }

                target.X = MathF.CopySign(wallLimit, target.X);
                return staircase.ToWorld(target);
            }

            // The entry limits apply only to houses with a generated layout; without one, the
            // footprint can be entered from any side.
            bool enteringFootprint = State.House.Layout is not null
                && MathF.Abs(target.X) <= StaircaseState.LaneHalfWidth
                && MathF.Abs(target.Y) <= StaircaseState.LaneHalfLength;
            if (!enteringFootprint)
            {
                continue;
            }

            // along measures how far the actor is beyond this floor's open end. A value above
            // LaneHalfLength while within the lane's width means the actor is entering properly.
            float along = actor.Floor == staircase.LowerFloor
                ? current.Y
                : -current.Y;
            if (along > StaircaseState.LaneHalfLength
                && MathF.Abs(current.X) <= StaircaseState.LaneHalfWidth)
            {
                continue;
            }

            // Coming from beside the lane cancels the sideways part of the step, and coming from
            // the far end cancels the lengthwise part. From a corner both are cancelled, so the
            // actor does not move.
            if (MathF.Abs(current.X) > StaircaseState.LaneHalfWidth)
            {
                target.X = current.X;
            }

            if (along < -StaircaseState.LaneHalfLength)
            {
                target.Y = current.Y;
            }

            return staircase.ToWorld(target);
        }

        return desired;
    }

    /// <summary>
    /// A closed door that has not fallen blocks any step that ends within 0.8 units (0.64 squared)
    /// of its centre and gets closer to it. Steps that keep the same distance or move away are
    /// allowed, so an actor inside the radius can still back out.
    /// </summary>
    private bool IsBlockedByClosedDoor(
        int floor,
        Vector2 current,
        Vector2 desired)
    {
        foreach (DoorState door in State.House.Doors.Values)
        {
            if (door.Floor != floor || door.HasFallen || door.IsOpen
                || door.IsAjar)
            {
                continue;
            }

            float currentSquared = Vector2.DistanceSquared(current, door.Position);
            float desiredSquared = Vector2.DistanceSquared(desired, door.Position);
            if (desiredSquared < 0.64f
                && desiredSquared < currentSquared)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets up the case in Case mode. It needs a layout and a navigation graph and throws without
    /// them. For each site kind, in enum order, it takes the lowest-id room of the required kind
    /// that yields a valid site, and throws if no room does.
    /// </summary>
    private void InstallObservatoryCase()
    {
        if (State.MatchMode != MatchMode.Case)
        {
            return;
        }

        var house = State.House;
        var layout = house.Layout
            ?? throw new InvalidOperationException("A case needs a generated layout.");
        HouseNavigation navigation = HouseNavigation.ForHouse(house)
            ?? throw new InvalidOperationException("A case needs navigable rooms.");
        var sites = new List<ObservatoryCaseSite>();
        foreach (ObservatoryCaseSiteKind kind in Enum.GetValues<ObservatoryCaseSiteKind>())
        {
            CaseSiteDefinition definition = CaseMapRules.GetSite(house.Style, kind);
            ObservatoryCaseSite? site = layout.Rooms
                .Where(room => room.Kind == definition.RoomKind)
                .OrderBy(room => room.Id)
                .Select(room => CreateCaseSite(
                    kind,
                    definition,
                    room,
                    house.Style,
                    navigation))
                .FirstOrDefault(candidate => candidate is not null);
            if (site is null)
            {
                throw new InvalidOperationException(
                    $"No safe approach to {definition.Name} in {house.Style} seed {layout.Seed}.");
            }

            sites.Add(site.Value);
        }

        State.ObservatoryCase = new ObservatoryCaseState
        {
            Sites = sites.AsReadOnly()
        };
    }

    /// <summary>
    /// Places a case site in the room, or returns null when the room is on another floor or has no
    /// safe point reachable from the entrance. A station sits on the room's depth axis, shifted
    /// toward the exterior wall by its ExteriorBias (away from it when negative), and slides
    /// sideways when that spot is taken. Gates, winches and boarding points authored by a style
    /// are used as they are.
    /// </summary>
    private ObservatoryCaseSite? CreateCaseSite(
        ObservatoryCaseSiteKind kind,
        CaseSiteDefinition definition,
        MansionRoom room,
        HouseStyle style,
        HouseNavigation navigation)
    {
        if (definition.Floor is { } floor && room.Floor != floor)
        {
            return null;
        }

        HouseState house = State.House;
        // Wraps an optional authored point as a zero- or one-element array; when there is no
        // point, the loop below has nothing to try and the method returns null.
        static Vector2[] Authored(Vector2? point) => point is { } value ? [value] : [];
        // Arms are tested in order, so a style-specific authored point is used in place of
        // generated station candidates whenever its arm matches.
        IEnumerable<Vector2> candidates = style switch
        {
            HouseStyle.HuntingLodge when OutbuildingRules.IsOutdoors(room) => Authored(
                HuntingLodgeCaseRules.ServiceGate(house) is { } gate
                    ? HuntingLodgeCaseRules.Site(kind, room, gate)
                    : null),
            HouseStyle.Farmhouse when kind == ObservatoryCaseSiteKind.GarageShutter => Authored(
                FarmhouseCaseFieldRules.CellarGate(house) is { } cellarGate
                    ? FarmhouseCaseFieldRules.CrankPosition(cellarGate)
                    : null),
            HouseStyle.Victorian when kind == ObservatoryCaseSiteKind.GarageShutter => Authored(
                ManorGardenRules.Entrance(house) is { } entrance
                    ? ManorGardenRules.LinkagePosition(entrance)
                    : null),
            HouseStyle.Outbuildings when kind == ObservatoryCaseSiteKind.DomeExit => Authored(
                OutbuildingRules.CaseYardGate(house) is { } yardGate
                    ? OutbuildingRules.YardEscapePosition(yardGate)
                    : null),
            HouseStyle.Observatory when kind == ObservatoryCaseSiteKind.DomeExit => Authored(
                ObservatoryCaseGantryRules.IsGantry(style, room)
                    ? ObservatoryCaseGantryRules.BoardingPoint(room)
                    : null),
            HouseStyle.Observatory when kind == ObservatoryCaseSiteKind.GarageShutter => Authored(
                ObservatoryCaseGantryRules.ServiceShutter(house) is { } shutter
                    ? ObservatoryCaseGantryRules.ShutterWinch(shutter)
                    : null),
            HouseStyle.RailDepot when kind == ObservatoryCaseSiteKind.DomeExit => Authored(
                house.Layout is { } layout ? RailDepotCaseRules.BoardingPoint(layout) : null),
            _ => StationCandidates(room, definition.ExteriorBias)
        };
        // Candidates are consumed lazily, so StationCandidates stops producing points at the first
        // one that passes.
        foreach (Vector2 point in candidates)
        {
            // The same tests as survival mission sites: inside the room, standable, clear of
            // furniture and stair landings, and reachable from the entrance on floor 0.
            if (!room.Contains(point)
                || HidingRules.IsPositionBlocked(house, room.Floor, point)
                || HidingRules.OverlapsFurniture(house, room.Floor, point, 0.45f)
                || house.Staircases.Values.Any(stair => stair.Connects(room.Floor)
                    && stair.Contains(point, FixtureClearance, 3.6f))
                || navigation.FindPath(Vector2.Zero, 0, point, room.Floor) is null)
            {
                continue;
            }

            return new ObservatoryCaseSite(kind, room.Id, room.Floor, point);
        }

        return null;
    }

    /// <summary>
    /// The biased point first, then steps of 0.9 to alternating sides along the room's width;
    /// when that whole row is taken, the next row 0.9 nearer the room's middle. Like mission
    /// sites, the points stay 0.78 inside the walls; a bias of 1 reaches that inset on the side
    /// facing away from the middle of the house.
    /// </summary>
    private static IEnumerable<Vector2> StationCandidates(MansionRoom room, float exteriorBias)
    {
        // Example: a 6×5 room centred at Y 10 with bias 1 gives depth 1.72 and width 2.22, so
        // biased is +1.72. The rows sit at Y offsets 1.72 and 0.82, each trying X offsets 0, ±0.9
        // and ±1.8, for 10 points in all. A bias of 0 yields only the centre row.
        float depth = MathF.Max(0f, room.Size.Y * 0.5f - 0.78f);
        float width = MathF.Max(0f, room.Size.X * 0.5f - 0.78f);
        float biased = exteriorBias * MathF.CopySign(depth, room.Center.Y);
        // The 0.001 tolerance lets accumulated float steps still reach a final row that lands
        // exactly on the biased offset.
        for (float row = 0f; row <= MathF.Abs(biased) + 0.001f; row += 0.9f)
        {
            Vector2 anchor = room.Center + new Vector2(0f, biased - MathF.CopySign(row, biased));
            yield return anchor;
            for (float offset = 0.9f; offset <= width; offset += 0.9f)
            {
                yield return anchor + new Vector2(offset, 0f);
                yield return anchor - new Vector2(offset, 0f);
            }
        }
    }

    /// <summary>
    /// Returns true whenever the interaction is used up, whether by the bell, by joint work, by a
    /// rejection or by an activation. It returns false only when there is no case or no reachable
    /// objective, which lets other interactions be tried.
    /// </summary>
    private bool TryInteractObservatoryCase(ActorState actor)
    {
        if (State.ObservatoryCase is not { } caseState)
        {
            return false;
        }

        if (TryInteractManorBell(actor, caseState)
            || TryInteractCaseJointWork(actor, caseState))
        {
            return true;
        }

        ObservatoryCaseSite? site = ObservatoryCaseRules.FindReachableObjective(
            State,
            actor,
            _config.FixedDelta);
        if (site is not { } caseSite)
        {
            return false;
        }

        if (caseSite.Kind == ObservatoryCaseSiteKind.DomeSignal
            && CaseJointWorkRules.RequiresPair(State))
        {
            RejectAction(actor, "Move closer to the operator's controls.");
            return true;
        }

        ActivateCaseSite(actor, caseState, caseSite);
        return true;
    }

    /// <summary>
    /// Activates a case site by mapping its kind to a progress flag; extraction kinds throw.
    /// Progress is combined with |=, so repeating a station leaves the flag as it was while still
    /// recording an event, noise and task credit.
    /// </summary>
    private void ActivateCaseSite(
        ActorState actor,
        ObservatoryCaseState caseState,
        ObservatoryCaseSite site,
        Guid? assistId = null)
    {
        ObservatoryCaseProgress progress = site.Kind switch
        {
            ObservatoryCaseSiteKind.Darkroom => ObservatoryCaseProgress.PlateDeveloped,
            ObservatoryCaseSiteKind.DomeShutter => ObservatoryCaseProgress.ShutterAligned,
            ObservatoryCaseSiteKind.DomeSignal => ObservatoryCaseProgress.SignalSent,
            ObservatoryCaseSiteKind.WorkshopCrank => ObservatoryCaseProgress.CrankTaken,
            ObservatoryCaseSiteKind.GarageShutter => ObservatoryCaseProgress.GarageOpened,
            _ => throw new InvalidOperationException("An extraction site cannot be activated.")
        };
        CaseSiteDefinition definition = CaseSchedule.Site(
            _config.CaseChallengeId,
            State.House.Style,
            site.Kind);
        if (ManorBellRules.Applies(State))
        {
            if (site.Kind == ObservatoryCaseSiteKind.Darkroom)
            {
                // In the bell variant the darkroom hands the bell to the actor. If the plate is
                // already developed, only the bell message is sent, and no event, effect, noise or
                // credit follows.
                caseState.ManorBell = new ManorBellTransfer(actor.Id, 0);
                if (caseState.Has(ObservatoryCaseProgress.PlateDeveloped))
                {
                    Emit(
                        IncidentKind.ObservatoryCaseProgress,
                        site.Position,
                        actor.Id,
                        detail:
                            "You have the bell. Carry it to the chapel altar.",
                        floor: site.Floor);
                    return;
                }
            }
            else if (site.Kind == ObservatoryCaseSiteKind.DomeShutter)
            {
                caseState.ManorBell = default;
            }
        }

        // In these style variants the extraction flag is not set here. The event, effect, noise
        // and task credit still follow.
        bool deferExtraction = (RailDepotCaseRules.Applies(State)
            && site.Kind == ObservatoryCaseSiteKind.DomeSignal)
            || (site.Kind == ObservatoryCaseSiteKind.GarageShutter
                && (InfirmaryCaseLiftRules.Applies(State)
                    || FloodedEstateHoistRules.Applies(State)));
        if (!deferExtraction)
        {
            caseState.Progress |= progress;
        }
        RecordCaseEvent(
            ObservatoryCaseEventKind.StationActivated,
            actor.Id,
            assistId,
            site.Kind);
        if (State.House.Style == HouseStyle.Observatory
            && progress == ObservatoryCaseProgress.ShutterAligned)
        {
            // Stores the shutter tick and raises the haunting cooldown to at least 2.0 without
            // ever lowering it.
            State.DomeShutterAtTick = State.Tick;
            State.HorrorDirector.HauntingCooldown = MathF.Max(
                State.HorrorDirector.HauntingCooldown,
                2.0f);
        }
        ApplyCaseSiteEffect(actor, site, definition.Effect);
        actor.Noise = MathF.Max(actor.Noise, definition.Noise);
        if (!actor.IsBot)
        {
            // Only human actors earn task credit; bots can activate sites without it.
            actor.ManorTasks++;
        }
        Emit(
            IncidentKind.ObservatoryCaseProgress,
            site.Position,
            actor.Id,
            detail: definition.CompletionDetail,
            floor: site.Floor);
    }
}

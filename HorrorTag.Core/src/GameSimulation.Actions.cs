/*
 * Turns each actor's per-tick command into changes to the house and its actors, and drives the bot
 * hunters' timed investigations and the hunters' fear aura. ApplyAction routes a command's flags
 * to team-gated handlers for tools, hunter abilities, doors, lights, hiding and world interaction,
 * and most handlers report success as a bool. Tool uses and ability cooldowns are charged from
 * that result, and most refusals go through RejectAction, which emits feedback for human players
 * and stays silent for bots. Door, light and hiding interactions are settled by a fixed priority
 * chain, so only the first applicable target reacts to a press.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// Handlers run in a fixed order within one tick, and a teamwork command replaces everything
    /// else in the command.
    /// </summary>
    private void ApplyAction(ActorState actor, PlayerCommand command)
    {
        if (command.Teamwork is { } teamwork)
        {
            ApplyTeamworkAction(actor, teamwork);
            return;
        }
        // The relic drop is tried first, and loose props are handled only if it failed. A
        // successful carry action sets handledCarry, which keeps the same press from also
        // triggering a world interaction below.
        var handledCarry = (command.DropProp && actor.Team == Team.Hider && DropRitualRelic(actor))
            || ((command.DropProp || command.ThrowProp) && HandleLoosePropAction(actor, command));
        // A hider holding a ritual relic cannot use the flashlight; the relic must be dropped
        // first.
        if (command.ToggleFlashlight && actor.Team == Team.Hider && RitualRules.HeldRelic(State, actor.Id) is not null)
            RejectAction(actor, "Set the relic down before using the flashlight.");
        else if (command.ToggleFlashlight && actor.Team == Team.Hider)
        {
            actor.FlashlightOn = !actor.FlashlightOn;
            // Switching the flashlight either way also turns night vision off, so the two never
            // stay on together.
            actor.NightVisionActive = false;
            Emit(IncidentKind.LanternToggled, actor.Position, actor.Id, detail: actor.FlashlightOn ? "The flashlight clicks on." : "The flashlight clicks off.");
        }
        if (command.ToggleNightVision && actor.Team == Team.Hider && !actor.IsBot)
            ToggleNightVision(actor);
        if (command.Tool is { } tool && actor.Team == Team.Hider)
            UseTool(actor, tool, command.Aim);
        // Hunter abilities are ignored outside the Hunting phase, without any rejection message.
        if (command.Ability is { } ability && actor.Team == Team.Haunted && State.Phase == RoundPhase.Hunting)
            CastAbility(actor, ability, command.Aim);

        // For a hider, SlamDoor takes precedence over Interact in the same tick. For a hunter the
        // slam flag fails this test, so Interact can still run.
        if (command.SlamDoor && actor.Team == Team.Hider)
            TrySlamDoor(actor, shoveHunter: true);
        else if (command.Interact && !handledCarry)
        {
            // A bot hunter with a planned inspection marker inspects that spot directly and skips
            // the generic interaction chain.
            if (actor.IsBot && actor.Team == Team.Haunted
                && _ai.TakePlannedInspection(State, actor) is { } plannedMarker)
                TryInspectHideSpot(actor, plannedMarker);
            else if (!TryPerformCaseBotInteraction(actor, command))
                InteractWithWorld(actor, command.HoldBreath);
        }
        // A rune input first goes to the fuse; it reaches the door puzzle only when the fuse did
        // not consume it.
        if (command.Rune is { } rune && !TryAdjustFuse(actor, rune))
            EnterPuzzleRune(actor, rune);

        if (command.Rattle)
            RattleAsHider(actor);
    }

    /// <summary>
    /// Spends one use of a hider tool, and only when the tool's handler reports that it took
    /// effect.
    /// </summary>
    private void UseTool(ActorState actor, ToolKind tool, Vector2 aim)
    {
        // A missing entry and a zero count are refused alike.
        if (!actor.Tools.TryGetValue(tool, out var uses) || uses <= 0)
        {
            RejectAction(actor, "No uses left.");
            return;
        }

        var used = tool switch
        {
            ToolKind.DoorLock => SecureNearbyDoor(actor, barricade: false),
            ToolKind.Barricade => SecureNearbyDoor(actor, barricade: true),
            ToolKind.FlashCharm => StunHaunted(actor.Position, actor.Floor, 4.5f, 2.2f),
            ToolKind.NoiseMaker => ThrowNoiseMaker(actor, aim),
            ToolKind.Flare => ThrowFlare(actor, aim),
            _ => false
        };
        if (!used)
        {
            // The door tools give no second message here because SecureNearbyDoor has already
            // rejected the action with its own reason.
            if (tool is ToolKind.DoorLock or ToolKind.Barricade) return;
            RejectAction(actor, tool switch
            {
                ToolKind.NoiseMaker => "Aim the decoy down a clear path.",
                ToolKind.FlashCharm => "No hunter within reach.",
                ToolKind.Flare => "Aim the flare at a clear patch of floor.",
                _ => "Move beside an unobstructed door."
            });
            return;
        }
        actor.Tools[tool] = uses - 1;
        // FlashCharm is the one tool whose incident comes from here; the decoy and the door tools
        // emit their own incidents inside their handlers.
        if (tool == ToolKind.FlashCharm)
            Emit(IncidentKind.ToolUsed, actor.Position, actor.Id, detail: tool.ToString(), floor: actor.Floor);
    }

    /// <summary>
    /// Checks the cooldown, then casts the ability and sets its cooldown from AbilityCooldowns,
    /// except for the signature, whose cooldown comes from its archetype's rules.
    /// </summary>
    private void CastAbility(ActorState hunter, AbilityKind ability, Vector2 aim)
    {
        if (hunter.Cooldowns.TryGetValue(ability, out var remaining) && remaining > 0f)
        {
            // The wait is rounded up, so 2.3 seconds remaining shows as "Ready in 3s".
            RejectAction(hunter, $"Ready in {MathF.Ceiling(remaining):0}s");
            return;
        }
        if (ability == AbilityKind.RevealPulse)
        {
            CastRevealPulse(hunter);
            // The reveal pulse starts its cooldown even when no clue is found.
            hunter.Cooldowns[ability] = AbilityCooldowns[ability];
            return;
        }
        if (ability == AbilityKind.Signature)
        {
            CastHunterSignature(hunter, aim);
            return;
        }
        var used = ability switch
        {
            AbilityKind.ShadowDash => ShadowDash(hunter, aim),
            AbilityKind.DoorSlam => TrySlamDoor(hunter, shoveHunter: false),
            AbilityKind.Jumpscare => Jumpscare(hunter, 4.5f),
            AbilityKind.HauntSeal => CastHauntSeal(hunter),
            AbilityKind.HauntEcho => CastHauntEcho(hunter, aim),
            _ => false
        };
        if (!used)
        {
            // A failed door slam produces no message from this method.
            if (ability == AbilityKind.DoorSlam) return;
            RejectAction(hunter, ability == AbilityKind.HauntEcho ? "Aim the echo down a clear path." :
                ability == AbilityKind.HauntSeal ? "Aim at a nearby door with another way around." : "No hider within reach.");
            return;
        }
        hunter.Cooldowns[ability] = AbilityCooldowns[ability];
        // Of the abilities that can succeed here, only ShadowDash emits SpellCast. Jumpscare emits
        // its own hit incidents, and the other excluded abilities get no SpellCast.
        if (ability is not (AbilityKind.DoorSlam or AbilityKind.Jumpscare or AbilityKind.HauntSeal or AbilityKind.HauntEcho))
            Emit(IncidentKind.SpellCast, hunter.Position, hunter.Id, detail: ability.ToString());
    }

    /// <summary>
    /// Dispatches the signature by archetype. An unlisted archetype counts as a failure and gets
    /// that archetype's unavailable message.
    /// </summary>
    private void CastHunterSignature(ActorState hunter, Vector2 aim)
    {
        bool used = hunter.HunterArchetype switch
        {
            HunterArchetype.Caretaker => CastDeadboltSignature(hunter, aim),
            HunterArchetype.Wraith => CastVeilDashSignature(hunter, aim),
            HunterArchetype.Poltergeist => CastFixtureRattleSignature(hunter, aim),
            HunterArchetype.PorcelainDoll => CastGazeLockSignature(hunter, aim),
            HunterArchetype.Mourner => CastListenSignature(hunter, aim),
            _ => false
        };
        var signature = HunterSignatureRules.For(hunter.HunterArchetype);
        if (used) hunter.Cooldowns[AbilityKind.Signature] = signature.CooldownSeconds;
        else RejectAction(hunter, signature.UnavailableMessage);
    }

    /// <summary>
    /// Bots get no feedback incident, so rejections cost them nothing and produce no noise in the
    /// incident stream.
    /// </summary>
    private void RejectAction(ActorState actor, string reason)
    {
        if (!actor.IsBot)
            Emit(IncidentKind.ActionUnavailable, actor.Position, targetId: actor.Id, detail: reason, floor: actor.Floor);
    }

    private void CastRevealPulse(ActorState hunter)
    {
        // Bots keep the clue in AI memory and emit nothing. Humans get a SpellCast placed at the
        // clue's bearing, or at the zero vector when there is no clue, with the hunter as both
        // source and target.
        var clue = _revealHistory.FindClue(State, hunter);
        if (hunter.IsBot)
        {
            if (clue is RevealClue rememberedClue) _ai.RememberRevealClue(State, hunter, rememberedClue);
            return;
        }
        Emit(IncidentKind.SpellCast, clue?.Bearing ?? Vector2.Zero, hunter.Id, hunter.Id, nameof(AbilityKind.RevealPulse), hunter.Floor);
    }

    private bool ShadowDash(ActorState hunter, Vector2 aim)
    {
        // A near-zero aim falls back to the facing direction, so Normalize never sees a zero
        // vector.
        var direction = aim.LengthSquared() < 0.001f ? hunter.Facing : Vector2.Normalize(aim);
        var ideal = hunter.Position + direction * 5f;
        // The house is centred on the origin. With a HouseWidth of 40, an ideal X of 23 is clamped
        // to 20.
        var clamped = new Vector2(Math.Clamp(ideal.X, -_config.HouseWidth / 2f, _config.HouseWidth / 2f),
            Math.Clamp(ideal.Y, -_config.HouseHeight / 2f, _config.HouseHeight / 2f));
        var destination = HidingRules.ResolveMovement(State.House, hunter.Floor, hunter.Position, clamped);
        // The dash fails if the resolved move is shorter than 0.1 units (0.01 squared) or would
        // pass through a closed door.
        if (Vector2.DistanceSquared(hunter.Position, destination) < 0.01f ||
            HouseGeometry.CrossesClosedDoor(State.House, hunter.Floor, hunter.Position, destination))
            return false;
        hunter.Position = destination;
        return true;
    }

    private bool Jumpscare(ActorState hunter, float radius)
    {
        var hit = false;
        // The radius test compares squared values; a radius of 4.5 admits hiders within 20.25
        // squared units. Line of sight and no closed door in between are both required.
        foreach (var target in State.Actors.Values.Where(actor =>
            actor.Team == Team.Hider && actor.Floor == hunter.Floor && actor.CanAct &&
            Vector2.DistanceSquared(hunter.Position, actor.Position) <= radius * radius &&
            HouseGeometry.HasLineOfSight(State.House, actor.Floor, hunter.Position, actor.Position) &&
            !HouseGeometry.CrossesClosedDoor(State.House, actor.Floor, hunter.Position, actor.Position)))
        {
            target.Condition = ActorCondition.Frightened;
            target.ConditionTimer = 3f;
            // Fear is capped at 100, so a hider at 75 ends at 100 rather than 115.
            target.Fear = MathF.Min(100f, target.Fear + 40f);
            target.Noise = 3f;
            Emit(IncidentKind.JumpscareHit, hunter.Position, hunter.Id, target.Id, "Jumpscare", hunter.Floor, hunter.HunterArchetype);
            hit = true;
        }
        return hit;
    }

    private bool StunHaunted(Vector2 origin, int floor, float radius, float duration)
    {
        var hit = false;
        // Hunters recovering from a tag or in a fall sequence are immune. Every hunter that
        // qualifies is stunned for the same duration.
        foreach (var target in State.Actors.Values.Where(actor =>
            actor.Team == Team.Haunted && actor.Condition != ActorCondition.RecoveringFromTag && actor.Floor == floor && !actor.IsInFallSequence && Vector2.Distance(origin, actor.Position) <= radius &&
            HouseGeometry.HasLineOfSight(State.House, floor, origin, actor.Position) &&
            !HouseGeometry.CrossesClosedDoor(State.House, floor, origin, actor.Position)))
        {
            target.Condition = ActorCondition.Stunned;
            target.ConditionTimer = duration;
            hit = true;
        }
        return hit;
    }

    private bool ThrowNoiseMaker(ActorState actor, Vector2 aim)
    {
        // The decoy's reach is 7.01 units, and a null projection means there is no clear path, so
        // no use is spent.
        var target = FindProjectedSoundPosition(actor, aim, 7.01f);
        if (target is null) return false;
        Emit(IncidentKind.NoiseDecoy, target.Value, actor.Id, detail: "Decoy thrown", floor: actor.Floor);
        TrackTagLure(actor, IncidentKind.NoiseDecoy, target.Value);
        _revealHistory.RecordDecoy(State, target.Value, actor.Floor);
        RecordDecoySprintTrail(actor, target.Value);
        return true;
    }

    /// <summary>
    /// A decoy thrown while sprinting leaves a false sprint trail from the thrower to where it
    /// lands, no sparser than the tracks a sprinter records. The landing point is at least 1.4
    /// units away, so the direction is never a zero vector.
    /// </summary>
    private void RecordDecoySprintTrail(ActorState actor, Vector2 target)
    {
        // The fake trail is laid only during the Hunting phase and only when the thrower is
        // sprinting.
        if (State.Phase != RoundPhase.Hunting || !actor.IsSprinting) return;
        Vector2 offset = target - actor.Position;
        // Integer division sets the spacing. With TickRate 30 and a sprint speed of 6, (30 + 2) /
        // 3 = 10, and 6 × 10 / 30 gives 2 units between tracks.
        float spacing = _config.HiderSprintSpeed * Math.Max(1, (_config.TickRate + 2) / 3) / _config.TickRate;
        // Over 7 units at a spacing of 2, ceil(3.5) gives 4 steps. The tracks fall at quarter
        // points ending on the landing spot, and none is placed at the thrower's own position.
        int steps = Math.Max(1, (int)MathF.Ceiling(offset.Length() / spacing));
        for (int step = 1; step <= steps; step++)
            AddSprintTrack(new SprintTrack(actor.Position + offset * step / steps, actor.Floor,
                Vector2.Normalize(offset), DeadlineAfter(MournerRules.TrailSeconds)));
    }

    private bool SecureNearbyDoor(ActorState actor, bool barricade)
    {
        // Walled doors can be found by humans but not by bots.
        var door = DoorInteractionRules.FindDoor(State, actor, range: 2.8f, includeWalled: !actor.IsBot);
        if (door is null)
        {
            RejectAction(actor, "Face a door within reach.");
            return false;
        }
        var latch = DoorInteractionRules.LatchState(State, door);
        // Only a plain open or closed door can be secured; any other latch state is refused with
        // that state's own feedback.
        if (latch is not DoorLatchState.Closed and not DoorLatchState.Open)
        {
            RejectAction(actor, DoorInteractionRules.LatchFeedback(latch));
            return false;
        }
        // A door ends up closed and either locked or barricaded, never both.
        door.IsOpen = false;
        door.IsBarricaded = barricade;
        door.IsLocked = !barricade;
        Emit(IncidentKind.DoorSecured, door.Position, actor.Id, detail: barricade ? "Barricade" : "Lock", floor: door.Floor);
        return true;
    }

    /// <summary>
    /// Resolves one interaction press through a priority chain, and the first handler that acts
    /// ends it.
    /// </summary>
    private void InteractWithWorld(ActorState actor, bool requestedListen)
    {
        // Leaving a hiding spot comes before everything else.
        if (actor.HiddenSpotId is not null)
        {
            TryLeaveHideSpot(actor, "You slip out of hiding.");
            return;
        }
        if (requestedListen && TryListenThroughCaseDoor(actor)) return;
        var releaseDoor = DeadboltRules.FindReleaseDoor(State, actor);
        if (releaseDoor is not null)
        {
            ReleaseDeadbolt(releaseDoor, actor.Id, open: true);
            return;
        }
        // The hider handlers short-circuit in order. The door puzzle is tried first only when the
        // hider has a DoorPuzzleId, and tried again as the last option.
        if (actor.Team == Team.Hider
            && ((actor.DoorPuzzleId is not null && BeginDoorPuzzle(actor))
            || TryReviveVoodooHider(actor)
            || TryInteractSurvivalMission(actor) || TryInteractRitual(actor)
            || (requestedListen && TryUseRitualRelicTactic(actor))
            || TryBeginEscapeSeal(actor) || TryUseEscapeShortcut(actor) || TryUseFuseBox(actor)
            || BeginDoorPuzzle(actor))) return;
        if (TryPickUpLooseProp(actor)) return;
        var wallSwitch = LightSwitchRules.FindWallSwitch(State.House, actor);
        if (wallSwitch is not null)
        {
            ToggleRoomLight(actor, wallSwitch);
            return;
        }
        if (actor.Team == Team.Hider && TryEnterHideSpot(actor)) return;
        if (actor.Team == Team.Haunted)
        {
            // A hunter first deals with a closed door within 1.6 units, before inspecting hiding
            // spots. A wider 2.8-unit door search and then a classic light follow as fallbacks.
            var interiorDoor = DoorInteractionRules.FindDoor(State, actor, range: 1.6f, closedOnly: true, includeWalled: !actor.IsBot);
            if (interiorDoor is not null)
            {
                InteractWithDoor(actor, interiorDoor);
                return;
            }
        }
        if (actor.Team == Team.Haunted && TryInspectHideSpot(actor))
            return;
        var door = DoorInteractionRules.FindDoor(State, actor, range: 2.8f, includeWalled: !actor.IsBot);
        if (door is not null)
            InteractWithDoor(actor, door);
        else if (LightSwitchRules.FindClassicLight(State.House, actor) is { } classicLight)
            ToggleRoomLight(actor, classicLight);
    }

    private void ToggleRoomLight(ActorState actor, HouseLightState light)
    {
        // An unrepaired circuit refuses the switch and leaves the desired state unchanged.
        if (FuseCircuitRules.IsUnrepaired(State.House, light))
        {
            RejectAction(actor, "Power is cut. Find the fuse box.");
            return;
        }
        light.DesiredOn = !light.DesiredOn;
        bool outage = FuseCircuitRules.IsInOutage(State.House, light);
        // The desired state flips even during an outage, but the light is lit only when there is
        // no outage. LightSwitchDetail reports the dead line.
        light.IsOn = light.DesiredOn && !outage;
        // A light without a wall switch also has its flicker timer cleared.
        if (light.SwitchPosition is null) light.FlickerTimer = 0f;
        Emit(IncidentKind.LightToggled, light.SwitchPosition ?? light.Position, actor.Id, detail: LightSwitchDetail(light, outage), floor: light.Floor);
    }

    private static string LightSwitchDetail(HouseLightState light, bool outage) => outage
        ? (light.DesiredOn ? "The switch clicks on. The line is dead." : "The switch clicks off.")
        : (light.DesiredOn ? "The room light clicks on." : "The room falls dark.");

    /// <summary>
    /// The door's latch state picks exactly one outcome, checked in the order written.
    /// </summary>
    private void InteractWithDoor(ActorState actor, DoorState door)
    {
        var latch = DoorInteractionRules.LatchState(State, door);
        // A braced door stops a hunter only while it is plainly closed, and the bracer is credited
        // for the block.
        if (latch == DoorLatchState.Closed && actor.Team == Team.Haunted && DoorIsBraced(door))
        {
            CreditUsefulBrace(door);
            RejectAction(actor, "A hider is bracing this door.");
            return;
        }
        if (latch == DoorLatchState.Deadbolted)
        {
            ReleaseDeadbolt(door, actor.Id, open: true);
            return;
        }
        if (latch == DoorLatchState.RuneSealed)
        {
            // A hunter removes a rune seal but leaves the door shut; a hider only gets a hint.
            if (actor.Team == Team.Haunted) ReleaseHauntSeal(door, actor.Id, open: false);
            else RejectAction(actor, "Move closer to read the rune seal.");
            return;
        }
        if (latch is DoorLatchState.Locked or DoorLatchState.Barricaded)
        {
            bool wasHunter = actor.Team == Team.Haunted;
            bool wasBarricaded = door.IsBarricaded;
            door.IsLocked = false;
            door.IsBarricaded = false;
            door.IsOpen = true;
            // Anyone can open a locked or barricaded door, but a hunter who forces it is stunned,
            // for 1.1 s at a barricade and 0.65 s at a lock.
            if (wasHunter)
            {
                actor.Condition = ActorCondition.Stunned;
                actor.ConditionTimer = wasBarricaded ? 1.1f : 0.65f;
            }
            Emit(IncidentKind.DoorUnlocked, door.Position, actor.Id, detail: wasHunter ? "Forced" : wasBarricaded ? "Barricade" : "Lock", floor: door.Floor);
            return;
        }
        if (latch is DoorLatchState.Blocked or DoorLatchState.WalledShut)
        {
            RejectAction(actor, DoorInteractionRules.LatchFeedback(latch));
            return;
        }
        door.IsOpen = !door.IsOpen;
        // A quiet latch changes only the incident text; the door toggles either way.
        bool quietLatch = CaseStealthRules.CanUseQuietLatch(State, actor);
        var text = door.IsOpen
            ? (quietLatch ? "The latch opens quietly." : "The door creaks open.")
            : (quietLatch ? "The latch closes quietly." : "The door groans shut.");
        Emit(IncidentKind.DoorToggled, door.Position, actor.Id, detail: text, floor: door.Floor);
    }

    /// <summary>
    /// Sealed doors and managed passages are skipped. A door exactly at the radius, within the
    /// 0.0001 tolerance, can still be chosen.
    /// </summary>
    private DoorState? FindNearestDoor(Vector2 origin, int floor, float radius, Func<DoorState, bool>? predicate = null)
    {
        DoorState? best = null;
        var bestDistance = radius;
        foreach (var door in State.House.Doors.Values
            .Where(door => door.Floor == floor && !door.IsSealed && !DoorInteractionRules.IsManagedPassage(State.House, door)))
        {
            if (predicate is not null && !predicate(door)) continue;
            var distance = Vector2.Distance(origin, door.Position);
            // Near-equal distances go to the lower Id, so the result does not depend on the
            // dictionary's iteration order.
            if (distance < bestDistance - 0.0001f || (MathF.Abs(distance - bestDistance) <= 0.0001f && (best is null || door.Id < best.Id)))
            {
                bestDistance = distance;
                best = door;
            }
        }
        return best;
    }

    /// <summary>
    /// Each bot hunter counts down its own timer. When it runs out, the hunter picks a random
    /// visible hider and gets a point near them to investigate.
    /// </summary>
    private void UpdateHunterInvestigations()
    {
        if (State.Phase != RoundPhase.Hunting) return;
        ActorState[]? hiders = null;
        foreach (var hunter in State.Actors.Values.Where(actor => actor.IsBot && actor.Team == Team.Haunted && actor.CanAct))
        {
            hunter.InvestigationTimer -= _config.FixedDelta;
            if (hunter.InvestigationTimer > 0f) continue;
            // The hider list is built at most once per call and shared by every hunter whose timer
            // has expired.
            hiders ??= [.. State.Actors.Values.Where(actor => actor.Team == Team.Hider && actor.Condition != ActorCondition.Captured && !actor.HiddenSpotId.HasValue)];
            if (hiders.Length == 0)
            {
                hunter.InvestigationTimer = NextInvestigationInterval(hunter.Difficulty);
                continue;
            }
            var target = hiders[_random.Next(hiders.Length)];
            var maxRadius = hunter.Difficulty switch
            {
                AiDifficulty.Easy => 8f, AiDifficulty.Normal => 6f,
                AiDifficulty.Hard => 4f, AiDifficulty.Nightmare => 2.5f, _ => 6f
            };
            var angle = _random.NextFloat() * MathF.PI * 2f;
            // The square root of a uniform value spreads points evenly over the disc rather than
            // bunching them at the centre. Harder bots get smaller radii, down to 2.5 units on
            // Nightmare.
            var distance = MathF.Sqrt(_random.NextFloat()) * maxRadius;
            var point = target.Position + new Vector2(MathF.Cos(angle) * distance, MathF.Sin(angle) * distance);
            hunter.InvestigationTarget = new Vector2(
                Math.Clamp(point.X, -_config.HouseWidth / 2f, _config.HouseWidth / 2f),
                Math.Clamp(point.Y, -_config.HouseHeight / 2f, _config.HouseHeight / 2f));
            hunter.InvestigationFloor = target.Floor;
            hunter.InvestigationTimer = NextInvestigationInterval(hunter.Difficulty);
            // An investigating hunter makes noise and whispers the target's name, which warns that
            // hider.
            hunter.Noise = 3f;
            Emit(IncidentKind.HunterTelltale, hunter.Position, hunter.Id, target.Id,
                $"{HunterProfile.For(hunter.HunterArchetype).Title} whispers {target.DisplayName}'s name.");
        }
    }

    private float NextInvestigationInterval(AiDifficulty difficulty)
    {
        var (minimum, maximum) = difficulty switch
        {
            AiDifficulty.Easy => (55f, 60f), AiDifficulty.Normal => (45f, 55f),
            AiDifficulty.Hard => (35f, 45f), AiDifficulty.Nightmare => (30f, 36f), _ => (45f, 55f)
        };
        // The interval is drawn uniformly between the difficulty's bounds; on Hard a draw of 0.5
        // gives 35 + 0.5 × 10 = 40 seconds.
        return minimum + _random.NextFloat() * (maximum - minimum);
    }

    private void ApplyFearAura(ActorState haunted)
    {
        // The aura applies only to a hunter that can act, and only during the Hunting phase.
        if (haunted.Team != Team.Haunted || !haunted.CanAct || State.Phase != RoundPhase.Hunting) return;
        var aura = HunterProfile.For(haunted.HunterArchetype).FearAuraPerSecond;
        if (aura <= 0f)
        {
            return;
        }
        foreach (var actor in State.Actors.Values.Where(actor =>
            actor.Team == Team.Hider && actor.Floor == haunted.Floor && actor.Condition != ActorCondition.Captured &&
            Vector2.Distance(haunted.Position, actor.Position) <= 6f))
            actor.Fear = MathF.Min(100f, actor.Fear + aura * _config.FixedDelta);
    }
}

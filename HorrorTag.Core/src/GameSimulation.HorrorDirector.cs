/*
 * Runs the hunt's scripted horror and hide-and-seek interactions on top of the shared simulation
 * State: leaving and searching hide spots, the watcher apparition, random house incidents, light
 * flicker and light waves, door seals with their rune puzzle, hider rattles and hide-streak
 * scoring. UpdateHorrorDirector drives the watcher each tick. It spawns one only when no watcher,
 * haunting or global cooldown is active, and DismissWatcher re-arms the global and haunting
 * cooldowns. Seal casting, expiry and puzzle completion all release through ReleaseHauntSeal,
 * which bumps TopologyRevision and clears every actor's puzzle on that door. Timed effects are
 * stored as absolute tick deadlines built by DeadlineAfter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// Moves a hidden actor to the first exit that HidingRules accepts as safe, in the order
    /// OrderedExitPositions gives for the preferred direction. It returns false, leaving the actor
    /// hidden, when the actor is not in a spot, the spot is gone or on another floor, or no exit
    /// qualifies.
    /// </summary>
    private bool TryLeaveHideSpot(ActorState actor, string detail, Vector2 preferredDirection = default)
    {
        if (!actor.HiddenSpotId.HasValue)
        {
            return false;
        }
        if (!State.House.HideSpots.TryGetValue(actor.HiddenSpotId.Value, out HideSpotState? hideSpot)
            || actor.Floor != hideSpot.Floor)
        {
            return false;
        }
        // Casting to Vector2? makes FirstOrDefault yield null when nothing qualifies, instead of
        // Vector2.Zero, which would be a real position.
        Vector2? exit = HidingRules.OrderedExitPositions(hideSpot, preferredDirection)
            .Where(candidate => HidingRules.IsSafeExit(State, actor, hideSpot, candidate, _config))
            .Cast<Vector2?>()
            .FirstOrDefault();
        if (!exit.HasValue)
        {
            return false;
        }
        actor.Position = exit.Value;
        actor.HiddenSpotId = null;
        // Leaving resets the hide streak and stillness, so the next hide starts counting from
        // zero.
        actor.HideStreakTicks = 0;
        actor.StillTime = 0f;
        Emit(IncidentKind.HideStateChanged, exit.Value, actor.Id, null, detail, hideSpot.Floor, null);
        return true;
    }

    /// <summary>
    /// Only the Haunted team may inspect. With a planned spot the hunter must be within
    /// InspectionRange and announces the search; without one, HidingRules picks the spot and no
    /// announcement is made. It returns true once a spot was searched, whether or not anyone was
    /// found or tagged.
    /// </summary>
    private bool TryInspectHideSpot(ActorState hunter, int? plannedSpotId = null)
    {
        if (hunter.Team != Team.Haunted)
        {
            return false;
        }
        HideSpotState? hideSpot = plannedSpotId.HasValue
            ? State.House.HideSpots.GetValueOrDefault(plannedSpotId.Value)
            : HidingRules.FindInspectableSpot(State, hunter);
        if (hideSpot == null)
        {
            return false;
        }
        if (plannedSpotId.HasValue && !HidingRules.CanApproach(State.House, hunter, hideSpot, HidingRules.InspectionRange))
        {
            return false;
        }
        if (plannedSpotId.HasValue)
        {
            Emit(IncidentKind.HunterTelltale, hideSpot.InteractionPosition, hunter.Id, null,
                "Inspecting " + hideSpot.Label + ".", hideSpot.Floor);
        }
        ActorState? hiddenOccupant = HidingRules.GetHiddenOccupant(State, hideSpot.Id);
        if (hiddenOccupant != null)
        {
            if (CanTagActors(hunter, hiddenOccupant))
            {
                // The hider is placed at the chosen release point before the tag, so the tag sees
                // it outside the spot. With no clear point the hider stays hidden and only a
                // telltale is emitted.
                Vector2? releasePosition = SelectHiddenTagPosition(hunter, hiddenOccupant, hideSpot);
                if (releasePosition.HasValue)
                {
                    hiddenOccupant.Position = releasePosition.Value;
                    TryTagActors(hunter, hiddenOccupant, "Found " + hideSpot.Label + ".");
                }
                else
                {
                    Emit(IncidentKind.HunterTelltale, hideSpot.InteractionPosition, hunter.Id, hiddenOccupant.Id,
                        "Found " + hideSpot.Label + ", but there is no safe room to trade places.",
                        hideSpot.Floor);
                }
            }
            else
            {
                Emit(IncidentKind.HunterTelltale, hideSpot.InteractionPosition, hunter.Id, hiddenOccupant.Id,
                    "Found " + hideSpot.Label + ", but the tag cannot take hold yet.", hideSpot.Floor);
            }
        }
        else
        {
            Emit(IncidentKind.HunterTelltale, hideSpot.InteractionPosition, hunter.Id, null,
                "Searched " + hideSpot.Label + ", but found nothing.", hideSpot.Floor);
        }
        return true;
    }

    /// <summary>
    /// Tries the spot's own exit, alternate exit and interaction point first. Distinct drops
    /// repeats when these coincide. It then probes the ring, up to 27 candidates in all, and
    /// returns null if none is both safe and clear of other actors.
    /// </summary>
    private Vector2? SelectHiddenTagPosition(ActorState hunter, ActorState hider, HideSpotState hideSpot)
    {
        Vector2[] releaseCandidates = new[]
        {
            hideSpot.ExitPosition, hideSpot.AlternateExitPosition, hideSpot.InteractionPosition
        }.Distinct().ToArray();
        foreach (Vector2 candidate in releaseCandidates)
        {
            if (HidingRules.IsSafeWorldPosition(State.House, hideSpot.Floor, candidate, _config)
                && HasTagReleaseClearance(hunter, hider, candidate))
            {
                return candidate;
            }
        }
        // The diagonals are normalized so every probe lands at the stated distance. At 1.2,
        // Normalize(1,1) gives an offset of about (0.85, 0.85), not (1.2, 1.2).
        Vector2[] directions = new[]
        {
            Vector2.UnitX, Vector2.UnitY, -Vector2.UnitX, -Vector2.UnitY,
            Vector2.Normalize(Vector2.One), Vector2.Normalize(new Vector2(-1f, 1f)),
            Vector2.Normalize(-Vector2.One), Vector2.Normalize(new Vector2(1f, -1f))
        };
        // Failing those, a ring of eight directions is probed around the interaction point at 1.2,
        // 1.8 and 2.4 units. The first position that is safe and clear of others wins.
        foreach (float distance in new[] { 1.2f, 1.8f, 2.4f })
        {
            foreach (Vector2 direction in directions)
            {
                Vector2 candidate = hideSpot.InteractionPosition + direction * distance;
                if (HidingRules.IsSafeWorldPosition(State.House, hideSpot.Floor, candidate, _config)
                    && HasTagReleaseClearance(hunter, hider, candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A position is clear when no other active actor on the hider's floor lies within 0.76 units.
    /// The hunter, the hider and captured actors are ignored.
    /// </summary>
    private bool HasTagReleaseClearance(ActorState hunter, ActorState hider, Vector2 position)
    {
        float tagRadius = 0.76f;
        // Comparing squared distances avoids a square root. 0.76 squared is 0.5776, so an actor
        // 0.7 units away (0.49) blocks the position.
        float separationSquared = tagRadius * tagRadius;
        return State.Actors.Values.All(other => other.Id == hunter.Id
            || other.Id == hider.Id
            || other.Floor != hider.Floor
            || other.Condition == ActorCondition.Captured
            || Vector2.DistanceSquared(other.Position, position) >= separationSquared);
    }

    private void UpdateHorrorDirector()
    {
        // The living house updates every tick, even outside the hunt, before any watcher logic.
        UpdateLivingHouse();
        HorrorDirectorState director = State.HorrorDirector;
        if (State.Phase != RoundPhase.Hunting)
        {
            // Outside Hunting the watcher is dropped with no vanish incident, and no cooldown
            // counts down.
            director.ActiveWatcher = null;
            return;
        }
        // Cooldowns count down by one fixed step per tick and are clamped at zero.
        director.GlobalCooldown = MathF.Max(0f, director.GlobalCooldown - _config.FixedDelta);
        foreach (PlayerHorrorState player in director.Players.Values)
        {
            player.WatcherCooldown = MathF.Max(0f, player.WatcherCooldown - _config.FixedDelta);
        }
        WatcherEventState? activeWatcher = director.ActiveWatcher;
        if (activeWatcher != null)
        {
            // While a watcher exists, it is only advanced; no second watcher can start in the same
            // tick.
            UpdateActiveWatcher(director, activeWatcher);
            return;
        }
        if (director.GlobalCooldown > 0f || director.ActiveHaunting != null)
        {
            return;
        }
        ActorState? watcherTarget = null;
        Vector2? watcherPosition = null;
        WatcherPose pose = WatcherPose.Standing;
        // Targets are tried in ranked order, and the first one that yields any usable position
        // wins. Targets without a position are skipped.
        foreach (ActorState candidate in HorrorDirectorRules.RankTargets(State))
        {
            // From the Manifestation stage on, a room watcher is preferred for each ranked target
            // before a standing position.
            if (director.Stage >= HauntingStage.Manifestation
                && HorrorDirectorRules.FindRoomWatcher(State, candidate,
                    director.Players.GetValueOrDefault(candidate.Id)?.LastWatcherPosition) is { } roomWatcher)
            {
                watcherPosition = roomWatcher.Item1;
                pose = roomWatcher.Item2;
                watcherTarget = candidate;
                break;
            }
            Vector2? stand = HorrorDirectorRules.FindWatcherPosition(State, candidate);
            if (!stand.HasValue)
            {
                continue;
            }
            watcherTarget = candidate;
            watcherPosition = stand;
            break;
        }
        if (watcherTarget == null || !watcherPosition.HasValue)
        {
            return;
        }
        if (!director.Players.TryGetValue(watcherTarget.Id, out PlayerHorrorState? playerState))
        {
            playerState = new PlayerHorrorState();
            director.Players[watcherTarget.Id] = playerState;
        }
        // A standing watcher may be moved to a corner on every third appearance for a player,
        // decided by the layout seed plus that player's appearance count. The uint cast keeps the
        // remainder non-negative. With Seed 7 and 2 prior appearances, 9 % 3 is 0, so a corner is
        // tried. The corner is used only when it lies at least 2.5 units (6.25 squared) from the
        // last watcher position.
        if (pose == WatcherPose.Standing
            && State.House.Layout is { } layout
            && (uint)(layout.Seed + playerState.WatcherAppearances) % 3u == 0u
            && HorrorDirectorRules.FindCornerWatcherPosition(State, watcherTarget, watcherPosition.Value)
                is { } cornerPosition
            && (!playerState.LastWatcherPosition.HasValue
                || Vector2.DistanceSquared(playerState.LastWatcherPosition.Value, cornerPosition) >= 6.25f))
        {
            watcherPosition = cornerPosition;
        }
        // The count rises after the corner test, so the next appearance for this player uses the
        // next residue.
        playerState.WatcherAppearances++;
        playerState.WatcherCooldown = HorrorDirectorRules.PlayerCooldownSeconds;
        playerState.LastWatcherPosition = watcherPosition;
        director.ActiveWatcher = new WatcherEventState
        {
            TargetActorId = watcherTarget.Id,
            Position = watcherPosition.Value,
            Floor = watcherTarget.Floor,
            Pose = pose
        };
        // Appearing adds 1.5 fear, and fear stays capped at 100.
        watcherTarget.Fear = MathF.Min(100f, watcherTarget.Fear + 1.5f);
        Emit(IncidentKind.WatcherAppeared, watcherPosition.Value, null, watcherTarget.Id,
            pose == WatcherPose.Standing ? "The corridor holds its breath." : "The room holds its breath.");
    }

    /// <summary>
    /// Advances the live watcher by one tick. It is dismissed as soon as its target can no longer
    /// notice it or a hunter comes close. Unseen, it moves from Watching to Noticed, or expires
    /// after UnnoticedLifetimeSeconds. Once noticed, it lasts until its reaction time runs out or
    /// the target looks away for the grace period.
    /// </summary>
    private void UpdateActiveWatcher(HorrorDirectorState director, WatcherEventState watcher)
    {
        watcher.PhaseTime += _config.FixedDelta;
        // Only a human hider who can act, is not hidden, is not falling and is on the watcher's
        // floor counts as a target.
        bool targetCanNotice = State.Actors.TryGetValue(watcher.TargetActorId, out ActorState? target)
            && !target.IsBot && target.Team == Team.Hider && target.CanAct
            && target.HiddenSpotId == null && !target.IsInFallSequence && target.Floor == watcher.Floor;
        // When targetCanNotice is false, || short-circuits, so target is never dereferenced when
        // the lookup failed.
        if (!targetCanNotice || StagedScareRules.HunterCloseTo(State, watcher.Floor, target!.Position))
        {
            DismissWatcher(director, watcher, "The distant shape is gone.");
            return;
        }
        bool visible = HorrorDirectorRules.IsWatcherVisible(State, target, watcher);
        if (watcher.Phase == WatcherEventPhase.Watching)
        {
            if (visible)
            {
                // Noticing restarts both timers, so the reaction window is measured from this
                // tick, and adds 7 fear.
                watcher.Phase = WatcherEventPhase.Noticed;
                watcher.PhaseTime = 0f;
                watcher.LookAwayTime = 0f;
                target!.Fear = MathF.Min(100f, target.Fear + 7f);
                Emit(IncidentKind.WatcherNoticed, watcher.Position, null, target.Id, "Something is watching.");
            }
            else if (watcher.PhaseTime >= HorrorDirectorRules.UnnoticedLifetimeSeconds)
            {
                DismissWatcher(director, watcher, "The doorway is empty.");
            }
            return;
        }
        // Any tick the watcher is in view resets the look-away timer. The grace period needs
        // continuous looking away.
        watcher.LookAwayTime = visible ? 0f : watcher.LookAwayTime + _config.FixedDelta;
        // A standing watcher with corner cover at its position uses CornerReactionSeconds; every
        // other watcher uses NoticedReactionSeconds.
        float coverTime = watcher.Pose == WatcherPose.Standing
            && HorrorDirectorRules.TryGetCornerCoverDirection(State.House, watcher.Floor, watcher.Position,
                out _) ? HorrorDirectorRules.CornerReactionSeconds : HorrorDirectorRules.NoticedReactionSeconds;
        if (watcher.PhaseTime >= coverTime || watcher.LookAwayTime >= HorrorDirectorRules.LookAwayGraceSeconds)
        {
            DismissWatcher(director, watcher, "The doorway is empty.");
        }
    }

    /// <summary>
    /// Every dismissal restarts the global cooldown and raises the haunting cooldown to at least
    /// the stage's quiet time, never lowering it. A watcher that was never noticed leaves silently.
    /// </summary>
    private void DismissWatcher(HorrorDirectorState director, WatcherEventState watcher, string detail)
    {
        director.ActiveWatcher = null;
        director.GlobalCooldown = HorrorDirectorRules.GlobalCooldownSeconds;
        director.HauntingCooldown = MathF.Max(director.HauntingCooldown,
            HorrorDirectorRules.QuietAfterHaunting(director.Stage));
        if (watcher.Phase == WatcherEventPhase.Noticed)
        {
            Emit(IncidentKind.WatcherVanished, watcher.Position, null, watcher.TargetActorId, detail);
        }
    }

    /// <summary>
    /// Random house incidents for houses without a layout. Once per second a 4.5% roll selects a
    /// non-captured hider, then picks lightning, a falling door or a floor collapse.
    /// </summary>
    private void TriggerHauntedHouseIncidents()
    {
        if (State.House.Layout != null)
        {
            return;
        }
        // With TickRate 30 the roll happens on ticks 0, 30, 60 and so on, and proceeds only when
        // the draw is at most 0.045.
        if (State.Tick % _config.TickRate != 0 || _random.NextFloat() > 0.045f)
        {
            return;
        }
        ActorState[] hiders = State.Actors.Values.Where(actor => actor.Team == Team.Hider
            && actor.Condition != ActorCondition.Captured).ToArray();
        if (hiders.Length == 0)
        {
            return;
        }
        ActorState target = hiders[_random.Next(hiders.Length)];
        switch (_random.Next(3))
        {
            case 0:
                target.Fear = MathF.Min(100f, target.Fear + 8f);
                Emit(IncidentKind.Lightning, target.Position, null, target.Id, "Lightning reveals the room.");
                break;
            case 1:
            {
                DoorState[] doors = State.House.Doors.Values.Where(door => door.Floor == target.Floor
                    && !door.HasFallen).ToArray();
                if (doors.Length == 0)
                {
                    return;
                }
                DoorState door = doors[_random.Next(doors.Length)];
                // A sealed door loses its seal silently first, so the seal state and its puzzles
                // are cleared before the door falls open.
                if (HauntSealRules.IsActive(door))
                {
                    ReleaseHauntSeal(door, null, false, false);
                }
                door.HasFallen = true;
                door.IsOpen = true;
                Emit(IncidentKind.DoorFell, door.Position, null, target.Id, "A door tore free of its hinges.");
                break;
            }
            default:
            {
                // If no hider can currently start a collapse, this incident does nothing.
                ActorState[] collapseTargets = hiders.Where(CanStartFloorCollapse).ToArray();
                if (collapseTargets.Length > 0)
                {
                    TryStartFloorCollapse(collapseTargets[_random.Next(collapseTargets.Length)].Id);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Recomputes every light each tick: unpowered lights are forced off, and the rest follow
    /// IsNormallyLit. An active light wave on the same floor overrides lights its pulse is passing.
    /// Afterwards, during the hunt, a bot hunter may set off a flicker near itself.
    /// </summary>
    private void UpdateHouseLights()
    {
        UpdateFuseOverloads();
        HauntingEventState? lightWave = State.HorrorDirector.ActiveHaunting?.Kind == HauntingKind.LightWave
            ? State.HorrorDirector.ActiveHaunting : null;
        foreach (HouseLightState light in State.House.Lights.Values)
        {
            light.FlickerTimer = MathF.Max(0f, light.FlickerTimer - _config.FixedDelta);
            if (FuseCircuitRules.IsUnpowered(State.House, light))
            {
                light.IsOn = false;
                continue;
            }
            light.IsOn = IsNormallyLit(light);
            if (lightWave == null || light.Floor != lightWave.Floor)
            {
                continue;
            }
            float pulseAge = RoomScareRules.LightWavePulseAge(State.House.Layout!, light.Position,
                lightWave.Position, lightWave.Elapsed);
            // While a pulse passes (age 0 to 1), a light is dark except when the age is from 0.18
            // up to 0.48. At age 0.3 it is on; at 0.1 or 0.6 it is off. Outside that span the
            // normal state stands.
            if (pulseAge >= 0f && pulseAge < 1f)
            {
                light.IsOn = pulseAge >= 0.18f && pulseAge < 0.48f;
            }
        }
        if (State.Phase != RoundPhase.Hunting || State.Tick % _config.TickRate != 0
            || _random.NextFloat() > 0.22f)
        {
            return;
        }
        // Once per second during the hunt, with a 22% chance, a random bot hunter that can act
        // makes the nearest powered light on its floor within 4 units flicker.
        ActorState[] haunted = State.Actors.Values.Where(actor => actor.IsBot && actor.Team == Team.Haunted
            && actor.CanAct).ToArray();
        if (haunted.Length == 0)
        {
            return;
        }
        ActorState origin = haunted[_random.Next(haunted.Length)];
        HouseLightState? nearestLight = State.House.Lights.Values
            .Where(l => l.Floor == origin.Floor && !FuseCircuitRules.IsUnpowered(State.House, l)
                && Vector2.Distance(l.Position, origin.Position) <= 4f)
            .MinBy(l => Vector2.DistanceSquared(l.Position, origin.Position));
        if (nearestLight == null)
        {
            return;
        }
        // The flicker lasts 1.1 to 2.5 seconds. An 18% roll also flips DesiredOn, which persists
        // after the flicker ends.
        nearestLight.FlickerTimer = 1.1f + _random.NextFloat() * 1.4f;
        if (_random.NextFloat() < 0.18f)
        {
            nearestLight.DesiredOn = !nearestLight.DesiredOn;
        }
        Emit(IncidentKind.HunterTelltale, nearestLight.Position, origin.Id, null,
            "The lights stutter as something passes.");
    }

    /// <summary>
    /// A light that is wanted on is lit, except while flickering, when it goes dark on two of every
    /// five ticks. Tick 15 gives 0, so dark; tick 12 gives 2, so lit.
    /// </summary>
    private bool IsNormallyLit(HouseLightState light)
    {
        if (!light.DesiredOn)
        {
            return false;
        }
        if (light.FlickerTimer <= 0f)
        {
            return true;
        }
        int pattern = State.Tick % 5;
        return pattern != 0 && pattern != 1;
    }

    /// <summary>
    /// Seals the nearest eligible door in front of the hunter, unless the active seal limit is
    /// reached. The lock is applied tentatively, and undone if it would disconnect any room of a
    /// laid-out house.
    /// </summary>
    private bool CastHauntSeal(ActorState hunter)
    {
        if (State.House.Doors.Values.Count(HauntSealRules.IsActive) >= HauntSealRules.MaximumActiveSeals)
        {
            return false;
        }
        DoorState? door = FindNearestDoor(hunter.Position, hunter.Floor, HauntSealRules.InteractionRange,
            candidate => IsSafeSealCandidate(candidate)
                && HauntSealRules.CanReachPanel(State.House, hunter, candidate)
                && Vector2.Dot(Vector2.Normalize(candidate.Position - hunter.Position), hunter.Facing) > 0.25f);
        if (door == null)
        {
            return false;
        }
        DoorOpening previousOpening = door.Opening;
        door.IsOpen = false;
        door.IsLocked = true;
        // Connectivity is checked only with a layout. On failure the door is unlocked and its
        // previous opening restored, so a refused cast leaves no trace.
        if (State.House.Layout != null && !LivingHouseRules.AllRoomsConnected(State.House))
        {
            door.IsLocked = false;
            door.Opening = previousOpening;
            return false;
        }
        // The revision bump comes after the lock is final, so anything keyed on TopologyRevision
        // sees the sealed door.
        door.HauntSealUntilTick = DeadlineAfter(HauntSealRules.DurationSeconds);
        State.House.TopologyRevision++;
        Emit(IncidentKind.HauntSealChanged, door.Position, hunter.Id, null, "Three runes burn into the door.",
            door.Floor);
        return true;
    }

    /// <summary>
    /// Rejects doors that are already fallen, locked, barricaded or deadbolted, and doors that are
    /// a staircase's nearest door. The door is also rejected when an actor stands in its sealed
    /// footprint grown by 0.38 on each axis, or when a hide spot on its floor lies within about
    /// 1.41 units (2 squared).
    /// </summary>
    private bool IsSafeSealCandidate(DoorState door)
    {
        if (door.HasFallen || door.IsLocked || door.IsBarricaded || DeadboltRules.IsActive(door)
            || State.House.Staircases.Values.Any(s => s.NearestDoorId == door.Id))
        {
            return false;
        }
        Vector2 half = HouseGeometry.SealedDoorHalfExtents(door) + new Vector2(0.38f);
        return !State.Actors.Values.Any(actor => Math.Abs(actor.Position.X - door.Position.X) <= half.X
            && Math.Abs(actor.Position.Y - door.Position.Y) <= half.Y)
            && !State.House.HideSpots.Values.Any(spot => spot.Floor == door.Floor
                && Vector2.DistanceSquared(spot.InteractionPosition, door.Position) <= 2f);
    }

    /// <summary>
    /// Projects a noise along the aim and returns false only when no position was found. Every
    /// hider who can act and can hear it, within propagation range 18, gains 7 fear, capped at 100.
    /// </summary>
    private bool CastHauntEcho(ActorState hunter, Vector2 aim)
    {
        Vector2? position = FindProjectedSoundPosition(hunter, aim);
        if (position == null)
        {
            return false;
        }
        Emit(IncidentKind.HunterEcho, position.Value, hunter.Id, null,
            "Something drags across the floor.", hunter.Floor);
        foreach (ActorState actor in State.Actors.Values)
        {
            if (actor.Team != Team.Hider || !actor.CanAct)
            {
                continue;
            }
            if (AcousticRules.Propagation(State.House, actor.Floor, actor.Position, hunter.Floor,
                position.Value, 18f).IsAudible)
            {
                actor.Fear = MathF.Min(100f, actor.Fear + 7f);
            }
        }
        return true;
    }

    /// <summary>
    /// Marches from the actor in 0.35-unit steps and stops at the first step blocked by sight or a
    /// closed door. It returns the farthest sample at least 1.4 away that is safe and, with a
    /// layout, inside a room. With aim (3,4) the direction is (0.6,0.8), and the first eligible
    /// step is the actor's position plus (0.84,1.12). A zero aim falls back to facing; if both are
    /// zero, it returns null.
    /// </summary>
    private Vector2? FindProjectedSoundPosition(ActorState actor, Vector2 aim, float maximumDistance = 7.01f)
    {
        Vector2 direction = aim.LengthSquared() > 0.001f ? Vector2.Normalize(aim) : actor.Facing;
        if (direction.LengthSquared() <= 0.001f)
        {
            return null;
        }
        Vector2? result = null;
        // The 7.01 limit keeps the twentieth step, about 7.0, inside the loop despite accumulated
        // float rounding.
        for (float distance = 0.35f; distance <= maximumDistance; distance += 0.35f)
        {
            Vector2 candidate = actor.Position + direction * distance;
            if (!HouseGeometry.HasLineOfSight(State.House, actor.Floor, actor.Position, candidate)
                || HouseGeometry.CrossesClosedDoor(State.House, actor.Floor, actor.Position, candidate))
            {
                break;
            }
            if (distance >= 1.4f && HidingRules.IsSafeWorldPosition(State.House, actor.Floor, candidate, _config)
                && (State.House.Layout == null || HouseGeometry.FindRoom(State.House, actor.Floor, candidate) != null))
            {
                result = candidate;
            }
        }
        return result;
    }

    private bool BeginDoorPuzzle(ActorState actor)
    {
        DoorState? door = HauntSealRules.FindPuzzleDoor(State, actor);
        if (door == null)
        {
            return false;
        }
        // Progress survives re-reading the same door and resets only when switching doors.
        if (actor.DoorPuzzleId != door.Id)
        {
            actor.DoorPuzzleId = door.Id;
            actor.DoorPuzzleProgress = 0;
        }
        actor.DoorPuzzleReadUntilTick = DeadlineAfter(HauntSealRules.ReadSeconds);
        return true;
    }

    /// <summary>
    /// Ignores input when no puzzle is open, the door is gone, the puzzle can no longer continue,
    /// or the value is not a defined rune. A wrong rune restarts the sequence, shows it again for
    /// RetryReadSeconds and makes noise of at least 1.35.
    /// </summary>
    private void EnterPuzzleRune(ActorState actor, SealRune rune)
    {
        if (actor.DoorPuzzleId == null || !State.House.Doors.TryGetValue(actor.DoorPuzzleId.Value, out DoorState? door)
            || !HauntSealRules.CanContinuePuzzle(State, actor, door) || !Enum.IsDefined(rune))
        {
            return;
        }
        if (rune != HauntSealRules.RuneAt(door, actor.DoorPuzzleProgress))
        {
            actor.DoorPuzzleProgress = 0;
            actor.DoorPuzzleReadUntilTick = DeadlineAfter(HauntSealRules.RetryReadSeconds);
            actor.Noise = MathF.Max(actor.Noise, 1.35f);
            Emit(IncidentKind.DoorPuzzleFeedback, door.Position, null, actor.Id,
                "Wrong rune. The sequence is visible again.", door.Floor);
            return;
        }
        actor.DoorPuzzleProgress++;
        // A correct rune ends the reading window at the current tick.
        actor.DoorPuzzleReadUntilTick = State.Tick;
        if (actor.DoorPuzzleProgress == HauntSealRules.RuneCount)
        {
            // The last correct rune breaks the seal and opens the door, crediting this actor.
            ReleaseHauntSeal(door, actor.Id, open: true);
        }
    }

    private void ExpireHauntSeals()
    {
        foreach (DoorState door in State.House.Doors.Values)
        {
            // A value of 0 means unsealed. A seal ends on the first tick at or past its deadline
            // and leaves the door closed.
            if (door.HauntSealUntilTick > 0 && door.HauntSealUntilTick <= State.Tick)
            {
                ReleaseHauntSeal(door, null, open: false);
            }
        }
    }

    /// <summary>
    /// The shared release path for every seal. It unlocks the door, opens it on request, bumps the
    /// topology revision and ends the puzzle for every actor working on this door. announce false
    /// suppresses the incident.
    /// </summary>
    private void ReleaseHauntSeal(DoorState door, Guid? source, bool open, bool announce = true)
    {
        door.HauntSealUntilTick = 0;
        door.IsLocked = false;
        if (open)
        {
            door.IsOpen = true;
        }
        State.House.TopologyRevision++;
        foreach (ActorState actor in State.Actors.Values)
        {
            if (actor.DoorPuzzleId == door.Id)
            {
                actor.ClearDoorPuzzle();
            }
        }
        if (announce)
        {
            Emit(IncidentKind.HauntSealChanged, door.Position, source, null,
                open ? "The seal breaks and the door opens." : "The runes fade from the door.", door.Floor);
        }
    }

    private void RattleAsHider(ActorState actor)
    {
        if (State.Phase != RoundPhase.Hunting || actor.Team != Team.Hider || actor.IsBot
            || actor.RattleCooldownUntilTick > State.Tick)
        {
            return;
        }
        // The cooldown is set before any effect, so repeated presses within RattleCooldownSeconds
        // do nothing.
        actor.RattleCooldownUntilTick = DeadlineAfter(RoundScoreRules.RattleCooldownSeconds);
        bool coversObjective = TeamworkRules.CoversObjective(State, actor);
        if (State.MatchMode == MatchMode.Tag)
        {
            TrackTagLure(actor, IncidentKind.HiderRattle, actor.Position);
        }
        else
        {
            // Outside Tag mode, a rattle raises noise to at least 3, or 4.2 while covering an
            // objective. If any actor can hear it, rattle points are added, capped at
            // MaximumNoiseBonusPoints.
            actor.Noise = MathF.Max(actor.Noise, coversObjective ? 4.2f : 3f);
            if (State.Actors.Values.Any(hunter => RoundScoreRules.CanHearRattle(State.House, hunter,
                actor.Position, actor.Floor)))
            {
                actor.NoiseBonusPoints = Math.Min(RoundScoreRules.MaximumNoiseBonusPoints, actor.NoiseBonusPoints + RoundScoreRules.RattlePoints);
            }
        }
        Emit(IncidentKind.HiderRattle, actor.Position, actor.Id, null,
            coversObjective
            ? "You draw attention away from the objective."
            : "A hider rattles the house.", actor.Floor);
    }

    private void UpdatePuzzleAndHidingScores()
    {
        foreach (ActorState actor in State.Actors.Values)
        {
            // Puzzles are dropped once their door vanishes or they can no longer continue.
            if (actor.DoorPuzzleId is int puzzleId &&
                (!State.House.Doors.TryGetValue(puzzleId, out DoorState? door)
                || !HauntSealRules.CanContinuePuzzle(State, actor, door!)))
            {
                actor.ClearDoorPuzzle();
            }
            // Counts as hidden only while the hider sits exactly at the spot's hidden position on
            // its floor, during the hunt. Any other state resets the streak.
            bool hidden = State.Phase == RoundPhase.Hunting && actor.Team == Team.Hider && !actor.IsBot
                && actor.CanAct && actor.HiddenSpotId is int hid
                && State.House.HideSpots.TryGetValue(hid, out HideSpotState? hideSpot)
                && actor.Floor == hideSpot.Floor && actor.Position == hideSpot.HiddenPosition;
            if (!hidden)
            {
                actor.HideStreakTicks = 0;
                continue;
            }
            actor.HideStreakTicks++;
            // The longest streak persists after the streak resets. Hiding 90 ticks and then
            // leaving keeps LongestHideTicks at 90 or more.
            actor.LongestHideTicks = Math.Max(actor.LongestHideTicks, actor.HideStreakTicks);
        }
    }

    /// <summary>
    /// Converts seconds to an absolute tick, rounding up so a deadline never comes early, and
    /// clamps at int.MaxValue. At tick 100, 2.5 seconds at TickRate 30 gives 75 ticks, so tick 175.
    /// </summary>
    private int DeadlineAfter(float seconds)
    {
        return (int)Math.Min(int.MaxValue, State.Tick + (long)MathF.Ceiling(seconds * _config.TickRate));
    }
}

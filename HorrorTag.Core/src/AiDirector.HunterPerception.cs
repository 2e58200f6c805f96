/*
 * Turns recent world incidents into pending clues for bot hunters, and supplies the rules hunters
 * use for perception and pursuit. RememberRecentIncidents walks each Haunted bot in id order over
 * a sorted incident list. It filters each incident through TryDescribeIncident and per-kind
 * hearing or sight checks, scores a confidence, and keeps one best clue per hunter in its
 * HunterPlan. Each plan's LastProcessedIncidentTick is the state carried between calls, so
 * incidents at or before it are not reconsidered. StimulusPriority ranks stimuli for both clue
 * selection and PreferObservation, while stable hashing and id tie-breaks keep results identical
 * on replay.
 */
using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    /// <summary>
    /// For each hunter at most one clue is chosen per call, and it replaces PendingClue only if it
    /// does not undercut a fresh sight or reveal.
    /// </summary>
    internal void RememberRecentIncidents(GameState state)
    {
        if (state.RecentIncidents.Count == 0)
            return;

        // Sorting by tick, kind and source id makes the iteration order, and so the resolution of
        // equal clues, independent of how the list was filled.
        var incidents = state.RecentIncidents
            .OrderBy(i => i.Tick)
            .ThenBy(i => i.Kind)
            .ThenBy(i => i.SourceActorId)
            .ToArray();

        // Only bot hunters get clues, and id order keeps per-hunter processing repeatable.
        foreach (var actor in state.Actors.Values
            .Where(actor => actor.IsBot && actor.Team == Team.Haunted)
            .OrderBy(actor => actor.Id))
        {
            var plan = GetHunterPlan(actor, state.Tick);
            // processedThrough starts at the plan watermark and advances only for incidents that
            // pass the filters below. The skip test compares against the stored watermark, so
            // several incidents sharing one tick in this batch are all considered.
            int processedThrough = plan.LastProcessedIncidentTick;
            HunterClue? heardClue = null;

            foreach (var incident in incidents)
            {
                bool fixtureCue = HunterFixtureRattleRules.IsCue(incident);
                // A hunter ignores fixture rattles it caused itself.
                bool ownHunterRattle = fixtureCue && incident.SourceActorId == actor.Id;
                // A floor change only counts when a hider that can still be caught made it.
                bool untrackedFloorChange = incident.Kind == IncidentKind.FloorChanged
                    && !(incident.SourceActorId.HasValue
                        && state.Actors.TryGetValue(incident.SourceActorId.Value, out var runner)
                        && IsHuntableHider(runner));

                // Already-processed ticks, own rattles, floor changes not made by a catchable
                // hider, and incidents TryDescribeIncident rejects are all dropped before any
                // audibility work.
                if (incident.Tick <= plan.LastProcessedIncidentTick
                    || ownHunterRattle
                    || untrackedFloorChange
                    || !TryDescribeIncident(state, incident, out var floor, out var strength))
                {
                    continue;
                }

                processedThrough = Math.Max(processedThrough, incident.Tick);

                // Kinds with a positive cap are heard through AcousticRules at that range and may
                // cross floors, while every other kind gets 0.
                float audibilityCap = incident.Kind switch
                {
                    IncidentKind.FloorChanged => 16f,
                    IncidentKind.EscapeProgress or IncidentKind.MissionProgress => EscapeRules.ProgressSoundRange,
                    IncidentKind.EscapeExitOpened or IncidentKind.RitualExitOpened => EscapeRules.ExitBellRange,
                    IncidentKind.HangingChainRattled or IncidentKind.RoomRouteCrossed => HangingChainRules.HearingRange,
                    IncidentKind.PropImpact => LoosePropRules.ImpactSoundRange,
                    IncidentKind.DoorToggled => DoorInteractionRules.SoundRange(incident.Detail),
                    IncidentKind.RitualRelicDropped or IncidentKind.RitualRelicNoise => RitualRules.RelicKnockRange,
                    IncidentKind.RitualRelicDelivered => RitualRules.RelicDeliveryRange,
                    IncidentKind.RitualHoldoutStarted => RitualRules.HoldoutSoundRange,
                    _ => 0f
                };

                // A zero-cap incident on another floor cannot be perceived at all.
                if (floor != actor.Floor && audibilityCap == 0f)
                    continue;

                float distance = Vector2.Distance(actor.Position, incident.Position);
                var profile = DifficultyProfile.For(actor.Difficulty);
                var archetype = HunterProfile.For(actor.HunterArchetype);
                bool deliberateSightCue = incident.Kind is IncidentKind.LocationRevealed or IncidentKind.FlareIgnited;
                bool sightCue = fixtureCue || incident.Kind is IncidentKind.NoiseDecoy or IncidentKind.FlareIgnited or IncidentKind.PropImpact;
                // A hide-state change counts as entering shelter only when its detail text starts
                // with "Hidden ".
                bool shelterEntered = incident.Kind == IncidentKind.HideStateChanged && incident.Detail.StartsWith("Hidden ", StringComparison.Ordinal);
                bool witnessedShelterEntry = shelterEntered
                    && WitnessedShelterEntry(state, actor, plan, incident, distance);
                // Within 3.4 units the entry is also tested as a 6-unit sound, and it counts as
                // clearly heard only when audible and not muffled.
                bool nearbyShelterEntry = shelterEntered && distance <= 3.4f;
                SoundPropagation entrySound = nearbyShelterEntry
                    ? AcousticRules.Propagation(state.House, actor.Floor, actor.Position, floor, incident.Position, 6f)
                    : default;
                bool clearlyHeardEntry = nearbyShelterEntry && entrySound.IsAudible && !entrySound.IsMuffled;
                // Checks are tried in this order: fixture cues, flares, other sight-like cues,
                // hider rattles, power restoration, any other capped kind, a revealed location
                // needing sight, range and line of sight, and last a witnessed entry or plain
                // scaled hearing distance. A sight-like cue with no cap uses hearing radius times
                // archetype multiplier times strength as its range.
                bool heard = fixtureCue
                    ? AcousticRules.Propagation(state.House, actor.Floor, actor.Position, floor, incident.Position, HunterFixtureRattleRules.HearingRange).IsAudible
                    : incident.Kind == IncidentKind.FlareIgnited
                        ? AcousticRules.Propagation(state.House, actor.Floor, actor.Position, floor, incident.Position, FlareRules.HearingRange).IsAudible
                        : sightCue
                            ? AcousticRules.Propagation(state.House, actor.Floor, actor.Position, floor, incident.Position, audibilityCap > 0f ? audibilityCap : profile.HearingRadius * archetype.HearingMultiplier * strength).IsAudible
                            : incident.Kind == IncidentKind.HiderRattle
                                ? RoundScoreRules.CanHearRattle(state.House, actor, incident.Position, floor)
                                : incident.Kind == IncidentKind.PowerRestored
                                    ? AcousticRules.Propagation(state.House, actor.Floor, actor.Position, floor, incident.Position, FuseCircuitRules.RestoreSoundRange).IsAudible
                                    : audibilityCap > 0f
                                        ? AcousticRules.Propagation(state.House, actor.Floor, actor.Position, floor, incident.Position, audibilityCap).IsAudible
                                        : deliberateSightCue
                                            ? actor.CanSeeAt(state.Tick)
                                                && distance <= profile.SightRadius * archetype.SightMultiplier * strength
                                                && HouseGeometry.HasLineOfSight(state.House, actor.Floor, actor.Position, incident.Position)
                                            : witnessedShelterEntry || distance <= profile.HearingRadius * archetype.HearingMultiplier * strength;
                if (!heard)
                    continue;

                // Confidence rises with strength and falls with distance relative to scaled
                // hearing. For example, with strength 1, distance 10 and hearing radius 20, the
                // terms are +0.16 and -0.09 on top of a 0.38 base. The result stays within 0.25 to
                // 0.9.
                float heardConfidence = Math.Clamp(0.38f + strength * 0.16f - distance / MathF.Max(1f, profile.HearingRadius * strength) * 0.18f, 0.25f, 0.9f);
                // Shelter noise is blurred by a stable offset of up to 0.65 + 0.06 × distance, for
                // example 0.83 units at distance 3. The same hunter, source and tick always give
                // the same offset.
                bool shelterNoise = !witnessedShelterEntry && (clearlyHeardEntry || incident.Kind == IncidentKind.HiderRattle);
                var heardPosition = shelterNoise
                    ? AddStableUncertainty(incident.Position, actor.Id, incident.SourceActorId ?? Guid.Empty, incident.Tick, 0.65f + distance * 0.06f)
                    : incident.Position;
                // In Tag matches, rattles and decoys with a known source also carry a lure
                // contact. The clue's final flag marks a capped sound heard from another floor.
                TagLureContact? incidentContact = state.MatchMode == MatchMode.Tag && incident.SourceActorId is { } incidentContactId
                    && incident.Kind is IncidentKind.HiderRattle or IncidentKind.NoiseDecoy
                        ? new TagLureContact(incidentContactId, incident.Kind, incident.Tick, incident.Position, floor)
                        : null;
                // Sight-like cues betray only their position, never the source actor.
                var incidentClue = new HunterClue(heardPosition, floor, incident.Tick,
                    heardConfidence, sightCue ? null : incident.SourceActorId,
                    witnessedShelterEntry
                        ? HunterStimulus.ShelterEntry
                        : sightCue
                        ? HunterStimulus.Decoy
                        : shelterNoise
                            ? HunterStimulus.ShelterNoise
                            : HunterStimulus.Incident, incidentContact, floor != actor.Floor && audibilityCap > 0f);
                // The newest incident wins. On equal ticks the higher StimulusPriority wins, then
                // the higher confidence, and a full tie keeps the earlier clue in sorted order.
                if (heardClue is not { } current
                    || incidentClue.Tick > current.Tick
                    || (incidentClue.Tick == current.Tick
                        && (StimulusPriority(incidentClue.Stimulus) > StimulusPriority(current.Stimulus)
                            || (incidentClue.Stimulus == current.Stimulus
                                && incidentClue.Confidence > current.Confidence))))
                {
                    heardClue = incidentClue;
                }
            }

            // The watermark covers incidents that were examined but not heard, so they are not
            // retried.
            plan.LastProcessedIncidentTick = processedThrough;
            // A held Sight or Reveal clue is displaced only by a clue of equal or higher priority,
            // or once it is more than 2 × _tickRate ticks old. Any other held clue is always
            // replaced.
            if (heardClue is { } newClue
                && (plan.PendingClue is not { Stimulus: HunterStimulus.Sight or HunterStimulus.Reveal } held
                    || StimulusPriority(newClue.Stimulus) >= StimulusPriority(held.Stimulus)
                    || state.Tick - held.Tick > _tickRate * 2))
            {
                plan.PendingClue = newClue;
            }
        }
    }

    /// <summary>
    /// Decides whether the hunter actually saw a hider slip into shelter, which upgrades the clue
    /// to ShelterEntry and keeps the source id.
    /// </summary>
    private bool WitnessedShelterEntry(GameState state, ActorState hunter, HunterPlan plan, WorldIncident incident, float distance)
    {
        // Only incidents from this tick or the previous one can be witnessed.
        if (state.Tick - incident.Tick > 1)
            return false;
        // Only bounded, current sight/proximity of the cloak action counts. A vacancy change after
        // line of sight is lost is an ordinary sound, not invented knowledge of the source actor.
        bool trackingSource = incident.SourceActorId is { } source
            && source == plan.FocusActorId
            && incident.Tick >= plan.LastSeenTick
            && incident.Tick - plan.LastSeenTick <= _tickRate / 2;
        // The facing test needs the entry within 4.5 units and a dot product of at least 0.36
        // between facing and the direction to it, roughly within 69 degrees of straight ahead.
        // Either path must then pass the sight, line-of-sight and closed-door checks.
        bool nearbyFacingEntry = distance <= 4.5f
            && Vector2.Dot(hunter.Facing, SafeNormalize(incident.Position - hunter.Position)) >= 0.36f;
        return (trackingSource || nearbyFacingEntry)
            && hunter.CanSeeAt(state.Tick)
            && HouseGeometry.HasLineOfSight(state.House, hunter.Floor, hunter.Position, incident.Position)
            && !HouseGeometry.CrossesClosedDoor(state.House, hunter.Floor, hunter.Position, incident.Position);
    }

    /// <summary>
    /// Prefers higher StimulusPriority, then the higher score of confidence × 10 − distance, then
    /// the smaller actor id. At equal priority, confidence 0.8 at 5 units scores 3 and confidence
    /// 0.6 at 2 units scores 4, so the second wins.
    /// </summary>
    private static HunterObservation? PreferObservation(HunterObservation? current, HunterObservation candidate)
    {
        if (current is not { } existing)
            return candidate;

        int existingPriority = StimulusPriority(existing.Stimulus);
        int candidatePriority = StimulusPriority(candidate.Stimulus);
        if (candidatePriority != existingPriority)
            return candidatePriority > existingPriority ? candidate : current;

        float existingScore = existing.Confidence * 10f - existing.Distance;
        float candidateScore = candidate.Confidence * 10f - candidate.Distance;
        // Scores within 0.001 of each other count as equal, so float noise falls through to the id
        // tie-break.
        if (Math.Abs(candidateScore - existingScore) > 0.001f)
            return candidateScore > existingScore ? candidate : current;

        // Both raw observations follow the immutable live actor dictionary order. Choosing the
        // lexicographically smaller stable id keeps competing pursuit targets replay-identical.
        return CompareNullableGuid(candidate.ActorId, existing.ActorId) < 0 ? candidate : current;
    }

    private static int StimulusPriority(HunterStimulus stimulus) => stimulus switch
    {
        HunterStimulus.Sight => 7,
        HunterStimulus.ShelterEntry => 6,
        HunterStimulus.Reveal => 5,
        HunterStimulus.Decoy => 4,
        HunterStimulus.ShelterNoise => 3,
        HunterStimulus.Sound => 2,
        HunterStimulus.Incident => 1,
        _ => 0
    };

    /// <summary>
    /// Sorts non-null ids before null and treats two nulls as equal, so on a full tie an
    /// observation with an actor id beats one without.
    /// </summary>
    private static int CompareNullableGuid(Guid? left, Guid? right)
    {
        if (left is not null && right is not null)
            return left.Value.CompareTo(right.Value);
        return left is not null ? -1 : right is not null ? 1 : 0;
    }

    /// <summary>
    /// Captured or escaped hiders no longer count as targets.
    /// </summary>
    private static bool IsHuntableHider(ActorState actor) =>
        actor.Team == Team.Hider &&
        actor.Condition != ActorCondition.Captured &&
        actor.Condition != ActorCondition.Escaped;

    /// <summary>
    /// A lit flashlight gives 1.15, standing in light gives 0.80 and darkness gives 0.42.
    /// Observatory cases defer to CaseStealthRules. Otherwise a light counts when it is on, on the
    /// hider's floor, within 9 units (81 squared) and not dimmed by the relic rule.
    /// </summary>
    private static float VisibilityMultiplier(GameState state, ActorState hider)
    {
        if (hider.FlashlightOn)
            return 1.15f;

        if (state.ObservatoryCase is not null)
            return CaseStealthRules.IsInFixtureLight(state, hider, 9f) ? 0.80f : 0.42f;

        bool inLight = state.House.Lights.Values.Any(light =>
            light.Floor == hider.Floor
            && light.IsOn
            && Vector2.DistanceSquared(light.Position, hider.Position) <= 81f
            && !RitualRelicTacticsRules.IsFixtureDimmed(state, light));

        return inLight ? 0.80f : 0.42f;
    }

    /// <summary>
    /// Thresholds are lower on harder difficulties, and unknown values fall back to Normal.
    /// </summary>
    private static float HearingThreshold(AiDifficulty difficulty) => difficulty switch
    {
        AiDifficulty.Easy => 0.85f,
        AiDifficulty.Normal => 0.35f,
        AiDifficulty.Hard => 0.18f,
        AiDifficulty.Nightmare => 0.08f,
        _ => 0.35f
    };

    /// <summary>
    /// Positional error shrinks with loudness because the base is divided by max(1, noise × 0.8).
    /// Normal with noise 2.5 gives 1.8 / 2 = 0.9, while noise at or below 1.25 leaves the base
    /// unchanged.
    /// </summary>
    private static float HearingUncertainty(AiDifficulty difficulty, float noise)
    {
        float baseUncertainty = difficulty switch
        {
            AiDifficulty.Easy => 2.8f,
            AiDifficulty.Normal => 1.8f,
            AiDifficulty.Hard => 0.9f,
            AiDifficulty.Nightmare => 0.4f,
            _ => 1.8f
        };
        return baseUncertainty / MathF.Max(1f, noise * 0.8f);
    }

    /// <summary>
    /// Error for revealed positions is tighter on harder difficulties, with Normal as the fallback.
    /// </summary>
    private static float RevealedUncertainty(AiDifficulty difficulty) => difficulty switch
    {
        AiDifficulty.Easy => 1.4f,
        AiDifficulty.Normal => 0.9f,
        AiDifficulty.Hard => 0.45f,
        AiDifficulty.Nightmare => 0.15f,
        _ => 0.9f
    };

    /// <summary>
    /// Snaps a heard point to the interaction position of a hide spot on that floor whose
    /// footprint, padded by 0.56 on each axis, contains the point. The nearest spot wins, with ties
    /// broken by id, and with no match the point is returned unchanged.
    /// </summary>
    private static Vector2 AccessibleSoundTarget(GameState state, int floor, Vector2 perceivedPosition)
    {
        var spot = state.House.HideSpots.Values
            .Where(spot => spot.Floor == floor)
            .Where(spot =>
            {
                var delta = Vector2.Abs(perceivedPosition - spot.Position);
                return delta.X <= spot.FootprintHalfExtents.X + 0.56f
                    && delta.Y <= spot.FootprintHalfExtents.Y + 0.56f;
            })
            .OrderBy(spot => Vector2.DistanceSquared(spot.Position, perceivedPosition))
            .ThenBy(spot => spot.Id)
            .FirstOrDefault();
        return spot?.InteractionPosition ?? perceivedPosition;
    }

    /// <summary>
    /// Places a point inside a disk of the given radius, and a non-positive radius returns the
    /// input.
    /// </summary>
    private static Vector2 AddStableUncertainty(Vector2 position, Guid hunterId, Guid sourceId, int sample, float radius)
    {
        if (radius <= 0f)
            return position;

        float angle = StableUnit(hunterId, sourceId, sample, 41342) * MathF.Tau;
        // The square root of the unit value spreads points evenly over the disk's area instead of
        // bunching them at the centre. The two salts give angle and distance separate hash values.
        float distance = MathF.Sqrt(StableUnit(hunterId, sourceId, sample, 53591)) * radius;
        return position + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
    }

    // Derive the error from the stable ids, sample and salt rather than construction order,
    // so a reloaded or replayed tick yields the same offset.
    private static float StableUnit(Guid hunterId, Guid hiderId, int sample, int salt)
    {
        // FNV-1a hash over both ids' bytes, then the sample and the salt.
        uint hash = 2166136261;
        foreach (byte value in hunterId.ToByteArray())
            hash = (hash ^ value) * 16777619;
        foreach (byte value in hiderId.ToByteArray())
            hash = (hash ^ value) * 16777619;
        hash = (hash ^ (uint)sample) * 16777619;
        hash = (hash ^ (uint)salt) * 16777619;
        // The low 24 bits map onto the range 0 to 1 inclusive.
        return (hash & 16777215) / 16777215f;
    }

    /// <summary>
    /// Gives an incident's floor and loudness, and accepts it only when it is tied to a hider.
    /// </summary>
    private static bool TryDescribeIncident(GameState state, WorldIncident incident, out int floor, out float strength)
    {
        // A prop impact is heard wherever the bang occurred, not at the thrower/holder. Other
        // positional events keep their source-position behaviour.
        if (incident.Kind == IncidentKind.PropImpact && incident.Floor is { } impactFloor)
        {
            // This early return skips the source checks below, so an impact with a recorded floor
            // is accepted whoever caused it.
            floor = impactFloor;
            strength = 2.1f;
            return true;
        }

        // Kinds not listed here get 0 and are rejected, including a PropImpact without a floor and
        // a spell cast that is not a fixture cue. Doors score 0.45 for quiet toggles, 2.5 for the
        // slam text and 1.25 otherwise.
        strength = incident.Kind switch
        {
            IncidentKind.LocationRevealed => 3.2f,
            IncidentKind.PowerRestored => 4.8f,
            IncidentKind.EscapeProgress or IncidentKind.MissionProgress => 2.8f,
            IncidentKind.EscapeExitOpened => 4.1f,
            IncidentKind.RitualRelicDelivered => 2.8f,
            IncidentKind.RitualHoldoutStarted or IncidentKind.RitualExitOpened => 4.1f,
            IncidentKind.RitualRelicDropped or IncidentKind.RitualRelicNoise => 2.2f,
            IncidentKind.HangingChainRattled or IncidentKind.RoomRouteCrossed => 1.9f,
            IncidentKind.FloorCreak => 2.7f,
            IncidentKind.NoiseDecoy => 1.9f,
            IncidentKind.SpellCast when HunterFixtureRattleRules.IsCue(incident) => 1.9f,
            IncidentKind.FlareIgnited => 1.8f,
            IncidentKind.FloorChanged => 1.8f,
            IncidentKind.ToolUsed => 1.6f,
            IncidentKind.DoorToggled => DoorInteractionRules.IsQuiet(incident.Detail)
                ? 0.45f
                : incident.Detail == "The door slams shut."
                    ? 2.5f
                    : 1.25f,
            IncidentKind.DoorSecured or IncidentKind.DoorUnlocked => 1.25f,
            IncidentKind.LanternToggled => 1.15f,
            IncidentKind.LightToggled => 1.05f,
            IncidentKind.HideStateChanged => 0.65f,
            IncidentKind.HiderRattle => 1.4f,
            _ => 0f
        };

        if (strength <= 0f)
        {
            floor = 0;
            return false;
        }

        ActorState? source = null;
        if (incident.SourceActorId is { } sourceId)
        {
            state.Actors.TryGetValue(sourceId, out source);
            // Any incident whose source is on the Haunted team is rejected.
            if (source?.Team == Team.Haunted)
            {
                floor = 0;
                return false;
            }
        }

        ActorState? target = null;
        if (incident.TargetActorId is { } targetId)
        {
            state.Actors.TryGetValue(targetId, out target);
        }

        // Clues are about where a hider changed the world.
        var heardActor = source is { Team: Team.Hider } ? source
            : target is { Team: Team.Hider } ? target
            : null;
        // With no hider as source or, failing that, as target, there is nothing to report.
        if (heardActor is null)
        {
            floor = 0;
            return false;
        }
        // The incident's own floor takes precedence over the hider's current floor.
        floor = incident.Floor ?? heardActor.Floor;
        return true;
    }

    /// <summary>
    /// Predicts the landing a seen hider is heading for on a stair flight, and returns either the
    /// opposite floor's landing or null.
    /// </summary>
    private (Vector2 Target, int Floor)? KnownStairExit(GameState state, HunterPlan plan, HunterObservation contact)
    {
        if (contact.Stimulus != HunterStimulus.Sight || state.House.Layout is null)
            return null;
        var flight = StairContactRules.FindFlight(state.House, contact.Floor, contact.Position);
        if (flight is null || !flight.Contains(contact.Position, 1.55f, 2.0249999f))
            return null;

        // loss is how far the contact has gone along the flight's local Y axis toward the other
        // floor, with the sign set by the floor it was seen from.
        float side = contact.Floor == flight.LowerFloor ? -1f : 1f;
        float loss = flight.ToLocal(contact.Position).Y * side;
        // This branch needs an unbroken sighting of the same actor on the same floor within a
        // quarter of _tickRate ticks (at least 1). Progress is then the change in loss since the
        // last known target. Backing off by more than 0.03 gives null, and holding still below a
        // loss of 1.25 keeps StairLead. For example, loss 0.8 after 0.5 gives progress 0.3, so the
        // far landing is returned.
        if (plan.LastStimulus == HunterStimulus.Sight
            && plan.FocusActorId == contact.ActorId
            && plan.LastKnownFloor == contact.Floor
            && state.Tick - plan.LastSeenTick <= Math.Max(1, _tickRate / 4)
            && plan.LastKnownTarget is { } previous
            && flight.Contains(previous, 1.55f, 3.3f))
        {
            float progress = loss - flight.ToLocal(previous).Y * side;
            if (progress < -0.03f)
                return null;
            if (progress < 0.03f && loss < 1.25f)
                return plan.StairLead;
        }
        else if (loss < 1.25f)
        {
            return null;
        }

        int floor = contact.Floor == flight.LowerFloor ? flight.UpperFloor : flight.LowerFloor;
        return (flight.Landing(floor, StaircaseState.LandingDistance), floor);
    }

    /// <summary>
    /// Returns a move target and a speed factor for a hunter chasing a seen contact.
    /// </summary>
    private (Vector2 Target, float Speed) ChooseVisiblePursuit(
        GameState state,
        ActorState hunter,
        HunterPlan plan,
        HunterObservation contact,
        Vector2 ahead)
    {
        // A witness on the far stair landing can arrive above the hunter. Route to the authored transition serving that
        // flight rather than asking her to land on the observer's storey.
        if (state.House.Layout is not null && StairContactRules.FindFlight(state.House, contact.Floor, contact.Position) is { } flight)
        {
            // A contact inside the flight margins sends the hunter to the opposite floor's
            // landing, otherwise to the landing on the contact's floor, always at full speed.
            int targetFloor = flight.Contains(contact.Position, 1.55f, 2.0249999f)
                ? contact.Floor == flight.LowerFloor ? flight.UpperFloor : flight.LowerFloor
                : contact.Floor;
            return (RouteToward(state, hunter, flight.Landing(targetFloor, StaircaseState.LandingDistance), targetFloor), 1f);
        }

        // A maneuver returns a unit direction, and Poltergeists move at 0.7 while following it.
        if (ChoosePursuitManeuver(state, hunter, plan, contact, ahead) is { } orbitTarget)
            return (orbitTarget, hunter.HunterArchetype == HunterArchetype.Poltergeist ? 0.7f : 1f);

        var routed = RouteToward(state, hunter, contact.Position, contact.Floor);

        switch (hunter.HunterArchetype)
        {
            case HunterArchetype.PorcelainDoll:
                // Dolls run at full speed only before DollRushUntilTick, and at 0.65 otherwise.
                return (routed, state.Tick < plan.DollRushUntilTick ? 1f : 0.65f);
            case HunterArchetype.Caretaker:
                if (contact.Distance <= 8f)
                    return (routed, 1f);

                // Beyond 8 units a caretaker applies its technique to the routed step. It keeps
                // that step only when it is zero or the halfway point passes CanTakePursuitStep,
                // and otherwise uses the plain route.
                Vector2 step = ApplyTechnique(routed, ahead, plan.Technique, state.Tick, contact.Distance, true);
                if (step == Vector2.Zero || CanTakePursuitStep(state, hunter, hunter.Position + step * 0.5f))
                    return (step, 1f);
                return (routed, 1f);
            default:
                return (routed, 1f);
        }
    }

    /// <summary>
    /// Wraiths side-step when the contact is between 4.25 and 14 units away, and Poltergeists when
    /// it is between 3.6 and 9. The target persists in the plan across calls.
    /// </summary>
    private Vector2? ChoosePursuitManeuver(GameState state, ActorState hunter, HunterPlan plan, HunterObservation contact, Vector2 ahead)
    {
        bool maneuveringHunter = hunter.HunterArchetype switch
        {
            HunterArchetype.Wraith => contact.Distance is > 4.25f and < 14f,
            HunterArchetype.Poltergeist => contact.Distance is > 3.6f and < 9f,
            _ => false
        };
        if (maneuveringHunter && state.Tick >= plan.NextManeuverTick
            && plan.ManeuverTarget is null)
        {
            // The next attempt is scheduled 5 × _tickRate ticks ahead (at least 1), even if no
            // target is accepted below.
            plan.NextManeuverTick = state.Tick + Math.Max(1, _tickRate * 5);
            bool flanking = hunter.HunterArchetype == HunterArchetype.Wraith;
            // Wraiths flank, while Poltergeists back off 1.45 units opposite the ahead vector.
            var target = flanking ? PickFlank(state, hunter, plan, contact, ahead) : hunter.Position - ahead * 1.45f;
            if (target is { } selected && CanTakePursuitStep(state, hunter, selected))
            {
                plan.ManeuverTarget = selected;
                // The maneuver lasts 1.4 or 0.72 times _tickRate ticks, truncated to at least 1.
                // With _tickRate 20 that is 28 or 14 ticks.
                plan.ManeuverUntilTick = state.Tick + Math.Max(1, (int)((flanking ? 1.4f : 0.72f) * _tickRate));
            }
        }

        // Following stops when time runs out, when the hunter leaves its distance band, when it
        // comes within about 0.47 units (0.22 squared), or when the target becomes blocked.
        if (plan.ManeuverTarget is { } orbit
            && state.Tick < plan.ManeuverUntilTick
            && maneuveringHunter
            && Vector2.DistanceSquared(hunter.Position, orbit) > 0.22f
            && CanTakePursuitStep(state, hunter, orbit))
        {
            return SafeNormalize(orbit - hunter.Position);
        }

        // Any failed condition clears the target, so a new one can be picked once NextManeuverTick
        // is reached.
        plan.ManeuverTarget = null;
        return null;
    }
}

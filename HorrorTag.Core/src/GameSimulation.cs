/*
 * Runs the Case-mode observatory mechanics, hanging-chain rattles, and match setup for the
 * simulation. Hiders' door crossings are recorded per actor in `_caseDoorTraces` by
 * TrackCaseThresholdCrossing, and ticks spent split apart are counted in `_caseSplitTicks` by
 * ObserveCaseTeamSeparation. TryWarnCasePassage reads both to pick one door for a PassageShift
 * haunting, and FinishCasePassageWarning later tries to shift that door. Setting
 * `CasePassageWarningUsed` stops further tracking and warnings. The constructor normalizes the
 * config before building randomness, house and objectives; actors may join only while waiting, and
 * StartRound checks the teams and clears per-round bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    private const int CaseDoorHistoryLimit = 6;
    private const int CaseRepeatCrossings = 3;
    /// <summary>
    /// Converted to ticks by multiplying by TickRate, so at 20 ticks per second only crossings from
    /// the last 900 ticks count.
    /// </summary>
    private const int CaseCrossingWindowSeconds = 45;
    private const int CaseLongHideSeconds = 12;
    private const int CaseSplitSeconds = 8;
    private const float CaseSplitDistance = 18f;
    /// <summary>
    /// A crossing is recorded only once the actor is at least this far past the door plane; closer
    /// than that it stays pending.
    /// </summary>
    private const float CaseThresholdClearance = .55f;
    /// <summary>
    /// Keyed by actor Id; an entry is created lazily on that actor's first detected crossing.
    /// </summary>
    private readonly Dictionary<Guid, CaseDoorTrace> _caseDoorTraces = [];
    /// <summary>
    /// Consecutive ticks with someone split off, capped at CaseSplitSeconds * TickRate and reset to
    /// zero as soon as nobody is alone.
    /// </summary>
    private int _caseSplitTicks;

    /// <summary>
    /// Returns true when the action is consumed, whether it was rejected or a listen message was
    /// emitted, and false to let other interactions try. Only humans allowed the quiet latch can
    /// use it, and only on a door whose latch state is Closed.
    /// </summary>
    private bool TryListenThroughCaseDoor(ActorState actor)
    {
        if (!actor.IsBot && CaseStealthRules.CanUseQuietLatch(State, actor))
        {
            var door = DoorInteractionRules.FindDoor(State, actor, CaseStealthRules.ListenReach, true, false, candidate =>
                DoorInteractionRules.LatchState(State, candidate) == DoorLatchState.Closed);
            if (door is null) return false;
            // A listener who is not holding breath still consumes the action, so no other
            // interaction fires on that input.
            if (!actor.IsHoldingBreath) { RejectAction(actor, "Stop and hold your breath to listen."); return true; }
            var message = CaseStealthRules.HearsMovementAcross(State, actor, door)
                ? "You hear movement beyond the door." : "You hear nothing through the door.";
            Emit(IncidentKind.CaseDoorListen, door.Position, null, actor.Id, message, door.Floor);
            return true;
        }
        return false;
    }

    private readonly GameConfig _config;
    private readonly DeterministicRandom _random;
    private readonly DeterministicRandom _tagArchetypes;
    private readonly AiDirector _ai;
    private readonly RevealHistory _revealHistory;
    private readonly Dictionary<int, (Guid HiderId, int ExpiresAtTick)> _bracedDoors = [];
    private readonly Dictionary<Guid, int> _braceReadyAt = [];
    private readonly HashSet<Guid> _creditedBraces = [];
    private readonly Dictionary<Guid, int> _nextTeamPingAt = [];

    /// <summary>
    /// Called per tick; lowers fear by the per-second rate times FixedDelta and floors it at zero.
    /// For example, a rate of 2 with a FixedDelta of 0.05 removes 0.1 fear per call.
    /// </summary>
    private void UpdateCaseComposure()
    {
        if (State.ObservatoryCase is null || State.Phase != RoundPhase.Hunting) return;
        foreach (var actor in State.Actors.Values)
            if (CaseStealthRules.CanRecoverComposure(State, actor))
                actor.Fear = MathF.Max(0, actor.Fear - CaseStealthRules.AdditionalComposurePerSecond * _config.FixedDelta);
    }

    /// <summary>
    /// Toggles the actor's claim on the reachable station. An empty station is claimed, and a
    /// station the actor already holds is released (claimedId becomes null). A station held by
    /// someone else is rejected. Any change resets CompletesAtTick to 0, so the shared hold timer
    /// restarts.
    /// </summary>
    private bool TryInteractCaseJointWork(ActorState actor, ObservatoryCaseState caseState)
    {
        if (CaseJointWorkRules.FindReachableRole(State, actor, _config.FixedDelta) is not { } role)
            return false;
        var current = ValidateCaseJointClaims(caseState.JointWork);
        var actorId = current.ActorFor(role);
        if (actorId is { } otherId && otherId != actor.Id)
        {
            // The freshly validated claims are stored even on rejection, so holders who are no
            // longer eligible drop out here too.
            caseState.JointWork = current;
            RejectAction(actor, "A teammate is already holding this station.");
            return true;
        }
        var claimedId = actorId is null ? actor.Id : (Guid?)null;
        caseState.JointWork = role == CaseJointRole.Operator
            ? new CaseJointWork(claimedId, current.SupportId, 0)
            : new CaseJointWork(current.OperatorId, claimedId, 0);
        var site = CaseJointWorkRules.Site(State, role);
        var message = claimedId is null ? "Station released."
            : role == CaseJointRole.Operator ? "Operator ready. Stay at the controls." : "Support ready. Stay at the holding station.";
        Emit(IncidentKind.Teamwork, site.Position, actor.Id, null, message, site.Floor);
        return true;
    }

    /// <summary>
    /// Advances the two-person hold in two steps. On the first tick both stations are held, it sets
    /// a deadline HoldSeconds ahead. Once that deadline passes, it clears the work, credits the
    /// support actor with a task and activates the operator's site. If either holder drops out,
    /// validation zeroes the deadline, and the hold starts over when both stations are held again.
    /// </summary>
    private void UpdateCaseJointWork(ObservatoryCaseState caseState)
    {
        // Nothing is claimed and no timer is running, so there is nothing to validate.
        if (caseState.JointWork == default) return;
        var claims = caseState.JointWork = ValidateCaseJointClaims(caseState.JointWork);
        if (claims.OperatorId is not { } operatorId || claims.SupportId is not { } supportId)
            return;
        var site = CaseJointWorkRules.Site(State, CaseJointRole.Operator);
        if (claims.CompletesAtTick == 0)
        {
            caseState.JointWork = claims with { CompletesAtTick = DeadlineAfter(CaseJointWorkRules.HoldSeconds) };
            Emit(IncidentKind.Teamwork, site.Position, operatorId, supportId,
                "Both stations are held. Stay in place.", site.Floor);
        }
        else if (claims.CompletesAtTick <= State.Tick)
        {
            // Cleared before activation so the completion cannot fire again on a later tick.
            caseState.JointWork = default;
            State.Actors[supportId].ManorTasks++;
            ActivateCaseSite(State.Actors[operatorId], caseState, site, supportId);
        }
    }

    /// <summary>
    /// Drops each claim whose actor can no longer hold that role. The whole record goes to default
    /// when joint work is unavailable. CompletesAtTick survives only while both claims remain, so a
    /// single departure cancels the countdown.
    /// </summary>
    private CaseJointWork ValidateCaseJointClaims(CaseJointWork work)
    {
        if (!CaseJointWorkRules.IsAvailable(State, _config.FixedDelta)) return default;
        var operatorId = CanHoldCaseJointRole(work.OperatorId, CaseJointRole.Operator) ? work.OperatorId : null;
        var supportId = CanHoldCaseJointRole(work.SupportId, CaseJointRole.Support) ? work.SupportId : null;
        return new(operatorId, supportId, operatorId is not null && supportId is not null ? work.CompletesAtTick : 0);
    }

    private void ResetCasePassageObservations()
    {
        _caseDoorTraces.Clear();
        _caseSplitTicks = 0;
    }

    /// <summary>
    /// Detects a hider passing through an open, ajar or fallen door on the same floor. It finds the
    /// sign change of the actor's offset along the door normal between the previous and current
    /// position. Example: a door with normal UnitX at x=10, moving from x=9.8 to 10.3, gives
    /// previousAcross -0.2 and currentAcross 0.3. The segment crosses at t=0.4, exactly x=10.
    /// Because 0.3 is under the clearance, the crossing goes pending with sign +1. A later step to
    /// x=10.6 (across 0.6) records it.
    /// </summary>
    private void TrackCaseThresholdCrossing(ActorState actor, int previousFloor, Vector2 previousPosition)
    {
        if (State.ObservatoryCase is null || State.HorrorDirector.CasePassageWarningUsed ||
            State.Phase != RoundPhase.Hunting || actor.IsBot || actor.Team != Team.Hider)
            return;
        _caseDoorTraces.TryGetValue(actor.Id, out var trace);
        // Climbing and hidden movement can legitimately change rooms without implying a shared threshold.
        if (actor.Floor != previousFloor || actor.HiddenSpotId is not null || actor.IsInFallSequence)
        { if (trace is not null) trace.Pending = null; return; }
        // Standing still neither advances nor cancels a pending crossing.
        if (actor.Position == previousPosition) return;
        // While a crossing is pending, only that door is checked until the actor either clears it
        // or leaves its lane.
        if (trace?.Pending is var pending && pending is not null &&
            State.House.Doors.TryGetValue(pending.Value.DoorId, out var pendingDoor))
        {
            var normal = CaseDoorNormal(pendingDoor);
            var crossing = actor.Position - pendingDoor.Position;
            var across = pending.Value.Sign * Vector2.Dot(crossing, normal);
            // The lateral offset along the door's edge must stay within 1.43, or the pending
            // crossing is abandoned.
            var nearDepth = Math.Abs(Vector2.Dot(crossing,
                new Vector2(-normal.Y, normal.X))) <= 1.43f;
            if (pendingDoor.Floor == actor.Floor && !pendingDoor.IsSealed &&
                nearDepth is true &&
                across > -CaseThresholdClearance)
            {
                if (across >= CaseThresholdClearance) trace.Record(pendingDoor.Id, State.Tick);
                return;
            }
            // The pending crossing has lapsed, so the loop below may detect a fresh crossing on
            // this same move.
            trace.Pending = null;
        }
        foreach (var door in State.House.Doors.Values)
        {
            if (door.Floor != actor.Floor || door.IsSealed || (!door.IsOpen && !door.IsAjar && !door.HasFallen)) continue;
            var normal = CaseDoorNormal(door);
            var previousAcross = Vector2.Dot(previousPosition - door.Position, normal);
            var currentAcross = Vector2.Dot(actor.Position - door.Position, normal);
            // A start exactly on the plane does not count. Skipping same-side moves also ensures
            // the denominator in the Lerp below is nonzero.
            if (previousAcross == 0 || previousAcross * currentAcross > 0) continue;
            var crossingPoint = Vector2.Lerp(previousPosition, actor.Position,
                previousAcross / (previousAcross - currentAcross));
            // The crossing point must lie within 1.05 of the door's center, so crossing the door's
            // extended line elsewhere is ignored.
            if (Vector2.DistanceSquared(crossingPoint, door.Position) > 1.05f * 1.05f) continue;
            trace ??= _caseDoorTraces[actor.Id] = new();
            if (Math.Abs(currentAcross) >= CaseThresholdClearance)
                trace.Record(door.Id, State.Tick);
            else trace.Pending = (door.Id, -Math.Sign(previousAcross));
            // At most one door is handled per move.
            return;
        }
    }

    /// <summary>
    /// A horizontal door spans the X axis, so passing through it changes Y.
    /// </summary>
    private static Vector2 CaseDoorNormal(DoorState door) =>
        door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;

    /// <summary>
    /// Runs only after the Investigate stage and before the warning is spent. It counts ticks while
    /// there are at least two survivors and one of them is alone.
    /// </summary>
    private void ObserveCaseTeamSeparation()
    {
        if (State.ObservatoryCase is not { Stage: not ObservatoryCaseStage.Investigate } ||
            State.HorrorDirector.CasePassageWarningUsed) return;
        var survivors = State.Actors.Values.Where(CaseShiftSurvivor).ToArray();
        _caseSplitTicks = survivors.Length > 1 && survivors.Any(actor => CaseSurvivorIsAlone(actor, survivors))
            ? Math.Min(_caseSplitTicks + 1, CaseSplitSeconds * _config.TickRate) : 0;
    }

    /// <summary>
    /// Only human hiders who can act and are not falling count.
    /// </summary>
    private static bool CaseShiftSurvivor(ActorState actor) =>
        !actor.IsBot && actor.Team == Team.Hider && actor.CanAct && !actor.IsInFallSequence;

    /// <summary>
    /// Someone on another floor counts as apart regardless of position.
    /// </summary>
    private static bool CaseSurvivorIsAlone(ActorState actor, ActorState[] survivors) =>
        survivors.All(other => other.Id == actor.Id || other.Floor != actor.Floor ||
                               Vector2.DistanceSquared(other.Position, actor.Position) >= CaseSplitDistance * CaseSplitDistance);

    /// <summary>
    /// Fires at most one warning, trying survivors in Id order and skipping anyone a hunter is
    /// close to. It prefers a door the survivor crossed at least three times within the window: the
    /// most crossings win, then the lowest door Id. Otherwise, after a long hide or a long split
    /// that leaves the survivor alone, it uses the nearest warnable door on their floor. It is
    /// refused while any door is sealed.
    /// </summary>
    private bool TryWarnCasePassage()
    {
        var director = State.HorrorDirector;
        if (State.ObservatoryCase is not { Stage: not ObservatoryCaseStage.Investigate } ||
            director.CasePassageWarningUsed || State.House.Doors.Values.Any(door => door.IsSealed)) return false;
        var survivors = State.Actors.Values.Where(CaseShiftSurvivor).OrderBy(actor => actor.Id).ToArray();
        foreach (var actor in survivors)
        {
            if (StagedScareRules.HunterCloseTo(State, actor.Floor, actor.Position)) continue;
            var watched = _caseDoorTraces.TryGetValue(actor.Id, out var trace)
                ? trace.Recent.Where(entry => State.Tick - entry.Tick <= CaseCrossingWindowSeconds * _config.TickRate)
                    .GroupBy(entry => entry.DoorId)
                    .Where(entries => entries.Count() >= CaseRepeatCrossings)
                    .OrderByDescending(entries => entries.Count()).ThenBy(entries => entries.Key)
                    .Select(entries => State.House.Doors[entries.Key])
                    .FirstOrDefault(door => CanWarnCaseDoor(actor, door))
                : null;
            // Because && binds tighter than ||, this reads as a long hide, or a long split while
            // this actor is alone.
            var drifted = watched ?? (actor.HideStreakTicks >= CaseLongHideSeconds * _config.TickRate ||
                                      _caseSplitTicks >= CaseSplitSeconds * _config.TickRate &&
                                      CaseSurvivorIsAlone(actor, survivors)
                ? State.House.Doors.Values.Where(candidate => candidate.Floor == actor.Floor)
                    .OrderBy(candidate => Vector2.DistanceSquared(actor.Position, candidate.Position))
                    .ThenBy(candidate => candidate.Id).FirstOrDefault(candidate =>
                        CanWarnCaseDoor(actor, candidate))
                : null);
            if (drifted is null) continue;
            // The flag is set before the haunting starts, which blocks both further warnings and
            // further crossing tracking.
            director.CasePassageWarningUsed = true;
            StartHaunting(HauntingKind.PassageShift, actor.Id, drifted.Position, drifted.Floor, drifted.Id);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The door must share the actor's floor, be unsealed and changeable, and be audible within the
    /// warning range. AllRoomsConnected must also hold for it.
    /// </summary>
    private bool CanWarnCaseDoor(ActorState actor, DoorState door) =>
        door.Floor == actor.Floor && !door.IsSealed && LivingHouseRules.CanChangePassage(State, door) &&
        AcousticRules.Propagation(State.House, actor.Floor, actor.Position, door.Floor, door.Position,
            LivingHouseRules.CasePassageWarningRange).IsAudible &&
        LivingHouseRules.AllRoomsConnected(State.House, door.Id);

    /// <summary>
    /// Completes a warning by trying to shift the warned door. It does not shift if a hunter is now
    /// close to the target. The validation callback accepts the shifted house only if navigation
    /// can be built, every case site is reachable from the origin on floor 0, and every able hider
    /// can path back to the origin.
    /// </summary>
    private void FinishCasePassageWarning(HauntingEventState warning)
    {
        var caseState = State.ObservatoryCase;
        if (caseState is null) return;
        State.HorrorDirector.CasePassageWarningUsed = true;
        if (State.Actors.TryGetValue(warning.TargetActorId, out var target) &&
            StagedScareRules.HunterCloseTo(State, target.Floor, target.Position)) return;
        LivingHouseRules.TryShiftPassage(State, 0,
            door => door.Id == warning.PropId && !door.IsSealed,
            () =>
            {
                var navigation = HouseNavigation.TryCreate(State.House);
                return navigation is not null &&
                       caseState.Sites.All(site => navigation.FindPath(Vector2.Zero, 0, site.Position, site.Floor) is not null) &&
                       State.Actors.Values.Where(actor => actor.Team == Team.Hider && actor.CanAct && !actor.IsInFallSequence)
                           .All(actor => navigation.FindPath(
                               HouseNavigation.ResolveStandingDestination(State.House, actor.Floor, actor.Position),
                               actor.Floor, Vector2.Zero, 0) is not null);
            }, ignoreAuthoredSeals: false);
    }

    private readonly Dictionary<Guid, TagLure> _tagLures = [];
    private readonly Dictionary<HangingChainSite, int> _chainCooldowns = [];
    private readonly Dictionary<Guid, DollRoute> _dollRoutes = [];
    private readonly Dictionary<Guid, int> _dollRouteRetry = [];
    private readonly List<(Guid, RattledFixture, int)> _fixtureFollowUps = [];
    private readonly Dictionary<Guid, (Vector2, int, int)> _veilWindups = [];

    /// <summary>
    /// Rattles a chain only for an upright, unhidden actor who actually moved on one floor. Each
    /// site then has a 1.25-second cooldown, and one move can rattle several sites.
    /// </summary>
    private void UpdateHangingChainContact(ActorState actor, Vector2 previousPosition, int previousFloor)
    {
        if (State.Phase != RoundPhase.Hunting || previousFloor != actor.Floor || actor.IsCrouching ||
            actor.HiddenSpotId is not null || actor.IsInFallSequence || actor.Position == previousPosition) return;
        _hangingChains ??= HangingChainRules.FindSites(State.House);
        foreach (var site in _hangingChains)
        {
            if (site.Floor != actor.Floor || _chainCooldowns.GetValueOrDefault(site) > State.Tick ||
                !HangingChainRules.BrushedAgainst(previousPosition, actor.Position, site.Position))
                continue;
            _chainCooldowns[site] = DeadlineAfter(1.25f);
            Emit(IncidentKind.HangingChainRattled, site.Position, actor.Id,
                detail: "An iron chain rattles.", floor: site.Floor);
        }
    }
    /// <summary>
    /// Filled from the house on first use and then reused.
    /// </summary>
    private HangingChainSite[] _hangingChains;
    private const int MaxFloorCollapses = 128;
    private const float FixtureClearance = 1.8f;
    private const float StairClearanceX = 2.35f;
    private const float StairClearanceY = 3.35f;

    private const float WallClimbSpeed = 2.85f;
    private const float WallStrafeSpeed = 2.05f;
    private const float CeilingCrawlSpeed = 2.9f;
    private const float CeilingReleaseOffset = .58f;
    private const float PropGravity = 13.5f;
    private const float CarryHeight = 1.14f;
    private const float CrouchCarryHeight = .77f;
    private const float ThrowSpeed = 13f;
    private const int DecoyTrailPrintCount = 3;
    private const float ObservatoryPerchCueDelaySeconds = .85f;
    private const float ObservatoryPerchCueRange = 9f;
    public const float HunterTagRecoverySeconds = 5f;
    private const float LureLifetimeSeconds = 8f;
    private const float HunterArrivalDistance = 3f;
    private const float DollWalkSpeed = 1.1f;
    private int _spectatorScareReadyTick;

    /// <summary>
    /// Normalizes the config in order. A challenge id demands Case mode and applies its rules. Case
    /// mode forces procedural houses with no tutorial, missions or modifier. Then the tutorial or
    /// expedition layout is configured and the hunter speed clamped. Escape forces procedural
    /// houses, and procedural sizes are clamped. An archived layout finally overrides the width,
    /// depth and floor count. State must exist before the Install calls, which modify it.
    /// </summary>
    public GameSimulation(GameConfig config = null)
    {
        config ??= new GameConfig();
        CaseArchiveContent archive = null;
        if (config.CaseChallengeId is { } challengeId)
        {
            var challenge = config.MatchMode == MatchMode.Case ? CaseSchedule.Find(challengeId) : null;
            // A challenge id outside Case mode, or one the schedule cannot find, throws.
            if (challenge is null) throw new ArgumentException("The archived Case challenge is invalid.", nameof(config));
            config = CaseSchedule.ApplyRules(config, challenge);
            archive = CaseArchiveContent.Get(challenge);
        }
        if (config.MatchMode == MatchMode.Case)
        {
            if (!CaseMapRules.IsSupported(config.Style)) throw new ArgumentOutOfRangeException(nameof(config));
            config = config with
            {
                ProceduralHouses = true, RitualTutorial = false, SurvivalMissions = false, Modifier = RoundModifier.Standard
            };
        }
        _config = config.RitualTutorial ? RitualTutorialLayout.Configure(config) : ProceduralMansionGenerator.ConfigureExpedition(config);
        if (!GameConfig.IsValidHunterSpeedMultiplier(_config.HunterSpeedMultiplier))
        {
            // A non-finite multiplier falls back to 1 before clamping; a finite out-of-range value
            // is clamped to the nearest bound.
            var multiplier = float.IsFinite(_config.HunterSpeedMultiplier) ? _config.HunterSpeedMultiplier : 1f;
            _config = _config with { HunterSpeedMultiplier = Math.Clamp(multiplier, GameConfig.MinimumHunterSpeedMultiplier, GameConfig.MaximumHunterSpeedMultiplier) };
        }
        if (_config.MatchMode == MatchMode.Escape) _config = _config with { ProceduralHouses = true };
        if (_config.ProceduralHouses)
            _config = _config with
            {
                MansionFloors = Math.Clamp(_config.MansionFloors, 1, 3),
                HouseWidth = Math.Clamp(_config.HouseWidth, 32f, 128f),
                HouseHeight = Math.Clamp(_config.HouseHeight, 24f, 128f)
            };
        var archivedHouse = archive?.CreateHouse();
        if (archivedHouse?.Layout is { } layout)
            _config = _config with { HouseWidth = layout.Width, HouseHeight = layout.Depth, MansionFloors = layout.Floors };
        _random = new DeterministicRandom(_config.Seed);
        // A separate random stream from the same seed, so draws for tag archetypes don't shift the
        // main sequence.
        _tagArchetypes = new DeterministicRandom(_config.Seed ^ 459515125);
        _revealHistory = new RevealHistory(_config.TickRate);
        _ai = new AiDirector(_config, _random, _revealHistory);
        State = new GameState
        {
            House = archivedHouse ?? HouseFactory.Create(_config),
            HunterSpeedMultiplier = _config.HunterSpeedMultiplier,
            MatchMode = _config.MatchMode
        };
        if (archive is null && !_config.RitualTutorial) FuseCircuitRules.Install(State.House);
        InstallEscapeObjective();
        InstallRitualObjective();
        if (!_config.RitualTutorial) RoundModifiers.Apply(State, _config.Modifier);
        InstallSurvivalMission();
        if (archive is null) InstallObservatoryCase();
        else State.ObservatoryCase = new ObservatoryCaseState { Sites = archive.Sites };
        InstallLooseProps();
    }

    public GameConfig Config => _config;

    public GameState State { get; private set; }

    /// <summary>
    /// Allowed only while waiting and under MaxPlayers; tutorial matches accept only human hiders.
    /// An active challenge overrides the difficulty, and for Haunted actors the archetype too. A
    /// duplicate id makes Dictionary.Add throw.
    /// </summary>
    public ActorState AddActor(string displayName, Team team, bool isBot = false, AiDifficulty difficulty = AiDifficulty.Normal,
        HunterArchetype hunterArchetype = HunterArchetype.Caretaker, Guid? id = null, PlayerAppearance appearance = default)
    {
        if (State.Phase != RoundPhase.Waiting)
            throw new InvalidOperationException("Actors can only join while the round is waiting.");
        if (_config.RitualTutorial && (team != Team.Hider || isBot))
            throw new InvalidOperationException("Ritual practice is for one human hider.");
        if (State.Actors.Count >= _config.MaxPlayers)
            throw new InvalidOperationException("The match is full.");
        if (_config.CaseChallengeId is { } challengeId && CaseSchedule.Find(challengeId) is { } challenge)
        {
            difficulty = challenge.Difficulty;
            if (team == Team.Haunted) hunterArchetype = challenge.Hunter;
        }
        // Counted before adding, so the first member of a team gets index 0. It drives kind,
        // spawn, and hider floor: with 3 floors, the fourth hider (index 3) starts on floor 0.
        var teamIndex = State.Actors.Values.Count(member => member.Team == team);
        var joined = new ActorState
        {
            Id = id ?? Guid.NewGuid(),
            DisplayName = displayName,
            Team = team,
            Kind = ResolveActorKind(team, isBot, teamIndex),
            IsBot = isBot,
            Difficulty = difficulty,
            HunterArchetype = hunterArchetype,
            Appearance = appearance,
            Position = SpawnPosition(team, teamIndex),
            Facing = _config.RitualTutorial ? Vector2.UnitX : Vector2.UnitY,
            Floor = team == Team.Hider ? teamIndex % _config.MansionFloors : 0,
            InvestigationTimer = team == Team.Haunted ? NextInvestigationInterval(difficulty) : 0f
        };
        if (team == Team.Hider)
        {
            joined.Tools[ToolKind.Barricade] = _config.StartingTools;
            joined.Tools[ToolKind.DoorLock] = 1;
            joined.Tools[ToolKind.FlashCharm] = 1;
            joined.Tools[ToolKind.Flare] = 1;
            joined.Tools[ToolKind.NoiseMaker] = 1;
        }
        else
        {
            // Hunters start with every ability off cooldown; hiders get starting tools instead.
            foreach (var ability in Enum.GetValues<AbilityKind>())
                joined.Cooldowns[ability] = 0f;
        }
        State.Actors.Add(joined.Id, joined);
        return joined;
    }

    /// <summary>
    /// Requires at least one hider, and at least one hunter outside the tutorial. A ritual needs a
    /// player only when a human hider is present. Per-round trackers, reveal history, brace state
    /// and doll state are then cleared. The tutorial goes straight to Hunting, while other modes
    /// begin in Hiding.
    /// </summary>
    public void StartRound()
    {
        if (!State.Actors.Values.Any(actor => actor.Team == Team.Hider))
            throw new InvalidOperationException("A match needs at least one hider.");
        if (!_config.RitualTutorial && !State.Actors.Values.Any(actor => actor.Team == Team.Haunted))
            throw new InvalidOperationException("A match needs at least one haunted hunter.");
        if (State.Ritual is { } ritual)
            ritual.RequiresPlayer = State.Actors.Values.Any(actor => actor.Team == Team.Hider && !actor.IsBot);
        ScaleSurvivalMission();
        State.MissionRescues.Clear();
        ResetCasePassageObservations();
        State.HorrorDirector.VersusPassageWarningUsed = false;
        _ai.ClearCaseBotOrders();
        _nextTeamPingAt.Clear();
        State.Phase = _config.RitualTutorial ? RoundPhase.Hunting : RoundPhase.Hiding;
        State.PhaseTimeRemaining = _config.HidingTimeSeconds;
        State.FinalActStartedAtTick = 0;
        _revealHistory.Clear();
        _fixtureFollowUps.Clear();
        _veilWindups.Clear();
        ClearVoodooDolls();
        _bracedDoors.Clear();
        _braceReadyAt.Clear();
        _creditedBraces.Clear();
    }
}

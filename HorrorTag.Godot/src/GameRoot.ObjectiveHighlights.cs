/*
 * Works out which objectives a hider should be pointed to, and lights the matching scene meshes
 * with an additive rim glow. It also builds the case-mode interaction prompts, the objective title
 * and detail, and the station signs. CollectSurvivalObjectiveHints picks a single objective tier
 * in priority order. PresentObjectiveHighlights keeps only the hints in the actor's current room
 * that are in line of sight, resolves them to meshes through AddObjectiveMeshes, and swaps two
 * mesh sets so overlays change only on meshes that entered or left view. Case text and signs read
 * site names through CurrentCaseSite, so online lobbies and local games can name stations
 * differently.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private static void CollectSurvivalObjectiveHints(GameState state, ActorState actor, List<ObjectiveHint> hints)
    {
        // Clearing first means every early return below leaves only this call's hints, or none.
        hints.Clear();
        // An empty list here makes PresentObjectiveHighlights strip every glow on its next swap.
        if (actor.Team != Team.Hider || !actor.CanAct || state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting))
            return;

        if (state.ObservatoryCase is not null)
        {
            // Case mode replaces every other objective. Each hint's id is the site kind, which
            // AddObjectiveMeshes casts back to find the station node.
            foreach (ObservatoryCaseSite site in ObservatoryCaseRules.NextSites(state, 0.05f))
                hints.Add(new ObjectiveHint(ObjectiveHintKind.CaseSite,
                    new MissionSite(site.RoomId, site.Floor, site.Position), (byte)site.Kind));
            return;
        }

        HouseState house = state.House;
        RitualState? ritual = state.Ritual;
        EscapeState? escape = state.Escape;
        // If both the ritual and the escape have unlocked exits, the ritual's exit position wins.
        Vector2? exit = ritual is { ExitUnlocked: true } ? ritual.ExitPosition
            : escape is { ExitUnlocked: true } ? escape.ExitPosition
            : (Vector2?)null;
        if (exit is Vector2 exitPosition)
        {
            // Outside the outbuildings yard the approach point sits 0.64 units toward negative X from the
            // exit position; for example an exit at (10, 4) gives (9.36, 4).
            Vector2 approach = house.Style == HouseStyle.Outbuildings ? exitPosition : exitPosition - Vector2.UnitX * 0.64f;
            hints.Add(new(ObjectiveHintKind.Exit, approach, 0, 0));
            return;
        }

        // A hider carrying a relic is pointed only at the altar, even when mechanisms or other
        // relics remain.
        if (ritual is not null && RitualRules.HeldRelic(state, actor.Id) is not null)
        {
            AddRitualSite(hints, ritual);
            return;
        }

        // The key tier hides everything after it until the key is found.
        if (state.Mission is { KeyFound: false } mission)
        {
            hints.Add(new ObjectiveHint(ObjectiveHintKind.Key, mission.Key, 0));
            return;
        }
        if (state.Mission is { KeyFound: true, KeyDoorOpened: false } keyMission
            && house.Doors.TryGetValue(keyMission.KeyDoorId, out DoorState? keyDoor))
        {
            // Two hints straddle the door along its normal, so the one on the actor's side can
            // pass the same-room check. For example, if DoorNormal gave (1, 0) for a door at (3,
            // 2), the hints would sit at (3.7, 2) and (2.3, 2).
            Vector2 normal = DoorNormal(keyDoor) * 0.7f;
            hints.Add(new(ObjectiveHintKind.KeyDoor, keyDoor.Position + normal, keyDoor.Floor, keyDoor.Id));
            hints.Add(new(ObjectiveHintKind.KeyDoor, keyDoor.Position - normal, keyDoor.Floor, keyDoor.Id));
            return;
        }

        if (escape is not null)
        {
            // The seal the actor is already working on comes first. Otherwise the first unbroken
            // seal in RequiredSeals order is used. Once every seal is broken, mission mechanisms
            // take over.
            EscapeSeal? seal = escape.RequiredSeals.FirstOrDefault(candidate => IsPreferredEscapeSeal(state, actor, candidate))
                ?? escape.RequiredSeals.FirstOrDefault(candidate => !candidate.IsBroken);
            if (seal is not null)
            {
                hints.Add(new ObjectiveHint(ObjectiveHintKind.EscapeSeal,
                    new MissionSite(seal.RoomId, seal.Floor, seal.Position), seal.RoomId));
                return;
            }
            AddMissionObjectives(state, actor, hints);
            return;
        }

        if (ritual is null) return;
        // Mechanisms are added before relics, so the count check below sees them too.
        AddMissionObjectives(state, actor, hints);
        if (!ritual.AllRelicsDelivered)
        {
            foreach (RitualRelic relic in ritual.Relics)
                if (!relic.Delivered && relic.CarrierId is null)
                    hints.Add(new(ObjectiveHintKind.Relic, relic.Position, relic.Floor, (int)relic.Kind));
            // The count is still zero only when there were no unfinished mechanisms and every
            // undelivered relic has a carrier. In that case the altar is shown instead.
            if (hints.Count == 0) AddRitualSite(hints, ritual);
            return;
        }

        // A mission that is not ready suppresses the circles. With no mission at all, the code
        // falls through to the circles.
        if (state.Mission is { Ready: false }) return;
        if (ritual.ActiveCircle is { } active)
        {
            // With no committed circle yet, the active circle is reported under the Gallery choice,
            // so AddObjectiveMeshes looks up the Gallery circle node for its glow.
            AddRitualCircleSite(house, active, ritual.CommittedCircle ?? RitualCircleChoice.Gallery, hints);
            return;
        }
        // With neither an active nor an alternate circle, nothing is added.
        if (ritual.AlternateCircle is { } alternate)
        {
            AddRitualCircleSite(house, ritual.PrimaryCircle, RitualCircleChoice.Gallery, hints);
            AddRitualCircleSite(house, alternate, RitualCircleChoice.Inner, hints);
        }
    }

    /// <summary>
    /// The seal this actor is breaking, as the escape objective names it before the seal order.
    /// </summary>
    private static bool IsPreferredEscapeSeal(GameState state, ActorState actor, EscapeSeal seal) =>
        !seal.IsBroken && seal.InteractingActorId == actor.Id;

    /// <summary>
    /// One hint per unfinished mission mechanism; its index in the mission is the hint id, as
    /// AddObjectiveMeshes reads it.
    /// </summary>
    private static void AddMissionObjectives(GameState state, ActorState actor, List<ObjectiveHint> hints)
    {
        // With no mission, nothing is added, and callers may be left with an empty list.
        if (state.Mission is not { } mission) return;
        for (int index = 0; index < mission.Mechanisms.Count; index++)
            if (!mission.MechanismComplete(index))
                hints.Add(new ObjectiveHint(ObjectiveHintKind.Mechanism, mission.Mechanisms[index], index));
    }

    /// <summary>The altar at the ritual anchor, where relics are delivered.</summary>
    private static void AddRitualSite(List<ObjectiveHint> hints, RitualState ritual) =>
        hints.Add(new ObjectiveHint(ObjectiveHintKind.RitualAltar,
            new MissionSite(ritual.AnchorRoomId, ritual.AnchorFloor, ritual.AnchorPosition)));

    /// <summary>A ritual circle, reported under its choice so its own circle node glows.</summary>
    private static void AddRitualCircleSite(HouseState house, RitualCircle circle, RitualCircleChoice choice, List<ObjectiveHint> hints) =>
        hints.Add(new ObjectiveHint(ObjectiveHintKind.RitualCircle,
            new MissionSite(circle.RoomId, circle.Floor, circle.Position), (int)choice));

    /// <summary>
    /// Recomputes the glow on every call and touches only meshes whose highlight state changed
    /// since the last call.
    /// </summary>
    private void PresentObjectiveHighlights(GameState state, ActorState? actor)
    {
        // The highlights need Nearby navigation aid, a hider who can act, sees at this tick and is
        // neither hidden nor falling, and no ritual intro or tutorial. The actor must also stand
        // inside a room that FindRoom resolves. Failing any of these drops every existing glow.
        if (actor is null || EffectiveNavigationAid(actor.Difficulty) != NavigationAid.Nearby
            || actor.Team != Team.Hider || !actor.CanAct || actor.HiddenSpotId is not null
            || actor.IsInFallSequence || !actor.CanSeeAt(state.Tick) || RitualIntroActive
            || _simulation!.Config.RitualTutorial
            || HouseGeometry.FindRoom(state.House, actor.Floor, actor.Position) is not MansionRoom room)
        {
            ClearObjectiveHighlights();
            return;
        }

        // The hint list is a reused field, refilled here on each call.
        CollectSurvivalObjectiveHints(state, actor, _normalObjectiveHints);
        _visibleObjectiveMeshes.Clear();
        foreach (ObjectiveHint hint in _normalObjectiveHints)
        {
            MissionSite site = hint.Site;
            // A hint counts only if it is on the actor's floor, in the actor's room and in line of
            // sight. Hints elsewhere in the house never glow.
            if (site.Floor != actor.Floor || site.RoomId != room.Id
                || !HouseGeometry.HasLineOfSight(state.House, actor.Floor, actor.Position, site.Position))
                continue;
            AddObjectiveMeshes(hint);
        }

        // These meshes glowed last call but are not visible now. The validity check skips nodes
        // freed since then.
        foreach (MeshInstance3D mesh in _highlightedObjectives)
            if (GodotObject.IsInstanceValid(mesh) && !_visibleObjectiveMeshes.Contains(mesh)) mesh.MaterialOverlay = null;
        // Only newly visible meshes get the overlay assigned. The glow material is built once on
        // first use and shared by every mesh.
        foreach (MeshInstance3D mesh in _visibleObjectiveMeshes)
            if (!_highlightedObjectives.Contains(mesh))
                mesh.MaterialOverlay = _normalObjectiveGlow ??= CreateObjectiveGlow();
        (_highlightedObjectives, _visibleObjectiveMeshes) = (_visibleObjectiveMeshes, _highlightedObjectives);
    }

    /// <summary>
    /// Maps a hint to its scene node, using hint.Id as a door id, relic kind, seal id, mechanism
    /// index, circle choice or case site kind, depending on the hint kind.
    /// </summary>
    private void AddObjectiveMeshes(ObjectiveHint hint)
    {
        Node3D? node = hint.Kind switch
        {
            ObjectiveHintKind.Key => _missionKey,
            ObjectiveHintKind.KeyDoor => _missionLocks.GetValueOrDefault(hint.Id),
            ObjectiveHintKind.Relic => _ritualRelics.GetValueOrDefault((RitualRelicKind)hint.Id),
            ObjectiveHintKind.RitualAltar => _houseRoot!.GetNodeOrNull<MeshInstance3D>("RitualAltarPlate"),
            ObjectiveHintKind.EscapeSeal => _escapeSealMarks.GetValueOrDefault(hint.Id),
            ObjectiveHintKind.Mechanism when hint.Id < _missionMechanisms.Count => _missionMechanisms[hint.Id].Mechanism,
            ObjectiveHintKind.RitualCircle => _ritualCircles.Find(circle => (int)circle.Choice == hint.Id)?.Wicks.GetParent()
                .GetNodeOrNull<MeshInstance3D>("EmberInlay"),
            ObjectiveHintKind.Exit => _openExitMark,
            ObjectiveHintKind.CaseSite => _observatoryCaseStations.GetValueOrDefault((ObservatoryCaseSiteKind)hint.Id).Station,
            _ => null,
        };
        // IsInstanceValid returns false for null, so kinds with no node stop here, as do nodes
        // hidden anywhere up the tree.
        if (!GodotObject.IsInstanceValid(node) || !node!.IsVisibleInTree()) return;
        if (node is MeshInstance3D direct)
        {
            _visibleObjectiveMeshes.Add(direct);
            return;
        }
        // For a container node, only direct visible MeshInstance3D children are collected. Deeper
        // descendants are ignored.
        foreach (Node child in node.GetChildren())
            if (child is MeshInstance3D mesh && mesh.Visible) _visibleObjectiveMeshes.Add(mesh);
    }

    private void ClearObjectiveHighlights()
    {
        // Freed meshes are skipped, but both sets are still emptied, so nothing stale remains.
        foreach (MeshInstance3D mesh in _highlightedObjectives)
            if (GodotObject.IsInstanceValid(mesh)) mesh.MaterialOverlay = null;
        _highlightedObjectives.Clear();
        _visibleObjectiveMeshes.Clear();
    }

    /// <summary>
    /// Additive, unshaded and never writing depth, so the overlay brightens the mesh without hiding
    /// it. Alpha rises from 0.09 face-on to 0.27 at grazing angles. For example, a facing of 0.5
    /// gives a rim of 0.25 and an alpha of 0.09 + 0.18 × 0.25 = 0.135.
    /// </summary>
    private static ShaderMaterial CreateObjectiveGlow() => new()
    {
        Shader = new Shader
        {
            Code = """
shader_type spatial;
render_mode blend_add, unshaded, depth_draw_never, shadows_disabled, cull_disabled;
void fragment() {
    float facing = abs(dot(normalize(NORMAL), normalize(VIEW)));
    float rim = pow(clamp(1.0 - facing, 0.0, 1.0), 2.0);
    ALBEDO = vec3(0.91, 0.60, 0.27);
    ALPHA = mix(0.09, 0.27, rim);
}
""",
        },
    };

    private static string CaseName(HouseStyle style) => GameText(CaseMapRules.Title(style));
    /// <summary>
    /// Case matches show the case title alone. Other modes show the map and mode joined by " · ".
    /// </summary>
    private static string MatchModeName(MatchMode mode, HouseStyle style) =>
        mode == MatchMode.Case ? CaseName(style) : $"{GameText(MapName(style))} · {GameText(mode.ToString())}";

    /// <summary>
    /// Checks the prompts in order: manor dumbwaiter, flooded-estate harness, service lift,
    /// reachable station, then standing at an open exit. The first match wins, and null means no
    /// prompt.
    /// </summary>
    private string? ObservatoryCaseInteractionPrompt(GameState state, ActorState actor, string interact)
    {
        ObservatoryCaseState? observatory = state.ObservatoryCase;
        if (observatory is null || actor.Team != Team.Hider || !actor.CanAct) return null;
        if (ManorBellRules.Applies(state))
        {
            string? dumbwaiter = ManorDumbwaiterPrompt(state, actor, interact);
            if (dumbwaiter is not null) return dumbwaiter;
        }

        if (FloodedEstateHoistRules.Applies(state))
        {
            bool deploying = FloodedEstateHoistRules.IsDeploying(state);
            // Single throws unless exactly one GarageExit site exists, so this branch assumes the
            // flooded estate defines one.
            ObservatoryCaseSite harness = observatory.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.GarageExit);
            if (ObservatoryCaseRules.CanReach(state, actor, harness))
            {
                if (observatory.ExitReady(harness.Kind)) return GameText("The rescue harness is ready. Step into it to escape.");
                if (deploying) return GameText("Rescue harness lowering");
            }
            // While the harness lowers, the garage shutter shows the same notice as the harness
            // site.
            if (deploying && ObservatoryCaseRules.CanReach(state,
                    actor,
                    observatory.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.GarageShutter)))
                return GameText("Rescue harness lowering");
        }
        // A requested lift shows its notice at the shutter until the garage exit becomes ready.
        if (InfirmaryCaseLiftRules.RequestedAt(state) > 0
            && !observatory.ExitReady(ObservatoryCaseSiteKind.GarageExit)
            && ObservatoryCaseRules.CanReach(state, actor, observatory.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.GarageShutter)))
            return GameText("Service lift coming down");

        ObservatoryCaseSite? objective = ObservatoryCaseRules.FindReachableObjective(state, actor, _simulation!.Config.FixedDelta);
        if (objective is ObservatoryCaseSite site)
        {
            string action = GameText(CurrentCaseSite(state.House.Style, site.Kind).Action).ToUpperInvariant();
            // In the prologue, stations that carry a clue add an EVIDENCE tag after the action.
            string evidence = IsObservatoryPrologue(state) && PrologueStationClue(site.Kind) is not null
                ? $"  ·  {GameText("EVIDENCE")}"
                : string.Empty;
            return $"{interact}  {action}{evidence}";
        }
        // Only exits that are ready are checked, and IsAtExit decides whether the actor has
        // reached one.
        foreach (ObservatoryCaseSite exit in observatory.Sites.Where(site => observatory.ExitReady(site.Kind)))
            if (ObservatoryCaseRules.IsAtExit(state, actor, exit)) return GameText("EXIT OPEN · WALK THROUGH");
        return null;
    }

    /// <summary>
    /// Returns the objective title and detail by trying, in order: the hiding-phase search, open
    /// exits, harness lowering, the bell route, no station available, then the next station.
    /// </summary>
    private (string Title, string Detail) ObservatoryCaseObjective(GameState state, ActorState? actor, string interact)
    {
        ObservatoryCaseState observatory = state.ObservatoryCase!;
        HouseStyle style = state.House.Style;
        bool manor = ManorBellRules.Applies(state);
        ManorBellTransfer bell = observatory.ManorBell;
        string bellHint = manor ? ManorBellRouteHint(state, actor, interact) : string.Empty;
        // Under the manor bell, the workshop crank site is hidden until the bell has been sent,
        // unless it is an exit. Ready exits sort first, then by kind and X position, so the first
        // entry is stable.
        ObservatoryCaseSite[] nextSites = ObservatoryCaseRules.NextSites(state, _simulation!.Config.FixedDelta)
            .Where(site => site.Kind != ObservatoryCaseSiteKind.WorkshopCrank || ObservatoryCaseRules.IsExit(site.Kind) || !manor || bell.SentAtTick > 0)
            .OrderByDescending(site => observatory.ExitReady(site.Kind))
            .ThenBy(site => (int)site.Kind)
            .ThenBy(site => site.Position.X)
            .ToArray();
        // During hiding, the objective points only at the first sorted site, to be used once the
        // hunt starts.
        if (state.Phase == RoundPhase.Hiding && nextSites.Length != 0)
        {
            ObservatoryCaseSite first = nextSites[0];
            return (GameFormat("Search {0}", GameText(MapName(style))),
                GameFormat("Find {0} in {1}. Use it when the hunt begins.", StationName(first.Kind), CaseSiteLocation(state, style, first)));
        }
        // Open exits are listed as ticked lines in kind order. The next site, or the harness
        // notice, follows them.
        ObservatoryCaseSite[] openExits = observatory.Sites
            .Where(site => observatory.ExitReady(site.Kind))
            .OrderBy(site => (int)site.Kind)
            .ThenBy(site => site.Position.X)
            .ToArray();
        if (openExits.Length != 0)
        {
            string completed = string.Join("\n", openExits.Select(site => $"✓ {StationName(site.Kind)} — {CaseSiteLocation(state, style, site)}"));
            string next = FloodedEstateHoistRules.IsDeploying(state) ? $"\n{GameText("Rescue harness lowering")}"
                : nextSites.Length == 0 ? string.Empty : $"\n{OtherCaseSite(state, style, nextSites[0])} {GameFormat("Press {0}.", interact)}";
            return (GameText("Walk into an open exit"), ObjectiveDetail(completed + next));
        }
        // This branch is reached only when no exit is open yet.
        if (FloodedEstateHoistRules.IsDeploying(state))
        {
            ObservatoryCaseSite rescueSite = observatory.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.GarageExit);
            string rescue = GameFormat("Move to {0} while the harness lowers.", CaseSiteLocation(state, style, rescueSite));
            string followNext = nextSites.Length == 0 ? string.Empty : $"\n{OtherCaseSite(state, style, nextSites[0])}";
            return (GameText("Rescue harness lowering"), rescue + followNext);
        }
        // The bell route takes over only once the bell has been sent and a hint text exists.
        if (bell.SentAtTick > 0 && bellHint.Length > 0) return (GameText("Follow the bell"),
            nextSites.Length == 0 ? bellHint : $"{bellHint}\n{OtherCaseSite(state, style, nextSites[0])}");
        // An empty next list sends the player to wait at the observatory, and to keep searching
        // elsewhere.
        if (nextSites.Length == 0) return (GameText(style == HouseStyle.Observatory
                ? "Wait for the dome shutters"
                : "Look for the next available station"),
            GameText(style == HouseStyle.Observatory
                ? "Once the shutters are open, you can use the signal lamp."
                : "Check the map for your position and keep an escape route clear."));
        // The second sorted site is shown as a later need under the current one.
        string laterNeeds = nextSites.Length <= 1 ? string.Empty : $"\n{OtherCaseSite(state, style, nextSites[1])}";
        string current = GameFormat("{0} in {1}.", StationTitle(nextSites[0].Kind), CaseSiteLocation(state, style, nextSites[0]));
        return (StationTitle(nextSites[0].Kind), ObjectiveDetail($"{current} {GameFormat("Press {0}.", interact)}{laterNeeds}"));

        // A station is named by the current case's site name and titled by its action; the manor
        // bell route hint, when there is one, follows an objective's detail.
        string StationName(ObservatoryCaseSiteKind kind) => GameText(CurrentCaseSite(style, kind).Name);
        string StationTitle(ObservatoryCaseSiteKind kind) => GameText(CurrentCaseSite(style, kind).Action);
        string ObjectiveDetail(string detail) => bellHint.Length == 0 ? detail : $"{detail}\n{bellHint}";
    }

    /// <summary>
    /// Presents the case world. It rebuilds the world only when needed, then updates each station's
    /// indicator material and sign text.
    /// </summary>
    private void PresentObservatoryCase(GameState state, ActorState? observer)
    {
        PresentCaseSurvivor(state);
        PresentPractice(state);
        ObservatoryCaseState? observatory = state.ObservatoryCase;
        // Without a case, prologue notes still use the observer, and the case world is hidden
        // rather than freed.
        if (observatory is null)
        {
            PresentPrologueNotes(state, observer);
            if (GodotObject.IsInstanceValid(_observatoryCaseWorld)) _observatoryCaseWorld!.Hide();
            return;
        }
        // The world is rebuilt when it was freed, moved off the house root, or no longer matches
        // the state's site list.
        if (!GodotObject.IsInstanceValid(_observatoryCaseWorld)
            || _observatoryCaseWorld.GetParent() != _houseRoot
            || !_observatoryCaseSites.SequenceEqual(observatory.Sites))
            BuildObservatoryCaseWorld(observatory, state.House, IsObservatoryPrologue(state));
        _observatoryCaseWorld!.Show();
        // Prologue notes here follow the local actor, not the observer passed in.
        PresentPrologueNotes(state, _localActorId is { } id && state.Actors.TryGetValue(id, out ActorState? localCaseActor) ? localCaseActor : null);
        PresentManorBell(state);
        PresentInfirmaryLift(state);
        PresentFloodedHoist(state);
        bool floodedDeploying = FloodedEstateHoistRules.IsDeploying(state);
        // Motion changes are detected by comparing with the previous call. Such a change forces
        // the affected signs to rewrite even when their material stays the same.
        bool floodedMotionChanged = floodedDeploying != _floodedHarnessWasLowering;
        _floodedHarnessWasLowering = floodedDeploying;
        bool caseLiftMoving = InfirmaryCaseLiftRules.RequestedAt(state) > 0
            && !observatory.ExitReady(ObservatoryCaseSiteKind.GarageExit);
        bool caseMotionChanged = caseLiftMoving != _caseLiftWasMoving;
        _caseLiftWasMoving = caseLiftMoving;

        float delta = _simulation!.Config.FixedDelta;
        foreach (ObservatoryCaseSite site in observatory.Sites)
        {
            (_, MeshInstance3D sign, Label3D[] texts) = _observatoryCaseStations[site.Kind];
            // The texts show only when RoomScareRules accepts the observer for this site, called
            // with 5f. A null observer hides them all.
            bool visibleToObserver = observer is not null && RoomScareRules.CanSeeRoomScare(state, observer, site.Floor, site.Position, 5f);
            foreach (Label3D text in texts) text.Visible = visibleToObserver;
            bool exit = ObservatoryCaseRules.IsExit(site.Kind);
            bool available = ObservatoryCaseRules.IsAvailable(state, site.Kind, delta);
            bool completed = site.Kind switch
            {
                ObservatoryCaseSiteKind.Darkroom => observatory.Progress.HasFlag(ObservatoryCaseProgress.PlateDeveloped)
                    && (!ManorBellRules.Applies(state) || !available),
                ObservatoryCaseSiteKind.DomeShutter => observatory.Progress.HasFlag(ObservatoryCaseProgress.ShutterAligned),
                ObservatoryCaseSiteKind.DomeSignal => observatory.Progress.HasFlag(ObservatoryCaseProgress.SignalSent),
                ObservatoryCaseSiteKind.WorkshopCrank => observatory.Progress.HasFlag(ObservatoryCaseProgress.CrankTaken),
                ObservatoryCaseSiteKind.GarageShutter => observatory.Progress.HasFlag(ObservatoryCaseProgress.GarageOpened),
                _ => false,
            };
            StandardMaterial3D indicator = completed ? _caseIndicatorUsed! : available ? _caseIndicatorReady! : _caseIndicatorWaiting!;
            bool harnessSite = state.House.Style == HouseStyle.FloodedEstate
                && site.Kind is ObservatoryCaseSiteKind.GarageExit or ObservatoryCaseSiteKind.GarageShutter;
            bool rescueExit = harnessSite && floodedDeploying;
            // The harness reads as open once an exit site is available, or once the shutter is
            // completed.
            bool openRescueHarness = harnessSite && (available && exit || completed);
            bool caseLiftRide = state.House.Style == HouseStyle.Asylum && site.Kind == ObservatoryCaseSiteKind.GarageShutter;
            // Signs are rewritten only on a material change, a pending language refresh, or a
            // motion change for the relevant site.
            if (sign.MaterialOverride != indicator || _caseSignsNeedLanguageRefresh
                || (harnessSite && floodedMotionChanged)
                || (caseLiftRide && caseMotionChanged))
            {
                sign.MaterialOverride = indicator;
                // Status precedence runs: lowering, harness ready, lift descending, then exit open
                // or closed, then complete, ready or waiting. For example, a flooded-estate
                // GarageExit that is lowering reads "Rescue harness lowering" even when it is
                // available.
                string status = rescueExit ? "Rescue harness lowering"
                    : openRescueHarness ? "Harness ready"
                    : caseLiftRide && caseLiftMoving ? "Descending"
                    : exit ? available ? "Open" : "Closed"
                    : completed ? "Complete" : available ? "Ready" : "Waiting";
                string text = CaseSignText(state.House.Style, site.Kind, status);
                foreach (Label3D label in texts) label.Text = text;
            }
        }
        // The refresh flag is cleared after one pass over every site, so each sign picks up the
        // language change once.
        _caseSignsNeedLanguageRefresh = false;
    }

    private CaseSiteDefinition CurrentCaseSite(HouseStyle style, ObservatoryCaseSiteKind kind)
    {
        // The online lobby's challenge id takes precedence. Without a client, the simulation
        // config's id is used, and null passes through if neither exists.
        string? challengeId = _onlineClient?.Ticket.Lobby.CaseChallengeId ?? _simulation?.Config.CaseChallengeId;
        return CaseSchedule.Site(challengeId, style, kind);
    }

    /// <summary>
    /// Both the site name and the status are translated, one per line.
    /// </summary>
    private string CaseSignText(HouseStyle style, ObservatoryCaseSiteKind kind, string status) =>
        $"{GameText(CurrentCaseSite(style, kind).Name)}\n{GameText(status)}";
}

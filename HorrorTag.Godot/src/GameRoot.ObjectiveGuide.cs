/*
 * Drives the hider's night-vision light and battery readout, and the objective panel of the HUD.
 * BuildObjectiveGuide creates the panel and its four labels once, and PresentObjectiveGuide
 * refills them on each refresh. The panel appears either as the full reference view or as a short
 * three-line text in the escape objective label. NextObjective picks one title and detail pair by
 * testing conditions in a fixed priority order, handing off to helpers for escape, ritual,
 * mechanism, seal, exit, capture and hunter cases. Room text comes from ObjectiveRoom, which looks
 * up by room id, or PositionRoom, which looks up by floor and point, and both fall back to the
 * floor name.
 */
using System;
using System.Linq;
using System.Numerics;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private void PresentNightVision(ActorState? actor)
    {
        // The light is shown only for a hider who can act and has night vision switched on. The
        // overlay also needs the session panel, menu and settings panel to be closed. Both are
        // assigned only when their state changes.
        var visible = actor is not null && actor.Team == Team.Hider &&
            actor.CanAct && actor.NightVisionActive;
        if (_nightVisionLight.Visible != visible) _nightVisionLight.Visible = visible;
        var overlayVisible = visible && !_sessionPanel.Visible && !_menu.Visible &&
            !_settingsPanel.Visible;
        if (_nightVisionView.Visible != overlayVisible) _nightVisionView.Visible = overlayVisible;
        if (!overlayVisible || actor is null) return;

        // The charge is rounded up, so 3.2 shows as 04 and is tinted with the warning colour
        // because it is 4 or less. The label is rewritten only when the whole-second value differs
        // from the cached one.
        var seconds = (int)MathF.Ceiling(actor.NightVisionCharge);
        if (seconds == _lastNightVisionSeconds) return;
        _lastNightVisionSeconds = seconds;
        _nightVisionBattery.Text = $"IR   ·   BATTERY {seconds:00}s";
        _nightVisionBattery.Modulate = seconds <= 4 ? new Color("#f6a772") : new("#bdd9ac");
    }

    private void BuildObjectiveGuide(CanvasLayer layer)
    {
        // Mouse input is ignored so clicks pass through the panel. Each label sits at x 18 with
        // width 554, which leaves an 18-pixel margin on both sides of the 590-wide panel.
        _objectiveGuide = new()
        {
            Position = new(26, 24),
            Size = new(590, 199),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _objectiveGuide.AddThemeStyleboxOverride("panel", HudPanelStyle(
            new("#101518ee"), new("#8a7257"), 1));
        layer.AddChild(_objectiveGuide);
        _guideHeader = CreateHudLabel(_objectiveGuide, new(18, 14), new(554, 26), 13,
            new Color("#c9b793"));
        _guideTitle = CreateHudLabel(_objectiveGuide, new(18, 43), new(554, 38), 20,
            new Color("#f2e7d0"));
        // The title is trimmed with an ellipsis so that it stays on one line within its 38-pixel
        // height.
        _guideTitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _guideDetail = CreateHudLabel(_objectiveGuide, new(18, 83), new(554, 100), 15,
            new Color("#ded9cf"));
        _guideDetail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The lead label sits below the 199-pixel base panel and starts hidden.
        // PresentObjectiveGuide shows it, sizes it and grows the panel only when there is lead
        // text.
        _guideLead = CreateHudLabel(_objectiveGuide, new(18, 195), new(554, 62), 15,
            new Color("#e7d4a9"));
        _guideLead.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _guideLead.Hide();
    }

    private void PresentObjectiveGuide(GameState state, ActorState? local, bool showReference,
        bool showCompact)
    {
        // The reference panel follows showReference directly. When neither view is requested,
        // nothing else is touched, and the compact label keeps its current text and visibility.
        _objectiveGuide.Visible = showReference;
        if (!showReference && !showCompact) return;
        // Remaining time is rounded up and clamped at zero, so 65.2 seconds shows as 01:06 and a
        // negative value shows as 00:00.
        var left = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(state.PhaseTimeRemaining)));
        // The tutorial flag overrides the mode name. Modes not listed fall back to their enum name
        // passed through GameText.
        var title = _simulation.Config.RitualTutorial ? GameText("Ritual tutorial") :
            state.MatchMode switch
            {
                MatchMode.Tag => GameText("Tag minigame"),
                MatchMode.Case => CaseName(state.House.Style),
                _ => GameText(state.MatchMode.ToString()),
            };
        var clock = GameText(state.Phase == RoundPhase.Hiding ?
            "Hunt begins in" : "Time left");
        var next = NextObjective(state, local);
        // The colon is escaped because TimeSpan custom formats treat it as a literal only when
        // escaped. The result looks like "TAG MINIGAME  /  Time left 01:06".
        _guideHeader.Text = $"{title.ToUpperInvariant()}  /  {clock} {left:mm\\:ss}";

        if (showReference)
        {
            _guideTitle.Text = next.Title;
            _guideDetail.Text = next.Detail;
            var lead = PersonalCaseLeadGuide(state, local);
            _guideLead.Text = lead;
            _guideLead.Visible = lead.Length > 0;
            // The lead is at least 62 pixels tall and grows with its wrapped text. With a 62-pixel
            // lead the panel becomes 206 + 62 = 268 pixels tall. Without a lead it stays at 199.
            var leadHeight = Mathf.Max(62f, _guideLead.GetCombinedMinimumSize().Y);
            _guideLead.Size = new(554, leadHeight);
            _objectiveGuide.Size = new(590, _guideLead.Visible ? 206f + leadHeight : 199f);
            // The compact label is hidden while the full panel is up, so the objective is never
            // shown twice.
            _escapeObjectiveLabel.Hide();
        }
        else
        {
            // The compact form keeps only the header and the title, and points to the reference
            // key for the detail.
            _escapeObjectiveLabel.Text = $"{_guideHeader.Text}\n{next.Title}\n" +
                GameFormat("Hold {0} for details.", KeyCap("show_reference"));
            _escapeObjectiveLabel.Show();
        }
    }

    /// <summary>
    /// The first matching branch wins, so earlier checks shadow later ones. For example, a hider
    /// holding a relic after the exit opens is sent to the exit, not to the altar. Captured and
    /// escaped states come before team, so a captured hunter would get capture text.
    /// </summary>
    private (string Title, string Detail) NextObjective(GameState state, ActorState actor)
    {
        var interact = KeyCap("interact");
        if (actor.Condition == ActorCondition.Captured) return CapturedObjective(state, actor, interact);
        if (actor.Condition == ActorCondition.Escaped)
            return (GameText("You made it out"), GameFormat(
                "Watch the remaining survivors. Press {0} or {1} to switch teammates.",
                KeyCap("slot_1"), KeyCap("slot_2")));
        // Hunters are routed before the mode checks, so in Tag mode the hunter gets hunter text
        // rather than the survive message.
        if (actor.Team == Team.Haunted) return HunterObjective(state, actor);

        if (state.MatchMode == MatchMode.Tag)
            return (GameText("Survive until dawn"), GameText("Stay quiet and hide when the hunter gets close. If caught, you become the hunter."));

        // During hiding, mission and observatory goals are only previewed. The key hint tells the
        // player to pick the key up once the hunt starts.
        if (state.Phase == RoundPhase.Hiding)
        {
            if (state.ObservatoryCase is not null)
                return ObservatoryCaseObjective(state, actor, interact);
            if (state.Mission is { } preparedMission)
                return (GameFormat("Head towards the {0}", GameText(MissionRules.KeyName(state.House.Style))),
                    GameFormat("{0}. Pick it up with {1} when the hunt begins.",
                        ObjectiveRoom(state, preparedMission.Key.RoomId, preparedMission.Key.Floor), interact));
            return (GameText("Get ready before the hunt"), GameText("Read the room signs and find a place to hide. You can touch relics and seals after the hunt starts."));
        }

        string controls = GameFormat("{0}, {1}, and {2}", KeyCap("slot_1"), KeyCap("slot_2"),
            KeyCap("slot_3"));
        // An open puzzle takes priority while it is unsolved. The fuse puzzle counts only while
        // its circuit is unpowered, and the door puzzle only while its haunt seal lasts past the
        // current tick.
        if (actor.FusePuzzleFloor is { } puzzleFloor &&
            state.House.FuseCircuits.TryGetValue(puzzleFloor, out var circuit) && !circuit.Powered)
            return (GameText("Match the wiring diagram"), GameFormat(
                "Use {0} to cycle the switches. Press {1} to close the panel.", controls, interact));
        if (actor.DoorPuzzleId is { } doorPuzzleId && state.House.Doors.TryGetValue(doorPuzzleId, out var door) &&
            door.HauntSealUntilTick > state.Tick)
            return (GameText("Break the curse on this door"), GameFormat(
                "Use {0} to enter the runes in order. Press {1} to see the pattern again.",
                controls, interact));

        // Only a rescue this actor is performing counts, and the first such rescue is shown. Time
        // left is ticks remaining times FixedDelta: 40 ticks at 0.05 gives "2.0s". It is clamped
        // at zero once the completion tick passes.
        foreach (var (rescuedId, rescue) in state.MissionRescues)
        {
            if (rescue.RescuerId != actor.Id || !state.Actors.TryGetValue(rescuedId, out var rescued)) continue;
            var remaining = MathF.Max(0,
                (rescue.CompleteAtTick - state.Tick) * _simulation.Config.FixedDelta);
            return (GameFormat("Stay with {0}", DisplayActorName(rescued)),
                GameFormat("Keep close for {0:0.0}s to finish the rescue.", remaining));
        }
        if (MissionRules.RescueTarget(state, actor) is { } rescueTarget)
            return (GameFormat("Free {0}", DisplayActorName(rescueTarget)), GameFormat(
                "Press {0} and stay close until your teammate can move again.", interact));
        // A reachable doll counts only if its owner is still in the actor table, since the title
        // names that owner.
        if (VoodooRules.FindReachableDoll(state, actor) is { } doll &&
            state.Actors.TryGetValue(doll.OwnerId, out var ally))
            return (GameFormat("Revive {0}", DisplayActorName(ally)), GameFormat(
                "Press {0} beside the walking doll to bring your teammate back.",
                interact));
        if (state.ObservatoryCase is { } observatoryCase)
            return ObservatoryCaseObjective(state, actor, interact);
        // An unlocked exit from either the escape or the ritual outranks relic delivery and
        // mission steps.
        if ((state.Escape is { ExitUnlocked: true }) || (state.Ritual is { ExitUnlocked: true }))
            return ExitObjective(state);

        if (state.Ritual is { } ritualTask &&
            RitualRules.HeldRelic(state, actor.Id) is { } ritualRelic)
            return (GameFormat("Deliver the {0}", GameText(RitualRules.RelicName(ritualRelic.Kind))),
                GameFormat("Altar in {0}. Press {1} to place it or {2} to put it down. Crouch with {3} to stay quiet.",
                    ObjectiveRoom(state, ritualTask.AnchorRoomId, ritualTask.AnchorFloor),
                    interact, KeyCap("drop_prop"), KeyCap("crouch")));

        if (state.Mission is { } mission)
        {
            // The mission key comes first. The marked door is checked only when a door id other
            // than 0 is set and that door is still closed.
            if (!mission.KeyFound)
                return (GameFormat("Find the {0}", GameText(MissionRules.KeyName(state.House.Style))),
                    GameFormat("{0}. Press {1} to pick it up.",
                        ObjectiveRoom(state, mission.Key.RoomId, mission.Key.Floor), interact));
            if (mission.KeyDoorId is not 0 && !mission.KeyDoorOpened)
            {
                var room = state.House.Layout?.Rooms.FirstOrDefault(room =>
                    room.Id == mission.KeyDoorRoomId);
                // If the layout is missing or has no room with that id, generic wording replaces
                // the room and floor.
                var roomName = room is null
                    ? GameText("the marked door")
                    : GameFormat("{0} on {1}", GameText(room.Name), ManorFloorName(room.Floor));
                return (GameText("Unlock the marked door"), GameFormat(
                    "Go to {0} and press {1} at the door.", roomName, interact));
            }
        }

        if (state.Escape is { } escape)
            return EscapeObjective(state, escape, actor, interact);
        if (state.Ritual is { } ritual)
            return RitualObjective(state, ritual, actor, interact);
        // This fallback is reached when no escape or ritual applies and the mission steps are done
        // or absent.
        return (GameText("Find a route out"), GameText("Read the room signs, check your map, and stay out of the hunter's way."));
    }

    private (string Title, string Detail) EscapeObjective(GameState state, EscapeState escape, ActorState actor,
        string interact)
    {
        // Reading indices 0 and 1 requires the escape to hold at least two seals.
        var mainSeal = escape.Seals[0];
        var secondSeal = escape.Seals[1];
        var breaking = escape.Seals.FirstOrDefault(seal =>
            seal.InteractingActorId is { } id && id == actor.Id);
        // A seal this actor is already channelling outranks every other step, so the countdown
        // stays visible while they break it.
        if (breaking is not null)
        {
            var remaining = MathF.Max(0, (breaking.CompleteAtTick - state.Tick) * _simulation.Config.FixedDelta);
            return (GameText("Stay beside the seal"), GameFormat("Hold your position for {0:0.0}s to finish breaking it.", remaining));
        }
        if (!mainSeal.IsBroken) return SealObjective(state, mainSeal, "Break the main seal", interact);
        if (MechanismObjective(state, actor, interact) is { } mechanism) return mechanism;
        // When the escape requires the mission, finishing the mechanisms leads straight to the
        // exit and the second seal is never suggested.
        if (escape.RequiresMission) return ExitObjective(state);
        if (!secondSeal.IsBroken)
        {
            var second = SealObjective(state, secondSeal, "Break the second seal", interact);
            // If a backup exit circuit on some floor is still unrestored, its location is added to
            // the detail as an alternative to breaking the second seal.
            if (escape.BackupCircuitFloor is { } circuitFloor &&
                !escape.BackupCircuitRestored &&
                state.House.FuseCircuits.TryGetValue(circuitFloor, out var exitCircuit))
                return (second.Title, GameFormat("{0} Or restore the exit fuse in {1}.",
                    second.Detail, PositionRoom(state, circuitFloor,
                        exitCircuit.Position)));
            return second;
        }
        return (GameText("Watch the exit"), GameText("Listen for the gate to open. Keep the route clear for your team."));
    }

    private (string Title, string Detail) RitualObjective(GameState state, RitualState ritual, ActorState actor,
        string interact)
    {
        if (!ritual.AllRelicsDelivered)
        {
            // The nearest free relic is chosen by floor difference first, then squared planar
            // distance. A relic 20 units away on the actor's floor beats one 2 units away one
            // floor up. Relics already being carried are skipped.
            var next = ritual.Relics
                .Where(relic => !relic.Delivered && relic.CarrierId is null)
                .OrderBy(relic => Math.Abs(relic.Floor - actor.Floor))
                .ThenBy(relic => Vector2.DistanceSquared(relic.Position, actor.Position))
                .FirstOrDefault();
            if (next is not null)
                return (GameFormat("Find the {0}", GameText(RitualRules.RelicName(next.Kind))),
                    GameFormat("{0}. Press {1} to pick it up. {2}/{3} relics at the altar.",
                        PositionRoom(state, next.Floor, next.Position), interact,
                        ritual.DeliveredCount, ritual.Relics.Count));
            // When every undelivered relic is being carried, any unfinished mechanism comes before
            // the cover instruction.
            if (MechanismObjective(state, actor, interact) is { } support) return support;
            return (GameText("Cover the relic carriers"), GameFormat(
                "The remaining relics are being carried. Help the carriers reach the altar in {0}.",
                ObjectiveRoom(state, ritual.AnchorRoomId, ritual.AnchorFloor)));
        }

        if (MechanismObjective(state, actor, interact) is { } mechanism) return mechanism;
        // The active circle is used when set. Otherwise the alternate circle is read with a
        // null-forgiving access, which expects it to exist.
        var active = ritual.ActiveCircle ?? ritual.AlternateCircle!.Value;
        if (ritual.ActiveCircle is null)
            return (GameText("Choose a circle"), GameFormat("Press {0} in either circle to commit the team.\nGallery · {1}\nInner · {2}", interact,
                ObjectiveRoom(state, ritual.PrimaryCircle.RoomId, ritual.PrimaryCircle.Floor),
                ObjectiveRoom(state, active.RoomId, active.Floor)));

        // Held time counts toward the requirement. 600 required ticks with 450 held at 0.05 gives
        // 7.5 seconds, which the text rounds up to 8.
        var outstanding = Math.Max(0, (ritual.HoldoutRequiredTicks - ritual.HoldoutTicks) *
            _simulation.Config.FixedDelta);
        var room = ObjectiveRoom(state, active.RoomId, active.Floor);
        // A contested hold is reported before the actor's own position, so someone inside the
        // circle is told to draw the hunter away.
        if (ritual.HoldoutContested)
            return (GameText("Draw the hunter away"), GameFormat(
                "The hold is paused. Pull the hunter away from the circle in {0}.", room));
        if (RitualRules.InsideHoldout(state, actor))
            return (GameText("Hold the circle"), GameFormat(
                "Stay inside for {0:0}s more.", MathF.Ceiling(outstanding)));
        // This lists every actor that RitualRules.CanBindCircle accepts. With none, the actor is
        // told to enter the circle themselves.
        var hiders = state.Actors.Values.Where(candidate => RitualRules.CanBindCircle(state, candidate))
            .Select(DisplayActorName).ToArray();
        if (hiders.Length == 0)
            return (GameText("Enter the active circle"), GameFormat(
                "{0}. Keep a hider inside for {1:0}s to open the exit.", room, MathF.Ceiling(outstanding)));
        return (GameText("Cover the ritual"), GameFormat("{0} holding the circle in {1} · {2:0}s.",
            string.Join(", ", hiders), room, MathF.Ceiling(outstanding)));
    }

    private static (string Title, string Detail)? MechanismObjective(GameState state, ActorState actor,
        string interact)
    {
        // Returns null when there is no mission or when the complete count equals the mechanism
        // count. Otherwise First needs at least one index that MechanismComplete reports as
        // unfinished.
        if (state.Mission is not { } mission ||
            mission.CompleteMechanisms == mission.Mechanisms.Count) return null;
        // Unfinished mechanisms are ranked the same way as relics: by floor gap first, then by
        // squared distance on the floor.
        var index = Enumerable.Range(0, mission.Mechanisms.Count)
            .Where(index => !mission.MechanismComplete(index))
            .OrderBy(index => Math.Abs(mission.Mechanisms[index].Floor - actor.Floor))
            .ThenBy(index => Vector2.DistanceSquared(
                mission.Mechanisms[index].Position, actor.Position))
            .First();
        var target = mission.Mechanisms[index];
        return (GameFormat("Use the {0}",
                GameText(MissionRules.MechanismName(state.House.Style))),
            GameFormat("{0}. Press {1} to start. {2}/{3} ready.",
                ObjectiveRoom(state, target.RoomId, target.Floor), interact,
                mission.CompleteMechanisms, mission.Mechanisms.Count));
    }

    private static (string Title, string Detail) SealObjective(GameState state, EscapeSeal seal, string title,
        string interact)
    {
        // The hold duration shown is the fixed EscapeRules.ChannelSeconds, not how much of a
        // seal's progress remains.
        return (GameText(title), GameFormat("{0}. Press {1} and stay close for {2:0}s.",
            ObjectiveRoom(state, seal.RoomId, seal.Floor), interact,
            EscapeRules.ChannelSeconds));
    }

    private static (string Title, string Detail) ExitObjective(GameState state)
    {
        // Outbuildings houses use the outdoor hatch wording, which names no room.
        if (state.House.Style != HouseStyle.Outbuildings)
            return (GameText("Run to the exit"),
                GameFormat("Go to {0} and run through the open gate.", ExitRoom(state)));
        return (GameText("Run to the escape hatch"),
            GameText("Cross the grounds and step into the open hatch outside."));
    }

    private static string ExitRoom(GameState state)
    {
        // The escape's exit position is preferred over the ritual's. The room is looked up on
        // floor 0 at one unit toward negative x from that point. "Entrance Gallery" is used when
        // no position or room is found.
        var position = state.Escape?.ExitPosition ?? state.Ritual?.ExitPosition;
        var anchorRoom = position is { } point
            ? HouseGeometry.FindRoom(state.House, 0, point - Vector2.UnitX)
            : null;
        // The floor name is always that of floor 0, whatever room was found.
        return $"{GameText(anchorRoom?.Name ?? "Entrance Gallery")} · {ManorFloorName(0)}";
    }

    private (string Title, string Detail) CapturedObjective(GameState state, ActorState actor,
        string interact)
    {
        var switchHint = GameFormat("Press {0} or {1} to switch teammates.", KeyCap("slot_1"),
            KeyCap("slot_2"));
        // The observatory hint outranks the doll and rescue checks. The teammate switch hint is
        // appended in every branch.
        if (state.ObservatoryCase is { } observatoryCase)
            return (GameText("You were caught"), ObservatoryCaseCapturedHint(state, observatoryCase, actor) +
                " " + switchHint);
        if (state.VoodooDolls.TryGetValue(actor.Id, out var doll))
            return (GameText("Wait for a teammate to catch your doll"), GameFormat(
                "Your doll is in {0}. {1} Press {2} to haunt when ready.", PositionRoom(state, doll.Floor, doll.Position), switchHint, interact));
        // A rescue record marked used means this actor has already been freed once this round.
        if (state.MissionRescues.TryGetValue(actor.Id, out var rescue) && rescue.Used)
            return (GameText("Watch your surviving teammates"), GameFormat(
                "You have used your rescue for this round. {0}", switchHint));
        return (GameText("Wait for a teammate to free you"), GameFormat(
            "A teammate can free you where you were caught. {0}", switchHint));
    }

    private (string Title, string Detail) HunterObjective(GameState state, ActorState actor)
    {
        // A hunter still recovering from a tag sees the countdown, rounded up, before any phase or
        // mode text.
        if (actor.Condition == ActorCondition.RecoveringFromTag)
            return (GameText("The curse is passing to you"), GameFormat(
                "You can hunt again in {0:0}s.", MathF.Ceiling(actor.ConditionTimer)));
        if (state.Phase == RoundPhase.Hiding)
            return (GameText("Wait for the hunt"), GameText("Hiders have a head start. Listen for movement and plan where to search first."));
        if (state.ObservatoryCase is not null)
            return (GameText("Catch the survivors"), GameText("Listen for survivors at stations and stop them from reaching a usable exit."));
        // The hunter checks mirror the hider priorities: observatory, then an unlocked exit, then
        // sealed escape, then the ritual circle, and finally relic tracking.
        if ((state.Escape is { ExitUnlocked: true }) || (state.Ritual is { ExitUnlocked: true }))
            return state.House.Style == HouseStyle.Outbuildings
                ? (GameText("Intercept the hiders at the hatch"), GameText("Find the open hatch outside. Catch survivors before they reach it."))
                : (GameText("Intercept the hiders at the gate"), GameFormat(
                    "Guard the open exit in {0}.", ExitRoom(state)));
        if (state.Escape is not null) return (GameText("Keep the exit sealed"), GameText("Listen for a seal starting to break. Catch the hiders before they open a way out."));
        // Contesting is suggested only once all relics are delivered and a circle is active.
        // Otherwise any ritual falls through to relic tracking.
        if (state.Ritual is { } ritual && ritual.AllRelicsDelivered &&
            ritual.ActiveCircle is not null)
            return (GameText("Contest the circle"), GameText("Find the active circle. Get close with a clear view of it to stop the ritual from advancing."));
        if (state.Ritual is not null) return (GameText("Track the relic carriers"), GameText("Listen for relics knocking as hiders move. Stop them before they hold a circle."));
        return (GameText("Catch a hider"), GameText("Search hiding places and follow sound. A catch passes on the curse."));
    }

    private static string ObjectiveRoom(GameState state, int roomId, int floor)
    {
        // A room found by id is labelled with its own floor, and the floor argument is used only
        // when the layout or room is missing.
        var room = state.House.Layout?.Rooms.FirstOrDefault(room => room.Id == roomId);
        return room is null ? ManorFloorName(floor) : $"{GameText(room.Name)} · {ManorFloorName(room.Floor)}";
    }

    private static string PositionRoom(GameState state, int floor, Vector2 position)
    {
        // The room is found geometrically from the point, and the label uses the floor that was
        // passed in.
        var room = HouseGeometry.FindRoom(state.House, floor, position);
        return room is null ? ManorFloorName(floor) : $"{GameText(room.Name)} · {ManorFloorName(floor)}";
    }
}

/*
 * Builds the game root's whole on-screen interface and refreshes the in-round HUD and context
 * prompts from the simulation state. BuildInterface creates one CanvasLayer and passes it through
 * the builders in a fixed order, so later nodes draw over earlier ones and the title menu covers
 * the HUD. Each update, UpdateGameplayHud works out whether a round is really being played and
 * hands that flag to the individual presenters. UpdateInteractionPrompt fills the single
 * interaction label from a chain of checks where the first match wins, and DoorPrompt composes
 * door actions. The labels and meters created here must exist before any update runs.
 */
using Godot;
using HorrorTag.Core;
using System.Linq;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
	private void BuildInterface()
    {
		// Runs ahead of every builder below, so it has already run before any of them creates its
		// text.
		InitializeGameLanguage();
        // Every builder shares this one layer, and Godot draws its children in the order they were
        // added, so the call order below is also the stacking order.
        CanvasLayer layer = new();
        AddChild(layer);
        BuildGameplayHud(layer);
        BuildDangerCaption(layer);
        BuildLoosePropHud(layer);
        BuildNightVisionHud(layer);
        BuildScreenEffects(layer);
        BuildFlareHud(layer);
        BuildManorHud(layer);
        BuildVisionCover(layer);
        BuildVoodooHud(layer);

        // A full-screen 1280×720 backdrop added after all the HUD builders, so it hides the HUD
        // while visible; UpdateGameplayHud treats its visibility as not playing.
        _menu = new ColorRect
        {
			Color = new Color("090d0e"),
            Position = Vector2.Zero,
            Size = new Vector2(1280, 720)
        };
        layer.AddChild(_menu);
        BuildTitleArtwork();
        BuildTitleMenu();
        BuildOnlineInterface(layer);
        BuildObservatoryDemoLobby(layer);
		BuildMatchmaking(layer);
		BuildFriendsNightInterface(layer);
		BuildParties(layer);
		BuildSettingsInterface(layer);
		BuildDesktopUpdateInterface();
        BuildSensitivityInterface();
		AddQualityControl();
        BuildControlsInterface(layer);
        // BuildEvidenceRoom runs first because its result is an argument to
        // BuildAppearanceInterface.
        BuildAppearanceInterface(layer, BuildEvidenceRoom(layer));
        BuildCasinoInterface(layer);
		BuildCaseMasterySummary();
		BuildExitInterface();
        BuildBenchmarkInterface(layer);
		BuildMatchLoadingInterface();
        BuildIntroSplash(layer);
		// Focus is given to the solo button only if the menu is still visible once every builder
		// has run, so keyboard or controller navigation starts on it.
		if (_menu.Visible)
		{
			_titleSoloButton.GrabFocus();
		}
    }

	/// <summary>
	/// Produces a flat box with the same border width on all four sides and 2-pixel rounded
	/// corners. The border width defaults to 1.
	/// </summary>
	private static StyleBoxFlat HudPanelStyle(Color background, Color border, int borderWidth = 1) =>
		new()
		{
			BgColor = background,
			BorderColor = border,
			BorderWidthLeft = borderWidth,
			BorderWidthTop = borderWidth,
			BorderWidthRight = borderWidth,
			BorderWidthBottom = borderWidth,
			CornerRadiusTopLeft = 2,
			CornerRadiusTopRight = 2,
			CornerRadiusBottomLeft = 2,
			CornerRadiusBottomRight = 2
		};

	/// <summary>
	/// The normal, hover and pressed boxes share 12-pixel horizontal content margins. The focus box
	/// has a transparent fill and a 2-pixel border, and Godot draws a button's focus box over its
	/// state box, so focus shows as an outline on whichever state is active.
	/// </summary>
	private static void StyleMenuButton(Button button)
	{
		StyleBoxFlat MenuButtonStyle(Color background, Color border)
		{
			var style = HudPanelStyle(background, border);
			style.ContentMarginLeft = 12;
			style.ContentMarginRight = 12;
			return style;
		}

		button.AddThemeFontSizeOverride("font_size", 14);
		button.AddThemeColorOverride("font_color", new Color("d6d2bf"));
		button.AddThemeColorOverride("font_hover_color", new Color("fbebc5"));
		button.AddThemeColorOverride("font_pressed_color", new Color("fbebc5"));
		button.AddThemeColorOverride("font_focus_color", new Color("fbebc5"));
		button.AddThemeStyleboxOverride("normal", MenuButtonStyle(new Color("192022"), new Color("394348")));
		button.AddThemeStyleboxOverride("hover", MenuButtonStyle(new Color("252c2a"), new Color("ac9568")));
		button.AddThemeStyleboxOverride("pressed", MenuButtonStyle(new Color("372e21"), new Color("bba579")));
		button.AddThemeStyleboxOverride("focus", HudPanelStyle(Colors.Transparent, new Color("e0c58d"), 2));
	}

    /// <summary>
    /// The null check lets this run before the hunter type button has been built.
    /// </summary>
    private void UpdateRoleText()
    {
        _roleLabel.Text = _playAsHunter ? "Role · Hunter" : "Role · Hider";
        if (_hunterTypeButton != null) UpdateHunterTypeText();
    }

    /// <summary>
    /// A null choice means Random. For example, a hider with no choice gets "AI hunter · Random"
    /// and the fallback description. The tooltip uses the signature name and description when a
    /// hunter is chosen, and otherwise repeats the description text.
    /// </summary>
    private void UpdateHunterTypeText()
    {
        var selected = _soloHunterChoice == null ? null
            : HunterProfile.For(_soloHunterChoice.Value);
        var title = selected?.Title ?? "Random";
        _hunterTypeButton.Text = _playAsHunter ? "Your hunter · " + title : "AI hunter · " + title;
        _hunterDescription.Text = selected?.Description
            ?? "A hunter is chosen when the round begins.";

        if (_soloHunterChoice != null)
        {
            var signature = HunterSignatureRules.For(_soloHunterChoice.Value);
            _hunterTypeButton.TooltipText = signature.Name + ". " + signature.Description;
        }
        else _hunterTypeButton.TooltipText = _hunterDescription.Text;
    }

    /// <summary>
    /// The two buttons are checked separately, so either one may be absent.
    /// </summary>
    private void UpdateHunterOptionsText()
    {
        if (_hunterCountButton != null)
            _hunterCountButton.Text = $"Hunters · {_hunterCount}";
        if (_randomRosterButton != null)
            _randomRosterButton.Text = _randomHunterRoster
                ? "Extra hunters · Random" : "Extra hunters · Variants";
    }

    /// <summary>
    /// Tries the sources in a fixed order and stops at the first that yields text. The order is
    /// priority prompts, credit caches, wall switches, then team checks (hiders: pass recipient,
    /// then hiding spot; other teams: door, then inspectable spot), then the shared fallbacks.
    /// Moving a check changes which prompt wins when several apply at once.
    /// </summary>
    private void UpdateInteractionPrompt(ActorState actor)
    {
        // Clearing here keeps an old prompt from staying on screen once the actor can no longer
        // act.
        if (_simulation == null || !actor.CanAct)
        {
            _interactionLabel.Text = string.Empty;
            return;
        }

        var interact = "[ " + KeyCap("interact") + " ]";
        var state = _simulation.State;
        var priorityPrompt = PriorityInteractionPrompt(state, actor, interact);
        if (priorityPrompt != null)
        {
            _interactionLabel.Text = priorityPrompt;
            return;
        }

        // A null result falls through. An empty string would be shown as-is and stop the chain.
        var creditCachePrompt =
		CreditCacheInteractionPrompt(state, actor, interact);
        if (creditCachePrompt != null)
        {
            _interactionLabel.Text = creditCachePrompt;
            return;
        }

        // This check comes before the team checks, so a reachable wall switch outranks passing
        // items, hiding and searching.
        if (LightSwitchRules.FindWallSwitch(_simulation.State.House, actor)
                is { } switchWall)
        {
            _interactionLabel.Text = LightSwitchPrompt(switchWall, interact);
            return;
        }

        if (actor.Team == Team.Hider)
        {
            var recipient =
		TeamworkRules.FindPassRecipient(state, actor);
            if (recipient != null)
            {
                _interactionLabel.Text = GameFormat("{0} PASS ITEM TO {1}",
                    "[ " + KeyCap("pass_item") + " ]",
                    DisplayActorName(recipient));
                return;
            }
            if (HidingRules.FindEnterableSpot(_simulation.State, actor)
                    is { } hide)
            {
                _interactionLabel.Text = GameFormat(HidingRules.IsBed(hide)
                    ? "{0}  LIE {1}" : "{0}  HIDE {1}", interact,
                    GameText(hide.Label).ToUpperInvariant());
                return;
            }
        }
        else
        {
            if (DoorInteractionRules.FindDoor(_simulation.State, actor)
                    is { } hunterDoor)
            {
                _interactionLabel.Text = DoorPrompt(actor, hunterDoor);
                return;
            }
            if (HidingRules.FindInspectableSpot(_simulation.State, actor)
                    is { } spot)
            {
                _interactionLabel.Text = GameFormat("{0}  SEARCH {1}", interact,
                    GameText(spot.Label).ToUpperInvariant());
                return;
            }
        }

        // Fallbacks for both teams, in order: a door found with a range of 2.8 and false, a
        // service passage while not crouching, the nearest staircase on the actor's floor, and a
        // classic light. MinBy gives null when no staircase connects the floor. Squared distance
        // only ranks the candidates, and the real distance is then compared with 3: a staircase 2
        // units along each axis (≈2.83) qualifies, one 3 along each (≈4.24) does not. The up or
        // down wording depends on whether the actor is on the staircase's lower floor.
        if (DoorInteractionRules.FindDoor(
                _simulation.State, actor, 2.8f, false) is { } door)
            _interactionLabel.Text = DoorPrompt(actor, door);
        else if (!actor.IsCrouching &&
                 HouseGeometry.FindServicePassage(_simulation.State.House, actor)
                     .HasValue)
            _interactionLabel.Text =
                "[ " + KeyCap("crouch") + " ]"
                + "  " + GameText("CROUCH THROUGH");
        else if (_simulation.State.House.Staircases.Values
                .Where(candidate => candidate.Connects(actor.Floor))
                .MinBy(staircase => System.Numerics.Vector2.DistanceSquared(
                    actor.Position, staircase.Position)) is { } nearbyStaircase &&
            System.Numerics.Vector2.Distance(actor.Position,
                nearbyStaircase.Position) is <= 3f)
            _interactionLabel.Text = actor.Floor == nearbyStaircase.LowerFloor
                ? GameText("STAIRS  //  WALK UP")
                : GameText("STAIRS  //  WALK DOWN");
        else
            _interactionLabel.Text =
                LightSwitchRules.FindClassicLight(_simulation.State.House, actor)
                    is { } light
                    ? LightSwitchPrompt(light, interact)
                    : string.Empty;
    }

    /// <summary>
    /// Returns null for nothing to say here, so the caller keeps searching. It returns an empty
    /// string to blank the label and end the chain, which happens during a door or fuse puzzle. The
    /// order is hiding spot, deadbolt, puzzles, voodoo doll, mission, joint work, observatory,
    /// escape or ritual, and then the hider-only checks.
    /// </summary>
    private string PriorityInteractionPrompt(GameState state,
                                             ActorState actor,
                                             string interact)
    {
        // An actor inside a hiding spot sees only the way out. Beds say "CRAWL OUT" instead of
        // "LEAVE". If the spot ID is not in the house, the checks continue.
        if (actor.HiddenSpotId is { } hiddenSpotId
            && state.House.HideSpots.TryGetValue(hiddenSpotId, out var hiddenSpot))
            return GameFormat(HidingRules.IsBed(hiddenSpot)
                ? "HIDDEN {0}  //  {1} CRAWL OUT" : "HIDDEN {0}  //  {1} LEAVE",
                GameText(hiddenSpot.Label).ToUpperInvariant(), interact);
        if (DeadboltRules.FindReleaseDoor(state, actor) != null)
            return interact + "  " + GameText("FORCE THE DEADBOLT");
        if (actor.DoorPuzzleId != null || actor.FusePuzzleFloor != null)
            return string.Empty;
        // A doll counts only when its owner is still in the actor table; otherwise the chain moves
        // on.
        if (VoodooRules.FindReachableDoll(state, actor) is { } doll &&
            state.Actors.TryGetValue(doll.OwnerId, out var dollOwner))
            return GameFormat("{0}  REVIVE {1}", interact,
                DisplayActorName(dollOwner));
        if (MissionInteractionPrompt(state, actor, interact) is { } mission)
            return mission;
        if (CaseJointWorkPrompt(state, actor, interact) is { } jointWork)
            return jointWork;
        if (ObservatoryCaseInteractionPrompt(state, actor, interact) is { } observatory)
            return observatory;
        // The ritual prompt is asked for only when the escape prompt is null.
        if ((EscapeInteractionPrompt(state, actor, interact)
                ?? RitualInteractionPrompt(state, actor, interact)) is { } objective)
            return objective;
        // Everything below applies only to hiders.
        if (actor.Team != Team.Hider)
            return null;

        // The "OPTIONAL JOB" wording appears only in Tag mode, and only while the actor has not
        // restored the floor circuit.
        if (FuseCircuitRules.FindUsable(state, actor) != null)
        {
            return interact + "  " + (state.MatchMode != MatchMode.Tag
                || actor.RestoredFloorCircuit
                ? GameText("OPEN FUSE BOX")
                : GameText("OPEN FUSE BOX · OPTIONAL JOB"));
        }

        if (HauntSealRules.FindPuzzleDoor(state, actor) != null)
            return interact + "  " + GameText("READ THE RUNES");
        // Only the player's own reach counts here; bots are left out (allowNpc: false), so the
        // prompt never offers a prop on behalf of a bot.
        if (LoosePropRules.FindReachable(state, actor,
                allowNpc: false) is not { } prop)
            return null;
        return GameFormat("{0}  PICK UP {1}", interact,
            GameText(LoosePropName(prop.Kind)).ToUpperInvariant());
    }

    /// <summary>
    /// An unrepaired circuit shows a bare status with no key. Otherwise the wording follows
    /// DesiredOn, the wanted state of the light, and a tripped fuse adds a suffix to the action.
    /// </summary>
    private string LightSwitchPrompt(HouseLightState light, string interact)
    {
        var house = _simulation.State.House;
        if (FuseCircuitRules.IsUnrepaired(house, light))
            return GameText("CIRCUIT OFFLINE");

        var result = interact + "  " + GameText(light.DesiredOn
            ? "SWITCH LIGHT OFF" : "SWITCH LIGHT ON");
        return FuseCircuitRules.IsInOutage(house, light)
            ? result + "  ·  " + GameText("FUSE TRIPPED")
            : result;
    }

	/// <summary>
	/// The base action comes from the latch state. Team.Haunted counts as the hunter. Hunters
	/// return right after the slam check, so crack, quiet, brace, lock and barricade options are
	/// for hiders only. For hiders the extra actions are appended in order, and the crack hint
	/// always goes last.
	/// </summary>
	private string DoorPrompt(ActorState actor, DoorState door)
	{
        var state = _simulation.State;
        var isHunter = actor.Team == Team.Haunted;
		var interact = "[ " + KeyCap("interact") + " ]";
        var latch = DoorInteractionRules.LatchState(state, door);
        var action = latch switch
        {
            DoorLatchState.WalledShut => GameText("PASSAGE WALLED SHUT"),
            DoorLatchState.RuneSealed => isHunter
                ? interact + "  " + GameText("DISPEL SEAL")
                : GameText("RUNE SEALED  ·  MOVE CLOSER TO READ"),
            DoorLatchState.Deadbolted => GameText(
                "DEADBOLTED  ·  MOVE CLOSER TO FORCE"),
            DoorLatchState.Barricaded => interact + "  " + GameText(isHunter
                ? "BREAK BARRICADE" : "REMOVE BARRICADE"),
            DoorLatchState.Locked => interact + "  " + GameText(isHunter
                ? "BREAK LOCK" : "UNLOCK DOOR"),
            DoorLatchState.Blocked => GameText("DOORWAY BLOCKED"),
            DoorLatchState.Open => interact + "  " + GameText("CLOSE DOOR"),
            DoorLatchState.Ajar => interact + "  " + GameText("OPEN FULLY"),
            _ => interact + "  " + GameText("OPEN DOOR")
        };
        if (isHunter)
        {
            // Slam is offered only when the door is open, the round is in Hunting, the DoorSlam
            // cooldown is 0 or below (a missing entry counts as 0), and the door found within 6
            // units is this same door.
            if (latch == DoorLatchState.Open &&
                state.Phase == RoundPhase.Hunting &&
                (actor.Cooldowns.GetValueOrDefault(
                    AbilityKind.DoorSlam)) <= 0 &&
                DoorInteractionRules.FindDoor(
                    state, actor, 6f, false) is { } hunterDoor &&
                hunterDoor.Id == door.Id)
                action += "   [ " + KeyCap("slot_3")
                    + " ]  " + GameText("SLAM");
            return action;
        }
		// The crack hint is added only when the crackable door is this door. CrackDoorPrompt
		// starts with a newline, so the hint sits on its own line.
		var crack = DoorInteractionRules.FindCrackableDoor(state, actor) is { } crackable
			&& crackable.Id == door.Id
            ? CrackDoorPrompt(door.IsAjar)
            : string.Empty;
        var caseMode = state.MatchMode == MatchMode.Case;
        // Quiet handling applies only in Case mode while crouching, and only to doors
        // that are open or ajar.
        var quietWork = caseMode && actor.IsCrouching && (latch == DoorLatchState.Open
            || latch == DoorLatchState.Ajar);
		if (quietWork)
		{
            // Holding breath at an ajar door replaces everything with the listen prompt. Slam,
            // brace and tool options are skipped, but the crack hint is kept.
            if (latch == DoorLatchState.Ajar && actor.IsHoldingBreath)
                return interact + "  " + GameText("LISTEN AT THE DOOR") + crack;
            action = latch switch
            {
                DoorLatchState.Open => interact + "  " + GameText("CLOSE QUIETLY"),
                DoorLatchState.Ajar => interact + "  "
                    + GameText("OPEN FULLY, QUIETLY"),
                _ => interact + "  " + GameText("OPEN QUIETLY")
            };
            if (latch == DoorLatchState.Ajar)
                action += GameFormat("   [ {0} ] WITH {1}  LISTEN",
                    KeyCap("hold_breath"), interact);
		}
        // This is appended whether or not the quiet wording was used.
        if (DoorInteractionRules.FindSlamDoor(state, actor)
                is { } slammable && slammable.Id == door.Id)
            action += "   [ " + KeyCap("slam_door")
                + " ]  " + GameText("SLAM");
        // Bracing is offered only on an ajar door, and only when the brace target is this door.
        if (latch == DoorLatchState.Ajar
            && TeamworkRules.FindBraceDoor(state, actor) is { } jammable
            && jammable.Id == door.Id)
            action += "   [ " + KeyCap("brace_door")
                + " ]  " + GameText("BRACE");
		// Locking and barricading need an open or ajar door and at least one of the tool. A
		// missing tool entry counts as zero.
		if (latch == DoorLatchState.Open || latch == DoorLatchState.Ajar)
		{
			if (actor.Tools.GetValueOrDefault(ToolKind.DoorLock) > 0)
				action += "   [ " + KeyCap("slot_1")
					+ " ]  " + GameText("LOCK");
			if (actor.Tools.GetValueOrDefault(ToolKind.Barricade) > 0)
				action += "   [ " + KeyCap("slot_2")
					+ " ]  " + GameText("BARRICADE");
		}
		return action + crack;
	}

    /// <summary>
    /// On a controller the hint names a two-button hold; otherwise it names the single crack key.
    /// The wording depends on whether the door is already ajar.
    /// </summary>
    private string CrackDoorPrompt(bool ajar)
    {
        var reference = _usingController
            ? GameFormat("Hold {0} + {1}",
                KeyCap("show_reference"),
                KeyCap("flashlight"))
            : KeyCap("crack_door");
        return "\n[ " + reference + " ]  "
            + GameText(ajar ? "EASE SHUT" : "CRACK DOOR");
    }

    /// <summary>
    /// Positions assume the 1280×720 layout used by the menu backdrop. The stamina bar, action
    /// feedback, control reference and reveal cue start hidden, and UpdateGameplayHud decides when
    /// they show.
    /// </summary>
    private void BuildGameplayHud(CanvasLayer layer)
    {
        BuildEscapeHud(layer);
        BuildHunterRadar(layer);
        BuildExplorationMap(layer);

        // A 108×3 strip near the bottom-left. Its 0–100 range matches the stamina value written to
        // it each update.
        _staminaBar = CreateMeter(layer, new Vector2(26, 689), new Vector2(108, 3),
            new Color("b4b29a"), new Color(0.08f, 0.1f, 0.08f, 0.68f));
        _staminaBar.Hide();

        _interactionLabel = CreateHudLabel(layer, new Vector2(390, 610),
            new Vector2(500, 26), 14, new Color("e2d2a7"));
        _interactionLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _actionFeedback = CreateHudLabel(layer, new Vector2(370, 580),
            new Vector2(540, 24), 13, new Color("c8b68c"));
        _actionFeedback.HorizontalAlignment = HorizontalAlignment.Center;
        _actionFeedback.Hide();

        _controlReference = CreateHudLabel(layer, new Vector2(26, 605),
            new Vector2(858, 70), 13, new Color("ddd6c4"));
        _controlReference.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Growing from the bottom edge makes extra wrapped lines push the text upward, so it does
        // not run off the bottom of the screen.
        _controlReference.GrowVertical = Control.GrowDirection.Begin;
        _controlReference.Hide();
        BuildObjectiveGuide(layer);
        BuildTeamPingHud(layer);
        BuildCaseJointWorkHud(layer);

        _revealCue = CreateHudLabel(layer, new Vector2(440, 374),
            new Vector2(400, 27), 15, new Color("e3cf9d"));
        _revealCue.HorizontalAlignment = HorizontalAlignment.Center;
        _revealCue.Hide();

        // The 32×32 box puts its centre at (640, 356).
        var reticle = CreateHudLabel(layer, new Vector2(624, 340), new Vector2(32, 32),
            12, new Color(0.8f, 0.78f, 0.68f, 0.62f));
        reticle.Text = "·";
        reticle.HorizontalAlignment = HorizontalAlignment.Center;
        reticle.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// The vignette has alpha 0 at the screen centre and full alpha in the corners. Centered
    /// coordinates run from −1 to 1, so a corner's length (≈1.414) is past 1.39. At the middle of
    /// an edge (length 1), t ≈ 0.53 and smoothstep gives ≈ 0.55. The pulse scales alpha by 1 ±
    /// pulse_amount at 2.1 radians per second. Both uniforms default to 0, so nothing shows until
    /// they are set on _vignetteMaterial.
    /// </summary>
    private void BuildScreenEffects(CanvasLayer layer)
    {
        var shader = new Shader
        {
            Code = """
                shader_type canvas_item;
                uniform float intensity : hint_range(0.0, 1.0) = 0.0;
                uniform float pulse_amount : hint_range(0.0, 0.05) = 0.0;
                void fragment() {
                    vec2 centered = UV * 2.0 - 1.0;
                    float edge = smoothstep(0.56, 1.39, length(centered));
                    float pulse = 1.0 + sin(TIME * 2.1) * pulse_amount;
                    COLOR = vec4(0.035, 0.012, 0.016, edge * intensity * pulse);
                }
                """ };
        _vignetteMaterial = new ShaderMaterial { Shader = shader };
        // The shader writes COLOR itself, so the white fill has no visible effect. Ignoring the
        // mouse keeps the overlay from taking clicks.
        var rect = new ColorRect { Position = Vector2.Zero, Size = new Vector2(1280, 720),
            Color = Colors.White, MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = _vignetteMaterial };
        layer.AddChild(rect);
    }

    /// <summary>
    /// The label's base size and colour are stored in _hudText under the label before the
    /// preferences are applied, and ignoring the mouse keeps HUD text from taking input.
    /// </summary>
    private Label CreateHudLabel(Node layer, Vector2 position, Vector2 size,
		int fontSize, Color color)
    {
        var label = new Label { Position = position, Size = size,
            MouseFilter = Control.MouseFilterEnum.Ignore };
		_hudText[label] = (fontSize, color);
		ApplyHudTextPreferences(label, fontSize, color);
        layer.AddChild(label);
        return label;
    }

	private static TextureProgressBar CreateMeter(CanvasLayer layer, Vector2 position,
		Vector2 size, Color fill, Color background)
    {
        // A 1×1 gradient whose two stops are the same colour acts as a solid fill, and
        // NinePatchStretch stretches it to the meter's size.
        static GradientTexture2D Solid(Color color)
        {
            return new GradientTexture2D
            {
                Width = 1,
                Height = 1,
                Gradient = new Gradient { Colors = new[] { color, color } }
            };
        }
        // The meter starts full at 100 out of 100.
        TextureProgressBar meter = new()
        {
            Position = position,
            Size = size,
            MinValue = 0,
			MaxValue = 100,
			Value = 100,
            TextureUnder = Solid(background),
            TextureProgress = Solid(fill),
            NinePatchStretch = true,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        layer.AddChild(meter);
        return meter;
    }

    /// <summary>
    /// "playing" means no menu, session panel or ritual intro is showing and the phase is Hiding or
    /// Hunting. inRound also needs the player not to be spectating, and most presenters get that
    /// flag.
    /// </summary>
    private void UpdateGameplayHud(ActorState local, bool spectating)
    {
        var state = _simulation.State;
        var playing = !_menu.Visible && !_sessionPanel.Visible
            && !RitualIntroActive
            && state.Phase is RoundPhase.Hiding or RoundPhase.Hunting;
        var inRound = playing && !spectating;
        UpdateDangerCaption(inRound);
        PresentTeamPingHud(state, local, inRound);
        PresentCaseJointWork(state, local, inRound);
        // The reference key counts only in a round. Holding it hides the loose-prop HUD and shows
        // the control reference instead.
        var reference = inRound && Input.IsActionPressed("show_reference");
        UpdateLoosePropHud(state, local, inRound && !reference);
        // Shown only to hiders below 98. At 97.5 it appears, and at 98 or above it hides.
        _staminaBar.Visible = inRound && local.Team == Team.Hider && local.Stamina < 98;
        _staminaBar.Value = local.Stamina;
		// Stays visible until the deadline set by ShowActionFeedback passes.
		_actionFeedback.Visible = inRound && Time.GetTicksMsec() < _actionFeedbackUntil;
        _controlReference.Visible = reference;
        UpdateRevealCue(local, inRound && state.Phase == RoundPhase.Hunting);
        UpdateExplorationMap(state, local, inRound);
        if (reference)
        {
			// Only a controller in Case mode gets the fixed controller layout. Every other
			// combination uses LegacyControlReference.
			if (_usingController && state.MatchMode == MatchMode.Case)
			{
				_controlReference.Text = GameFormat(
					"Left stick move   Right stick look   {0} interact   {1} crouch   {2} jump\n"
					+ "{3} sprint   {4} flashlight   {5} hold breath\n{6} map   {7} flare   Start menu",
					KeyCap("interact"),
					KeyCap("crouch"), KeyCap("jump"),
					KeyCap("sprint"),
					KeyCap("flashlight"),
					KeyCap("hold_breath"),
					KeyCap("exploration_map"),
					KeyCap("throw_flare"));
			}
			else
			{
				_controlReference.Text = LegacyControlReference(local);
			}
            // Bot-order help is added only for a hider in Case mode when at least one hider bot
            // exists.
            var isHiderCoordinator = state.MatchMode == MatchMode.Case
                && local.Team == Team.Hider;
            if (isHiderCoordinator && state.Actors.Values.Any(actor =>
                actor.IsBot && actor.Team == Team.Hider))
                _controlReference.Text += "\n" + BotOrderHelp();
            if (CanOpenTeamPingWheel(state, local))
                _controlReference.Text += "\n" + GameFormat(
                    "{0} Team pings", KeyCap(TeamPingWheelAction));
        }
        // Hunters see no prompt while captured or during the Hiding phase.
        if (!inRound || (local.Team == Team.Haunted && (local.Condition == ActorCondition.Captured
              || state.Phase == RoundPhase.Hiding)))
            _interactionLabel.Text = string.Empty;
        else UpdateInteractionPrompt(local);
        UpdateHunterRadar(state, local, inRound);
        UpdateManorHud(local, reference);
		// The escape and ritual HUDs appear only when there is no mission.
		UpdateEscapePresentation(state, local, inRound && state.Mission == null);
		UpdateRitualHud(state, local, inRound && state.Mission == null);
		// The reference flag here uses playing rather than inRound, so a spectator who holds the
		// key still gets the guide.
		PresentObjectiveGuide(state, local, playing
			&& Input.IsActionPressed("show_reference"),
			inRound && (state.Mission != null || state.ObservatoryCase != null));
        // These two run on every update, whether or not a round is in progress.
        ShowSoloRoundResults(state);
        PresentObservatoryCaseDebrief(state);
    }

    /// <summary>
    /// Each call replaces the text and restarts the 2000 ms window that UpdateGameplayHud checks.
    /// The text passes through ProtectCaseClipFeedback before GameText.
    /// </summary>
    private void ShowActionFeedback(string text)
    {
        _actionFeedback.Text = GameText(ProtectCaseClipFeedback(text));
		_actionFeedbackUntil = Time.GetTicksMsec() + 2000;
    }
}

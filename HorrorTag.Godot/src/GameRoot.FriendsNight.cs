/*
 * Builds the Friends Night private-room menu and the online results controls, and wires their
 * pickers to send host messages only while the current snapshot is in an allowed phase, tagging
 * each message with that snapshot's round generation. It also turns a finished GameState into a
 * one-line recap for the clipboard, and mirrors status text to every online panel that shows it.
 * The rest drives hanging-chain props: BuildHangingChains fills _chainVisuals per house,
 * ObserveChainIncident restarts a chain's swing from a world incident, and UpdateHangingChains
 * plays that swing out each frame. ConfirmHunterCapture accepts a capture incident for a hunter
 * rig only if it is recent and still matches the world state.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Updates;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private void BuildFriendsNightInterface(CanvasLayer layer)
    {
        _friendsNightPanel = new ColorRect { Color = new Color("#0c1113"), Size = new Vector2(1280, 720), Visible = false };
        layer.AddChild(_friendsNightPanel);
        StyleMenuHeading(OnlineText(_friendsNightPanel, "Friends Night", new Vector2(90, 70), new Vector2(940, 70), 44));
        OnlineButton(_friendsNightPanel, "BACK", new Vector2(1050, 78), new Vector2(140, 42), CloseFriendsNight);
        OnlineText(_friendsNightPanel, "Private co-op · Up to 8 players", new Vector2(90, 143), new Vector2(1040, 24), 18);
        AddMenuRule(_friendsNightPanel, new Vector2(90, 190), new Vector2(1100, 1));
        OnlineText(_friendsNightPanel, "YOUR NAME", new Vector2(90, 223), new Vector2(200, 28), 16);
        _friendsName = new LineEdit { Position = new Vector2(90, 256), Size = new Vector2(324, 46), MaxLength = 32 };
        _friendsNightPanel.AddChild(_friendsName);
        OnlineText(_friendsNightPanel, "LOCATION", new Vector2(433, 223), new Vector2(200, 28), 16);
        _friendsMap = CreateMapSelector(_friendsNightPanel, new Vector2(433, 256), new Vector2(358, 46));
        OnlineText(_friendsNightPanel, "DIFFICULTY", new Vector2(810, 223), new Vector2(200, 28), 16);
        _friendsDifficulty = new OptionButton
        {
            Position = new Vector2(810, 256),
            Size = new Vector2(300, 46),
            TooltipText = MapDifficultyHint
        };
        StyleMenuButton(_friendsDifficulty);
        foreach (AiDifficulty difficulty in Enum.GetValues<AiDifficulty>())
            _friendsDifficulty.AddItem(difficulty.ToString(), (byte)difficulty);
        // Item ids are the enum's byte values, so GetItemIndex maps the Normal id to its row; both
        // the daily lock and the restore below use that row.
        int normal = _friendsDifficulty.GetItemIndex((int)AiDifficulty.Normal);
        // Captured by the toggle handler so the player's own choice can be put back when the daily
        // challenge is turned off.
        int regularDifficulty = normal;
        _friendsDifficulty.Select(normal);
        _friendsNightPanel.AddChild(_friendsDifficulty);
        _dailyChallenge = new CheckButton
        {
            Position = new Vector2(433, 306),
            Size = new Vector2(358, 34),
            Text = "Daily challenge",
            TooltipText = "Play a shared map on Normal. The challenge changes at midnight UTC."
        };
        // On enable the current row is saved before Normal is forced; on disable the saved row
        // returns, and the map and difficulty pickers stay locked while the challenge is active.
        _dailyChallenge.Toggled += active =>
        {
            if (active)
                regularDifficulty = _friendsDifficulty.Selected;
            _friendsDifficulty.Select(active ? normal : regularDifficulty);
            _friendsDifficulty.Disabled = _friendsMap.Disabled = active;
        };
        _friendsNightPanel.AddChild(_dailyChallenge);
        AddFriendsMode(MatchMode.Ritual, 90, "Ritual", "Bring the relics to the altar and defend the circle.");
        AddFriendsMode(MatchMode.Escape, 460, "Escape", "Break the seal and restore a route out before the hunter catches your team.");
        Button caseButton = AddFriendsMode(MatchMode.Case, 830, "Case", "Investigate the selected location and find one of two ways out.");
        // A second handler on the same toggle, so Case can't be hosted while the daily challenge
        // is on.
        _dailyChallenge.Toggled += active => caseButton.Disabled = active;
        caseButton.TooltipText = "Host a private Case on the selected map. Turn off Daily challenge to select it.";
        AddMenuRule(_friendsNightPanel, new Vector2(90, 570), new Vector2(1100, 1));
        OnlineButton(_friendsNightPanel, "HOST TAG MINIGAME", new Vector2(90, 590), new Vector2(230, 41), async () => await CreateFriendsNightRoom(MatchMode.Tag));
        OnlineText(_friendsNightPanel, "Catch a friend to pass the curse. Survive until dawn.", new Vector2(342, 600), new Vector2(565, 32), 16);
        OnlineButton(_friendsNightPanel, "PERSISTENT PARTY", new Vector2(936, 590), new Vector2(254, 41), OpenPartyPanel);
        _friendsStatus = OnlineText(_friendsNightPanel, string.Empty, new Vector2(90, 643), new Vector2(1100, 58), 17);
    }

    private Button AddFriendsMode(MatchMode mode, float x, string title, string description)
    {
        Panel panel = new() { Position = new Vector2(x, 344), Size = new Vector2(360, 205) };
        panel.AddThemeStyleboxOverride("panel", HudPanelStyle(new Color("#111719"), new Color("#645844"), 1));
        _friendsNightPanel.AddChild(panel);
        StyleMenuHeading(OnlineText(panel, title, new Vector2(24, 19), new Vector2(320, 49), 27));
        OnlineText(panel, description, new Vector2(24, 70), new Vector2(320, 62), 17);
        // The lambda captures this call's mode, so each card hosts its own MatchMode.
        Button host = OnlineButton(panel, $"HOST {title.ToUpperInvariant()}", new Vector2(24, 137), new Vector2(320, 48), async () => await CreateFriendsNightRoom(mode));
        StylePrimaryButton(host);
        return host;
    }

    private void OpenFriendsNight()
    {
        // Pre-fills the name from the online menu's name field each time the panel opens.
        _friendsName.Text = _onlineName.Text;
        _friendsStatus.Text = string.Empty;
        HideTitleForOverlay();
        _friendsNightPanel.Show();
        _friendsName.GrabFocus();
    }

    private void CloseFriendsNight()
    {
        // Closing is ignored while an online operation is running, so the panel can't be dismissed
        // mid-request.
        if (_onlineBusy)
            return;
        _friendsNightPanel.Hide();
        RestoreTitleAfterOverlay();
    }

    private async Task CreateFriendsNightRoom(MatchMode mode, CaseChallenge? challenge = null)
    {
        await RunOnlineUi("Opening your private room…", () => CreateFriendsSessionAsync(challenge, mode));
    }

    private void BuildOnlineResultsActions()
    {
        // Only the host sends a rematch, and only from a finished round; the snapshot is read once
        // so the phase check and the generation sent come from the same state.
        _playAgain = OnlineButton(_sessionPanel, "PLAY AGAIN", new Vector2(40, 510), new Vector2(720, 48), () =>
        {
            GameState? snapshot = _onlineCurrentSnapshot;
            if (_isOnlineHost && snapshot is { Phase: RoundPhase.HidersWon or RoundPhase.HauntedWon })
                _onlineClient?.Send(new PlayAgainMessage(snapshot.RoundGeneration));
        });
        StylePrimaryButton(_playAgain);
        _playAgain.Hide();
        _copyRoundRecap = OnlineButton(_sessionPanel, "COPY ROUND RECAP", new Vector2(290, 451), new Vector2(234, 44), CopyRoundRecap);
        _copyRoundRecap.Hide();
        _saveRoundRecap = OnlineButton(_sessionPanel, "SAVE RECAP IMAGE", new Vector2(40, 451), new Vector2(234, 44), SaveRoundRecap);
        _saveRoundRecap.Hide();

        BuildRoundModifierPicker();

        _rematchMapVote = new OptionButton { Position = new Vector2(340, 447), Size = new Vector2(420, 40), Visible = false, FitToLongestItem = false, TooltipText = "Rematch map vote" };
        StyleMenuButton(_rematchMapVote);
        // The prompt row uses int.MaxValue as its id, which lies outside the byte range used by
        // the HouseStyle ids added next.
        _rematchMapVote.AddItem("VOTE FOR THE NEXT MAP", int.MaxValue);
        foreach (HouseStyle style in Enum.GetValues<HouseStyle>())
            _rematchMapVote.AddItem(MapName(style), (byte)style);
        _rematchMapVote.ItemSelected += OnRematchMapVoteSelected;
        _sessionPanel.AddChild(_rematchMapVote);

        _mapVoteSummary = OnlineText(_sessionPanel, "", new Vector2(340, 488), new Vector2(420, 24), 14);
        _mapVoteSummary.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _mapVoteSummary.Hide();
    }

    private void BuildRoundModifierPicker()
    {
        _roundModifierPicker = new OptionButton
        {
            Position = new Vector2(40, 447),
            Size = new Vector2(280, 40),
            Visible = false
        };
        StyleMenuButton(_roundModifierPicker);
        foreach (RoundModifier modifier in Enum.GetValues<RoundModifier>())
        {
            _roundModifierPicker.AddItem(RoundModifiers.Title(modifier), (byte)modifier);
            // The tooltip is set at the popup row numbered by the modifier's byte value, which
            // matches the row just added only while the enum values run 0, 1, 2… in order.
            _roundModifierPicker.GetPopup().SetItemTooltip((byte)modifier, RoundModifiers.Description(modifier));
        }
        _roundModifierPicker.ItemSelected += index =>
        {
            // Modifier changes are sent only by the host during the Waiting phase; clearing
            // _roundCommandFeedback drops any message left from an earlier command.
            if (_isOnlineHost && _onlineCurrentSnapshot is { Phase: RoundPhase.Waiting } state)
            {
                _roundCommandFeedback = string.Empty;
                // The selected row index is turned back into the enum through the item id, not
                // used directly.
                RoundModifier selected = (RoundModifier)(byte)_roundModifierPicker.GetItemId((int)index);
                _onlineClient?.Send(new SelectRoundModifierMessage(state.RoundGeneration, selected));
            }
        };
        _sessionPanel.AddChild(_roundModifierPicker);
    }

    private void BuildStartingHunterPicker()
    {
        _startingHunterPicker = new OptionButton { Position = new Vector2(288, 370), Size = new Vector2(250, 41), Visible = false, TooltipText = "Starting hunter" };
        StyleMenuButton(_startingHunterPicker);
        AddHunterChoices(_startingHunterPicker);
        _startingHunterPicker.ItemSelected += _ =>
        {
            // Only the player chosen as starting hunter may pick an archetype, and only before the
            // round starts.
            if (_startingHunterId != _localActorId || _onlineCurrentSnapshot is not { Phase: RoundPhase.Waiting } state)
                return;
            _onlineClient?.Send(new SelectStartingHunterMessage(state.RoundGeneration, HunterChoice(_startingHunterPicker)));
            _rosterPollTime = 0;
        };
        _sessionPanel.AddChild(_startingHunterPicker);
    }

    private void RefreshStartingHunter(OnlineRoster roster)
    {
        // Feedback is cleared only when the roster reports a different hunter or archetype than
        // the one held locally.
        if (_startingHunterId != roster.StartingHunterId || _startingHunterChoice != roster.StartingHunterChoice)
            _roundCommandFeedback = string.Empty;
        _startingHunterId = roster.StartingHunterId;
        _startingHunterChoice = roster.StartingHunterChoice;
        // If the hunter id is not in the roster, the name stays null and the hint falls back to
        // generic text.
        OnlinePlayer? startingHunter = roster.Players.FirstOrDefault(player => player.Id == roster.StartingHunterId);
        _startingHunterName = startingHunter is null ? null : DisplayPlayerName(startingHunter.Id, startingHunter.DisplayName);
        // With no archetype chosen, the picker shows the RandomChoiceId row.
        _startingHunterPicker.Select(_startingHunterPicker.GetItemIndex(_startingHunterChoice is { } selected ? (byte)selected : RandomChoiceId));
    }

    /// <summary>
    /// No hunter yet gives a lobby hint; a chosen archetype names it; otherwise the hunter themself
    /// is prompted to pick, and everyone else is told it will be random.
    /// </summary>
    private string StartingHunterHint()
        => !_startingHunterId.HasValue
            ? (_onlineClient?.Ticket.Lobby.PlayerHunter == true ? "The host chooses a player hunter." : "The host starts the round.")
            : _startingHunterChoice is { } choice
            ? GameFormat("{0} will play as {1}.", _startingHunterName ?? GameText("The starting hunter"), GameText(HunterProfile.For(choice).Title))
            : _startingHunterId == _localActorId
                ? "You are the hunter. Pick an archetype or keep Random."
                : GameFormat("{0} will play as a random hunter.", _startingHunterName ?? GameText("The starting hunter"));

    private void ClearStartingHunter()
    {
        _startingHunterId = null;
        _startingHunterChoice = null;
        _startingHunterName = null;
        _startingHunterPicker.Hide();
        // Resets the picker to its first row so a later round doesn't start from the old choice.
        _startingHunterPicker.Select(0);
    }

    private void CopyRoundRecap()
    {
        GameState? state = _onlineCurrentSnapshot;
        // Recaps exist only for finished rounds.
        if (state is not { Phase: RoundPhase.HidersWon or RoundPhase.HauntedWon })
            return;
        DisplayServer.ClipboardSet($"{RoundRecapDescription(state)}\nhttps://game.example/");
        // Stores a time 1.6 s ahead; until then _recapCopiedUntil marks the recap as just copied.
        _recapCopiedUntil = Time.GetTicksMsec() + 1600;
    }

    private string RoundRecapDescription(GameState state)
    {
        // Arms are tried in order: a Case with its data first, then any Escape or Ritual with a
        // Mission, before the Escape or Ritual state arms; anything left, including a Case without
        // ObservatoryCase, falls to the Tag line.
        return state.MatchMode switch
        {
            MatchMode.Case when state.ObservatoryCase is { } @case => ObservatoryCaseRecap(state, @case),
            MatchMode.Escape or MatchMode.Ritual when state.Mission is not null => MissionRecap(state),
            MatchMode.Escape when state.Escape is { } escape => EscapeRoundRecap(state, escape),
            MatchMode.Ritual when state.Ritual is { } ritual =>
                state.Phase != RoundPhase.HidersWon
                    ? $"We got {ritual.Relics.Count(relic => relic.Delivered)}/{ritual.Relics.Count} relics to the circle before dawn in {MapName(state.House.Style)}."
                    : $"We finished the ritual and escaped {MapName(state.House.Style)} with {Math.Max(0, (int)state.PhaseTimeRemaining)}s left.",
            _ => $"We played Tag in No Dawn at Blackwood. Our longest hide was {state.Actors.Values.Where(actor => !actor.IsBot).Select(actor => actor.LongestHideTicks / (_simulation?.Config.TickRate ?? 20)).DefaultIfEmpty(0).Max()}s."
        };
    }

    private string MissionRecap(GameState state)
    {
        // Only human hiders who escaped are listed.
        string[] escaped = state.Actors.Values.Where(actor => actor.Team == Team.Hider && !actor.IsBot && actor.Condition == ActorCondition.Escaped).Select(DisplayActorName).ToArray();
        // Rescues are listed only if used and only for actors still present in the state, so the
        // indexer below can't miss.
        string[] rescued = state.MissionRescues.Where(entry => entry.Value.Used && state.Actors.ContainsKey(entry.Key)).Select(entry => DisplayActorName(state.Actors[entry.Key])).ToArray();
        string escapedText = escaped.Length > 0 ? "Escaped: " + string.Join(", ", escaped) + "." : "No players escaped.";
        string rescuedText = rescued.Length > 0 ? " Rescued: " + string.Join(", ", rescued) + "." : string.Empty;
        return MatchModeName(state.MatchMode, state.House.Style) + ". " + escapedText + rescuedText;
    }

    private static string EscapeRoundRecap(GameState state, EscapeState escape)
    {
        // Mission-based escapes report mechanisms instead of seals.
        if (escape.RequiresMission && state.Mission is { } mission)
            return state.Phase != RoundPhase.HidersWon
                ? $"We activated {mission.CompleteMechanisms}/{mission.Mechanisms.Count} mechanisms in {MapName(state.House.Style)}."
                : $"We broke the seal and escaped {MapName(state.House.Style)} with {Math.Max(0, (int)state.PhaseTimeRemaining)}s to spare.";
        int sealsBroken = escape.Seals.Count(seal => seal.IsBroken);
        if (state.Phase == RoundPhase.HidersWon)
        {
            // A win with exactly two broken seals reads "both seals"; any other count is taken to
            // mean the main seal plus backup power.
            string requirement = sealsBroken == 2 ? "broke both seals" : "broke the main seal and restored backup power";
            return $"We {requirement} and escaped {MapName(state.House.Style)} with {Math.Max(0, (int)state.PhaseTimeRemaining)}s to spare.";
        }
        // The power note appears only when the map has a backup circuit, e.g. ", backup power
        // still cut".
        string power = escape.BackupCircuitFloor.HasValue ? escape.BackupCircuitRestored ? ", backup power restored" : ", backup power still cut" : string.Empty;
        return $"{MapName(state.House.Style)} kept us inside until dawn ({sealsBroken}/{2} seals broken{power}).";
    }

    /// <summary>
    /// Every status label gets the text, so the message shows on whichever online panel is open;
    /// the demo and archive labels are updated only while visible.
    /// </summary>
    private void SetOnlineStatus(string text)
    {
        string translated = GameText(text);
        _onlineStatus.Text = translated;
        _friendsStatus.Text = translated;
        if (_demoLobbyPanel is { Visible: true })
            _demoStatus.Text = GameText(text);
        if (_evidenceRoom.Visible)
            _archiveStatus.Text = translated;
    }

    private void BuildHangingChains(HouseState house)
    {
        // Old chain visuals are dropped first, so incidents for a previous house find nothing.
        _chainVisuals.Clear();
        HangingChainSite[] sites = HangingChainRules.FindSites(house);
        if (sites.Length == 0)
            return;

        StandardMaterial3D ironMaterial = MakeMaterial(new Color("#714d3b"), 0, null, 1, 0.67F, 0.76F);
        BoxMesh mount = new() { Size = new Vector3(0.21F, 0.07F, 0.08F) };
        TorusMesh link = new() { InnerRadius = 0.032F, OuterRadius = 0.11F, Rings = 16, RingSegments = 8 };
        const float mountHeight = 3.43F;
        foreach (HangingChainSite site in sites)
        {
            // Site positions are 2D, so Y becomes the world Z, and height is the floor base plus a
            // fixed mount offset.
            Vector3 mountPosition = new(site.Position.X, site.Floor * FloorHeight + mountHeight, site.Position.Y);
            AddPrimitive(_houseRoot, mount, mountPosition, ironMaterial, name: "ChainMount");
            Node3D pivot = new() { Name = "HangingChain", Position = mountPosition - Vector3.Up * 0.029F };
            _houseRoot.AddChild(pivot);
            const int linkCount = 16;
            Node3D[] links = new Node3D[linkCount];
            Node3D parent = pivot;
            for (int index = 0; index < links.Length; index++)
            {
                // Each anchor hangs 0.129 below its parent, and the anchors nest, so rotating one
                // bends every link beneath it.
                Node3D anchor = new() { Position = new Vector3(0, -0.029F - 0.1F, 0) };
                parent.AddChild(anchor);
                // Each link turns a further quarter turn about Y (index × π/2), so neighbouring
                // links sit at right angles; Z is stretched 1.6× to lengthen the ring.
                AddPrimitive(anchor, link, Vector3.Up * 0.06F, ironMaterial,
                    scale: new Vector3(1, 1, 1.6F), rotation: new Vector3(Mathf.Pi / 2, index * Mathf.Pi / 2F, 0));
                links[index] = anchor;
                parent = anchor;
            }
            // Keyed by site, so ObserveChainIncident can find the chain by floor and position.
            _chainVisuals.Add(site, new HangingChainVisual(pivot, links));
        }
    }

    private void ObserveChainIncident(WorldIncident incident)
    {
        // Only incidents with a floor whose floor and position match a built chain exactly restart
        // a swing.
        if (incident.Floor is not int floor || !_chainVisuals.TryGetValue(new HangingChainSite(floor, incident.Position), out HangingChainVisual? visual))
            return;
        visual.SwingAge = 0;
        // Tick parity picks the swing direction: even ticks swing one way, odd the other.
        visual.Direction = incident.Tick % 2 == 0 ? 1 : -1;
    }

    private void UpdateHangingChains(float delta)
    {
        foreach (HangingChainVisual chain in _chainVisuals.Values)
        {
            // Chains older than 2.8 s are left in their last pose and skipped.
            if (chain.SwingAge > 2.8F)
                continue;
            chain.SwingAge += delta;
            float age = chain.SwingAge;
            // Amplitude decays as exp(−2.1·age): 1 at 0 s, about 0.12 at 1 s, and about 0.003 by
            // 2.8 s. Since sin(0) is 0, each swing starts from rest.
            float amplitude = age > 2.8F ? 0 : MathF.Exp(-age * 2.1F) * chain.Direction;
            chain.Pivot.Rotation = new Vector3(MathF.Sin(age * 10.7F) * amplitude * 0.13F, 0, MathF.Sin(age * 9.3F) * amplitude * 0.24F);
            for (int index = 0; index < chain.Links.Length; index++)
                chain.Links[index].Rotation = new Vector3(0, 0, MathF.Sin(age * 13.4F - index * 0.35F) * amplitude * 0.045F);
        }
    }

    /// <summary>
    /// Seconds after a capture incident during which the capture pose may still begin; archetypes
    /// not listed use 0.98 s.
    /// </summary>
    private static float CapturePoseSeconds(HunterArchetype archetype) => archetype switch
    {
        HunterArchetype.Caretaker => 0.77F,
        HunterArchetype.Poltergeist => 0.625F,
        HunterArchetype.Wraith => 0.64F,
        HunterArchetype.PorcelainDoll => 0.69F,
        _ => 0.98F
    };

    private void ConfirmHunterCapture(WorldIncident incident, ActorState hunter, HunterAnimationRig rig)
    {
        GameState state = _simulation.State;
        // Both ticks are cast to long before subtracting so an incident newer than the state gives
        // a negative elapsed time, which the check below rejects.
        float elapsed = ((long)state.Tick - (long)incident.Tick) * _simulation.Config.FixedDelta;
        // The incident is accepted only if it is newer than the rig's last capture, still inside
        // the pose window, on the hunter's floor from the same archetype, and names a hider who is
        // currently captured on that floor.
        if (incident.Tick <= rig.LastCaptureTick || elapsed < 0 || elapsed >= CapturePoseSeconds(hunter.HunterArchetype)
            || incident.Floor != hunter.Floor || incident.SourceHunterArchetype != hunter.HunterArchetype
            || incident.TargetActorId is not { } targetId || !state.Actors.TryGetValue(targetId, out ActorState? target)
            || target.Team != Team.Hider || target.Condition != ActorCondition.Captured || target.Floor != hunter.Floor)
            return;

        // Recording the tick makes a repeated or older incident fail the first check above.
        rig.LastCaptureTick = incident.Tick;
        rig.Capture = new HunterCapture(incident.Tick, hunter.Floor, incident.Position, float.NegativeInfinity);
    }
}

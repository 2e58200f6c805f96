/*
 * Builds and runs the online rooms menu and the in-match session panel. BuildOnlineInterface
 * creates every control once and stores it in a field that the later methods read. Refresh, create
 * and join all run through RunOnlineUi, which lets only one network operation run at a time and
 * shows any error in the status label. Create and join both check the version first, get a ticket
 * from LobbyApi, and then call EnterOnlineSession. UpdateRoomSetupOptions keeps the create
 * controls and hint in step with the selected mode and opposition.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Must run before any other method here, because they dereference the fields it assigns
    /// without null checks. The left column (x 90–660) browses and joins rooms, and the right
    /// column (x 740–1190) creates them.
    /// </summary>
    private void BuildOnlineInterface(CanvasLayer layer)
    {
        _onlinePanel = new ColorRect { Color = new("#0c1113"), Size = new(1280, 720), Visible = false };
        layer.AddChild(_onlinePanel);
        StyleMenuHeading(OnlineText(_onlinePanel, "Online Rooms", new(90, 40), new(850, 50), 35));
        OnlineText(_onlinePanel, "Find a room. Bring someone you trust. The house will learn your voices.", new(90, 100), new(1000, 35), 17);
        AddMenuRule(_onlinePanel, new(90, 140), new(1100, 1));
        // This vertical rule at x 700 divides the browse and join column from the create column.
        AddMenuRule(_onlinePanel, new(700, 158), new(1, 460));
        OnlineButton(_onlinePanel, "BACK", new(1050, 48), new(140, 42), CloseOnlineRooms);

        // Browser and Create are separate regions; the latter cannot hide under rows.
        OnlineText(_onlinePanel, "YOUR NAME", new(90, 158), new(200, 28), 16);
        _onlineName = new() { Position = new(90, 190), Size = new(300, 42), Text = "Lost Soul", MaxLength = 32 };
        _onlinePanel.AddChild(_onlineName);
        // Item index 0 is the hider role and index 1 the hunter role, in the order they are added
        // below.
        _onlineTeam = new() { Position = new(410, 190), Size = new(250, 42) };
        StyleMenuButton(_onlineTeam);
        _onlineTeam.AddItem("TAG ROLE · HIDER"); _onlineTeam.AddItem("TAG ROLE · HUNTER");
        _onlineTeam.TooltipText = "Starting role for custom rooms running the Tag minigame.";
        _onlinePanel.AddChild(_onlineTeam);
        _onlineHunterPicker = new() { Position = new(410, 241), Size = new(250, 40), TooltipText = "Choose the first NPC hunter when you host, or your hunter in Tag." };
        StyleMenuButton(_onlineHunterPicker);
        AddHunterChoices(_onlineHunterPicker);
        _onlinePanel.AddChild(_onlineHunterPicker);

        OnlineText(_onlinePanel, "PUBLIC ROOMS", new(90, 297), new(400, 32), 19);
        // A second press while a request is running does nothing, because RunOnlineUi returns at
        // once while _onlineBusy is set.
        OnlineButton(_onlinePanel, "REFRESH", new(510, 290), new(150, 42), async () => await RefreshOnlineRooms());
        var roomScroll = new ScrollContainer { Position = new(90, 345), Size = new(570, 210) };
        _onlinePanel.AddChild(roomScroll);
        _onlineRooms = new() { CustomMinimumSize = new(540, 0) };
        _onlineRooms.AddThemeConstantOverride("separation", 10);
        roomScroll.AddChild(_onlineRooms);
        // MaxLength 160 leaves room for a full invite link, not just a bare code;
        // LobbyInvite.TryRead extracts the code later.
        _onlineCode = new() { Position = new(90, 580), Size = new(287, 44), PlaceholderText = "INVITE CODE OR LINK", MaxLength = 160 };
        _onlinePanel.AddChild(_onlineCode);
        // Pressing Enter in this box does the same as the JOIN ROOM button, using the submitted
        // text.
        _onlineCode.TextSubmitted += async input => await JoinOnlineRoom(input);
        OnlineButton(_onlinePanel, "PASTE INVITE", new(386, 580), new(138, 44), PasteInviteCode);
        OnlineButton(_onlinePanel, "JOIN ROOM", new(533, 580), new(127, 44), async () => await JoinOnlineRoom(_onlineCode.Text));

        OnlineText(_onlinePanel, "CREATE A ROOM", new(740, 158), new(420, 32), 19);
        _onlineMode = CreateMatchModeSelector(new(1029, 150), new(161, 34));
        StyleMenuButton(_onlineMode);
        _onlinePanel.AddChild(_onlineMode);
        _onlineRoomName = new() { Position = new(740, 200), Size = new(450, 42), Text = "After Dark", MaxLength = 32 };
        _onlinePanel.AddChild(_onlineRoomName);
        _onlineMap = CreateMapSelector(_onlinePanel, new(740, 258), new(240, 42));
        _onlinePrivate = new CheckButton { Position = new(995, 258), Size = new(195, 42), Text = "PRIVATE ROOM", ButtonPressed = true };
        _onlinePanel.AddChild(_onlinePrivate);
        // IsVersusSetup and IsCuratedVersusSetup read this selector by index (0 co-op, 1 versus, 2
        // curated 1v4), so the item order must not change.
        _onlineOpposition = new() { Position = new(740, 315), Size = new(450, 40), TooltipText = "Who plays the hunter" };
        StyleMenuButton(_onlineOpposition);
        _onlineOpposition.AddItem("CO-OP · AI HUNTER");
        _onlineOpposition.AddItem("VERSUS · PLAYER HUNTER");
        _onlineOpposition.AddItem("CURATED VERSUS · HUMAN 1V4");
        _onlinePanel.AddChild(_onlineOpposition);
        OnlineText(_onlinePanel, "HIDER NPCs", new(740, 387), new(110, 32), 16);
        // The two limits of 6 and 4 allow up to 10 NPCs here, but CreateOnlineRoom rejects any
        // co-op total above seven.
        _onlineHiderBots = new() { Position = new(851, 378), Size = new(84, 42), MinValue = 0, MaxValue = 6 };
        _onlinePanel.AddChild(_onlineHiderBots);
        OnlineText(_onlinePanel, "HUNTER NPCs", new(963, 387), new(128, 32), 16);
        _onlineHunterBots = new() { Position = new(1106, 378), Size = new(84, 42), MinValue = 0, MaxValue = 4, Value = 1 };
        _onlinePanel.AddChild(_onlineHunterBots);
        _onlineDifficulty = new() { Position = new(740, 438), Size = new(450, 44), TooltipText = MapDifficultyHint };
        StyleMenuButton(_onlineDifficulty);
        // Each item's id is the enum's byte value, so GetSelectedId can be cast straight back to
        // AiDifficulty when the room is created.
        foreach (var difficulty in Enum.GetValues<AiDifficulty>()) _onlineDifficulty.AddItem("DIFFICULTY · " + difficulty.ToString().ToUpperInvariant(), (byte)difficulty);
        // Select takes an item index, not an id, so this picks the second difficulty in
        // Enum.GetValues order.
        _onlineDifficulty.Select(1);
        _onlinePanel.AddChild(_onlineDifficulty);
        _onlineHunterSpeed = AddHunterSpeedSlider(_onlinePanel, new(740, 489), 450, 1);

        StylePrimaryButton(OnlineButton(_onlinePanel, "CREATE ROOM", new(740, 547), new(450, 48), async () => await CreateOnlineRoom()));
        _onlineSetupHint = OnlineText(_onlinePanel, string.Empty, new(740, 602), new(450, 45), 14);
        _onlineMode.ItemSelected += _ => UpdateRoomSetupOptions();
        _onlineOpposition.ItemSelected += _ => UpdateRoomSetupOptions();
        // Called once after wiring so the hint and the editable state match the default selections
        // before the user changes anything.
        UpdateRoomSetupOptions();
        _onlineStatus = OnlineText(_onlinePanel, string.Empty, new(90, 654), new(1100, 50), 15);

        var sessionShade = new ColorRect { Color = new(0, 0.01f, 0.025f, 0.66f), Size = new(1280, 720), Visible = false };
        layer.AddChild(sessionShade);
        _sessionPanel = new Panel { Position = new(240, 40), Size = new(800, 640), Visible = false };
        _sessionPanel.AddThemeStyleboxOverride("panel", HudPanelStyle(new("#111719fa"), new("#645844")));
        layer.AddChild(_sessionPanel);
        // The shade has no handler of its own and stays in step only through this
        // VisibilityChanged hook.
        _sessionPanel.VisibilityChanged += () => sessionShade.Visible = _sessionPanel.Visible;
        _sessionTitle = OnlineText(_sessionPanel, "THE HOUSE IS WAITING", new(40, 28), new(495, 48), 30);
        StyleMenuHeading(_sessionTitle);
        _sessionTitle.AutowrapMode = TextServer.AutowrapMode.Off;
        _sessionTitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        AddMenuRule(_sessionPanel, new(40, 112), new(720, 1));
        _sessionInvite = OnlineText(_sessionPanel, string.Empty, new(40, 78), new(720, 28), 16);
        _sessionInvite.Visible = false;
        _copyInvite = OnlineButton(_sessionPanel, "COPY INVITE LINK", new(550, 38), new(210, 44), CopyInviteLink);
        _copyInvite.Visible = false;
        BuildStartingHunterPicker();
        BuildLobbyReadyControls();
        _sessionRoster = OnlineText(_sessionPanel, string.Empty, new(40, 122), new(720, 188), 15);
        BuildObservatoryCaseDebrief();
        BuildVoiceInterface();
        // Start and resume share the same rectangle at (40, 510).
        _onlineStart = OnlineButton(_sessionPanel, "BEGIN THE HUNT", new(40, 510), new(720, 48), () =>
        {
            // Only the host can start, and only while the round is Waiting; the request carries
            // the snapshot's RoundGeneration.
            if (_isOnlineHost && _onlineCurrentSnapshot is { Phase: RoundPhase.Waiting } snapshot)
                _onlineClient?.Send(new StartMatchMessage(snapshot.RoundGeneration));
        });
        _onlineResume = OnlineButton(_sessionPanel, "RETURN TO THE HOUSE", new(40, 510), new(720, 48), () =>
        {
            _sessionPanel.Visible = false;
            // Hides the overlay and recaptures the mouse for gameplay, without leaving the
            // session.
            Input.MouseMode = Input.MouseModeEnum.Captured;
        });
        StylePrimaryButton(_onlineStart);
        StylePrimaryButton(_onlineResume);
        _leaveMatchButton = OnlineButton(_sessionPanel, "LEAVE MATCH", new(40, 576), new(168, 44),
            async () => await LeaveCurrentMatch());
        BuildPublicMatchModeration();
        BuildOnlineResultsActions();
        // Added to the layer, not to either panel, so the notice can show while both panels are
        // hidden.
        _connectionNotice = OnlineText(layer, string.Empty, new(330, 20), new(620, 70), 17);
        _connectionNotice.HorizontalAlignment = HorizontalAlignment.Center;
        _connectionNotice.Visible = false;
    }

    /// <summary>
    /// When versus is true this selects curated 1v4 (index 2), otherwise co-op (index 0). Focus
    /// goes to the room name when creating and to the invite box when joining. It then lists the
    /// rooms.
    /// </summary>
    private async Task OpenOnlineRooms(bool versus)
    {
        // Tag is not offered from this entry point, so a leftover Tag selection falls back to
        // Ritual; this must come before the opposition choice, because IsVersusSetup is false
        // whenever Tag is selected.
        if ((MatchMode)_onlineMode!.GetSelectedId() == MatchMode.Tag)
            _onlineMode.Select(_onlineMode.GetItemIndex((int)MatchMode.Ritual));
        _onlineOpposition!.Select(versus ? 2 : 0);
        UpdateRoomSetupOptions();
        HideTitleForOverlay();
        _onlinePanel.Show();
        (versus ? _onlineRoomName! : _onlineCode!).GrabFocus();
        await RefreshOnlineRooms();
    }

    private void CloseOnlineRooms() { _onlinePanel.Hide(); RestoreTitleAfterOverlay(); }

    private void CopyInviteLink()
    {
        var client = _onlineClient;
        // Nothing is copied unless the client is connected. Once a round has left Waiting, copying
        // is also refused unless the lobby id matches _partyMatchLobbyId or _matchmadeLobbyId.
        if (client is not { Status: OnlineConnectionState.Connected }
            || (_onlineCurrentSnapshot is { Phase: not RoundPhase.Waiting }
                && client.Ticket.Lobby.Id != _partyMatchLobbyId
                && client.Ticket.Lobby.Id != _matchmadeLobbyId)) return;
        DisplayServer.ClipboardSet(LobbyInvite.Link(ShareableInviteCode(client.Ticket)));
        // Records when the 1.6-second COPIED window ends, measured on the engine's millisecond
        // tick clock.
        _inviteCopiedUntil = Time.GetTicksMsec() + 1600;
        _copyInvite!.Text = "COPIED";
    }

    private void PasteInviteCode()
    {
        // Focus moves first, so the box is ready for manual typing even when the clipboard holds
        // no valid code.
        _onlineCode!.GrabFocus();
        if (!LobbyInvite.TryRead(DisplayServer.ClipboardGet(), out var code))
        {
            _onlineStatus!.Text = "Copy a No Dawn at Blackwood invite link or room code, then paste it here.";
            return;
        }
        _onlineCode.Text = code;
        // Puts the caret after the pasted code so Enter or further typing continues from the end.
        _onlineCode.CaretColumn = code.Length;
        _onlineStatus!.Text = string.Empty;
    }

    /// <summary>
    /// Uses the ticket's invite code when present, and otherwise the lobby id formatted with "D".
    /// </summary>
    private static string ShareableInviteCode(OnlineTicket ticket) =>
        ticket.InviteCode ?? ticket.Lobby.Id.ToString("D");

    private static Label OnlineText(Node parent, string text, Vector2 position, Vector2 size, int fontSize = 16)
    {
        // Labels word-wrap by default, and the session title turns this off for its single line.
        var label = new Label { Text = text, Position = position, Size = size, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", new Color("#c4bba4"));
        parent.AddChild(label);
        return label;
    }

    private static Button OnlineButton(Control parent, string text, Vector2 position, Vector2 size, Action pressed)
    {
        var button = new Button { Text = text, Position = position, Size = size };
        StyleMenuButton(button);
        button.Pressed += pressed;
        parent.AddChild(button);
        return button;
    }
    /// <summary>
    /// Runs one UI network operation at a time; calls made while busy are dropped without a status
    /// change. A cancellation is swallowed only when _onlineUiStop was signalled. Any other error
    /// shows its message only if the node is still in the tree, and finally always clears the busy
    /// flag.
    /// </summary>
    private async Task RunOnlineUi(string status, Func<Task> operation)
    {
        if (_onlineBusy) return;
        _onlineBusy = true; SetOnlineStatus(status);
        try { await operation(); }
        catch (OperationCanceledException) when (_onlineUiStop.IsCancellationRequested) { }
        catch (Exception ex) { if (IsInsideTree()) SetOnlineStatus(ex.Message); }
        finally { _onlineBusy = false; }
    }
    private async Task RefreshOnlineRooms()
    {
        await RunOnlineUi("Listening for other survivors…", async () =>
        {
            // The version check runs on every refresh, before the listing is requested.
            await LobbyApi.CheckVersionAsync(_onlineUiStop.Token);
            RebuildOnlineRooms(await LobbyApi.ListAsync(_onlineUiStop.Token));
        });
    }

    private void RebuildOnlineRooms(OnlineLobby[] rooms)
    {
        // RemoveChild comes before QueueFree so the old rows leave the list at once instead of
        // sitting beside the new rows until they are freed.
        foreach (Node child in _onlineRooms.GetChildren()) { _onlineRooms.RemoveChild(child); child.QueueFree(); }
        foreach (var room in rooms)
        {
            // A room is joinable only while Waiting, below capacity and on the same protocol. For
            // example, a Waiting room at 8 of 8 players is listed but disabled.
            var joinable = room.Phase == RoundPhase.Waiting && room.PlayerCount < room.MaxPlayers
                && room.Protocol == MessageCodec.ProtocolVersion;
            var button = new Button { Text = OnlineRoomRow(room, joinable) };
            // Disabling auto-translate keeps player-chosen room names as typed.
            button.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            button.CustomMinimumSize = new(540, 64); button.Disabled = !joinable;
            StyleMenuButton(button);
            // Each handler captures its own room, so each row joins its own lobby by id.
            button.Pressed += async () => await JoinOnlineRoom(room.Id.ToString());
            _onlineRooms.AddChild(button);
        }
        _onlineStatus!.Text = rooms.Length == 0 ? "No public rooms yet. Create one, or enter a friend's invite code." : "Choose a room or create your own.";
    }

    private async Task CreateOnlineRoom()
    {
        await RunOnlineUi("Opening your room…", async () =>
        {
            bool playerHunter = IsVersusSetup;
            var mode = (MatchMode)(byte)_onlineMode.GetSelectedId();
            // Co-op rooms in Ritual or Escape objectives hold 4 players; every other
            // setup holds 8.
            int capacity = !playerHunter && mode is MatchMode.Ritual or MatchMode.Escape
                ? 4 : 8;
            // The limit is checked only for co-op, because versus rooms send zero NPCs of each
            // kind; 6 hider plus 4 hunter NPCs (10) would be rejected here.
            if (!playerHunter && _onlineHiderBots.Value + _onlineHunterBots.Value > 7)
                throw new InvalidOperationException("Choose at most seven NPCs in total.");
            await LobbyApi.CheckVersionAsync(_onlineUiStop.Token);
            OnlineTicket ticket = await LobbyApi.CreateAsync(new(
                _onlineRoomName.Text.Trim(), _onlineName.Text.Trim(), _onlinePrivate.ButtonPressed, capacity,
                playerHunter ? 0 : (int)_onlineHiderBots.Value, playerHunter ? 0 : (int)_onlineHunterBots.Value, (AiDifficulty)(byte)_onlineDifficulty.GetSelectedId(),
                (float)_onlineHunterSpeed.Value, mode, false, MapChoice(_onlineMap), false,
                playerHunter,
                CuratedVersus: IsCuratedVersusSetup), _onlineUiStop.Token);
            await EnterOnlineSession(ticket);
        });
    }

    /// <summary>
    /// Tag overrides the opposition choice, so a Tag room is never versus even if index 1 or 2 is
    /// still selected.
    /// </summary>
    private bool IsVersusSetup => (MatchMode)_onlineMode.GetSelectedId() != MatchMode.Tag
        && _onlineOpposition.Selected is 1 or 2;

    private bool IsCuratedVersusSetup => IsVersusSetup && _onlineOpposition.Selected == 2;

    /// <summary>
    /// Tag hides the opposition selector. Versus locks both NPC counts, and curated 1v4 also locks
    /// difficulty and hunter speed. The hint text follows the same order of checks: Tag, then
    /// curated, then versus, then co-op.
    /// </summary>
    private void UpdateRoomSetupOptions()
    {
        bool tag = (MatchMode)_onlineMode.GetSelectedId() == MatchMode.Tag;
        _onlineOpposition.Visible = !tag;
        bool versus = IsVersusSetup;
        _onlineHiderBots.Editable = _onlineHunterBots.Editable = !versus;
        _onlineDifficulty.Disabled = IsCuratedVersusSetup;
        _onlineHunterSpeed.Editable = !IsCuratedVersusSetup;
        _onlineSetupHint.Text = tag
            ? "Tag minigame. Catch a hider to pass on the curse."
            : IsCuratedVersusSetup
                ? "Five players. One hunts. Everyone readies up on fixed settings."
                : versus
                    ? "2–8 players. Choose one player to hunt in the waiting room."
                    : "Play together against AI hunters. Up to 4 players.";
    }

    /// <summary>
    /// Case rooms show their case name in place of the mode. The co-op, versus or 1v4 suffix
    /// is added to every mode except Tag.
    /// </summary>
    private static string LobbyModeName(OnlineLobby lobby) =>
        lobby.MatchMode == MatchMode.Tag ? GameText("Tag minigame")
            : (lobby.MatchMode == MatchMode.Case ? CaseName(lobby.Style) : GameText(lobby.MatchMode.ToString()))
            + " · " + GameText(lobby.CuratedVersus ? "1v4" : lobby.PlayerHunter ? "Versus" : "Co-op");

    /// <summary>
    /// The input may be a link or a bare code; TryRead rejects anything else before any network
    /// call. A NotFound answer from the join call becomes a plain message, with the original
    /// exception kept as its inner exception, and RunOnlineUi shows it.
    /// </summary>
    private async Task JoinOnlineRoom(string code)
    {
        await RunOnlineUi("Finding your room…", async () =>
        {
            if (!LobbyInvite.TryRead(code, out var roomCode))
                throw new InvalidOperationException("Enter a No Dawn at Blackwood invite link or room code.");
            await LobbyApi.CheckVersionAsync(_onlineUiStop.Token);
            OnlineTicket ticket;
            try { ticket = await LobbyApi.JoinAsync(roomCode, _onlineName.Text.Trim(), _onlineUiStop.Token); }
            catch (LobbyApiException ex) when (ex.Status == System.Net.HttpStatusCode.NotFound)
            { throw new InvalidOperationException("This invite has expired or is mistyped. Ask the host for a new link.", ex); }
            await EnterOnlineSession(ticket);
        });
    }

    /// <summary>
    /// Created on first use from the same LobbyApi and then reused for later calls.
    /// </summary>
    private HorrorTag.Networking.PersistentPartyApi PartyApi =>
        _partyApi ??= new(LobbyApi);
}

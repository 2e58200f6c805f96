/*
 * Builds the end-of-round results text and panel for local matches, the map and hunter selectors,
 * the loading screen that covers a local match start, and the public matchmaking screen. On the
 * matchmaking screen, BuildMatchmaking creates the controls and routes the action, cancel and
 * 1.5-second poll timer through RunMatchmakingAction. OpenMatchmaking loads the region list, then
 * the account status, then any current search. JoinOrClaimMatch then saves a pending sign-in,
 * verifies the account, claims a found match or queues a new search, in that order.
 * _partyCredentials, _unsavedMatchmakingIdentity, _matchmakingIdentity, _matchmakingVerification
 * and _matchmakingView are shared state, and RefreshMatchmakingAccountControls reads them to
 * choose labels and button visibility.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Vector2 = Godot.Vector2;
using NetVector2 = System.Numerics.Vector2;
using GodotVector3 = Godot.Vector3;
using GodotPacketPeer = Godot.PacketPeer;
using GodotHttpClient = Godot.HttpClient;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Picks one of three layouts: Observatory case results, a team roster for any non-Tag mode, or
    /// a ranked hiding-score table for Tag. Whenever CreditResult is non-empty, it goes above the
    /// chosen layout with a blank line between them.
    /// </summary>
    private string BuildRoundScoreText(GameState state)
    {
        if (state.ObservatoryCase is { } observatoryCase)
        {
            var results = ObservatoryCaseResults(state, observatoryCase);
            return CreditResult(state) is { Length: > 0 } creditResult
                ? creditResult + "\n\n" + results
                : results;
        }
        // Falls back to 20 ticks per second when no simulation exists. Tick counts are divided by
        // this with integer division. For example, 310 hide ticks at 20 gives 15 seconds, because
        // the remainder is dropped.
        int tickRate = _simulation?.Config.TickRate ?? 20;
        if (state.MatchMode != MatchMode.Tag)
        {
            // Bots are left out. Rows are grouped by team, then sorted by most objectives, and Id
            // breaks ties so the order stays the same between refreshes.
            var versusRows = state.Actors.Values
                .Where(actor => !actor.IsBot)
                .OrderBy(actor => actor.Team)
                .ThenByDescending(actor => actor.ManorTasks)
                .ThenBy(actor => actor.Id)
                .Select(actor =>
                {
                    // Hunter rows report tags caught instead of objectives and never show a
                    // Captured or Escaped condition.
                    if (actor.Team == Team.Haunted)
                        return GameFormat("{0}  ·  Hunter  ·  {1} caught", DisplayActorName(actor), actor.HunterTags);

                    string condition = actor.Condition switch
                    {
                        ActorCondition.Captured => "  ·  " + GameText("Captured"),
                        ActorCondition.Escaped => "  ·  " + GameText("Escaped"),
                        _ => ""
                    };
                    return GameFormat("{0}  ·  {1} objectives", DisplayActorName(actor), actor.ManorTasks) + condition;
                });
            var versusText = MatchModeName(state.MatchMode, state.House.Style) + "\n" + string.Join('\n', versusRows);
            return CreditResult(state) is { Length: > 0 } creditedResult
                ? creditedResult + "\n\n" + versusText
                : versusText;
        }

        // Ranks human players by RoundScoreRules.Score, with longest hide and then Id breaking
        // ties. The Select index is zero-based, so index + 1 gives the printed rank. Score is
        // computed twice per actor, once for sorting and once for display.
        var rows = state.Actors.Values
            .Where(actor => !actor.IsBot)
            .OrderByDescending(actor => RoundScoreRules.Score(actor, tickRate, state.MatchMode))
            .ThenByDescending(actor => actor.LongestHideTicks)
            .ThenBy(actor => actor.Id)
            .Select((actor, index) => GameFormat(
                "{0}. {1}   {2:0.0} pts   HIDE {3}s   NOISE +{4}   OBJECTIVES +{5}",
                index + 1,
                DisplayActorName(actor),
                RoundScoreRules.Score(actor, tickRate, state.MatchMode),
                actor.LongestHideTicks / tickRate,
                actor.NoiseBonusPoints,
                RoundScoreRules.ObjectiveBonus(actor, tickRate, state.MatchMode)));
        var text = GameText("HIDING SCORES") + "\n" + string.Join('\n', rows);
        // The personal objective line is added only when the local actor id is present in this
        // state.
        if (state.Actors.TryGetValue(_localActorId, out var localActor))
        {
            text += "\n" + GameFormat(
                "YOUR OBJECTIVES   {0}",
                HiderObjectiveProgress(localActor, tickRate));
        }
        if (CreditResult(state) is not { Length: > 0 } scoreCredit)
        {
            return text;
        }
        return scoreCredit + "\n\n" + text;
    }

    /// <summary>
    /// The hide objective target is a fixed 15 seconds here. The fuse box shows ✓ once the actor's
    /// floor circuit has been restored and ○ until then.
    /// </summary>
    private static string HiderObjectiveProgress(ActorState actor, int tickRate) => GameFormat(
        "HIDE {0}/{1}s   LURE {2}/{3}   FUSE BOX {4}",
        RoundScoreRules.HideObjectiveProgress(actor, tickRate), 15,
        TagJobsRules.CompletedLures(actor), TagJobsRules.MaximumLures,
        actor.RestoredFloorCircuit ? "✓" : "○");

    private void ShowSoloRoundResults(GameState state)
    {
        // Local results are shown only when no online client, menu or unfinished benchmark round
        // owns the screen, and only in the HidersWon or HauntedWon phase.
        bool awaitingPlayers = _benchmarkRunning && _benchmarkRound == null
            || _onlineClient != null || _menu.Visible
            || state.Phase is not (RoundPhase.HidersWon or RoundPhase.HauntedWon);
        if (awaitingPlayers)
        {
            return;
        }
        var tutorial = _simulation?.Config.RitualTutorial ?? false;
        // A visible session panel with the online resume button hidden means local results are
        // already showing, so this call only refreshes the roster. The title and buttons stay as
        // they are.
        if (_sessionPanel.Visible && !_onlineResume.Visible)
        {
            // Credits can settle one network/HTTP cycle after the summary appears.
            // Refresh in place instead of flashing or moving Return to Lobby.
            if (!tutorial && _creditWriteRetry != 0 && Time.GetTicksMsec() >= _creditWriteRetry)
                _sessionRoster.Text = BuildRoundScoreText(state);
            // Returning here keeps the panel layout stable on every later call while the panel
            // stays visible.
            return;
        }
        // Tutorial rounds replace both the title and the score table with fixed guidance text.
        _sessionTitle.Text = tutorial ? "RITUAL TUTORIAL COMPLETE" : RoundResultsTitle(state);
        _sessionRoster.Text = tutorial
            ? "You brought a relic to the altar, held the circle, and escaped.\n" +
              "In a full Ritual match, collect all three relics and keep hunters away from the circle until the gate opens."
            : BuildRoundScoreText(state);
        // The same session panel also holds the online resume, start and invite controls, so they
        // are hidden for a local result.
        _onlineResume.Visible = _onlineStart.Visible = _sessionInvite.Visible = _copyInvite.Visible = false;
        _sessionPanel.Visible = true;
        // Frees the cursor so the player can click the panel's buttons.
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    /// <summary>
    /// Resets the remembered fuse puzzle and the reveal-cue deadline as well as hiding the widgets,
    /// so the next time the HUD is shown it starts with no stale timer. The null-conditional calls
    /// tolerate widgets that were never created.
    /// </summary>
    private void HideManorHud()
    {
        _lastFusePuzzle = null;
        _manorScore?.Hide();
        _objectiveGuide?.Hide();
        _controlReference?.Hide();
        _puzzlePanel?.Hide();
        _escapeObjectiveLabel?.Hide();
        _hunterRadar?.Hide();
        _explorationMap?.Hide();
        _revealCue?.Hide();
        _revealCueUntil = 0;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject a number
    /// outside HouseStyle. A missing, unparsable or undefined value falls back to Victorian.
    /// </summary>
    private static HouseStyle DiagnosticMap()
    {
        return System.Enum.TryParse(OS.GetEnvironment("HORROR_TAG_CAPTURE_STYLE"), out HouseStyle style)
               && System.Enum.IsDefined(style) ? style : HouseStyle.Victorian;
    }

    /// <summary>
    /// The default arm covers Victorian and any other value without a dedicated name.
    /// </summary>
    private static string MapName(HouseStyle style) => style switch
    {
        HouseStyle.Asylum => "Abandoned Infirmary",
        HouseStyle.HuntingLodge => "Hunting Lodge",
        HouseStyle.Farmhouse => "Hollow Farmhouse",
        HouseStyle.FloodedEstate => "Flooded Estate",
        HouseStyle.Observatory => "Blackwood Observatory",
        HouseStyle.RailDepot => "Last Stop Rail Depot",
        HouseStyle.Outbuildings => "Misty Outbuildings",
        _ => "Blackwood Manor"
    };

    /// <summary>
    /// The first item is Random with RandomChoiceId, followed by each HouseStyle using its integer
    /// value as the item id. MapChoice turns that id back into an enum, so RandomChoiceId must
    /// differ from every HouseStyle value. Random is selected by default.
    /// </summary>
    private static OptionButton CreateMapSelector(
        Control parent,
        Vector2 position,
        Vector2 size)
    {
        var selector = new OptionButton { Position = position, Size = size,
            TooltipText = "Choose the map.",
            FitToLongestItem = false };
        StyleMenuButton(selector);
        selector.AddItem("Random map", RandomChoiceId);
        foreach (var style in System.Enum.GetValues<HouseStyle>())
            selector.AddItem(MapName(style), (int)style);
        selector.Select(0);
        parent.AddChild(selector);
        return selector;
    }

    private static HouseStyle? MapChoice(OptionButton selector)
    {
        int id = selector.GetSelectedId();
        // The random entry becomes null. Any other id is cast straight back to the style it was
        // added with.
        return id == RandomChoiceId ? null : (HouseStyle)id;
    }

    private static HunterArchetype? HunterChoice(OptionButton selector)
    {
        int id = selector.GetSelectedId();
        return id == RandomChoiceId ? null : (HunterArchetype)id;
    }

    /// <summary>
    /// Uses the same id scheme as the map selector. Each hunter's signature name and description
    /// become the tooltip of the item just added, which sits at index ItemCount - 1.
    /// </summary>
    private static void AddHunterChoices(OptionButton selector)
    {
        selector.AddItem("Random hunter", RandomChoiceId);
        foreach (var hunter in System.Enum.GetValues<HunterArchetype>())
        {
            selector.AddItem(HunterProfile.For(hunter).Title, (int)hunter);
            var signature = HunterSignatureRules.For(hunter);
            selector.GetPopup().SetItemTooltip(
                selector.ItemCount - 1,
                signature.Name + ". " + signature.Description);
        }
        selector.Select(0);
    }

    /// <summary>
    /// Layer 30 puts the full-screen backdrop above lower canvas layers. The layer starts hidden,
    /// and RunLocalMatchLoadingAsync shows and hides it around a match start.
    /// </summary>
    private void BuildMatchLoadingInterface()
    {
        _matchLoadingLayer = new CanvasLayer { Layer = 30, Visible = false };
        AddChild(_matchLoadingLayer);
        var backdrop = new ColorRect { Color = new Color("#0c1113") };
        _matchLoadingLayer.AddChild(backdrop);
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var label = OnlineText(backdrop, "Preparing the manor…", new Vector2(380, 310), new Vector2(520, 60), 32);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        StyleMenuHeading(label);
    }

    /// <summary>
    /// Lets UI callbacks fire a local match start without awaiting it. All the loading-screen
    /// handling happens in RunLocalMatchLoadingAsync.
    /// </summary>
    private async void LoadSoloMatch(MatchMode mode, AiDifficulty difficulty, CaseChallenge? challenge = null)
        => await RunLocalMatchLoadingAsync(() => StartLocalMatch(mode, difficulty, challenge));

    private async Task RunLocalMatchLoadingAsync(Action startMatch)
    {
        // Let the complete loading scene touch the screen before synchronous
        // build loading and shader-cache construction.
        if (_loadingLocalMatch)
        {
            return;
        }

        // This flag drops a second start request that arrives while one is still loading, so two
        // matches cannot be built at once.
        _loadingLocalMatch = true;
        _matchLoadingLayer.Show();
        try
        {
            // A headless display server draws no frames, so the wait for a drawn frame is skipped
            // there.
            if (DisplayServer.GetName() != "headless")
            {
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            }

            // The node can leave the tree during the frame wait. In that case the match is not
            // started.
            if (!IsInsideTree()) return;
            startMatch();
            // The first media attack can still finish after the generated house
            // appears. Keep the opening loading screen until its panel, audio,
            // and shader path are resident.
            if (_attackRenderWarmup is { } warmup)
            {
                await warmup;
            }
        }
        finally
        {
            // Hides the layer only if the node is still in the tree. The flag is cleared even when
            // startMatch or the warmup throws, so a later start request is not blocked forever.
            if (IsInsideTree())
            {
                _matchLoadingLayer.Hide();
            }
            _loadingLocalMatch = false;
        }
    }

    private void PrewarmFirstMatchAttack(GameState state, ActorState local)
    {
        // Only the opening human attack merits holding the first match on the
        // loading screen. Later Hunter switches cannot be predicted and keep
        // their ordinary one-time lazy-load behavior.
        if (local.Team != Team.Hider) return;
        // Chooses the hunter nearest by squared distance on the local player's floor. Hunters on
        // other floors score float.MaxValue, so one of them is picked only when no hunter shares
        // the floor. MinBy then returns the first of those tied values.
        var hunter = state.Actors.Values
            .Where(actor => actor.Team == Team.Haunted)
            .MinBy(actor => actor.Floor == local.Floor
                ? NetVector2.DistanceSquared(actor.Position, local.Position)
                : float.MaxValue);
        // No Haunted actor means there is nothing to prewarm.
        if (hunter is not null)
            PrewarmHunterAttackAssets(hunter.HunterArchetype, hunter.Appearance.HunterAdornment);
    }

    /// <summary>
    /// True only when the service marks identity as required and the credential is unverified or
    /// invalid, or no credentials are held. A null status counts as not required.
    /// </summary>
    private bool MatchmakingNeedsVerification => _matchmakingIdentity is { Required: true } status &&
                                                 (!status.CredentialVerified || !status.CredentialValid ||
                                                  _partyCredentials is null);

    /// <summary>
    /// Created on first use and reused afterwards, built on the same LobbyApi as the matchmaking
    /// client.
    /// </summary>
    private VerifiedIdentityApi VerifiedAccountApi =>
        _verifiedIdentityApi ??= new VerifiedIdentityApi(LobbyApi);

    private void BuildMatchmakingAccountControls()
    {
        // Passes a null identity, so the browser sign-in targets another account instead of
        // verifying the current guest credentials.
        _matchmakingExistingAccount = OnlineButton(
            _matchmakingPanel,
            "SIGN IN TO ANOTHER ACCOUNT",
            new(375, 451),
            new(380, 52),
            async () => await RunMatchmakingAction(token => VerifyMatchmakingIdentity(null, token), false));
        _matchmakingExistingAccount.Name = "MatchmakingExistingAccount";
    }

    /// <summary>
    /// Browser sign-in: opens the relay's sign-in page and polls until the account is verified,
    /// fails or expires, or the player cancels. Transient poll errors are retried; a verified
    /// credential is saved the same way as a save retry.
    /// </summary>
    private async Task VerifyMatchmakingIdentity(PartyCredentials? identity, CancellationToken token)
    {
        // The linked source can be cancelled on its own for a sign-in cancel, and it still follows
        // the outer token. It is stored in the field so RefreshMatchmakingAccountControls treats
        // sign-in as in progress until the finally block clears it.
        using var verification = CancellationTokenSource.CreateLinkedTokenSource(token);
        _matchmakingVerification = verification;
        RefreshMatchmakingControls();
        try
        {
            var challenge = await VerifiedAccountApi.BeginAsync(_onlineName.Text.Trim(), identity, verification.Token);
            OS.ShellOpen(challenge.BrowserUrl.AbsoluteUri);
            _matchmakingStatus.Text = "Finish signing in with your browser.";
            // Polls every 2 seconds until the challenge's ExpiresAt time. The delay observes the
            // linked token, so a cancel interrupts the wait.
            while (DateTimeOffset.UtcNow < challenge.ExpiresAt)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), verification.Token);
                VerifiedIdentityPollResult result;
                // Retries only transient failures while this sign-in is not cancelled. The
                // cancellation check stops a cancelled poll from being retried, since
                // OperationCanceledException also counts as transient.
                try { result = await VerifiedAccountApi.PollAsync(challenge.PollToken, identity, verification.Token); }
                catch (Exception error) when (IsTransientSignInError(error) && !verification.IsCancellationRequested) { continue; }
                if (result.State == VerifiedIdentityPollState.Waiting) continue;
                // Verified credentials are first parked as unsaved. If saving fails, they stay
                // there and the action button becomes a save retry. A result that is neither
                // Waiting nor Verified with credentials ends the sign-in with its detail text.
                if (result is { State: VerifiedIdentityPollState.Verified, Credentials: { } credentials })
                {
                    _unsavedMatchmakingIdentity = credentials;
                    SaveVerifiedMatchmakingIdentity();
                }
                else _matchmakingStatus.Text = result.Detail ?? "Sign-in failed. Try again.";
                return;
            }
            _matchmakingStatus.Text = "The sign-in expired. Try again.";
        }
        catch (OperationCanceledException) when (verification.IsCancellationRequested && !token.IsCancellationRequested)
        {
            _matchmakingStatus.Text = "Sign-in canceled.";
        }
        finally
        {
            _matchmakingVerification = null;
        }
    }

    /// <summary>
    /// The main matchmaking action: retries a pending sign-in save, verifies the account when
    /// the service requires it, claims the room of a found match, or otherwise queues a search.
    /// </summary>
    private async Task JoinOrClaimMatch(CancellationToken token)
    {
        // Order matters. A pending save is retried before any network call, so verified
        // credentials are not lost or replaced by a new sign-in.
        if (_unsavedMatchmakingIdentity is not null)
        {
            SaveVerifiedMatchmakingIdentity();
            return;
        }
        if (MatchmakingNeedsVerification)
        {
            // Verifies the current guest credentials, which may be null, instead of searching.
            await VerifyMatchmakingIdentity(_partyCredentials, token);
            return;
        }
        // Claims a room only when the current view is Matched and credentials exist. A match
        // without an AllocationId throws InvalidDataException rather than claiming nothing.
        if (_matchmakingView is { State: MatchmakingState.Matched } found && _partyCredentials is { } player)
        {
            var ticket = await MatchmakingApi.ClaimAsync(player,
                found.AllocationId ?? throw new InvalidDataException("The match has no room yet."), token);
            _matchmadeLobbyId = ticket.Lobby.Id;
            // The role the match assigned is the server-assigned team the player joins on.
            await EnterOnlineSession(ticket, found.AssignedRole switch
            {
                MatchmakingRole.Hunter => Team.Haunted,
                MatchmakingRole.Survivor => Team.Hider,
                _ => null
            });
            // The search view is cleared and the panel hidden only after the online session has
            // been entered.
            SetMatchmakingView(null);
            _matchmakingPanel.Hide();
            return;
        }
        var credentials = await GetPartyCredentials(_onlineName.Text.Trim(), token);
        // The probed latency is sent in whole milliseconds with the search request.
        var latency = await LobbyApi.ProbeReadinessAsync(token);
        // Casts the selected item ids straight to enums. The ids come from BuildMatchmaking:
        // playlist 1 or 2, role 0 to 2. The region is null for Automatic.
        SetMatchmakingView(await MatchmakingApi.JoinAsync(credentials, new MatchmakingRequest(
            (MatchmakingPlaylist)_matchmakingPlaylist.GetSelectedId(), (MatchmakingRole)_matchmakingRole.GetSelectedId(),
            SelectedMatchmakingRegion, (int)latency.TotalMilliseconds), token));
    }

    /// <summary>
    /// Reloads stored credentials and asks the service for their status. A credential the service
    /// reports as invalid is forgotten, and any search view tied to it is cleared.
    /// </summary>
    private async Task ReadMatchmakingIdentity(CancellationToken token)
    {
        ReadPartyCredentials();
        var status = await VerifiedAccountApi.GetStatusAsync(_partyCredentials, token);
        // Stops before changing any state if the operation was cancelled while the status request
        // was running.
        token.ThrowIfCancellationRequested();
        if (_partyCredentials is not null && !status.CredentialValid)
        {
            ForgetPartyCredentials();
            SetMatchmakingView(null);
        }
        _matchmakingIdentity = status;
    }

    /// <summary>
    /// Every HttpRequestException and OperationCanceledException counts as transient. A
    /// LobbyApiException counts only for status 502, 503 or 504. The property pattern applies to
    /// LobbyApiException alone.
    /// </summary>
    private static bool IsTransientSignInError(Exception error) =>
        error is HttpRequestException or OperationCanceledException or LobbyApiException
        {
            Status: HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
        };

    /// <summary>
    /// Saving is the only step that can fail here. On an IO or access error the credentials stay in
    /// _unsavedMatchmakingIdentity, so a later action can retry the save.
    /// </summary>
    private void SaveVerifiedMatchmakingIdentity()
    {
        var credentials = _unsavedMatchmakingIdentity;
        if (credentials is null) return;
        try
        {
            SavePartyCredentials(credentials);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _matchmakingStatus.Text = AccountSaveError;
            return;
        }
        // Switching to a different member id clears the party view, since it belonged to the
        // previous account.
        if (credentials.MemberId != _partyCredentials?.MemberId)
            SetPartyView(null);
        _partyCredentials = credentials;
        _unsavedMatchmakingIdentity = null;
        // Sets the status locally with all flags true, without another server read, so
        // MatchmakingNeedsVerification turns false once credentials are set.
        _matchmakingIdentity = new VerifiedIdentityStatus(true, true, true);
        _matchmakingStatus.Text = "Account verified. Search when ready.";
    }

    private void RefreshMatchmakingAccountControls()
    {
        bool verifying = _matchmakingVerification != null;
        bool needsVerification = MatchmakingNeedsVerification;
        bool saveRetry = _unsavedMatchmakingIdentity is not null;
        // Offers signing in to another account only for a guest that still needs verification, and
        // not during a sign-in or a pending save retry.
        _matchmakingExistingAccount.Visible = needsVerification && !verifying && !saveRetry &&
                                              _partyCredentials is not null;
        _matchmakingExistingAccount.Disabled = _matchmakingBusy;
        if (needsVerification)
        {
            _matchmakingDescription.Text = _partyCredentials is null
                ? "Verify an account to join public matches."
                : "Verify this guest to keep its party membership, or sign in to an existing account.";
            _matchmakingAction.Text = _partyCredentials is null ? "SIGN IN" : "VERIFY GUEST ACCOUNT";
        }
        // A pending save takes priority over the verification labels set just above.
        if (saveRetry) _matchmakingAction.Text = "RETRY SAVING SIGN-IN";

        // While a sign-in runs, the cancel and back buttons stay usable so the player can abandon
        // the browser flow.
        if (verifying)
        {
            _matchmakingCancel.Show();
            _matchmakingCancel.Disabled = false;
            _matchmakingBack.Disabled = false;
        }
        _matchmakingCancel.Text = verifying ? "CANCEL SIGN-IN" : "CANCEL SEARCH";
    }

    private PublicMatchmakingApi MatchmakingApi =>
        _matchmakingApi ??= new PublicMatchmakingApi(LobbyApi);

    private void BuildMatchmaking(CanvasLayer layer)
    {
        // Entry button on the online panel. OpenMatchmaking ignores it while an online operation
        // is busy or the screen is already open.
        _matchmakingEntry = OnlineButton(_onlinePanel, "FIND MATCH", new(351, 290), new(145, 42),
            async () => await OpenMatchmaking());

        _matchmakingPanel = new ColorRect { Name = "PublicMatchmaking", Color = new Color("#0c1113"), Size = new(1280, 720), Visible = false };
        layer.AddChild(_matchmakingPanel);
        StyleMenuHeading(OnlineText(_matchmakingPanel, "Find a match", new(90, 55), new(760, 65), 43));
        _matchmakingBack = OnlineButton(_matchmakingPanel, "BACK", new(1030, 66), new(160, 40),
            async () => await CloseMatchmaking());
        AddMenuRule(_matchmakingPanel, new(90, 131), new(1100, 1));
        // These item ids are cast to MatchmakingPlaylist in JoinOrClaimMatch.
        _matchmakingPlaylist = AddQueueChoice("UNRANKED MODE", new(90, 164));
        _matchmakingPlaylist.AddItem("Co-op Escape", 1);
        _matchmakingPlaylist.AddItem("Versus Escape · 1v4", 2);
        // These ids are cast to MatchmakingRole, and JoinOrClaimMatch also maps the assigned role
        // back to a team.
        _matchmakingRole = AddQueueChoice("PREFERRED ROLE", new(620, 164));
        _matchmakingRole.AddItem("Any role", 0);
        _matchmakingRole.AddItem("Survivor", 1);
        _matchmakingRole.AddItem("Hunter", 2);
        _matchmakingRegion = AddQueueChoice("PREFERRED REGION", new(90, 270));
        _matchmakingRegion.Name = "MatchmakingRegion";
        // If settings.cfg is missing or has no saved region, GetValue returns the empty default.
        // That fails IsMatchmakingRegionCode, so the preference becomes null, which means
        // Automatic.
        using (var regionSettings = new ConfigFile())
        {
            regionSettings.Load("user://settings.cfg");
            var savedRegion = (string)regionSettings.GetValue(MatchmakingSettingsSection, PreferredRegionSetting, "");
            _preferredMatchmakingRegion = IsMatchmakingRegionCode(savedRegion) ? savedRegion : null;
        }
        // Until the service returns its regions, the list holds only Automatic.
        ApplyMatchmakingRegions(null);
        // Item indexes line up with _matchmakingRegionChoices because ApplyMatchmakingRegions adds
        // items in the same order as that list.
        _matchmakingRegion.ItemSelected += index =>
            SaveMatchmakingRegion(_matchmakingRegionChoices[(int)index]);
        _matchmakingPlaylist.ItemSelected += _ => RefreshMatchmakingControls();
        _matchmakingDescription = OnlineText(_matchmakingPanel, "", new(90, 374), new(920, 62), 19);
        _matchmakingAction = OnlineButton(_matchmakingPanel, "SEARCH", new(90, 451), new(270, 52),
            async () => await RunMatchmakingAction(JoinOrClaimMatch, false));
        StylePrimaryButton(_matchmakingAction);
        _matchmakingCancel = OnlineButton(_matchmakingPanel, "CANCEL SEARCH", new(375, 451), new(220, 52),
            async () => await CancelMatchmakingOperation());
        BuildMatchmakingAccountControls();
        _matchmakingStatus = OnlineText(_matchmakingPanel, "", new(90, 529), new(995, 105), 19);
        // Polls the current search every 1.5 seconds while the timer runs, through the same
        // RunMatchmakingAction path as the buttons.
        _matchmakingPoll = new global::Godot.Timer { WaitTime = 1.5 };
        _matchmakingPanel.AddChild(_matchmakingPoll);
        _matchmakingPoll.Timeout += async () => await RunMatchmakingAction(
            token => ReadMatchmakingSearch(token), true);

        // Places a caption label with its selector 34 pixels below it, and adds the selector to
        // the matchmaking panel.
        OptionButton AddQueueChoice(string title, Vector2 position)
        {
            OnlineText(_matchmakingPanel, title, position, new(460, 26), 15);
            var selector = new OptionButton { Position = position + new Vector2(0, 34), Size = new(465, 50),
                TooltipText = GameText(title) };
            StyleMenuButton(selector);
            _matchmakingPanel.AddChild(selector);
            return selector;
        }

        RefreshMatchmakingControls();
    }

    /// <summary>
    /// Accepts 1 to 16 characters that start with a lowercase ASCII letter and continue with
    /// lowercase letters, digits or hyphens. For example, "eu-west-2" passes, while "EU" or "2eu"
    /// fail. Null fails the length pattern.
    /// </summary>
    private static bool IsMatchmakingRegionCode(string region) =>
        region is { Length: >= 1 and <= 16 } && char.IsAsciiLetterLower(region[0]) &&
        region.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) ||
                               character == '-');

    /// <summary>
    /// Null is the Automatic choice. Codes without a friendly name are shown as they are.
    /// </summary>
    private static string MatchmakingRegionLabel(string region) => region switch
    {
        null => "Automatic",
        "eu" => "Europe",
        "na" => "North America",
        "local" => "Current relay",
        _ => region
    };

    /// <summary>
    /// ElementAtOrDefault turns an out-of-range index, such as -1 when nothing is selected, into
    /// null. That is the same value as Automatic at index 0.
    /// </summary>
    private string SelectedMatchmakingRegion =>
        _matchmakingRegionChoices.ElementAtOrDefault(_matchmakingRegion.Selected);

    /// <summary>
    /// Until the region directory loads, a party uses the saved preference instead of the Automatic
    /// entry that is the only choice at that point.
    /// </summary>
    private string PreferredPartyRegion =>
        _matchmakingRegionsKnown ? SelectedMatchmakingRegion : _preferredMatchmakingRegion;

    /// <summary>
    /// Rebuilds both the choice list and the selector items. Invalid codes are dropped and
    /// duplicates removed with ordinal comparison. A preference missing from the new list gives
    /// IndexOf -1, which Math.Max turns into Automatic at index 0. The stored preference itself is
    /// kept.
    /// </summary>
    private void ApplyMatchmakingRegions(MatchmakingRegions? directory)
    {
        _matchmakingRegionsKnown = directory?.Available is not null;
        _matchmakingRegionChoices.Clear();
        _matchmakingRegionChoices.Add(null);
        if (directory?.Available is { } available)
            _matchmakingRegionChoices.AddRange(available.Where(IsMatchmakingRegionCode).Distinct(StringComparer.Ordinal));
        _matchmakingRegion.Clear();
        foreach (var region in _matchmakingRegionChoices)
            _matchmakingRegion.AddItem(MatchmakingRegionLabel(region));
        _matchmakingRegion.Select(Math.Max(0, _matchmakingRegionChoices.IndexOf(_preferredMatchmakingRegion)));
    }

    /// <summary>
    /// Automatic is stored as an empty string, which the loader reads back as null. A failed save
    /// only logs a warning, and the in-memory preference still applies.
    /// </summary>
    private void SaveMatchmakingRegion(string region)
    {
        _preferredMatchmakingRegion = region;
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        settings.SetValue(MatchmakingSettingsSection, PreferredRegionSetting, region ?? string.Empty);
        if (settings.Save("user://settings.cfg") != Error.Ok)
            GD.PushWarning("The matchmaking region could not be saved.");
    }

    /// <summary>
    /// Preselects Versus when the current setup is versus. The action loads regions first, stops at
    /// the save error if a sign-in is still unsaved, and otherwise rereads identity. It fetches the
    /// current search only for credentials that need no verification.
    /// </summary>
    private async Task OpenMatchmaking()
    {
        if (_onlineBusy || _matchmakingPanel.Visible) return;
        _matchmakingStatus.Text = "";
        _matchmakingPlaylist.Select(IsVersusSetup ? 1 : 0);
        _onlinePanel.Hide();
        _matchmakingPanel.Show();
        _matchmakingPlaylist.GrabFocus();
        await RunMatchmakingAction(async token =>
        {
            ApplyMatchmakingRegions(await MatchmakingApi.GetRegionsAsync(token));
            if (_unsavedMatchmakingIdentity is not null)
            {
                _matchmakingStatus.Text = AccountSaveError;
                return;
            }
            _matchmakingIdentity = null;
            await ReadMatchmakingIdentity(token);
            if (_partyCredentials is not null && !MatchmakingNeedsVerification)
                await ReadMatchmakingSearch(token);
        }, false);
    }

    /// <summary>
    /// Without credentials there is no search to read. A view that disappears after one was shown
    /// is reported as expired.
    /// </summary>
    private async Task ReadMatchmakingSearch(CancellationToken token)
    {
        if (_partyCredentials is not { } credentials)
            return;
        bool hadSearch = _matchmakingView is not null;
        var view = await MatchmakingApi.GetCurrentAsync(credentials, token);
        SetMatchmakingView(view);
        if (view is null && hadSearch)
            _matchmakingStatus.Text = "This search expired. You can search again.";
    }

    /// <summary>
    /// Cancels on the server only when a search is known to exist. The local view is cleared and
    /// the status set either way.
    /// </summary>
    private async Task CancelMatchmakingSearch(CancellationToken token)
    {
        if (_partyCredentials is { } credentials && _matchmakingView is not null)
            await MatchmakingApi.CancelAsync(credentials, token);
        SetMatchmakingView(null);
        _matchmakingStatus.Text = "Search canceled.";
    }
}

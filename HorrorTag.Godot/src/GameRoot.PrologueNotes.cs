/*
 * Builds the prologue evidence props and note HUD, the public-match report/block menus, and the
 * graphics settings. PresentPrologueNotes scans the case journal and shows each site's note once
 * per round. In the prologue it also turns the station clock's hands, and a tick deadline decides
 * how long the panel stays up. Every moderation request goes through RunPublicMatchModeration,
 * which uses a busy flag and the captured lobby id to drop stale results. ConfigureGraphics reads
 * settings.cfg, and the Effective* properties choose between a manual option and the quality
 * preset, with a benchmark run always using the preset.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using Environment = Godot.Environment;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Adds a card node to the station holding a paper box, two ink strips and a flat timestamp
    /// label. It returns both materials so the caller can reuse them on other props.
    /// </summary>
    static (StandardMaterial3D Paper, StandardMaterial3D Ink) AddStoryEvidenceCard(Node3D station,
        string name)
    {
        const float paperRoughness = 0.91f, inkRoughness = 0.93f;
        var paperMaterial = MakeMaterial(new Color("#d5b97e"), roughness: paperRoughness);
        var ink = MakeMaterial(new Color("#49392e"), roughness: inkRoughness);
        var card = new Node3D { Name = name, Position = new Vector3(0.132f, 0.909f, 0.117f),
            Rotation = Vector3.Up * -0.16f };
        station.AddChild(card);
        AddPrimitive(card, new BoxMesh { Size = new Vector3(0.122f, 0.008f, 0.097f) }, Vector3.Zero, paperMaterial);
        // The strips shrink and step toward the front: row 0 is 0.08 wide at z -0.026, and row 1
        // is 0.069 wide at z -0.012.
        for(var row = 0; row < 2; row++) AddPrimitive(card,
            new BoxMesh { Size = new Vector3(0.08f - row * 0.011f, 0.001f, 0.004f) },
            new Vector3(-0.009f, 0.0045f, -0.026f + row * 0.014f), ink);
        // Rotating -π/2 about X lays the label flat facing up. A y of 0.005 sits just above the
        // paper's top face, which is at 0.004 because the box is 0.008 tall and centred.
        var timestamp = new Label3D { Name = "EvidenceTimestamp", Text = "11:59", Position = new Vector3(0f, 0.005f, 0.021f),
            Rotation = Vector3.Left * (Mathf.Pi / 2f), PixelSize = 0.00046f, FontSize = 37, OutlineSize = 0,
            Modulate = new Color("#49392e"), DoubleSided = false };
        card.AddChild(timestamp);
        return (paperMaterial, ink);
    }

    /// <summary>
    /// Both cylinders are turned π/2 about X so their axis runs along Z. The dial is slightly
    /// narrower but thicker than the rim (0.052 vs 0.049), so its faces stand just proud of the rim
    /// on both sides.
    /// </summary>
    static void BuildPrologueClock(Node3D station, StandardMaterial3D dial, StandardMaterial3D hands)
    {
        var clock = new Node3D { Name = "RepeatClock", Position = new Vector3(0.15f, 1.55f, 0f) };
        station.AddChild(clock);
        AddPrimitive(clock, new BoxMesh { Size = new Vector3(0.032f, 0.26f, 0.04f) },
            Vector3.Down * 0.13f, hands);
        AddPrimitive(clock, new CylinderMesh { TopRadius = 0.097f, BottomRadius = 0.097f, Height = 0.049f },
            Vector3.Zero, hands, null, Vector3.Right * (Mathf.Pi / 2f));
        AddPrimitive(clock, new CylinderMesh { TopRadius = 0.086f, BottomRadius = 0.086f, Height = 0.052f },
            Vector3.Zero, dial, null, Vector3.Right * (Mathf.Pi / 2f));
        // One minute hand is built per face. Its Z rotation is -24° on the Back face and +24° on
        // the Forward face, because the facing vector's sign flips. RewindPrologueClock looks the
        // hands up by these exact names.
        foreach (var facing in new[] { Vector3.Back, Vector3.Forward })
        {
            var hand = new Node3D
            {
                Name = facing == Vector3.Back ? "MinuteHandFront" : "MinuteHandBack",
                Position = facing * 0.03f,
                RotationDegrees = facing * -24f,
            };
            clock.AddChild(hand);
            // The bar is offset up by half its 0.062 length so the hand node's origin acts as the
            // pivot at the dial centre.
            AddPrimitive(hand, new BoxMesh { Size = new Vector3(0.008f, 0.062f, 0.005f) },
                Vector3.Up * 0.031f, hands);
            // This short bar is parented to the clock, not the hand, so it stays fixed when the
            // hands are rewound. It is tilted 0.07 rad about the facing axis.
            AddPrimitive(clock, new BoxMesh { Size = new Vector3(0.012f, 0.038f, 0.006f) },
                facing * 0.031f + Vector3.Up * 0.018f, hands, null, facing * 0.07f);
        }
    }

    /// <summary>
    /// Returns quietly if the site has no recorded station or the station has no clock. The front
    /// hand goes from -24° to +6° and the back hand from +24° to -6°, a 30° turn each. With reduced
    /// scare motion the new angle is set at once; otherwise it tweens over 0.8 s.
    /// </summary>
    void RewindPrologueClock(ObservatoryCaseSiteKind site)
    {
        if (!_observatoryCaseStations.TryGetValue(site, out var record)
            || record.Station.GetNodeOrNull<Node3D>("RepeatClock") is not { } clock)
            return;
        foreach (var name in new[] { "MinuteHandFront", "MinuteHandBack" })
        {
            // Unlike the clock lookup above, GetNode expects both hand names to exist under the
            // clock.
            var hand = clock.GetNode<Node3D>(name);
            var wound = Vector3.Back * (name == "MinuteHandFront" ? 6f : -6f);
            if (_reduceScareMotion) hand.RotationDegrees = wound;
            else CreateTween().TweenProperty(hand, "rotation_degrees", wound, 0.8f);
        }
    }

    /// <summary>
    /// The panel starts hidden and ignores the mouse so it never blocks clicks. The visibility
    /// subscriptions need _sessionPanel and _menu to exist before this runs.
    /// </summary>
    void BuildPrologueNoteHud(Node parent)
    {
        _prologueNote = new()
        {
            Name = "PrologueNote", Position = new(768, 24), Size = new(482, 155),
            Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _prologueNote.AddThemeStyleboxOverride("panel",
            HudPanelStyle(new("#101518ee"), new("#8a7257"), 1));
        parent.AddChild(_prologueNote);
        _prologueNoteTitle = CreateHudLabel(_prologueNote, new(16, 12), new(450, 31), 17, new("#f2e7d0"));
        _prologueNoteTitle.Name = "PrologueNoteTitle";
        _prologueNoteText = CreateHudLabel(_prologueNote, new(16, 48), new(450, 94), 15, new("#ded9cf"));
        _prologueNoteText.Name = "PrologueNoteText";
        _prologueNoteText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _sessionPanel.VisibilityChanged += HidePrologueNoteBehindMenu;
        _menu.VisibilityChanged += HidePrologueNoteBehindMenu;
    }

    /// <summary>
    /// Only hides the panel. Showing it again is left to the visibility rule at the end of
    /// PresentPrologueNotes.
    /// </summary>
    void HidePrologueNoteBehindMenu()
    {
        if (_sessionPanel.Visible || _menu.Visible) _prologueNote.Hide();
    }

    /// <summary>
    /// The note stays up for 13 seconds' worth of ticks. For example, with a tick rate of 30 at
    /// tick 600 it lasts until tick 990.
    /// </summary>
    void ShowPrologueNote(GameState state, StoryClue note)
    {
        _prologueCurrentNote = note;
        RefreshPrologueNote();
        _prologueNoteUntil = state.Tick + _simulation.Config.TickRate * 13;
    }

    /// <summary>
    /// Keeping the current note lets this rebuild both labels through GameText without a new note
    /// arriving.
    /// </summary>
    void RefreshPrologueNote()
    {
        if (_prologueCurrentNote is not { } note) return;
        _prologueNoteTitle.Text = GameText(note.Title);
        _prologueNoteText.Text = GameText(note.Text);
    }

    /// <summary>
    /// The tuple compares by value. A change of local actor, round generation, house style, layout
    /// seed (null when there is no layout) or prologue mode clears the shown sites and the pending
    /// note. Otherwise repeated calls within the same round keep what is already shown.
    /// </summary>
    void ResetStoryNoteRound(GameState state, bool prologue)
    {
        var round = (_localActorId, state.RoundGeneration, state.House.Style, state.House.Layout?.Seed, prologue);
        if (_storyNoteRound == round) return;
        _storyNoteRound = round;
        _shownStorySites.Clear();
        _prologueCurrentNote = null;
        _prologueNoteUntil = 0;
    }

    /// <summary>
    /// Only the local hider sees notes. Anyone else, or a missing case state, hides the panel after
    /// evidence is flushed.
    /// </summary>
    void PresentPrologueNotes(GameState state, ActorState local)
    {
        FlushStoryEvidence();
        if (state.ObservatoryCase is not { } caseState || local is null
            || local.Team != Team.Hider || local.Id != _localActorId)
        {
            _prologueNote.Hide();
            return;
        }
        var prologue = IsObservatoryPrologue(state);
        ResetStoryNoteRound(state, prologue);
        // The whole journal is rescanned on each call. Because _shownStorySites.Add fails for
        // sites already seen, each activated site produces its note once per round. If several new
        // sites appear in one pass, the last one's note is the one left on screen.
        foreach (var entry in caseState.Journal)
        {
            // The site is added to the shown set before its clue is looked up, so a site with no
            // clue is still marked as handled and is not retried.
            if (entry.Kind != ObservatoryCaseEventKind.StationActivated
                || entry.SiteKind is not { } site
                || entry.ActorId != _localActorId
                || !_shownStorySites.Add(site)
                || (prologue
                    ? PrologueStationClue(site)
                    : CaseStoryNotes.At(state.House.Style, site)) is not { } note) continue;
            ShowPrologueNote(state, note);
            if (prologue) RewindPrologueClock(site);
            RememberStoryEvidence(note);
        }
        FlushStoryEvidence();
        // The panel shows only while no menu is open, the local actor can act, the phase is Hiding
        // or Hunting, and the tick is before the deadline.
        _prologueNote.Visible = !_menu.Visible && !_sessionPanel.Visible
            && local.CanAct
            && (state.Phase is RoundPhase.Hiding or RoundPhase.Hunting)
            && state.Tick < _prologueNoteUntil;
    }

    /// <summary>
    /// Uses the same filters as PresentPrologueNotes but ignores the shown-once set. Non-matching
    /// entries, or sites with no clue, give an empty string. Otherwise the title and text each
    /// follow a newline so the result can be appended to a journal line.
    /// </summary>
    string StoryJournalNote(GameState state, ObservatoryCaseEvent entry)
    {
        if (entry.ActorId != _localActorId || entry.Kind != ObservatoryCaseEventKind.StationActivated
            || entry.SiteKind is not { } site)
            return "";
        var clue = IsObservatoryPrologue(state) ? PrologueStationClue(site)
            : CaseStoryNotes.At(state.House.Style, site);
        return clue is { } note ? $"\n{GameText(note.Title)}\n{GameText(note.Text)}" : "";
    }

    void BuildPublicMatchModeration()
    {
        // The button starts hidden. All three popups are children of the session panel, so they
        // share its lifetime.
        _publicModerationButton = OnlineButton(_sessionPanel, "REPORT OR BLOCK", new(226, 576), new(345, 44),
            OpenPublicMatchModeration);
        _publicModerationButton.Hide();
        _publicModerationPlayers = new PopupMenu { Name = "PublicMatchPlayers" };
        _publicModerationActions = new PopupMenu { Name = "PublicMatchModerationActions" };
        _publicReportReasons = new PopupMenu { Name = "PublicMatchReportReasons" };
        _sessionPanel.AddChild(_publicModerationPlayers);
        _sessionPanel.AddChild(_publicModerationActions);
        _sessionPanel.AddChild(_publicReportReasons);
        _publicModerationPlayers.IdPressed += OnPublicPeerSelected;
        _publicModerationActions.IdPressed += id =>
        {
            // Action id 0 opens the reason list first. Id 1 blocks straight away with no reason,
            // which SubmitPublicMatchModeration treats as a block.
            if (id == 0) _publicReportReasons.PopupCentered();
            else if (id == 1) _ = SubmitPublicMatchModeration();
        };
        _publicReportReasons.AddItem("Harassment", 1);
        _publicReportReasons.AddItem("Inappropriate name", 2);
        _publicReportReasons.AddItem("Disruptive behavior", 3);
        _publicReportReasons.AddItem("Other", 4);
        _publicReportReasons.IdPressed += id =>
        {
            // Report reason ids are the PartyReportReason values, which start at 1 with
            // "Harassment". The menu order must match the enum order. Ids outside 1..4 are ignored.
            if (id is >= 1 and <= 4)
                _ = SubmitPublicMatchModeration((PartyReportReason)id);
        };
    }

    /// <summary>
    /// Opens only when the current ticket's lobby is the matchmade lobby. Clearing the target means
    /// a report or block cannot fire until a new peer is picked.
    /// </summary>
    void OpenPublicMatchModeration()
    {
        if (_onlineClient?.Ticket.Lobby.Id is not { } lobbyId || lobbyId != _matchmadeLobbyId) return;
        _publicModerationLobby = lobbyId;
        _publicModerationTarget = null;
        RunPublicMatchModeration("LOADING PLAYERS…", async (identity, token) =>
        {
            var peers = await MatchmakingApi.ListPeersAsync(identity, lobbyId, token);
            // A null return tells RunPublicMatchModeration to leave the feedback unchanged. This
            // happens when the lobby changed or the session panel closed during the request.
            if (_publicModerationLobby != lobbyId || !_sessionPanel.Visible) return null;
            _publicModerationPeers = peers;
            if (peers.Length == 0) return "NO RECENT MATCH PEERS";
            _publicModerationPlayers.Clear();
            // Items are added with empty text and ids equal to their array index, then named by
            // RefreshPublicModerationPlayerNames.
            for (var index = 0; index < peers.Length; index++)
                _publicModerationPlayers.AddItem(string.Empty, index);
            RefreshPublicModerationPlayerNames();
            _publicModerationPlayers.PopupCentered();
            return "REPORT OR BLOCK";
        });
    }

    /// <summary>
    /// SetItemText uses the array index as the item index, so this relies on items having been
    /// added in peer order with none removed.
    /// </summary>
    void RefreshPublicModerationPlayerNames()
    {
        for (var index = 0; index < _publicModerationPeers.Length; index++)
        {
            var peer = _publicModerationPeers[index];
            _publicModerationPlayers.SetItemText(index, DisplayPlayerName(peer.PlayerId, peer.DisplayName));
        }
    }

    /// <summary>
    /// With no lobby or no selected target this does nothing. A null reason means a block, and the
    /// block result's LeftParty flag picks the message.
    /// </summary>
    Task SubmitPublicMatchModeration(PartyReportReason? reason = null)
    {
        if (_publicModerationLobby is not { } lobbyId || _publicModerationTarget is not { } peer)
            return Task.CompletedTask;
        return RunPublicMatchModeration(reason is null ? "BLOCKING PLAYER…" : "SENDING REPORT…",
            async (identity, token) =>
            {
                if (reason is { } reportReason)
                {
                    await MatchmakingApi.ReportPeerAsync(identity, lobbyId, peer.PlayerId,
                        reportReason, null, token);
                    return "REPORT SENT";
                }
                var result = await MatchmakingApi.BlockPeerAsync(identity, lobbyId, peer.PlayerId, token);
                return result.LeftParty ? "BLOCKED · YOU LEFT THE PARTY" : "PLAYER BLOCKED";
            });
    }

    /// <summary>
    /// A second request while one is running, or one for a lobby that no longer matches the ticket,
    /// is dropped without feedback. Credentials are read once up front, so a sign-out mid-request
    /// does not affect the call already running.
    /// </summary>
    async Task RunPublicMatchModeration(string pending,
        Func<PartyCredentials, CancellationToken, Task<string>> action)
    {
        if (_publicModerationBusy || _publicModerationLobby != _onlineClient?.Ticket.Lobby.Id)
            return;
        var authenticatedUser = _partyCredentials;
        if (authenticatedUser is null)
        {
            SetPublicModerationFeedback("SIGN-IN EXPIRED");
            return;
        }
        _publicModerationBusy = true;
        _publicModerationButton.Disabled = true;
        SetPublicModerationFeedback(pending);
        // The lobby id is captured so any result, or error, arriving after the menu was closed or
        // reopened for another lobby is not shown.
        var lobbyId = _publicModerationLobby;
        try
        {
            // A cancellation from _onlineUiStop is swallowed silently. Any other
            // OperationCanceledException, such as a timeout, falls through to the generic failure
            // message below.
            if (await action(authenticatedUser, _onlineUiStop.Token) is { } result
                && _publicModerationLobby == lobbyId)
                SetPublicModerationFeedback(result);
        }
        catch (OperationCanceledException) when (_onlineUiStop.IsCancellationRequested) { }
        catch (LobbyApiException exception)
        {
            // A 401 reads as an expired sign-in, and every other API status reads as a failed
            // request. The server's message goes into the tooltip.
            if (_publicModerationLobby == lobbyId) SetPublicModerationFeedback(
                exception.Status == HttpStatusCode.Unauthorized ? "SIGN-IN EXPIRED" : "MODERATION REQUEST FAILED",
                exception.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or JsonException or OperationCanceledException)
        {
            if (_publicModerationLobby == lobbyId) SetPublicModerationFeedback("MODERATION REQUEST FAILED");
        }
        finally
        {
            _publicModerationBusy = false;
            // The busy flag is always cleared. The button is re-enabled only while the node is
            // still in the tree.
            if (IsInsideTree()) _publicModerationButton.Disabled = false;
        }
    }

    /// <summary>
    /// The tooltip shows the detail when one is given and falls back to the button text.
    /// </summary>
    void SetPublicModerationFeedback(string text, string detail = null)
    {
        _publicModerationButton.Text = text;
        _publicModerationButton.TooltipText = GameText(detail ?? text);
    }

    /// <summary>
    /// Nulling the lobby makes any request still running fail its lobby check, so its feedback is
    /// discarded.
    /// </summary>
    void ClosePublicMatchModeration()
    {
        _publicModerationLobby = null;
        _publicModerationTarget = null;
        _publicModerationPeers = [];
        _publicModerationPlayers.Hide();
        _publicModerationActions.Hide();
        _publicReportReasons.Hide();
        _publicModerationButton.Hide();
        SetPublicModerationFeedback("REPORT OR BLOCK");
    }

    /// <summary>
    /// A manual setting wins unless a benchmark is running. Preset, or any benchmark run, falls
    /// back to the overall quality preset.
    /// </summary>
    AntialiasingQuality EffectiveAntialiasingQuality =>
        !_benchmarkRunning && _antialiasingQuality != AntialiasingQuality.Preset ? _antialiasingQuality
        : _graphicsQuality switch
        {
            GraphicsQuality.Performance => AntialiasingQuality.Off,
            GraphicsQuality.Balanced => AntialiasingQuality.Smaa,
            _ => AntialiasingQuality.Temporal,
        };
    /// <summary>
    /// In preset mode only Cinematic gets volumetric fog; Performance and Balanced get atmospheric
    /// fog.
    /// </summary>
    FogQuality EffectiveFogQuality => !_benchmarkRunning && _fogQuality != FogQuality.Preset ? _fogQuality
        : _graphicsQuality == GraphicsQuality.Cinematic ? FogQuality.Volumetric : FogQuality.Atmospheric;
    /// <summary>
    /// A manual setting means high-resolution only when set to High. In preset mode only Cinematic
    /// loads them.
    /// </summary>
    bool UseHighResolutionMaterials => !_benchmarkRunning && _materialQuality != MaterialQuality.Preset
        ? _materialQuality == MaterialQuality.High : _graphicsQuality == GraphicsQuality.Cinematic;
    ShadowQuality EffectiveShadowQuality =>
        !_benchmarkRunning && _shadowQuality != ShadowQuality.Preset ? _shadowQuality
        : _graphicsQuality switch
        {
            GraphicsQuality.Performance => ShadowQuality.Low,
            GraphicsQuality.Balanced => ShadowQuality.Medium,
            _ => ShadowQuality.High,
        };

    /// <summary>
    /// A missing settings file leaves every GetValue on its default. Quality is clamped to 0..2, so
    /// an out-of-range number such as 5 becomes 2. HORROR_TAG_QUALITY is matched by name ignoring
    /// case, and IsDefined rejects numeric strings that fall outside the enum.
    /// </summary>
    void ConfigureGraphics()
    {
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        _graphicsQuality = (GraphicsQuality)Math.Clamp((int)settings.GetValue("graphics", "quality",
            (int)GraphicsQuality.Balanced), 0, 2);
        _fullscreen = (bool)settings.GetValue("graphics", "fullscreen", false);
        _antialiasingQuality = ReadGraphicsOption<AntialiasingQuality>(settings, "antialiasing");
        _fogQuality = ReadGraphicsOption<FogQuality>(settings, "fog");
        _materialQuality = ReadGraphicsOption<MaterialQuality>(settings, "materials");
        _shadowQuality = ReadGraphicsOption<ShadowQuality>(settings, "shadows");
        if (Enum.TryParse(OS.GetEnvironment("HORROR_TAG_QUALITY"), true, out GraphicsQuality overrideQuality)
            && Enum.IsDefined(overrideQuality)) _graphicsQuality = overrideQuality;
        ApplyGraphicsQuality();
        ApplyFullscreen();
    }

    /// <summary>
    /// Options are stored as enum names. A missing, misspelt or undefined name yields default(T),
    /// the enum's zero value.
    /// </summary>
    static T ReadGraphicsOption<T>(ConfigFile settings, string key) where T : struct, Enum
    {
        return Enum.TryParse((string)settings.GetValue("graphics", key, ""), out T value)
            && Enum.IsDefined(value) ? value : default;
    }

    /// <summary>
    /// Loading before saving keeps the file's other keys and sections intact.
    /// </summary>
    static void SaveGraphicsOption(string key, Variant value)
    {
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        settings.SetValue("graphics", key, value);
        settings.Save("user://settings.cfg");
    }

    void ApplyGraphicsQuality()
    {
        // The shared profile refresh resets fog, so the area-specific fog below must come after
        // it.
        ApplyGraphicsQuality(GetViewport(), _worldEnvironment.Environment);
        // Reapply the selected search-area depth and atmosphere after the shared profile refresh.
        if (_presentOutbuildings || _presentCaseYards)
            SetOutbuildingFog(_worldEnvironment.Environment, _outbuildingMist);
        else if (_presentRailDepot)
            SetOutbuildingFog(_worldEnvironment.Environment, _railDepotFog);
        // Materials are swapped only when the tier actually changes, which avoids reloading on
        // every apply.
        if (_loadedHighResolutionMaterials != UseHighResolutionMaterials)
        {
            _loadedHighResolutionMaterials = UseHighResolutionMaterials;
            SwapMansionMaterialTier();
        }
        RefreshDisplayPreviewQuality();
        _nextLightBudgetAt = 0;
    }

    static Environment CreateManorEnvironment() => new()
    {
        BackgroundMode = Environment.BGMode.Color,
        BackgroundColor = new("#030404"),
        AmbientLightSource = Environment.AmbientSource.Color,
        AmbientLightColor = new("#788696"),
        AmbientLightEnergy = ManorAmbientEnergy,
        FogEnabled = true,
        FogLightColor = new("#090d12"),
        FogDensity = 0.009f,
    };
}

/*
 * Keeps a dossier of story-note keys the player has recorded, persists it in a versioned config
 * file, and shows it in a field-notes panel. It also swaps real names for aliases when
 * streamer-safe names or case-clip protection is on, and runs the case survivor profile picker.
 * Notes enter through RememberStoryEvidence, which only marks the set dirty; FlushStoryEvidence
 * later merges the set with the file on disk and writes it back. Opening the panel flushes first,
 * then builds the picker from FieldNotesFor filtered by recorded keys. The picker index and
 * _recordedFieldNotes must stay in the same order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Godot;
using HorrorTag.Core;
using HorrorTag.Godot;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Yields lazily in a fixed order: shared station notes for the map, then survivor profile
    /// notes whose lead map is this style, then prologue clues (Observatory only).
    /// RefreshStoryFieldNotes keeps that order, so it decides the picker's item order.
    /// </summary>
    private static IEnumerable<(ObservatoryCaseSiteKind Station, StoryClue Note)> FieldNotesFor(HouseStyle style)
    {
        foreach (var station in StoryStations)
            if (CaseStoryNotes.At(style, station) is { } note) yield return (station, note);
        foreach (var profile in CaseSurvivorProfiles.Where(profile => profile.LeadMap == style))
            yield return (profile.ExitSite, profile.Note);
        if (style == HouseStyle.Observatory)
        {
            foreach (ObservatoryCaseSiteKind site in Enum.GetValues<ObservatoryCaseSiteKind>())
                if (PrologueStationClue(site) is { } note) yield return (site, note);
        }
    }

    /// <summary>
    /// The notes are stored as one pipe-joined string. Empty entries are dropped, so a missing or
    /// empty value gives an empty set.
    /// </summary>
    private static HashSet<string> ReadStoryEvidence(ConfigFile file)
    {
        var stored = file.GetValue("dossier", "notes", "").AsString();
        return stored.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Notes are merged only when the file loads and carries the current version. Otherwise the
    /// in-memory set is left as it is, and nothing is ever removed from it.
    /// </summary>
    private void LoadStoryEvidence()
    {
        using var file = new ConfigFile();
        if (file.Load(StoryEvidenceSettings) == Error.Ok && file.GetValue("dossier", "version", 0).AsInt32() == StoryEvidenceVersion)
            _storyEvidence.UnionWith(ReadStoryEvidence(file));
    }

    /// <summary>
    /// Nothing is recorded during a route diagnostic, benchmark or diagnostic capture. The dirty
    /// flag is raised only when Add reports a key that was not already there, so repeat clues cause
    /// no write.
    /// </summary>
    private void RememberStoryEvidence(StoryClue clue)
    {
        if (_caseRouteDiagnostic is null && !_benchmarkRunning && !DiagnosticCapture && _storyEvidence.Add(clue.Key))
            _storyEvidenceDirty = true;
    }

    /// <summary>
    /// Does nothing unless there are unsaved notes and any retry delay has passed. The ".lock" file
    /// is opened with FileShare.None, so if another process holds it the constructor throws
    /// IOException and the save is retried later.
    /// </summary>
    private void FlushStoryEvidence()
    {
        if (!_storyEvidenceDirty || Time.GetTicksMsec() < _storyEvidenceRetryAt) return;
        try
        {
            var path = ProjectSettings.GlobalizePath(StoryEvidenceSettings);
            using var lockStream = new FileStream(
                path + ".lock", FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.None);
            using var file = new ConfigFile();
            // Notes already on disk, perhaps saved by another running instance, are merged in
            // before writing, so the save never drops them. A missing file just means this is the
            // first save.
            var load = file.Load(StoryEvidenceSettings);
            if (load == Error.Ok)
            {
                var version = file.GetValue("dossier", "version", 0);
                // A file with another version makes the save fail instead of being overwritten
                // with this version's layout.
                if (version.AsInt32() != StoryEvidenceVersion)
                    throw new IOException("Unsupported field notes version.");
                _storyEvidence.UnionWith(ReadStoryEvidence(file));
            }
            else if (load != Error.FileNotFound)
            {
                throw new IOException("The previous field notes could not be read.");
            }

            file.SetValue("dossier", "version", StoryEvidenceVersion);
            // Keys are sorted ordinally, so the same set always produces the same file text.
            file.SetValue("dossier", "notes", string.Join('|', _storyEvidence.Order(StringComparer.Ordinal)));
            // The file is written to a temporary path and then moved over the real one with
            // overwrite. If the write fails, the previous notes file stays untouched.
            if (file.Save(TemporaryStoryEvidenceSettings) != Error.Ok)
                throw new IOException("The new field notes could not be written.");
            File.Move(
                ProjectSettings.GlobalizePath(TemporaryStoryEvidenceSettings), path, true);
            // The flag is cleared only after the move succeeds. Any failure above leaves it set,
            // so the next flush tries again.
            _storyEvidenceDirty = false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught. They delay the next attempt by 3000 ms of
            // engine ticks and tell the player. Any other exception propagates.
            _storyEvidenceRetryAt = Time.GetTicksMsec() + 3000ul;
            ShowActionFeedback(GameText("Your field notes could not be saved. Retrying…"));
        }
    }

    private void BuildStoryFieldNotes(CanvasLayer layer, Control dossier)
    {
        // Evidence is loaded before the panel exists, so the first refresh already has the saved
        // counts.
        LoadStoryEvidence();
        _readFieldNotes = OnlineButton(
            dossier, "FIELD NOTES", new Vector2(369, 25), new Vector2(236, 38), OpenStoryFieldNotes);
        _readFieldNotes.Name = "ReadFieldNotes";

        _fieldNotesPanel = new ColorRect { Name = "FieldNotes", Color = new("#101618"), Size = new(1280, 720), Visible = false };
        layer.AddChild(_fieldNotesPanel);
        StyleMenuHeading(OnlineText(_fieldNotesPanel, "Field notes",
            new Vector2(90, 48), new Vector2(565, 62), 43));
        _fieldNotesBack = OnlineButton(
            _fieldNotesPanel, "BACK", new Vector2(1030, 58), new Vector2(160, 40), CloseStoryFieldNotes);
        AddMenuRule(_fieldNotesPanel, new(90, 125), new(1100, 1));
        _fieldNotesMap = OnlineText(_fieldNotesPanel, "",
            new Vector2(90, 156), new Vector2(1010, 51), 28);
        _fieldNotesPicker = CreateEvidencePicker(_fieldNotesPanel, "Field notes", new Vector2(90, 235), new Vector2(650, 48));
        // Choosing a different note only redraws the source and body. The list itself is rebuilt
        // in RefreshStoryFieldNotes.
        _fieldNotesPicker.ItemSelected += _ => PresentStoryFieldNote();
        _fieldNotesSource = OnlineText(_fieldNotesPanel, "",
            new Vector2(90, 307), new Vector2(1000, 38), 19);
        _fieldNotesBody = OnlineText(_fieldNotesPanel, "",
            new Vector2(90, 363), new Vector2(860, 220), 27);
        _fieldNotesBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _fieldNotesBody.VerticalAlignment = VerticalAlignment.Top;
    }

    private void OpenStoryFieldNotes()
    {
        // Flushing first saves newly gathered notes and pulls in notes written elsewhere, so the
        // counts below match the disk.
        if (_onlineBusy) return;
        FlushStoryEvidence();
        // The map comes from the dossier's selected item id, which is narrowed to a byte before
        // becoming a HouseStyle.
        _fieldNotesStyle = (HouseStyle)(byte)_dossierMap.GetSelectedId();
        _evidenceRoom.Hide();
        _fieldNotesPanel.Show();
        RefreshStoryFieldNotes();
        // The picker is hidden when no notes are recorded, so focus then falls back to BACK.
        if (_fieldNotesPicker.Visible) _fieldNotesPicker.GrabFocus();
        else _fieldNotesBack.GrabFocus();
    }

    private void CloseStoryFieldNotes()
    {
        _fieldNotesPanel.Hide();
        ShowEvidenceRoom();
        _readFieldNotes.GrabFocus();
    }

    private void RefreshStoryFieldNotes()
    {
        // Does nothing unless the panel is open, so callers can call this freely.
        if (_fieldNotesPanel is not { Visible: true }) return;
        var allNotes = FieldNotesFor(_fieldNotesStyle).ToArray();
        // The previous index is read before Clear resets it, so the same position can be restored
        // afterwards.
        var selected = _fieldNotesPicker.Selected;
        _recordedFieldNotes = allNotes
            .Where(candidate => _storyEvidence.Contains(candidate.Note.Key))
            .ToArray();
        // Shows recorded against available notes for the map, e.g. 3 of 7 found reads "3/7 notes".
        _fieldNotesMap.Text = GameFormat("{0} · {1}/{2} notes",
            GameText(MapName(_fieldNotesStyle)), _recordedFieldNotes.Length, allNotes.Length);
        _fieldNotesPicker.Clear();
        foreach (var (_, note) in _recordedFieldNotes)
            _fieldNotesPicker.AddItem(GameText(note.Title));
        _fieldNotesPicker.Visible = _recordedFieldNotes.Length > 0;
        if (_fieldNotesPicker.Visible)
            _fieldNotesPicker.Select(Math.Clamp(selected, 0, _recordedFieldNotes.Length - 1));
        PresentStoryFieldNote();
    }

    private void PresentStoryFieldNote()
    {
        // After Clear with no items the picker reports -1, which shows the hint instead of
        // indexing the empty array.
        if (_fieldNotesPicker.Selected < 0)
        {
            _fieldNotesSource.Text = string.Empty;
            _fieldNotesBody.Text = GameText("Investigate either opening station to record a note here.");
            return;
        }
        // Picker indices line up with _recordedFieldNotes because items were added in that array's
        // order.
        var (station, note) = _recordedFieldNotes[_fieldNotesPicker.Selected];
        _fieldNotesSource.Text = GameFormat("Recorded at {0}",
            GameText(CaseMapRules.GetSite(_fieldNotesStyle, station).Name));
        _fieldNotesBody.Text = GameText(note.Text);
    }

    /// <summary>
    /// Either flag turns on aliasing: the player's streamer setting, or the protection set through
    /// SetCaseClipNameProtection.
    /// </summary>
    private bool UseSafeDisplayNames => _streamerSafeNames || _caseClipNameProtection;
    private void BuildStreamerNameSettings(ConfigFile settings)
    {
        // The setting defaults to off. The name inputs are masked before the toggle is built, so
        // they match the stored value straight away.
        _streamerSafeNames = (bool)settings.GetValue(
            "accessibility", "streamer_safe_names", false);
        ApplyStreamerNameInputs();
        AddAccessibilityToggle(
            "Streamer-safe names",
            "Replace player names with aliases and hide custom room names.",
            new(165, 393),
            _streamerSafeNames,
            SetStreamerSafeNames);
    }

    private void SetStreamerSafeNames(bool enabled)
    {
        _streamerSafeNames = enabled;
        RefreshStreamerNamePresentation();
    }

    private void SetCaseClipNameProtection(bool enabled)
    {
        // Unchanged values return early. Otherwise the visible feedback and cached debrief are
        // cleared so text built with the old naming is not left on screen.
        if (_caseClipNameProtection == enabled) return;
        _caseClipNameProtection = enabled;
        _actionFeedbackUntil = 0;
        _actionFeedback.Text = string.Empty;
        _observatoryCaseDebriefShown = null;
        RefreshPublicModerationPlayerNames();
    }

    /// <summary>
    /// Drops every cached string that may hold names, so each is rebuilt under the new naming. The
    /// roster poll is forced to run again.
    /// </summary>
    private void RefreshStreamerNamePresentation()
    {
        ApplyStreamerNameInputs();
        RefreshPublicModerationPlayerNames();
        _observatoryCaseDebriefShown = null;
        _roundCommandFeedback = string.Empty;
        _actionFeedbackUntil = 0;
        _actionFeedback.Text = string.Empty;
        _rosterPollTime = 0;
        // The cached roster is reused only if it belongs to the current lobby; otherwise the
        // roster text is blanked.
        var displayRoster = _onlineRosterForDisplay?.Lobby.Id == _onlineClient?.Ticket.Lobby.Id
            ? _onlineRosterForDisplay : null;
        _onlineRosterText = displayRoster is null ? string.Empty
            : OnlineRosterText(displayRoster, _onlineCurrentSnapshot);
        if (displayRoster is not null) RefreshVoiceRoster(displayRoster);
        if (_waitingRoster is { } waiting)
        {
            RefreshStartingHunter(waiting);
            RefreshHunterNomination(waiting);
        }
        // The score text is rebuilt only once a round has ended with a winner.
        if (_simulation?.State is { Phase: RoundPhase.HidersWon or RoundPhase.HauntedWon } state)
            _sessionRoster.Text = BuildRoundScoreText(state);
        SetPartyView(_partyView);
        RefreshPartyControls();
        _partyFeedback.Text = string.Empty;
        // Room rows are detached and freed so the list is rebuilt with room names or aliases to
        // match.
        foreach (var row in _onlineRooms.GetChildren(false))
        {
            _onlineRooms.RemoveChild(row);
            row.QueueFree();
        }
    }

    private void ApplyStreamerNameInputs()
    {
        // Masks the typed text of the four name fields while aliasing is on.
        foreach (var input in new[] { _onlineName, _onlineRoomName, _friendsName, _partyDisplayName })
            input.Secret = UseSafeDisplayNames;
    }

    private string DisplayActorName(ActorState actor) =>
        DisplayPlayerName(actor.Id, actor.DisplayName);

    private string DisplayActorName(GameState state, Guid id, string fallback) =>
        state.Actors.TryGetValue(id, out var actor) ? DisplayActorName(actor) : fallback;

    private string DisplayPlayerName(Guid playerId, string displayName)
    {
        if (!UseSafeDisplayNames) return displayName;
        // The local player always reads as "You", whether matched by local actor id or online
        // ticket id.
        if (playerId == _localActorId || playerId == _onlineClient?.Ticket.PlayerId)
            return GameText("You");
        // Other players get an alias from _streamerPlayers, scoped by the lobby id, or Guid.Empty
        // when there is no online client.
        return GameFormat("Player {0}",
            _streamerPlayers.Get(_onlineClient?.Ticket.Lobby.Id ?? Guid.Empty, playerId));
    }

    private string DisplayLobbyName(OnlineLobby lobby)
    {
        // Rooms use one shared Guid.Empty scope, since aliases must stay stable across the whole
        // room list.
        if (!UseSafeDisplayNames) return lobby.Name;
        // A stable alias, rather than ordered table position, keeps a disappearing room from
        // making every later room look like a different one.
        return GameFormat("Room {0}", _streamerRooms.Get(Guid.Empty, lobby.Id));
    }

    private string DisplayPartyName(Guid memberId, string displayName)
    {
        // Party members are aliased within the current party's id, and the local member reads as
        // "You".
        if (!UseSafeDisplayNames) return displayName;
        if (memberId == _partyCredentials?.MemberId) return GameText("You");
        return GameFormat("Party member {0}",
            _streamerPartyMembers.Get(_partyView?.Id ?? Guid.Empty, memberId));
    }

    // Case incidents deliberately retain their actor-linked wire format, but a streamer must not
    // see a disclosed name appear in a local public story or post-round readout.
    private string DisplayIncidentDetail(WorldIncident incident)
    {
        // Only these incident kinds are rewritten. Other kinds, or no running simulation, return
        // the detail unchanged.
        if (!UseSafeDisplayNames ||
            _simulation?.State is not { } state || incident.Kind is not (
            IncidentKind.DoorToggled or IncidentKind.CaseDoorListen or IncidentKind.CaseRescueSignal or
            IncidentKind.SurvivorRescued or IncidentKind.SurvivorEscaped or IncidentKind.ActorCaptured))
            return incident.Detail;

        // Maps each real display name to the text shown in its place. Ordinal keys match the exact
        // name text.
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var actorId in new[] { incident.SourceActorId, incident.TargetActorId })
        {
            // Missing ids, actors no longer in the state and blank names are skipped.
            if (actorId == null || !state.Actors.TryGetValue(actorId.Value, out var actor) ||
                string.IsNullOrWhiteSpace(actor.DisplayName)) continue;
            // Name disclosures are intentionally public, and two players can disclose the same
            // friendly name. Keep duplicate case strings independent while naming every speaker.
            aliases[actor.DisplayName] = aliases.ContainsKey(actor.DisplayName) &&
                                         incident.SourceActorId != incident.TargetActorId
                ? GameText("A player")
                : DisplayActorName(actor);
        }
        // Example: two different actors both named "Sam" give one key "Sam", which the second pass
        // sets to "A player", because one string cannot stand for two aliases.
        return ReplaceVisibleNames(incident.Detail, aliases);
    }

    private string ProtectCaseClipFeedback(string text)
    {
        // Only case-clip protection triggers this. The streamer setting alone leaves the text
        // unchanged.
        if (!_caseClipNameProtection ||
            _simulation?.State is not { } state) return text;
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var actor in state.Actors.Values)
        {
            if (string.IsNullOrWhiteSpace(actor.DisplayName)) continue;
            // Every actor in the state is a candidate. A name shared by several actors becomes "A
            // player" rather than any one actor's alias.
            aliases[actor.DisplayName] = aliases.ContainsKey(actor.DisplayName)
                ? GameText("A player") : DisplayActorName(actor);
        }
        return ReplaceVisibleNames(text, aliases);
    }

    private static string ReplaceVisibleNames(string text, Dictionary<string, string> aliases)
    {
        // With no names there is nothing to match, which also avoids building an empty
        // alternation.
        if (aliases.Count == 0) return text;
        // Names are escaped so they match literally, and the longest come first. For "Ann" and
        // "Anna", the text "Anna" matches whole instead of stopping at "Ann".
        var names = string.Join('|', aliases.Keys.OrderByDescending(name => name.Length)
            .Select(Regex.Escape));
        // The lookarounds refuse matches next to a letter or digit, so "Sam" is not replaced
        // inside "Samuel". Without IgnoreCase each match equals its key exactly, so the lookup
        // cannot miss.
        return Regex.Replace(text,
            $@"(?<![\p{{L}}\p{{N}}])(?:{names})(?![\p{{L}}\p{{N}}])",
            match => aliases[match.Value], RegexOptions.CultureInvariant);
    }

    private void BuildCaseSurvivorSelection(CanvasLayer layer)
    {
        using (var settings = new ConfigFile())
        {
            // The load result is not checked. A missing file gives the "" default, and an id with
            // no matching profile gives a null preference.
            settings.Load("user://settings.cfg");
            var stored = settings.GetValue(SurvivorSettingsSection, "profile", "").AsString();
            _preferredCaseSurvivor = Array.Find(
                CaseSurvivorProfiles, profile => profile.Id == stored);
        }
        // Four entry points open the same panel, each passing its own host so closing returns
        // there.
        OnlineButton(_evidenceRoom, "SURVIVOR PROFILE", new(748, 616), new(214, 49),
            () => OpenCaseSurvivorSelection(_evidenceRoom));
        OnlineButton(_friendsNightPanel, "SURVIVOR PROFILE", new(90, 306), new(324, 34),
            () => OpenCaseSurvivorSelection(_friendsNightPanel));
        _soloSurvivorProfile = OnlineButton(_soloSetup, "SURVIVOR PROFILE", new(455, 429), new(183, 40),
            () => OpenCaseSurvivorSelection(_soloSetup));
        _lobbySurvivorProfile = OnlineButton(_sessionPanel, "SURVIVOR PROFILE", new(40, 451), new(234, 44),
            () => OpenCaseSurvivorSelection(_sessionPanel));
        _lobbySurvivorProfile.Hide();
        _soloSetup.VisibilityChanged += RefreshSoloSurvivorProfile;
        _soloMode.ItemSelected += _ => RefreshSoloSurvivorProfile();
        RefreshSoloSurvivorProfile();

        _caseSurvivorPanel = new ColorRect { Name = "CaseSurvivorProfiles", Color = new("#111719"),
            Size = new(1280, 720), Visible = false };
        layer.AddChild(_caseSurvivorPanel);
        StyleMenuHeading(OnlineText(
            _caseSurvivorPanel, "Survivor profiles", new(90, 48), new(800, 62), 43));
        OnlineButton(_caseSurvivorPanel, "BACK", new(1030, 58), new(160, 40),
            () => CloseCaseSurvivorSelection());
        AddMenuRule(_caseSurvivorPanel, new(90, 125), new(1100, 1));
        _caseSurvivorPicker = CreateEvidencePicker(
            _caseSurvivorPanel, "Case survivor profile", new(90, 158), new(620, 49));
        // Item 0 is "No profile", so picker index is profile index plus one.
        _caseSurvivorPicker.AddItem("No profile", 0);
        foreach (var profile in CaseSurvivorProfiles) _caseSurvivorPicker.AddItem(profile.Name);
        _caseSurvivorPicker.ItemSelected += _ => RefreshCaseSurvivorSelection();
        _caseSurvivorBio = OnlineText(_caseSurvivorPanel, "", new(90, 232), new(620, 182), 19);
        _caseSurvivorBio.Name = "CaseSurvivorBio";
        AddMenuRule(_caseSurvivorPanel, new(90, 421), new(620, 1));
        StyleMenuHeading(OnlineText(
            _caseSurvivorPanel, "Personal evidence lead", new(754, 159), new(436, 42), 24));
        _caseSurvivorLead = OnlineText(_caseSurvivorPanel, "", new(754, 223), new(436, 280), 16);
        _caseSurvivorLead.Name = "CaseSurvivorLead";
        _caseSurvivorStatus = OnlineText(_caseSurvivorPanel, "", new(90, 439), new(620, 33), 16);
        OnlineText(_caseSurvivorPanel, "Your personal lead appears in the objective guide.",
            new(90, 486), new(620, 44), 17);
        _selectCaseSurvivor = OnlineButton(_caseSurvivorPanel, "SELECT PROFILE", new(90, 548),
            new(620, 50), SaveCaseSurvivorSelection);
        StylePrimaryButton(_selectCaseSurvivor);
    }

    /// <summary>
    /// The solo button shows only while solo setup is open in Case mode. It is re-checked when the
    /// panel's visibility or mode changes.
    /// </summary>
    private void RefreshSoloSurvivorProfile() =>
        _soloSurvivorProfile.Visible = _soloSetup.Visible &&
                                       SoloMenuMode() == MatchMode.Case;

    private void OpenCaseSurvivorSelection(Control origin)
    {
        // Re-entry is ignored while the panel is open, so the first origin and focus are not
        // overwritten.
        if (_onlineBusy || _caseSurvivorPanel.Visible) return;
        _survivorProfileOrigin = origin;
        _survivorProfileReturnFocus = GetViewport().GuiGetFocusOwner();
        // With no preference FindIndex returns -1, and +1 selects "No profile".
        _caseSurvivorPicker.Select(Array.FindIndex(
            CaseSurvivorProfiles, profile => profile == _preferredCaseSurvivor) + 1);
        RefreshCaseSurvivorSelection();
        origin.Hide();
        _caseSurvivorPanel.Show();
        _caseSurvivorPicker.GrabFocus();
    }

    private void CloseCaseSurvivorSelection(bool restoreOrigin = true)
    {
        // The dropdown popup is closed too, so it cannot stay floating over the next screen.
        _caseSurvivorPicker.GetPopup().Hide();
        _caseSurvivorPanel.Hide();
        if (restoreOrigin)
        {
            _survivorProfileOrigin?.Show();
            // The earlier focus owner is refocused only if it still exists and is visible.
            if (_survivorProfileReturnFocus is { } rememberedFocus &&
                GodotObject.IsInstanceValid(rememberedFocus) &&
                rememberedFocus.IsVisibleInTree()) rememberedFocus.GrabFocus();
        }
        _survivorProfileOrigin = null;
        _survivorProfileReturnFocus = null;
    }

    private bool TryCloseCaseSurvivorSelection(InputEvent input)
    {
        if (!_caseSurvivorPanel.Visible ||
            !input.IsActionPressed("ui_cancel") && !input.IsActionPressed(ControllerPauseAction))
            return false;
        // Cancel first closes an open dropdown, and only a second press closes the panel. Either
        // way the input is consumed, and true tells the caller it was handled.
        if (_caseSurvivorPicker.GetPopup().Visible)
        {
            _caseSurvivorPicker.GetPopup().Hide();
            _caseSurvivorPicker.GrabFocus();
        }
        else CloseCaseSurvivorSelection();
        GetViewport().SetInputAsHandled();
        return true;
    }

    /// <summary>
    /// Index 0 and the unselected state (-1) both mean no profile.
    /// </summary>
    private SurvivorProfile? PreviewCaseSurvivor() =>
        _caseSurvivorPicker.Selected <= 0 ? null : CaseSurvivorProfiles[_caseSurvivorPicker.Selected - 1];

    private void RefreshCaseSurvivorSelection()
    {
        var preview = PreviewCaseSurvivor();
        // Saving is disabled while the preview equals the saved choice.
        _selectCaseSurvivor.Disabled = preview == _preferredCaseSurvivor;
        _caseSurvivorStatus.Text = _preferredCaseSurvivor is { } selected
            ? GameFormat("Selected · {0}", selected.Name) : GameText("No profile selected");
        if (preview is null)
        {
            _caseSurvivorBio.Text = "Play without character callouts.";
            _caseSurvivorLead.Text = string.Empty;
            return;
        }
        _caseSurvivorBio.Text = $"{GameText(preview.Occupation)}\n\n{GameText(preview.Background)}";
        // The lead counts as verified once the profile's own note key is in the dossier.
        var verified = _storyEvidence.Contains(preview.Note.Key);
        var exit = GameText(CaseMapRules.GetSite(preview.LeadMap, preview.ExitSite).Name);
        var clue = GameText(CaseMapRules.GetSite(preview.LeadMap, preview.ClueSite).Name);
        _caseSurvivorLead.Text = $"{GameText(MapName(preview.LeadMap))}\n\n{GameText(preview.Lead)}\n" +
                                 $"{GameFormat("Examine {0} yourself, then leave through {1}.", clue, exit)}\n\n" +
                                 GameText(verified
                                     ? "Verified in your dossier." : "Unverified in your dossier.");
    }

    private void SaveCaseSurvivorSelection()
    {
        var preview = PreviewCaseSurvivor();
        using var settings = new ConfigFile();
        // Existing settings are loaded first so other sections of the file survive the save.
        settings.Load("user://settings.cfg");
        settings.SetValue(SurvivorSettingsSection, "profile", preview?.Id ?? "");
        if (settings.Save("user://settings.cfg") != Error.Ok)
        {
            _caseSurvivorStatus.Text = "Could not save your survivor profile.";
            return;
        }
        // The preference changes only after the save succeeds. On failure the panel stays open
        // with an error.
        _preferredCaseSurvivor = preview;
        CloseCaseSurvivorSelection();
    }
}

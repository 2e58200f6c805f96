/*
 * Presents two HUD features for the local player: a survivor companion that speaks voiced or
 * silent subtitled callouts during observatory case rounds, and a four-option team ping wheel with
 * a notice for incoming pings. PresentCaseSurvivor reads the case journal from a saved cursor and
 * turns the local player's own events into one voice cue. It hands that cue to
 * ShowSurvivorCallout, which picks a clip and sets the subtitle deadline that later calls check.
 * Opening the menu or session panel clears any callout through handlers wired in
 * BuildCaseSurvivorSubtitles, so that builder needs both panels to exist first. Ping input only
 * queues a teamwork action, while received pings are stored by ReceiveTeamPing and shown until
 * they expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Creates the voice player first, because callouts need it, then adds a hidden subtitle panel
    /// that ignores the mouse to the given layer.
    /// </summary>
    private void BuildCaseSurvivorSubtitles(Node layer)
    {
        BuildSurvivorSpeech();
        _caseSurvivorSubtitlePanel = new Panel
        {
            Name = "CaseSurvivorSubtitle",
            Position = new Vector2(330, 424),
            Size = new Vector2(620, 92),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _caseSurvivorSubtitlePanel.AddThemeStyleboxOverride("panel", HudPanelStyle(
            new Color("#101518ed"), new Color("#625643"), 1));
        layer.AddChild(_caseSurvivorSubtitlePanel);
        _caseSurvivorSubtitle = CreateHudLabel(_caseSurvivorSubtitlePanel, new Vector2(14, 10),
            new Vector2(592, 74), 15, new Color("#eee1c8"));
        _caseSurvivorSubtitle.Name = "CaseSurvivorSubtitleText";
        _caseSurvivorSubtitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _caseSurvivorSubtitle.HorizontalAlignment = HorizontalAlignment.Center;
        // Both handlers fire on show and on hide, so a menu opened mid-callout stops the voice at
        // once rather than waiting for the next presentation pass.
        _sessionPanel.VisibilityChanged += HideCaseSurvivorSubtitlesBehindMenus;
        _menu.VisibilityChanged += HideCaseSurvivorSubtitlesBehindMenus;
    }

    private void HideCaseSurvivorSubtitlesBehindMenus()
    {
        // Closing a panel also raises the event, but nothing is cleared unless one of the two
        // panels is still visible.
        if (_sessionPanel.Visible || _menu.Visible) ClearSurvivorCallout();
    }

    private void PresentCaseSurvivor(GameState state)
    {
        // The survivor profile preview is shown only in Case mode, while waiting, with an online
        // client that is connected.
        var lobbyProfilePreview = state.MatchMode == MatchMode.Case &&
            state.Phase == RoundPhase.Waiting && _onlineClient?.Status == OnlineConnectionState.Connected;
        _lobbySurvivorProfile.Visible = lobbyProfilePreview;
        // If the survivor picker was opened from the session panel and the preview no longer
        // applies, the picker is closed.
        if (ReferenceEquals(_survivorProfileOrigin, _sessionPanel) && !lobbyProfilePreview)
            CloseCaseSurvivorSelection();
        var caseState = state.ObservatoryCase;
        // A missing case, the Waiting phase or a local actor that is not a hider resets the
        // tracked actor, so the next qualifying state starts tracking again below.
        if (caseState is null || state.Phase == RoundPhase.Waiting ||
            state.Actors.GetValueOrDefault(_localActorId) is not { Team: Team.Hider } local)
        {
            _caseSurvivorActor = null;
            ClearSurvivorCallout();
            return;
        }

        // A new local actor or round generation restarts tracking, and the cursor jumps to the
        // journal's current end so earlier entries never trigger speech.
        if (_caseSurvivorActor != local.Id || _caseSurvivorGeneration != state.RoundGeneration)
        {
            _caseSurvivorActor = local.Id;
            _caseSurvivorGeneration = state.RoundGeneration;
            _activeCaseSurvivor = _preferredCaseSurvivor;
            _caseSurvivorJournalIndex = caseState.Journal.Count;
            _caseSurvivorPendingDepartures.Clear();
            ClearSurvivorCallout();
        }
        // Verified evidence is stored even outside Hiding/Hunting, so it survives into the
        // debrief.
        if (PersonalCaseLead(state) is (var profile, CasePersonalLeadStatus.Verified))
            RememberStoryEvidence(profile.Note);
        if (state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting))
        {
            ClearSurvivorCallout();
            return;
        }
        var active = _activeCaseSurvivor;
        // Being audible gates speech and exit feedback but not journal reading, so entries read
        // while muted by menus or incapacity are dropped, not replayed later.
        var audible = local.CanAct && !_menu.Visible && !_sessionPanel.Visible;
        SurvivorVoiceCue? cue = null;
        // Rescue entries overwrite the cue while Discovery uses ??=, so a rescue wins in either
        // order: Discovery then Rescued gives Rescued, and Rescued then Discovery keeps Rescued.
        while (_caseSurvivorJournalIndex < caseState.Journal.Count)
        {
            var entry = caseState.Journal[_caseSurvivorJournalIndex++];
            // Activating the dome signal or garage shutter yourself queues the matching exit. It is
            // announced later, once the case reports that exit as ready.
            if (entry.Kind == ObservatoryCaseEventKind.StationActivated &&
                entry.SiteKind is ObservatoryCaseSiteKind.DomeSignal or ObservatoryCaseSiteKind.GarageShutter &&
                entry.ActorId == local.Id)
                _caseSurvivorPendingDepartures.Add(entry.SiteKind == ObservatoryCaseSiteKind.DomeSignal
                    ? ObservatoryCaseSiteKind.DomeExit
                    : ObservatoryCaseSiteKind.GarageExit);
            if (entry.Kind == ObservatoryCaseEventKind.Rescued &&
                entry.TargetActorId == local.Id)
            {
                cue = entry.ActorId == local.Id
                    ? SurvivorVoiceCue.SelfReleased
                    : SurvivorVoiceCue.Rescued;
                // Rescue entries skip the discovery test below.
                continue;
            }
            // Discovery counts only when the local actor activates the active survivor's clue site
            // on that survivor's lead map.
            if (active is null || state.House.Style != active.LeadMap ||
                entry.ActorId != local.Id || entry.Kind != ObservatoryCaseEventKind.StationActivated ||
                entry.SiteKind != active.ClueSite) continue;
            cue ??= SurvivorVoiceCue.Discovery;
        }
        // ToArray snapshots the ready exits because the loop removes from the pending collection
        // it filters; exits that are not ready stay pending for later calls.
        foreach (var departed in _caseSurvivorPendingDepartures.Where(caseState.ExitReady).ToArray())
        {
            _caseSurvivorPendingDepartures.Remove(departed);
            // Exit feedback is held back when a rescue line is about to play, so the two do not
            // compete.
            if (audible && cue is not SurvivorVoiceCue.Rescued and not SurvivorVoiceCue.SelfReleased)
                ShowActionFeedback(GameFormat("Exit open · {0}",
                    GameText(CurrentCaseSite(state.House.Style, departed).Name)));
            // An exit cue replaces only no cue or Discovery, so the first ready exit handled here
            // decides; it is PersonalExit when that exit is the survivor's exit on its lead map.
            if (cue is null or SurvivorVoiceCue.Discovery)
                cue = active is not null && departed == active.ExitSite && state.House.Style == active.LeadMap
                    ? SurvivorVoiceCue.PersonalExit : SurvivorVoiceCue.OtherExit;
        }
        if (audible && active is not null && cue is { } callout) ShowSurvivorCallout(active, callout);
        // The subtitle stays up until the deadline set by ShowSurvivorCallout; past it, or when no
        // longer audible, clearing also stops the clip.
        if (!audible || Time.GetTicksMsec() >= _caseSurvivorSubtitleUntil)
        {
            ClearSurvivorCallout();
            return;
        }
        _caseSurvivorSubtitlePanel.Show();
    }

    /// <summary>
    /// Yields null unless the active survivor was chosen for the current local actor, its lead map
    /// is the current house, a case exists and the prologue is not running.
    /// </summary>
    private (SurvivorProfile Profile, CasePersonalLeadStatus Status)? PersonalCaseLead(GameState state)
    {
        if (_activeCaseSurvivor is not { } profile || _caseSurvivorActor != _localActorId ||
            profile.LeadMap != state.House.Style || state.ObservatoryCase is not { } caseState ||
            IsObservatoryPrologue(state)) return null;
        return (profile, CasePersonalLeadRules.Status(
            caseState.Journal, _localActorId, profile.ClueSite, profile.ExitSite));
    }

    private string PersonalCaseLeadGuide(GameState state, ActorState actor)
    {
        // The guide goes empty once this survivor's note is remembered, which happens when the
        // lead reaches Verified.
        if (!actor.CanAct || PersonalCaseLead(state) is not var (profile, status) ||
            _storyEvidence.Contains(profile.Note.Key)) return "";
        var site = GameText(CurrentCaseSite(profile.LeadMap, profile.ClueSite).Name);
        var exit = GameText(CurrentCaseSite(profile.LeadMap, profile.ExitSite).Name);
        return status switch
        {
            CasePersonalLeadStatus.FindEvidence => GameFormat("Personal lead · Examine {0} yourself, then leave through {1}.", site, exit),
            CasePersonalLeadStatus.ReachExit => GameFormat("Evidence checked · Leave through {0} to verify your lead.", exit),
            CasePersonalLeadStatus.Missed => GameText("A teammate examined your evidence. You can retry this lead in another round."),
            _ => ""
        };
    }

    private string PersonalCaseLeadDebrief(GameState state)
    {
        // The leading blank line lets callers append this straight onto other debrief text; it is
        // empty unless the lead is Verified.
        if (PersonalCaseLead(state) is not (var profile, CasePersonalLeadStatus.Verified)) return "";
        return "\n\n" + GameFormat("Personal lead verified · {0}", GameText(profile.FindingTitle)) +
            "\n" + GameText(profile.Finding);
    }

    private void BuildSurvivorSpeech()
    {
        // Sending the survivor bus into the effects bus makes effects volume and mute also apply
        // to survivor speech.
        AudioServer.SetBusSend(EnsureAudioBus(SurvivorSpeechBus), EffectsBus);
        _caseSurvivorVoice = new AudioStreamPlayer
        {
            Name = "CaseSurvivorVoice",
            Bus = SurvivorSpeechBus,
            VolumeDb = -5
        };
        AddChild(_caseSurvivorVoice);
    }

    /// <summary>
    /// An undefined cue value throws instead of showing empty text.
    /// </summary>
    private static string SurvivorVoiceText(SurvivorProfile profile, SurvivorVoiceCue cue) => cue switch
    {
        SurvivorVoiceCue.Discovery => profile.Discovery,
        SurvivorVoiceCue.PersonalExit => profile.RouteOpen,
        SurvivorVoiceCue.OtherExit => "The route is open. Let's get out.",
        SurvivorVoiceCue.Rescued => profile.Recovered,
        SurvivorVoiceCue.SelfReleased => "I'm free. I need to move.",
        _ => throw new ArgumentOutOfRangeException(nameof(cue))
    };

    private static string SurvivorVoicePath(string profileId, string locale, SurvivorVoiceCue cue,
        bool generated = false)
    {
        var name = cue switch
        {
            SurvivorVoiceCue.Discovery => "discovery",
            SurvivorVoiceCue.PersonalExit => "personal-exit",
            SurvivorVoiceCue.OtherExit => "other-exit",
            SurvivorVoiceCue.Rescued => "rescued",
            SurvivorVoiceCue.SelfReleased => "self-released",
            _ => throw new ArgumentOutOfRangeException(nameof(cue))
        };
        var root = generated
            ? "res://assets/audio/survivors/generated"
            : "res://assets/audio/survivors";
        return $"{root}/{profileId}/{(locale == "nl" ? "nl" : "en")}/{name}.wav";
    }

    private void ShowSurvivorCallout(SurvivorProfile profile, SurvivorVoiceCue cue)
    {
        // Any clip that is playing is stopped first, so only one callout sounds at a time.
        StopSurvivorSpeech();
        _caseSurvivorSpeech = cue;
        // With no usable clip the subtitle stays up for the fixed silent duration.
        var duration = SilentSurvivorSubtitleMs;
        var locale = TranslationServer.GetLocale();
        // The recorded clip is tried first and the generated one second; the generated flag is set
        // only when the fallback supplied the clip.
        var localized = LoadSurvivorSpeech(SurvivorVoicePath(profile.Id, locale, cue));
        var clip = localized is not null ? localized
            : LoadSurvivorSpeech(SurvivorVoicePath(profile.Id, locale, cue, true));
        _caseSurvivorSpeechGenerated = localized is null && clip is not null;
        if (clip is not null)
        {
            _caseSurvivorVoice.Stream = clip;
            _caseSurvivorVoice.Play();
            // A 2.0 s clip gives ceil(2000) + 450 = 2450 ms, while a 1.0 s clip gives 1450 ms,
            // which is raised to the 1800 ms floor.
            duration = Math.Max(1800, (int)Math.Ceiling(clip.GetLength() * 1000) + 450);
        }
        // The deadline is an absolute engine tick in milliseconds and is compared against
        // Time.GetTicksMsec in PresentCaseSurvivor.
        _caseSurvivorSubtitleUntil = Time.GetTicksMsec() + (ulong)duration;
        RefreshSurvivorSubtitle();
    }

    /// <summary>
    /// Looping clips and lengths outside 0.15 to 12 seconds are rejected, which caps a voiced
    /// subtitle at about 12450 ms.
    /// </summary>
    private static AudioStreamWav? LoadSurvivorSpeech(string path)
    {
        if (!ResourceLoader.Exists(path)) return null;
        if (ResourceLoader.Load<AudioStreamWav>(path, null, ResourceLoader.CacheMode.Reuse)
                is not { LoopMode: AudioStreamWav.LoopModeEnum.Disabled } clip ||
            clip.GetLength() is not (>= 0.15 and <= 12))
            return null;
        return clip;
    }

    private void StopSurvivorSpeech()
    {
        // The generated flag is reset even when nothing is playing, so a silent callout never
        // carries the generated-voice header.
        _caseSurvivorSpeechGenerated = false;
        if (_caseSurvivorVoice.Stream is null) return;
        _caseSurvivorVoice.Stop();
        _caseSurvivorVoice.Stream = null;
    }

    private void ClearSurvivorCallout()
    {
        StopSurvivorSpeech();
        _caseSurvivorSpeech = null;
        // A zero deadline reads as already expired on the next presentation pass.
        _caseSurvivorSubtitleUntil = 0;
        _caseSurvivorSubtitlePanel.Hide();
    }

    /// <summary>
    /// Speech counts as audible only while the player is running and neither bus 0 nor the effects
    /// bus is muted.
    /// </summary>
    private bool IsSurvivorSpeechAudible() =>
        _caseSurvivorVoice.Playing && !AudioServer.IsBusMute(0) &&
        !AudioServer.IsBusMute(AudioServer.GetBusIndex(EffectsBus));

    private void RefreshSurvivorSubtitle()
    {
        // Without an active survivor or current cue the previous subtitle text is left as it is.
        if (_activeCaseSurvivor is not { } profile || _caseSurvivorSpeech is not { } cue) return;
        var header = _caseSurvivorSpeechGenerated
            ? profile.Name + " · " + GameText("AI-generated voice")
            : profile.Name;
        _caseSurvivorSubtitle.Text = header + "\n" + GameText(SurvivorVoiceText(profile, cue));
    }

    /// <summary>
    /// Removes roles of actors that have left the state, records actors seen for the first time
    /// without rebuilding them, and rebuilds only when team, archetype or appearance changed.
    /// </summary>
    private void UpdateTagPresentation()
    {
        if (_simulation is null) return;
        foreach (var id in _presentedActorRoles.Keys.Where(id =>
            !_simulation.State.Actors.ContainsKey(id)).ToArray())
            _presentedActorRoles.Remove(id);
        foreach (var actor in _simulation.State.Actors.Values)
        {
            var role = new PresentedActorRole(actor.Team, actor.HunterArchetype, actor.Appearance);
            if (!_presentedActorRoles.TryGetValue(actor.Id, out var rendered))
                _presentedActorRoles[actor.Id] = role;
            else if (rendered != role)
            {
                RebuildActorRoleVisual(actor);
                _presentedActorRoles[actor.Id] = role;
            }
        }
        if (!_simulation.State.Actors.TryGetValue(_localActorId, out var local)) return;
        // A different local actor is recorded without feedback; only a later team change to
        // Haunted on the same actor shows the hunter title.
        if (_presentedLocalActorId != local.Id)
        {
            _presentedLocalActorId = local.Id;
            _presentedLocalTeam = local.Team;
            return;
        }
        if (_presentedLocalTeam == local.Team) return;
        _presentedLocalTeam = local.Team;
        if (local.Team == Team.Haunted)
            ShowActionFeedback(HunterProfile.For(local.HunterArchetype).Title);
    }

    private void RebuildActorRoleVisual(ActorState actor)
    {
        // The old node, animation state and hunter audio are all dropped before the new visual is
        // made, so no stale node stays keyed to this id.
        ForgetHunterAnimationPresentation(actor.Id);
        if (_actorNodes.Remove(actor.Id, out var old)) old.QueueFree();
        RemoveHunterAudio(actor.Id);
        var visual = actor.Team == Team.Haunted
            ? CreateHunterVisual(actor.HunterArchetype, actor.Appearance.HunterAdornment)
            : CreateHiderVisual(actor.Appearance);
        AddChild(visual);
        _actorNodes[actor.Id] = visual;
        AttachHunterAudio(actor);
    }

    private void BuildTeamPingHud(CanvasLayer layer)
    {
        // The diamond order top, left, bottom, right matches the D-pad indices 0 to 3 used in
        // HandleTeamPingInput; TeamPingOptions and _teamPingChoices need at least four entries
        // each.
        Vector2[] positions =
        [
            new(495, 258), new(294, 330), new(495, 402), new(696, 330)
        ];
        for (var index = 0; index < positions.Length; index++)
        {
            var label = CreateHudLabel(layer, positions[index], new Vector2(290, 42), 17, new Color("#f3deac"));
            label.Name = "TeamPing" + TeamPingOptions[index].Label;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.Hide();
            _teamPingChoices[index] = label;
        }
        _teamPingNotice = CreateHudLabel(layer, new Vector2(290, 438),
            new Vector2(700, 48), 16, new Color("#f3deac"));
        _teamPingNotice.Name = "TeamPingNotice";
        _teamPingNotice.HorizontalAlignment = HorizontalAlignment.Center;
        _teamPingNotice.Hide();
    }

    /// <summary>
    /// Besides the send rules, at least one other human hider who is neither captured nor escaped
    /// must remain; bots do not count.
    /// </summary>
    private static bool CanOpenTeamPingWheel(GameState state, ActorState local) =>
        TeamPingRules.CanSend(state, local) && state.Actors.Values.Any(actor => actor.Id != local.Id &&
            actor.Team == Team.Hider && !actor.IsBot && actor.Condition is not
                (ActorCondition.Captured or ActorCondition.Escaped));

    /// <summary>
    /// Only the four ping actions are accepted from the teamwork queue.
    /// </summary>
    private bool CanSendQueuedTeamPing(GameState state, ActorState local) =>
        !_menu.Visible && !_sessionPanel.Visible && !RitualIntroActive && CanOpenTeamPingWheel(state, local) &&
        _queuedTeamwork is TeamworkAction.PingDanger or TeamworkAction.PingHelp or
            TeamworkAction.PingLocation or TeamworkAction.PingItem;

    /// <summary>
    /// Returns true when the input was consumed; any blocking condition also closes the wheel.
    /// </summary>
    private bool HandleTeamPingInput(GameState state, InputEvent input)
    {
        if (_menu.Visible || _sessionPanel.Visible || RitualIntroActive ||
            !state.Actors.TryGetValue(_localActorId, out var local) || !CanOpenTeamPingWheel(state, local))
        {
            _teamPingWheelOpen = false;
            return false;
        }
        if (input.IsActionPressed(TeamPingWheelAction))
        {
            _teamPingWheelOpen = !_teamPingWheelOpen;
            return true;
        }
        if (!_teamPingWheelOpen) return false;
        if (input.IsActionPressed("ui_cancel"))
        {
            _teamPingWheelOpen = false;
            return true;
        }
        // D-pad buttons map directly to indices, and a key press maps slot 1 to index 0; an
        // unmatched or out-of-range value selects nothing.
        var index = input switch
        {
            InputEventJoypadButton { Pressed: true } joypad => joypad.ButtonIndex switch
            {
                JoyButton.DpadUp => 0,
                JoyButton.DpadLeft => 1,
                JoyButton.DpadDown => 2,
                JoyButton.DpadRight => 3,
                _ => -1
            },
            InputEventKey { Pressed: true, Echo: false } => ReadSlot(input) - 1,
            _ => -1
        };
        if (index >= 0 && index < TeamPingOptions.Length)
        {
            _queuedTeamwork = TeamPingOptions[index].Action;
            _teamPingWheelOpen = false;
            return true;
        }
        // While the wheel is open, mouse motion is swallowed and other unmatched input is passed
        // on.
        return input is InputEventMouseMotion;
    }

    private bool ReceiveTeamPing(WorldIncident incident)
    {
        // Every team ping incident counts as handled, even one the local player may not receive
        // and therefore never stores.
        if (incident.Kind != IncidentKind.TeamPing) return false;
        if (_simulation is not null && _simulation.State.Actors.TryGetValue(_localActorId, out var local) &&
            TeamPingRules.CanReceive(_simulation.State, incident, local, _simulation.Config.TickRate))
        {
            _visibleTeamPing = incident;
            _teamPingReceivedAt = Time.GetTicksMsec();
        }
        return true;
    }

    private void PresentTeamPingHud(GameState state, ActorState local, bool inMatch)
    {
        // Leaving the match or losing ping eligibility closes the wheel before labels are drawn.
        if (!inMatch || !CanOpenTeamPingWheel(state, local)) _teamPingWheelOpen = false;
        for (var index = 0; index < _teamPingChoices.Length; index++)
        {
            var label = _teamPingChoices[index];
            label.Visible = _teamPingWheelOpen;
            if (_teamPingWheelOpen)
            {
                var option = TeamPingOptions[index];
                var cap = _usingController
                    ? GameFormat("D-pad {0}", GameText(option.Input))
                    : KeyCap($"slot_{index + 1}");
                label.Text = $"{cap}  {GameText(option.Label)}";
            }
        }
        var now = Time.GetTicksMsec();
        // A ping is hidden 5000 ms of wall-clock time after arrival or at its expiry tick,
        // whichever comes first, or once it can no longer be received.
        if (_visibleTeamPing is not { } incident || !inMatch || now - _teamPingReceivedAt >= 5000 ||
            state.Tick >= TeamPingRules.ExpiresAtTick(incident, _simulation!.Config.TickRate) ||
            !TeamPingRules.CanReceive(state, incident, local, _simulation.Config.TickRate) ||
            !TeamPingRules.TryGetKind(incident, out var kind))
        {
            // The stored ping is kept across brief hides during play and dropped only outside
            // Hiding/Hunting.
            if (state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting)) _visibleTeamPing = null;
            _teamPingNotice.Hide();
            return;
        }
        // If the source actor is not found, the name falls back to "Teammate".
        var sourceName = incident.SourceActorId == local.Id ? GameText("You")
            : state.Actors.TryGetValue(incident.SourceActorId.GetValueOrDefault(), out var source)
                ? DisplayActorName(source) : null;
        var place = DescribeTeamPingLocation(local, incident);
        _teamPingNotice.Text = $"{GameText(kind.ToString())} · {sourceName ?? GameText("Teammate")} · {place}";
        // The notice is hidden while the wheel is open so the two do not overlap.
        _teamPingNotice.Visible = !_teamPingWheelOpen;
    }
}

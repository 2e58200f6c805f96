/*
 * Runs a listening drill in which the player hears spatial sound cues through a dedicated 3D
 * listener and identifies each one, then saves the results as JSON. OpenListeningDrill enters the
 * Setup phase, and the action button drives AdvanceListeningDrill to build the trial list and step
 * through trials. StartListeningTrial places the listener and switches to Playing.
 * UpdateListeningDrill runs each frame: it fires the cue after an onset delay and moves to Answer
 * when the trial time runs out. AnswerListeningTrial records the choice and reveals the result.
 * All steps share _listeningPhase, _listeningTrial, _listeningTrials and the two answer lists, and
 * RefreshListeningDrill redraws the screen from them after every change.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Builds the hidden drill panel once, with its two pickers, one answer button per slot in
    /// _listeningChoices and the action button.
    /// </summary>
    private void BuildListeningDrill(CanvasLayer layer, Button entry)
    {
        _listeningEntry = entry;
        _listeningDrill = new ColorRect { Name = "ListeningDrill", Color = new Color("#101618"), Size = new Vector2(1280, 720), Visible = false };
        layer.AddChild(_listeningDrill);
        StyleMenuHeading(OnlineText(_listeningDrill, "Listening drill", new Vector2(90, 48), new Vector2(800, 62), 43));
        var back = OnlineButton(_listeningDrill, "BACK", new Vector2(1030, 58), new Vector2(160, 40), CloseListeningDrill);
        AddMenuRule(_listeningDrill, new Vector2(90, 125), new Vector2(1100, 1));

        // Item 0 is a placeholder, and RefreshListeningDrill keeps the start button disabled while
        // it is selected, so picking a device has to trigger a refresh.
        _listeningDevice = AddPicker("Listening device", 90, ["Choose device", "Headphones", "Speakers", "Other"]);
        _listeningDevice.ItemSelected += _ => RefreshListeningDrill();
        // Items follow AudioMixOptions order, and the selected index is cast directly to
        // AudioMixPreset, so that order must match the enum values.
        _listeningMix = AddPicker("Game mix", 650, AudioMixOptions.Select(option => option.Noun).ToArray());
        OptionButton AddPicker(string label, float x, string[] choices)
        {
            OnlineText(_listeningDrill, label, new Vector2(x, 158), new Vector2(530, 30), 17);
            var picker = new OptionButton { TooltipText = label, Position = new Vector2(x, 192), Size = new Vector2(540, 42) };
            StyleMenuButton(picker);
            _listeningDrill.AddChild(picker);
            foreach (var choice in choices) picker.AddItem(choice);
            return picker;
        }

        _listeningInstructions = OnlineText(_listeningDrill, "", new Vector2(90, 245), new Vector2(1100, 115), 21);
        _listeningInstructions.VerticalAlignment = VerticalAlignment.Top;
        for (int index = 0; index < _listeningChoices.Length; index++)
        {
            // Copies the loop variable so that each button's lambda captures its own slot index.
            int choice = index;
            // Buttons sit 370 pixels apart, starting at x = 90.
            _listeningChoices[index] = OnlineButton(_listeningDrill, "", new Vector2(90 + index * 370, 382), new Vector2(350, 51), () => AnswerListeningTrial(choice));
        }
        _listeningAction = OnlineButton(_listeningDrill, "", new Vector2(90, 486), new Vector2(350, 52), AdvanceListeningDrill);
        StylePrimaryButton(_listeningAction);
        back.FocusNeighborBottom = back.GetPathTo(_listeningMix);
        // The listener is parented to the root rather than the panel so it can be positioned in
        // world space; it only becomes current when a trial starts.
        _listeningEar = new AudioListener3D { Name = "ListeningDrillEar" };
        AddChild(_listeningEar);
    }

    private void OpenListeningDrill()
    {
        // Remembers the player's mix so CloseListeningDrill can restore it, because starting the
        // drill applies the chosen preset globally.
        _listeningPreviousMix = _audioMixPreset;
        // Resets the device to the placeholder, so the device must be chosen again on every visit.
        _listeningDevice!.Select(0);
        _listeningMix!.Select((int)_audioMixPreset);
        _listeningPhase = ListeningPhase.Setup;
        _practiceMenu!.Hide();
        _listeningDrill!.Show();
        RefreshListeningDrill();
        _listeningDevice.GrabFocus();
    }

    private void CloseListeningDrill()
    {
        // Clearing _listeningPosition makes UpdateListeningDrill return false from the next frame
        // on, and the listener, mix and danger score are all put back.
        StopListeningCue();
        _listeningPosition = null;
        _listeningEar!.ClearCurrent();
        ApplyAudioMixPreset(_listeningPreviousMix);
        ResetDangerScore();
        _listeningDrill!.Hide();
        _practiceMenu!.Show();
        _listeningEntry!.GrabFocus();
    }

    private void AdvanceListeningDrill()
    {
        switch (_listeningPhase)
        {
            case ListeningPhase.Setup:
                // Refuses to start if the master bus (index 0), the effects, music or voice bus is
                // muted, or all voices are muted, because any of these would silence some cues.
                if (AudioServer.IsBusMute(0) || AudioServer.IsBusMute(AudioServer.GetBusIndex(EffectsBus))
                    || AudioServer.IsBusMute(AudioServer.GetBusIndex(MusicBus))
                    || AudioServer.IsBusMute(AudioServer.GetBusIndex(VoiceBus)) || _muteAllVoices)
                {
                    _listeningInstructions!.Text = GameText(
                        "Enable game audio and proximity voice in Settings before starting.");
                    return;
                }
                ApplyAudioMixPreset((AudioMixPreset)_listeningMix!.Selected);
                // Takes every cue except Left and Right and shuffles it with the fixed
                // ListeningSeed, so the identification order is the same on every run and can be
                // matched to the seed in the report.
                var order = Enum.GetValues<ListeningCue>().Where(cue => !IsListeningDirection(cue)).ToArray();
                new Random(ListeningSeed).Shuffle(order);
                var directions = new[]
                {
                    ListeningCue.Left, ListeningCue.Right, ListeningCue.Left, ListeningCue.Right,
                };
                // Directions use the shared random source, so their order varies between runs; the
                // trial list always ends with these four trials, two Left and two Right.
                Random.Shared.Shuffle(directions);
                _listeningTrials = [.. order, .. directions];
                _listeningAnswers.Clear();
                _listeningDirectionAnswers.Clear();
                _listeningTrial = 0;
                _listeningPlays = 0;
                StartListeningTrial();
                break;
            // Starting again from Ready or Answer replays the current cue, and StartListeningTrial
            // counts each replay in _listeningPlays.
            case ListeningPhase.Ready or ListeningPhase.Answer:
                StartListeningTrial();
                break;
            case ListeningPhase.Revealed:
                _listeningTrial++;
                // Past the last trial the position is cleared, which stops per-frame updates and
                // leaves only the save action.
                if (_listeningTrial == _listeningTrials!.Length)
                {
                    _listeningPhase = ListeningPhase.Complete;
                    _listeningPosition = null;
                    RefreshListeningDrill();
                    break;
                }
                _listeningPlays = 0;
                _listeningPhase = ListeningPhase.Ready;
                RefreshListeningDrill();
                break;
            case ListeningPhase.Complete:
                // Each press writes a new file, because the file name includes a fresh GUID.
                SaveListeningReport();
                break;
        }
    }

    private void StartListeningTrial()
    {
        // Stopping first undoes any breath, door or voice state left over from the previous play
        // before the listener is moved.
        StopListeningCue();
        ResetDangerScore();
        var cue = _listeningTrials![_listeningTrial];
        var position = ListeningCuePosition(cue);
        _listeningPosition = position;
        _listeningActor = ListeningActor(position.Ear, position.EarFloor);
        var toSource = position.Source - position.Ear;
        var earFront = SpatialPosition(position.Ear, position.EarFloor, 1.55f);
        // Direction trials always face world forward, so Left and Right mean the same thing every
        // time. Other trials face the source horizontally, unless it is within 0.1 units of the
        // ear, where normalising the offset would be degenerate.
        var front = IsListeningDirection(cue) || toSource.LengthSquared() < 0.01f
            ? Vector3.Forward : ToWorldPoint(System.Numerics.Vector2.Normalize(toSource), 0f);
        _listeningEar!.LookAtFromPosition(earFront, earFront + front);
        _listeningEar.MakeCurrent();
        ApplyRoomAcoustics(AcousticRules.RoomAt(position.World.House, position.EarFloor, position.Ear), 8);
        _listeningElapsed = 0;
        _listeningFired = false;
        // The play count is stored with the answer, so replays show up in the saved results.
        _listeningPlays++;
        _listeningPhase = ListeningPhase.Playing;
        RefreshListeningDrill();
    }

    private void AnswerListeningTrial(int index)
    {
        // Clicks are ignored outside the Answer phase, and so is any index past the cue's option
        // list.
        if (_listeningPhase != ListeningPhase.Answer) return;
        var cue = _listeningTrials![_listeningTrial];
        var options = ListeningAnswers(cue);
        if (index >= options.Length) return;
        var selected = options[index];
        (IsListeningDirection(cue) ? _listeningDirectionAnswers : _listeningAnswers)
            .Add(new(cue.ToString(), selected.ToString(), selected == cue, _listeningPlays));
        _listeningPhase = ListeningPhase.Revealed;
        RefreshListeningDrill();
        _listeningAction!.GrabFocus();
    }

    private void RefreshListeningDrill()
    {
        bool setup = _listeningPhase == ListeningPhase.Setup;
        // The pickers can only be changed during Setup; afterwards the set must keep one device
        // and one mix.
        _listeningDevice!.Disabled = _listeningMix!.Disabled = !setup;
        _listeningAction!.Disabled = _listeningPhase == ListeningPhase.Playing || (setup && _listeningDevice.Selected == 0);
        bool answering = _listeningPhase == ListeningPhase.Answer;
        // Once every trial is done the index equals the length, so the default cue stands in only
        // to keep the lookups below valid.
        var cue = _listeningTrial < _listeningTrials!.Length ? _listeningTrials[_listeningTrial] : default;
        var options = answering ? ListeningAnswers(cue) : [];
        for (int index = 0; index < _listeningChoices.Length; index++)
        {
            _listeningChoices[index].Visible = index < options.Length;
            if (index < options.Length) _listeningChoices[index].Text = ListeningLabel(options[index]);
        }
        // Shows a one-based trial number, so index 0 of 12 reads "Trial 1 of 12".
        string progress = GameFormat("Trial {0} of {1}", _listeningTrial + 1, _listeningTrials!.Length);
        _listeningInstructions!.Text = _listeningPhase switch
        {
            ListeningPhase.Setup => GameText(
                "Choose your physical device and game mix. Listen with your usual volume and keep "
                + "the device and volume the same for the whole set."),
            ListeningPhase.Ready => progress,
            ListeningPhase.Playing => progress + "\n" + GameText("Listen…"),
            ListeningPhase.Answer => progress + "\n" + GameText(IsListeningDirection(cue)
                    ? "Where did the sound come from?" : "What did you hear?"),
            ListeningPhase.Revealed => IsListeningDirection(cue)
                    ? GameText("Answer recorded.") : GameFormat("You chose {0}. The cue was {1}.",
                        ListeningLabel(Enum.Parse<ListeningCue>(_listeningAnswers[^1].Answer)), ListeningLabel(cue)),
            _ => GameFormat(
                "You identified {0} of {1} cues and {2} of {3} directions. Save the results "
                + "before trying another mix.",
                _listeningAnswers.Count(item => item.Correct), _listeningAnswers.Count,
                _listeningDirectionAnswers.Count(item => item.Correct), _listeningDirectionAnswers.Count),
        };
        _listeningAction.Text = _listeningPhase switch
        {
            ListeningPhase.Setup => "START LISTENING",
            ListeningPhase.Ready or ListeningPhase.Playing => "PLAY CUE",
            ListeningPhase.Answer => "REPLAY CUE",
            ListeningPhase.Revealed => "NEXT TRIAL",
            _ => "SAVE RESULTS",
        };
        if (answering) _listeningChoices[0].GrabFocus();
    }

    /// <summary>
    /// Limits the choices to the cue's family. For example, ThroughFloor offers Stairwell,
    /// ThroughFloor and Ceiling, while HeldBreath and Whisper fall to the default pair.
    /// </summary>
    private static ListeningCue[] ListeningAnswers(ListeningCue cue) => cue switch
    {
        ListeningCue.OpenDoor or ListeningCue.AjarDoor or ListeningCue.ClosedDoor =>
            [ListeningCue.OpenDoor, ListeningCue.AjarDoor, ListeningCue.ClosedDoor],
        ListeningCue.Stairwell or ListeningCue.ThroughFloor or ListeningCue.Ceiling =>
                    [ListeningCue.Stairwell, ListeningCue.ThroughFloor, ListeningCue.Ceiling],
        ListeningCue.Indoors or ListeningCue.Outdoors => [ListeningCue.Indoors, ListeningCue.Outdoors],
        ListeningCue.Left or ListeningCue.Right => [ListeningCue.Left, ListeningCue.Right],
        _ => [ListeningCue.HeldBreath, ListeningCue.Whisper],
    };

    private static bool IsListeningDirection(ListeningCue cue) => cue is ListeningCue.Left or ListeningCue.Right;

    private static string ListeningLabel(ListeningCue cue) => GameText(cue switch
    {
        ListeningCue.OpenDoor => "Open doorway", ListeningCue.AjarDoor => "Ajar door",
        ListeningCue.ClosedDoor => "Closed door", ListeningCue.Stairwell => "Through the stairs",
        ListeningCue.ThroughFloor => "Through the floor", ListeningCue.Ceiling => "Ceiling warning",
        ListeningCue.Indoors => "Indoors", ListeningCue.Outdoors => "Outdoors",
        ListeningCue.HeldBreath => "Held breath", ListeningCue.Whisper => "Nearby whisper",
        ListeningCue.Left => "Left", _ => "Right",
    });

    private void SaveListeningReport()
    {
        string directory = ProjectSettings.GlobalizePath("user://listening-results");
        // The UTC timestamp and GUID keep repeated saves from overwriting each other.
        string fileName = $"listening-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json";
        var build = ReadDesktopBuildIdentity();
        var report = new
        {
            SchemaVersion = 2, Seed = ListeningSeed, BuildVersion = build.Version, BuildSequence = build.Sequence,
            AttemptNumber = build.Attempt, SavedAt = DateTimeOffset.UtcNow, OperatingSystem = OS.GetName(),
            AudioDriver = AudioServer.GetDriverName(), PhysicalAudioDevice = _listeningDevice!.Selected switch
            { 1 => "headphones", 2 => "speakers", _ => "other" },
            GameMix = _audioMixPreset.ToString(), Correct = _listeningAnswers.Count(answer => answer.Correct),
            Results = _listeningAnswers,
            DirectionCorrect = _listeningDirectionAnswers.Count(answer => answer.Correct),
            DirectionResults = _listeningDirectionAnswers,
        };
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, fileName), JsonSerializer.Serialize(
                report, new JsonSerializerOptions { WriteIndented = true }));
            _listeningInstructions!.Text = GameFormat("Saved listening results to {0}", "user://listening-results/" + fileName);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _listeningInstructions!.Text = GameText("Could not save the listening results.");
        }
    }

    /// <summary>
    /// Returns false when the drill is hidden or has no active trial position. Otherwise it keeps
    /// the adaptive score updating in every phase and runs the trial timer only while Playing.
    /// </summary>
    private bool UpdateListeningDrill(float delta)
    {
        if (_listeningDrill is not { Visible: true } || _listeningPosition is not { } position
            || _listeningActor is not { } actor) return false;
        UpdateAdaptiveScore(position.World, actor, false, 0, delta);
        if (_listeningPhase != ListeningPhase.Playing) return true;
        // Clamping delta to 0.1 seconds means a long frame stall advances the trial by at most 0.1
        // seconds.
        _listeningElapsed += Math.Clamp(delta, 0, 0.1f);
        // The cue fires once per play, on the first frame at or after the onset time.
        if (!_listeningFired && _listeningElapsed >= ListeningOnset)
        {
            _listeningFired = true;
            PlayListeningCue(_listeningTrials![_listeningTrial], position, actor);
        }
        AdvanceListeningWhisper(position, actor);
        // After ListeningTrialSeconds the cue is stopped and the answer buttons appear.
        if (_listeningElapsed < ListeningTrialSeconds) return true;
        StopListeningCue();
        _listeningPhase = ListeningPhase.Answer;
        RefreshListeningDrill();
        return true;
    }

    private void PlayListeningCue(ListeningCue cue, ListeningPosition position, ActorState actor)
    {
        // Held breath and whisper have no sound stream of their own: the first flags the listener
        // actor and the second starts a simulated proximity voice.
        if (cue == ListeningCue.HeldBreath) { actor.IsHoldingBreath = true; return; }
        if (cue == ListeningCue.Whisper) { StartListeningWhisper(position); return; }
        if (cue == ListeningCue.Ceiling)
        {
            PlayCeilingDropWarningAudio(position.World.House, actor, position.SourceFloor,
                position.Source, SpatialPosition(position.Source, position.SourceFloor, 3.61f));
            return;
        }
        // Other cues are routed through the house from the source, and nothing plays if the route
        // is inaudible.
        var route = RouteHunterSound(position.World.House, actor, position.SourceFloor, position.Source,
            SpatialPosition(position.Source, position.SourceFloor, 1.55f), 29);
        if (!route.Audible) return;
        // Room and direction cues share a cached latch rattle, door and floor cues share a cached
        // scratch, and both are created on first use.
        var stream = cue is ListeningCue.Indoors or ListeningCue.Outdoors or ListeningCue.Left or ListeningCue.Right
            ? _listeningRoomPulse ??= HorrorAudio.LatchRattle()
            : _wraithRelease ??= HorrorAudio.WraithSurfaceScratch(true);
        // Volume is -6 dB minus the loss along the route.
        PlaySpatialContactSound(stream, route.Position, route.Bus, -6 - route.LossDb, 1, 0, false);
    }

    private void StopListeningCue()
    {
        if (_listeningActor is not null) _listeningActor.IsHoldingBreath = false;
        // Puts back the door opening saved in _listeningDoorOpening and clears the reference, so a
        // repeated call changes nothing more.
        if (_listeningChangedDoor is { } door) door.Opening = _listeningDoorOpening;
        _listeningChangedDoor = null;
        foreach (var voice in _doorContactVoices)
            if (voice.Playing) voice.Stop();
        // Removes the simulated speaker from the remote voice table and disposes its voice, so it
        // cannot linger into the next trial.
        if (_listeningSpeaker is { } speaker && _remoteVoices.Remove(speaker.Id, out var remoteVoice))
        {
            remoteVoice.Dispose();
        }
        _listeningSpeaker = null;
        _listeningVoice = null;
    }

    private void StartListeningWhisper(ListeningPosition position)
    {
        // With voices muted the whisper trial plays nothing.
        if (_muteAllVoices) return;
        // The whisper packets are encoded once and reused on every play.
        _listeningWhisperPackets ??= CreateListeningWhisperPackets();
        var speaker = ListeningActor(position.Source, position.SourceFloor);
        _listeningSpeaker = speaker;
        _listeningVoice = CreateProximityVoice();
        // Registering under the speaker's id lets the normal proximity-voice path present the
        // whisper as if it came from another player.
        _remoteVoices.Add(speaker.Id, _listeningVoice);
        _listeningPacketIndex = 0;
    }

    private void AdvanceListeningWhisper(ListeningPosition position, ActorState listener)
    {
        if (_listeningVoice is not { } voice || _listeningSpeaker is not { } speaker
            || _listeningWhisperPackets is not { } packets) return;
        double now = Time.GetTicksMsec() / 1000.0;
        // Releases 50 packets per second after onset, plus one immediately. For example, 0.1 s
        // past onset gives 1 + 5 = 6 packets due, capped at the packet count.
        int due = Math.Min(packets.Length, 1 + (int)((_listeningElapsed - ListeningOnset) * 50));
        while (_listeningPacketIndex < due) voice.Buffer.Enqueue(packets[_listeningPacketIndex++], now);
        PresentProximityVoice(position.World.House, listener, speaker,
            SpatialPosition(speaker.Position, speaker.Floor, 1.55f), voice, now);
    }

    private static byte[][] CreateListeningWhisperPackets()
    {
        using var source = HorrorAudio.SpectatorBreath();
        using var encoder = new VoiceEncoder();
        var bytes = source.Data;
        // Treats the stream data as 16-bit little-endian PCM, so each two bytes make one sample;
        // dividing by 32768 scales it into [-1, 1).
        var samples = new float[bytes.Length / 2];
        for (int index = 0; index < samples.Length; index++)
            samples[index] = System.Buffers.Binary.BinaryPrimitives
                .ReadInt16LittleEndian(bytes.AsSpan(index * 2)) / 32768f;
        var packets = new List<byte[]>();
        // Encodes the whole clip in one flushed push and collects every emitted packet in order.
        encoder.Push(samples, source.MixRate, true, packets.Add);
        return packets.ToArray();
    }
}

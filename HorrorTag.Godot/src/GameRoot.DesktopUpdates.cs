/*
 * Handles two jobs for the game root: the self-update check for desktop builds, and the vision
 * overlays and microphone voice capture. The update check runs through a chain of early exits
 * before it starts `CheckAndStageDesktopUpdateAsync` on a background task. That task fetches the
 * release manifest and stages a verified artifact. It reports back only through
 * `PublishDesktopUpdateState`, which posts onto the captured synchronization context unless
 * `_desktopUpdatesStopping` is set. `StopDesktopUpdateCheck` sets that flag, cancels the task and
 * hands disposal of the cancellation source to a continuation. The voice code builds a capture bus
 * on demand, calibrates a noise baseline and then encodes and sends frames while transmission is
 * allowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Each early exit leaves its own final text in the status label. Only the last path starts a
    /// task, so the later checks run only for a sequenced, non-Steam, non-demo, non-packaged build
    /// on a supported platform with a valid URL.
    /// </summary>
    private void StartDesktopUpdateCheck()
    {
        var build = ReadDesktopBuildIdentity();
        // The Steam check comes before every other check, so a Steam build never reaches the URL
        // or platform logic.
        if (SteamAppId != null)
        {
            _desktopUpdateStatusLabel.Text = GameFormat("BUILD {0}  //  UPDATES BY STEAM", build.Version.ToUpperInvariant());
            return;
        }

        if (IsObservatoryDemo)
        {
            // A browser-to-desktop demo carries the website origin, not a
            // desktop release channel. It is intentionally separate from every
            // production build and must never imply an applicable update.
            _desktopUpdateStatusLabel.Text = GameFormat("DEMO BUILD {0}", build.Version.ToUpperInvariant());
            return;
        }

        // This default text is overwritten by whichever branch below ends the method.
        _desktopUpdateStatusLabel.Text = "BUILD " + build.Version.ToUpperInvariant() + "  //  READY";

        if (OperatingSystem.IsWindows() && IsInstalledWindowsPackage())
        {
            _desktopUpdateStatusLabel.Text = "BUILD " + build.Version.ToUpperInvariant() + "  //  UPDATES BY WINDOWS";
            return;
        }

        // Local and pull-request exports deliberately have the neutral release
        // identity. Checking them against production could offer downgrades.
        if (build.Sequence == 0)
        {
            _desktopUpdateStatusLabel.Text = "BUILD " + build.Version.ToUpperInvariant() + "  //  DEVELOPMENT";
            return;
        }

        if (ShouldSkipDesktopUpdates())
        {
            _desktopUpdateStatusLabel.Text = "BUILD " + build.Version.ToUpperInvariant() + "  //  UPDATE CHECK DISABLED";
            return;
        }

        // A null target covers Windows and Linux on any architecture other than x86_64, and any OS
        // other than Windows, macOS or Linux.
        var target = GetDesktopReleaseTarget();
        if (target == null)
        {
            _desktopUpdateStatusLabel.Text = "BUILD " + build.Version.ToUpperInvariant() + "  //  PLATFORM NOT SUPPORTED";
            return;
        }

        // If the URL is rejected, no cancellation source or task is created, so a later
        // `StopDesktopUpdateCheck` returns at its null check.
        Uri manifestUri;
        try
        {
            manifestUri = ResolveUpdateManifestUri(target.Value.Platform);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UriFormatException)
        {
            GD.PushWarning("Desktop update check disabled because its configured URL is invalid.");
            _desktopUpdateStatusLabel.Text = "BUILD " + build.Version.ToUpperInvariant() + "  //  UPDATE URL INVALID";
            return;
        }

        // These three fields must be set before the task starts, because
        // `PublishDesktopUpdateState` reads the flag and the context from the background
        // continuation.
        _desktopUpdatesStopping = false;
        _desktopUpdateSynchronizationContext = SynchronizationContext.Current;
        _desktopUpdateCancellation = new CancellationTokenSource();
        _desktopUpdateStatusLabel.Text = "BUILD " + build.Version.ToUpperInvariant() + "  //  CHECKING FOR UPDATES";
        // The user data path is read here on the calling thread and passed in as a plain string to
        // the background task.
        var userDataDirectory = OS.GetUserDataDir();
        // The task is stored but not awaited. Its own catch blocks handle failures, and
        // `StopDesktopUpdateCheck` observes it on shutdown.
        _desktopUpdateTask = CheckAndStageDesktopUpdateAsync(
            build,
            target.Value,
            manifestUri,
            userDataDirectory,
            _desktopUpdateCancellation.Token);
    }

    /// <summary>
    /// Swapping every field to null first makes a second call return at the null check, so the same
    /// source is never cancelled or disposed twice.
    /// </summary>
    private void StopDesktopUpdateCheck()
    {
        // Publish the shutdown flag before requesting cancellation. Closure can
        // never block Godot on the download; a subsequently started task simply
        // completes its private work and observes the same owned cancellation.
        _desktopUpdatesStopping = true;
        // Once the context is null, any `PublishDesktopUpdateState` still running returns before
        // it posts.
        _desktopUpdateSynchronizationContext = null;
        var cancellation = _desktopUpdateCancellation;
        var task = _desktopUpdateTask;
        _desktopUpdateCancellation = null;
        _desktopUpdateTask = null;
        if (cancellation == null)
        {
            return;
        }

        try
        {
            // `Cancel` can rethrow exceptions from registered callbacks as an
            // `AggregateException`. Shutdown ignores them.
            cancellation.Cancel();
        }
        catch (AggregateException)
        {
        }

        // With no task to wait for, the source can be disposed at once.
        if (task == null)
        {
            cancellation.Dispose();
            return;
        }

        // The continuation now owns the source and disposes it only after the task finishes, so
        // the running download never sees a disposed token. `CancellationToken.None` keeps the
        // continuation itself from being cancelled. The static lambda receives the source through
        // `state` rather than capturing it.
        _desktopUpdateTask = task.ContinueWith(static (completedTask, state) => ObserveDesktopUpdateCompletion(
            completedTask,
            (CancellationTokenSource)state!),
            cancellation,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// `GetResult` rethrows the task's original exception rather than wrapping it. Every exception
    /// is swallowed here, and the `finally` block disposes the source on every outcome.
    /// </summary>
    private static void ObserveDesktopUpdateCompletion(Task updateTask, CancellationTokenSource cancellation)
    {
        try
        {
            updateTask.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // An intentional shutdown is not a failed user-visible operation.
        }
        catch (Exception)
        {
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// `phase` records whether the failure happened while checking or while downloading, which
    /// selects the message in the final catch. Because of `ConfigureAwait(false)`, code after each
    /// await runs off the main thread, so all UI changes go through `PublishDesktopUpdateState`.
    /// </summary>
    private async Task CheckAndStageDesktopUpdateAsync(
        DesktopBuildIdentity build,
        DesktopReleaseTarget target,
        Uri manifestUri,
        string userDataDirectory,
        CancellationToken cancellationToken)
    {
        var phase = DesktopUpdatePhase.Check;
        try
        {
            // The final argument is true only for the Linux target.
            var manifest = await DesktopUpdateClient.FetchManifestAsync(
                manifestUri,
                cancellationToken,
                target.Platform == "linux")
                .ConfigureAwait(false);

            // The manifest is compared against both the release sequence and the attempt number
            // from this build's metadata.
            if (!manifest.IsNewerThan(build.Sequence, build.Attempt))
            {
                PublishDesktopUpdateState("BUILD " + build.Version.ToUpperInvariant() + "  //  UP TO DATE");
                return;
            }

            // A missing artifact throws while `phase` is still `Check`. It therefore shows "UPDATE
            // CHECK UNAVAILABLE" and warns with the reason "integrity validation".
            var artifact = manifest.FindArtifact(target.Platform, target.Architecture)
                ?? throw new InvalidDataException("The release manifest does not contain this desktop target.");
            PublishDesktopUpdateState("UPDATE " + manifest.Version.ToUpperInvariant() + "  //  DOWNLOADING");

            // The phase switches just before staging, so any failure from here on reports as a
            // download failure.
            phase = DesktopUpdatePhase.Download;
            var verifiedPath = await DesktopUpdateClient.StageArtifactAsync(
                manifest,
                artifact,
                userDataDirectory,
                cancellationToken).ConfigureAwait(false);
            // This is the only call that passes a path, which makes both update buttons visible.
            PublishDesktopUpdateState(
                "UPDATE " + manifest.Version.ToUpperInvariant() + "  //  VERIFIED AND READY",
                verifiedPath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The shutdown path has already stopped this cancellation scope.
        }
        catch (DesktopUpdateSpaceException exception)
        {
            // The byte count is rounded up to whole MiB. For example, 1,572,864 bytes is 1.5 MiB,
            // which becomes "UPDATE NEEDS 2 MIB FREE".
            var required = Math.Ceiling(exception.RequiredBytes / (1024.0 * 1024.0));
            PublishDesktopUpdateState(
                "UPDATE NEEDS " + required.ToString(CultureInfo.InvariantCulture) + " MIB FREE  //  RESTART TO RETRY");
        }
        catch (Exception exception)
        {
            var current = phase == DesktopUpdatePhase.Check
                ? "BUILD " + build.Version.ToUpperInvariant() + "  //  UPDATE CHECK UNAVAILABLE"
                : "UPDATE DOWNLOAD FAILED  //  TRY AGAIN NEXT LAUNCH";
            // The warning carries only a category derived from the exception type, never the
            // exception message.
            PublishDesktopUpdateState(current, warning: CreateSafeUpdateWarning(phase, exception));
        }
    }

    /// <summary>
    /// Checks happen twice. The first happens here before posting, and the second on the main
    /// thread inside the callback, because `StopDesktopUpdateCheck` or node teardown can happen
    /// between posting and running.
    /// </summary>
    private void PublishDesktopUpdateState(
        string status,
        string? verifiedPath = null,
        string? warning = null)
    {
        var context = _desktopUpdateSynchronizationContext;
        if (context == null || _desktopUpdatesStopping)
        {
            return;
        }

        context.Post(_ =>
        {
            if (_desktopUpdatesStopping
                || !GodotObject.IsInstanceValid(_desktopUpdateStatusLabel)
                || !GodotObject.IsInstanceValid(_desktopUpdateActionButton))
            {
                return;
            }

            // Every state without a path clears any earlier verified path and hides both buttons.
            // A later failure message therefore never leaves a stale update offered.
            _verifiedDesktopUpdatePath = verifiedPath;
            _desktopUpdateStatusLabel.Text = status;
            _desktopUpdateActionButton.Visible
                = _titleUpdateButton.Visible = verifiedPath != null;
            if (!string.IsNullOrEmpty(warning))
            {
                GD.PushWarning(warning);
            }
        }, null);
    }

    /// <summary>
    /// The staged file can disappear between staging and the click. In that case, the stored path
    /// and both buttons are reset instead of opening a missing file.
    /// </summary>
    private void RevealVerifiedDesktopUpdate()
    {
        if (string.IsNullOrEmpty(_verifiedDesktopUpdatePath) || !File.Exists(_verifiedDesktopUpdatePath))
        {
            _verifiedDesktopUpdatePath = null;
            _desktopUpdateActionButton.Hide();
            _titleUpdateButton.Hide();
            _desktopUpdateStatusLabel.Text = "VERIFIED UPDATE NO LONGER AVAILABLE";
            return;
        }

        // Replacing the running executable is left to the platform installer,
        // bundle replacement path, or package-manager workflow after exit.
        OS.ShellShowInFileManager(_verifiedDesktopUpdatePath, true);
    }

    /// <summary>
    /// Any one condition disables the check. These are the editor, the headless display server
    /// (matched case-insensitively) or the presence of any of the three environment variables,
    /// whatever their value.
    /// </summary>
    private static bool ShouldSkipDesktopUpdates()
    {
        return Engine.IsEditorHint()
            || DisplayServer.GetName().Equals("headless", StringComparison.OrdinalIgnoreCase)
            || OS.HasEnvironment("HORROR_TAG_CAPTURE")
            || OS.HasEnvironment("HORROR_TAG_AUTOSTART")
            || OS.HasEnvironment("HAUNTED_HUNTER_DISABLE_UPDATES");
    }

    private static bool IsInstalledWindowsPackage()
    {
        // Like AM_APP_X_FILE, this cannot be spoofed by merely setting
        // SteamAppId in the shell. Only a real packaged identity is excluded
        // from the self-updater.
        uint length = 0;
        // A zero length and a null buffer are passed, so the call writes no name. Only its return
        // code is compared.
        return GetCurrentPackageFullName(ref length, nint.Zero) == 122;
    }

    /// <summary>
    /// macOS maps to the "universal" artifact whatever the engine architecture. Windows and Linux
    /// are matched only on x86_64.
    /// </summary>
    private static DesktopReleaseTarget? GetDesktopReleaseTarget()
    {
        switch (OS.GetName())
        {
            case "Windows" when Engine.GetArchitectureName() == "x86_64":
                return new DesktopReleaseTarget("windows", "x86_64");
            case "macOS":
                return new DesktopReleaseTarget("macos", "universal");
            case "Linux" when Engine.GetArchitectureName() == "x86_64":
                return new DesktopReleaseTarget("linux", "x86_64");
            default:
                return null;
        }
    }

    /// <summary>
    /// An environment override is trimmed and must parse as absolute, or `UriKind.Absolute` throws
    /// `UriFormatException`, which the caller catches. Without an override, the relative release
    /// path is resolved against the relay base URI with standard `Uri` rules. Linux gets its own
    /// path.
    /// </summary>
    private static Uri ResolveUpdateManifestUri(string platform)
    {
        var configured = System.Environment.GetEnvironmentVariable("HAUNTED_HUNTER_UPDATE_URL");
        var uri = string.IsNullOrWhiteSpace(configured)
            ? new Uri(RelayConfiguration.FromEnvironment().BaseUri, platform == "linux"
                ? "api/releases/latest/linux"
                : "api/releases/latest")
            : new Uri(configured.Trim(), UriKind.Absolute);
        // Accepts HTTPS anywhere, and plain HTTP only to a loopback host. Any user info, query
        // string or fragment is rejected, so a non-loopback http URL or one ending in "?x=1"
        // throws.
        if (!uri.IsAbsoluteUri
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException("The update URL must be HTTPS, or loopback HTTP for development.");
        }

        return uri;
    }

    /// <summary>
    /// The first matching arm wins, so an `HttpRequestException` with a status code is matched
    /// before the bare one. For example, a 404 during the check yields "Desktop update check failed
    /// (HTTP 404)."
    /// </summary>
    private static string CreateSafeUpdateWarning(DesktopUpdatePhase phase, Exception exception)
    {
        var operation = phase == DesktopUpdatePhase.Check ? "check" : "download";
        var reason = exception switch
        {
            HttpRequestException { StatusCode: { } status } => $"HTTP {(int)status}",
            HttpRequestException => "network error",
            OperationCanceledException => "timeout",
            JsonException => "invalid manifest JSON",
            ReleaseManifestValidationException => "manifest validation",
            InvalidDataException => "integrity validation",
            UnauthorizedAccessException => "local access denied",
            IOException => "local I/O",
            System.Security.Cryptography.CryptographicException => "checksum processing",
            _ => "unexpected error",
        };
        return $"Desktop update {operation} failed ({reason}).";
    }

    /// <summary>
    /// Version, sequence and attempt come from assembly metadata attributes, keyed by ordinal name.
    /// A blank version falls back to the project setting, and finally to "development". A missing
    /// or unparsable sequence gives 0, which `StartDesktopUpdateCheck` treats as a development
    /// build.
    /// </summary>
    private static DesktopBuildIdentity ReadDesktopBuildIdentity()
    {
        var metadata = typeof(GameRoot).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.Ordinal);
        var version = metadata.GetValueOrDefault("HauntedHunterVersion");
        if (string.IsNullOrWhiteSpace(version))
        {
            version = ProjectSettings.GetSetting("application/config/version", "development").AsString();
        }

        var sequence = ParseReleaseNumber(metadata.GetValueOrDefault("HauntedHunterReleaseSequence"));
        var attempt = ParseReleaseAttempt(metadata.GetValueOrDefault("HauntedHunterReleaseAttempt"));
        return new DesktopBuildIdentity(version, sequence, attempt);
    }

    /// <summary>
    /// `NumberStyles.None` rejects signs, whitespace and separators, so "-5", " 7" and "1,000" all
    /// yield 0. So do null and values that overflow a long.
    /// </summary>
    private static long ParseReleaseNumber(string? value)
    {
        return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Max(0, parsed)
            : 0;
    }

    /// <summary>
    /// This follows the same parsing rules as the release number, but into an int, so values above
    /// `int.MaxValue` yield 0.
    /// </summary>
    private static int ParseReleaseAttempt(string? value)
    {
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Max(0, parsed)
            : 0;
    }

    /// <summary>
    /// Both covers span 1280×720 and ignore the mouse, so they never block clicks. The steam cover
    /// is added after the black cover and therefore draws above it. The notice label is created
    /// hidden.
    /// </summary>
    private void BuildVisionCover(CanvasLayer layer)
    {
        _visionCover = new ColorRect { Size = new Vector2(1280, 720), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, Color = Colors.Black };
        layer.AddChild(_visionCover);
        _steamCover = new ColorRect { Size = new Vector2(1280, 720), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, Material = BuildSteamCoverMaterial(), TooltipText = "Vision obscured by steam" };
        layer.AddChild(_steamCover);
        _visionNotice = CreateHudLabel(layer, new Vector2(390, 339), new Vector2(500, 42), 22, new Color("#ede0c9"));
        _visionNotice.HorizontalAlignment = HorizontalAlignment.Center;
        _visionNotice.VerticalAlignment = VerticalAlignment.Center;
        _visionNotice.Hide();
    }

    /// <summary>
    /// `steamSeconds` is the remaining blind time in seconds and goes negative once the tick
    /// passes. For example, at a tick rate of 30, blinded until tick 90 and now at tick 60, it is
    /// 1.0. Both covers are shown only during the hiding or hunting phases.
    /// </summary>
    private void UpdateVisionCover(GameState state, ActorState local)
    {
        var recovering = local.Condition == ActorCondition.RecoveringFromTag;
        var covering = local.Team == Team.Haunted && (recovering || state.Phase == RoundPhase.Hiding);
        var steamSeconds = (local.SteamBlindedUntilTick - state.Tick) / (float)_simulation.Config.TickRate;
        var visible = state.Phase is RoundPhase.Hiding or RoundPhase.Hunting;
        // The full black cover applies only to the hunter team, while recovering from a tag or
        // during the hiding phase.
        // It takes priority over steam, so the two never show together.
        _visionCover.Visible = visible && covering;
        _steamCover.Visible = visible && !covering && steamSeconds > 0;
        // The shader's `density` is written only while the steam cover is visible.
        if (_steamCover.Visible)
        {
            // Both fade edges must derive from the same remaining blind time;
            // otherwise an encounter can restart at zero while fully opaque.
            var density = SmoothRange(1.5f - steamSeconds, 0, 0.17f)
                * SmoothRange(steamSeconds, 0, 0.48f);
            ((ShaderMaterial)_steamCover.Material!).SetShaderParameter(
                "density",
                density);
        }
        // The countdown notice follows the black cover, but stays hidden while the session panel
        // is open.
        _visionNotice.Visible = _visionCover.Visible && !_sessionPanel.Visible;
        if (_visionNotice.Visible)
        {
            // When recovering, the countdown shows the condition timer and not the phase timer.
            _visionNotice.Text = $"Hunt begins in {MathF.Ceiling(recovering ? local.ConditionTimer : state.PhaseTimeRemaining):0}s";
        }
    }

    /// <summary>
    /// Alpha is `haze * density`, so a density of 0 makes the cover fully transparent. `rim` grows
    /// with elliptical distance from the centre, which thickens and lightens the edges. `drifts`
    /// adds a small wave that moves over time.
    /// </summary>
    private static ShaderMaterial BuildSteamCoverMaterial()
    {
        return new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = "shader_type canvas_item;\n"
                    + "uniform float density = 0.0;\n"
                    + "\n"
                    + "void fragment() {\n"
                    + "    vec2 p = UV - 0.5;\n"
                    + "    float rim = smoothstep(0.05, 0.78, length(p * vec2(1.13, 1.55)));\n"
                    + "    float drifts = sin(p.y * 16.4 + sin(p.x * 8.2 + TIME * 0.72) * 1.7 - TIME * 1.3);\n"
                    + "    float haze = mix(0.77, 0.94, rim) + drifts * 0.045;\n"
                    + "    COLOR = vec4(mix(vec3(0.43, 0.49, 0.49), vec3(0.60, 0.65, 0.64), rim), haze * density);\n"
                    + "}",
            },
        };
    }

    /// <summary>
    /// Does nothing on a headless display server, which leaves `_microphoneCapture` null. Otherwise
    /// it appends a new bus at index `BusCount`, sets its volume to `SilentDb`, puts a 0.5-second
    /// capture effect on it, and routes an autoplaying microphone stream into it. It then starts
    /// calibration.
    /// </summary>
    private void BuildMicrophoneCapture()
    {
        if (DisplayServer.GetName().Equals("headless", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _voiceCaptureBus = AudioServer.BusCount;
        AudioServer.AddBus(_voiceCaptureBus);
        AudioServer.SetBusName(_voiceCaptureBus, "VoiceCapture");
        AudioServer.SetBusVolumeDb(_voiceCaptureBus, SilentDb);
        _microphoneCapture = new AudioEffectCapture { BufferLength = 0.5f };
        AudioServer.AddBusEffect(_voiceCaptureBus, _microphoneCapture);
        _microphonePlayer = new AudioStreamPlayer
        {
            Stream = new AudioStreamMicrophone(),
            Bus = "VoiceCapture",
            Autoplay = true,
        };
        AddChild(_microphonePlayer);
        BeginVoiceCalibration();
    }

    /// <summary>
    /// Off turns into push-to-talk, and every other mode, including noise-only, turns into Off.
    /// </summary>
    private void ToggleMicrophone()
    {
        SetMicrophoneMode(_microphoneMode == MicrophoneMode.Off
            ? MicrophoneMode.PushToTalk
            : MicrophoneMode.Off);
    }

    /// <summary>
    /// Every mode change resets the encoder, the transmit flags, the activity level and the
    /// buffered audio, so no frames carry over between modes. Any mode other than Off builds the
    /// capture only if it is not already there.
    /// </summary>
    private void SetMicrophoneMode(MicrophoneMode mode)
    {
        _microphoneMode = mode;
        _voiceModeChoice?.Select((int)mode);
        _voiceEncoder?.Reset();
        _voiceWasSending = _voiceTransmitting = false;
        _voiceActivity = 0;
        _microphoneCapture?.ClearBuffer();

        if (mode != MicrophoneMode.Off)
        {
            if (_microphoneCapture == null)
            {
                BuildMicrophoneCapture();
            }
            return;
        }

        // Turning off tears down the player, the capture and the bus. `_voiceCaptureBus` is set to
        // -1 so the removal runs at most once.
        _microphonePlayer?.Stop();
        _microphonePlayer?.QueueFree();
        _microphonePlayer = null;
        _microphoneCapture?.ClearBuffer();
        _microphoneCapture = null;
        _microphoneAvailable = false;
        _voiceActivity = 0;
        if (_voiceCaptureBus >= 0)
        {
            AudioServer.RemoveBus(_voiceCaptureBus);
        }
        _voiceCaptureBus = -1;
    }

    /// <summary>
    /// Runs every frame. The "calibrate_voice" action toggles the microphone only with a live
    /// simulation, a captured mouse, not voodoo-spectating and no diagnostic modes. Noise detection
    /// and transmission each come from `VoiceCapturePolicy`, and transmission also waits for
    /// calibration to finish.
    /// </summary>
    private void UpdateMicrophone(float delta)
    {
        if (!IsLocalVoodooSpectating()
            && !DiagnosticCapture
            && !OnlineDiagnostic
            && _simulation != null
            && Input.MouseMode == Input.MouseModeEnum.Captured
            && Input.IsActionJustPressed("calibrate_voice"))
        {
            ToggleMicrophone();
        }

        var captureAllowed = !IsLocalVoodooSpectating()
            && _simulation?.State.Phase is RoundPhase.Hiding or RoundPhase.Hunting
            && !_sessionPanel.Visible
            && GetWindow().HasFocus()
            && Input.MouseMode == Input.MouseModeEnum.Captured;
        var rawTalking = Input.IsActionPressed("push_to_talk");
        var noiseDetected = VoiceCapturePolicy.DetectNoise(_microphoneMode, captureAllowed, rawTalking);
        if (!noiseDetected)
        {
            _voiceActivity = 0;
        }
        var transmitting = VoiceCapturePolicy.Transmit(
            _microphoneMode,
            captureAllowed,
            rawTalking,
            _onlineClient?.Status == OnlineConnectionState.Connected) && _voiceCalibrationTime <= 0;
        var whispering = Input.IsActionPressed("whisper");
        _voiceTransmitting = transmitting;
        // Buffered audio and encoder state are dropped when transmission starts or stops, or when
        // whisper changes during a transmission. Frames from before the switch are never encoded
        // under the new state.
        if (transmitting != _voiceWasSending
            || (transmitting && whispering != _voiceWasWhispering))
        {
            _microphoneCapture?.ClearBuffer();
            _voiceEncoder?.Reset();
        }

        _voiceWasSending = transmitting;
        _voiceWasWhispering = whispering;
        if (_microphoneCapture == null)
        {
            _voiceActivity = 0;
            return;
        }

        var available = _microphoneCapture.GetFramesAvailable();
        if (available <= 0)
        {
            // With no new frames, the level and the activity decay toward 0 at
            // frame-rate-independent rates.
            _voiceLevel = Mathf.Lerp(_voiceLevel, 0, Math.Clamp(delta * 4.0f, 0.0f, 1.0f));
            _voiceActivity = Mathf.Lerp(_voiceActivity, 0, Math.Clamp(delta * 5.0f, 0.0f, 1.0f));
            return;
        }

        _microphoneAvailable = true;
        // Avoid draining a stalled shared buffer long after release; fresh
        // microphone data continues to fill it without transmitting stale audio.
        if (available > AudioServer.GetMixRate() * 0.12f)
        {
            _microphoneCapture.ClearBuffer();
            _voiceEncoder?.Reset();
            _voiceActivity = 0;
            return;
        }

        var frames = _microphoneCapture.GetBuffer(available);
        if (frames.Length == 0)
        {
            return;
        }
        // Power is the mean of the two channel squares per frame. For example, every frame at
        // (0.1, 0.1) gives 0.01 per frame, so the RMS is 0.1.
        double power = 0;
        foreach (Vector2 frame in frames)
        {
            power += (frame.X * frame.X + frame.Y * frame.Y) * 0.5;
        }

        var rms = (float)Math.Sqrt(power / frames.Length);
        if (transmitting)
        {
            _voiceEncoder ??= new VoiceEncoder();
            var mono = new float[frames.Length];
            for (var i = 0; i < mono.Length; i++)
            {
                // The stereo frames are averaged to mono before encoding. Each packet the encoder
                // produces is sent through the online client, if there is one.
                mono[i] = (frames[i].X + frames[i].Y) * 0.5f;
            }
            _voiceEncoder.Push(mono, (int)AudioServer.GetMixRate(), whispering, packet => _onlineClient?.SendVoice(packet));
        }
        // Exponential smoothing: at 60 fps the blend factor is 1 − e^(−14/60), about 0.21 per
        // frame.
        _voiceLevel = Mathf.Lerp(_voiceLevel, rms, 1.0f - MathF.Exp(-delta * 14.0f));
        // Calibration counts only frames that delivered audio, and keeps activity at 0. When the
        // timer reaches 0, the baseline becomes the mean RMS, clamped to the range 0.002 to 0.18.
        if (_voiceCalibrationTime > 0)
        {
            _voiceCalibrationTotal += rms;
            _voiceCalibrationSamples++;
            _voiceCalibrationTime = MathF.Max(0, _voiceCalibrationTime - delta);
            _voiceActivity = 0;
            if (_voiceCalibrationTime <= 0 && _voiceCalibrationSamples > 0)
            {
                _voiceBaseline = Math.Clamp(_voiceCalibrationTotal / _voiceCalibrationSamples, 0.002f, 0.18f);
            }
            return;
        }

        // For example, with a baseline of 0.01, the threshold is 0.022 and the ceiling is 0.07. A
        // smoothed level of 0.057 then targets (0.057 − 0.022) / 0.07 = 0.5. Full activity needs a
        // level at or above threshold plus ceiling.
        var threshold = MathF.Max(0.008f, _voiceBaseline * 2.2f);
        var ceiling = MathF.Max(0.035f, _voiceBaseline * 7.0f);
        var targetActivity = noiseDetected ? Math.Clamp((_voiceLevel - threshold) / ceiling, 0.0f, 1.0f) : 0;
        _voiceActivity = Mathf.Lerp(_voiceActivity, targetActivity, 1.0f - MathF.Exp(-delta * 10.0f));
    }

    /// <summary>
    /// Restarts a 2.5-second baseline measurement. Clearing the buffer keeps audio captured before
    /// the restart out of the average.
    /// </summary>
    private void BeginVoiceCalibration()
    {
        _voiceCalibrationTime = 2.5f;
        _voiceCalibrationTotal = 0;
        _voiceCalibrationSamples = 0;
        _voiceActivity = 0;
        _microphoneCapture?.ClearBuffer();
    }

    /// <summary>
    /// The checks take precedence in order: no capture, no frames received yet, calibrating, then
    /// mode. Activity prints as a three-digit percent, so 0.5 shows as "050%".
    /// </summary>
    private string VoiceStatusText()
    {
        if (_microphoneCapture == null)
        {
            return GameText("OFF");
        }

        if (!_microphoneAvailable)
        {
            return GameText("WAITING");
        }

        if (_voiceCalibrationTime > 0)
        {
            return GameFormat("CAL {0:0.0}s", _voiceCalibrationTime);
        }

        var whisper = Input.IsActionPressed("whisper") ? " " + GameText("WHISPER") : string.Empty;
        var mode = _microphoneMode == MicrophoneMode.NoiseOnly
            ? GameText("NOISE ONLY")
            : (_voiceTransmitting ? GameText("LIVE") : (_microphoneMode == MicrophoneMode.PushToTalk
                ? GameFormat("HOLD {0}", KeyCap("push_to_talk"))
                : GameText("PAUSED")));
        return $"{mode} {_voiceActivity * 100f:000}%{whisper}";
    }
}

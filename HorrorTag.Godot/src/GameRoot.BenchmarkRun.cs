/*
 * Runs a scripted in-game benchmark that loads each scenario, samples per-frame times and memory,
 * and writes a JSON report. Command-line user arguments pick the mode: a launch gate, a quick run,
 * a showcase set or the standard suite. A gate run checks each pass and ends with a pass or fail
 * exit code. All engine, window and game settings it changes are saved first and restored in the
 * finally block. Interim and final reports come from a local helper that reads this run's captured
 * state when it is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// The _benchmarkRunning flag makes a second call return at once while a run is active; it is
    /// cleared only in the finally block. Errors are caught inside, so the async void method never
    /// lets an exception escape.
    /// </summary>
    private async void RunBenchmark(bool quitAfter)
    {
        if (_benchmarkRunning)
        {
            return;
        }

        // These flags only switch modes on. For example, a headless run with --benchmark-verify
        // and no gate is a quick run: one CPU pass, one repetition, 1 s of warm-up and 4 s of
        // sampling per scenario.
        string[] arguments = OS.GetCmdlineUserArgs();
        bool headless = DisplayServer.GetName() == "headless";
        // Gate mode also needs quitAfter, so the --benchmark-gate flag alone does not start a gate
        // run.
        bool gate = quitAfter && arguments.Contains("--benchmark-gate");
        // Without a display, only gate or verify runs continue. Any other headless call returns
        // before the running flag is set.
        if (headless && !gate && !arguments.Contains("--benchmark-verify"))
        {
            return;
        }

        _benchmarkRunning = true;
        bool quick = !gate && (headless || arguments.Contains("--benchmark-quick"));
        bool showcase = gate || arguments.Contains("--benchmark-showcase");
        BenchmarkScenario[] scenarios = gate
            ? LaunchBenchmarkScenarios()
            : showcase
                ? ShowcaseBenchmarkScenarios
                : BenchmarkScenarios;
        // Focus is tracked only in windowed runs that quit afterwards. When it is off, lostFocus
        // stays 0 and the focus checks rest on window.HasFocus alone.
        bool focusWindow = !headless
            && quitAfter
            && (gate || arguments.Contains("--benchmark-focus"));
        bool nativeWindow = quitAfter && arguments.Contains("--benchmark-native-window");
        Window window = GetWindow();

        // Every value saved here is written back in the finally block, whether the run passes,
        // fails or throws.
        GraphicsQuality originalQuality = _graphicsQuality;
        int originalMaxFps = Engine.MaxFps;
        DisplayServer.VSyncMode originalVSync = DisplayServer.WindowGetVsyncMode();
        Window.ModeEnum originalWindowMode = window.Mode;
        Vector2I originalWindowSize = window.Size;
        Vector2I originalWindowPosition = window.Position;
        float originalContentScale = window.ContentScaleFactor;
        bool originalReducedMotion = _reduceScareMotion;
        bool originalCaseClipRecording = _recordCaseClips;
        bool originalPhysicsProcessing = IsPhysicsProcessing();
        var passes = new List<BenchmarkPass>();
        var gateIssues = new List<string>();
        // Gate runs always use Balanced. Performance is used only for a non-gate run given
        // --benchmark-performance.
        GraphicsQuality selectedQuality = gate || !arguments.Contains("--benchmark-performance")
            ? GraphicsQuality.Balanced
            : GraphicsQuality.Performance;
        string? requestedPath = arguments.FirstOrDefault(argument => argument.StartsWith("--benchmark-report=", StringComparison.Ordinal));
        string path = string.Empty;
        Vector2I measuredBacking = Vector2I.Zero;
        int lostFocus = 0;
        bool failed = false;
        if (focusWindow)
        {
            window.FocusExited += CountBenchmarkFocusLoss;
        }
        try
        {
            _graphicsQuality = selectedQuality;
            _reduceScareMotion = false;
            if (gate)
            {
                _recordCaseClips = false;
            }
            // The report argument's prefix is sliced off. For example,
            // "--benchmark-report=out.json" becomes "out.json", which Path.GetFullPath resolves
            // against the current directory. path stays empty if anything throws before this line,
            // and the catch block tests for that.
            path = requestedPath is null
                ? ProjectSettings.GlobalizePath($"user://benchmark-{DateTime.Now:yyyyMMdd-HHmmss}.json")
                : Path.GetFullPath(requestedPath["--benchmark-report=".Length..]);
            ApplyGraphicsQuality();
            if (!headless)
            {
                DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
                window.Mode = Window.ModeEnum.Windowed;
                if (gate)
                {
                    // The size returned here is provisional. It is replaced after the next frame
                    // by the viewport texture's real size.
                    measuredBacking = await PrepareBenchmarkBackingAsync(
                        window,
                        nativeWindow);
                }
                else if (!nativeWindow)
                {
                    window.Size = LaunchBenchmarkBacking;
                }
            }
            // Waiting one frame lets the window and quality changes take effect before the backing
            // size is read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            ViewportTexture? targetTexture = headless ? null : GetViewport().GetTexture();
            measuredBacking = targetTexture is null
                ? Vector2I.Zero
                : (Vector2I)targetTexture.GetSize();
            if (gate)
            {
                GD.Print($"HAUNTED_BENCHMARK_BACKING {measuredBacking.X}x{measuredBacking.Y}");
            }
            // The certification needs the actual launch path, not a small
            // desktop-sized preview that merely executes a different algorithm.
            if (gate && (headless || IsObservatoryDemo
                || measuredBacking != LaunchBenchmarkBacking
                || !Mathf.IsEqualApprox(GetViewport().Scaling3DScale, 1f)))
            {
                // A failed precondition is recorded rather than thrown. The run then skips all
                // passes but still writes a report and exits with a failure.
                gateIssues.Add(
                    "The launch gate requires the full native game at a measured 1920x1080 backing and Balanced 3D scale 1.");
            }
            using Process currentProcess = Process.GetCurrentProcess();
            // A rejected reference/contract run is deterministic even before a
            // warm pass or CPU/resident memory evidence.
            bool[] cpuLimitPasses = gateIssues.Count > 0
                ? Array.Empty<bool>()
                // The reference contract records the first workload's
                // cold start. Later rounds remain warm for every scenario.
                : gate || quick ? new[] { false } : new[] { false, true };
            // A full run makes an uncapped pass and then a 60 FPS pass, each with three
            // repetitions of every scenario. Gate and quick runs make one uncapped pass once.
            foreach (bool limitCpu in cpuLimitPasses)
            {
                // In Godot, MaxFps 0 means uncapped. Headless runs stay capped at 60 even in the
                // uncapped pass.
                Engine.MaxFps = headless || limitCpu ? 60 : 0;
                int repetitions = gate || quick ? 1 : 3;
                for (int repetition = 1; repetition <= repetitions; repetition++)
                {
                    // The observatory demo only measures the Observatory Tag scenario. This is one
                    // reason a gate run in that mode also fails the count check after the loops.
                    foreach (BenchmarkScenario scenario in scenarios
                        .Where(scenario => !IsObservatoryDemo
                            || (scenario.Mode == MatchMode.Tag && scenario.Style == HouseStyle.Observatory)))
                    {
                        // When focus tracking is off, this is true without calling the focus
                        // helper.
                        bool startedFocused = !focusWindow || await FocusBenchmarkWindowAsync(window);
                        // Comparing this snapshot of the loss counter with its later value shows
                        // whether focus was lost while the scenario loaded.
                        int scenarioLostFocus = lostFocus;
                        // First-attack and gate workloads measure from the first frame, since
                        // their events can come early. Quick runs warm up for 1 s and standard
                        // runs for 12 s.
                        double warmup = scenario.FirstAttack || gate
                            ? 0.0
                            : quick ? 1.0 : 12.0;
                        // These maxima are only upper safety cutoffs: the gate
                        // exits as soon as the workload contract is complete.
                        double duration = scenario.FullRound
                            ? LaunchBenchmarkRoundTimeoutSeconds
                            : (gate || quick)
                                ? 4.0
                                : scenario.FirstAttack ? 12.0 : 45.0;
                        bool fullGameFromLaunch = gate && scenario.FullRound;
                        // Physics is turned on for the round only when the gate runs a full round
                        // and physics processing was on before the benchmark.
                        bool gameplayScenario = fullGameFromLaunch && originalPhysicsProcessing;
                        double loadMs = await LoadBenchmarkScenarioAsync(scenario, gameplayScenario);
                        bool focusedAfterLoad = startedFocused
                            && window.HasFocus()
                            && scenarioLostFocus == lostFocus;
                        bool wasFocused = window.HasFocus();
                        int frameLostFocus = lostFocus;
                        // Outside gate runs this is always false. In a gate run it starts true
                        // only at the exact launch backing and 3D scale 1.
                        bool startedActualBacking = gate
                            && targetTexture?.GetSize() == LaunchBenchmarkBacking
                            && Mathf.IsEqualApprox(GetViewport().Scaling3DScale, 1f);
                        _benchmarkSampling = true;
                        // With no warm-up, sampling starts on the very first frame.
                        _benchmarkMeasuring = warmup == 0.0;
                        // Capacity allows roughly 120 frames per second of duration, with
                        // 256 as the floor.
                        var samples = new List<double>(Math.Max(256, (int)duration * 120));
                        var foreground = new List<double>(samples.Capacity);
                        long wall = Stopwatch.GetTimestamp();
                        long frameClock = wall;
                        long peakWorkingSet = 0;
                        long peakGpu = 0;
                        int lastSecond = -1;
                        if (gameplayScenario)
                        {
                            SetPhysicsProcess(true);
                        }
                        // Both the warm-up and the duration are measured from frameClock, which is
                        // set once per scenario. The loop therefore runs at most warmup + duration
                        // seconds after loading.
                        while (Stopwatch.GetElapsedTime(frameClock).TotalSeconds < warmup + duration
                            // A finished round exits as soon as its contract is met.
                            && !(_benchmarkRound?.Finished == true))
                        {
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                            long frameEnd = Stopwatch.GetTimestamp();
                            // frameSeconds is the time since the scenario started, while ms is the
                            // length of this frame alone. wall moves forward every frame to make
                            // each ms.
                            double frameSeconds = Stopwatch.GetElapsedTime(frameClock, frameEnd).TotalSeconds;
                            double ms = Stopwatch.GetElapsedTime(wall, frameEnd).TotalMilliseconds;
                            wall = frameEnd;
                            bool focused = window.HasFocus();
                            // A frame counts as foreground only if the window had focus on this
                            // frame and the last, with no FocusExited event in between.
                            bool sustainedFocus = focused && wasFocused && frameLostFocus == lostFocus;
                            wasFocused = focused;
                            frameLostFocus = lostFocus;
                            if (startedActualBacking)
                            {
                                // Once the backing or scale drifts, the flag stays false for the
                                // rest of the scenario.
                                startedActualBacking = targetTexture?.GetSize() == LaunchBenchmarkBacking
                                    && Mathf.IsEqualApprox(GetViewport().Scaling3DScale, 1f);
                            }
                            BenchmarkRound? round = _benchmarkRound;
                            if (round is not null && _simulation is { } roundSimulation)
                            {
                                // The round sees every frame, warm-up included, along with whether
                                // the case debrief is showing non-empty text.
                                round.Observe(
                                    roundSimulation.State,
                                    _observatoryCaseDebrief.IsVisibleInTree()
                                        && !string.IsNullOrWhiteSpace(_observatoryCaseDebriefText.Text));
                            }
                            if (_benchmarkMeasuring)
                            {
                                samples.Add(ms);
                                RecordBenchmarkEventFrames(ms, sustainedFocus);
                                if (sustainedFocus)
                                {
                                    foreground.Add(ms);
                                }
                            }
                            // The flag is updated after the sample check, so the first frame past
                            // the warm-up only turns measuring on and is not itself recorded.
                            _benchmarkMeasuring = frameSeconds >= warmup;

                            // This block runs once per whole elapsed second. It updates the peak
                            // memory and video memory figures and the countdown, which Math.Max
                            // holds at 0 once time runs out.
                            if ((int)frameSeconds != lastSecond)
                            {
                                lastSecond = (int)frameSeconds;
                                currentProcess.Refresh();
                                peakWorkingSet = Math.Max(peakWorkingSet, currentProcess.WorkingSet64);
                                peakGpu = Math.Max(
                                    peakGpu,
                                    (long)Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed));
                                _benchmarkStatus.Text = $"Benchmark · {scenario.Name} · "
                                    + $"{(limitCpu ? "60 FPS cap" : "Uncapped")} · "
                                    + $"run {repetition}/{repetitions} · "
                                    + $"{Math.Max(0, Math.Ceiling(warmup + duration - frameSeconds))}s";
                            }
                        }

                        // Empty sample lists give empty arrays. In that case maximum becomes 0 and
                        // workloadVerified is false.
                        double[] sorted = samples.Order().ToArray();
                        double[] focusedSorted = foreground.Order().ToArray();
                        BenchmarkEvent? attackEvent = _benchmarkEvents.FirstOrDefault(item => item.Kind == "First attack");
                        // The attack cost is the larger of the event's own frame and the frame
                        // after it.
                        double firstAttackFrameMs = attackEvent is null
                            ? 0.0
                            : Math.Max(attackEvent.FrameMs, attackEvent.NextFrameMs);
                        // A workload reports its required event, not merely that
                        // its elapsed-time stopwatch ran down.
                        BenchmarkRoundEvidence? roundEvidence = _benchmarkRound?.Evidence();
                        // Each required event counts only for the scenarios that ask for it. Every
                        // workload also needs at least one measured sample.
                        bool workloadVerified = sorted.Length > 0
                            && (!scenario.FirstAttack || attackEvent is not null)
                            && (!scenario.DoorTraversal || _benchmarkDoorCrossings > 0)
                            && (!scenario.PassageShift || _benchmarkPassageRecorded)
                            && (_benchmarkStair is null || _benchmarkFlights > 0)
                            && (!scenario.FullRound || roundEvidence is not null && roundEvidence.Complete);
                        double p50 = Percentile(sorted, .50);
                        double p95 = Percentile(sorted, .95);
                        double p99 = Percentile(sorted, .99);
                        double maximum = sorted.LastOrDefault();
                        // A frame counts as over budget when it takes more than 50 ms.
                        int overBudget = sorted.Count(sample => sample > 50.0);
                        // The focused p95 is null, not 0, when no frame had sustained focus.
                        double? focusedP95 = focusedSorted.Length > 0 ? Percentile(focusedSorted, .95) : null;
                        // The pass is built before any rematch runs. The with expression below
                        // overwrites LocalRematchMs and LocalRematchFocused only when a rematch is
                        // timed.
                        var pass = new BenchmarkPass(
                            scenario.Name, scenario.Seed, repetition, limitCpu, loadMs, sorted.Length,
                            focusedSorted.Length, p50, p95, p99, maximum, overBudget, firstAttackFrameMs, _benchmarkIncidents,
                            _benchmarkFlights, peakWorkingSet, peakGpu, samples.ToArray(), workloadVerified, _benchmarkDoorCrossings,
                            _benchmarkEvents.ToArray(), focusedP95, null, startedActualBacking, focusedAfterLoad,
                            false, roundEvidence);
                        // Clearing both flags stops frame recording, so the frames of the rematch
                        // are not counted as samples.
                        _benchmarkMeasuring = _benchmarkSampling = false;
                        ReleaseBenchmarkInput();
                        // Because && binds tighter than ||, Tag scenarios always time a rematch.
                        // Showcase scenarios time one only if they are not attack or passage runs,
                        // and a full round must also be verified.
                        if (scenario.Mode == MatchMode.Tag || showcase
                            && !scenario.FirstAttack
                            && !scenario.PassageShift
                            && (!scenario.FullRound || workloadVerified))
                        {
                            // The rematch time covers leaving the match and loading the same
                            // scenario with the next seed.
                            long localRematchStarted = Stopwatch.GetTimestamp();
                            int localRematchLostFocus = lostFocus;
                            bool localRematchFocused = window.HasFocus();
                            await LeaveCurrentMatch();
                            await LoadBenchmarkScenarioAsync(scenario with { Seed = scenario.Seed + 1 }, false);
                            // A rematch counts as focused only if focus held throughout, with no
                            // loss events. In a gate run it must also keep the launch backing.
                            pass = pass with
                            {
                                LocalRematchMs = Stopwatch.GetElapsedTime(localRematchStarted).TotalMilliseconds,
                                LocalRematchFocused = localRematchFocused && window.HasFocus()
                                    && localRematchLostFocus == lostFocus
                                    && (!gate || targetTexture?.GetSize() == LaunchBenchmarkBacking),
                            };
                        }
                        passes.Add(pass);
                        if (gate)
                        {
                            CheckBenchmarkGatePass(scenario, pass, gateIssues);
                            GD.Print(
                                $"HAUNTED_BENCHMARK_PASS {scenario.Name}: {pass.FocusedSamples}/{pass.Samples} foreground samples, "
                                + $"p95 {pass.FocusedP95Ms:F2} ms");
                            // The gate writes an interim report after each pass, so the file on
                            // disk reflects every pass finished so far even if a later one stops
                            // the run.
                            WriteBenchmarkResults(path, passes, gateIssues, true);
                        }
                        // Each scenario leaves its match before the next one loads, rematch or
                        // not.
                        await LeaveCurrentMatch();
                    }
                }
            }
            // A gate run expects exactly one pass per scenario. Any skipped scenario, or passes
            // skipped after a failed precondition, makes the counts differ.
            if (gate && passes.Count != scenarios.Length)
            {
                gateIssues.Add("The complete launch workload suite was not measured.");
            }
            WriteBenchmarkResults(path, passes, gateIssues, false);
            // Gate failures are reported through the log and the exit code, not thrown. A non-gate
            // headless or showcase run throws instead when any workload went unverified, and the
            // catch block handles it.
            if (gate && gateIssues.Count > 0)
            {
                failed = true;
                GD.PushError("Benchmark launch gate failed: " + string.Join(" ", gateIssues));
            }
            else if (!gate && (headless || showcase)
                && passes.Any(pass => !pass.WorkloadVerified))
            {
                throw new InvalidOperationException("A scripted workload did not reach its required event. See the report.");
            }
        }
        catch (Exception error)
        {
            failed = true;
            GD.PushError($"Benchmark failed: {error.Message}");
            // The exception text becomes a gate issue, but only once the report path is known. A
            // failure while writing that report is logged rather than thrown again, and only if it
            // is an IOException.
            if (gate && path.Length > 0)
            {
                gateIssues.Add(error.Message);
                try
                {
                    WriteBenchmarkResults(path, passes, gateIssues, false);
                }
                catch (IOException saveError)
                {
                    GD.PushError($"Could not write the gate report: {saveError.Message}");
                }
            }
            // A match left running when the error happened is torn down before the settings are
            // restored.
            if (_simulation is not null)
            {
                await LeaveCurrentMatch();
            }
        }
        finally
        {
            // Restoring happens on every exit path, so a failed or thrown run still returns the
            // game to its earlier quality, physics, frame cap and window state.
            ReleaseBenchmarkInput();
            _benchmarkScenario = null;
            _benchmarkRound = null;
            _benchmarkMeasuring = _benchmarkSampling = false;
            _benchmarkRunning = false;
            _graphicsQuality = originalQuality;
            _reduceScareMotion = originalReducedMotion;
            _recordCaseClips = originalCaseClipRecording;
            ApplyGraphicsQuality();
            SetPhysicsProcess(originalPhysicsProcessing);
            Engine.MaxFps = originalMaxFps;
            if (!headless)
            {
                DisplayServer.WindowSetVsyncMode(originalVSync);
                window.Mode = originalWindowMode;
                window.Size = originalWindowSize;
                if (gate)
                {
                    // Only gate runs move the window back, since only the gate's backing
                    // preparation is given the window to adjust.
                    window.Position = originalWindowPosition;
                }
                window.ContentScaleFactor = originalContentScale;
            }
            if (focusWindow)
            {
                window.FocusExited -= CountBenchmarkFocusLoss;
            }
            _benchmarkStatus.Text = failed
                ? "Benchmark failed. See the game log."
                : $"Benchmark report saved to {path}";
            _benchmarkStatus.Show();
            if (quitAfter)
            {
                // Windowed gate runs stop and drain audio before quitting. The exit code is 1 on
                // failure and 0 otherwise.
                if (gate && !headless)
                {
                    StopSceneAudio();
                    await DrainStoppedAudio();
                }
                GetTree().Quit(failed ? 1 : 0);
            }
            else if (!failed)
            {
                // Interactive runs that succeed open the saved report in the system file manager.
                OS.ShellShowInFileManager(path, true);
            }
        }

        // This local function is the FocusExited handler. It is added and removed as the same
        // method, so the unsubscribe in the finally block matches the subscribe.
        void CountBenchmarkFocusLoss() => lostFocus++;
        // The report is written by BenchmarkReportContext from this run's current values.
        void WriteBenchmarkResults(string reportPath, List<BenchmarkPass> reportPasses, List<string> issues, bool interim) =>
            new BenchmarkReportContext
            {
                Owner = this, LostFocus = lostFocus, Passes = reportPasses, BenchmarkWindow = window,
                MeasuredBacking = measuredBacking, SelectedQuality = selectedQuality, Quick = quick,
                Showcase = showcase, Headless = headless, Gate = gate, Scenarios = scenarios,
                GateIssues = issues, ReportPath = reportPath,
            }.WriteReport(interim);
    }
}

/*
 * Runs an automated check of the online co-op Case route, using the shared online client and a
 * diagnostic driver stored in _caseRouteDiagnostic. A polling loop reads the latest server state
 * every 0.12 seconds for up to 110 seconds, and stops early if the connection closes or fails. The
 * host starts the match, and the guest drops and reconnects during extraction. Both then verify
 * the finished round, the rescue journal and the on-screen debrief before printing a success
 * marker; any other outcome throws.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    async Task RunOfficialOnlineCaseRouteAsync(bool host, bool primary)
    {
        var client = _onlineClient!;
        var localPlayer = client.Ticket.PlayerId;
        // The host writes its invite code to the file named by this environment variable, but only
        // when the variable is set to a non-empty value.
        if (host && OS.GetEnvironment("HORROR_TAG_ONLINE_QA_CODE_FILE") is { Length: > 0 } codeFile)
        {
            File.WriteAllText(codeFile, client.Ticket.InviteCode);
        }
        // The generation is captured before the loop, so a larger value later shows that the
        // guest's connection was really re-established.
        var initialGeneration = client.ConnectionGeneration;
        var driver = _caseRouteDiagnostic = new CaseRouteDiagnostic(
            primary,
            client.Welcome.TickRate,
            autoHost: host);
        var launched = false;
        var reconnected = false;
        var resumed = false;
        // The deadline is 110,000 ms after the start; for example, a start at 5,000 ms means the
        // loop gives up once the clock reaches 115,000.
        var deadline = Time.GetTicksMsec() + 110_000;
        while (Time.GetTicksMsec() < deadline &&
               client.Status is not (OnlineConnectionState.Closed or OnlineConnectionState.Failed))
        {
            await ToSignal(GetTree().CreateTimer(0.12), SceneTreeTimer.SignalName.Timeout);
            // Polls are skipped while reconnecting or before any state has arrived, so the checks
            // below only see a snapshot from a live connection.
            if (client.Status != OnlineConnectionState.Connected ||
                client.LatestState is not { } state)
            {
                continue;
            }
            // Only the host launches, when the waiting room holds exactly two non-bot actors.
            // Because launched takes the result of Send, a failed send is retried on the next
            // poll.
            if (host && !launched && state.Phase == RoundPhase.Waiting &&
                state.Actors.Values.Count(actor => !actor.IsBot) == 2)
            {
                launched = client.Send(new StartMatchMessage(state.RoundGeneration));
                continue;
            }
            // Once the exit stage is seen, the guest deliberately drops its connection.
            if (!host && !reconnected && state.ObservatoryCase?.Stage == ObservatoryCaseStage.Extraction)
            {
                reconnected = true;
                client.InterruptConnection();
                continue;
            }
            // After the reconnect, the exit chosen before the drop must still be ready.
            if (!host && reconnected && !resumed && client.ConnectionGeneration > initialGeneration &&
                state.Actors.TryGetValue(localPlayer, out var resumedActor) && !resumedActor.IsBot)
            {
                // The check fails both when ExitReady returns false and when the case state is
                // missing, since the result is compared against true.
                if (state.ObservatoryCase?.ExitReady(driver.Exit) != true)
                {
                    throw new InvalidOperationException("The exit was lost during the finale reconnect.");
                }
                resumed = true;
                // Setting resumed first makes this block run only once, and resumed also feeds the
                // guest's condition in the final check.
                driver.ResumeExtraction();
            }
            // The code below runs only after the round has ended, whichever side won.
            if (state.Phase is not (RoundPhase.HidersWon or RoundPhase.HauntedWon))
            {
                continue;
            }
            var caseState = state.ObservatoryCase;
            var survivors = state.Actors.Values.Where(actor => actor.Team == Team.Hider).ToArray();
            // Both survivors must have escaped in a won round with two distinct escapee
            // entries, this player must have logged exactly two rescues, and the guest must have
            // resumed after its drop.
            var coordinatedExit = state.Phase == RoundPhase.HidersWon && survivors.Length == 2 &&
                survivors.All(actor => actor.Condition == ActorCondition.Escaped) &&
                caseState.Journal.Where(entry => entry.Kind == ObservatoryCaseEventKind.Escaped)
                    .Select(entry => entry.ActorId).Distinct().Count() == 2 &&
                caseState.Journal.Count(entry =>
                    entry.Kind == ObservatoryCaseEventKind.Rescued && entry.ActorId == localPlayer) == 2 &&
                (host || resumed);
            if (!coordinatedExit)
            {
                throw new InvalidOperationException(
                    $"The co-op route ended at tick {state.Tick} in {state.Phase}. " +
                    $"Survivors: {string.Join(", ", survivors.Select(actor => actor.Condition))}. " +
                    $"Guest reconnected: {resumed}; chosen exit: {driver.Exit}.");
            }
            // Two frames are awaited before checking whether the debrief panel is visible in the
            // tree.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!_observatoryCaseDebrief.IsVisibleInTree())
            {
                throw new InvalidOperationException("The co-op players did not receive the Case debrief.");
            }
            // The success line reports the chosen exit, the final tick, the connection generation
            // and the total rescues by all players.
            GD.Print($"CASE_ONLINE_ROUTE_QA_OK {(host ? "host" : "guest")} {driver.Exit} " +
                     $"tick={state.Tick} connection={client.ConnectionGeneration} " +
                     $"rescues={caseState.Journal.Count(entry => entry.Kind == ObservatoryCaseEventKind.Rescued)}");
            return;
        }
        // This point is reached on timeout or on a closed or failed connection. The message
        // reports whatever state was last received, with absent values left empty.
        var latest = client.LatestState;
        throw new InvalidOperationException(
            "The exported co-op route did not finish before the diagnostic deadline. " +
            $"Connection: {client.Status}; phase: {latest?.Phase}; " +
            $"progress: {latest?.ObservatoryCase?.Progress}; latest tick: {latest?.Tick}.");
    }
}

/*
 * Checks that case-mode replays encode, verify against the same identity and are refused under a
 * different content id. The replays are built either from scripted steps or from a live
 * GameSimulation. A swapped input must be reported as divergence at the exact tick it was changed.
 * Both tests use Walk for inputs and the same tamper check, so the two recording paths meet one
 * standard.
 */
using System.Numerics;
using HorrorTag.Core;
using HorrorTag.Networking;
using Xunit;

namespace HorrorTag.Tests.Networking;

public class CaseReplayTests
{
    static readonly CaseReplayIdentity Identity = new("build-1", "rules-1", "content-2");
    static readonly GameConfig CaseConfig = new() { MatchMode = MatchMode.Case, Style = HouseStyle.Observatory, Seed = 1 };

    /// <summary>
    /// Movement sways with sin(sequence × 0.2) and the first flag is set on every third sequence,
    /// so consecutive frames differ; sequence 3, for example, gives x ≈ 0.56 with the flag on.
    /// </summary>
    static PlayerCommand Walk(Guid actor, uint sequence) =>
        new(actor, sequence, new Vector2(MathF.Sin(sequence * .2f), 1f), sequence % 3 == 0, false, null, null, Vector2.UnitY);

    static void AssertVerifiesAndCatchesTampering(CaseReplay replay)
    {
        Assert.NotEmpty(CaseReplayCodec.Encode(replay));
        Assert.Equal(CaseReplayStatus.Verified, CaseReplayVerifier.Verify(replay, Identity).Status);
        Assert.Equal(CaseReplayStatus.Incompatible, CaseReplayVerifier.Verify(replay, Identity with { ContentId = "content-3" }).Status);

        // A frame whose input was swapped for another the authority would also accept.
        var frames = replay.Frames.ToArray();
        // The first frame after tick 5 that carries a command is chosen, so the swap lands
        // mid-round rather than on an empty frame.
        var index = Array.FindIndex(frames, frame => frame.Commands.Count > 0 && frame.Tick > 5);
        frames[index] = frames[index] with { Commands = [frames[index].Commands[0] with { Movement = new Vector2(-1f, 0f) }] };
        var tampered = CaseReplayVerifier.Verify(replay with { Frames = frames }, Identity);
        Assert.Equal(CaseReplayStatus.Diverged, tampered.Status);
        Assert.Equal(frames[index].Tick, tampered.DivergentTick);
    }

    [Fact]
    public void A_recorded_case_round_encodes_and_verifies_and_a_tampered_one_diverges()
    {
        var hider = Guid.NewGuid();
        var recorder = new CaseReplayRecorder(Identity, CaseConfig,
            [new CaseReplayActor(hider, Team.Hider), new CaseReplayActor(Guid.NewGuid(), Team.Haunted, IsBot: true)]);
        for (uint sequence = 1; sequence <= 60; sequence++)
            recorder.Step([Walk(hider, sequence)], sequence switch
            {
                // The hider drops for a while; a bot plays it until it returns.
                30 => [new CaseReplayControlChange(hider, CaseReplayControlKind.Disconnect)],
                45 => [new CaseReplayControlChange(hider, CaseReplayControlKind.Reconnect, 44)],
                _ => null
            });
        var replay = recorder.Capture();
        // Step 30 is recorded as tick 30, and the hider's walk passed in that step is left out
        // because the hider has just disconnected.
        Assert.Empty(replay.Frames.Single(frame => frame.Tick == 30).Commands);
        AssertVerifiesAndCatchesTampering(replay);
    }

    [Fact]
    public void A_live_case_captured_at_the_authority_verifies()
    {
        var authority = new GameSimulation(CaseConfig);
        var hider = authority.AddActor("Hider", Team.Hider).Id;
        authority.AddActor("Hunter", Team.Haunted, isBot: true);
        authority.StartRound();
        var capture = new CaseReplayAuthorityCapture(Identity, authority);
        for (uint sequence = 1; sequence <= 60; sequence++)
        {
            // Each step offers the current and the previous sequence number; at sequence 1 the
            // second one is 0. AcceptedCommands decides which of them reach Step, and the same
            // accepted list is recorded, so the replay holds exactly what the authority ran.
            var accepted = CaseReplayAuthorityCapture.AcceptedCommands(authority.State, [Walk(hider, sequence), Walk(hider, sequence - 1)]);
            authority.Step(accepted);
            Assert.True(capture.TryRecordTick(authority.State, accepted));
        }
        // Recording again with no Step in between is refused by an exception, not by a false
        // result.
        Assert.Throws<InvalidDataException>(() => capture.TryRecordTick(authority.State, []));
        AssertVerifiesAndCatchesTampering(capture.Capture()!);
    }
}

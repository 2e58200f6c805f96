/*
 * Checks the weekly case schedule and the archived case content. For every scheduled challenge, a
 * simulation built from it must take the challenge's seed, keep one house layout, place seven
 * sites in the rooms their definitions name, and use the challenge's difficulty and hunter. It
 * must also stay in hiding after a short run. Each test also shows that the archive refuses a
 * challenge whose content version is off by one.
 */
using HorrorTag.Core;
using Xunit;

namespace HorrorTag.Tests.Core;

public class CaseContentTests
{
    [Theory]
    [InlineData("2026-11-16", "observatory-last-exposure-v1")] // the origin Monday
    [InlineData("2026-11-15", "flooded-estate-high-water-v1")] // the day before: week -1
    public void The_weekly_case_follows_the_rotation_from_its_origin_monday(string day, string id)
    {
        // Only the calendar date picks the case, so any day in the same rotation week gives the
        // same id.
        Assert.Equal(id, CaseSchedule.Weekly(DateOnly.Parse(day)).Id);
    }

    [Fact]
    public void Every_scheduled_challenge_plays_on_its_own_archived_house()
    {
        foreach (var challenge in CaseSchedule.All)
        {
            // Seed 999 is set only so the next asserts can show that the challenge's seed replaces
            // it.
            var config = new GameConfig { MatchMode = MatchMode.Case, Style = challenge.Style, CaseChallengeId = challenge.Id, Seed = 999 };
            var first = new GameSimulation(config);
            // The second config differs only in HouseWidth, yet its layout must equal the first,
            // so a case house does not depend on the configured width.
            var second = new GameSimulation(config with { HouseWidth = 40f });
            Assert.Equal(challenge.Seed, first.Config.Seed);
            Assert.Equal(first.State.House.Layout, second.State.House.Layout);
            Assert.Equal(7, first.State.ObservatoryCase!.Sites.Count);
            // Each site stands in the room its definition names.
            Assert.All(first.State.ObservatoryCase.Sites, site => Assert.Equal(
                CaseSchedule.Site(challenge.Id, challenge.Style, site.Kind).RoomKind,
                first.State.House.Layout!.Rooms.Single(room => room.Id == site.RoomId).Kind));

            // Each round gets its own doors.
            var door = first.State.House.Doors.Values.First();
            // Flipping a lock in one simulation must not show in the other, which would happen if
            // both shared the same door objects.
            door.IsLocked = !door.IsLocked;
            Assert.NotEqual(door.IsLocked, second.State.House.Doors[door.Id].IsLocked);

            var hider = first.AddActor("Hider", Team.Hider);
            var hunter = first.AddActor("Hunter", Team.Haunted, isBot: true);
            Assert.Equal(challenge.Difficulty, hider.Difficulty);
            Assert.Equal(challenge.Hunter, hunter.HunterArchetype);
            first.StartRound();
            // After 40 ticks with no commands the round must still be in its hiding phase.
            for (var tick = 0; tick < 40; tick++) first.Step([]);
            Assert.Equal(RoundPhase.Hiding, first.State.Phase);

            // Raising the content version by one must make the archive lookup throw rather than
            // load mismatched content.
            Assert.Throws<InvalidDataException>(() => CaseArchiveContent.Get(challenge with { ContentVersion = challenge.ContentVersion + 1 }));
        }
    }
}

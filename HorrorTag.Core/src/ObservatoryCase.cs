/*
 * Holds one round's Observatory case: its sites, progress flags, joint work, bell transfer,
 * rescue-signal timers and a public event journal. Stage is derived from progress: Extraction once
 * either exit is ready, Investigate while no flag is set, otherwise Hunt. Hunter pursuit clues
 * build up privately through TrackPursuit and reach Journal only when PublishPursuitJournal merges
 * them in tick order. Clone copies the public state but starts with empty pursuit memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct ObservatoryCaseSite(ObservatoryCaseSiteKind Kind, int RoomId,
    int Floor, Vector2 Position);

public readonly record struct ObservatoryCaseEvent(ObservatoryCaseEventKind Kind, int Tick,
    Guid? ActorId = null, Guid? TargetActorId = null, ObservatoryCaseSiteKind? SiteKind = null);

public sealed class ObservatoryCaseState
{
    /// <summary>
    /// Once 24 pursuit clues are buffered, TrackPursuit returns early. It then neither logs nor
    /// updates contacts until the next publish.
    /// </summary>
    private const int MaxPursuitEntries = 24;
    private readonly List<ObservatoryCaseEvent> _pursuitJournal = [];
    private readonly Dictionary<Guid, (Guid? TargetId, int Tick)> _pursuitContacts = [];

    // Pursuit memory is not cloned with the state; it only reaches the
    // public journal when published.

    public required IReadOnlyList<ObservatoryCaseSite> Sites { get; init; }
    public ObservatoryCaseProgress Progress { get; set; }
    public CaseJointWork JointWork { get; set; }
    public ManorBellTransfer ManorBell { get; set; }

    public int SoloSelfReleaseUntilTick { get; set; }

    public Dictionary<Guid, int> RescueSignalReadyAtTicks { get; } = [];

    public List<ObservatoryCaseEvent> Journal { get; } = [];

    public ObservatoryCaseStage Stage => ExitReady(ObservatoryCaseSiteKind.DomeExit)
                                         || ExitReady(ObservatoryCaseSiteKind.GarageExit)
        ? ObservatoryCaseStage.Extraction
        : Progress == ObservatoryCaseProgress.None
            ? ObservatoryCaseStage.Investigate
            : ObservatoryCaseStage.Hunt;

    public bool ExitReady(ObservatoryCaseSiteKind kind) => kind switch
    {
        ObservatoryCaseSiteKind.DomeExit => Has(ObservatoryCaseProgress.SignalSent),
        ObservatoryCaseSiteKind.GarageExit => Has(ObservatoryCaseProgress.GarageOpened),
        _ => false
    };

    /// <summary>
    /// Every bit of the argument must be set, so a combined flag passes only when all its parts are
    /// present.
    /// </summary>
    internal bool Has(ObservatoryCaseProgress progress) => (Progress & progress) == progress;

    internal void TrackPursuit(
        ObservatoryCaseEventKind clue,
        Guid hunter,
        Guid? target,
        int tick,
        int memoryTicks)
    {
        if (_pursuitJournal.Count >= MaxPursuitEntries)
        {
            return;
        }

        // A clue is suppressed when the same hunter reports the same target within memoryTicks.
        // With memoryTicks 60 and a previous contact at tick 100, a report at 150 is dropped and
        // one at 161 is logged. The contact is refreshed either way, so steady pursuit keeps
        // pushing the window forward.
        var repeated = _pursuitContacts.TryGetValue(hunter, out var previous)
            && previous.TargetId == target
            && tick - previous.Tick <= memoryTicks;
        _pursuitContacts[hunter] = (target, tick);
        if (!repeated)
        {
            _pursuitJournal.Add(new ObservatoryCaseEvent(clue, tick, hunter, target));
        }
    }

    internal void PublishPursuitJournal()
    {
        if (_pursuitJournal.Count is 0)
        {
            return;
        }

        // Hunter clues and existing entries share one clock in the journal.
        // Keep them in tick order, bounded to 64 entries, with the round-end
        // entry last among equal ticks.
        var remaining = ObservatoryCaseRules.MaxJournalEntries - Journal.Count;
        // Take trims only the new pursuit clues to the room left. If Journal is already full,
        // remaining is zero or negative and none are added. OrderBy and ThenBy are stable, so
        // equal ticks keep their prior order. Sorting false before true puts RoundEnded last.
        var merged = Journal
            .Concat(_pursuitJournal.Take(remaining))
            .OrderBy(entry => entry.Tick)
            .ThenBy(entry => entry.Kind == ObservatoryCaseEventKind.RoundEnded)
            .ToArray();
        Journal.Clear();
        Journal.AddRange(merged);
        // Clearing the contacts as well means suppression starts over after each publish.
        _pursuitJournal.Clear();
        _pursuitContacts.Clear();
    }

    internal ObservatoryCaseState Clone()
    {
        // The clone shares the same Sites list instance, while the timers and the journal are
        // copied into new collections.
        var clone = new ObservatoryCaseState
        {
            Sites = Sites,
            Progress = Progress,
            JointWork = JointWork,
            ManorBell = ManorBell,
            SoloSelfReleaseUntilTick = SoloSelfReleaseUntilTick
        };
        foreach (var (id, ready) in RescueSignalReadyAtTicks)
        {
            clone.RescueSignalReadyAtTicks.Add(id, ready);
        }
        clone.Journal.AddRange(Journal);
        return clone;
    }
}

/*
 * Replays a case journal in order to grade one survivor's personal lead: activating the clue
 * station, then escaping through the matching exit.
 */
using System.Collections.Generic;

namespace HorrorTag.Core
{
    /// <summary>The progression of an opening case's personal lead to its exit.</summary>
    public static class CasePersonalLeadRules
    {
        public static CasePersonalLeadStatus Status(
            IReadOnlyList<ObservatoryCaseEvent> journal,
            Guid survivorId,
            ObservatoryCaseSiteKind clue,
            ObservatoryCaseSiteKind exit)
        {
            // Also the result for an empty journal or one with no matching clue activation or
            // escape.
            var status = CasePersonalLeadStatus.FindEvidence;
            foreach (var observatoryCaseEvent in journal)
            {
                if (observatoryCaseEvent.Kind == ObservatoryCaseEventKind.StationActivated &&
                    observatoryCaseEvent.SiteKind == clue)
                {
                    // The survivor's own activation sets ReachExit even after a miss; another
                    // actor's activation marks Missed only while evidence is still unfound.
                    status = observatoryCaseEvent.ActorId == survivorId
                        ? CasePersonalLeadStatus.ReachExit
                        : status == CasePersonalLeadStatus.FindEvidence
                            ? CasePersonalLeadStatus.Missed
                            : status;
                }

                if (observatoryCaseEvent.Kind == ObservatoryCaseEventKind.Escaped &&
                    observatoryCaseEvent.ActorId == survivorId)
                {
                    // The survivor's first escape ends the replay: Verified only after reaching
                    // the clue and escaping at exit, otherwise Missed.
                    return status == CasePersonalLeadStatus.ReachExit &&
                           observatoryCaseEvent.SiteKind == exit
                        ? CasePersonalLeadStatus.Verified
                        : CasePersonalLeadStatus.Missed;
                }
            }

            return status;
        }
    }
}

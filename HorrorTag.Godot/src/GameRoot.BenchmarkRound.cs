/*
 * Drives and scores one automated benchmark round of the observatory case. BenchmarkRound wraps a
 * CaseRouteDiagnostic. Drive passes each player command through the diagnostic and zeroes movement
 * and interaction once the round has finished or the driver has thrown. Observe records the tick
 * at which each case stage, the escape and the debrief are first seen. Evidence copies those
 * values into a BenchmarkRoundEvidence, whose Complete check needs them in order. ResumeExtraction
 * and ObserveRescueSignal let other code change the diagnostic's state between input reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using HorrorTag.Core;
using static HorrorTag.Core.HouseNavigation;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;
using GCamera3D = Godot.Camera3D;
using GColor = Godot.Color;
using GQuaternion = Godot.Quaternion;
using GVector2 = Godot.Vector2;
using GVector3 = Godot.Vector3;
using Systems = System;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Holds a frame time and focus flag together with those of the following frame, tagged by kind
    /// and tick; NextFrameFocused is false when it is not given.
    /// </summary>
    private sealed record BenchmarkEvent(
        string Kind,
        int Tick,
        double FrameMs,
        double NextFrameMs,
        bool Focused,
        bool NextFrameFocused = false);

    private sealed class BenchmarkRound(CaseRouteDiagnostic driver)
    {
        /// <summary>
        /// -1 means no state with an observatory case session has been observed yet; the first such
        /// call to Observe sets it.
        /// </summary>
        public int StartTick { get; private set; } = -1;
        public bool OpeningObserved { get; private set; }
        /// <summary>
        /// Zero marks a stage not yet reached, and the when guards in Observe fill each of these
        /// only once.
        /// </summary>
        public int HuntTick { get; private set; }
        public int ExtractionTick { get; private set; }
        public int EscapeTick { get; private set; }
        public int EndTick { get; private set; }
        public int StationsUsed { get; private set; }
        public bool DebriefVisible { get; private set; }
        public string? Failure { get; private set; }
        /// <summary>
        /// Once true, Drive returns a stilled command and Observe ignores every later state.
        /// </summary>
        public bool Finished => Failure is not null || DebriefVisible;

        public PlayerCommand Drive(GameState state, ActorState actor, PlayerCommand command)
        {
            // The rest of the command is kept, but movement and interaction are cleared so the
            // actor stands still.
            if (Finished)
                return command with
                {
                    Movement = Systems.Numerics.Vector2.Zero,
                    Interact = false,
                };
            try
            {
                return driver.ReadInput(state, actor, command);
            }
            catch (InvalidOperationException error)
            {
                // Only InvalidOperationException ends the round this way; the message becomes the
                // failure, and any other exception propagates out of Drive.
                Failure = error.Message;
                return command with
                {
                    Movement = Systems.Numerics.Vector2.Zero,
                    Interact = false,
                };
            }
        }

        public void Observe(GameState state, bool debrief)
        {
            if (Finished || state.ObservatoryCase is not { } session)
                return;
            if (StartTick < 0)
                StartTick = state.Tick;
            // The compound assignment keeps the flag set after the Hiding phase has been seen
            // once.
            OpeningObserved |= state.Phase is RoundPhase.Hiding;
            switch (session.Stage)
            {
                case ObservatoryCaseStage.Hunt when HuntTick == 0:
                    HuntTick = state.Tick;
                    break;
                case ObservatoryCaseStage.Extraction when ExtractionTick == 0:
                    ExtractionTick = state.Tick;
                    break;
            }
            // Escape data is read only after the driver reports that it has extracted and the
            // round has ended with either win phase.
            if (!driver.Extracted || state.Phase is not (RoundPhase.HidersWon or RoundPhase.HauntedWon))
                return;
            if (EscapeTick == 0)
            {
                // The escape tick is the last escape logged at the exit station; Last throws if the
                // journal has no such entry.
                var final = session.Journal.Last(item => item.Kind is ObservatoryCaseEventKind.Escaped
                    && item.SiteKind == driver.Exit);
                EscapeTick = final.Tick;
                // StationsUsed counts the station activations in the journal and is read once
                // alongside the escape tick.
                StationsUsed = session.Journal.Count(item => item.Kind is ObservatoryCaseEventKind.StationActivated);
            }
            // A visible debrief sets the end tick and finishes the round, so later calls return at
            // the first check.
            if (!debrief)
                return;
            EndTick = state.Tick;
            DebriefVisible = true;
        }

        /// <summary>
        /// This can be called before the round ends, in which case unseen ticks are still -1 or 0
        /// and Complete is false.
        /// </summary>
        public BenchmarkRoundEvidence Evidence() => new(
            StartTick,
            HuntTick,
            ExtractionTick,
            EscapeTick,
            EndTick,
            StationsUsed,
            OpeningObserved,
            DebriefVisible,
            Failure);
    }

    private sealed record BenchmarkRoundEvidence(
        int StartTick,
        int HuntTick,
        int ExtractionTick,
        int EscapeTick,
        int EndTick,
        int StationsUsed,
        bool OpeningObserved,
        bool DebriefVisible,
        string? Failure)
    {
        /// <summary>
        /// A complete round needs every phase tick in order, starting at tick zero, with at least
        /// three station activations, a visible debrief and no driver failure.
        /// </summary>
        public bool Complete => StartTick == 0 && OpeningObserved && HuntTick > StartTick
            && ExtractionTick > HuntTick && EscapeTick >= ExtractionTick && EndTick >= EscapeTick
            && StationsUsed >= 3 && DebriefVisible && Failure is null;
    }

    /// <summary>
    /// primary picks the main route (stations 0-2 and the dome exit) over the alternate one
    /// (stations 3-4 and the garage exit); autoHost is null for a solo route and otherwise tells
    /// whether this survivor hosts a two-player route.
    /// </summary>
    private sealed partial class CaseRouteDiagnostic(bool primary, int tickRate, bool? autoHost = null)
    {
        private bool _primary = primary;
        private int _tickRate = tickRate;
        private bool? _autoHost = autoHost;
        private const float TeamCoverDistance = 3.25f;
        /// <summary>
        /// The primary route has four stops and the alternate route has three; in both, the final
        /// stop is the exit.
        /// </summary>
        private readonly ObservatoryCaseSiteKind[] _stops = primary
            ? [ObservatoryCaseSiteKind.Darkroom, ObservatoryCaseSiteKind.DomeShutter, ObservatoryCaseSiteKind.DomeSignal, ObservatoryCaseSiteKind.DomeExit]
            : [ObservatoryCaseSiteKind.WorkshopCrank, ObservatoryCaseSiteKind.GarageShutter, ObservatoryCaseSiteKind.GarageExit];
        /// <summary>
        /// With the index-from-end operator this gives DomeExit on the primary route and GarageExit
        /// on the alternate route.
        /// </summary>
        public ObservatoryCaseSiteKind Exit => _stops[^1];
        /// <summary>
        /// A solo or hosting survivor may leave at once; a guest waits until ResumeExtraction.
        /// </summary>
        private bool MayExtract { get; set; } = autoHost != false;
        public bool Extracted { get; private set; }
        private readonly Queue<NavWaypoint> _waypoints = [];
        private int _stop;
        /// <summary>
        /// Starts at -1, and ResumeExtraction sets it back to -1.
        /// </summary>
        private int _topology = -1;
        private int _nextDoorTick;
        private int _nextToolTick;
        private int _serviceCoverUntilTick;
        private int _lastProgressTick;
        private int _lastFloor = int.MinValue;
        private int _doorId;
        private Systems.Numerics.Vector2 _lastPosition;
        private Systems.Numerics.Vector2 _destination;
        private Systems.Numerics.Vector2 _serviceCoverOrigin;
        /// <summary>
        /// Starts as the unit X vector, so it is nonzero before any other heading is assigned.
        /// </summary>
        private Systems.Numerics.Vector2 _serviceEscapeHeading = Systems.Numerics.Vector2.UnitX;
        private int _destinationFloor;
        private Guid? _signalledSurvivor;
        private const float ThreatDistance = 8f;
        private const float RetreatDistance = 4f;

        public void ResumeExtraction()
        {
            MayExtract = true;
            _topology = -1;
        }

        /// <summary>
        /// Only the most recent signalling survivor is kept, and each later call replaces the
        /// earlier one.
        /// </summary>
        public void ObserveRescueSignal(Guid actor) => _signalledSurvivor = actor;
    }
}

/*
 * Runs the horror director during the hunting phase. It turns round progress, or mission progress
 * when that is further along, into an escalation stage. It advances and ends the current haunting,
 * and once cooldowns allow, picks a non-bot hider and starts a new haunting. Special events are
 * tried first in a fixed order. After them a stage-based random kind can be overridden by a
 * shelter search, distant scream, fixture haunt or threshold pursuit, or downgraded when it cannot
 * be placed. StartHaunting sets the duration, serial and cooldowns for every kind, and
 * TraceLooseProp separately sweeps a thrown prop against the house and hunted actors.
 */
using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;
public sealed partial class GameSimulation
{
    /// <summary>
    /// All timers here move by _config.FixedDelta per call.
    /// </summary>
    void UpdateLivingHouse()
    {
        if (State.House.Layout is null) return;
        var director=State.HorrorDirector;
        // Outside the hunting phase a running haunting is dropped at once, without the cooldowns
        // that a normal ending sets.
        if(State.Phase!=RoundPhase.Hunting){director.ActiveHaunting=null;return;}
        ObserveCaseTeamSeparation();
        // Round progress runs from 0 to 1, and the divisor is at least 1, so a zero round length
        // cannot divide by zero. For example, a 300 s round with 120 s left gives 0.6; if
        // MissionPressure returns 0.78, the stage uses 0.78 instead.
        float elapsed=1-State.PhaseTimeRemaining/MathF.Max(1,_config.RoundTimeSeconds);
        director.Stage=LivingHouseRules.StageAt(MathF.Max(elapsed,MissionPressure()));
        // When TryWarnVersusPassage returns true, the rest of the tick is skipped, including the
        // cooldown countdown.
        if(TryWarnVersusPassage())return;
        if(director.ActiveHaunting is { } active)
        {
            // Kept so StagedScareRules can judge the scare over the span this tick just covered.
            var elapsedBeforeTick=active.Elapsed;
            // Practical scares advance their own clock; every other kind adds one fixed step.
            if(PracticalScareRules.IsPractical(active.Kind))
                AdvancePracticalScare(active);
            else
                active.Elapsed+=_config.FixedDelta;
            // Kind-specific validity checks. Wet pressure and pursuit ask their rules, and a
            // cupboard slam needs a clear swing. A shelter search fails once its target leaves
            // that hide spot or stops being a hider, and door pressure fails if the door is
            // missing, open, fallen or sealed. Other kinds are never invalid here.
            var scareIsInvalid=active.Kind==HauntingKind.WetPressure
                ? !WetPressureRules.CanContinue(State,active)
                : active.Kind==HauntingKind.ThresholdPursuit
                    ? !ThresholdPursuitRules.CanContinue(State,active)
                    : active.Kind==HauntingKind.CupboardSlam
                        ? !RoomScareRules.CupboardSwingIsClear(State,active.PropId)
                        : active.Kind==HauntingKind.ShelterSearch
                            ? !State.Actors.TryGetValue(active.TargetActorId,out var searcher)||searcher.HiddenSpotId!=active.PropId||searcher.Team!=Team.Hider
                            : active.Kind==HauntingKind.DoorPressure&&(!State.House.Doors.TryGetValue(active.PropId,out var pressuredDoor)||pressuredDoor.IsOpen||pressuredDoor.HasFallen||pressuredDoor.IsSealed);
            // Timeout, a failed staged check or an invalid scene each end the haunting. Otherwise
            // a blackout figure keeps its light switched off during its dark window.
            if(active.Elapsed>=active.Duration||!StagedScareRules.CanContinue(State,active,elapsedBeforeTick)||scareIsInvalid)
            {
                // Passage warnings apply their outcome only after running their full duration; cut
                // short, they end without it.
                if(LivingHouseRules.IsCasePassageWarning(active)&&active.Elapsed>=active.Duration)
                    FinishCasePassageWarning(active);
                else if(LivingHouseRules.IsVersusPassageWarning(active)&&active.Elapsed>=active.Duration)
                    FinishVersusPassageWarning(active);
                director.ActiveHaunting=null;
                // Ending sets a quiet spell: the haunting cooldown becomes quietAfter plus 3 and
                // the global cooldown quietAfter, each kept if already longer.
                var quietAfter=HorrorDirectorRules.QuietAfterHaunting(director.Stage);
                director.HauntingCooldown=MathF.Max(director.HauntingCooldown,quietAfter+3);
                director.GlobalCooldown=MathF.Max(director.GlobalCooldown,quietAfter);
            }
            else if(active.Kind==HauntingKind.BlackoutFigure&&StagedScareRules.IsBlackoutDark(active.Elapsed)&&State.House.Lights.TryGetValue(active.PropId,out var switchedOff))
                switchedOff.IsOn=false;
        }
        // Counts down after the active haunting is handled, so a haunting that just ended loses
        // one step of its new cooldown this same tick; the value never drops below zero.
        director.HauntingCooldown=MathF.Max(0,director.HauntingCooldown-_config.FixedDelta);
        TrackPhoneVisit();
        // A new haunting waits for the cooldown, the end of the current haunting and any active
        // watcher.
        if(director.HauntingCooldown>0||director.ActiveHaunting is not null||director.ActiveWatcher is not null)return;
        if(TryWarnCasePassage())return;
        // Set before the attempts below so that, if none starts, the director retries after 5
        // seconds; StartHaunting overwrites this whenever something starts.
        director.HauntingCooldown=5;
        // The first special event that starts ends the tick.
        if(TryTriggerPipeBurst())return;
        if(TryTriggerWetPressure())return;
        if(TryStartPracticalScare())return;
        // Targets are non-bot hiders who can act, are not falling, and have no haunted-team actor
        // within 9 units on their floor (81 is 9 squared). Ordering by Id makes the random pick
        // reproducible for the same random sequence.
        var eligible=State.Actors.Values
            .Where(actor=>!actor.IsBot&&actor.Team==Team.Hider&&actor.CanAct&&!actor.IsInFallSequence&&
                State.Actors.Values.All(other=>other.Team!=Team.Haunted||other.Floor!=actor.Floor||
                    Vector2.DistanceSquared(actor.Position,other.Position)>81)).OrderBy(actor=>actor.Id)
            .ToArray();
        // With no target, the 5-second retry set above stands.
        if(eligible.Length==0)return;
        var target=eligible[_random.Next(eligible.Length)];
        // Later stages widen the pool: Unease has 4 kinds, Disturbance 8 and later stages 11.
        var options=director.Stage switch{
            HauntingStage.Unease=>new[]{HauntingKind.DoorPressure,HauntingKind.FalseFootsteps,HauntingKind.Knocking,HauntingKind.FalseBell},
            HauntingStage.Disturbance=>new[]{HauntingKind.DoorPressure,HauntingKind.Breathing,HauntingKind.RockingChair,HauntingKind.LightWave,HauntingKind.MirrorFigure,HauntingKind.FalseBell,HauntingKind.BlackoutFigure,HauntingKind.FootstepAftermath},
            _=>new[]{HauntingKind.DoorPressure,HauntingKind.FalseFootsteps,HauntingKind.Breathing,HauntingKind.RockingChair,HauntingKind.LightWave,HauntingKind.PassingFigure,HauntingKind.PassageShift,HauntingKind.MirrorFigure,HauntingKind.FalseBell,HauntingKind.BlackoutFigure,HauntingKind.FootstepAftermath}};
        var kind=options[_random.Next(options.Length)];
        // Avoids an immediate repeat by stepping to the next entry and wrapping at the end; for
        // example, a repeated FalseBell in Unease becomes DoorPressure.
        if(kind==director.LastHauntingKind)kind=options[(Array.IndexOf(options,kind)+1)%options.Length];
        if(kind==HauntingKind.PassageShift&&(State.ObservatoryCase!=null||UsesVersusPassageSchedule))kind=HauntingKind.Knocking;
        // The default position is the nearest door on the target's floor between 4 and 15 units
        // away, otherwise a point 3 units behind the target's facing.
        var position=State.House.Doors.Values.Where(door=>door.Floor==target.Floor&&
            Vector2.DistanceSquared(door.Position,target.Position)is > 16 and < 225)
            .OrderBy(door=>Vector2.DistanceSquared(door.Position,target.Position)).Select(door=>(Vector2?)door.Position).FirstOrDefault()
            ?? target.Position-target.Facing*3;
        var floor=target.Floor;var propId=0;
        // A target held in a hide spot that has a search start gets a shelter search instead of
        // the rolled kind, unless the previous haunting was already one.
        if(director.LastHauntingKind!=HauntingKind.ShelterSearch&&
            target.HiddenSpotId is { } heldShelter&&
            State.House.HideSpots.TryGetValue(heldShelter,out var hiddenSpot)&&
            LivingHouseRules.FindShelterSearchStart(State.House,hiddenSpot) is { } searchStart)
        {
            kind=HauntingKind.ShelterSearch;
            position=searchStart;
            propId=hiddenSpot.Id;
        }
        // HauntingSerial holds the last started serial, so remainder 2 means the next haunting
        // gets serial 3, 6, 9 and so on: every third haunting tries a distant scream.
        if(director.HauntingSerial%3==2&&kind!=HauntingKind.ShelterSearch)
        {
            // Candidate rooms lie 9 to 25 units away on the target's floor and must be audible by
            // AcousticRules.Propagation. The score favours low loss and a distance near 15; for
            // example, a room 20 units off with 10 dB loss scores 10 + 5 × 0.3 = 11.5.
            var presence=State.House.Layout.Rooms
                .Where(room=>room.Floor==floor&&
                    Vector2.DistanceSquared(room.Center,target.Position) is > 81 and < 625)
                .Select(room=>(
                    room.Center,
                    AcousticRules.Propagation(
                        State.House,floor,target.Position,floor,room.Center,42f)))
                .Where(source=>source.Item2.IsAudible)
                .OrderBy(source=>source.Item2.TotalLossDb+MathF.Abs(source.Item2.Distance-15)*.3f)
                .Select(source=>(Vector2?)source.Center).FirstOrDefault();
            if(presence is {} presenceRoom)
            {
                kind=HauntingKind.DistantScream;
                position=presenceRoom;
            }
        }
        // From Disturbance on, a fixture haunt overrides every kind except the two figure kinds,
        // including a shelter search or distant scream chosen above.
        if(director.Stage!=HauntingStage.Unease&&kind is not
            HauntingKind.PassingFigure and not HauntingKind.MirrorFigure &&
            FindFixtureHaunt(target) is {} fixture)
        {
            StartHaunting(fixture.Kind,target.Id,fixture.Position,fixture.Room.Floor,fixture.Room.Id);
            return;
        }
        if(kind is HauntingKind.BlackoutFigure or HauntingKind.FootstepAftermath)
        {
            // The target is tried first, since false sorts before true, then the other eligible
            // hiders in Id order. If none can witness the scene, the kind drops to LightWave or
            // FalseFootsteps.
            foreach(var option in eligible.OrderBy(actor=>actor.Id!=target.Id))
                if(TryStartStagedScare(kind,option))return;
            kind=kind==HauntingKind.BlackoutFigure?HauntingKind.LightWave:HauntingKind.FalseFootsteps;
        }
        var thresholdChase=director.Stage>=HauntingStage.Manifestation&&
            director.LastHauntingKind!=HauntingKind.ThresholdPursuit;
        // Threshold pursuit needs Manifestation stage or later, must not repeat back to back, and fires
        // on a one in three roll.
        if(thresholdChase&&kind is not
            HauntingKind.PassingFigure and not HauntingKind.MirrorFigure&&_random.Next(3)==0&&
            ThresholdPursuitRules.FindRoute(State,target) is {} pursuit)
        {
            // The pursuit starts at the route origin and carries the door id as its prop.
            StartHaunting(HauntingKind.ThresholdPursuit,target.Id,pursuit.Route.Origin,target.Floor,pursuit.DoorId);
            return;
        }
        if(kind==HauntingKind.DoorPressure)
        {
            // Needs a closed, intact, unsealed door about 1.7 to 10.7 units away (3 to 115
            // squared), with line of sight to a point CaseThresholdClearance in front of it. The
            // nearest such door wins; with none, the kind becomes FalseFootsteps.
            var door=State.House.Doors.Values.Where(door=>door.Floor==floor&&!door.IsOpen&&!door.HasFallen&&
                !door.IsSealed&&Vector2.DistanceSquared(door.Position,target.Position) is > 3 and < 115&&
                HouseGeometry.HasLineOfSight(State.House,floor,target.Position,door.Position+
                Vector2.Normalize(target.Position-door.Position)*CaseThresholdClearance,false))
                .MinBy(door=>Vector2.DistanceSquared(door.Position,target.Position));
            if(door==null){kind=HauntingKind.FalseFootsteps;}else{position=door.Position;propId=door.Id;}
        }
        if(kind==HauntingKind.PassageShift)
        {
            // A random door index is passed in. If no shift happens, the tick ends with no
            // haunting and the 5-second retry applies. propId stays 0, so StartHaunting gives this
            // shift the 7-second default duration.
            var shifted=LivingHouseRules.TryShiftPassage(State,_random.Next(State.House.Doors.Count));
            if(shifted==null)return;
            position=shifted.Position;floor=shifted.Floor;
        }
        if(kind==HauntingKind.RockingChair)
        {
            // Uses the lowest-Id rocking chair within 15 units on the floor, or FalseFootsteps if
            // there is none.
            var chair=State.House.Layout.Props.Where(prop=>
                prop.Floor==floor&&prop.Kind==HousePropKind.RockingChair&&
                Vector2.DistanceSquared(prop.Position,target.Position)<225)
                .OrderBy(prop=>prop.Id).Select(prop=>(HouseProp?)prop).FirstOrDefault();
            if(chair is null)kind=HauntingKind.FalseFootsteps;
            else {position=chair.Value.Position;propId=chair.Value.Id;}
        }
        if(kind==HauntingKind.PassingFigure)
        {
            // The figure needs a door exactly at the watcher position and an anchor beside it;
            // failing either, it becomes Breathing.
            var threshold=HorrorDirectorRules.FindWatcherPosition(State,target);
            var door=threshold is null?null:State.House.Doors.Values.FirstOrDefault(candidate=>
                candidate.Floor==floor&&candidate.Position==threshold.Value);
            var figure=door is null?null:LivingHouseRules.FindPassingFigureAnchor(State.House,target,door);
            if(figure is not {} reveal)kind=HauntingKind.Breathing;else position=reveal;
        }
        if(kind==HauntingKind.MirrorFigure)
        {
            var mirror=FindHauntedMirror(target);
            if(mirror!=null){position=RoomScareRules.MirrorPosition(mirror);propId=mirror.Id;}
            else kind=HauntingKind.LightWave;
        }
        // Without a flicker figure, LightWave keeps the default position and prop 0.
        if(kind==HauntingKind.LightWave&&FindFlickerFigure(target) is {} light)
        {position=light.Position;propId=light.Light.Id;}
        if(kind==HauntingKind.FalseBell&&FindFalseBellRoom(target) is {} bellRoom)
        {position=bellRoom.Center;propId=bellRoom.Id;}
        else if(kind==HauntingKind.FalseBell)kind=HauntingKind.Knocking;
        // Fallbacks can recreate the last kind, so repeats of these three sound kinds are swapped:
        // Knocking becomes Breathing, and Breathing or FalseFootsteps becomes Knocking.
        if(kind==director.LastHauntingKind&&kind is HauntingKind.Knocking or HauntingKind.FalseFootsteps or HauntingKind.Breathing)
            kind=kind==HauntingKind.Knocking?HauntingKind.Breathing:HauntingKind.Knocking;
        StartHaunting(kind,target.Id,position,floor,propId);
    }
    /// <summary>
    /// Starts a blackout figure or footstep aftermath seen by witness; it returns false without
    /// changing state when any condition fails.
    /// </summary>
    bool TryStartStagedScare(HauntingKind kind,ActorState witness)
    {
        if(witness.HiddenSpotId!=null||!witness.CanSeeAt(State.Tick))return false;
        if(kind==HauntingKind.BlackoutFigure)
        {
            // Blackout needs a route whose light exists, is on, is not flickering and has power,
            // with no hunter near the reveal and a witness StagedScareRules accepts for that
            // route.
            if(ThresholdApparitionPlacement.FindBlackout(State,witness) is not {} route||
                !State.House.Lights.TryGetValue(route.LightId,out var light)||!light.IsOn||
                light.FlickerTimer>0||!StagedScareRules.HasPower(State.House,light)||
                StagedScareRules.HunterCloseTo(State,route.Floor,route.Reveal)||
                !StagedScareRules.IsEligibleBlackoutWitness(State,witness,route))return false;
            StartHaunting(kind,witness.Id,route.Reveal,route.Floor,route.LightId);
        }
        else
        {
            // Aftermath needs no hunter near the threshold or the approach, and the witness able
            // to hear the origin.
            if(ThresholdApparitionPlacement.FindAftermath(State,witness) is not {} route||
                StagedScareRules.HunterCloseTo(State,route.Floor,route.Threshold)||
                StagedScareRules.HunterCloseTo(State,route.Floor,route.Approach)||
                !StagedScareRules.CanHearAftermath(State,witness,route.Floor,route.Origin))return false;
            StartHaunting(kind,witness.Id,route.PropPosition,route.Floor,route.PropId);
        }
        var director=State.HorrorDirector;
        // Raises both cooldowns to at least the scene's duration plus 10 over what StartHaunting
        // set; ActiveHaunting was just assigned, so it is non-null.
        director.HauntingCooldown=MathF.Max(director.HauntingCooldown,director.ActiveHaunting!.Duration+10);
        director.GlobalCooldown=MathF.Max(director.GlobalCooldown,director.ActiveHaunting.Duration+10);
        return true;
    }
    bool TryTriggerPipeBurst()
    {
        var director=State.HorrorDirector;
        // PipeBurstUsed is set only on a successful burst below.
        if(director.PipeBurstUsed)return false;
        foreach(var witness in State.Actors.Values.Where(actor=>!actor.IsBot&&actor.CanAct).OrderBy(actor=>actor.Id))
        {
            var room=HouseGeometry.FindRoom(State.House,witness.Floor,witness.Position);
            if(room is null||
                RoomScareRules.PipeBurstPosition(State.House,room) is not {} source||
                !RoomScareRules.IsInPipeBurst(State.House,witness,room,source))continue;
            // The one-in-three roll is made only for the first qualifying witness by Id. A miss
            // returns at once and leaves the burst available on later ticks.
            if(_random.Next(3)!=0)return false;
            director.PipeBurstUsed=true;
            StartHaunting(HauntingKind.PipeBurst,witness.Id,source,room.Floor,room.Id);
            // Every actor inside the burst, bots and any team included, is blinded until the same
            // deadline.
            var steamDeadline=DeadlineAfter(RoomScareRules.PipeBurstBlindSeconds);
            foreach(var actor in State.Actors.Values)
                if(RoomScareRules.IsInPipeBurst(State.House,actor,room,source))
                    actor.SteamBlindedUntilTick=steamDeadline;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Replaces any active haunting with a new one and resets the director's cooldowns from the
    /// stage.
    /// </summary>
    void StartHaunting(HauntingKind kind,Guid target,Vector2 position,int floor,int propId)
    {
        var director=State.HorrorDirector;
        // Durations are in seconds. PassageShift uses the warning length only with a prop id above
        // zero, and unlisted kinds run 7 seconds. The serial is pre-incremented, so the first
        // haunting gets 1.
        director.ActiveHaunting=new HauntingEventState
        {
            Kind=kind,TargetActorId=target,Position=position,Floor=floor,PropId=propId,
            Duration=kind switch
            {
                HauntingKind.PassingFigure =>2.4f,
                HauntingKind.PassageShift when propId>0=>LivingHouseRules.PassageWarningSeconds,
                HauntingKind.ShelterSearch =>8.3f,
                HauntingKind.DistantScream=>3,
                HauntingKind.FalseBell =>4.8f,
                HauntingKind.MirrorFigure =>2.7f,
                HauntingKind.PipeBurst =>RoomScareRules.PipeBurstDurationSeconds,
                HauntingKind.CupboardSlam=>RoomScareRules.CupboardDurationSeconds,
                HauntingKind.GarageShutter=>RoomScareRules.ShutterDurationSeconds,
                HauntingKind.ThresholdPursuit =>ThresholdPursuitRules.Duration,
                HauntingKind.BlackoutFigure=>StagedScareRules.BlackoutDuration,
                HauntingKind.FootstepAftermath=>StagedScareRules.AftermathDuration,
                HauntingKind.WetPressure=>WetPressureRules.Duration,
                HauntingKind.ServicePhoneRing or HauntingKind.ServicePhoneReceiver or
                    HauntingKind.Dumbwaiter=>PracticalScareRules.Duration(kind),
                _=>7f},
            Serial=++director.HauntingSerial
        };
        director.LastHauntingKind=kind;
        // Each stage value shortens the wait by 4 seconds; stage value 2 gives 18 plus NextFloat
        // times 9. The haunting cooldown is overwritten outright, while the global cooldown is
        // only raised to at least 12.
        director.HauntingCooldown=26-(byte)director.Stage*4+_random.NextFloat()*9;
        director.GlobalCooldown=MathF.Max(director.GlobalCooldown,12);
    }
    /// <summary>
    /// Returns a progress floor between 0 and 0.78 that the stage uses when it exceeds elapsed
    /// time; an observatory case takes precedence over the mission.
    /// </summary>
    float MissionPressure()
    {
        if(State.ObservatoryCase is {} observatory)return observatory.Stage switch{
            ObservatoryCaseStage.Hunt=>.26f,
            ObservatoryCaseStage.Extraction=>.78f,
            _=>0f
        };
        // Without a found key there is no pressure. Later milestones are checked first so the
        // highest one reached wins; for example, a broken first seal gives 0.51 even with the key
        // door open.
        if(State.Mission is not {KeyFound:true} mission)return 0;
        if(State.Escape?.ExitUnlocked==true||State.Ritual?.HoldoutTicks>0)return .78f;
        if(State.Escape?.Seals[0].IsBroken==true||State.Ritual?.DeliveredCount>=2)return .51f;
        return mission.KeyDoorOpened?.26f:.18f;
    }
    /// <summary>
    /// Sweeps a sphere of the given radius from the prop toward destination and height. It returns
    /// the fraction of the move, clamped to 0 to 1, at the first contact, or null if nothing is
    /// hit. struck is the actor hit first, or null when a static obstacle comes first.
    /// </summary>
    float? TraceLooseProp(LoosePropState prop,Vector2 destination,float height,float radius,out ActorState? struck)
    {
        // The plan's Y axis becomes the 3D Z axis, and height becomes Y.
        var start=new Vector3(prop.Position.X,prop.Height,prop.Position.Y);
        var delta=new Vector3(destination.X,height,destination.Y)-start;
        float time=float.PositiveInfinity;
        ActorState? target=null;
        float ceiling=LoosePropRules.CeilingHeight-radius;
        // The floor and ceiling count only when the destination reaches them while moving that
        // way. For example, start height 1, destination 0 and radius 0.2 give (0.2 − 1) / −1 =
        // 0.8.
        if(height<=radius&&delta.Y<0)
            time=(radius-start.Y)/delta.Y;
        else if(height>=ceiling&&delta.Y>0)
            time=(ceiling-start.Y)/delta.Y;
        // The bounds sit at half the configured width and height around the origin, pulled in by
        // the radius; HouseHeight bounds the plan's Z axis.
        float boundaryX=_config.HouseWidth*.5f-radius;
        float boundaryZ=_config.HouseHeight*.5f-radius;
        if(MathF.Abs(destination.X)>boundaryX&&delta.X!=0)
            time=MathF.Min(time,(MathF.CopySign(boundaryX,destination.X)-start.X)/delta.X);
        if(MathF.Abs(destination.Y)>boundaryZ&&delta.Z!=0)
            time=MathF.Min(time,(MathF.CopySign(boundaryZ,destination.Y)-start.Z)/delta.Z);
        // Grows each obstacle box by the radius so the sphere can be treated as a point. A box
        // replaces time and target only when its entry is earlier than the best time so far.
        void HitBox(Vector2 center,Vector2 half,float boxHeight,float boxCeiling,ActorState? actor)
        {
            var minimum=new Vector3(center.X-half.X-radius,boxHeight-radius,center.Y-half.Y-radius);
            var maximum=new Vector3(center.X+half.X+radius,boxCeiling+radius,center.Y+half.Y+radius);
            // A box is only tested when the span of the move overlaps its expanded bounds on every
            // axis, so a prop ending inside or beyond it is still checked.
            if(MathF.Max(start.X,destination.X)<minimum.X||MathF.Min(start.X,destination.X)>maximum.X||
                MathF.Max(start.Z,destination.Y)<minimum.Z||MathF.Min(start.Z,destination.Y)>maximum.Z||
                MathF.Max(start.Y,height)<minimum.Y||MathF.Min(start.Y,height)>maximum.Y)
                return;
            // entry and exit start as the whole move and are narrowed axis by axis by Clip; any
            // failing axis means no hit.
            float entry=0,exit=1;
            if(!Clip(start.X,delta.X,minimum.X,maximum.X,ref entry,ref exit)||
                !Clip(start.Y,delta.Y,minimum.Y,maximum.Y,ref entry,ref exit)||
                !Clip(start.Z,delta.Z,minimum.Z,maximum.Z,ref entry,ref exit)||entry>=time)return;
            time=entry;target=actor;
        }
        // Obstacle tops for layout fixtures; unlisted kinds stand 1.1 high.
        static float PropObstacleHeight(HousePropKind kind)=>kind switch{
            HousePropKind.Bookshelf or HousePropKind.Statue or HousePropKind.MetalShelf =>2.05f,
            HousePropKind.GarageCar or HousePropKind.Boiler =>1.5f,
            HousePropKind.Bathtub or HousePropKind.Toilet =>.68f,
            _ =>1.1f};
        var house=State.House;
        var floor=prop.Floor;
        if(house.Layout is {} layout)
        {
            // Walls block the full height; passages block only from the lintel up.
            var geometry=layout.GeometryOn(floor);
            foreach(var wall in geometry.Walls)
                HitBox(wall.Center,wall.HalfExtents,0,LoosePropRules.CeilingHeight,null);
            foreach(var passage in geometry.Passages)
                HitBox(passage.Position,passage.HalfExtents,ServicePassage.LintelHeight,LoosePropRules.CeilingHeight,null);
            foreach(var fixture in geometry.Props)
                HitBox(fixture.Position,fixture.HalfExtents,0,PropObstacleHeight(fixture.Kind),null);
        }
        foreach(var door in house.Doors.Values)
        {
            if(door.Floor!=floor)continue;
            var half=HouseGeometry.SealedDoorHalfExtents(door);
            // Open or fallen doors block only from 2.75 up, leaving the opening clear; closed
            // doors block the full height.
            HitBox(door.Position,half,door.IsOpen||door.HasFallen?2.75f:0,LoosePropRules.CeilingHeight,null);
        }
        foreach(var spot in house.HideSpots.Values)
        {
            if(spot.Floor!=floor)continue;
            // Spots under furniture block up to 0.78 units, other hide spots up to 2.1 units.
            HitBox(spot.Position,spot.FootprintHalfExtents,0,
                spot.Kind==HideSpotKind.Under ?.78f:2.1f,null);
        }
        foreach(var staircase in house.Staircases.Values)
        {
            if(!staircase.Connects(floor))continue;
            // A staircase cutout blocks the full height on every floor the staircase connects.
            HitBox(staircase.Position,staircase.CutoutHalfExtents,0,LoosePropRules.CeilingHeight,null);
        }
        // Actors are hit only during hunting by a thrown prop. Only haunted-team actors other than
        // the thrower count, and only if they are on this floor and not captured, escaped or
        // falling.
        if(State.Phase==RoundPhase.Hunting&&prop.ThrowerId is { } thrower)
        {
            foreach(var actor in State.Actors.Values)
            {
                if(actor.Id==thrower||actor.Team!=Team.Haunted||actor.Floor!=floor||actor.Condition is ActorCondition.Captured or ActorCondition.Escaped||
                    actor.IsInFallSequence)continue;
                var bottom=MathF.Max(0,actor.VerticalPosition);
                // Each actor box is 0.76 wide and 1.05 tall when crouching or 1.8 standing,
                // starting at the actor's vertical position but never below 0.
                HitBox(actor.Position,new Vector2(.38f),bottom,bottom+(actor.IsCrouching?1.05f:1.8f),actor);
            }
        }
        struck=target;
        // Clamping keeps a contact computed behind the start or past the end within the move.
        return float.IsPositiveInfinity(time) ? null : Math.Clamp(time,0,1);
    }
}

/*
 * Builds and drives the game's audio presentation, plus a small 3D appearance preview. Setup
 * creates named buses with reverb and low-pass effects, makes the players, then routes them onto
 * those buses. Each frame, reverb settings ease toward the acoustics of the local actor's room,
 * and heartbeat, ambience and wind volumes follow a chase mix. That mix comes from moving Haunted
 * actors sampled every 0.08 s. Incident sounds get a bus and a dB loss from
 * AcousticRules.Propagation between the local actor and the incident's floor and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HorrorTag.Core;
using HorrorTag.Networking;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Builds an isolated 3D stage inside a SubViewport on the appearance panel and stores its
    /// camera in _appearanceCamera. OwnWorld3D keeps the stage's lights and environment out of the
    /// main scene. Input is ignored by both the container and the viewport, so the preview never
    /// takes clicks. Requires _appearancePanel to be set.
    /// </summary>
    private Node3D BuildAppearancePreview()
    {
        var container = new SubViewportContainer{Position=new Vector2(92,130), Size=new Vector2(485,448), Stretch=true, MouseFilter=Control.MouseFilterEnum.Ignore};
        _appearancePanel!.AddChild(container);
        var viewport = new SubViewport{OwnWorld3D=true, Size=new Vector2I(485,448), RenderTargetUpdateMode=SubViewport.UpdateMode.WhenVisible, Msaa3D=Viewport.Msaa.Msaa2X, GuiDisableInput=true};
        container.AddChild(viewport);
        var stage = new Node3D();
        viewport.AddChild(stage);
        stage.AddChild(new WorldEnvironment{Environment=new global::Godot.Environment{BackgroundMode=global::Godot.Environment.BGMode.Color,BackgroundColor=new Color("#151815"),
            AmbientLightSource=global::Godot.Environment.AmbientSource.Color,AmbientLightColor=new Color("#b2b9b5"),AmbientLightEnergy=.67f,TonemapMode=global::Godot.Environment.ToneMapper.Aces}});
        stage.AddChild(new OmniLight3D{Position=new Vector3(-1,2.65f,-1.7f),LightColor=new Color("#fff2e4"),LightEnergy=3.5f,OmniRange=6});
        stage.AddChild(new OmniLight3D{Position=new Vector3(1.45f,2.2f,.8f),LightColor=new Color("#bbd2df"),LightEnergy=2.6f,OmniRange=5});
        // A thin plinth: its top sits at -0.024+0.0225 ≈ -0.0015, just under the figure's feet at
        // y=0.
        AddPrimitive(stage,new CylinderMesh{TopRadius=.47f,BottomRadius=.52f,Height=.045f},new Vector3(0,-.024f,0),MakeMaterial(new Color("#30322c"),0,null,1,.94f));
        // Orthographic, so Size sets the visible frame height; Size and pose are set in
        // RefreshAppearancePreview.
        _appearanceCamera=new Camera3D{Current=true,Projection=Camera3D.ProjectionType.Orthogonal};
        stage.AddChild(_appearanceCamera);
        return stage;
    }

    /// <summary>
    /// Does nothing until the stage exists. The old model is removed at once, so it never overlaps
    /// the new one, and is freed at frame end.
    /// </summary>
    private void RefreshAppearancePreview()
    {
        if(_appearanceStage==null) return;
        if(_appearanceModel!=null){_appearanceStage.RemoveChild(_appearanceModel);_appearanceModel.QueueFree();}
        // Without a hunter choice this falls back to the enum default.
        var hunter=_soloHunterChoice.GetValueOrDefault();
        _appearanceModel=_previewHunter?CreateHunterVisual(hunter,_appearancePreview.HunterAdornment):CreateHiderVisual(_appearancePreview);
        _appearanceModel.RotationDegrees=new Vector3(0,-21,0);
        _appearanceStage.AddChild(_appearanceModel);
        // The Antler Crown adornment is taller, so it gets a larger orthographic frame and a
        // higher eye and target. Everything is then multiplied by the figure scale.
        var scale=FigureScale(_previewHunter?hunter:null); var tall=_previewHunter&&_appearancePreview.HunterAdornment==HunterAdornment.AntlerCrown;
        // Example: an Antler Crown hunter at scale 1.1 gets a frame of 2.53×1.1 ≈ 2.78 units.
        _appearanceCamera!.Size=(tall?2.53f:2.28f)*scale;
        _appearanceCamera.LookAtFromPosition(new Vector3(.23f,(tall?1.48f:1.39f)*scale,-3.2f),new Vector3(0,(tall?1.14f:1.02f)*scale,0),Vector3.Up);
    }

    /// <summary>
    /// Every Ensure call reuses an existing bus or effect, so running this again adds no
    /// duplicates. The four boundary buses and the floorboard bus feed the room bus, and the room
    /// and muffled buses feed the effects bus. The two reverbs are kept in fields so
    /// ApplyRoomAcoustics can retune them.
    /// </summary>
    private void BuildAcousticPresentation()
    {
        var roomBus=EnsureAudioBus(RoomAudioBus);
        AudioServer.SetBusSend(roomBus,EffectsBus);
        _roomReverb=EnsureBusEffect<AudioEffectReverb>(roomBus,()=>new AudioEffectReverb{Dry=1,Wet=.22f,RoomSize=.62f,Damping=.58f,PredelayMsec=31,Spread=.82f});
        var muffledBus=EnsureAudioBus(MuffledAudioBus);
        AudioServer.SetBusSend(muffledBus,EffectsBus);
        EnsureBusEffect<AudioEffectLowPassFilter>(muffledBus,()=>new AudioEffectLowPassFilter{CutoffHz=1030,Resonance=.12f});
        // A lower cutoff sounds more muffled: the floor bus (690 Hz) is darkest and the ajar door
        // (4400 Hz) brightest.
        AddFilteredEffectsBus(DoorEffectsBus,1680);AddFilteredEffectsBus(AjarDoorEffectsBus,4400);
        AddFilteredEffectsBus(FloorEffectsBus,690);AddFilteredEffectsBus(StairEffectsBus,3100);
        // On a freshly created muffled bus the low-pass was added first, so this reverb works on
        // already filtered sound.
        _muffledReverb=EnsureBusEffect<AudioEffectReverb>(muffledBus,()=>new AudioEffectReverb{Dry=.94f,Wet=.3f,RoomSize=.66f,Damping=.7f,PredelayMsec=35,Spread=.72f});
        var floorboardBus=EnsureAudioBus(FloorboardAudioBus);
        AudioServer.SetBusSend(floorboardBus,RoomAudioBus);
        EnsureBusEffect<AudioEffectLowPassFilter>(floorboardBus,()=>new AudioEffectLowPassFilter{CutoffHz=800,Resonance=.08f});
    }

    private static void AddFilteredEffectsBus(string name,float cutoff)
    {
        var bus=EnsureAudioBus(name);
        AudioServer.SetBusSend(bus,RoomAudioBus);
        EnsureBusEffect<AudioEffectLowPassFilter>(bus,()=>new AudioEffectLowPassFilter{CutoffHz=cutoff,Resonance=.1f});
    }

    /// <summary>
    /// Wall-blocked sound uses the muffled bus with its own reverb; any boundary not listed plays
    /// on the plain room bus.
    /// </summary>
    private static string AcousticBus(SoundPropagation propagation)=>propagation.Boundary switch
    {
        AcousticBoundary.Door=>DoorEffectsBus,AcousticBoundary.AjarDoor=>AjarDoorEffectsBus,AcousticBoundary.Wall=>MuffledAudioBus,
        AcousticBoundary.Floor=>FloorEffectsBus,AcousticBoundary.Stairwell=>StairEffectsBus,_=>RoomAudioBus
    };

    /// <summary>
    /// When sound emerges through a door gap, it is placed at the gap instead of the source. Its
    /// height is clamped into the door leaf's span on the gap's floor: a source below the floor
    /// base is raised to it, and one above the leaf top is lowered to that top.
    /// </summary>
    private static Vector3 AcousticOrigin(SoundPropagation propagation,Vector3 source)
    {
        if(propagation.DoorEmergence is not{} gap)return source;
        var baseY=gap.Floor*FloorHeight;
        return ToWorldPoint(gap.Position,Mathf.Clamp(source.Y,baseY,baseY+DoorLeafHeight));
    }

    /// <summary>
    /// Needs the players to exist, so BuildAudio calls it after creating them. Interaction and
    /// creak sounds go through the room bus and pick up its reverb.
    /// </summary>
    private void RouteAcousticPlayers()
    {
        _ambientSound.Bus=AmbienceBus;_windSound.Bus=AmbienceBus;_heartbeatSound.Bus=AmbienceBus;
        _fastHeartbeatSound.Bus=AmbienceBus;_thunderSound.Bus=EffectsBus;_jumpscareSound.Bus=ScareBus;
        _interactionSound.Bus=RoomAudioBus;_floorboardSound.Bus=FloorboardAudioBus;_creakSound.Bus=RoomAudioBus;
    }

    /// <summary>
    /// With no simulation or local actor, it returns baseDb and leaves the player's bus as it was.
    /// Otherwise it picks the bus from the propagation and subtracts its loss: base -6 dB with a 12
    /// dB loss plays at -18 dB. Inaudible sound returns SilentDb.
    /// </summary>
    private float ApplyIncidentAcoustics(WorldIncident incident,AudioStreamPlayer player,float baseDb,float maxRange)
    {
        if(_simulation==null||!_simulation.State.Actors.TryGetValue(_localActorId,out var local))return baseDb;
        var sourceFloor=ResolveIncidentFloor(incident,local);
        var propagation=AcousticRules.Propagation(_simulation.State.House,local.Floor,local.Position,sourceFloor,incident.Position,maxRange);
        player.Bus=AcousticBus(propagation);
        return propagation.IsAudible?baseDb-propagation.TotalLossDb:SilentDb;
    }

    /// <summary>
    /// Same attenuation as ApplyIncidentAcoustics, but the player's bus is left alone. Floorboards
    /// keep their own filtered bus from RouteAcousticPlayers.
    /// </summary>
    private float FloorboardIncidentDb(WorldIncident incident,float baseDb,float maxRange=20)
    {
        if(_simulation==null||!_simulation.State.Actors.TryGetValue(_localActorId,out var local))return baseDb;
        var sourceFloor=ResolveIncidentFloor(incident,local);
        var propagation=AcousticRules.Propagation(_simulation.State.House,local.Floor,local.Position,sourceFloor,incident.Position,maxRange);
        return propagation.IsAudible?baseDb-propagation.TotalLossDb:SilentDb;
    }

    /// <summary>
    /// The room lookup is cached per state object and tick, so frames within one tick reuse it; the
    /// smoothing below still runs every frame.
    /// </summary>
    private void UpdateAcousticPresentation(ActorState local,float delta)
    {
        if(_simulation==null)return;
        var state=_simulation.State;
        if(!ReferenceEquals(_lastAcousticState,state)||_lastAcousticTick!=state.Tick)
        {
            _lastAcousticState=state;_lastAcousticTick=state.Tick;
            _targetRoomAcoustics=AcousticRules.RoomAt(state.House,local.Floor,local.Position);
        }
        ApplyRoomAcoustics(_targetRoomAcoustics,delta);
    }

    private void ApplyRoomAcoustics(RoomAcoustics room,float delta)
    {
        // Frame-rate independent easing: at delta 1/60 blend ≈ 0.068, and after about 0.55 s
        // roughly 90% of the gap is closed.
        var blend=1-MathF.Exp(-delta*4.2f);
        _roomReverb!.RoomSize=Mathf.Lerp(_roomReverb.RoomSize,room.RoomSize,blend);
        _roomReverb.Wet=Mathf.Lerp(_roomReverb.Wet,room.Wet,blend);
        _roomReverb.Damping=Mathf.Lerp(_roomReverb.Damping,room.Damping,blend);
        _roomReverb.PredelayMsec=Mathf.Lerp(_roomReverb.PredelayMsec,room.PredelayMilliseconds,blend);
        // The muffled reverb follows the room but is a bit wetter and more damped, with caps: room
        // Wet 0.42 gives 0.50, clamped to 0.48.
        _muffledReverb!.RoomSize=_roomReverb.RoomSize;
        _muffledReverb.Wet=MathF.Min(.48f,_roomReverb.Wet+.08f);
        _muffledReverb.Damping=MathF.Min(.92f,_roomReverb.Damping+.14f);
        _muffledReverb.PredelayMsec=_roomReverb.PredelayMsec;
    }

    /// <summary>
    /// Floor priority: the incident's explicit floor, then the source actor's floor, then the
    /// target actor's floor, then the listener's. An id whose actor no longer exists falls through
    /// to the next choice.
    /// </summary>
    private int ResolveIncidentFloor(WorldIncident incident,ActorState local)
    {
        if(incident.Floor is{} floor)return floor;
        if(_simulation==null)return local.Floor;
        if(incident.SourceActorId is{} source&&_simulation.State.Actors.TryGetValue(source,out var owner))return owner.Floor;
        if(incident.TargetActorId is{} target&&_simulation.State.Actors.TryGetValue(target,out var targetState))return targetState.Floor;
        return local.Floor;
    }

    private static int EnsureAudioBus(string name)
    {
        // A bus that already has this name is reused; a new bus is appended, so its index is
        // BusCount-1.
        var index=AudioServer.GetBusIndex(name);if(index>=0)return index;
        AudioServer.AddBus();index=AudioServer.BusCount-1;AudioServer.SetBusName(index,name);return index;
    }

    private static T EnsureBusEffect<T>(int bus,Func<T> create) where T:AudioEffect
    {
        // Also idempotent: the bus's first effect of this type is reused, otherwise create() is added.
        for(var i=0;i<AudioServer.GetBusEffectCount(bus);i++)if(AudioServer.GetBusEffect(bus,i) is T effect)return effect;
        var added=create();AudioServer.AddBusEffect(bus,added);return added;
    }

    /// <summary>
    /// Listening means a hunting-phase Hider still in play, able to act and not hidden. While
    /// listening, hunters are sampled every 0.08 s, and any threat refreshes a 0.32 s contact
    /// grace. Losing contact starts 3.5 s of searching quiet. Example: fear 50 with nothing else
    /// gives tension 0.24+0.16 = 0.40, so the heartbeat plays at about -32.6 dB with pitch ≈ 0.99.
    /// </summary>
    private void UpdateChaseMix(GameState state,ActorState listener,float delta)
    {
        _chaseSampleDelay-=delta;
        var visible=state.Phase==RoundPhase.Hunting&&listener.Team==Team.Hider&&listener.Condition is not(ActorCondition.Escaped or ActorCondition.Captured);
        var listening=visible&&listener.CanAct&&!listener.HiddenSpotId.HasValue;
        // When not listening, this branch runs every frame, so proximity drops to zero and the
        // grace is cleared at once.
        if(!listening||_chaseSampleDelay<=0)
        {
            _chaseSampleDelay=.08f;
            var (proximity,threat)=listening?NearbyHunterThreat(state,listener):(0f,0f);
            _targetHunterProximity=proximity;
            if(threat>0){_chaseContactGrace=.32f;_chaseThreat=threat;}
            if(!listening)_chaseContactGrace=0;
        }
        _chaseContactGrace=MathF.Max(0,_chaseContactGrace-delta);
        var detected=_chaseContactGrace>0;
        if(!detected&&_hunterHadContact)_chaseSilence=3.5f;
        if(detected)_chaseSilence=0;
        _hunterHadContact=detected;
        _chaseSilence=MathF.Max(0,_chaseSilence-delta);
        // Chase intensity rises at rate 4.6 but falls at 13, so the mix fades faster than it
        // builds.
        var blend=1-MathF.Exp(-(detected?4.6f:13f)*delta);
        _chaseMix=Mathf.Lerp(_chaseMix,detected?_chaseThreat:0,blend);
        var proximityBlend=1-MathF.Exp(-(_targetHunterProximity>_hunterProximity?6:8f)*delta);
        _hunterProximity=Mathf.Lerp(_hunterProximity,_targetHunterProximity,proximityBlend);
        // searching stays at 1 until fewer than about 0.61 s of silence remain, then ramps down to
        // 0.
        var searching=Mathf.Clamp(_chaseSilence*1.65f,0,1);
        var fear=Mathf.Clamp(listener.Fear/100,0,1);
        var sprint=listener.IsSprinting?.18f:0;
        var finale=FinalActRules.Stage(state)!=FinalActStage.None;
        var finalePulse=finale?.13f:0;
        var tension=Mathf.Clamp(.24f+fear*.32f+sprint+_hunterProximity*.3f+_chaseMix*.15f+finalePulse,0,1);
        var hideQuiet=listener.HiddenSpotId.HasValue?5:0;
        _heartbeatSound.VolumeDb=visible?Mathf.Lerp(-43f,-17f,tension)-hideQuiet-searching*6f-_chaseMix*11f:SilentDb;
        _heartbeatSound.PitchScale=Mathf.Lerp(.86f,1.19f,tension);
        // The square root brings the fast heartbeat in early: a chase mix of 0.25 already gives
        // half the lerp toward -14 dB.
        _fastHeartbeatSound.VolumeDb=Mathf.Lerp(SilentDb,-14f,MathF.Sqrt(_chaseMix));
        _fastHeartbeatSound.PitchScale=Mathf.Lerp(.95f,1.25f,_chaseMix);
        var quieting=(_jumpscareTimer>0?1:0)+_shelterSearchPressure;
        // Full chase mix lowers ambience by 7 dB; full proximity alone lowers it by 4 dB.
        var pursuitMix=MathF.Max(_hunterProximity*4f,_chaseMix*7f);
        _ambientSound.VolumeDb=-26-quieting*14-searching*16-pursuitMix-ScoreAmbienceReductionDb;
        _windSound.VolumeDb=-32-quieting*12-searching*14-pursuitMix;
        UpdateAdaptiveScore(state,listener,finale,searching,delta);
    }

    /// <summary>
    /// Only counts Haunted actors on the listener's floor that can act, are not clinging, are
    /// within 13.5 units and are moving. Proximity is measured through propagation, so walls and
    /// doors reduce it. Threat counts only hunters that are approaching and above 0.02 proximity.
    /// With no such actor it returns (0, 0).
    /// </summary>
    private (float Proximity,float Threat) NearbyHunterThreat(GameState state,ActorState listener)
    {
        const float threatRange=13.5f;
        var strongest=0f;var convincing=0f;
        foreach(var actor in state.Actors.Values)
        {
            if(actor.Team!=Team.Haunted||actor.Floor!=listener.Floor||!actor.CanAct||actor.WraithCling.HasValue)continue;
            var offset=listener.Position-actor.Position;
            if(offset.LengthSquared()>=threatRange*threatRange)continue;
            var velocity=HunterPlanarVelocity(actor);
            if(!HunterApproachRules.IsMoving(velocity))continue;
            var proximity=HunterApproachRules.DirectProximity(AcousticRules.Propagation(state.House,listener.Floor,listener.Position,actor.Floor,actor.Position,threatRange));
            strongest=MathF.Max(strongest,proximity);
            if(proximity>.02f&&HunterApproachRules.IsApproaching(velocity,offset))convincing=MathF.Max(convincing,proximity);
        }
        return (strongest,convincing);
    }

    /// <summary>
    /// Returns XZ velocity in units per second. Offline, it scales the feet movement of one fixed
    /// tick by the tick rate. Online, it compares the last two snapshots and returns zero when they
    /// are over 250 ms old, out of tick order, or when the actor is missing or changed team or
    /// floor. A jump over 1.5 units counts as zero. Example: 0.3 units over 2 ticks at 30 ticks/s
    /// gives 4.5 units/s.
    /// </summary>
    private System.Numerics.Vector2 HunterPlanarVelocity(ActorState actor)
    {
        var tickRate=_simulation!.Config.TickRate;
        if(_onlineClient==null)
        {
            if(!_fixedMotion.TryGetValue(actor.Id,out var motion))return default;
            var delta=motion.After.Feet-motion.Before.Feet;
            return new System.Numerics.Vector2(delta.X,delta.Z)*tickRate;
        }
        if(_remoteMotion.Count<2||Time.GetTicksMsec()-_onlineSnapshotAt>250)return default;
        var before=_remoteMotion[^2];var after=_remoteMotion[^1];
        if(after.Tick<=before.Tick||!before.Actors.TryGetValue(actor.Id,out var old)||!after.Actors.TryGetValue(actor.Id,out var current)
            ||old.Team!=current.Team||old.Floor!=current.Floor)return default;
        var change=current.Position-old.Position;
        return change.LengthSquared()>1.5f*1.5f?default:change*(tickRate/(float)(after.Tick-before.Tick));
    }

    private void ResetChaseMix()
    {
        // Zeroes every chase timer and mix value so the next round starts calm. Needs the vignette
        // material and audio players to exist.
        _chaseSampleDelay=_chaseContactGrace=_chaseThreat=_chaseMix=_chaseSilence=0;_targetHunterProximity=_hunterProximity=_tension=0;
        _hunterFootstepCaptionAfter=0;
        _hunterHadContact=false;
        _vignetteMaterial!.SetShaderParameter("intensity",0f);_vignetteMaterial.SetShaderParameter("pulse_amount",0f);
        ResetDangerScore();
        _heartbeatSound!.VolumeDb=_fastHeartbeatSound!.VolumeDb=SilentDb;
        // These match the baselines UpdateChaseMix uses when no reductions apply.
        _ambientSound!.VolumeDb=-26;_windSound!.VolumeDb=-32;
    }
    private void BuildAudio()
    {
        // In a headless display nothing autoplays and the adaptive score is never built.
        var rendererAvailable=!DisplayServer.GetName().Equals("headless",StringComparison.OrdinalIgnoreCase);
        // Buses come first so RouteAcousticPlayers can assign players by bus name.
        BuildAcousticPresentation();
        LoadRecordedFoley();
        if(rendererAvailable)BuildAdaptiveScore();
        _ambientSound=new AudioStreamPlayer{Stream=LoadAudio("res://assets/audio/cc0/ambient_horror.ogg",HorrorAudio.AmbientDrone(),true),VolumeDb=-26,Autoplay=rendererAvailable};
        _heartbeatSound=new AudioStreamPlayer{Stream=LoadAudio("res://assets/audio/cc0/heartbeat_slow.wav",HorrorAudio.Heartbeat(),true),VolumeDb=-60,Autoplay=rendererAvailable};
        _fastHeartbeatSound=new AudioStreamPlayer{Stream=LoadAudio("res://assets/audio/cc0/heartbeat_fast.wav",HorrorAudio.Heartbeat(),true),VolumeDb=-60,Autoplay=rendererAvailable};
        _windSound=new AudioStreamPlayer{Stream=LoadAudio("res://assets/audio/cc0/wind.ogg",HorrorAudio.AmbientDrone(),true),VolumeDb=-31,Autoplay=rendererAvailable};
        BuildFootstepAudio();BuildHunterAudio();
        _interactionSound=new AudioStreamPlayer{VolumeDb=-7};
        _floorboardSound=new AudioStreamPlayer{Stream=LoadAudio("res://assets/audio/cc0/floor_creak1.wav",HorrorAudio.Creak(),false),VolumeDb=-4};
        _creakSound=new AudioStreamPlayer{Stream=LoadAudio("res://assets/audio/cc0/floor_creak1.wav",HorrorAudio.Creak(),false),VolumeDb=-6};
        _thunderSound=new AudioStreamPlayer{Stream=HorrorAudio.Thunder(),VolumeDb=-4};
        _jumpscareSound=new AudioStreamPlayer{VolumeDb=-1.5f};
        _doorOpenStream=LoadAudio("res://assets/audio/cc0/door_creak_open.wav",HorrorAudio.Creak(),false);
        _doorCloseStream=LoadAudio("res://assets/audio/cc0/door_creak_close.wav",HorrorAudio.Creak(),false);
        _switchOnStream=LoadAudio("res://assets/audio/cc0/switch_on.wav",HorrorAudio.Creak(),false);
        _switchOffStream=LoadAudio("res://assets/audio/cc0/switch_off.wav",HorrorAudio.Creak(),false);
        _matchStream=LoadAudio("res://assets/audio/cc0/match.wav",HorrorAudio.Creak(),false);
        _lockStream=LoadAudio("res://assets/audio/cc0/lock.wav",HorrorAudio.Creak(),false);
        RouteAcousticPlayers();
        AddChild(_ambientSound);AddChild(_heartbeatSound);AddChild(_fastHeartbeatSound);AddChild(_windSound);AddChild(_interactionSound);
        AddChild(_floorboardSound);AddChild(_creakSound);AddChild(_thunderSound);AddChild(_jumpscareSound);
    }

    /// <summary>
    /// The loaded resource is used if present; otherwise the fallback stream is returned, and this
    /// method does not set it to loop. Ogg and WAV streams are looped in place. For WAV, LoopEnd is
    /// in frames: a 2.0 s clip at 44100 Hz ends its loop at 88200.
    /// </summary>
    private static AudioStream LoadAudio(string path,AudioStream fallback,bool loop=false)
    {
        var recorded=ResourceLoader.Load<AudioStream>(path,cacheMode:ResourceLoader.CacheMode.Reuse);
        if(recorded==null)return fallback;
        if(loop&&recorded is AudioStreamOggVorbis ogg)ogg.Loop=true;
        if(loop&&recorded is AudioStreamWav wav)
        {
            wav.LoopMode=AudioStreamWav.LoopModeEnum.Forward;
            wav.LoopBegin=0;
            wav.LoopEnd=(int)(recorded.GetLength()*wav.MixRate);
        }
        return recorded;
    }
    private void PlayInteraction(AudioStream? stream,float pitch=1,float volume=-7)
    {
        // Stopping before swapping the stream cuts off the previous interaction, so only one plays
        // at a time.
        _interactionSound.Stop();_interactionSound.Stream=stream;_interactionSound.PitchScale=pitch;_interactionSound.VolumeDb=volume;_interactionSound.Play();
    }

    /// <summary>
    /// Same as ApplyIncidentAcoustics, with a default range of 26.
    /// </summary>
    private float IncidentDb(WorldIncident incident,AudioStreamPlayer player,float baseDb,float maxRange=26)
    {
        return ApplyIncidentAcoustics(incident,player,baseDb,maxRange);
    }
}

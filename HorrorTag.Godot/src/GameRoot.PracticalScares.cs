/*
 * Builds the house's practical fixtures and then drives their visuals and sounds from simulation
 * state: wall fuse boxes with levers and a status lamp, a service telephone, and dumbwaiter
 * hatches. The build methods create the nodes once per house and keep only the moving parts in
 * fields: fuse boxes keyed by floor, the phone receiver, and the upper hatch's gate and carriage.
 * The present methods read circuit and haunting state each update and only move, re-skin or play
 * those kept parts. Sounds get their position, volume and bus from an acoustic propagation result,
 * and their volume drops by its total loss. Fuse lever poses and puzzle labels are cached so
 * unchanged state causes no node writes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
private void BuildFuseBoxes(HouseState house)
{
// Clearing the puzzle key makes the next PresentFusePuzzle call rewrite its labels even when the
// circuit state is unchanged. _fuseBoxes is keyed by floor, so a second circuit on the same floor
// makes Add throw.
_fuseBoxes.Clear();
_lastFusePuzzle = null;
if(house.FuseCircuits.Count==0)return;

var body=MakeMaterial(new Color("#3c3d35"),0,null,1,.48f,.55f);
var brass=MakeMaterial(new Color("#afa184"),0,null,1,.8f,0);
// These four lamp materials are kept in fields because PresentFuseBoxes swaps between them after
// the build.
_fuseOffline=MakeMaterial(new Color("#7f361b"),.75f,null,1,.94f,0);
_fuseOnline=MakeMaterial(new Color("#d5e57d"),1.4f,null,1,.94f,0);
_fuseWarning=MakeMaterial(new Color("#ffac53"),2.1f,null,1,.94f,0);
_fuseTripped=MakeMaterial(new Color("#2c211a"),0,null,1,.94f,0);
foreach(var circuit in house.FuseCircuits.Values)
{
// The sign of the circuit's Y coordinate decides which way the box faces. Mathf.Sign(0) is 0,
// which gives no wall offset and the Pi rotation, the same as a negative side.
float side=Mathf.Sign(circuit.Position.Y);
var root=new Node3D{Position=new Vector3(circuit.Position.X,circuit.Floor*FloorHeight+1.32f,circuit.Position.Y+side*0.05f),
Rotation=new Vector3(0,side>0?0:Mathf.Pi,0)};
_houseRoot.AddChild(root);
AddPrimitive(root,new BoxMesh{Size=new Vector3(.59f,.51f,.22f)},Vector3.Zero,body);
AddPrimitive(root,new BoxMesh{Size=new Vector3(.4f,.35f,.53f)},new Vector3(0,0,.26f),body);
AddPrimitive(root,new BoxMesh{Size=new Vector3(.47f,.27f,.03f)},new Vector3(0,-.02f,-.119f),brass);
AddPrimitive(root,new BoxMesh{Size=new Vector3(.035f,1.23f,.042f)},new Vector3(-.17f,.87f,.04f),body);
var levers=new MeshInstance3D[FuseCircuitState.SwitchCount];
var leverMesh=new BoxMesh{Size=new Vector3(.056f,.145f,.045f)};
for(int lever=0;lever<levers.Length;lever++)
levers[lever]=AddPrimitive(root,leverMesh,new Vector3((lever-1)*.13f,-.025f,-.17f),body);
var indicator=AddPrimitive(root,new BoxMesh{Size=new Vector3(.11f,.027f,.03f)},
new Vector3(.16f,.167f,-.12f),_fuseOffline!);
_fuseBoxes.Add(circuit.Floor,new FuseBoxVisual(root,indicator,levers));
}
foreach(var stair in house.Staircases.Values)
{
AddCandle(SpatialPosition(stair.ToWorld(new System.Numerics.Vector2(-1.5f,3.23f)),stair.LowerFloor,.19f));
AddCandle(SpatialPosition(stair.ToWorld(new System.Numerics.Vector2(1.5f,-3.23f)),stair.UpperFloor,.19f));
}
PresentFuseBoxes(house);
}

private void PresentFuseBoxes(HouseState house)
{
foreach(var circuit in house.FuseCircuits.Values)
if(_fuseBoxes.TryGetValue(circuit.Floor,out var box))
{
// Lamp priority is tripped, then a live warning, then powered, then offline. An overloaded circuit
// shows tripped even while its warning tick is set.
var material=circuit.IsOverloaded ? _fuseTripped! :
circuit.OverloadWarningUntilTick>0 ? _fuseWarning! : circuit.Powered ? _fuseOnline! : _fuseOffline!;
if(box.Indicator.MaterialOverride!=material)box.Indicator.MaterialOverride=material;
PresentFuseWarning(house,circuit,box);
// Lever rotations are only rebuilt when the packed switch byte differs from the one last drawn on
// this box.
if(box.Pattern==circuit.SwitchPositions)continue;
box.Pattern=circuit.SwitchPositions;
for(int lever=0;lever<box.Levers.Length;lever++)
{
// Shifting the reading down by one centres the swing. A reading of 0 tilts to -0.48 rad, 1 stays
// level and 2 tilts to +0.48 rad.
int position=FuseCircuitState.ReadSwitch(box.Pattern,lever)-1;
box.Levers[lever].Rotation=new Vector3(position*.48f,0,0);
}
}
}

private void PresentFuseWarning(HouseState house,FuseCircuitState circuit,FuseBoxVisual box)
{
var listener=_simulation?.State.Actors.GetValueOrDefault(_localActorId);
// The buzz is stopped when no warning is active, on a headless display, or when no local actor
// exists to listen. An absent or already silent player is left alone.
if(circuit.OverloadWarningUntilTick==0||DisplayServer.GetName()=="headless"||listener==null)
{
if(box.WarningAudio?.Playing==true)box.WarningAudio.Stop();
return;
}
var propagation=AcousticRules.Propagation(house,listener.Floor,listener.Position,
circuit.Floor,circuit.Position,25);
if(!propagation.IsAudible)
{
if(box.WarningAudio?.Playing==true)box.WarningAudio.Stop();
return;
}
// The player is created on first use per box, and the buzz stream is shared across all boxes.
// Distance attenuation is disabled because the loss already comes from the propagation result.
if(box.WarningAudio==null)
{
box.WarningAudio=new AudioStreamPlayer3D
{
Name="FuseWarningBuzz",
Stream=_fuseWarningStream ??= HorrorAudio.FuseWarningBuzz(),
AttenuationModel=AudioStreamPlayer3D.AttenuationModelEnum.Disabled,
PanningStrength=1.05f
};
box.Root.AddChild(box.WarningAudio);
}
var sound=box.WarningAudio;
sound.GlobalPosition=AcousticOrigin(propagation,box.Root.GlobalPosition);
// For example, a total loss of 12 dB plays the buzz at -17 dB.
sound.VolumeDb=-5-propagation.TotalLossDb;
sound.Bus=AcousticBus(propagation);
if(!sound.Playing)sound.Play();
}

private void PresentFusePuzzle(FuseCircuitState circuit)
{
// Shows each switch one-based, so readings 0, 2, 1 display as "1     3     2".
string Pattern(byte value)=>string.Join("     ",Enumerable.Range(0,FuseCircuitState.SwitchCount).Select(index=>
(FuseCircuitState.ReadSwitch(value,index)+1).ToString()));
var key=(circuit.Floor,circuit.Goal,circuit.SwitchPositions);
// The labels are rebuilt only when the floor, goal or switch pattern changes.
if(_lastFusePuzzle==key)return;
_lastFusePuzzle=key;
_puzzleTitle.Text=$"FUSE BOX     ·     WIRING DIAGRAM   {Pattern(circuit.Goal)}";
_puzzlePattern.Text=Pattern(circuit.SwitchPositions);
_puzzleHelp.Text=$"Cycle a switch   [ {KeyCap("slot_1")} ]   [ {KeyCap("slot_2")} ]   [ {KeyCap("slot_3")} ]\n"+
$"Match the diagram   ·   [ {KeyCap("interact")} ] Close";
}

private void BuildPracticalScareFixtures(HouseLayout? layout)
{
// These references are cleared before any early return, so a null layout leaves nothing from the
// previous house for the scare animation to move.
_practicalPhoneReceiver=_dumbwaiterGate=_dumbwaiterCarriage=null;
_practicalMotionVisible=false;
_manorDumbwaiterUpper=_manorDumbwaiterLower=null;
if(layout==null)return;
var wood=StairTimber("#51402f",LoadMansionSurface("wood_floor_worn")!);
var polished=MakeMaterial(new Color("#757067"),0,null,1,.46f,.58f);
var iron=MakeMaterial(new Color("#3f3b32"),0,null,1,.6f,.65f);
var shadow=MakeMaterial(new Color("#171410"),0,null,1,.96f,0);
// The mount is rotated half a turn when Inward is zero or negative, so each fixture faces into its
// room.
Node3D Mount(string name,PracticalScareFixture location,float height)
{
var root=new Node3D{Name=name,Position=SpatialPosition(location.Position,location.Floor,height),
Rotation=Vector3.Up*(location.Inward>0?0:Mathf.Pi)};
_houseRoot.AddChild(root);
return root;
}
void AddHatch(PracticalScareFixture location,bool upper)
{
var mount=Mount(upper?"DumbwaiterUpper":"DumbwaiterLower",location,1.27f);
Box(mount,new Vector3(0,.35f,-.2f),new Vector3(1.12f,1.8f,.11f),shadow);
Box(mount,new Vector3(0,-.47f,0),new Vector3(1.16f,.11f,.54f),wood);
Box(mount,new Vector3(0,-.86f,.12f),new Vector3(.97f,.68f,.12f),wood);
Box(mount,new Vector3(0,.49f,.01f),new Vector3(1.13f,.11f,.48f),wood);
Box(mount,new Vector3(0,.8f,.145f),new Vector3(1.04f,.57f,.12f),wood);
foreach(float side in new float[]{-1,1})
{
Box(mount,new Vector3(side*.51f,.21f,0),new Vector3(.11f,1.46f,.55f),wood);
Box(mount,new Vector3(side*.43f,.16f,.15f),new Vector3(.018f,1.25f,.018f),polished);
}
var hatch=new Node3D{Name="Hatch"};
mount.AddChild(hatch);
Box(hatch,new Vector3(0,0,.082f),new Vector3(.86f,.84f,.13f),wood);
for(int slit=-1;slit<=1;slit++)Box(hatch,new Vector3(slit*.22f,0,.149f),new Vector3(.008f,.8f,.005f),shadow);
Box(hatch,new Vector3(0,-.3f,.174f),new Vector3(.19f,.045f,.055f),iron);
Box(hatch,new Vector3(0,-.308f,.21f),new Vector3(.14f,.013f,.012f),polished);
var carriage=new Node3D{Name="Carriage",Position=Vector3.Down*.8f};
mount.AddChild(carriage);
// The carriage starts 0.8 below the mount. Only the upper hatch's gate and carriage are kept for
// animation, and the lower carriage stays hidden.
if(!upper)carriage.Hide();else{_dumbwaiterGate=hatch;_dumbwaiterCarriage=carriage;}
var box=MakeMaterial(new Color("#635449"),0,null,1,.87f,0);
Box(carriage,new Vector3(0,-.37f,-.015f),new Vector3(.75f,.047f,.28f),box);
Box(carriage,new Vector3(0,.02f,-.161f),new Vector3(.75f,.78f,.032f),wood);
foreach(float side in new float[]{-1,1})
Box(carriage,new Vector3(side*.37f,.02f,-.015f),new Vector3(.03f,.78f,.28f),box);
BuildManorDumbwaiterPanel(mount,hatch,carriage,iron,upper);
}
var telephoneMaterial=MakeMaterial(new Color("#2c2823"),0,null,1,.28f,.14f);
if(layout.PracticalFixtures.Phone is {} phone)
{
var instrument=Mount("ServiceTelephone",phone,1.48f);
Box(instrument,new Vector3(0,0,-.19f),new Vector3(.49f,.66f,.21f),wood);
Box(instrument,new Vector3(0,.04f,-.02f),new Vector3(.38f,.4f,.23f),telephoneMaterial);
Box(instrument,new Vector3(0,.2f,.106f),new Vector3(.4f,.045f,.09f),polished);
var dial=new SphereMesh{Radius=.068f,Height=.136f,RadialSegments=12,Rings=5};
AddPrimitive(instrument,dial,new Vector3(-.095f,-.18f,.08f),iron,new Vector3(1,.95f,.65f));
AddPrimitive(instrument,dial,new Vector3(.094f,-.18f,.08f),iron,new Vector3(1,.95f,.65f));
// PhoneReceiverRest is also the pose that ResetPracticalFixtureMotion restores.
_practicalPhoneReceiver=new Node3D{Name="Receiver",Position=PhoneReceiverRest};
instrument.AddChild(_practicalPhoneReceiver);
AddPrimitive(_practicalPhoneReceiver,new CapsuleMesh
{
Radius=.027f,Height=.33f,RadialSegments=12,Rings=4
},Vector3.Zero,telephoneMaterial,rotation:Vector3.Back*Mathf.Pi/2);
var cup=new CylinderMesh{TopRadius=.063f,BottomRadius=.041f,Height=.078f,RadialSegments=14};
foreach(float side in new float[]{-1,1})
AddPrimitive(_practicalPhoneReceiver,cup,new Vector3(side*.158f,-.029f,.018f),telephoneMaterial,rotation:Vector3.Right*Mathf.Pi);
Box(instrument,new Vector3(-.23f,-.38f,.02f),new Vector3(.021f,.43f,.024f),shadow);
}
if(layout.PracticalFixtures.LowerHatch is {} lower)AddHatch(lower,false);
if(layout.PracticalFixtures.UpperHatch is {} upper)AddHatch(upper,true);
}

private static Node3D Box(Node3D parent,Vector3 position,Vector3 size,Material material)
{
// The shared PracticalBox mesh is scaled by size. Parts fade out past about 21 units, with a
// 3-unit fade margin.
var node=AddPrimitive(parent,PracticalBox,position,material,size);
node.VisibilityRangeEnd=21;
node.VisibilityRangeEndMargin=3;
return node;
}

private void ResetPracticalFixtureMotion()
{
// The flag skips the writes when nothing was moved since the last reset.
if(!_practicalMotionVisible)return;
if(_practicalPhoneReceiver!=null)
{
_practicalPhoneReceiver.Position=PhoneReceiverRest;
_practicalPhoneReceiver.Rotation=Vector3.Zero;
}
if(_dumbwaiterGate!=null)_dumbwaiterGate.Position=Vector3.Zero;
// This matches the carriage offset set in AddHatch.
if(_dumbwaiterCarriage!=null)_dumbwaiterCarriage.Position=Vector3.Down*.8f;
_practicalMotionVisible=false;
}

private void PresentPracticalScare(GameState state,ActorState? viewer,HauntingEventState haunting,float elapsed)
{
// A haunting with no fixture in this layout produces neither motion nor sound.
if(PracticalScareRules.Resolve(state.House.Layout,haunting.Kind) is not {} fixture)return;
if(PracticalScareRules.CanSee(state,viewer,fixture))
{
_practicalMotionVisible=true;
if(haunting.Kind==HauntingKind.ServicePhoneReceiver&&_practicalPhoneReceiver is {} receiver)
{
// The receiver lifts over elapsed .38 to 1.38 and settles back over 2 to 2.42.
float hit=SmoothRange(elapsed,.38f,1.38f)*(1-SmoothRange(elapsed,2,2.42f));
receiver.Position=PhoneReceiverRest+new Vector3(.012f,.11f,.06f)*hit;
receiver.Rotation=Vector3.Back*(hit*.3f);
}
else if(haunting.Kind==HauntingKind.Dumbwaiter&&_dumbwaiterGate is {} gate)
{
// The gate rises 0.8 over elapsed 2.06 to 2.7 and drops back over 4.82 to 5.19.
float rise=.8f*SmoothRange(elapsed,2.06f,2.7f)*(1-SmoothRange(elapsed,4.82f,5.19f));
float rumbleElapsed=elapsed-4;
// The rumble starts at elapsed 4 as a 44 rad/s sine decaying by exp(-6t). At elapsed 4.5 its
// amplitude is about exp(-3), roughly 0.05. Reduced scare motion turns it off.
float rumble=_reduceScareMotion||rumbleElapsed<0 ? 0 :
Mathf.Sin(rumbleElapsed*44)*Mathf.Exp(-rumbleElapsed*6);
gate.Position=new Vector3(rumble*.033f,rise,Mathf.Abs(rumble)*.031f);
// The carriage climbs from -0.8 to 0 over elapsed 1.21 to 1.76, before the gate opens.
if(_dumbwaiterCarriage!=null)_dumbwaiterCarriage.Position=new Vector3(-rumble*.026f,-.8f*(1-SmoothRange(elapsed,1.21f,1.76f)),0);
}
}
else ResetPracticalFixtureMotion();

// A paused haunting silences its sound and skips the cue, but the fixture motion above is still
// applied.
if(haunting.IsPaused){_hauntingSound?.Stop();return;}

PlayPracticalScareCue(state,viewer,haunting,fixture,elapsed);
}

private void PlayPracticalScareCue(GameState state,ActorState? listener,HauntingEventState haunting,PracticalScareFixture fixture,float elapsed)
{
float[] beats=haunting.Kind switch
{
HauntingKind.ServicePhoneRing=>PhoneRingBeats,
HauntingKind.ServicePhoneReceiver=>PhoneReceiverBeats,
_=>DumbwaiterBeats
};
// This finds the latest beat at or before elapsed, or -1 before the first beat. Comparing it with
// _lastHauntingBeat lets each beat fire only once.
int beat=Array.FindLastIndex(beats,at=>at<=elapsed);
if(beat<=_lastHauntingBeat)return;
_lastHauntingBeat=beat;
// A beat reached more than 0.2 past its time is marked as used but stays silent, so late arrivals
// do not burst out stale cues.
if(elapsed-beats[beat]>.2f)return;
bool dumbwaiter=haunting.Kind==HauntingKind.Dumbwaiter;
// The first two dumbwaiter beats sound from the lower hatch and later beats from the resolved
// fixture. This branch expects the layout to have a lower hatch.
var source=!dumbwaiter||beat>=2 ? fixture : state.House.Layout!.PracticalFixtures.LowerHatch!.Value;
if(PracticalScareRules.Hear(state.House,listener,source,dumbwaiter ? 30f : 28) is not {IsAudible:true} propagation)return;

string caption;
float timbre;
AudioStream sound;
(AudioStream Sound,string Caption,float VolumeDb,float Timbre) cue = haunting.Kind switch
{
HauntingKind.ServicePhoneRing =>(_servicePhoneBell??=HorrorAudio.ServicePhoneBell(),
"Telephone rings",-4,1),
HauntingKind.ServicePhoneReceiver=>(RecordedDoorContact(DoorFoley.Latch,haunting.Serial+beat)??
HorrorAudio.DoorSoftCatch(),"Telephone cradle clicks",-10,beat==0?1.17f:.96f),
_=>beat switch
{
0 or 3=>(_dumbwaiterCrank??=HorrorAudio.ShutterLift(),beat==0?"Dumbwaiter winds up":
"Dumbwaiter hatch slides",beat==0?-2:-7,.73f),
1=>(_dumbwaiterChain??=HorrorAudio.HangingChain(),"Chain rises in the shaft",-3,.75f),
_=>(_dumbwaiterImpact??=HorrorAudio.ShutterImpact(),beat==4?"Dumbwaiter shakes":
"Dumbwaiter hits its stop",beat==4?-3:-7,beat==4?.6f:.81f)
}
};
sound=cue.Sound;caption=cue.Caption;timbre=cue.Timbre;
// The emitter heights 1.28 and 1.48 track the hatch and phone mount heights used at build time.
var position=SpatialPosition(source.Position,source.Floor,dumbwaiter ? 1.28f : 1.48f);
PlayHauntingSound(sound,propagation,position,cue.VolumeDb-propagation.TotalLossDb,timbre,0,false);
ShowDangerCaption(caption,propagation,false,listener,source.Position,source.Floor);
}
}

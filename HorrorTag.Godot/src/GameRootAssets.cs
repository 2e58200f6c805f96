/*
 * Builds small procedural 3D props from primitive meshes and drives their animation and feedback
 * from game state. The props are case station fittings, the flooded estate roof winch and rescue
 * hoist, and the infirmary service lift. It also fills the joint-work HUD and counts mastered
 * cases for wardrobe rewards. The Build methods store the winch drum, harness, cable and lift cage
 * in fields, and the Present methods later read those fields each time they run. The Present
 * methods do nothing until the matching nodes exist, and ResetFloodedHoistVisuals drops the hoist
 * references so a later build can replace them.
 */
using Godot;
using HorrorTag.Core;
using System;
using System.Collections.Generic;
using System.Linq;
namespace HorrorTag.Godot;
public partial class GameRoot
{
/// <summary>
/// Adds at most a few primitives for one style and site pair to root, using the materials the
/// caller passes in. The local helpers below all go through AddPrimitive, and only Box and Rod
/// accept a rotation.
/// </summary>
static void BuildCaseStationProp(Node3D root,HouseStyle s,ObservatoryCaseSiteKind site,StandardMaterial3D metal,StandardMaterial3D accent,StandardMaterial3D glass,StandardMaterial3D plate)
{
void Box(Vector3 size,Vector3 at,StandardMaterial3D material,Vector3 rotation=new())=>AddPrimitive(root,new BoxMesh{Size=size},at,material,null,rotation);
void Cylinder(float top,float bottom,float height,Vector3 at,StandardMaterial3D material)=>AddPrimitive(root,new CylinderMesh{TopRadius=top,BottomRadius=bottom,Height=height},at,material);
void Rod(float radius,float height,Vector3 at,StandardMaterial3D material,Vector3 rotation=new())=>AddPrimitive(root,new CylinderMesh{TopRadius=radius,BottomRadius=radius,Height=height},at,material,null,rotation);
// Matching is done on the style and site pair, so the order of the arms matters. The wildcard
// WorkshopCrank arm only catches styles not listed above it, and default covers every pair left
// over.
switch(s,site)
{
// The empty arm keeps (Victorian, Darkroom) out of the default arm, so that pair gets no prop at
// all.
case (HouseStyle.Victorian,ObservatoryCaseSiteKind.Darkroom):break;
case (HouseStyle.Observatory,ObservatoryCaseSiteKind.Darkroom):Box(new(.29f,.022f,.23f),new(-.042f,.909f,.017f),plate);break;
case (HouseStyle.FloodedEstate,ObservatoryCaseSiteKind.DomeSignal):Cylinder(.034f,.113f,.16f,new(0,.98f,0),accent);Cylinder(.034f,.035f,.05f,new(0,1.082f,0),metal);break;
case (HouseStyle.FloodedEstate or HouseStyle.RailDepot or HouseStyle.Asylum,ObservatoryCaseSiteKind.Darkroom):
// Two patterns share one body here: RailDepot and Victorian cranks get the same stacked tray as
// the listed darkrooms.
case (HouseStyle.RailDepot or HouseStyle.Victorian,ObservatoryCaseSiteKind.WorkshopCrank):
Box(new(.29f,.066f,.207f),new(0,.928f,0),accent);Box(new(.264f,.041f,.212f),new(0,.932f,.003f),plate);Box(new(.17f,.006f,.06f),new(-.025f,.966f,0),glass);break;
case (HouseStyle.Farmhouse or HouseStyle.HuntingLodge,ObservatoryCaseSiteKind.Darkroom):
Box(new(.285f,.025f,.04f),new(0,.921f,0),metal);Box(new(.09f,.025f,.04f),new(.12f,.921f,-.04f),accent,Vector3.Up*.6f);
// Only HuntingLodge gets the second, mirrored lever.
if(s==HouseStyle.HuntingLodge)Box(new(.09f,.025f,.04f),new(.12f,.921f,.04f),accent,Vector3.Down*.6f);break;
case (HouseStyle.Observatory or HouseStyle.Asylum,ObservatoryCaseSiteKind.DomeSignal):
case (HouseStyle.Outbuildings,ObservatoryCaseSiteKind.Darkroom or ObservatoryCaseSiteKind.DomeShutter or ObservatoryCaseSiteKind.DomeSignal):
Cylinder(.078f,.113f,.175f,new(0,.985f,0),glass);Cylinder(.079f,.091f,.042f,new(0,1.08f,0),accent);break;
case (HouseStyle.HuntingLodge or HouseStyle.Outbuildings,ObservatoryCaseSiteKind.WorkshopCrank):Rod(.067f,.1f,new(-.02f,.93f,0),metal);Rod(.1f,.13f,new(.025f,.94f,.02f),accent);break;
// The tapered cylinder is turned a quarter turn about the Z axis, so it lies horizontal.
case (HouseStyle.Asylum,ObservatoryCaseSiteKind.WorkshopCrank):AddPrimitive(root,new CylinderMesh{TopRadius=.027f,BottomRadius=.036f,Height=.21f},new(0,.933f,0),accent,null,Vector3.Back*(float)(Math.PI/2));break;
case (HouseStyle.Victorian,ObservatoryCaseSiteKind.GarageShutter):
// Five studs step right and down, from (0.06, 1.02) at k=0 to (0.212, 0.848) at k=4; odd k are
// turned a quarter turn about X.
for(int k=0;k<5;k++)Rod(.042f,.055f,new(.06f+.038f*k,1.02f-.043f*k,.073f),metal,k%2==0?Vector3.Zero:Vector3.Right*(float)(Math.PI/2));
Box(new(.22f,.035f,.035f),new(-.055f,1.025f,0),accent,Vector3.Back*.32f);break;
case (HouseStyle.Victorian,ObservatoryCaseSiteKind.DomeSignal):Rod(.45f,.48f,Vector3.Up*.025f,accent);Rod(.111f,.141f,Vector3.Up*.92f,glass);break;
case (HouseStyle.Farmhouse,ObservatoryCaseSiteKind.DomeSignal):
// Two side rails sit at x = ±0.11, and below them three crossbars sit at z = -0.099, 0 and 0.099.
foreach(var x in new float[]{-.11f,.11f})Box(new(.024f,.04f,.33f),new(x,.925f,0),accent);
for(int y=-1;y<=1;y++)Box(new(.2f,.026f,.026f),new(0,.937f,y*.099f),metal);break;
// Reaches cranks for Observatory, FloodedEstate and Farmhouse, since the arms above already claim
// the RailDepot, Victorian, HuntingLodge, Outbuildings and Asylum cranks.
case (_,ObservatoryCaseSiteKind.WorkshopCrank):Box(new(.24f,.045f,.045f),Vector3.Up*.93f,metal,Vector3.Up*.22f);Cylinder(.032f,.032f,.15f,new(.095f,1.02f,-.02f),accent);break;
// Receives, for example, (Victorian, DomeShutter), because no earlier arm names that pair.
default:Rod(.092f,.124f,Vector3.Up*1.015f,accent,Vector3.Right*(float)(Math.PI/2));Box(new(.23f,.025f,.026f),Vector3.Up*1.015f,accent);break;
}
}
/// <summary>
/// Only clears references and does not free nodes. Until a rebuild, PresentFloodedHoist leaves the
/// drum alone and SetFloodedHarnessPosition returns early.
/// </summary>
void ResetFloodedHoistVisuals()
{
_floodedWinchDrum=_floodedRescueHarness=null; _floodedHoistCable=null; _floodedHarnessWasLowering=false;
}
/// <summary>
/// Mounts the winch 0.24 back from the station and returns a fixed local point that does not depend
/// on the geometry built.
/// </summary>
Vector3 BuildFloodedRoofWinch(Node3D station,Material iron,Material brass)
{
var rig=new Node3D{Name="FloodedEstateRoofWinch",Position=new(0,0,-.24f)}; station.AddChild(rig);
foreach(float x in new[]{-.37f,.37f}){
FloodedHoistBox(rig,new(.16f,.08f,.5f),new(x,.04f,0),iron);
FloodedHoistBox(rig,new(.095f,.79f,.14f),new(x,.43f,-.02f),iron);
FloodedHoistBox(rig,new(.073f,.56f,.08f),new(x,.31f,.1f),iron,new(.4f,0,0));
}
FloodedHoistBox(rig,new(.78f,.09f,.13f),new(0,.31f,-.07f),iron);
FloodedHoistBox(rig,new(.23f,.28f,.26f),new(-.44f,.79f,-.02f),brass);
// PresentFloodedHoist rotates this node, so the axle, flanges, rope coils and crank parented to it
// all spin together.
_floodedWinchDrum=new Node3D{Name="WinchDrum",Position=new(0,.81f,-.045f)}; rig.AddChild(_floodedWinchDrum);
var dark=MakeMaterial(new("#37332c"),emissionEnergy:1,roughness:.85f);
// The quarter turn about Z lays the cylinder's height along X, which makes it an axle across the
// frame.
void Axle(Node3D parent,float radius,float width,Vector3 at,Material material)=>AddPrimitive(parent,new CylinderMesh{TopRadius=radius,BottomRadius=radius,Height=width,RadialSegments=16},at,material,null,Vector3.Back*(float)(Math.PI/2));
Axle(_floodedWinchDrum,.12f,.52f,Vector3.Zero,iron); foreach(float x in new[]{-.28f,.28f})Axle(_floodedWinchDrum,.175f,.058f,new(x,0,0),brass);
// Eleven tori, r = -5 to 5 at 0.042 spacing, wrap x = -0.21 to 0.21 and stay inside the 0.52 wide
// drum.
for(int r=-5;r<=5;r++)AddPrimitive(_floodedWinchDrum,new TorusMesh{InnerRadius=.115f,OuterRadius=.135f,Rings=18,RingSegments=5},new(r*.042f,0,0),dark,null,Vector3.Back*(float)(Math.PI/2));
// The crank arm and handle hang off the drum's own node, so they orbit with its rotation.
Axle(_floodedWinchDrum,.042f,.2f,new(.4f,0,0),iron); FloodedHoistBox(_floodedWinchDrum,new(.05f,.32f,.045f),new(.51f,.13f,0),brass);
Axle(_floodedWinchDrum,.031f,.16f,new(.58f,.27f,0),dark);return new(-.36f,1.13f,-.22f);
}
/// <summary>
/// Builds a gantry with a cable and a harness, puts the harness at its starting height and returns
/// a fixed local point.
/// </summary>
Vector3 BuildFloodedRescueHoist(Node3D station,Material iron,Material brass)
{
var winch=new Node3D{Name="FloodedEstateRescueHoist"};station.AddChild(winch);
var weather=MakeMaterial(new("#a57a51"),.13f,roughness:.85f);var webbing=MakeMaterial(new("#74513a"),roughness:.92f);var reflective=MakeMaterial(new("#bf9962"),.23f,roughness:.74f);
FloodedHoistBox(winch,new(1.5f,.1f,.15f),new(0,2.28f,0),iron);
foreach(float x in new[]{-.68f,.68f}){FloodedHoistBox(winch,new(.09f,2.28f,.095f),new(x,1.14f,0),iron);FloodedHoistBox(winch,new(.19f,.04f,.29f),new(x,.025f,0),brass);}
// Ten reflective strips in total: two rows at z = ±0.65, each with five strips spaced 0.24 apart
// along x.
foreach(float z in new[]{-.65f,.65f})for(int d=-2;d<=2;d++)FloodedHoistBox(winch,new(.12f,.014f,.095f),new(d*.24f,.016f,z),reflective);
// The cable is one unit tall, so SetFloodedHarnessPosition can use its Y scale directly as its
// length.
_floodedHoistCable=AddPrimitive(winch,new CylinderMesh{TopRadius=.012f,BottomRadius=.012f,Height=1,RadialSegments=6},Vector3.Zero,iron,name:"SuspensionCable");
_floodedRescueHarness=new Node3D{Name="RescueHarness"};winch.AddChild(_floodedRescueHarness);
FloodedHoistBox(_floodedRescueHarness,new(.34f,.13f,.036f),new(0,-.16f,-.035f),weather);
FloodedHoistBox(_floodedRescueHarness,new(.43f,.041f,.11f),new(0,-.28f,.025f),webbing);
// s = -1 and s = 1 mirror each strap, buckle and leg loop; the straps lean ±0.55 rad about Z.
foreach(float s in new[]{-1,1}){FloodedHoistBox(_floodedRescueHarness,new(.048f,.33f,.023f),new(s*.11f,-.14f,0),webbing,new(0,0,s*.55f));FloodedHoistBox(_floodedRescueHarness,new(.071f,.053f,.027f),new(s*.143f,-.23f,.035f),brass);AddPrimitive(_floodedRescueHarness,new TorusMesh{InnerRadius=.085f,OuterRadius=.109f,Rings=18,RingSegments=6},new(s*.115f,-.34f,.05f),webbing,scale:new(1,.55f,.92f));}
SetFloodedHarnessPosition(0);return new(-.7f,1.37f,.11f);
}
void PresentFloodedHoist(GameState state)
{
if(!FloodedEstateHoistRules.Applies(state))return;
// With reduced scare motion there is no gradual motion: progress snaps to 1 once the GarageExit
// site is exit-ready, and is 0 before that.
float progress=_reduceScareMotion?(state.ObservatoryCase.ExitReady(ObservatoryCaseSiteKind.GarageExit)?1:0):FloodedEstateHoistRules.Progress(state,_simulation.Config.FixedDelta);
// Only the drum rotation is guarded by the null check, so the harness still moves. At progress 1
// the drum has turned 2.25 full turns, which is 4.5π rad.
if(_floodedWinchDrum!=null)_floodedWinchDrum.Rotation=Vector3.Right*(progress*2.25f*(float)(Math.PI*2));SetFloodedHarnessPosition(progress);
}
void SetFloodedHarnessPosition(float progress)
{
if(_floodedRescueHarness==null||_floodedHoistCable==null)return;
float harness=Mathf.Lerp(1.94f,1.24f,Mathf.SmoothStep(0,1,progress));float top=2.23f;
_floodedRescueHarness.Position=Vector3.Up*harness;_floodedHoistCable.Position=Vector3.Up*((top+harness)*.5f);_floodedHoistCable.Scale=new(1,top-harness,1);
}
static MeshInstance3D FloodedHoistBox(Node3D root,Vector3 size,Vector3 at,Material material,Vector3 rotation=new())=>AddPrimitive(root,new BoxMesh{Size=size},at,material,null,rotation);
/// <summary>
/// The frame is raised 0.91 under root, but the two guide posts hang directly on the station. The
/// cage starts hidden at height 1.2.
/// </summary>
void BuildInfirmaryLift(Node3D station,StandardMaterial3D iron,StandardMaterial3D brass)
{
void Box(Node3D root,Vector3 size,Vector3 at,StandardMaterial3D material)=>AddPrimitive(root,new BoxMesh{Size=size},at,material);
var root=new Node3D{Name="LaundryServiceLift",Position=new Vector3(0,0.91f,0)};station.AddChild(root);
foreach(float x in new float[]{-1,1})Box(root,new(.045f,1.78f,.048f),new(x*.30f,.89f,-.21f),iron);
Box(root,new(.65f,.14f,.41f),new(0,1.71f,-.08f),iron);
foreach(float x in new float[]{-1,1})Box(station,new(.042f,.48f,.054f),new(-.18f,1.14f,x*.27f),iron);
_infirmaryLiftCage=new Node3D{Name="ServiceLiftCarriage",Position=Vector3.Up*1.2f,Visible=false};root.AddChild(_infirmaryLiftCage);
Box(_infirmaryLiftCage,new(.56f,.065f,.4f),new(0,.035f,0),iron);
Box(_infirmaryLiftCage,new(.56f,.065f,.4f),new(0,.35f,0),iron);
// Five bars run from x = -0.238 to 0.238 along the cage front.
for(int i=-2;i<=2;i++)Box(_infirmaryLiftCage,new(.02f,.30f,.02f),new(i*.119f,.19f,.17f),iron);
Box(_infirmaryLiftCage,new(.26f,.1f,.16f),new(0,.13f,-.03f),brass);
} 
void PresentInfirmaryLift(GameState state)
{
 if(_infirmaryLiftCage==null||!InfirmaryCaseLiftRules.Applies(state))return;
 float progress=InfirmaryCaseLiftRules.Progress(state,_simulation.Config.FixedDelta);
 // Stepping mode means reduced motion or no current camera shake.
 bool stepping=_reduceScareMotion||_cameraShake<=0;
 // When stepping, the cage appears only once it has landed; otherwise it also shows while moving,
 // as soon as a request tick has been recorded.
 _infirmaryLiftCage.Visible=progress>=1||!stepping&&InfirmaryCaseLiftRules.RequestedAt(state)>0;
 // The cage drops from 1.2 at progress 0 to 0 at progress 1.
 _infirmaryLiftCage.Position=Vector3.Up*(1.2f*(1-Mathf.SmoothStep(0,1,progress)));
}
void PlayInfirmaryLiftArrival(GameState state,ActorState listener,WorldIncident incident)
{
 // An incident without a floor is ignored.
 if(incident.Floor is not int floor)return;
 var sound=AcousticRules.Propagation(state.House,listener.Floor,listener.Position,floor,incident.Position,20f);
 if(!sound.IsAudible)return;
 // The bell stream is created on first use and reused for every later arrival.
 _infirmaryLiftBell??=HorrorAudio.EscapeExitBell();
 var origin=SpatialPosition(incident.Position,floor,1.27f);
 // The volume is 13 dB below base, lowered further by the propagation loss along the path to the
 // listener.
 PlaySpatialContactSound(_infirmaryLiftBell,AcousticOrigin(sound,origin),AcousticBus(sound),-13-sound.TotalLossDb,1.27f,offset:0);
 ShowDangerCaption("The service lift has landed. The service wing exit is open.",sound,true,listener,incident.Position,floor);
}
void BuildCaseJointWorkHud(CanvasLayer layer)
{
 // Stays hidden until PresentCaseJointWork decides to show it.
 _caseJointWorkStatus=CreateHudLabel(layer,new(220,483),new(840,48),15,new("#e3cf9d"));_caseJointWorkStatus.Name="CaseJointWorkStatus";_caseJointWorkStatus.HorizontalAlignment=HorizontalAlignment.Center;_caseJointWorkStatus.Hide();
}
string CaseJointWorkPrompt(GameState state,ActorState local,string interact)
{
 // Returns null when there is no case or no reachable role; otherwise value holds the role.
 var caseState=state.ObservatoryCase;CaseJointRole? role;if(caseState==null||(role=CaseJointWorkRules.FindReachableRole(state,local,_simulation.Config.FixedDelta))is not CaseJointRole value)return null;
 // The station is either held by you, held by a teammate, or open, and an open one shows an
 // Operator prompt or a support prompt.
 var work=caseState.JointWork;Guid? assigned=work.ActorFor(value);if(assigned==local.Id)return GameFormat("Stay at your station   {0} Release",interact);if(assigned!=null)return GameText("A teammate is holding this station.");return value==CaseJointRole.Operator?GameFormat("{0}  Operate the finale",interact):GameFormat("{0}  Hold the support station",interact);
}
void PresentCaseJointWork(GameState state,ActorState local,bool live)
{
 // The label is visible only for a live hider while joint work is available; every other case
 // returns after hiding it.
 float fixedDelta=_simulation.Config.FixedDelta;_caseJointWorkStatus.Visible=live&&local.Team==Team.Hider&&state.ObservatoryCase!=null&&CaseJointWorkRules.IsAvailable(state,fixedDelta);if(!_caseJointWorkStatus.Visible)return;
 var work=state.ObservatoryCase.JointWork;
 // This shows a countdown once both stations are held, for example 30 ticks left at 0.05 s per
 // tick shows 1.5s.
 if(work.CompletesAtTick>state.Tick){float seconds=(work.CompletesAtTick-state.Tick)*fixedDelta;_caseJointWorkStatus.Text=GameFormat("Both stations held · Stay in position for {0:0.0}s",seconds);return;}
 // The operator station is named after the DomeSignal site and the support station after the
 // DomeShutter site of the current style.
 string operatorName=GameText(CurrentCaseSite(state.House.Style,ObservatoryCaseSiteKind.DomeSignal).Name),supportName=GameText(CurrentCaseSite(state.House.Style,ObservatoryCaseSiteKind.DomeShutter).Name);
 // Each station reads You when you hold it, Open when nobody does, and Ready when a teammate does.
 string RoleStatus(Guid? actor)=>GameText(actor==local.Id?"You":actor==null?"Open":"Ready");
 _caseJointWorkStatus.Text=GameFormat("Operate {0} · {1}\nHold {2} · {3}",operatorName,RoleStatus(work.OperatorId),supportName,RoleStatus(work.SupportId));
}
/// <summary>
/// A style counts only when its evidence equals exactly Main|Alternate, and a style with no entry
/// counts as none. The update tuple overrides one style without touching the dictionary, and
/// combinedEvidence replaces _caseEvidence.
/// </summary>
int MasteredCases((HouseStyle,CaseEvidence)? update=null,IReadOnlyDictionary<HouseStyle,CaseEvidence> combinedEvidence=null)=>CaseMapRules.SupportedStyles.Count(style=>(update is {} changed&&changed.Item1==style?changed.Item2:(combinedEvidence??_caseEvidence).GetValueOrDefault(style))==(CaseEvidence.Main|CaseEvidence.Alternate));
WardrobeItem[] UnawardedMasteryRewards((HouseStyle,CaseEvidence)? update=null,IReadOnlyDictionary<HouseStyle,CaseEvidence> combinedEvidence=null)
{
 int mastered=MasteredCases(update,combinedEvidence);
 // Every reward whose threshold has been reached is returned, except items already owned.
 return MasteryRewards.Where(reward=>mastered>=reward.Mastered).Select(reward=>MasteryItem(reward.Category,reward.Value)).Where(item=>!_ownedCosmetics.Contains(item.Key)).ToArray();
}
/// <summary>
/// Single throws if no wardrobe item, or more than one, matches the category and value.
/// </summary>
static WardrobeItem MasteryItem(string category,int value)=>WardrobeItems.Single(item=>item.Category==category&&item.Value==value);
void BuildCaseMasterySummary()
{
 // The summary refreshes whenever the evidence room's visibility changes.
 _caseMasterySummary=OnlineText(_evidenceRoom,"",new(90,622),new(632,58),17);_caseMasterySummary.Name="CaseMasterySummary";_evidenceRoom.VisibilityChanged+=RefreshCaseMasterySummary;
}
}

/*
 * Decides which hiders may help teammates during the hunt: bracing a closed door, handing a held
 * relic or prop to a nearby free-handed peer, and checking whether a teammate is working an
 * objective. CanHelp is the shared gate for each of these.
 */
using System.Numerics;
namespace HorrorTag.Core;
public static class TeamworkRules{
 public const float BraceReach=1.8f,BraceSeconds=2.25f,BraceCooldownSeconds=7,BraceStamina=20,PassReach=1.85f;
 /// <summary>
 /// Returns null unless the actor can help and has at least 20 stamina. Only doors whose latch
 /// state is Closed within 1.8 units qualify.
 /// </summary>
 public static DoorState? FindBraceDoor(GameState state,ActorState actor)=>!CanHelp(state,actor)||!(actor.Stamina>=BraceStamina)?null:DoorInteractionRules.FindDoor(state,actor,BraceReach,true,false,door=>DoorInteractionRules.LatchState(state,door)==DoorLatchState.Closed);
 public static ActorState? FindPassRecipient(GameState state,ActorState giver){
  if(!CanHelp(state,giver))return null;var ritual=RitualRules.HeldRelic(state,giver.Id)!=null;if(!ritual&&LoosePropRules.HeldProp(state,giver.Id)==null)return null;
  var best=PassReach*PassReach;ActorState? chosen=null;
  // Picks the closest peer within PassReach; on equal distance the lower Id wins. Bots only
  // receive relics. A human giver also needs the peer roughly ahead, with a cosine of at least
  // 0.52 when Facing is unit length, and no blocked sight or closed door between them.
  foreach(var peer in state.Actors.Values){if(peer.Id==giver.Id||peer.Floor!=giver.Floor||!CanHelp(state,peer)||peer.IsBot&&!ritual||RitualRules.HeldRelic(state,peer.Id)!=null||LoosePropRules.HeldProp(state,peer.Id)!=null)continue;var delta=peer.Position-giver.Position;var d=delta.LengthSquared();if(d>best||(d==best&&chosen!=null&&chosen.Id.CompareTo(peer.Id)<0)||!giver.IsBot&&d>.12f&&Vector2.Dot(giver.Facing,delta)<.52f*MathF.Sqrt(d)||!HouseGeometry.HasLineOfSight(state.House,giver.Floor,giver.Position,peer.Position,false)||HouseGeometry.CrossesClosedDoor(state.House,giver.Floor,giver.Position,peer.Position))continue;best=d;chosen=peer;}
  return chosen;
 }
 /// <summary>
 /// The actor must be an active hider who is not hidden, not falling, not in a puzzle, and within
 /// 0.2 of the ground.
 /// </summary>
 internal static bool CanHelp(GameState state,ActorState actor)=>state.Phase==RoundPhase.Hunting&&actor.Team==Team.Hider&&actor.CanAct&&actor.HiddenSpotId==null&&!actor.IsInFallSequence&&actor.VerticalPosition<=.2f&&actor.DoorPuzzleId==null&&actor.FusePuzzleFloor==null;
 /// <summary>
 /// This is never true in Tag mode. A peer counts when it is between 4 and 20 units away and is
 /// carrying a relic, standing in the holdout after delivery but before the exit unlocks, or
 /// working an escape seal.
 /// </summary>
 internal static bool CoversObjective(GameState state,ActorState signaler)=>state.MatchMode!=MatchMode.Tag&&state.Actors.Values.Any(peer=>{if(peer.Id==signaler.Id||peer.Floor!=signaler.Floor||!CanHelp(state,peer))return false;var d=Vector2.DistanceSquared(signaler.Position,peer.Position);return d>16&&d<400&&(RitualRules.HeldRelic(state,peer.Id)!=null||state.Ritual is { AllRelicsDelivered:true,ExitUnlocked:false }&&RitualRules.InsideHoldout(state,peer)||state.Escape?.Seals.Any(seal=>seal.InteractingActorId==peer.Id)==true);});
}

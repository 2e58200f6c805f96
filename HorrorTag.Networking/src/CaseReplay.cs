/*
 * Records a live Case round and re-runs it deterministically. The capture class snapshots the
 * roster and an aliased initial hash before the first tick. Then, for each tick, it stores the
 * accepted commands, the control changes queued since the previous frame and an aliased state
 * hash. Capture packages all of this. The static class rebuilds a simulation from a roster,
 * applies control changes and filters commands with the same rules used while recording. Controls
 * must be recorded before TryRecordTick is called for the tick that applied them, and ticks must
 * arrive consecutively from 1.
 */
#pragma warning disable CA1416,SYSLIB0041
using System;using System.Collections.Generic;using System.Collections.ObjectModel;using System.Buffers.Binary;using System.Diagnostics;using System.IO;using System.IO.Compression;using System.Linq;using System.Numerics;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Security.Cryptography.X509Certificates;using System.Net.WebSockets;using System.Net.Http;using HorrorTag.Core;
namespace HorrorTag.Networking;
/// <summary>Deterministic independent-Case code path. Controls mutate only their actor.</summary>
internal static class CaseReplaySimulation{
 /// <summary>
 /// Actors are added in roster order with generic names, and their last command sequence is
 /// restored before the round starts. Roster order matters because aliases are assigned by index.
 /// </summary>
 internal static GameSimulation Start(GameConfig config,IReadOnlyList<CaseReplayActor> roster,int roundGeneration){CaseReplayCodec.ValidateSetup(config,roster,roundGeneration);GameSimulation simulation=new(config);simulation.State.RoundGeneration=roundGeneration;for(int i=0;i<roster.Count;i++){CaseReplayActor actor=roster[i];ActorState created=simulation.AddActor(FormattableString.Invariant($"Participant {i+1}"),actor.Team,actor.IsBot,actor.Difficulty,actor.Hunter,actor.Id,actor.Appearance);created.LastCommandSequence=actor.LastCommandSequence;}simulation.StartRound();return simulation;}
 /// <summary>
 /// Every change is validated before any actor is touched, so one bad entry throws with no state
 /// mutated. On reconnect, the higher sequence is kept: a stored 12 and an incoming 9 stay 12. Any
 /// other kind turns the actor into a bot, releases its loose prop, and clears its voice, hide
 /// streak, door puzzle and any watcher targeting it.
 /// </summary>
 internal static void ApplyControlChanges(GameSimulation simulation,IReadOnlyList<CaseReplayControlChange> changes){if(changes.Count>CaseReplayCodec.MaximumControlChanges)throw new InvalidDataException("The replay tick contains too many control changes.");foreach(CaseReplayControlChange change in changes){CaseReplayCodec.ValidateControlChange(change);if(!simulation.State.Actors.ContainsKey(change.ActorId))throw new InvalidDataException("The replay control change references an unknown actor.");}foreach(CaseReplayControlChange change in changes){GameState state=simulation.State;ActorState actor=state.Actors[change.ActorId];if(change.Kind==CaseReplayControlKind.Reconnect){actor.IsBot=false;actor.Kind=actor.Team==Team.Haunted?ActorKind.Hunter:ActorKind.Human;actor.LastCommandSequence=Math.Max(actor.LastCommandSequence,change.LastCommandSequence);continue;}simulation.ReleaseLoosePropOnDisconnect(change.ActorId);actor.IsBot=true;actor.Kind=actor.Team==Team.Haunted?ActorKind.HunterBot:ActorKind.HiderBot;actor.VoiceActivity=0;actor.HideStreakTicks=0;actor.ClearDoorPuzzle();if(state.HorrorDirector.ActiveWatcher?.TargetActorId==actor.Id)state.HorrorDirector.ActiveWatcher=null;}}
 /// <summary>
 /// Keeps at most one command per actor: the highest sequence above the actor's last accepted one.
 /// Unknown actors and bots are skipped. With a last sequence of 5 and inputs 4, 7, 6, only 7
 /// survives. Validation runs only on a command about to be selected, and an invalid one throws.
 /// </summary>
 internal static PlayerCommand[] SelectEffectiveCommands(GameState state,IReadOnlyList<PlayerCommand> commands){var selected=new Dictionary<Guid,PlayerCommand>();foreach(PlayerCommand command in commands){if(!state.Actors.TryGetValue(command.ActorId,out ActorState actor)||actor.IsBot||command.Sequence<=actor.LastCommandSequence)continue;if(selected.TryGetValue(actor.Id,out PlayerCommand previous)&&command.Sequence<=previous.Sequence)continue;CaseReplayCodec.ValidateCommand(command);selected[actor.Id]=command;}return selected.Values.ToArray();}
 /// <summary>
 /// Each real id maps to a GUID whose first field is its roster index plus one, with all other
 /// fields zero. This keeps hashes independent of real ids. Duplicate ids make ToDictionary throw.
 /// </summary>
 internal static Dictionary<Guid,Guid> MakeAliases(IReadOnlyList<CaseReplayActor> roster)=>roster.Select((slot,index)=>(Actual:slot.Id,Alias:new Guid(index+1,0,0,new byte[8]))).ToDictionary(slot=>slot.Actual,slot=>slot.Alias);
 /// <summary>
 /// Without aliases, this computes SHA-256 over packets that each carry a four-byte little-endian
 /// length prefix, so packet boundaries stay unambiguous. The snapshot is fully encoded when
 /// initial or when there is no layout; otherwise it is delta-encoded. Each recent incident follows
 /// the snapshot.
 /// </summary>
 internal static string Hash(GameState state,bool initial=false,IReadOnlyDictionary<Guid,Guid>? aliases=null){if(aliases is not null)return MessageCodec.HashCanonicalCaseReplayState(state,aliases,initial);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);void append(byte[] packet){Span<byte>header=stackalloc byte[4];BinaryPrimitives.WriteInt32LittleEndian(header,packet.Length);hash.AppendData(header);hash.AppendData(packet);}SnapshotMessage snapshotMessage=new(state,true);append(!initial&&state.House.Layout is not null?MessageCodec.EncodeSnapshotUpdate(snapshotMessage):MessageCodec.Encode(snapshotMessage));foreach(WorldIncident incident in state.RecentIncidents)append(MessageCodec.Encode(new IncidentMessage(incident)));return Convert.ToHexString(hash.GetHashAndReset());}
}
/// <summary>Deterministic host-side sink for a live Independent Case. Controls are recorded on the
/// tick that applies them; input frames record the command values accepted for that same effective
/// tick.</summary>
public sealed class CaseReplayAuthorityCapture{
 /// <summary>
 /// The file budget is 8 MiB, since 8 × 1024 × 1024 = 8,388,608.
 /// </summary>
 private const int MaximumLiveFrames=16_000;public const int MaximumLiveFileBytes=8_388_608;
 private readonly CaseReplayIdentity _identity;private readonly GameConfig _config;private readonly int _generation;private readonly CaseReplayActor[] _roster;
 private readonly Dictionary<Guid,Guid> _aliases;private readonly string _initialHash;private readonly List<CaseReplayFrame> _frames=[];
 /// <summary>
 /// _controls buffers changes until the next frame takes them. _spaceEstimate starts at 8 KiB as
 /// room for the header and roster.
 /// </summary>
 private readonly List<CaseReplayControlChange> _controls=[];private int _spaceEstimate=8*1024;
 /// <summary>
 /// Recording must begin in Case mode at tick 0 during the hiding phase.
 /// </summary>
 public CaseReplayAuthorityCapture(CaseReplayIdentity identity,GameSimulation authority){GameState state=authority.State;if(state.MatchMode!=MatchMode.Case||state is null||state.Tick!=0||state.Phase!=RoundPhase.Hiding)throw new InvalidOperationException("Record a live Case before its first simulation tick.");CaseReplayCodec.ValidateIdentity(identity);_identity=identity;_config=authority.Config;_generation=state.RoundGeneration;
  // The roster follows the order of the actor dictionary's values, and that order fixes each
  // actor's alias.
  _roster=state.Actors.Values.Select(actor=>new CaseReplayActor(actor.Id,actor.Team,actor.IsBot,actor.Difficulty,actor.HunterArchetype,actor.Appearance,actor.LastCommandSequence)).ToArray();CaseReplayCodec.ValidateSetup(_config,_roster,_generation);_aliases=CaseReplaySimulation.MakeAliases(_roster);_initialHash=CaseReplaySimulation.Hash(state,initial:true,aliases:_aliases);}
 /// <summary>Returns true when the active capture recorded an applied control on this tick.</summary>
 public bool TryRecordControl(CaseReplayControlChange change){if(_controls.Count==CaseReplayCodec.MaximumControlChanges)return false;CaseReplayCodec.ValidateControlChange(change);if(!_aliases.ContainsKey(change.ActorId))throw new InvalidDataException("Replay control refers to an actor outside the recorded roster.");_controls.Add(change);return true;}
 /// <summary>
 /// Uses the replay's own selection, then nulls any spectator scare target that names an actor not
 /// in the state.
 /// </summary>
 public static PlayerCommand[] AcceptedCommands(GameState state,IReadOnlyList<PlayerCommand> inputs){PlayerCommand[] accepted=CaseReplaySimulation.SelectEffectiveCommands(state,inputs);for(int i=0;i<accepted.Length;i++){Guid? target=accepted[i].SpectatorScareTarget;if(target.HasValue&&!state.Actors.ContainsKey(target.Value))accepted[i]=accepted[i] with{SpectatorScareTarget=null};}return accepted;}
 /// <summary>
 /// The tick must equal the frame count plus one. The estimate is 38 bytes, plus 129 per command,
 /// plus 21 per control: 3 commands and 1 control give 446. When the frame cap or byte budget is
 /// reached, this returns false and keeps the buffered controls.
 /// </summary>
 public bool TryRecordTick(GameState state,PlayerCommand[] accepted){if(state.RoundGeneration!=_generation||state.Tick!=_frames.Count+1)throw new InvalidDataException("Live replay tick or round is out of order.");int estimated=36+2+accepted.Length*129+_controls.Count*21;if(_frames.Count>=MaximumLiveFrames||_spaceEstimate>MaximumLiveFileBytes-estimated)return false;_frames.Add(new CaseReplayFrame(state.Tick,Array.AsReadOnly(accepted),Array.AsReadOnly(_controls.ToArray()),CaseReplaySimulation.Hash(state,aliases:_aliases)));_controls.Clear();_spaceEstimate+=estimated;return true;}
 /// <summary>
 /// Returns null when no frame was recorded.
 /// </summary>
 public CaseReplay? Capture()=>_frames.Count==0?null:new(_identity,_config,_generation,Array.AsReadOnly(_roster),_initialHash,Array.AsReadOnly(_frames.ToArray()),CaseReplayFormat.Canonical);
}

/*
 * Builds lever props, poses the hunter's crawling arms and the wraith's claws, and handles lobby,
 * voice and party UI events. A crawling arm works in three steps: PlaceLimbContact steps the hand
 * contact, MaterialHandBottom moves planted points onto reachable ground, and SolveHunterLimb
 * turns the target into shoulder and elbow rotations. The crawl weight blends every rotation, so a
 * weight of zero leaves the rest pose. Lobby handlers act only on a Waiting-phase snapshot and
 * send their messages through _onlineClient. Each party button wraps its PartyApi calls in
 * RunPartyAction with a status text, then updates the view through SetPartyView.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;
public partial class GameRoot : Node3D
{
    /// <summary>
    /// Takes the nearest-rank element without sorting, so the caller's order decides the result;
    /// with 20 values and p = 0.5 it reads index ceil(10) - 1 = 9, and an empty array gives 0.
    /// </summary>
    internal static double Percentile(double[] values, double p) => values.Length == 0 ? 0 : values[Math.Min(values.Length - 1, (int)Math.Ceiling(p * values.Length) - 1)];
    /// <summary>
    /// The π/2 turn about the Z axis lays the cylinder's height axis sideways, so width becomes the
    /// tread thickness.
    /// </summary>
    internal static void AddWheel(Node3D root, float radius, float width, Vector3 at, Material material) => AddPrimitive(root, new CylinderMesh { TopRadius=radius, BottomRadius=radius, Height=width, RadialSegments=16 }, at, material, null, Vector3.Back*Mathf.Pi/2f);
    /// <summary>
    /// A style with no stored evidence compares the default CaseEvidence against the pair's value.
    /// </summary>
    bool MatchesCaseEvidence(KeyValuePair<HouseStyle, CaseEvidence> pair) => _caseEvidence.GetValueOrDefault(pair.Key) == pair.Value;
    /// <summary>
    /// Falls back to "Seal" when there is no layout or no room matching the seal's RoomId, and
    /// appends " · Broken" only for broken seals.
    /// </summary>
    static string SealLabel(EscapeSeal seal, ref GameState state) => $"{state.House.Layout?.Rooms.FirstOrDefault(room => room.Id == seal.RoomId)?.Name ?? "Seal"} · {ManorFloorName(seal.Floor)}{(seal.IsBroken ? " · Broken" : "")}";
    ShortcutLever CreateLever(EscapeShortcutHandle handle, string mark, StandardMaterial3D steel, StandardMaterial3D wornIron, StandardMaterial3D grip, DoorState door, BoxMesh mesh)
    {
        // pull is the unit direction from the handle toward its approach point.
        Vector2 pull = Vector2.Normalize(handle.Approach - handle.Position);
        Vector2 towardHandle = handle.Position - door.Position;
        // Removes the pull component from the door-to-handle offset, leaving the sideways
        // direction; with pull (1,0) and offset (2,3) this gives (0,3), normalized to (0,1).
        Vector2 inward = Vector2.Normalize(towardHandle - pull * Vector2.Dot(towardHandle, pull));
        Vector3 pullWorld = new(pull.X, 0f, pull.Y);
        // Atan2(x, z) yaws the lever so its local +Z points along pull.
        Node3D lever = new() { Name=$"Handle{handle.Side}", Position=SpatialPosition(handle.Position, handle.Floor, 1.18f), Rotation=new(0f, Mathf.Atan2(pullWorld.X, pullWorld.Z), 0f) };
        _houseRoot.AddChild(lever);
        // The inverse basis turns world-space inward into lever-local space, so the part offsets
        // below follow the lever's yaw.
        Vector3 inwardLocal = lever.Basis.Inverse() * new Vector3(inward.X, 0f, inward.Y);
        AddPrimitive(lever, mesh, inwardLocal * 0.32f + Vector3.Down * 0.59f, steel, new Vector3(0.092f, 1.16f, 0.112f), null, "Post");
        // The lever sits 1.18 up, so the footplate's -1.15 offset rests it 0.03 above the floor.
        AddPrimitive(lever, mesh, inwardLocal * 0.32f + Vector3.Down * 1.15f, wornIron, new Vector3(0.150f, 0.055f, 0.180f), null, "Footplate");
        AddPrimitive(lever, mesh, inwardLocal * 0.17f, steel, new Vector3(0.414f, 0.160f, 0.106f), null, "LeverBody");
        AddPrimitive(lever, new CylinderMesh { BottomRadius=0.086f, TopRadius=0.086f, Height=0.053f, RadialSegments=12 }, Vector3.Back*0.036f, grip, null, new Vector3(Mathf.Pi/2f,0,0));
        StandardMaterial3D witness = MakeMaterial(new Color("#696551"), .20f, null, 1f, 0.55f, 0f); witness.EmissionEnabled=true; AddPrimitive(lever, LowPolySphere(0.022f), new Vector3(0f,0.105f,0.069f), witness, null, null, "WitnessGlass");
        // Only the parts under this pivot are in the returned ShortcutLever, so they can turn
        // together apart from the fixed post and body.
        Node3D pivot = new() { Name="Lever", Position = Vector3.Back*0.078f }; lever.AddChild(pivot);
        AddPrimitive(pivot, mesh, Vector3.Up*0.086f, wornIron, new Vector3(0.042f,0.176f,0.04f));
        AddPrimitive(pivot, mesh, Vector3.Up*0.180f, grip, new Vector3(0.116f,0.052f,0.056f));
        Label3D markLabel = new() { Name = "StampedLeverNumber", Text = mark, FontSize = 32, PixelSize = .0024f, Position = inwardLocal * 0.17f + Vector3.Back * 0.054f, OutlineSize = 0, Modulate = new Color("#cfaa74"), DoubleSided = false };
        lever.AddChild(markLabel);
        // The witness material is returned together with the pivot, so the caller keeps a handle
        // to the emissive glass.
        return new(handle.Side, pivot, witness);
    }
    void OnRematchMapVoteSelected(long index)
    {
        GameState? current = _onlineCurrentSnapshot;
        if (current is not { Phase: RoundPhase.Waiting } ) return;
        DedicatedGameClient? client = _onlineClient;
        if (client is null) return;
        int generation = current.RoundGeneration;
        // Item 0 stands for no preference and sends null; every other item's id is cast through
        // byte to a HouseStyle.
        HouseStyle? selected = index == 0 ? null : (HouseStyle)(byte)_rematchMapVote!.GetItemId((int)index);
        // The vote carries the round generation of the snapshot it was cast in.
        client.Send(new VoteForMapMessage(generation, selected));
    }
    internal static void AddRotation(Node3D? node, Vector3 rotation) { if (node is not null) node.Rotation += rotation; }
    static void PlantCrawlReach(HunterReach limb, float side, float phase, HouseState? house, HunterAnimationRig rig, Vector3 feet, bool reset,
        float stride, float delta, int floor, StaircaseState? flight, float crawl, float load, Basis currentBasis, Vector3 flatTravel,
        Vector3 strideDirection, float scale)
    {
        // The reach point is 0.63 scaled units ahead of the feet in body space, offset sideways by
        // side * 0.35 and lifted by palm height; advancing needs real travel and, inside a house,
        // the Advancing crawl phase.
        Node3D shoulder=limb.Shoulder; bool crawlAdvancing=flatTravel.LengthSquared()>1e-6f&&(house is null||rig.Crawl==CrawlPhase.Advancing); float lateral=side*.35f; float palmHeight=.049f*scale; Vector3 requested=feet+currentBasis*new Vector3(lateral*scale,palmHeight,-.63f*scale); GroundContact contact=limb.Contact;
        // A load of 1 lowers the crawl shoulder from 0.62 to 0.542 and moves it back from -0.31 to
        // -0.261 before the crawl-weight blend.
        shoulder.Position=limb.Rest.Lerp(new(side*.285f,.62f-load*.078f,-.31f+load*.049f),crawl);
        // Below this weight the arm drops its contact, so the next crawl seeds a fresh one.
        if(crawl<.005f){
            limb.Elbow.Quaternion=Quaternion.Identity;
            limb.Hand.Quaternion=Quaternion.Identity;
            limb.Contact.Ready=false;
            return;
        }
        if(house is null||crawlAdvancing||reset||!contact.Ready)
        {
            // Both flags are read before PlaceLimbContact changes the contact, so a swing that
            // starts inside the call can be told apart.
            bool seedContact=!contact.Ready||reset,materialContact=contact.Swinging;
            PlaceLimbContact(contact,requested,strideDirection,rig.BodyYaw,phase,stride*.83f,.18f,.13f*scale,crawlAdvancing,reset,delta);
            // Ground correction runs on seeding or on the frame a swing begins, not on every
            // stepping frame.
            if(house is not null&&(seedContact||!materialContact&&contact.Swinging))
            {
                contact.Plant=MaterialHandBottom(contact.Plant,house,floor,feet,flight,palmHeight);
                // When seeding, the target jumps to the plant so the hand does not ease in from a
                // stale point.
                if(seedContact)contact.Target=contact.Plant;
            }
        }else{
            // When motion stops mid-swing, the hand lands at its current target's XZ on corrected
            // ground and the swing ends.
            if(contact.Swinging){
                contact.Plant=MaterialHandBottom(new Vector3(contact.Target.X,requested.Y,contact.Target.Z),house,floor,feet,flight,palmHeight);
                contact.Swinging=false;
            }
            // Frame-rate independent easing at rate 25: at delta 1/60 the target covers about 34%
            // of the remaining gap.
            contact.Target=contact.Target.Lerp(contact.Plant,1f-MathF.Exp(-delta*25f));
        }
        // The pre-solve rotation is kept so the crawl weight can blend from it toward the solved
        // one.
        Quaternion shoulderTransform=shoulder.Quaternion;
        SolveHunterLimb(rig.Root,shoulder,contact.Target,limb.UpperLength,limb.LowerLength,new Vector3(side*.77f,0f,.63f),out Quaternion shoulderRotation,out Quaternion elbowRotation);
        shoulder.Quaternion=shoulderTransform.Slerp(shoulderRotation,crawl);
        // The elbow's local rotation is the solved elbow rotation with the shoulder rotation taken
        // out.
        limb.Elbow.Quaternion=Quaternion.Identity.Slerp(shoulderRotation.Inverse()*elbowRotation,crawl);
        // Lift rises as a half sine over the swing part of the phase, peaking at 1 midway; at the
        // peak the hand pitch drops from 1.49 to 0.74 rad.
        float lift=contact.Swinging?MathF.Sin((phase-LimbStance)/(1f-LimbStance)*MathF.PI):0f; Quaternion handTransform=new Quaternion(Vector3.Up,contact.Yaw)*new Quaternion(Vector3.Right,1.49f-lift*.75f);
        // Keep the hand on the solved elbow roll, not on the animated pivot's rest-pose offset.
        Basis root=rig.Root.GlobalBasis.Orthonormalized();limb.Hand.Quaternion=Quaternion.Identity.Slerp(elbowRotation.Inverse()*root.GetRotationQuaternion().Inverse()*handTransform,crawl);
    }
    static Vector3 MaterialHandBottom(Vector3 desired, HouseState? house, int houseFloor, Vector3 feet, StaircaseState? flight, float palmHeight)
    {
        // The desired point is filtered from the feet through HidingRules.ResolveCameraPeek before
        // height is set.
        Vector2 filtered=HidingRules.ResolveCameraPeek(house,houseFloor,new(feet.X,feet.Z),new(desired.X,desired.Z),null);
        // A stair sample gives the height on a flight; otherwise the height is the flat floor
        // level, floor index times FloorHeight.
        float groundY=flight is not null&&StairContactRules.TrySample(flight,filtered,out StairContact lower)?lower.Height:houseFloor*FloorHeight;
        return new Vector3(filtered.X,groundY+palmHeight,filtered.Y);
    }
    static void PoseWraithClaw(WraithClaw claw, float anatomicalSide, Node3D figure, float side, bool ceiling, float time, float impact, float motion)
    {
        // Viewer side is the mirror of the anatomical side. The claw on the side matching side
        // starts 0.045 earlier in each window, so the two hands are staggered.
        float viewerSide=-anatomicalSide,spacing=viewerSide==side?.045f:0f;
        // With impact 0.5 and spacing 0.045, slip runs over 0.018 to 0.423 and ride over 0.335 to
        // 0.54; bite falls over 0.67 to 0.82, and pull shrinks from 0.91 toward 0.52 as slip
        // rises.
        float slip=SmoothRange(time,.018f+(.045f-spacing),impact-.032f-spacing),ride=SmoothRange(time,impact-.120f-spacing,impact+.04f),bite=1-SmoothRange(time,impact+.17f,impact+.32f),pull=Mathf.Lerp(.91f,.52f,slip*motion);
        // ceiling flips the vertical sign, so the claws reach up when on a ceiling and down
        // otherwise.
        Vector3 aim=new Vector3(viewerSide*pull*1.19f,ceiling?pull*.58f:-pull*.58f,-pull-.14f),settle=new Vector3(viewerSide*pull*.79f,ceiling?pull*.46f:-pull*.46f,-pull);
        Vector3 target=aim.Lerp(settle,slip*bite*motion); HunterReach arm=claw.Arm;
        // The shoulder shifts off its rest pose only in proportion to motion.
        arm.Shoulder.Position=claw.Rest+new Vector3(anatomicalSide*-.018f,.02f*slip,-.013f)*motion;
        SolveHunterLimb(figure,arm.Shoulder,target,arm.UpperLength,arm.LowerLength,new Vector3(anatomicalSide*.70f,ceiling?.39f:-.21f,.64f),out Quaternion shoulderRotation,out Quaternion elbowRotation);
        arm.Shoulder.Quaternion=shoulderRotation;arm.Elbow.Quaternion=shoulderRotation.Inverse()*elbowRotation;
        // The palm basis is built from palmUp and the back axis slid flat against it, making the
        // three columns orthogonal.
        Vector3 palmUp=-new Vector3(-viewerSide*.57f,-(ceiling?1f:-1f)*.81f,-.14f).Normalized();Vector3 back=Vector3.Back.Slide(palmUp).Normalized();Quaternion palm=new Basis(palmUp.Cross(back),palmUp,back).GetRotationQuaternion();
        // Removing the elbow and root rotations expresses the world-space palm in the hand's
        // parent space.
        Basis root=figure.GlobalBasis.Orthonormalized();arm.Hand.Quaternion=elbowRotation.Inverse()*root.GetRotationQuaternion().Inverse()*palm;
        for(int i=0;i<claw.Fingers.Length;i++)
        {
            (Node3D proximal,Node3D middle,Node3D distal)=claw.Fingers[i];bool thumb=i==4;
            // Curl grows with finger index, from 0.79 for finger 0 to 1.11 at index 4, scaled by
            // grip, release and motion.
            float close=ride*bite*(.79f+.08f*i)*motion;
            // Non-thumb fingers fan about index 1.5, so finger 0 rolls -0.1575 when open and
            // narrows to -0.0945 when fully closed.
            float roll=thumb?anatomicalSide*.63f:(i-1.5f)*Mathf.Lerp(.105f,.063f,close);
            proximal.Rotation=new Vector3(.110f+.58f*close,0,roll);
            middle.Rotation=new Vector3(.150f+.83f*close,0,0); distal.Rotation=new Vector3(.080f+.66f*close,0,0);
        }
    }
    void ToggleLobbyReady()
    {
        var current = _onlineCurrentSnapshot;
        // The ready toggle is only allowed in the Waiting phase, and only for the local player's
        // entry in the waiting roster.
        OnlinePlayer? local = current is { Phase: RoundPhase.Waiting } ? _waitingRoster?.Players.FirstOrDefault(player => player.Id == _localActorId) : null;
        // Does nothing when there is no local roster entry or it cannot ready.
        if (!(local?.CanReady ?? false)) return;
        // Sends the inverse of the current ready flag tagged with the snapshot's round generation,
        // then clears the roster poll timer.
        _onlineClient?.Send(new SetLobbyReadyMessage(current!.RoundGeneration, !local!.Ready));
        _rosterPollTime = 0;
    }
    bool IsLocalPlayer(OnlinePlayer player) => player.Id == _localActorId;
    bool IsLocalRosterPlayer(OnlinePlayer player) => player.Id == _localActorId;
    /// <summary>
    /// Needs a non-empty string, because text[0] is read directly.
    /// </summary>
    internal static string LowerFirst(string text) => char.ToLowerInvariant(text[0]) + text[1..];
    bool IsUnknownActor(Guid id) => !_actorNodes.ContainsKey(id);
    /// <summary>
    /// The counter counts only packets SendVoice accepted, and only in the eight-player diagnostic
    /// mode.
    /// </summary>
    void SendVoicePacket(byte[] packet) { if (_onlineClient.SendVoice(packet) && _eightPlayerDiagnostic) _diagnosticVoicePacketsSent += 1; }
    /// <summary>
    /// The party handlers are async void event callbacks; each one passes its status text and work
    /// to RunPartyAction, and the work gets a cancellation token.
    /// </summary>
    async void OnCreatePartyPressed()
    {
        await RunPartyAction("Opening a party…", async (token) => {
            PartyCreation created = await PartyApi.CreateAsync(await GetPartyCredentials(token), token);
            SetPartyView(created.Party);
            // The invite comes from the creation result, so it is set after the party view.
            _partyInvite = created.Invite;
        });
    }
    async void OnJoinPartyPressed() => await RunPartyAction("Joining the party…", JoinPartyFromEntry);
    void OnPartyJoinCodeChanged(string _) => RefreshPartyControls();
    async void OnRefreshPartyPressed() => await RefreshPartyView();
    /// <summary>
    /// Leaving is a no-op without both credentials and a current party.
    /// </summary>
    async void OnLeavePartyPressed() => await RunPartyAction("Leaving the party…", async (token) => { if (_partyCredentials is null || _partyView is null) return; await PartyApi.LeaveAsync(_partyCredentials, _partyView.Id, token); SetPartyView(null); });
    async void OnCreatePartyInvitePressed() => await RunPartyAction("Creating a party invite…", async (token) => {
        if (_partyCredentials is not { } identity || _partyView is not { } party) return;
        // Rotating replaces the stored invite; the party is fetched again afterward so the view
        // matches the server.
        _partyInvite = await PartyApi.RotateInviteAsync(identity, party.Id, token);
        SetPartyView(await PartyApi.GetCurrentAsync(identity, token));
    });
    /// <summary>
    /// The two copy buttons differ only in the flag passed to CopyPartyInvite.
    /// </summary>
    void OnCopyPartyInvitePressed() => CopyPartyInvite(false);
    void OnCopyPartyInviteAlternatePressed() => CopyPartyInvite(true);
    async void OnRevokePartyInvitePressed() => await RunPartyAction("Revoking the party invite…", async (token) => {
        if (_partyCredentials is not { } identity || _partyView is not { } party) return;
        await PartyApi.RevokeInviteAsync(identity, party.Id, token);
        SetPartyView(await PartyApi.GetCurrentAsync(identity, token));
    });
    void OnPartyMemberSelected(long _) => RefreshPartyControls();
    /// <summary>
    /// Transfer uses the party returned by the call directly, while kick and revoke fetch the
    /// current party afresh.
    /// </summary>
    async void OnTransferLeadershipPressed() => await RunPartyAction("Transferring leadership…", async (token) => { if (_partyCredentials is not { } identity || _partyView is not { } party || SelectedPartyMember() is not { } target) return; SetPartyView(await PartyApi.TransferLeadershipAsync(identity, party.Id, target.MemberId, token)); });
    async void OnKickPartyMemberPressed() => await RunPartyAction("Removing the party member…", async (token) => {
        if (_partyCredentials is not { } identity || _partyView is not { } party || SelectedPartyMember() is not { } target) return;
        // A selected member is required; with no selection the kick returns before any call.
        await PartyApi.KickAsync(identity, party.Id, target.MemberId, token);
        SetPartyView(await PartyApi.GetCurrentAsync(identity, token));
    });
    async void OnHostPartyCasePressed() => await RunPartyAction("Opening a private Case for the party…", HostPartyCase);
    async void OnJoinPartyMatchPressed() => await RunPartyAction("Joining the party's match…", JoinPartyMatch);
}

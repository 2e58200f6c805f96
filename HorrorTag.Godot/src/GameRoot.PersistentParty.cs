/*
 * Runs the persistent-party screen and draws the vapor for pipe-burst hauntings. The panel builds
 * its controls once. Each button hands its work to RunPartyAction, which holds a single busy flag,
 * passes the shared UI cancellation token, turns failures into feedback text and re-derives every
 * control's state from _partyView, _partyCredentials, _partyInvite and _partyBusy. The party
 * sign-in is loaded lazily from a per-origin file, created through PartyApi when absent, and
 * written atomically. For the vapor, PresentPipeSteam is called with the elapsed time and rebuilds
 * the multimesh whenever a new burst serial appears; ResetPipeSteam tears it down.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private Button? _steamInviteFriend;

    /// <summary>
    /// Lays out the hidden full-screen panel on a fixed 1280x720 grid and wires each control to its
    /// handler. The final RefreshPartyControls sets the enabled states before the panel is first
    /// shown.
    /// </summary>
    private void BuildParties(CanvasLayer layer)
    {
        _partyPanel = new ColorRect
        {
            Name = "PersistentParties", Color = new Color("#101618"),
            Size = new Vector2(1280f, 720f), Visible = false
        };
        layer.AddChild(_partyPanel);
        StyleMenuHeading(OnlineText(_partyPanel, "Parties", new Vector2(90f, 49f), new Vector2(920f, 67f), 45));
        OnlineButton(_partyPanel, "BACK", new Vector2(1030f, 63f), new Vector2(160f, 41f), ClosePartyPanel);
        AddMenuRule(_partyPanel, new Vector2(90f, 124f), new Vector2(1100f, 1f));

        OnlineText(_partyPanel, "DISPLAY NAME", new Vector2(90f, 153f), new Vector2(430f, 25f), 16);
        // MaxLength 32 matches the 1–32 length check in GetPartyCredentials.
        _partyDisplayName = new LineEdit { Position = new Vector2(90f, 183f), Size = new Vector2(420f, 43f), MaxLength = 32 };
        _partyPanel.AddChild(_partyDisplayName);
        _partyCreate = OnlineButton(_partyPanel, "CREATE PARTY", new Vector2(525f, 183f), new Vector2(204f, 43f), OnCreatePartyPressed);
        StylePrimaryButton(_partyCreate);

        OnlineText(_partyPanel, "PARTY CODE OR LINK", new Vector2(90f, 245f), new Vector2(430f, 25f), 16);
        // 512 characters leaves room for a full invite link, not only a bare code.
        _partyInviteEntry = new LineEdit
        {
            Position = new Vector2(90f, 276f), Size = new Vector2(420f, 43f),
            MaxLength = 512, TooltipText = "PARTY CODE OR LINK"
        };
        _partyPanel.AddChild(_partyInviteEntry);
        _partyJoin = OnlineButton(_partyPanel, "JOIN PARTY", new Vector2(525f, 276f), new Vector2(204f, 43f), OnJoinPartyPressed);
        // The join button depends on whether this text is blank, so every edit re-evaluates the
        // controls.
        _partyInviteEntry.TextChanged += _ => RefreshPartyControls();
        OnlineButton(_partyPanel, "REFRESH", new Vector2(748f, 276f), new Vector2(170f, 43f),
            () => _ = RefreshPartyView());
        _partyLeave = OnlineButton(_partyPanel, "LEAVE PARTY", new Vector2(936f, 276f), new Vector2(254f, 43f),
            OnLeavePartyPressed);

        AddMenuRule(_partyPanel, new Vector2(90f, 344f), new Vector2(1100f, 1f));
        _partyInfo = OnlineText(_partyPanel, "", new Vector2(90f, 370f), new Vector2(460f, 239f), 18);
        _partyInfo.VerticalAlignment = VerticalAlignment.Top;
        _partyRotate = OnlineButton(_partyPanel, "GENERATE INVITE", new Vector2(560f, 368f), new Vector2(158f, 43f),
            OnCreatePartyInvitePressed);
        _partyCopy = OnlineButton(_partyPanel, "COPY CODE", new Vector2(728f, 368f),
            new Vector2(130f, 43f), () => CopyPartyInvite(asLink: false));
        _partyCopyLink = OnlineButton(_partyPanel, "COPY LINK", new Vector2(868f, 368f),
            new Vector2(130f, 43f), () => CopyPartyInvite(asLink: true));
        _partyRevoke = OnlineButton(_partyPanel, "REVOKE INVITE", new Vector2(1008f, 368f), new Vector2(182f, 43f),
            OnRevokePartyInvitePressed);

        _partyMemberPicker = new OptionButton
        {
            Position = new Vector2(560f, 445f), Size = new Vector2(630f, 43f), FitToLongestItem = false,
            TooltipText = "Party member"
        };
        StyleMenuButton(_partyMemberPicker);
        _partyPanel.AddChild(_partyMemberPicker);
        // The selected member decides whether transfer, kick, block and report are enabled.
        _partyMemberPicker.ItemSelected += _ => RefreshPartyControls();
        _partyTransfer = OnlineButton(_partyPanel, "TRANSFER LEADERSHIP", new Vector2(560f, 503f),
            new Vector2(300f, 43f), OnTransferLeadershipPressed);
        _partyKick = OnlineButton(_partyPanel, "REMOVE MEMBER", new Vector2(875f, 503f),
            new Vector2(315f, 43f), OnKickPartyMemberPressed);
        BuildPartyModeration();
        _partyHostCase = OnlineButton(_partyPanel, "HOST A CASE FOR PARTY", new Vector2(320f, 590f), new Vector2(225f, 39f),
            () => _ = RunPartyAction("Creating your party case…", token => HostPartyCase(token)));
        _partyJoinMatch = OnlineButton(_partyPanel, "JOIN PARTY MATCH", new Vector2(560f, 602f),
            new Vector2(630f, 35f), () => _ = RunPartyAction("Joining your party match…", token => JoinPartyMatch(token)));
        BuildSteamPartyInvite();
        _partyFeedback = OnlineText(_partyPanel, "", new Vector2(90f, 643f), new Vector2(1100f, 45f), 18);
        RefreshPartyControls();
    }

    /// <summary>
    /// Only the invite held in _partyInvite can be copied, and one that has expired by now is
    /// ignored. This re-check is needed because the buttons were enabled against the clock at the
    /// last refresh. The link form combines the lobby origin with the code.
    /// </summary>
    private void CopyPartyInvite(bool asLink)
    {
        PartyInvite? invite = _partyInvite;
        if (invite is null || invite.ExpiresAt <= DateTimeOffset.UtcNow) return;
        DisplayServer.ClipboardSet(asLink
            ? PartyInviteLink.Create(LobbyApi.Origin, invite.InviteCode) : invite.InviteCode);
        _partyFeedback.Text = asLink ? "Party invite link copied." : "Party invite copied.";
    }

    /// <summary>
    /// Only the party leader can host; anyone else returns without a message. The version check
    /// runs before the room request, so an outdated client fails before any room is created.
    /// </summary>
    private async Task HostPartyCase(CancellationToken token)
    {
        if (_partyCredentials is not { } identity || _partyView is not { } party ||
            party.LeaderId != identity.MemberId) return;
        PartyMember member = party.Members.Single(player => player.MemberId == identity.MemberId);
        // Falls back to Victorian when no map is chosen.
        HouseStyle style = MapChoice(_friendsMap) ?? HouseStyle.Victorian;
        await LobbyApi.CheckVersionAsync(token);
        string region = PreferredPartyRegion;
        OnlineCreateRequest request = new("Party Case", member.DisplayName, true, 8,
            3, 2, (AiDifficulty)_friendsDifficulty.GetSelectedId(), 1f, MatchMode.Case, true, style);
        OnlineTicket ticket = await PartyApi.CreateRoomAsync(identity, party.Id, request, region, token);
        _onlineName.Text = member.DisplayName;
        // The lobby id is stored before entering the session.
        _partyMatchLobbyId = ticket.Lobby.Id;
        await EnterOnlineSession(ticket, null);
        // The panel is hidden only after the session starts; if EnterOnlineSession throws, the
        // panel stays up and shows the error.
        _partyPanel!.Hide();
    }

    /// <summary>
    /// Any member may join. The server locates the room from the party id alone, and the panel is
    /// hidden only once the session is entered.
    /// </summary>
    private async Task JoinPartyMatch(CancellationToken token)
    {
        if (_partyCredentials is not { } identity || _partyView is not { } party) return;
        PartyMember member = party.Members.Single(player => player.MemberId == identity.MemberId);
        await LobbyApi.CheckVersionAsync(token);
        OnlineTicket ticket = await PartyApi.JoinRoomAsync(identity, party.Id, token);
        _onlineName.Text = member.DisplayName;
        _partyMatchLobbyId = ticket.Lobby.Id;
        await EnterOnlineSession(ticket, null);
        _partyPanel!.Hide();
    }

    /// <summary>
    /// Adds the block button, a report popup whose item ids 1–4 reach OnPartyReasonSelected, and a
    /// blocked-members popup handled by OnPartyUnblockSelected.
    /// </summary>
    private void BuildPartyModeration()
    {
        _partyBlock = OnlineButton(_partyPanel!, "BLOCK & LEAVE PARTY", new Vector2(560f, 558f),
            new Vector2(300f, 43f), OnPartyBlockPressed);
        _partyReportReasons = new PopupMenu { Name = "PartyReportReasons" };
        _partyReportReasons.AddItem("Harassment", 1);
        _partyReportReasons.AddItem("Inappropriate name", 2);
        _partyReportReasons.AddItem("Disruptive behavior", 3);
        _partyReportReasons.AddItem("Other", 4);
        _partyReportReasons.IdPressed += OnPartyReasonSelected;
        _partyPanel!.AddChild(_partyReportReasons);
        _partyReport = OnlineButton(_partyPanel!, "REPORT MEMBER", new Vector2(875f, 558f),
            new Vector2(315f, 43f), () => _partyReportReasons.Popup(new Rect2I(
                (Vector2I)(_partyReport.GetScreenPosition() + new Vector2(0f, _partyReport.Size.Y)), new Vector2I(260, 0))));
        _partyBlockedMembers = new PopupMenu { Name = "PartyBlockedMembers" };
        _partyBlockedMembers.IdPressed += OnPartyUnblockSelected;
        _partyPanel!.AddChild(_partyBlockedMembers);
        _partyManageBlocks = OnlineButton(_partyPanel!, "MANAGE BLOCKS", new Vector2(90f, 590f),
            new Vector2(215f, 39f), OnPartyBlockListPressed);
    }

    /// <summary>
    /// This is async void because it is a UI callback. It carries the friends-screen name into the
    /// party name field before swapping panels, then refreshes from the server.
    /// </summary>
    private async void OpenPartyPanel()
    {
        _partyDisplayName.Text = _friendsName.Text.Trim();
        _friendsNightPanel!.Hide();
        _partyPanel!.Show();
        _partyDisplayName.GrabFocus();
        await RefreshPartyView();
    }

    /// <summary>
    /// Closing is refused while an action is running. The display name is copied back so both
    /// screens keep the same name.
    /// </summary>
    private void ClosePartyPanel()
    {
        if (_partyBusy) return;
        _friendsName.Text = _partyDisplayName.Text;
        _partyPanel!.Hide();
        _friendsNightPanel!.Show();
        _friendsName.GrabFocus();
    }

    /// <summary>
    /// Consumes ui_cancel only while the panel is visible; marking the input handled stops other
    /// handlers from also reacting to it.
    /// </summary>
    private bool TryClosePartyPanel(InputEvent input)
    {
        if (_partyPanel is not { Visible: true } || !input.IsActionPressed("ui_cancel")) return false;
        ClosePartyPanel();
        GetViewport().SetInputAsHandled();
        return true;
    }

    /// <summary>
    /// Loads the saved sign-in if not done yet and asks the server for the current party. With no
    /// credentials the view becomes null, which shows the create/join state.
    /// </summary>
    private Task RefreshPartyView() => RunPartyAction("Updating the party…", async token =>
    {
        ReadPartyCredentials();
        PartyView? party = _partyCredentials is null
            ? null : await PartyApi.GetCurrentAsync(_partyCredentials, token);
        SetPartyView(party);
    });

    /// <summary>
    /// Drops the cached invite when there is no party, when the server's invite expiry differs from
    /// the cached one, or when this member is no longer leader.
    /// </summary>
    private void SetPartyView(PartyView? party)
    {
        _partyView = party;
        if (party is null || party.InviteStatus?.ExpiresAt != _partyInvite?.ExpiresAt ||
            party.LeaderId != _partyCredentials?.MemberId) _partyInvite = null;
        // The picker is rebuilt as a placeholder at index 0 followed by every other member in
        // server order. SelectedPartyMember depends on exactly this order and filter.
        _partyMemberPicker.Clear();
        _partyMemberPicker.AddItem("Select a party member");
        foreach (PartyMember member in party?.Members ?? [])
            if (member.MemberId != _partyCredentials?.MemberId)
            {
                _partyMemberPicker.AddItem(DisplayPartyName(member.MemberId, member.DisplayName));
            }
        _partyMemberPicker.Select(0);
    }

    private PartyMember? SelectedPartyMember()
    {
        // Uses the same filter as SetPartyView, so picker index i maps to members[i - 1]. For
        // example, Selected 2 gives members[1], and the placeholder 0 gives -1, which returns
        // null.
        PartyMember[] members = (_partyView?.Members ?? []).Where(member =>
            member.MemberId != _partyCredentials?.MemberId).ToArray();
        int index = _partyMemberPicker.Selected - 1;
        return index >= 0 && index < members.Length ? members[index] : null;
    }

    private void RefreshPartyControls()
    {
        PartyView? party = _partyView;
        // Leadership is decided by comparing the leader id with the saved member id.
        bool leader = party is not null && party.LeaderId == _partyCredentials?.MemberId;
        _partyInfo.Text = party is null
            ? "Create a party or enter an invite code or link."
            : GameFormat("YOUR PARTY · {0}/8", party.Members.Length) + "\n\n" +
                string.Join('\n', party.Members.Select(member =>
                    DisplayPartyName(member.MemberId, member.DisplayName) +
                    (member.MemberId == party.LeaderId ? " · " + GameText("Leader") : "")));
        // The name is locked once an identity exists, because GetPartyCredentials then reuses the
        // saved one and ignores this field.
        _partyDisplayName.Editable = !_partyBusy && _partyCredentials is null;
        _partyInviteEntry.Editable = !_partyBusy && party is null;
        _partyCreate.Disabled = _partyBusy || party is not null;
        _partyJoin.Disabled = _partyBusy || party is not null || string.IsNullOrWhiteSpace(_partyInviteEntry.Text);
        _partyLeave.Disabled = _partyBusy || party is null;
        _partyRotate.Disabled = _partyBusy || !leader;
        _partyRevoke.Disabled = _partyBusy || !leader || party?.InviteStatus is null;
        // Copying needs an unexpired invite generated during this session, not just the server's
        // InviteStatus.
        _partyCopy.Disabled = _partyCopyLink.Disabled =
            _partyBusy || !leader || _partyInvite is null || _partyInvite.ExpiresAt <= DateTimeOffset.UtcNow;
        if (_sendSteamPartyInvite is not null) _sendSteamPartyInvite.Disabled = _partyCopyLink.Disabled;
        // With fewer than 2 items the picker holds only the placeholder, so there is no other
        // member to act on.
        _partyMemberPicker.Disabled = _partyBusy || party is null || _partyMemberPicker.ItemCount < 2;
        bool memberSelected = !_partyMemberPicker.Disabled && SelectedPartyMember() is not null;
        // Busy is covered indirectly: a busy party disables the picker, which makes memberSelected
        // false.
        _partyTransfer.Disabled = _partyKick.Disabled = !leader || !memberSelected;
        _partyBlock.Disabled = _partyReport.Disabled = !memberSelected;
        _partyManageBlocks.Disabled = _partyBusy || _partyCredentials is null;
        // Hosting is possible only while the party has no current room.
        _partyHostCase.Disabled = _partyBusy || !leader || party?.CurrentRoom is not null;
        // Joining is allowed only while the party room is still in the Waiting phase.
        _partyJoinMatch.Disabled = _partyBusy || party?.CurrentRoom is not { Phase: RoundPhase.Waiting };
        _partyJoinMatch.Text = party?.CurrentRoom is { } room
            ? GameFormat("JOIN PARTY MATCH · {0}  ·  {1}",
                GameText(MapName(room.Style)).ToUpperInvariant(), GameText(room.Phase.ToString()).ToUpperInvariant())
            : "JOIN PARTY MATCH";
    }

    /// <summary>
    /// Single-flight guard: a call made while another is running returns at once and its action
    /// never runs. On success the progress message is cleared only if the action did not write its
    /// own feedback.
    /// </summary>
    private async Task RunPartyAction(string message, Func<CancellationToken, Task> action)
    {
        if (_partyBusy) return;
        _partyBusy = true;
        _partyFeedback.Text = message;
        RefreshPartyControls();
        try
        {
            await action(_onlineUiStop.Token);
            if (_partyFeedback.Text == message) _partyFeedback.Text = string.Empty;
        }
        catch (LobbyApiException exception) when (exception.Status == System.Net.HttpStatusCode.Unauthorized)
        {
            // A 401 means the saved sign-in is no longer accepted, so it is deleted and the view
            // cleared.
            ForgetPartyCredentials();
            _partyFeedback.Text = "The saved party sign-in expired. Create or join a party to sign in again.";
        }
        catch (LobbyApiException exception) { _partyFeedback.Text = exception.Message; }
        catch (ArgumentException exception) { _partyFeedback.Text = exception.Message; }
        catch (OperationCanceledException) when (_onlineUiStop.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or UnauthorizedAccessException or JsonException or OperationCanceledException)
        { _partyFeedback.Text = "Could not reach the party service or save your party sign-in."; }
        finally
        {
            _partyBusy = false;
            RefreshPartyControls();
        }
    }

    private Task<PartyCredentials> GetPartyCredentials(CancellationToken token)
        => GetPartyCredentials(_partyDisplayName.Text.Trim(), token);

    /// <summary>
    /// A saved identity always wins, whatever name is typed. The 1–32 check applies only when a new
    /// identity is created. The file is written before the in-memory cache is set, so a failed save
    /// leaves no credentials.
    /// </summary>
    private async Task<PartyCredentials> GetPartyCredentials(string displayName, CancellationToken token)
    {
        ReadPartyCredentials();
        if (_partyCredentials is { } existing) return existing;
        if (displayName.Length is < 1 or > 32) throw new ArgumentException("Enter a display name.");
        PartyCredentials credentials = await PartyApi.CreateIdentityAsync(displayName, token);
        SavePartyCredentials(credentials);
        _partyCredentials = credentials;
        return credentials;
    }

    /// <summary>
    /// Clears the sign-in from memory and from the view. Delete failures are ignored.
    /// _readPartyCredentials stays set, so the file is not read again this run.
    /// </summary>
    private void ForgetPartyCredentials()
    {
        _partyCredentials = null;
        SetPartyView(null);
        try
        {
            File.Delete(PartyIdentityPath());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private string PartyIdentityPath()
    {
        // Hashing the origin URI gives each lobby server its own sign-in file, and no URI
        // characters reach the file name.
        string originHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LobbyApi.Origin.AbsoluteUri)));
        return Path.Combine(OS.GetUserDataDir(), "party-" + originHash + ".json");
    }

    /// <summary>
    /// Reads at most once per run. Files over 4096 bytes are ignored, and credentials need a token
    /// of 1–512 characters plus a non-empty member id. Only JsonException is caught here; an IO
    /// error skips setting the flag, so the next call tries again.
    /// </summary>
    private void ReadPartyCredentials()
    {
        if (_readPartyCredentials) return;
        string path = PartyIdentityPath();
        try
        {
            if (File.Exists(path) && new FileInfo(path).Length <= 4096)
            {
                PartyCredentials? credentials = JsonSerializer.Deserialize<PartyCredentials>(File.ReadAllBytes(path));
                if (credentials is { AccessToken.Length: > 0 and <= 512 } && credentials.MemberId != Guid.Empty)
                    _partyCredentials = credentials;
            }
        }
        catch (JsonException)
        {
            GD.PushWarning("Saved party sign-in data could not be read. Sign in again to replace it.");
        }
        _readPartyCredentials = true;
    }

    private void SavePartyCredentials(PartyCredentials credentials)
    {
        string path = PartyIdentityPath();
        // A unique temporary name per save; CreateNew makes the open fail rather than reuse an
        // existing file.
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        FileStreamOptions options = new() { Mode = FileMode.CreateNew, Access = System.IO.FileAccess.Write };
        // On Unix the file is created readable and writable by the owner only.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (FileStream output = new(temporary, options))
            {
                JsonSerializer.Serialize(output, credentials);
                // Flushing to disk before the rename keeps a crash from leaving a truncated
                // credentials file in place.
                output.Flush(flushToDisk: true);
            }
            // The move replaces the old file in one step. After it succeeds the temporary no
            // longer exists, and File.Delete does not throw for a missing file.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private void PresentPipeSteam(GameState state, HauntingEventState haunting, ActorState local, float elapsed)
    {
        // Vapor shows only for a pipe burst on the local floor, within interaction range (squared
        // distances avoid a square root), and never when running headless.
        if (haunting.Kind != HauntingKind.PipeBurst || local.Floor != haunting.Floor ||
            System.Numerics.Vector2.DistanceSquared(local.Position, haunting.Position) > HidingRules.InteractionRange * HidingRules.InteractionRange ||
            DisplayServer.GetName() == "headless")
        {
            ResetPipeSteam();
            return;
        }
        // A new serial means a new burst, so the effect and its direction are rebuilt. If the room
        // or its pipe source is missing, the serial stays -1 and the lookup is retried next frame.
        if (_pipeSteamSerial != haunting.Serial)
        {
            ResetPipeSteam();
            MansionRoom? room = state.House.Layout?.Rooms.FirstOrDefault(candidate => candidate.Id == haunting.PropId);
            (System.Numerics.Vector2 _, System.Numerics.Vector2 direction)? source = room is null ? null : RoomScareRules.PipeBurstSource(state.House, room);
            if (source is null) return;
            _pipeSteamSerial = haunting.Serial;
            // The 2D floor direction (X, Y) maps onto the 3D X/Z plane.
            _pipeSteamDirection = new Vector3(source.Value.direction.X, 0f, source.Value.direction.Y);
            _pipeSteam = CreatePipeSteam(haunting);
        }
        MultiMesh? multimesh = _pipeSteam?.Multimesh;
        if (multimesh is null) return;

        // A horizontal vector perpendicular to the jet, used for sideways drift.
        Vector3 across = _pipeSteamDirection.Cross(Vector3.Up);
        for (int instance = 0; instance < multimesh.InstanceCount; instance++)
        {
            // The instance count is at least 22, so the divisor is never zero.
            float normalized = instance / (float)(multimesh.InstanceCount - 1);
            // Deterministic per-instance fractions. For instance 2: seed = 1.236 % 1 ≈ 0.236, and
            // lateral = (0.764 * 2) - 1 ≈ 0.528.
            float seed = (instance * 0.6180339f) % 1f;
            float lateral = (instance * 0.38197f % 1f) * 2f - 1f;
            // Later instances start later, and the last one begins 0.26 after the first.
            float arrival = normalized * 0.26f;
            float localTime = elapsed - arrival;
            // Each puff lives 1.48 to 1.95. Birth fades in over the first 0.095 and fades out over
            // the final 14% of its life.
            float life = 1.48f + seed * 0.47f;
            float age = Math.Clamp(localTime / life, 0f, 1f);
            float birth = SmoothRange(localTime, 0f, 0.095f) * (1f - SmoothRange(age, 0.86f, 1f));
            // Instances arriving after 0.16 get a weaker push, falling to 0.29 of full strength at
            // 0.26.
            float emission = Mathf.Lerp(1f, 0.29f, SmoothRange(arrival, 0.16f, 0.26f));
            // Forward travel is zero before arrival, then approaches its maximum exponentially.
            float forward = (1.16f + seed * 0.73f) * emission * (1f - MathF.Exp(-MathF.Max(localTime, 0f) * 3.2f));
            float rise = age * (0.95f + age * 0.26f + seed * 0.34f);
            float path = (lateral * 0.69f + MathF.Sin(localTime * 1.7f + seed * 6.6f) * 0.11f) *
                MathF.Pow(age, 1.2f);
            Vector3 position = _pipeSteamDirection * forward + Vector3.Up * rise + across * path;
            // Puffs grow with age, and squash keeps them flatter than wide.
            float scale = 0.14f + age * (0.97f + seed * 0.52f);
            float squash = scale * (0.54f + age * 0.55f);
            multimesh.SetInstanceTransform(instance, new Transform3D(
                Basis.Identity.Scaled(new Vector3(scale, squash, 1f)), position));
            // Seed, age, fade strength and lateral position (remapped to 0..1) are packed into the
            // color channels for the shader.
            multimesh.SetInstanceCustomData(instance, new Color(seed, age,
                birth * (0.56f + emission * 0.44f), lateral * 0.5f + 0.5f));
        }
    }

    private MultiMeshInstance3D CreatePipeSteam(HauntingEventState haunting)
    {
        // The shader material is created once and shared by every burst.
        _pipeSteamMaterial ??= new ShaderMaterial { Shader = new Shader { Code = PipeSteamShader } };
        int count = _graphicsQuality switch
        {
            GraphicsQuality.Performance => 22,
            GraphicsQuality.Balanced => 31,
            _ => 44,
        };
        MultiMeshInstance3D instance = new()
        {
            Name = "PipeVapor",
            Position = SpatialPosition(haunting.Position, haunting.Floor, 0.62f),
            MaterialOverride = _pipeSteamMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = new QuadMesh { Size = new Vector2(1.6f, 1.6f) },
                InstanceCount = count,
                CustomAabb = new Aabb(new Vector3(-3f, -0.8f, -3f), new Vector3(6f, 4.4f, 6f)),
            },
        };
        _houseRoot.AddChild(instance);
        return instance;
    }

    /// <summary>
    /// Hides the node at once and frees it at the end of the frame. Setting the serial to -1 forces
    /// the next burst to be built fresh.
    /// </summary>
    private void ResetPipeSteam()
    {
        if (_pipeSteam is not null) { _pipeSteam.Hide(); _pipeSteam.QueueFree(); }
        _pipeSteam = null;
        _pipeSteamSerial = -1;
    }
}

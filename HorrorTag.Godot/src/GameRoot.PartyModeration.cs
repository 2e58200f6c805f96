/*
 * Drives the party and public-match moderation menus and provides drawing, layout and
 * light-ranking helpers for the game scene. Party actions run inside RunPartyAction with a status
 * message and a cancellation token, call PartyApi, and write their result to _partyFeedback. Some
 * handlers rely on state left by an earlier one: OnPartyBlockListPressed fills _listedPartyBlocks,
 * whose indices OnPartyUnblockSelected reads, and OnPublicPeerSelected sets
 * _publicModerationTarget before the action and report popups submit. The shadow-light budget
 * ranks candidate lights into _nextShadows, a list capped at a capacity and sorted by score.
 */
using Godot;
using HorrorTag.Networking;
using System;
using System.Collections.Generic;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private async void OnPartyBlockPressed()
    {
        // Credentials and the selected member are read inside the action, so a missing one ends it
        // without any API call.
        await RunPartyAction("Blocking the party member…", async token =>
        {
            var identity = _partyCredentials;
            var member = SelectedPartyMember();
            if (identity is null || member is null)
            {
                return;
            }
            var blocked = await PartyApi.BlockAsync(identity, member.MemberId, token);
            // The party is reloaded after blocking because the result can report that the caller
            // left the party, and the view must show the new membership.
            SetPartyView(await PartyApi.GetCurrentAsync(identity, token));
            _partyFeedback.Text = blocked.LeftParty ? "Member blocked. You left the party." : "Member blocked.";
        });
    }

    private async void OnPartyReasonSelected(long reason)
    {
        // The popup item id is cast straight to PartyReportReason, so the ids in the reason popup
        // must match the enum values.
        await RunPartyAction("Sending the report…", async token =>
        {
            if (_partyCredentials is PartyCredentials identity && SelectedPartyMember() is PartyMember member)
            {
                await PartyApi.ReportAsync(identity,
                    member.MemberId,
                    (PartyReportReason)reason,
                    "Reported from the party panel.", token);
                _partyFeedback.Text = "Report submitted.";
            }
        });
    }

    private void OnPartyReportPressed()
    {
        // This only opens the reason popup; the report is sent once OnPartyReasonSelected fires.
        _partyReportReasons.PopupCentered();
    }

    private async void OnPartyUnblockSelected(long selection)
    {
        await RunPartyAction("Unblocking the player…", async token =>
        {
            // The selection indexes _listedPartyBlocks as last loaded, and the bounds check drops
            // negative or out-of-range ids.
            if (_partyCredentials is PartyCredentials identity && selection >= 0 && selection < _listedPartyBlocks.Length)
            {
                await PartyApi.UnblockAsync(identity, _listedPartyBlocks[selection].MemberId, token);
                _partyFeedback.Text = "Player unblocked.";
            }
        });
    }

    private async void OnPartyBlockListPressed()
    {
        await RunPartyAction("Loading blocked players…", async token =>
        {
            if (_partyCredentials is not PartyCredentials identity)
            {
                return;
            }
            // The loaded array is kept so a later popup selection can map back to a member. An
            // empty list returns before the popup is cleared or shown.
            _listedPartyBlocks = await PartyApi.ListBlocksAsync(identity, token);
            if (_listedPartyBlocks.Length == 0)
            {
                _partyFeedback.Text = "Your block list is empty.";
                return;
            }
            _partyBlockedMembers.Clear();
            for (var item = 0; item < _listedPartyBlocks.Length; item++)
            {
                // Each item id equals its array index, which is what OnPartyUnblockSelected relies
                // on.
                _partyBlockedMembers.AddItem(GameFormat("Unblock {0}", DisplayPartyName(_listedPartyBlocks[item].MemberId, _listedPartyBlocks[item].DisplayName)), item);
            }
            _partyBlockedMembers.PopupCentered();
        });
    }

    private void OnPublicPeerSelected(long selection)
    {
        if (selection < 0 || selection >= _publicModerationPeers.Length)
        {
            return;
        }
        // Item id 0 reports and id 1 blocks; the block item is disabled when the peer is already
        // blocked. The popup opens through CallDeferred, so it appears after the current handler
        // has finished.
        _publicModerationTarget = _publicModerationPeers[selection];
        _publicModerationActions.Clear();
        _publicModerationActions.AddItem("Report player", 0);
        _publicModerationActions.AddItem(_publicModerationTarget.IsBlocked ? "Already blocked" : "Block player", 1);
        _publicModerationActions.SetItemDisabled(1, _publicModerationTarget.IsBlocked);
        Callable.From(() => _publicModerationActions.PopupCentered()).CallDeferred();
    }

    private void OnPublicAction(long id)
    {
        if (id == 0)
        {
            Callable.From(() => _publicReportReasons.PopupCentered()).CallDeferred();
        }
        else if (id == 1)
        {
            // No reason is passed for the block action, while OnPublicReport passes the chosen
            // reason.
            SubmitPublicMatchModeration(null);
        }
    }

    private void OnPublicReport(long id)
    {
        SubmitPublicMatchModeration((PartyReportReason)id);
    }

    private static void AddMarkingQuad(SurfaceTool painter, Vector3 from, Vector3 to, float startWidth, float? endWidth = null)
    {
        // across is a horizontal unit perpendicular halved, so each width is split evenly on both
        // sides of the line. For example, from (0,0,0) to (0,0,2) gives across (-0.5,0,0), so
        // width 1 puts the corners at x = ±0.5. A vertical segment gives a zero cross product and
        // a flat quad.
        var across = (to - from).Normalized().Cross(Vector3.Up) * 0.5f;
        var startOffset = across * startWidth;
        var endOffset = across * (endWidth ?? startWidth);
        // Two triangles share the from+start and to-end corners to cover the quad. A null endWidth
        // reuses the start width; a different value tapers the strip.
        AddInlayVertex(from + startOffset, painter);
        AddInlayVertex(from - startOffset, painter);
        AddInlayVertex(to - endOffset, painter);
        AddInlayVertex(from + startOffset, painter);
        AddInlayVertex(to - endOffset, painter);
        AddInlayVertex(to + endOffset, painter);
    }

    private static void AddInlayVertex(Vector3 point, SurfaceTool painter)
    {
        // Every vertex gets an upward normal, which lights the marking as a flat floor surface.
        painter.SetNormal(Vector3.Up);
        painter.AddVertex(point);
    }

    internal static HBoxContainer AddSettingsRow(VBoxContainer rows, string title)
    {
        var row = new HBoxContainer();
        rows.AddChild(row);
        // The fixed 339 minimum width lines up the controls that callers append to the returned
        // row.
        var label = new Label { Text = title, CustomMinimumSize = new Vector2(339, 0) };
        label.AddThemeFontSizeOverride("font_size", 15);
        label.AddThemeColorOverride("font_color", new Color("#c4bba4"));
        row.AddChild(label);
        return row;
    }

    internal static StyleBoxFlat MenuRowStyle(Color background, bool selected = false)
    {
        var style = new StyleBoxFlat { BgColor = background };
        // Only the border width depends on selected; a width of 0 hides the border even though its
        // color is always set.
        style.BorderWidthLeft = selected ? 2 : 0;
        style.BorderColor = new Color("#c9a36c");
        style.ContentMarginLeft = 17;
        style.ContentMarginRight = 12;
        return style;
    }

    internal static float GlyphWidth(char letter)
    {
        // The width table has fixed values, so "I A" measures 4.9 + 3.5 + 7.15 = 15.55.
        return letter switch
        {
            ' ' => 3.5f,
            '\'' or 'I' => 4.9f,
            _ => 7.15f,
        };
    }

    internal static void AddNamedBox(Node3D parent, Vector3 size, Vector3 position, Material material, string name = null)
    {
        var box = AddPrimitive(parent, new BoxMesh { Size = size }, position, material);
        if (name != null)
        {
            box.Name = name;
        }
    }

    private void AddBudgetedLight(Light3D light, int capacity, int viewFloor, System.Numerics.Vector2 eye, Vector3 forward, Vector3 viewpoint,
        HorrorTag.Core.HouseState? house, HorrorTag.Core.StaircaseState? nearFlight)
    {
        if (light is null || !IsInstanceValid(light) || light.IsQueuedForDeletion())
        {
            return;
        }
        if (!_dynamicShadowLights.TryGetValue(light, out var tracked))
        {
            // The light's cull mask and fog energy are captured the first time it is seen, before
            // SetBudgetedLight(tracked, false) runs.
            tracked = new BudgetLight(light, light.LightCullMask, light.LightVolumetricFogEnergy);
            _dynamicShadowLights.Add(light, tracked);
            SetBudgetedLight(tracked, false);
        }
        AddBudgetedLight(tracked, capacity, viewFloor, eye, forward, viewpoint, house, nearFlight);
    }

    /// <summary>
    /// Keeps _nextShadows sorted by ascending score (lower is better) and never longer than
    /// capacity. A zero capacity, hidden light or near-zero energy never enters the list.
    /// </summary>
    private void AddBudgetedLight(BudgetLight source, int capacity, int viewFloor, System.Numerics.Vector2 eye, Vector3 forward, Vector3 viewpoint,
        HorrorTag.Core.HouseState? house, HorrorTag.Core.StaircaseState? nearFlight)
    {
        var light = source.Light;
        if (capacity == 0 || !light.IsVisibleInTree() || light.LightEnergy <= 0.01f)
        {
            return;
        }
        var position = light.GlobalPosition;
        var offset = position - viewpoint;
        var distanceSquared = offset.LengthSquared();
        // Lights without distance fade get a reach of 22. Squared distances are compared, so no
        // square root is needed.
        var reach = light.DistanceFadeEnabled ? light.DistanceFadeBegin + light.DistanceFadeLength : 22f;
        if (distanceSquared > reach * reach)
        {
            return;
        }
        // The score is the squared distance, plus 13 when the light lies well behind the view (dot
        // below -0.6). It drops by 5 when the light is already active, so active lights win near
        // ties.
        var score = distanceSquared + (offset.Dot(forward) < -0.6f ? 13f : 0f);
        if (ContainsLight(_activeShadows, light))
        {
            score -= 5f;
        }
        // The later floor terms only add to the score, so a full list whose last score is already
        // beaten can be skipped before the occlusion tests.
        if (_nextShadows.Count == capacity && score >= _nextShadows[_nextShadows.Count - 1].Item2)
        {
            return;
        }
        if (house is not null)
        {
            // A height below zero clamps to floor 0.
            var floor = Math.Max(0, (int)MathF.Floor(position.Y / FloorHeight));
            var point = new System.Numerics.Vector2(position.X, position.Z);
            if (floor == viewFloor)
            {
                score += OccludedLight(house, viewFloor, eye, point) ? 64f : 0f;
            }
            else
            {
                // A light on another floor counts only through a connecting flight, and it is
                // tested for occlusion from that floor's landing point.
                if (nearFlight is null || !nearFlight.Connects(floor))
                {
                    return;
                }
                var landing = nearFlight.Landing(floor, 3.3f);
                score += OccludedLight(house, floor, landing, point) ? 74f : 15f;
            }
        }
        var index = _nextShadows.Count;
        // The scan runs from the tail, so equal scores land after existing ones. With scores
        // [4,9,20], capacity 3 and a new score of 10, the index becomes 2, 20 is dropped and the
        // list becomes [4,9,10].
        while (index > 0 && _nextShadows[index - 1].Item2 > score)
        {
            index--;
        }
        // This happens when the list is full and no entry scores above the new light after the
        // penalties.
        if (index >= capacity)
        {
            return;
        }
        if (_nextShadows.Count == capacity)
        {
            _nextShadows.RemoveAt(capacity - 1);
        }
        _nextShadows.Insert(index, (source, score));
    }
}

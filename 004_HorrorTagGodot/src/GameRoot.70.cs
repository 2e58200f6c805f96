using Godot;
using HorrorTag.Networking;
using System;
using System.Collections.Generic;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Does nothing without party credentials or a selected member. The party view is reloaded
    /// after blocking because blocking can remove the caller from the party, as LeftParty reports.
    /// </summary>
    private async void OnPartyBlockPressed()
    {
        await RunPartyAction("Blocking the party member…", async token =>
        {
            var identity = _partyCredentials;
            var member = SelectedPartyMember();
            if (identity is null || member is null)
            {
                return;
            }
            var blocked = await PartyApi.BlockAsync(identity, member.MemberId, token);
            SetPartyView(await PartyApi.GetCurrentAsync(identity, token));
            _partyFeedback.Text = blocked.LeftParty ? "Member blocked. You left the party." : "Member blocked.";
        });
    }

    /// <summary>
    /// The popup item id is cast straight to PartyReportReason, so item ids in _partyReportReasons
    /// must match the enum values.
    /// </summary>
    private async void OnPartyReasonSelected(long reason)
    {
        await RunPartyAction("Sending the report…", async token =>
        {
            if (_partyCredentials is PartyCredentials identity && SelectedPartyMember() is PartyMember member)
            {
                await PartyApi.SubmitReportAsync(identity, new PartyReport(
                    member.MemberId,
                    (PartyReportReason)reason,
                    "Reported from the party panel."), token);
                _partyFeedback.Text = "Report submitted.";
            }
        });
    }

    private void OnPartyReportPressed()
    {
        _partyReportReasons.PopupCentered();
    }

    /// <summary>
    /// Selection indexes _listedPartyBlocks from the last list load, and the bounds check rejects
    /// out-of-range ids.
    /// </summary>
    private async void OnPartyUnblockSelected(long selection)
    {
        await RunPartyAction("Unblocking the player…", async token =>
        {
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
            // An empty result only shows a message; the popup is not cleared or opened.
            _listedPartyBlocks = await PartyApi.ListBlocksAsync(identity, token);
            if (_listedPartyBlocks.Length == 0)
            {
                _partyFeedback.Text = "Your block list is empty.";
                return;
            }
            _partyBlockedMembers.Clear();
            for (var item = 0; item < _listedPartyBlocks.Length; item++)
            {
                // Item ids are array indices, which OnPartyUnblockSelected relies on.
                _partyBlockedMembers.AddItem(GameFormat("Unblock {0}", DisplayPartyName(_listedPartyBlocks[item].MemberId, _listedPartyBlocks[item].DisplayName)), item);
            }
            _partyBlockedMembers.PopupCentered();
        });
    }

    private Node3D AddDumbwaiter(string name, HorrorTag.Core.PracticalScareFixture location, float height, ref Materials palette)
    {
        var root = new Node3D();
        root.Name = name;
        root.Position = SpatialPosition(location.Position, location.Floor, height);
        // Faces the fixture inward: a positive Inward keeps rotation at zero, and anything else
        // turns it half a turn about Y.
        root.Rotation = Vector3.Up * (location.Inward > 0 ? 0f : Mathf.Pi);
        _houseRoot.AddChild(root);
        return root;
    }

    private void AddDumbwaiterShaft(HorrorTag.Core.PracticalScareFixture location, bool upper, ref Materials palette)
    {
        var bay = AddDumbwaiter(upper ? "DumbwaiterUpper" : "DumbwaiterLower", location, 1.27f, ref palette);
        Box(bay, new Vector3(0, 0.35f, -0.2f), new Vector3(1.12f, 1.8f, 0.11f), palette.shadow);
        Box(bay, new Vector3(0, -0.47f, 0), new Vector3(1.16f, 0.11f, 0.54f), palette.wood);
        Box(bay, new Vector3(0, -0.86f, 0.12f), new Vector3(0.97f, 0.68f, 0.12f), palette.wood);
        Box(bay, new Vector3(0, 0.49f, 0.01f), new Vector3(1.13f, 0.11f, 0.48f), palette.wood);
        Box(bay, new Vector3(0, 0.8f, 0.145f), new Vector3(1.04f, 0.57f, 0.12f), palette.wood);
        foreach (var side in new float[] { -1, 1 })
        {
            Box(bay, new Vector3(side * 0.51f, 0.21f, 0), new Vector3(0.11f, 1.46f, 0.55f), palette.wood);
            Box(bay, new Vector3(side * 0.43f, 0.16f, 0.15f),
                new Vector3(0.018f, 1.25f, 0.018f), palette.polished);
        }
        var hatch = new Node3D();
        hatch.Name = "Hatch";
        bay.AddChild(hatch);
        Box(hatch, new Vector3(0, 0, 0.082f), new Vector3(0.86f, 0.84f, 0.13f), palette.wood);
        for (var slat = -1; slat <= 1; slat++)
        {
            Box(hatch, new Vector3(slat * 0.22f, 0, 0.149f), new Vector3(0.008f, 0.8f, 0.005f), palette.shadow);
        }
        Box(hatch, new Vector3(0, -0.3f, 0.174f), new Vector3(0.19f, 0.045f, 0.055f), palette.iron);
        Box(hatch, new Vector3(0, -0.308f, 0.21f), new Vector3(0.14f, 0.013f, 0.012f), palette.polished);
        var car = new Node3D();
        car.Name = "Carriage";
        car.Position = Vector3.Down * 0.8f;
        bay.AddChild(car);
        // Only the upper shaft's hatch and carriage are kept for later use; the lower carriage is
        // built but hidden.
        if (upper)
        {
            _dumbwaiterGate = hatch;
            _dumbwaiterCarriage = car;
        }
        else
        {
            car.Hide();
        }
        var interior = MakeMaterial(new Color("#635449"), roughness: 0.87f);
        Box(car, new Vector3(0, -0.37f, -0.015f), new Vector3(0.75f, 0.047f, 0.28f), interior);
        Box(car, new Vector3(0, 0.02f, -0.161f), new Vector3(0.75f, 0.78f, 0.032f), palette.wood);
        foreach (var side in new float[] { -1, 1 })
        {
            Box(car, new Vector3(side * 0.37f, 0.02f, -0.015f), new Vector3(0.03f, 0.78f, 0.28f), interior);
        }
        BuildManorDumbwaiterPanel(bay, hatch, car, palette.iron, upper);
    }

    /// <summary>
    /// Action ids 0 and 1 are fixed here and matched in OnPublicAction. Block stays disabled for
    /// players already blocked.
    /// </summary>
    private void OnPublicPeerSelected(long selection)
    {
        if (selection < 0 || selection >= _publicModerationPeers.Length)
        {
            return;
        }
        _publicModerationTarget = _publicModerationPeers[selection];
        _publicModerationActions.Clear();
        _publicModerationActions.AddItem("Report player", 0);
        _publicModerationActions.AddItem(_publicModerationTarget.IsBlocked ? "Already blocked" : "Block player", 1);
        _publicModerationActions.SetItemDisabled(1, _publicModerationTarget.IsBlocked);
        // Opening the next popup is deferred so it happens after the current popup's selection
        // handling finishes.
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
            // A null reason stands for the block action; OnPublicReport passes a reason for
            // reports.
            SubmitPublicMatchModeration(null);
        }
    }

    private void OnPublicReport(long id)
    {
        SubmitPublicMatchModeration((PartyReportReason)id);
    }

    private static Vector3 InlayPoint(float angle, float distance, ref InlayMesh surface)
    {
        // Inlay vertices sit 1 mm above the plain surface (0.043 against 0.042) to keep the two
        // layers from z-fighting.
        return new Vector3(MathF.Cos(angle) * distance, surface.inlay ? 0.043f : 0.042f, MathF.Sin(angle) * distance);
    }

    /// <summary>
    /// Emits two triangles for a quad that can taper from startWidth to endWidth. from and to must
    /// differ, since a zero-length direction cannot be normalized.
    /// </summary>
    private static void AddInlayStrip(ref InlayMesh surface, Vector3 from, Vector3 to, float startWidth, float? endWidth = null)
    {
        var across = (to - from).Normalized().Cross(Vector3.Up) * 0.5f;
        var startOffset = across * startWidth;
        var endOffset = across * (endWidth ?? startWidth);
        AddInlayVertex(from + startOffset, ref surface);
        AddInlayVertex(from - startOffset, ref surface);
        AddInlayVertex(to - endOffset, ref surface);
        AddInlayVertex(from + startOffset, ref surface);
        AddInlayVertex(to - endOffset, ref surface);
        AddInlayVertex(to + endOffset, ref surface);
    }

    private static void AddInlayVertex(Vector3 point, ref InlayMesh surface)
    {
        surface.mesh.SetNormal(Vector3.Up);
        surface.mesh.AddVertex(point);
    }

    internal static HBoxContainer AddSettingsRow(VBoxContainer rows, string title)
    {
        var row = new HBoxContainer();
        rows.AddChild(row);
        var label = new Label { Text = title, CustomMinimumSize = new Vector2(339, 0) };
        label.AddThemeFontSizeOverride("font_size", 15);
        label.AddThemeColorOverride("font_color", new Color("#c4bba4"));
        row.AddChild(label);
        return row;
    }

    internal static StyleBoxFlat MenuRowStyle(Color background, bool selected = false)
    {
        var style = new StyleBoxFlat { BgColor = background };
        style.BorderWidthLeft = selected ? 2 : 0;
        style.BorderColor = new Color("#c9a36c");
        style.ContentMarginLeft = 17;
        style.ContentMarginRight = 12;
        return style;
    }

    private void SendVoicePacket(byte[] packet)
    {
        _onlineClient?.SendVoice(packet);
    }

    private static Node3D AddLegSegment(float x, float y, float length, ref LegRig rig)
    {
        var joint = new Node3D { Position = new Vector3(x, y, 0) };
        rig.gait.AddChild(joint);
        AddPrimitive(joint, new CapsuleMesh { Radius = 0.031f, Height = length, RadialSegments = 10, Rings = 4 },
            Vector3.Down * (length * 0.5f), rig.cloth);
        return joint;
    }

    /// <summary>
    /// Furrows shorter than 0.7 are skipped. Stubble heights range from 0.09 to 0.30 and vary with
    /// x and row, so they come out the same on every build.
    /// </summary>
    private void AddFurrow(float start, float end, float z, int row, ref FieldRows field)
    {
        if (end - start < 0.7f)
        {
            return;
        }
        var furrow = new BoxMesh { Size = new Vector3(end - start, 0.068f, 0.43f) };
        AddPrimitive(_houseRoot, furrow, new Vector3((start + end) / 2, 0.026f, z), field.tilledSoil, null, null, "FieldFurrow");
        for (var x = start + 0.36f; x < end - 0.12f; x += 0.54f)
        {
            var height = 0.09f + Mathf.Abs(Mathf.Sin(x * 8.7f + row * 7.29f)) * 0.21f;
            field.batches.Add("CropStubble", new Vector3(x, height * 0.5f, z + Mathf.Cos(x * 4.1f) * 0.1f),
                new Vector3(0.043f, height, 0.037f), new Color("#615139"), field.weatheredOak, 1.5f);
        }
    }

    internal static float GlyphWidth(char letter)
    {
        return letter switch
        {
            ' ' => 3.5f,
            '\'' or 'I' => 4.9f,
            _ => 7.15f,
        };
    }

    /// <summary>
    /// Builds a quad between the two widths plus small darker triangles that cap each end, reaching
    /// 0.31 of the width past the endpoints.
    /// </summary>
    private static void AddStroke(Vector2 start, Vector2 end, float fromWidth, float toWidth, Color color, ref StrokeMesh stroke)
    {
        var direction = (end - start).Normalized();
        var normal = new Vector2(-direction.Y, direction.X);
        var startLeft = start + normal * fromWidth * 0.5f;
        var startRight = start - normal * fromWidth * 0.5f;
        var endRight = end - normal * toWidth * 0.5f;
        var endLeft = end + normal * toWidth * 0.5f;
        AddStrokeTriangle(startLeft, startRight, endRight, color, ref stroke);
        AddStrokeTriangle(startLeft, endRight, endLeft, color, ref stroke);
        AddStrokeTriangle(startLeft, start - direction * fromWidth * 0.31f, startRight, color.Darkened(0.11f), ref stroke);
        AddStrokeTriangle(endRight, end + direction * toWidth * 0.31f, endLeft, color.Darkened(0.12f), ref stroke);
    }

    private static void AddStrokeTriangle(Vector2 first, Vector2 second, Vector2 third, Color color, ref StrokeMesh stroke)
    {
        AddStrokeVertex(first, color.Darkened(0.08f), ref stroke);
        AddStrokeVertex(second, color, ref stroke);
        AddStrokeVertex(third, color.Darkened(0.04f), ref stroke);
    }

    private static void AddStrokeVertex(Vector2 point, Color color, ref StrokeMesh stroke)
    {
        stroke.mesh.SetColor(color);
        stroke.mesh.SetNormal(Vector3.Back);
        stroke.mesh.AddVertex(new Vector3(point.X, point.Y, 0));
    }

    internal static void AddNamedBox(Node3D parent, Vector3 size, Vector3 position, Material material, string name = null)
    {
        var box = AddPrimitive(parent, new BoxMesh { Size = size }, position, material);
        if (name != null)
        {
            box.Name = name;
        }
    }

    /// <summary>
    /// Instances are grouped by name, mesh and material, so each distinct combination becomes one
    /// batch of transforms. Scale is applied before the optional rotation.
    /// </summary>
    private static void AddStairInstance(ref StairParts stairs, string name, Mesh mesh, Material surface, Vector3 position, Vector3 dimensions, Basis? angle = null)
    {
        var key = (name, mesh, surface);
        if (!stairs.batches.TryGetValue(key, out var transforms))
        {
            stairs.batches[key] = transforms = new List<Transform3D>();
        }
        transforms.Add(new Transform3D((angle ?? Basis.Identity) * Basis.Identity.Scaled(dimensions), position));
    }

    /// <summary>
    /// The box's Z axis is stretched to the span length and aimed along the span. start and end
    /// must differ for LookingAt to work.
    /// </summary>
    private static void AddStairBeam(string name, Material surface, Vector3 start, Vector3 end, float width, float height, ref StairParts stairs)
    {
        var span = end - start;
        AddStairInstance(ref stairs, name, StairBox, surface, (start + end) * 0.5f,
            new Vector3(width, height, span.Length()), Basis.LookingAt(span, Vector3.Up));
    }

    private static void AddSpindle(Vector3 foot, ref StairParts stairs)
    {
        AddStairInstance(ref stairs, "Spindles", stairs.spindle, stairs.framing, foot + Vector3.Up * 0.475f,
            new Vector3(0.072f, 0.83f, 0.072f));
    }

    private static void AddNewel(Vector3 foot, float height, ref StairParts stairs)
    {
        AddStairInstance(ref stairs, "Newels", StairBox, stairs.framing, foot + Vector3.Up * (height * 0.5f),
            new Vector3(0.16f, height, 0.16f));
        AddStairInstance(ref stairs, "NewelMoulding", StairBox, stairs.polish, foot + Vector3.Up * 0.09f,
            new Vector3(0.205f, 0.18f, 0.205f));
        AddStairInstance(ref stairs, "NewelMoulding", StairBox, stairs.polish, foot + Vector3.Up * height,
            new Vector3(0.209f, 0.048f, 0.209f));
        // Finials are added only on grand stairs.
        if (stairs.grand)
        {
            AddStairInstance(ref stairs, "Finials", StairFinial, stairs.polish, foot + Vector3.Up * (height + 0.072f),
                new Vector3(0.134f, 0.13f, 0.134f));
        }
    }

    /// <summary>
    /// Ensures a light is tracked before ranking it; null, freed or queued-for-deletion lights are
    /// ignored. A light seen for the first time keeps its original cull mask and fog energy in its
    /// BudgetLight and starts with its budgeted shadow off, so it only casts shadows after winning
    /// a slot.
    /// </summary>
    private void ConsiderShadowLight(Light3D light, ref ShadowBudget budget)
    {
        if (light is null || !IsInstanceValid(light) || light.IsQueuedForDeletion())
        {
            return;
        }
        if (!_dynamicShadowLights.TryGetValue(light, out var tracked))
        {
            tracked = new BudgetLight(light, light.LightCullMask, light.LightVolumetricFogEnergy);
            _dynamicShadowLights.Add(light, tracked);
            SetBudgetedLight(tracked, false);
        }
        RankShadowLight(tracked, ref budget);
    }

    /// <summary>
    /// Keeps _nextShadows sorted by ascending score (lower is better) and never longer than
    /// budget.capacity. A zero capacity, hidden light or near-zero energy never enters the list.
    /// </summary>
    private void RankShadowLight(BudgetLight source, ref ShadowBudget budget)
    {
        var light = source.Light;
        if (budget.capacity == 0 || !light.IsVisibleInTree() || light.LightEnergy <= 0.01f)
        {
            return;
        }
        var position = light.GlobalPosition;
        var offset = position - budget.viewpoint;
        var distanceSquared = offset.LengthSquared();
        // Lights without distance fade are treated as reaching 22 units, so anything farther than
        // that is skipped by comparing squared lengths.
        var reach = light.DistanceFadeEnabled ? light.DistanceFadeBegin + light.DistanceFadeLength : 22f;
        if (distanceSquared > reach * reach)
        {
            return;
        }
        // Score starts as squared distance, so a light 4 units away scores 16. A light well behind
        // the view direction (dot below -0.6) gets 13 more, pushing it past nearer lights in
        // front.
        var score = distanceSquared + (offset.Dot(budget.forward) < -0.6f ? 13f : 0f);
        // Lights that already hold a shadow get a 5-point bonus so close rivals do not swap slots
        // every pass.
        if (ContainsLight(_activeShadows, light))
        {
            score -= 5f;
        }
        // Early out when the list is full and this light cannot beat the current worst entry; ties
        // keep the existing entry.
        if (_nextShadows.Count == budget.capacity && score >= _nextShadows[_nextShadows.Count - 1].Item2)
        {
            return;
        }
        if (budget.house is not null)
        {
            // Floor index comes from height divided by FloorHeight, clamped at 0 so lights below
            // ground count as the first floor.
            var floor = Math.Max(0, (int)MathF.Floor(position.Y / FloorHeight));
            var point = new System.Numerics.Vector2(position.X, position.Z);
            if (floor == budget.floor)
            {
                // On the viewer's floor only occlusion from the eye matters, adding 64 when
                // blocked.
                score += OccludedLight(budget.house, budget.floor, budget.eye, point) ? 64f : 0f;
            }
            else
            {
                // Lights on another floor are dropped unless a nearby flight connects to that
                // floor. They always pay 15, or 74 when occluded from the landing, so same-floor
                // lights win ties.
                if (budget.nearFlight is null || !budget.nearFlight.Connects(floor))
                {
                    return;
                }
                var landing = budget.nearFlight.Landing(floor, 3.3f);
                score += OccludedLight(budget.house, floor, landing, point) ? 74f : 15f;
            }
        }
        // Walk back from the end to find the insertion point; equal scores land after existing
        // ones.
        var index = _nextShadows.Count;
        while (index > 0 && _nextShadows[index - 1].Item2 > score)
        {
            index--;
        }
        if (index >= budget.capacity)
        {
            return;
        }
        // Drop the current worst entry only when full, so the insert keeps Count at or below
        // capacity.
        if (_nextShadows.Count == budget.capacity)
        {
            _nextShadows.RemoveAt(budget.capacity - 1);
        }
        _nextShadows.Insert(index, (source, score));
    }

    /// <summary>
    /// Walks the whole subtree depth-first and gathers every material that could hold a swappable
    /// texture. An override replaces the mesh surface materials, so those are read only when no
    /// override is set. The overlay is always read.
    /// </summary>
    private static void CollectMaterials(Node node, ref TextureTier tier)
    {
        if (node is GeometryInstance3D geometry)
        {
            CollectMaterial(geometry.MaterialOverlay, ref tier);
            if (geometry.MaterialOverride is { } overridden)
            {
                CollectMaterial(overridden, ref tier);
            }
            else if (geometry is MeshInstance3D { Mesh: { } mesh } meshInstance)
            {
                for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
                {
                    CollectMaterial(meshInstance.GetActiveMaterial(surface), ref tier);
                }
            }
            else if (geometry is MultiMeshInstance3D { Multimesh.Mesh: { } multiMesh })
            {
                for (var surface = 0; surface < multiMesh.GetSurfaceCount(); surface++)
                {
                    CollectMaterial(multiMesh.SurfaceGetMaterial(surface), ref tier);
                }
            }
        }
        foreach (var child in node.GetChildren())
        {
            CollectMaterials(child, ref tier);
        }
    }

    /// <summary>
    /// The tier.materials set makes each material processed once, which also stops a NextPass chain
    /// that loops back from recursing forever.
    /// </summary>
    private static void CollectMaterial(Material material, ref TextureTier tier)
    {
        if (material is null || !tier.materials.Add(material))
        {
            return;
        }
        CollectMaterial(material.NextPass, ref tier);
        if (material is StandardMaterial3D surface)
        {
            QueueTextureSwap(surface.AlbedoTexture, texture => surface.AlbedoTexture = texture, ref tier);
            QueueTextureSwap(surface.NormalTexture, texture => surface.NormalTexture = texture, ref tier);
            QueueTextureSwap(surface.AOTexture, texture => surface.AOTexture = texture, ref tier);
            QueueTextureSwap(surface.RoughnessTexture, texture => surface.RoughnessTexture = texture, ref tier);
            return;
        }
        // Shader materials are scanned by uniform name, and only parameters currently holding a
        // Texture2D are queued.
        if (material is ShaderMaterial authored && authored.Shader is { } shader)
        {
            foreach (var uniform in shader.GetShaderUniformList())
            {
                var key = uniform.AsGodotDictionary()["name"].AsStringName();
                var value = authored.GetShaderParameter(key);
                if (value.VariantType == Variant.Type.Object && value.AsGodotObject() is Texture2D current)
                {
                    QueueTextureSwap(current, texture => authored.SetShaderParameter(key, texture), ref tier);
                }
            }
        }
    }

    /// <summary>
    /// Only textures under the polyhaven root are swapped. Each path is resolved once and cached in
    /// tier.paths, including a null result for textures without a replacement, so
    /// ResourceLoader.Exists is not called again for the same path.
    /// </summary>
    private static void QueueTextureSwap(Texture2D texture, Action<Texture2D> apply, ref TextureTier tier)
    {
        const string root = "res://assets/polyhaven/";
        if (texture is null || !texture.ResourcePath.StartsWith(root, StringComparison.Ordinal))
        {
            return;
        }
        var path = texture.ResourcePath;
        if (!tier.paths.TryGetValue(path, out var replacement))
        {
            var parts = path.Substring(root.Length).Split('/');
            // Accepted layouts are "set/file" and "set/4k/file". For example, "brick/4k/a.png"
            // maps to "brick/a.png" on the low tier, and "brick/a.png" maps to "brick/4k/a.png" on
            // the high tier.
            if (parts.Length == 2 || (parts.Length == 3 && parts[1] == "4k"))
            {
                replacement = $"{root}{parts[0]}/{(tier.high ? "4k/" : "")}{parts[parts.Length - 1]}";
                // A replacement equal to the current path, or one that does not exist as a
                // Texture2D, is cached as no swap.
                if (replacement == path || !ResourceLoader.Exists(replacement, "Texture2D"))
                {
                    replacement = null;
                }
            }
            tier.paths.Add(path, replacement);
        }
        if (replacement != null)
        {
            // Bindings are applied later, so textures are only collected here and not loaded.
            tier.bindings.Add((replacement, apply));
        }
    }

    private sealed partial record GarmentPanel(string Name, Vector3 Shoulder, Vector3 Hem, float TopWidth, float HemWidth, float Fold, float Fray);
}

/*
 * Builds the staircase scenery, keeps the number of shadow-casting lights under a quality-based
 * limit, swaps texture resolution tiers, and supplies per-style colours and gallery dressing.
 * Stair pieces are first collected as transforms keyed by name, mesh and material, then emitted as
 * one MultiMeshInstance3D per key, while rails and posts are added as individual nodes. The light
 * budget relies on RegisterDetailLight having captured each light's mask and fog energy, and on
 * UpdateLightingBudget running repeatedly; each run rebuilds a candidate list and swaps it with
 * the active list. The texture swap runs as a single async loop guarded by a revision counter and
 * the current house root, so repeated requests collapse into one newest pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HorrorTag.Core;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private void AddStaircaseVisual(Node3D parent, StaircaseState stair, Texture2D wood)
    {
        var size = stair.CutoutHalfExtents;
        // A rotated stair swaps the roles of the cutout's half extents. With extents (1.2, 2.6),
        // an unrotated stair has a well 1.2 half-wide whose edge starts 2.6 along the run; a
        // rotated one gets 2.6 and 1.2.
        var horizontalWellHalf = stair.IsRotated ? size.Y : size.X;
        var wellStartZ = stair.IsRotated ? size.X : size.Y;
        var lowerLandingZ = 2.2f;
        // Twenty-one equal rises span FloorHeight, so tread i tops out at (i + 1) × treadTime and
        // the last tread lands exactly on the upper floor.
        const float treadTime = FloorHeight / 21f;
        // 21 × 0.20952381 ≈ 4.4, twice lowerLandingZ, so the flight runs from z = +2.2 down to z =
        // −2.2 in stair space.
        const float treadRun = 0.20952381f;
        const float stairWidth = 1.645f;
        // stairWidth is used as a half-width (treads are stairWidth × 2 wide), so spindles and
        // flight rails sit 0.15 inside each edge.
        const float spindleInset = stairWidth - 0.15f;
        // Both values are used only as Y heights: the sloped rail's top and bottom ends,
        // interpolated per tread below.
        var upperRailX = 5.1099997f - treadTime * 0.55f;
        var lowerRailX = 0.91f + treadTime * 0.38f;
        // The flight leaving floor 0 gets the warmer palette, the inlay and turned spindles; every
        // other flight uses the greyer palette and plain box spindles.
        var grand = stair.LowerFloor == 0;

        // Landing-top simulator Z runs up-stair. Keep the drawn run identical.
        var runToWorld = stair.ToWorld(System.Numerics.Vector2.UnitX) - stair.Position;
        var stairNode = new Node3D
        {
            Name = $"Stair{stair.Id}",
            Position = SpatialPosition(stair.Position, stair.LowerFloor),
            Rotation = Vector3.Up * Mathf.Atan2(-runToWorld.Y, runToWorld.X)
        };
        parent.AddChild(stairNode);
        var treadMaterial = StairTimber(grand ? "#7c5035" : "#63574a", wood);
        var riserMaterial = StairTimber(grand ? "#482d20" : "#484233", wood);
        var framingMaterial = StairTimber(grand ? "#432a1e" : "#3a342a", wood);
        var polishedMaterial = StairTimber(grand ? "#5d3a26" : "#564839", wood);
        var nosingMaterial = StairTimber(grand ? "#937454" : "#84755e", wood);
        var handRailMaterial = MakeMaterial(new Color(grand ? "#72523a" : "#665a4a"), 0f, wood, 1f, 0.38f, 0f);
        var inlayMaterial = MakeMaterial(new Color("#66553a"), 0f, null, 1f, 0.61f, 0.58f);
        // The turned spindle is built once and cached in _turnedStairSpindle for every later grand
        // stair. The cast gives both branches of the conditional a common Mesh type.
        var spindleMesh = grand ? (_turnedStairSpindle ??= BuildTurnedStairSpindle()) : (Mesh)StairBox;
        // Pieces that share a name but differ in mesh or material fall into separate batches. Each
        // key becomes its own MultiMeshInstance3D after all pieces are recorded.
        var batches = new Dictionary<(string, Mesh, Material), List<Transform3D>>();
        // Records a piece instead of creating a node. Scaling comes first, then the optional
        // rotation is applied to the stretched basis. For example, a nosing stretched along Y and
        // turned 90° about Forward ends up lying across the stair.
        void Tread(string name, Mesh mesh, Material material, Vector3 pos,
            Vector3 scale, Basis? rot = null)
        {
            var xform = Transform3D.Identity.Scaled(scale);
            xform.Origin = pos;
            if (rot.HasValue) xform.Basis = rot.Value * xform.Basis;
            var key = (name, mesh, material);
            if (!batches.TryGetValue(key, out var xforms))
            {
                xforms = new List<Transform3D>();
                batches[key] = xforms;
            }
            xforms.Add(xform);
        }
        const int treadCount = 21; // 21 exact upper footings
        for (var i = 0; i < treadCount; i++)
        {
            // Front edge of tread i. Tread 0 starts at 2.2 and tread 20 at about −1.99, so its
            // back edge reaches −2.2.
            var z = lowerLandingZ - i * treadRun;
            var topAge = (i + 1) * treadTime; // every footing is carried to the upper floor
            // Each tread's centre sits half its 0.058 thickness below its top and half a run
            // behind its front edge. The extra 0.014 of depth overlaps neighbouring treads so no
            // gaps show.
            Tread("Treads", StairBox, treadMaterial,
                new Vector3(0, topAge - 0.029f, z - treadRun * 0.5f),
                new Vector3(stairWidth * 2f, 0.058f, treadRun + 0.014f));
            // A riser fills exactly one rise, from the previous tread's top to this one's, just
            // behind the front edge.
            Tread("Risers", StairBox, riserMaterial,
                new Vector3(0, topAge - treadTime * 0.5f, z - 0.016f),
                new Vector3(stairWidth * 1.96f, treadTime, 0.042f));
            Tread("Nosings", StairRound, nosingMaterial,
                new Vector3(0, topAge - 0.026f, z + 0.006f),
                new Vector3(0.052f, stairWidth * 2f + 0.036f, 0.052f),
                new Basis(Vector3.Forward, Mathf.Pi * 0.5f));
            const float balusterSetback = 0.55f;
            var balusterZ = z - treadRun * balusterSetback;
            // The rail height is sampled at the same fraction along the flight as the baluster's
            // setback. For i = 0, 0.55 / 21 ≈ 0.026 of the way from the lower to the upper height,
            // so each spindle reaches 0.015 below the sloped rail.
            var railHeight = Mathf.Lerp(lowerRailX, upperRailX, (i + 0.55f) / treadCount);
            var height = railHeight - topAge - 0.015f;
            foreach (var side in new[] { -1f, 1f })
                Tread("Spindles", spindleMesh, framingMaterial,
                    new Vector3(side * spindleInset, topAge + height * 0.5f, balusterZ),
                    new Vector3(0.072f, height, 0.072f));
        }

        // The sill spans from the flight's top at z = −2.2 back to the well edge at −wellStartZ.
        // It is centred between them, and its depth is positive only while wellStartZ exceeds 2.2.
        Tread("UpperLandingSill", StairBox, treadMaterial,
            new Vector3(0f, 4.1679997f, -(lowerLandingZ + wellStartZ) * 0.5f),
            new Vector3(horizontalWellHalf * 2f + 0.004f, 0.064f, wellStartZ - lowerLandingZ + 0.014f));
        Tread("WornLandingLip", StairRound, nosingMaterial,
            new Vector3(0f, 4.1819997f, -wellStartZ + 0.012f),
            new Vector3(0.034f, stairWidth * 1.8f, 0.039f),
            new Basis(Vector3.Forward, Mathf.Pi * 0.5f));
        // Only grand stairs get the inlay strip along the landing lip.
        if (grand)
            Tread("LandingInlay", StairBox, inlayMaterial,
                new Vector3(0f, 4.2025f, -wellStartZ + 0.026f),
                new Vector3(stairWidth * 1.82f, 0.005f, 0.023f));
        // Rails are individual nodes because each has its own length. The basis takes world Right
        // and Up as its X and Y columns and the segment direction as Z, so a sloped rail keeps
        // vertical end faces instead of being rolled.
        void Rail(string name, Material material, Vector3 a, Vector3 b, float width, float thickness)
        {
            var to = b - a;
            var beam = new BoxMesh { Size = new Vector3(width, thickness, to.Length()) };
            var rail = new MeshInstance3D
            {
                Name = name,
                Mesh = beam,
                MaterialOverride = material,
                Position = (a + b) * 0.5f,
                Basis = new Basis(Vector3.Right, Vector3.Up, to.Normalized())
            };
            stairNode.AddChild(rail);
        }
        // The cylinder is centred at height + 0.02 with length height + 0.07. For height 1.0 it
        // spans y 0.485 to 1.555 above pos, and the finial sits at 1.11.
        void Post(Vector3 pos, float height)
        {
            var post = new MeshInstance3D
            {
                Mesh = new CylinderMesh
                    { TopRadius = 0.055f, BottomRadius = 0.073f, Height = height + 0.07f },
                MaterialOverride = polishedMaterial,
                Position = pos + Vector3.Up * (height + 0.02f)
            };
            stairNode.AddChild(post);
            // The finial is a duplicate, so changing its radius and segments leaves the shared
            // StairRound untouched. Properties are set by name because the value is typed only as
            // Mesh.
            var finial = (Mesh)StairRound.Duplicate();
            finial.Set("radius", 0.095f);
            finial.Set("height", 0.15f);
            finial.Set("radial_segments", 12);
            finial.Set("rings", 2);
            Tread("Newels", finial, framingMaterial, pos + Vector3.Up * (height + 0.11f),
                Vector3.One);
        }
        // For each side, this adds the sloped flight rails with newels at both ends. It then adds
        // the balustrade along the well's side edge at upper-floor height, from +wellStartZ to
        // −wellStartZ, with 24 intermediate balusters (1/25 to 24/25 of the way).
        foreach (var side in new[] { -1f, 1f })
        {
            var x = side * spindleInset;
            var bottom = new Vector3(x, lowerRailX, lowerLandingZ);
            var top = new Vector3(x, upperRailX, -lowerLandingZ);
            Rail("FlightRail", polishedMaterial, bottom, top, 0.132f, 0.092f);
            Rail("HandWornRail", handRailMaterial, bottom.Lerp(top, 0.07f) + Vector3.Up * 0.046f,
                bottom.Lerp(top, 0.94f) + Vector3.Up * 0.046f, 0.079f, 0.005f);
            Rail("RailMoulding", framingMaterial, bottom - Vector3.Up * 0.051f,
                top - Vector3.Up * 0.051f, 0.091f, 0.033f);
            Rail("Stringer", framingMaterial, bottom - Vector3.Up * 1.02f,
                top - Vector3.Up * 1.02f, 0.184f, 0.345f);
            Rail("StringerCap", polishedMaterial, bottom - Vector3.Up * 0.856f,
                top - Vector3.Up * 0.856f, 0.191f, 0.026f);
            // The bottom newel stands at floor level just past the first tread. The top newel
            // stands on the upper floor just past the last one.
            Post(new Vector3(x, 0, lowerLandingZ + 0.06f), 1.0f);
            Post(new Vector3(x, FloorHeight, -lowerLandingZ - 0.02f), 0.95000005f);

            var wellSide = side * (horizontalWellHalf + 0.035f);
            var upperFront = new Vector3(wellSide, FloorHeight, wellStartZ + 0.035f);
            var upperBack = new Vector3(wellSide, FloorHeight, -wellStartZ - 0.035f);
            Rail("WellRail", polishedMaterial, upperFront + Vector3.Up * 0.91f,
                upperBack + Vector3.Up * 0.91f, 0.13f, 0.096f);
            Rail("WellSill", framingMaterial, upperFront + Vector3.Up * 0.031f,
                upperBack + Vector3.Up * 0.031f, 0.21f, 0.062f);
            Rail("WellFascia", framingMaterial, upperFront - Vector3.Up * 0.39f,
                upperBack - Vector3.Up * 0.39f, 0.105f, 0.77f);
            Post(upperFront, 0.95000005f);
            Post(upperBack, 0.95000005f);
            for (var i = 1; i < 25; i++)
                Post(upperFront.Lerp(upperBack, i / 25f), 0.78f);
        }
        // The cross rail runs along the +wellStartZ edge only. Its ends match the side
        // balustrades' front corners, where newels already stand, so the loop below adds only the
        // 16 interior balusters.
        var lowerFront = new Vector3(-horizontalWellHalf - 0.035f, FloorHeight, wellStartZ + 0.035f);
        var lowerBack = new Vector3(horizontalWellHalf + 0.035f, FloorHeight, wellStartZ + 0.035f);
        Rail("WellRail", polishedMaterial, lowerFront + Vector3.Up * 0.91f,
            lowerBack + Vector3.Up * 0.91f, 0.13f, 0.096f);
        Rail("WellSill", framingMaterial, lowerFront + Vector3.Up * 0.031f,
            lowerBack + Vector3.Up * 0.031f, 0.21f, 0.062f);
        Rail("WellFascia", framingMaterial, lowerFront - Vector3.Up * 0.39f,
            lowerBack - Vector3.Up * 0.39f, 0.105f, 0.77f);
        for (var i = 1; i < 17; i++)
            Post(lowerFront.Lerp(lowerBack, i / 17f), 0.78f);

        // One mesh is one draw call per unique beam/material pair. Authored positions
        // and orientations are retained; only their submission representation changes.
        foreach (var ((name, mesh, material), xforms) in batches)
        {
            // The fixed AABB covers x −2.05..2.05, y −0.3..5.5 and z −2.85..2.85 in stair space.
            // It is used for culling instead of bounds computed from the instances.
            var multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = mesh,
                InstanceCount = xforms.Count,
                CustomAabb = new Aabb(new Vector3(-2.05f, -0.3f, -2.85f), new Vector3(4.1f, 5.8f, 5.7f))
            };
            // Instance order follows insertion order, so instance i is the i-th Tread call for
            // this key.
            for (var i = 0; i < xforms.Count; i++)
                multimesh.SetInstanceTransform(i, xforms[i]);
            stairNode.AddChild(new MultiMeshInstance3D
            {
                Name = name,
                Multimesh = multimesh,
                MaterialOverride = material
            });
        }
    }

    /// <summary>
    /// Every stair timber shares these surface parameters and the wood texture; only the colour
    /// differs between the five timber roles.
    /// </summary>
    private static StandardMaterial3D StairTimber(string color, Texture2D wood)
    {
        var material = MakeMaterial(new Color(color), 0f, wood, 0.8f, 0.79f, 0f);
        ConfigureWorldAlignedBoxTexture(material, 0.8f);
        return material;
    }

    /// <summary>
    /// Builds a lathe mesh: each profile point is (height, radius), spanning heights −0.5..0.5 with
    /// radii up to 0.49. The result roughly fills a unit box, so it takes the same instance scale
    /// as the box spindle.
    /// </summary>
    private static ArrayMesh BuildTurnedStairSpindle()
    {
        var profile = new[]
        {
            new Vector2(-0.50f, 0.49f), new Vector2(-0.38f, 0.49f),
            new Vector2(-0.34f, 0.31f), new Vector2(-0.26f, 0.28f),
            new Vector2(-0.21f, 0.42f), new Vector2(-0.11f, 0.48f),
            new Vector2( 0.03f, 0.36f), new Vector2( 0.25f, 0.26f),
            new Vector2( 0.31f, 0.40f), new Vector2( 0.35f, 0.44f),
            new Vector2( 0.38f, 0.46f), new Vector2( 0.50f, 0.46f)
        };
        const int sectors = 12;
        var surface = new SurfaceTool();
        surface.Begin(Mesh.PrimitiveType.Triangles);
        // Each profile point yields a ring of 13 vertices, with sector 12 repeating sector 0's
        // position to close the seam. The 12 rings give 156 vertices.
        foreach (var point in profile)
        for (var sector = 0; sector <= sectors; sector++)
        {
            var angle = Mathf.Tau * sector / sectors;
            surface.AddVertex(new Vector3(Mathf.Sin(angle) * point.Y, point.X,
                Mathf.Cos(angle) * point.Y));
        }
        // Each quad between ring r and ring r + 1 becomes two triangles. For ring 0, sector 0: a =
        // 0, b = 13, giving (0, 13, 1) and (1, 13, 14). The ends are left open without caps.
        for (var ring = 0; ring < profile.Length - 1; ring++)
        for (var sector = 0; sector < sectors; sector++)
        {
            var a = ring * (sectors + 1) + sector;
            var b = a + sectors + 1;
            surface.AddIndex(a); surface.AddIndex(b); surface.AddIndex(a + 1);
            surface.AddIndex(a + 1); surface.AddIndex(b); surface.AddIndex(b + 1);
        }
        surface.GenerateNormals();
        return surface.Commit();
    }

    private void RegisterDetailLight(Light3D light)
    {
        // The authored cull mask and fog energy are captured before the light is switched off, so
        // enabling it later can restore them. A registered light stays dark until the budget
        // selects it.
        var budget = new BudgetLight(light, light.LightCullMask, light.LightVolumetricFogEnergy);
        _detailLights.Add(budget);
        SetBudgetedLight(budget, false);
    }

    /// <summary>
    /// Re-enables tracked dynamic shadow lights that still exist, then forgets all budget state.
    /// Setting _nextLightBudgetAt to 0 and clearing the camera forces the next update to run in
    /// full.
    /// </summary>
    private void ResetLightingBudget()
    {
        foreach (var light in _dynamicShadowLights.Values)
            if (GodotObject.IsInstanceValid(light.Light)) SetBudgetedLight(light, true);
        _detailLights.Clear();
        _dynamicShadowLights.Clear();
        _activeShadows.Clear();
        _nextShadows.Clear();
        _budgetCamera = null;
        _nextLightBudgetAt = 0;
        _visibleShadowCount = 0;
    }

    /// <summary>
    /// A zero cull mask stops the light affecting any layer, so disabling a light removes its
    /// contribution, fog and shadow together.
    /// </summary>
    private static void SetBudgetedLight(BudgetLight source, bool active)
    {
        source.Light.LightCullMask = active ? source.Mask : 0u;
        source.Light.LightVolumetricFogEnergy = active ? source.FogEnergy : 0f;
        source.Light.ShadowEnabled = active;
    }

    private void UpdateLightingBudget()
    {
        // Without a 3D camera nothing is evaluated, and the current active set stays as it was.
        var camera = GetViewport().GetCamera3D();
        if (camera == null) return;

        var now = Time.GetTicksMsec();
        var viewpoint = camera.GlobalPosition;
        // Sampling at 100 ms avoids proximity searches on every render frame
        // while still following the player immediately after floor or room changes.
        if (now < _nextLightBudgetAt && ReferenceEquals(_budgetCamera, camera) &&
            viewpoint.DistanceSquaredTo(_budgetViewpoint) < 0.64f) return;
        // A run is skipped only when all three hold: the deadline has not passed, the camera is
        // the same one, and the viewpoint moved less than 0.8 (0.64 is 0.8 squared).
        _nextLightBudgetAt = now + 100;
        _budgetCamera = camera;
        _budgetViewpoint = viewpoint;

        // Total shadow-casting lights allowed for the quality setting; Medium and any other value
        // get 5.
        var sceneLimit = EffectiveShadowQuality switch
        {
            ShadowQuality.Low => 3,
            ShadowQuality.High => 8,
            _ => 5
        };
        // The player-held and intro lights count against the limit first. On High with two of them
        // casting visible shadows, 6 slots remain; the limit never goes below zero.
        var permanent = CountVisibleShadow(_flashlight) +
            CountVisibleShadow(_nightVisionLight) + CountVisibleShadow(_ritualIntroLight);
        var capacity = Math.Max(0, sceneLimit - permanent);
        var house = _simulation?.State.House;
        // Floor index from camera height, clamped so positions below zero count as floor 0. At y =
        // 1.5 × FloorHeight it is 1.
        var floor = Math.Max(0, (int)Mathf.Floor(viewpoint.Y / FloorHeight));
        var eye = new System.Numerics.Vector2(viewpoint.X, viewpoint.Z);
        var nearFlight = FindViewStair(house, floor, eye);
        var viewRotation = camera.GlobalBasis;
        var viewForward = -viewRotation.Z;

        // _nextShadows is reused as the scratch candidate list to avoid allocating each run;
        // AddBudgetedLight receives capacity and fills it.
        var candidates = _nextShadows;
        candidates.Clear();
        foreach (var light in _detailLights) AddBudgetedLight(light, capacity, floor, eye, viewForward, viewpoint, house, nearFlight);

        // Dead or queued-for-deletion lights are collected first and removed afterwards, because a
        // Dictionary cannot be modified while it is enumerated.
        var retired = _retiredShadowLights;
        retired.Clear();
        foreach (var (light, _) in _dynamicShadowLights)
        {
            if (!GodotObject.IsInstanceValid(light) || light.IsQueuedForDeletion())
                retired.Add(light);
        }
        foreach (var light in retired) _dynamicShadowLights.Remove(light);
        foreach (var flare in _flareNodes)
            if (flare != null) AddBudgetedLight(flare.Light, capacity, floor, eye, viewForward, viewpoint, house, nearFlight);
        foreach (var rig in _hunterAnimationRigs.Values)
            AddBudgetedLight(rig.LanternGlow, capacity, floor, eye, viewForward, viewpoint, house, nearFlight);

        var activeShadows = _activeShadows;
        // Lights active last run but no longer chosen are switched off, provided they still exist.
        foreach (var entry in activeShadows)
        {
            var source = entry.Source;
            if (GodotObject.IsInstanceValid(source.Light) &&
                !ContainsLight(candidates, source.Light))
                SetBudgetedLight(source, false);
        }
        // Only newly chosen lights are switched on; lights chosen in both runs are left as they
        // are.
        foreach (var entry in candidates)
        {
            var source = entry.Source;
            if (!ContainsLight(activeShadows, source.Light))
                SetBudgetedLight(source, true);
        }
        // The lists swap roles: the old active list becomes next run's scratch list and is cleared
        // at its start.
        _nextShadows = activeShadows;
        _activeShadows = candidates;
        _visibleShadowCount = permanent + _activeShadows.Count;
    }

    private static int CountVisibleShadow(Light3D? light)
    {
        // A light counts only when it exists, has shadows on, is visible in the tree and has
        // energy above 0.01.
        return light != null && light.ShadowEnabled && light.IsVisibleInTree() &&
            light.LightEnergy > 0.01f ? 1 : 0;
    }

    private static bool ContainsLight(List<(BudgetLight Source, float Score)> entries, Light3D light)
    {
        // Matches by reference identity of the Light3D, not by its budget wrapper.
        foreach (var entry in entries)
            if (ReferenceEquals(entry.Source.Light, light)) return true;
        return false;
    }

    // A flight can change level across its floor footprint. Choose only the one
    // containing the player, rather than applying old staircase geometry by height.
    private static StaircaseState FindViewStair(HouseState house, int floor, System.Numerics.Vector2 eye)
    {
        // The first staircase that connects the floor and contains the eye wins, in dictionary
        // order. The box is ±2.35 across and ±4 along the stair's local axes.
        if (house == null) return null;
        foreach (var stair in house.Staircases.Values)
        {
            if (!stair.Connects(floor)) continue;
            var local = stair.ToLocal(eye);
            if (MathF.Abs(local.X) < 2.35f && MathF.Abs(local.Y) < 4f)
                return stair;
        }
        return null;
    }

    private static bool OccludedLight(HouseState house, int floor, System.Numerics.Vector2 eye,
        System.Numerics.Vector2 source)
    {
        // Reuses the sound-propagation path between the eye and the light on the same floor. Any
        // wall crossing or any closed door on it counts as occlusion.
        var path = AcousticRules.Propagation(house, floor, eye,
            floor, source, 22f);
        return path.CrossesWall || path.ClosedDoorCount > 0;
    }

    // Queue every imported-texture load before awaiting any completion. A load which is
    // already cached completes synchronously; one which is genuinely pending is retained
    // for a later frame instead of blocking the main thread while its worker finishes.
    private async void SwapMansionMaterialTier()
    {
        // The revision is bumped before the running check. A call made while a swap is in progress
        // only increments it, and the running loop notices the mismatch and repeats. Two quick
        // calls thus give revision 2, while the pass started at 1 runs once more.
        _materialSwapRevision++;
        if (_materialSwapRunning || _houseRoot == null) return;
        _materialSwapRunning = true;

        try
        {
            int revision;
            do
            {
                // If the house root was replaced during this pass, the revision is bumped after
                // it, which forces another pass that scans the new root.
                revision = _materialSwapRevision;
                var root = _houseRoot;
                var bindings = FindMansionTextureBindings(root);
                var textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
                var pending = new List<string>();
                // Several bindings may share one replacement path; each path is requested only
                // once.
                foreach (var path in bindings.Select(binding => binding.Texture).Distinct(StringComparer.Ordinal))
                {
                    if (ResourceLoader.HasCached(path))
                    {
                        textures[path] = ResourceLoader.Load<Texture2D>(
                            path, cacheMode: ResourceLoader.CacheMode.Reuse);
                        continue;
                    }

                    // A request that fails to start is neither pending nor present in textures, so
                    // its bindings are skipped.
                    var status = ResourceLoader.LoadThreadedRequest(path, "Texture2D");
                    if (status == Error.Ok)
                        pending.Add(path);
                    // A failed request leaves the mesh's original bound texture in place.
                }

                while (IsInsideTree() && pending.Count > 0)
                {
                    // The list is walked backwards so RemoveAt does not skip the next entry. A
                    // load that finished but failed, or did not yield a Texture2D, is dropped
                    // without an entry.
                    for (var i = pending.Count - 1; i >= 0; i--)
                    {
                        var path = pending[i];
                        var loadStatus = ResourceLoader.LoadThreadedGetStatus(path);
                        if (loadStatus == ResourceLoader.ThreadLoadStatus.InProgress) continue;
                        if (loadStatus == ResourceLoader.ThreadLoadStatus.Loaded &&
                            ResourceLoader.LoadThreadedGet(path) is Texture2D texture)
                            textures[path] = texture;
                        pending.RemoveAt(i);
                    }
                    // Waits one process frame between polls. The loop ends early if the node
                    // leaves the tree.
                    if (pending.Count > 0)
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }

                // Each checkpoint proves that this swap has not been interrupted
                // by a rebuild or invalidated by teardown.
                if (revision == _materialSwapRevision && ReferenceEquals(root, _houseRoot) && IsInsideTree())
                    foreach (var (path, assign) in bindings)
                        // Do not discard a previously bound texture merely because its
                        // replacement failed; failure toward the original is harmless.
                        if (textures.TryGetValue(path, out var texture))
                            assign(texture);
                // Apply only the newest preference. A later click cannot be raced by
                // an earlier pending texture load.
                if (!ReferenceEquals(root, _houseRoot) && revision == _materialSwapRevision)
                    _materialSwapRevision++;
            } while (revision != _materialSwapRevision && IsInsideTree());
        }
        finally
        {
            // Clearing the flag in finally lets later calls start a new swap even if a pass
            // throws.
            _materialSwapRunning = false;
        }
    }

    private List<(string Texture, Action<Texture2D> Assign)> FindMansionTextureBindings(Node3D root)
    {
        // The tier is read once per scan, so every binding in one pass targets the same tier.
        var high = UseHighResolutionMaterials;
        // The shared material set means a material used by many meshes yields its bindings only
        // once per scan.
        var materials = new HashSet<Material>();
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        var bindings = new List<(string Texture, Action<Texture2D> Assign)>();
        Scan(root);
        // The preview landing is scanned too, so it follows the same tier as the house.
        if (_displayPreviewLanding != null) Scan(_displayPreviewLanding);
        return bindings;

        void Scan(Node node)
        {
            if (node is MeshInstance3D meshInstance)
            {
                // Both the override and each surface's own material are scanned.
                ScanMaterial(meshInstance.MaterialOverride);
                if (meshInstance.Mesh != null)
                    for (var surface = 0; surface < meshInstance.Mesh.GetSurfaceCount(); surface++)
                        ScanMaterial(meshInstance.Mesh.SurfaceGetMaterial(surface));
            }
            foreach (var child in node.GetChildren()) Scan(child);
        }

        void ScanMaterial(Material material)
        {
            // Each material is scanned only once, which also stops a NextPass chain that loops
            // back from recursing forever.
            if (material is null || !materials.Add(material)) return;
            // The NextPass chain is scanned before this material's own slots.
            ScanMaterial(material.NextPass);
            if (material is StandardMaterial3D surface)
            {
                // Each closure captures the material, so applying the binding writes straight into
                // the shared material every mesh uses.
                Queue(surface.AlbedoTexture, texture => surface.AlbedoTexture = texture);
                Queue(surface.NormalTexture, texture => surface.NormalTexture = texture);
                Queue(surface.AOTexture, texture => surface.AOTexture = texture);
                Queue(surface.RoughnessTexture, texture => surface.RoughnessTexture = texture);
                return;
            }
            if (material is ShaderMaterial authored && authored.Shader is { } shader)
            {
                // Every shader uniform whose current value is a Texture2D becomes a binding; other
                // uniform types are ignored.
                foreach (var uniform in shader.GetShaderUniformList())
                {
                    var key = uniform.AsGodotDictionary()["name"].AsStringName();
                    var value = authored.GetShaderParameter(key);
                    if (value.VariantType == Variant.Type.Object && value.AsGodotObject() is Texture2D current)
                        Queue(current, texture => authored.SetShaderParameter(key, texture));
                }
            }
        }

        // Only textures under the polyhaven root are swapped. Each path is resolved once and cached
        // in paths, including a null result for textures without a replacement.
        void Queue(Texture2D texture, Action<Texture2D> assign)
        {
            const string polyhaven = "res://assets/polyhaven/";
            if (texture is null || !texture.ResourcePath.StartsWith(polyhaven, StringComparison.Ordinal)) return;
            var path = texture.ResourcePath;
            if (!paths.TryGetValue(path, out var replacement))
            {
                var parts = path.Substring(polyhaven.Length).Split('/');
                // "set/file" and "set/4k/file" are accepted: "brick/4k/a.png" maps to "brick/a.png"
                // on the low tier, and "brick/a.png" to "brick/4k/a.png" on the high tier.
                if (parts.Length == 2 || (parts.Length == 3 && parts[1] == "4k"))
                {
                    replacement = $"{polyhaven}{parts[0]}/{(high ? "4k/" : "")}{parts[parts.Length - 1]}";
                    // A replacement equal to the current path means the texture is already on the
                    // requested tier. A replacement file that does not exist keeps the original.
                    // Both cases are cached as null.
                    if (replacement == path || !ResourceLoader.Exists(replacement, "Texture2D")) replacement = null;
                }
                paths.Add(path, replacement);
            }
            // Each use gets its own binding even when several uses share the same replacement
            // path.
            if (replacement != null) bindings.Add((replacement, assign));
        }
    }

    private static MansionTheme ThemeFor(HouseStyle style)
    {
        // Each call builds a new theme. Styles not listed fall to the last arm.
        return style switch
        {
            // White ceilings and walls plus teal and sage colour-coding.
            HouseStyle.Asylum => new MansionTheme(
                "damaged_plaster", "damaged_plaster", new Color("#9eb9ad"),
                new Color("#b5c4b0"), new Color("#878f8c"), new Color("#526e63"),
                new Color("#9da89f"), new Color("#c6eee0"), new Color("#9aaaD2"),
                new Color("#658774")),
            HouseStyle.HuntingLodge => new MansionTheme(
                "wood_floor_worn", "wood_floor_worn", new Color("#b08b66"),
                new Color("#ae9170"), new Color("#655747"), new Color("#3e2a20"),
                new Color("#856347"), new Color("#ffd191"), new Color("#86a3c6"),
                new Color("#683d32")),
            HouseStyle.Victorian => new MansionTheme(
                "damaged_plaster", "wood_floor_worn", new Color("#d0bb97"),
                new Color("#baaa8e"), new Color("#928676"), new Color("#63755e"),
                new Color("#aca890"), new Color("#edcba4"), new Color("#809eaa"),
                new Color("#736d57")),
            HouseStyle.FloodedEstate => new MansionTheme(
                "decrepit_wallpaper", "wood_floor_worn", new Color("#a0a89b"),
                new Color("#92917d"), new Color("#74776e"), new Color("#454844"),
                new Color("#656b61"), new Color("#e8bc9b"), new Color("#80a9bd"),
                new Color("#594343")),
            HouseStyle.Observatory => new MansionTheme(
                "damaged_plaster", "wood_floor_worn", new Color("#838a83"),
                new Color("#9a886e"), new Color("#666f73"), new Color("#314044"),
                new Color("#655c51"), new Color("#e3ab72"), new Color("#9cbce8"),
                new Color("#343e49")),
            HouseStyle.Outbuildings => new MansionTheme(
                "damaged_plaster", "damaged_plaster", new Color("#777e76"),
                new Color("#857f75"), new Color("#545f62"), new Color("#2e3e38"),
                new Color("#68716b"), new Color("#f1cd8c"), new Color("#8499aa"),
                new Color("#4c5149")),
            HouseStyle.RailDepot => new MansionTheme(
                "wood_floor_worn", "wood_floor_worn", new Color("#8b8270"),
                new Color("#827563"), new Color("#4f4840"), new Color("#544734"),
                new Color("#665746"), new Color("#e8bd90"), new Color("#879da2"),
                new Color("#5c5242")),
            _ => new MansionTheme(
                "decrepit_wallpaper", "wood_floor_worn", new Color("#c5bea9"),
                new Color("#c8b9a2"), new Color("#8b8982"), new Color("#594b3b"),
                new Color("#7d7564"), new Color("#f8d5ae"), new Color("#819ebf"),
                new Color("#6b4740"))
        };
    }

    private ShaderMaterial WardTileFloor(Texture2D plaster, Color tint)
    {
        // The material is cached after the first call, so later calls return it unchanged and
        // ignore their plaster and tint arguments.
        if (_wardTileFloor != null) return _wardTileFloor;
        // Tiles are laid in world XZ at three per unit, so they line up across meshes regardless
        // of UVs. Grout darkens cell edges past about 0.46 of the half-cell, each tile gets a
        // pseudo-random tone from its integer cell, and the wear texture is also sampled in world
        // space.
        var shader = new Shader
        {
            Code = """
shader_type spatial;
uniform sampler2D wear : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
uniform vec4 surface : source_color;
varying vec3 world;
void vertex() {
    world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}
void fragment() {
    vec2 cell = world.xz * 3.0;
    vec2 edge = abs(fract(cell) - 0.5);
    float grout = smoothstep(0.463, 0.493, max(edge.x, edge.y));
    vec2 tile = floor(cell);
    float tone = fract(sin(dot(tile, vec2(127.1, 311.7))) * 43758.5453);
    vec3 stone = texture(wear, world.xz * 0.31).rgb;
    ALBEDO = mix(surface.rgb * (stone * 0.58 + 0.36) * (0.85 + tone * 0.19),
        vec3(0.105, 0.127, 0.113), grout * 0.77);
    ROUGHNESS = mix(0.55, 0.91, grout);
    SPECULAR = 0.23;
}
"""
        };
        _wardTileFloor = new ShaderMaterial { Shader = shader };
        _wardTileFloor.SetShaderParameter("wear", plaster);
        _wardTileFloor.SetShaderParameter("surface", tint);
        return _wardTileFloor;
    }

    private void AddThemedGallery(MansionRoom room, MansionTheme theme,
        HouseStyle style, Vector3 center, string prefix)
    {
        // Only the Asylum ward gets painted guide lines instead of a runner.
        if (style == HouseStyle.Asylum)
        {
            for (var side = -1; side <= 1; side += 2)
            {
                AddBox(prefix + "WardGuide",
                    center + new Vector3(0f, PigmentOffset, side * 0.66f),
                    new Vector3(room.Size.X - 1f, 0.009f, 0.05f), theme.Runner);
            }
            return;
        }

        var runnerTexture = LoadMansionSurface(style == HouseStyle.Victorian ? "rough_linen"
            : "dirty_carpet");
        // The runner uses the carpet footprint from the acoustic rules, doubled from half extents
        // to full size. Plan Y becomes the box's Z, so (2, 0.6) gives a 4 × 1.2 runner.
        var runnerSize = AcousticRules.GeneratedCarpetHalfExtents(style, room) * 2f;
        AddBox(prefix + "Runner", center + new Vector3(0f, 0.018f, 0f),
            new Vector3(runnerSize.X, 0.025f, runnerSize.Y), theme.Runner,
            runnerTexture, 0.6f);

        // The default style keeps the bare runner; every other non-Asylum style gets trim strips
        // at ±0.72 across the room.
        if (style == default(HouseStyle)) return;
        for (var side = -1f; side <= 1f; side += 2f)
            AddBox(prefix + "RunnerBorder",
                center + new Vector3(0f, 0.032f, side * 0.72f),
                new Vector3(room.Size.X - 1f, 0.008f, 0.075f), theme.LowerTrim);
    }
}

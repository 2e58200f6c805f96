/*
 * Drives the close-up jumpscare of an attacking hunter, rendered in a separate scare viewport.
 * SampleScareMotion turns the elapsed time, the contact time and the archetype's style into a pose
 * relative to the viewer, and PoseWraithScare adds the Wraith's jaw and claw movement. Before an
 * attack, PrewarmHunterAttackAssets builds the figure, aligns recorded stings to every motion's
 * contact time and renders the figure once. The results are kept in _warmedAttack. TakeAttackModel
 * reuses that warmed model when archetype and adornment match, and RemoveScareFigure hides it
 * again instead of freeing it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using HorrorTag.Core;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Returns a position and Euler rotation for the figure at time, where impact is the contact
    /// time from AttackContactTime. The yaw sits near π, which turns the figure round to face +Z,
    /// and negative Z moves it away. A side of 1 or -1 mirrors every X offset, yaw turn and roll.
    /// </summary>
    private (Vector3 Position, Vector3 Rotation) SampleScareMotion(float time, float impact, ScareStyle style)
    {
        // Reduced motion keeps the figure almost still, fixed just off centre. The only change is
        // a depth fade of 0.08 that SmoothRange removes between 0.12 and impact + 0.06. With
        // ImpactDepth 0.40 the distance settles at max(0.51, 0.53) = 0.53.
        if (_scareReducedMotion)
        {
            var fade = 0.08f * (1f - SmoothRange(time, 0.12f, impact + 0.06f));
            var distance = MathF.Max(0.51f, style.ImpactDepth + 0.13f) + fade;
            return (new Vector3(_scareSide * 0.02f, 0.025f, -distance), new Vector3(0f, MathF.PI + _scareSide * 0.04f, 0f));
        }

        // Three weights drive the full motion. approach carries the figure from its start to its
        // arrival point, surface then pulls it onto the contact point, and tremor is a sine that
        // begins at impact and dies off as exp(-15·t).
        var approach = SmoothRange(time, 0.045f, impact - 0.045f);
        var surface = SmoothRange(time, impact - 0.065f, impact + 0.072f);
        var afterImpact = MathF.Max(0f, time - impact);
        // The tremor is multiplied by surface, so it stays zero until the figure has reached
        // contact. _cameraShake scales it, and a value of 0 switches it off.
        var tremor = MathF.Sin(afterImpact * style.TremorRate) * MathF.Exp(-afterImpact * 15f) * surface * _cameraShake;
        var sideSign = _scareSide;
        Vector3 start;
        Vector3 contact;
        // The veil sweep has its own path. X crosses from 0.94·side over to -0.23·side while Z
        // closes from -1.69 to -0.87. At sweep 0.5, sin(π·0.5) = 1, which lifts Y by the full 0.17
        // halfway through the pass.
        if (_scareMotion == ScareMotion.VeilSweep)
        {
            var sweep = SmoothRange(time, 0.07f, impact - 0.035f);
            var passingFigure = MathF.Sin(sweep * MathF.PI);
            start = new Vector3(sideSign * Mathf.Lerp(0.94f, -0.23f, sweep),
                0.25f + 0.17f * passingFigure, Mathf.Lerp(-1.69f, -0.87f, sweep));
            contact = new Vector3(-0.10f * sideSign, 0.008f + 0.02f * tremor, -style.ImpactDepth);
            return (start.Lerp(contact, surface), new Vector3(
                0.15f * passingFigure, MathF.PI - sideSign * (0.88f - 0.78f * sweep),
                sideSign * (-0.29f + 0.48f * sweep) * (1f - surface)));
        }
        // Start points for each motion. CeilingDrop and FloorRush use fixed heights; the others
        // add the style's Height.
        start = _scareMotion switch
        {
            ScareMotion.SideLunge => new(1.24f * sideSign, 0.19f + style.Height, -1.56f),
            ScareMotion.Snap => new(0.18f * sideSign, -0.12f + style.Height, -1.22f),
            ScareMotion.CeilingDrop => new(0.56f * sideSign, 1.18f, -1.78f),
            ScareMotion.FloorRush => new(0.38f * sideSign, -0.76f, -2.05f),
            ScareMotion.SlowTurn => new(0.34f * sideSign, 0.13f + style.Height, -1.17f),
            _ => new(0.12f * sideSign, 0.24f + style.Height, -1.95f)
        };
        var arrivalStart = start;
        // Arrival points. Snap and SlowTurn arrive where they started, so they stay in place until
        // surface pulls them onto contact. The Wraith's bite rush stops 0.11 higher than other
        // floor rushes.
        contact = _scareMotion switch
        {
            ScareMotion.SideLunge => new(0.7f * sideSign, 0.085f + style.Height, -1.14f),
            ScareMotion.CeilingDrop => new(0.32f * sideSign, 0.24f, -0.98f),
            ScareMotion.FloorRush => new(0.24f * sideSign, IsWraithBite ? -0.23f : -0.34f, -0.94f),
            ScareMotion.Snap or ScareMotion.SlowTurn => arrivalStart,
            _ => new(0.06f * sideSign, 0.13f + style.Height, -0.91f)
        };
        var arrivalEnd = contact;
        // Every motion except the sweep converges on the same contact point, offset 0.063 to the
        // side opposite sideSign at the style's ImpactDepth.
        contact = new Vector3(-0.063f * sideSign, 0.035f, -style.ImpactDepth);
        // The lerps are chained. The figure first moves from start to arrival by approach, then
        // from there to contact by surface.
        var position = arrivalStart.Lerp(arrivalEnd, approach).Lerp(contact, surface);
        // The last term raises Z by up to 0.13 over the hold after impact, moving the figure back
        // toward the origin.
        position += new Vector3(
            tremor * 0.035f * sideSign, tremor * 0.024f,
            0.13f * SmoothRange(time, impact + 0.12f, impact + ScareHoldAfterImpact));

        var turn = _scareMotion switch
        {
            ScareMotion.SideLunge => 0.68f,
            ScareMotion.SlowTurn => Mathf.Lerp(1.4f, 0.63f, approach),
            ScareMotion.CeilingDrop => 0.4f,
            ScareMotion.FloorRush => 0.28f,
            _ => 0.2f
        };
        // Before contact the figure is turned away by turn. Once surface reaches 1, the yaw ends
        // at π + 0.1·side. For example, SideLunge with side 1 goes from π - 0.68 to π + 0.1.
        var yaw = MathF.PI - sideSign * (turn * (1f - surface) - surface * 0.1f);
        var pitch = _scareMotion switch
        {
            ScareMotion.Snap => 0.30f * (1f - surface) - 0.09f * surface,
            ScareMotion.FloorRush => Mathf.Lerp(-0.64f, -0.11f, surface),
            ScareMotion.CeilingDrop => Mathf.Lerp(0.45f, 0.11f, surface),
            _ => -0.065f * surface
        };
        // The ceiling drop starts rolled by 2.72 rad, about 156°. The roll unwinds between 0.22
        // before and 0.03 after impact.
        var roll = _scareMotion == ScareMotion.CeilingDrop ? 2.72f * (1f - SmoothRange(time, impact - 0.22f, impact + 0.03f)) : 0f;
        if (_scareMotion == ScareMotion.FloorRush) roll += 0.30f * (1f - surface);
        return (position, new Vector3(pitch, yaw, sideSign * (roll + tremor * 0.055f - surface * 0.105f)));
    }

    /// <summary>
    /// A figure that has just dropped opens with the ceiling drop, unless the previous motion was
    /// already that. Otherwise a random entry is picked. If it equals the last motion, the next
    /// entry wraps round in its place, so the same motion never plays twice in a row from a list of
    /// distinct entries.
    /// </summary>
    private ScareMotion SelectScareMotion(HunterArchetype archetype, bool afterDrop)
    {
        if (afterDrop && _scareMotion != ScareMotion.CeilingDrop) return ScareMotion.CeilingDrop;
        var options = StandardScareMotions(archetype);
        var index = Random.Shared.Next(options.Length);
        return options[index] != _scareMotion ? options[index] : options[(index + 1) % options.Length];
    }

    /// <summary>
    /// The motions each archetype's attacks draw from. The Wraith's list holds its bite motions
    /// and the veil sweep but not the ceiling drop, which only follows a drop.
    /// </summary>
    private static ScareMotion[] StandardScareMotions(HunterArchetype archetype) => archetype switch
    {
        HunterArchetype.Wraith => [ScareMotion.FloorRush, ScareMotion.SlowTurn, ScareMotion.VeilSweep],
        HunterArchetype.Poltergeist => [ScareMotion.SideLunge, ScareMotion.Snap, ScareMotion.CeilingDrop],
        HunterArchetype.PorcelainDoll => [ScareMotion.Snap, ScareMotion.SlowTurn],
        HunterArchetype.Mourner => [ScareMotion.SlowTurn, ScareMotion.Approach],
        _ => [ScareMotion.Approach, ScareMotion.SideLunge],
    };

    /// <summary>
    /// Places the figure on the side the threat comes from. The offset to the source, or to the
    /// incident when there is no source, is projected onto the view's right axis. For example,
    /// delta (1, 0) at yaw 0 gives right = 1 and side 1. At yaw π/2 it gives about 0, which is
    /// below 0.28, so a random side is used.
    /// </summary>
    private float ChooseScareSide(ActorState? source, WorldIncident incident)
    {
        // Without a simulation or a local actor there is no reference point, so a random side is
        // picked.
        var local = _simulation?.State.Actors.GetValueOrDefault(_localActorId);
        if (local is null) return RandomScareSide();
        var delta = (source?.Position ?? incident.Position) - local.Position;
        var right = delta.X * MathF.Cos(_yaw) - delta.Y * MathF.Sin(_yaw);
        return MathF.Abs(right) >= 0.28f ? MathF.Sign(right) : RandomScareSide();
    }

    private static float RandomScareSide() => Random.Shared.Next(2) == 0 ? 1f : -1f;

    /// <summary>
    /// Contact time is the motion's base time plus the archetype's TimingOffset, with 0.23 added
    /// under reduced motion. For example, Wraith FloorRush reduced gives 0.36 + TimingOffset +
    /// 0.23. Stings are aligned to this exact value, so it must match what the live scare uses.
    /// </summary>
    private static float AttackContactTime(HunterArchetype archetype, ScareMotion motion, bool reduced) =>
        ScareImpactTime(motion) + StyleFor(archetype).TimingOffset + (reduced ? 0.23f : 0f);

    /// <summary>
    /// Base contact times on the same clock as SampleScareMotion's time. The slower motions,
    /// SlowTurn and VeilSweep, make contact last.
    /// </summary>
    private static float ScareImpactTime(ScareMotion motion) => motion switch
    {
        ScareMotion.SideLunge => 0.26f,
        ScareMotion.Snap => 0.41f,
        ScareMotion.CeilingDrop => 0.44f,
        ScareMotion.FloorRush => 0.36f,
        ScareMotion.SlowTurn => 0.51f,
        ScareMotion.VeilSweep => 0.54f,
        _ => 0.34f
    };

    /// <summary>
    /// A new ScareStyle is built on each call. ImpactDepth, Height and TremorRate feed
    /// SampleScareMotion, and TimingOffset feeds AttackContactTime.
    /// </summary>
    private static ScareStyle StyleFor(HunterArchetype archetype) => archetype switch
    {
        HunterArchetype.Wraith => new(-0.045f, -0.19f, 0.39f, 1.42f, 0.22f, 56f, 2.8f, Color.FromHtml("#a9bccf")),
        HunterArchetype.Poltergeist => new(-0.02f, 0.095f, 0.41f, 1.29f, -0.22f, 74f, 3.25f, Color.FromHtml("#c0c6a4")),
        HunterArchetype.PorcelainDoll => new(0.02f, -0.06f, 0.34f, 1.13f, 0.33f, 89f, 3.6f, Color.FromHtml("#e4dacd")),
        HunterArchetype.Mourner =>
            new(0.045f, 0.11f, 0.37f, 0.81f, -0.14f, 27f, 3.5f, Color.FromHtml("#bfd0dd")),
        _ => new(0f, 0.035f, 0.40f, 1.29f, -0.085f, 38f, 3.2f, Color.FromHtml("#edcdb4"))
    };

    /// <summary>
    /// Also drops the Wraith rig reference. The figure is only queued for freeing when it is not
    /// the warmed model, so the prewarmed one survives to serve the next attack.
    /// </summary>
    private void RemoveScareFigure()
    {
        SetScareWorldCovered(false);
        _wraithScareRig = null;
        if (_scareFigure is not { } figure) return;
        figure.Hide();
        if (figure != _warmedAttack?.Model) figure.QueueFree();
        _scareFigure = null;
    }

    /// <summary>
    /// Clears the incident tick and kind and zeroes the timer. It then pushes the presentation at 0
    /// before the sound stops.
    /// </summary>
    private void ResetJumpscare()
    {
        _scareIncidentTick = -1;
        _scareIncidentKind = null;
        _jumpscareTimer = 0f;
        UpdateJumpscarePresentation(0f);
        _jumpscareSound.Stop();
    }

    /// <summary>
    /// Does nothing under a headless display server or while a scare figure is on screen, since
    /// that figure may be the warmed model. The figure is rebuilt only when the archetype or
    /// adornment changes.
    /// </summary>
    private void PrewarmHunterAttackAssets(HunterArchetype archetype, HunterAdornment adornment = HunterAdornment.Classic)
    {
        if (DisplayServer.GetName() == "headless" || _scareFigure is not null) return;
        EnsureScareStage();

        var prepared = _warmedAttack;
        var figureChanged = prepared is null || prepared.Archetype != archetype || prepared.Adornment != adornment;
        if (figureChanged)
        {
            DiscardPrewarmedAttack();
            var model = BuildGroundedFigure(archetype, new() { HunterAdornment = adornment });
            model.Hide();
            var wraithRig = archetype == HunterArchetype.Wraith ? BuildWraithScareRig(model) : null;
            // The model is added hidden to the scare viewport, so it never appears in the main
            // scene. The arms' rest rotations are captured here so that later warm-ups can restore
            // them.
            _scareViewport.AddChild(model, @internal: Node.InternalMode.Disabled);
            prepared = new(archetype, adornment, model, wraithRig,
                model.GetNode<Node3D>("LeftArm").Rotation, model.GetNode<Node3D>("RightArm").Rotation);
            _warmedAttack = prepared;
        }
        // Stings are prepared again on every call, picking a fresh sound variant. A render warm-up
        // starts only when the figure is new or the viewport size differs from ScareStageSize.
        PrepareAttackStings(prepared!);
        if (figureChanged || _scareViewport.Size != ScareStageSize)
            _attackRenderWarmup = WarmScareRenderingAsync(prepared!);
    }

    /// <summary>
    /// Fills RecordedStings with one aligned take per motion, side and reduced flag.
    /// </summary>
    private void PrepareAttackStings(WarmedAttack prepared)
    {
        var archetype = prepared.Archetype;

        void PrepareMotion(AudioStreamWav take, ScareMotion motion)
        {
            foreach (var reduced in new[] { false, true })
            {
                // The key is a value tuple. Changing key.Side after the first Add leaves the
                // stored key unchanged, so one variable yields both the -1 and the 1 entry.
                var key = (Motion: motion, Side: -1, Reduced: reduced);
                var contact = AttackContactTime(archetype, motion, reduced);
                prepared.RecordedStings.Add(key, AlignRecordedAttack(take, contact, key.Side));
                key.Side = 1;
                prepared.RecordedStings.Add(key, AlignRecordedAttack(take, contact, key.Side));
            }
        }

        // The variant is 0 to 2. If RecordedAttack returns null for it, no stings are added,
        // although the variant is still stored as in use.
        var variant = Random.Shared.Next(3);
        prepared.DisposeUnusedStings();
        prepared.SoundVariant = variant;
        prepared.UsePreparedVariant = true;
        if (RecordedAttack(archetype, variant) is { } recorded)
        {
            foreach (var motion in StandardScareMotions(archetype)) PrepareMotion(recorded, motion);
            // The Wraith's list leaves out the ceiling drop, but SelectScareMotion can still pick
            // it after a drop. It therefore gets its stings as well: 4 motions × 2 sides × 2 flags
            // = 16 entries.
            if (archetype == HunterArchetype.Wraith) PrepareMotion(recorded, ScareMotion.CeilingDrop);
        }
    }

    /// <summary>
    /// Renders the warmed figure once, and for the Wraith a second time with its bite open, then
    /// hides it again. The pose matches the live scare: lantern glow off, arms at rest, and the
    /// figure turned round.
    /// </summary>
    private async Task WarmScareRenderingAsync(WarmedAttack prepared)
    {
        var viewport = _scareViewport;
        if (viewport.Size != ScareStageSize) viewport.Size = ScareStageSize;
        var model = prepared.Model;
        HideScareLantern(model);
        model.GetNode<Node3D>("LeftArm").Rotation = prepared.LeftRest;
        model.GetNode<Node3D>("RightArm").Rotation = prepared.RightRest;
        prepared.WraithRig?.SetBiteVisible(false);
        model.Rotation = new(0f, MathF.PI, 0f);
        var head = model.GetNode<Node3D>("Head");
        // Subtracting the rotated head offset places the head, not the model origin, at depth
        // 1.75.
        model.Position = new Vector3(0f, 0f, -1.75f) - model.Basis * head.Position;
        model.Show();
        // While the match loading overlay is visible, the scare layer is shown in black so that it
        // is drawn once as well. It is hidden after the frame unless a scare has started in the
        // meantime.
        var warmOverlay = _loadingLocalMatch && _matchLoadingLayer is { Visible: true };
        if (warmOverlay)
        {
            _scareDarkness.Color = Colors.Black;
            _scareImage.Modulate = Colors.White;
            _scareCaption.Hide();
            _scareLayer.Show();
        }
        // Once renders a single frame. Awaiting FramePostDraw waits until that frame has been
        // drawn before the pose is changed.
        viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        if (warmOverlay && _scareFigure is null) _scareLayer.Hide();
        // After each await the warm-up stops if the warmed attack was replaced or its model was
        // taken for a live scare, so it never disturbs a figure in use.
        if (_warmedAttack != prepared || _scareFigure == model) return;

        if (prepared.WraithRig is { } wraithRig)
        {
            // The bite frame uses the FloorRush pose 0.065 before contact, at a nearer depth, so
            // the gaping jaw, mouth and teeth are drawn once.
            var contact = AttackContactTime(prepared.Archetype, ScareMotion.FloorRush, false);
            wraithRig.SetBiteVisible(true);
            model.Position = new Vector3(0f, 0.03f, -0.82f) - model.Basis * head.Position;
            PoseWraithScare(model, wraithRig, ScareMotion.FloorRush, 1f, false, contact - 0.065f, contact);
            viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            if (_warmedAttack != prepared || _scareFigure == model) return;
            wraithRig.Jaw.Rotation = Vector3.Zero;
            wraithRig.Mouth.Hide();
            wraithRig.LowerTeeth.Hide();
            wraithRig.SetBiteVisible(false);
        }
        model.Hide();
        model.Rotation = Vector3.Zero;
        model.Position = Vector3.Zero;
    }

    // The lantern is part of the remote silhouette, but can only become a
    // second fake glow in the intimate scare frame.
    private static void HideScareLantern(Node3D figure)
    {
        figure.GetNodeOrNull<Light3D>("LeftArm/Lantern/Glow")?.Hide();
    }

    /// <summary>
    /// Hands out the warmed model when it matches, shown and ready. Otherwise a new figure is built
    /// and added to the scare viewport, and warmed comes back null.
    /// </summary>
    private Node3D TakeAttackModel(HunterArchetype archetype, HunterAdornment adornment, out WarmedAttack? warmed)
    {
        if (_warmedAttack is { } prepared && prepared.Archetype == archetype && prepared.Adornment == adornment)
        {
            warmed = prepared;
            prepared.Model.Show();
            return prepared.Model;
        }
        warmed = null;
        var model = BuildGroundedFigure(archetype, new() { HunterAdornment = adornment });
        _scareViewport.AddChild(model, @internal: Node.InternalMode.Disabled);
        return model;
    }

    /// <summary>
    /// Clearing _attackRenderWarmup does not stop a running warm-up. That warm-up returns by itself
    /// once it sees _warmedAttack has changed.
    /// </summary>
    private void DiscardPrewarmedAttack()
    {
        _attackRenderWarmup = null;
        if (_warmedAttack is not { } prepared) return;
        _warmedAttack = null;
        prepared.DisposeUnusedStings();
        prepared.Model.QueueFree();
    }

    // The Wraith's wide gape belongs only to its floor rush and slow turn.
    private bool IsWraithBite => _scareArchetype == HunterArchetype.Wraith &&
        _scareMotion is ScareMotion.FloorRush or ScareMotion.SlowTurn;

    /// <summary>
    /// Returns null, before adding any nodes, unless both arms yield a HunterReach. The right arm
    /// is only tried once the left one succeeds.
    /// </summary>
    private static WraithScareRig? BuildWraithScareRig(Node3D figure)
    {
        var left = HunterReach.Create(figure.GetNode<Node3D>("LeftArm"));
        var right = left is null ? null : HunterReach.Create(figure.GetNode<Node3D>("RightArm"));
        if (left is null || right is null) return null;
        var head = figure.GetNode<Node3D>("Head");
        // The close scare reuses the Wraith's face shape; only the lip, teeth,
        // gums and their joint split apart from that silhouette.
        var face = head.GetNode<MeshInstance3D>("Face");
        var (facePoints, faceShape, faceDepth) = HunterFaceShape(HunterArchetype.Wraith);
        var faceMaterial = HunterFaceMaterial(HunterArchetype.Wraith);
        var upperFace = AddSculpted(head, "UpperFace", "wraith-bite-upper", faceDepth,
            facePoints, faceMaterial, FaceOrigin, 0f, faceShape, WraithMouthLine);
        // The mandible is parented to JawHinge with FaceOrigin shifted by the hinge position, so
        // it lines up with the face at rest and swings when the hinge rotates.
        var jawHinge = new Node3D { Name = "JawHinge", Position = new Vector3(0f, -0.035f,-0.01f) };
        head.AddChild(jawHinge);
        AddSculpted(jawHinge, "Mandible", "wraith-bite-jaw", faceDepth,
            facePoints, faceMaterial, FaceOrigin - jawHinge.Position, 0f, faceShape, 0f, WraithMouthLine);
        // Upper teeth hang from the head and lower teeth from the hinge, so only the lower row
        // follows the jaw. Both start hidden until PoseWraithScare opens the gape.
        var upperMouthTeeth = new Node3D { Name = "Mouth", Visible = false };
        var lowerMouthTeeth = new Node3D { Name = "LowerTeeth", Visible = false };
        jawHinge.AddChild(lowerMouthTeeth);
        head.AddChild(upperMouthTeeth);
        var mouthY = FaceOrigin.Y + faceDepth * WraithMouthLine;
        AddCloseFacePiece(upperMouthTeeth, new(0f, mouthY - 0.015f, -0.071f),
            new(0.055f, 0.046f, 0.025f), WraithMouthFinish);
        AddCloseFacePiece(upperMouthTeeth, new(0f, mouthY + 0.001f, -0.085f),
            new(0.045f, 0.0057f, 0.011f), WraithGumFinish);
        // Positions under the hinge subtract jawHinge.Position to convert head space into hinge
        // space.
        AddCloseFacePiece(lowerMouthTeeth, new Vector3(0f, mouthY - 0.010f, -0.085f) - jawHinge.Position,
            new(0.042f, 0.006f, 0.010f), WraithGumFinish);
        AddWraithTeeth(upperMouthTeeth, Vector3.Zero, mouthY, false);
        AddWraithTeeth(lowerMouthTeeth, jawHinge.Position, mouthY, true);

        return new(face, upperFace, jawHinge, upperMouthTeeth, lowerMouthTeeth,
            BuildWraithClaw(left, -1f), BuildWraithClaw(right, 1f));
    }

    // Fine teeth are a multi-part mesh drawn as a row. Instancing avoids
    // starting nine independent material/render objects during an attack.
    private static void AddWraithTeeth(Node3D parent, Vector3 pivot, float lipHeight, bool lower)
    {
        // Offsets run from -4 to 4 across the arc, and offsets ±3 (i = 1 and 7) are the longer
        // canines. For example, upper tooth i = 1 is 0.0116 + 0.004 + 0.0014 = 0.0170 long. Lower
        // teeth are rolled by π so they point up.
        var teeth = new MultiMesh { Mesh = WraithToothMesh, TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, InstanceCount = 9 };
        for (var i = 0; i < 9; i++)
        {
            var offset = i - 4;
            var arc = MathF.Abs(offset) / 4f;
            var isCanine = MathF.Abs(offset) == 3;
            var length = (lower ? 0.0095f : 0.0116f) + (isCanine ? 0.004f : 0f) + i % 3 * 0.0014f;
            var width = 0.0076f + i % 2 * 0.0017f;
            // arc² pulls the outer teeth back by up to 0.015, curving the row. Subtracting pivot
            // puts the points in the parent's space.
            var point = new Vector3(offset * 0.0092f,
                lipHeight - (lower ? 0.010f : 0.003f) - arc * 0.0012f, -0.106f + arc * arc * 0.015f) - pivot;
            var rollAngle = offset * 0.037f + (lower ? MathF.PI : 0f);
            var basis = new Basis(Vector3.Back, rollAngle).Scaled(new(width, length, 0.0062f));
            teeth.SetInstanceTransform(i, new(basis, point));
        }
        parent.AddChild(new MultiMeshInstance3D
        {
            Name = lower ? "LowerTeethRow" : "UpperTeethRow", Multimesh = teeth,
            MaterialOverride = WraithToothFinish, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    // The claw remains a hand: four long fingers and an opposed thumb are
    // assembled under the existing hand node.
    private static WraithClaw BuildWraithClaw(HunterReach arm, float side)
    {
        // The hand's existing meshes are collected before the claw is added, so AttackClaw itself
        // is not among them.
        var armParts = arm.Hand.GetChildren(false).OfType<MeshInstance3D>().ToArray();
        var hand = new Node3D { Name = "AttackClaw" };
        arm.Hand.AddChild(hand);
        var keratin = WraithHandFinish();
        AddClawPiece(hand, new(0f, -0.014f, 0f), new(0.046f, 0.069f, 0.021f), keratin);
        var fingers = new (Node3D Finger, Node3D Middle, Node3D Tip)[5];
        for (var i = 0; i < fingers.Length; i++)
        {
            var thumb = i == 4;
            // Indices 0 to 3 are fingers, the middle two longest. For example, i = 0 gives 0.158 -
            // 1.5·0.018 = 0.131 and i = 1 gives 0.149. Index 4 is the thumb at 0.098, mirrored by
            // side.
            var length = thumb ? 0.098f : 0.158f - MathF.Abs(i - 1.5f) * 0.018f;
            var finger = new Node3D
            {
                Name = $"Finger{i}",
                Position = thumb
                    ? new Vector3(side * -0.039f, -0.026f, -0.003f)
                    : new Vector3(-0.032f + i * 0.021f, -0.066f + MathF.Abs(i - 1.5f) * 0.003f, -0.002f)
            };
            // Each finger is a chain of three joints, finger, middle and tip, placed at 42% and
            // 33% of the length down. Rotating a joint carries every segment below it.
            var middle = new Node3D { Name = "Middle", Position = Vector3.Down * (length * 0.42f) };
            var tip = new Node3D { Name = "Tip", Position = Vector3.Down * (length * 0.33f) };
            hand.AddChild(finger);
            finger.AddChild(middle);
            middle.AddChild(tip);
            AddClawPiece(finger, Vector3.Down * (length * 0.20f), new(0.0105f, length * 0.27f, 0.0112f), keratin);
            AddClawPiece(middle, Vector3.Down * (length * 0.15f), new(0.0089f, length * 0.22f, 0.0097f), keratin);
            AddClawPiece(middle, Vector3.Zero, new(0.0098f, 0.0113f, 0.0102f), keratin);
            AddClawPiece(tip, Vector3.Zero, new(0.0088f, 0.0093f, 0.0091f), keratin);
            AddClawPiece(tip, Vector3.Down * (length * 0.12f), new(0.0071f, length * 0.19f, 0.0076f), keratin);
            AddClawPiece(tip, new(0f, -length * 0.25f, 0.003f), new(0.0055f, length * 0.122f, 0.0042f), WraithNailFinish);
            fingers[i] = (finger, middle, tip);
        }
        // The arm's shoulder position and its elbow and hand rotations are kept alongside the rig.
        return new(arm, hand, armParts, fingers,
            arm.Shoulder.Position, arm.Elbow.Quaternion, arm.Hand.Quaternion);
    }

    private static Material WraithHandFinish()
    {
        // The material is built once and cached in a static field, so every claw shares it.
        if (_wraithHandFinish != null) return _wraithHandFinish;
        _wraithHandFinish = new ShaderMaterial
        {
            Shader = new() { Code = """
            shader_type spatial;
            uniform sampler2D skin_grain : source_color, filter_linear_mipmap, repeat_enable;
            void fragment() {
                vec2 patch = UV * vec2(1.3, 1.07) + vec2(0.15, 0.07);
                vec3 grain = texture(skin_grain, patch).rgb;
                float blemish = smoothstep(0.25, 0.62, grain.r);
                float pale_edge = pow(max(0.0, cos(UV.y * 18.8)), 7.0);
                ALBEDO = mix(vec3(0.085, 0.073, 0.071), vec3(0.225, 0.224, 0.203), blemish);
                ALBEDO *= 0.63 + grain * 0.67 + pale_edge * 0.09;
                ROUGHNESS = 0.84 + blemish * 0.07;
                SPECULAR = 0.26;
            }
            """ }
        };
        // The texture is loaded with the Reuse cache mode.
        _wraithHandFinish.SetShaderParameter("skin_grain",
            ResourceLoader.Load<Texture2D>("res://assets/textures/revenant-face.png", cacheMode: ResourceLoader.CacheMode.Reuse));
        return _wraithHandFinish;
    }

    private static void AddClawPiece(Node3D parent, Vector3 point, Vector3 scale, Material material)
    {
        // Claw pieces cast no shadow.
        AddPrimitive(parent, WraithClawMesh, point, material, scale).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
    }

    // Poses the close Wraith's jaw, mouth and claws for the current point of
    // the attack timeline.
    private static void PoseWraithScare(Node3D figure, WraithScareRig rig,
        ScareMotion motionKind, float side, bool reduced, float time, float impact)
    {
        var ceiling = motionKind == ScareMotion.CeilingDrop;
        // The jaw gapes while the figure closes in, from 0.21 to 0.052 before impact, and shuts by
        // impact. It then bites at 0.32 strength, between 0.05 and 0.14 after impact, and closes
        // again by the end of the hold.
        var approach = SmoothRange(time, impact - 0.21f, impact - 0.052f) *
            (1f - SmoothRange(time, impact - 0.045f, impact));
        var bite = SmoothRange(time, impact + 0.05f, impact + 0.14f) *
            (1f - SmoothRange(time, impact + 0.14f, impact + ScareHoldAfterImpact));
        // Reduced motion scales the gape and the claw motion to 35%.
        var motion = reduced ? 0.35f : 1f;
        var gape = (approach + bite * 0.32f) * motion;
        // Jaw pitch is -0.9 rad at full gape, with a slight roll toward side.
        rig.Jaw.Rotation = new(-gape * 0.9f,
            0f,
            gape * 0.036f * side);
        // Mouth and lower teeth appear only once the gape passes 0.05, so they stay hidden at
        // rest.
        rig.Mouth.Visible = rig.LowerTeeth.Visible = gape > 0.05f;

        PoseWraithClaw(rig.Left, -1f, figure, side, ceiling, time, impact, motion);
        PoseWraithClaw(rig.Right, 1f, figure, side, ceiling, time, impact, motion);
    }
}

/// <summary>
/// How an attacking hunter reaches the camera in a jumpscare; Approach is the plain default.
/// </summary>
internal enum ScareMotion
{
    /// <summary>
    /// Default arm of every motion switch in SampleScareMotion and ScareImpactTime.
    /// </summary>
    Approach,
    SideLunge,
    Snap,
    /// <summary>
    /// SelectScareMotion picks this one first after a drop.
    /// </summary>
    CeilingDrop,
    FloorRush,
    SlowTurn,
    /// <summary>
    /// SampleScareMotion moves this motion along its own crossing path rather than through the
    /// start and arrival tables.
    /// </summary>
    VeilSweep,
}

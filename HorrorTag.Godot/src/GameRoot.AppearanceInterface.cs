/*
 * Builds two things for the player's look: cosmetic meshes hung on a character's head or torso
 * node, and the wardrobe panel where those looks are previewed and bought. Each cosmetic method
 * creates its materials, then places sculpted profiles, ellipsoids, bars and tapered prongs at
 * hand-tuned offsets, mirroring paired pieces with a side factor of -1 and 1. In the panel, every
 * picker writes a modified copy of _appearancePreview, PreviewAppearance redraws the model and
 * relabels prices, and EquipWardrobe spends credits and saves. The preview record stays apart from
 * _playerAppearance until a save succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Signalman cap: a sculpted crown, a thin braid, a brim ellipsoid tilted about X, and a small
    /// metallic piece above the brim. The crown's last profile entry shrinks both values to nearly
    /// zero, while the braid's two entries stay almost equal.
    /// </summary>
    private static void AddSignalmanCap(Node3D head)
    {
        StandardMaterial3D cloth = ClothMaterial(new Color("#495569"), 0.92f);
        StandardMaterial3D brim = ClothMaterial(new Color("#282424"), 0.63f);
        StandardMaterial3D trim = ClothMaterial(new Color("#a18147"), 0.86f);
        AddSculpted(head, "SignalmanCap", "signalman-cap", 0.101f, [
            new(0.00f, 0.115f, 0.128f), new(0.35f, 0.131f, 0.137f), new(0.76f, 0.132f, 0.136f),
            new(0.93f, 0.091f, 0.097f), new(1.00f, 0.004f, 0.005f),
        ], cloth, new Vector3(0f, 0.119f, 0.006f));
        AddSculpted(head, "CapBraid", "signalman-cap-braid", 0.020f, [
            new(0.00f, 0.119f, 0.129f), new(1.00f, 0.121f, 0.131f),
        ], trim, new Vector3(0f, 0.132f, 0.006f));
        AddEllipsoid(head, new Vector3(0f, 0.112f, -0.118f), new Vector3(0.119f, 0.014f, 0.091f), brim,
            new Vector3(0.27f, 0f, 0f));
        AddEllipsoid(head, new Vector3(0f, 0.178f, -0.126f), new Vector3(0.026f, 0.019f, 0.010f),
            MakeMaterial(new Color("#aa8850"), 0f, roughness: 0.55f, metallic: 0.64f));
    }

    /// <summary>
    /// The brim ellipsoid reuses the crown's fabric and is nearly as wide as it is deep (0.165 by
    /// 0.161). Its rotation is a small roll about X and Z rather than a single-axis tilt.
    /// </summary>
    private static void AddCinderBowler(Node3D head)
    {
        StandardMaterial3D fabric = ClothMaterial(new Color("#464040"), 0.92f);
        StandardMaterial3D ash = ClothMaterial(new Color("#725052"), 0.92f);
        AddSculpted(head, "CinderBowler", "cinder-bowler", 0.161f, [
            new(0.00f, 0.121f, 0.132f), new(0.36f, 0.121f, 0.127f), new(0.67f, 0.108f, 0.109f),
            new(0.88f, 0.075f, 0.078f), new(1.00f, 0.001f, 0.001f),
        ], fabric, new Vector3(0f, 0.119f, 0.003f));
        AddSculpted(head, "BowlerRibbon", "cinder-bowler-ribbon", 0.037f, [
            new(0.00f, 0.124f, 0.135f), new(1.00f, 0.124f, 0.134f),
        ], ash, new Vector3(0f, 0.120f, 0.003f));
        AddEllipsoid(head, new Vector3(0f, 0.118f, 0.008f), new Vector3(0.165f, 0.015f, 0.161f), fabric,
            new Vector3(0.06f, 0f, -0.095f));
    }

    /// <summary>
    /// Reed trapper: a felt crown, a leather front piece, then one pair of ear flaps per side. For
    /// side -1 and 1 the x offsets mirror, and angle's Z part, -side * 0.22, is 0.22 on the left
    /// and -0.22 on the right, so the flaps lean symmetrically. Each side gets a leather flap and a
    /// slightly smaller felt one shifted outward, both sharing the same angle.
    /// </summary>
    private static void AddReedTrapper(Node3D head)
    {
        StandardMaterial3D felt = ClothMaterial(new Color("#685f3f"), 0.92f);
        StandardMaterial3D leather = ClothMaterial(new Color("#ae986d"), 0.92f);
        AddEllipsoid(head, new Vector3(0f, 0.143f, 0.018f), new Vector3(0.135f, 0.083f, 0.135f), felt);
        AddEllipsoid(head, new Vector3(0f, 0.131f, -0.098f), new Vector3(0.109f, 0.049f, 0.039f), leather,
            new Vector3(-0.16f, 0f, 0f));
        foreach (float side in new[] { -1.0f, 1.0f })
        {
            var angle = new Vector3(-0.18f, 0f, -side * 0.22f);
            AddEllipsoid(head, new Vector3(side * 0.116f, -0.008f, 0.011f), new Vector3(0.042f, 0.116f, 0.069f),
                leather, angle);
            AddEllipsoid(head, new Vector3(side * 0.134f, 0.004f, 0.028f), new Vector3(0.037f, 0.102f, 0.058f),
                felt, angle);
        }
    }

    /// <summary>
    /// The wide brim ellipsoid comes first. The crown call passes an extra 0.004 argument that the
    /// signalman cap and bowler omit. The loop adds one thin strap per side, tilted outward by side
    /// * 0.15.
    /// </summary>
    private static void AddSurveyorHat(Node3D head)
    {
        StandardMaterial3D canvas = ClothMaterial(new Color("#8a8061"), 0.92f);
        StandardMaterial3D webbing = ClothMaterial(new Color("#514333"), 0.74f);
        AddEllipsoid(head, new Vector3(0f, 0.116f, 0.012f), new Vector3(0.218f, 0.018f, 0.193f), canvas,
            new Vector3(0.12f, 0f, 0.07f));
        AddSculpted(head, "SurveyorCrown", "surveyor-crown", 0.082f, [
            new(0.00f, 0.126f, 0.131f), new(0.61f, 0.113f, 0.122f), new(0.93f, 0.105f, 0.108f),
            new(1.00f, 0.007f, 0.008f),
        ], canvas, new Vector3(0f, 0.121f, 0.008f), 0.004f);
        AddSculpted(head, "SurveyorWebbing", "surveyor-webbing", 0.017f, [
            new(0.00f, 0.129f, 0.135f), new(1.00f, 0.128f, 0.133f),
        ], webbing, new Vector3(0f, 0.127f, 0.008f));
        foreach (float side in new[] { -1.0f, 1.0f })
            AddEllipsoid(head, new Vector3(side * 0.129f, 0.067f, 0.015f),
                new Vector3(0.009f, 0.058f, 0.009f), webbing, new Vector3(0.08f, 0f, side * 0.15f));
    }

    /// <summary>
    /// The hood profile is anchored below the head origin (y -0.187) and uses SculptShape.Hood. A
    /// peak ellipsoid sits at the front, and one leather tie per side hangs at y -0.070 with its Z
    /// tilt mirrored through -side.
    /// </summary>
    private static void AddWardenHood(Node3D head)
    {
        StandardMaterial3D cloth = ClothMaterial(new Color("#505750"), 0.76f);
        StandardMaterial3D leather = ClothMaterial(new Color("#756c5d"), 0.92f);
        AddSculpted(head, "WardenHood", "warden-hood", 0.405f, [
            new(0.00f, 0.111f, 0.122f), new(0.33f, 0.143f, 0.135f), new(0.67f, 0.146f, 0.151f),
            new(0.86f, 0.103f, 0.126f), new(1.00f, 0.010f, 0.023f),
        ], cloth, new Vector3(0f, -0.187f, 0.029f), 0.009f, SculptShape.Hood);
        AddEllipsoid(head, new Vector3(0f, 0.154f, -0.084f), new Vector3(0.125f, 0.019f, 0.092f), cloth,
            new Vector3(0.48f, 0f, 0f));
        foreach (float side in new[] { -1.0f, 1.0f })
            AddEllipsoid(head, new Vector3(side * 0.114f, -0.070f, -0.093f),
                new Vector3(0.010f, 0.071f, 0.009f), leather, new Vector3(-0.33f, 0f, -side * 0.09f));
    }

    /// <summary>
    /// A leather base, a horizontal iron crossbar at y -0.038, five vertical bars in front of the
    /// face, and a strap with a rivet on each side running back toward the head.
    /// </summary>
    private static void AddIronCage(Node3D head)
    {
        StandardMaterial3D iron = MakeMaterial(new Color("#807c6b"), 0f, roughness: 0.60f, metallic: 0.71f);
        StandardMaterial3D leather = MakeMaterial(new Color("#554439"), 0f, roughness: 0.72f, metallic: 0.55f);
        AddEllipsoid(head, new Vector3(0f, -0.123f, -0.128f), new Vector3(0.107f, 0.025f, 0.060f), leather);
        AddWardrobeBar(head, new Vector3(-0.113f, -0.038f, -0.136f), new Vector3(0.113f, -0.038f, -0.136f),
            0.019f, 0.016f, iron);
        // bar runs from -2 to 2, giving five bars with x at 0, ±0.043 and ±0.086. front is -0.187
        // for the centre bar and -0.163 for the outer pair, so the middle bar sits furthest
        // forward. The top end widens x by 1.1 (0.086 becomes about 0.095), and the bottom end is
        // pushed back by 0.019.
        for (int bar = -2; bar <= +2; ++bar)
        {
            float x = bar * 0.043f;
            float front = -0.187f + Mathf.Abs(bar) * 0.012f;
            AddWardrobeBar(head, new Vector3(x * 1.1f, -0.031f, front), new Vector3(x, -0.130f, front + 0.019f),
                0.016f, 0.012f, iron);
        }
        foreach (float side in new[] { -1.0f, 1.0f })
        {
            AddWardrobeBar(head, new Vector3(side * 0.1f, -0.033f, -0.149f), new Vector3(side * 0.153f, 0.033f, -0.017f),
                0.026f, 0.017f, leather);
            AddEllipsoid(head, new Vector3(side * 0.104f, -0.040f, -0.151f), new Vector3(0.013f, 0.013f, 0.008f), iron);
        }
    }

    /// <summary>
    /// Takes both nodes because the hood and its peak are parented to the head, while the collar
    /// and the small clasp ellipsoid are parented to the torso. The collar uses SculptShape.Shroud
    /// at torso height 0.514.
    /// </summary>
    private static void AddCinderCowl(Node3D torso, Node3D head)
    {
        StandardMaterial3D fabric = ClothMaterial(new Color("#72504b"), 0.92f);
        StandardMaterial3D dark = ClothMaterial(new Color("#4d282e"), 0.92f);
        AddSculpted(head, "CinderCowlHood", "cinder-cowl-hood", 0.437f, [
            new(0.00f, 0.147f, 0.116f), new(0.36f, 0.169f, 0.165f), new(0.66f, 0.165f, 0.174f),
            new(0.82f, 0.141f, 0.145f), new(1.00f, 0.012f, 0.019f),
        ], fabric, new Vector3(0f, -0.197f, 0.012f), 0.015f, SculptShape.Hood);
        AddEllipsoid(head, new Vector3(0f, 0.146f, -0.092f), new Vector3(0.140f, 0.026f, 0.092f), dark,
            new Vector3(0.19f, 0f, -0.11f));
        AddSculpted(torso, "CinderCowlCollar", "cinder-cowl-collar", 0.299f, [
            new(0.00f, 0.230f, 0.200f), new(0.39f, 0.310f, 0.192f), new(0.68f, 0.213f, 0.140f),
            new(1.00f, 0.106f, 0.105f),
        ], fabric, new Vector3(0f, 0.514f, 0.016f), 0.027f, SculptShape.Shroud);
        AddEllipsoid(torso, new Vector3(-0.079f, 0.617f, -0.170f),
            new Vector3(0.029f, 0.031f, 0.012f), dark);
    }

    /// <summary>
    /// Each side grows one antler as a chain of tapered prongs: root to first to second to tip,
    /// plus a tine branching from first and another from second. Leather and bone ellipsoids cover
    /// the joints at root and first.
    /// </summary>
    private static void AddAntlerCrown(Node3D head)
    {
        StandardMaterial3D bone = MakeMaterial(new Color("#aa9477"), 0f,
            roughness: 0.87f, metallic: 0f, textureScale: 1f);
        StandardMaterial3D leather = ClothMaterial(new Color("#765743"), 0.73f);
        AddSculpted(head, "AntlerBinding", "antler-binding", 0.042f, [
            new(0.00f, 0.152f, 0.166f), new(0.47f, 0.156f, 0.167f), new(1.00f, 0.152f, 0.165f),
        ], leather, new Vector3(0f, 0.118f, 0.010f), 0.004f);
        foreach (float side in new[] { -1.0f, 1.0f })
        {
            var root = new Vector3(side * 0.133f, 0.154f, 0.018f);
            var first = new Vector3(side * 0.198f, 0.253f, 0.040f);
            var second = new Vector3(side * 0.237f, 0.351f, 0.071f);
            AddWardrobeProng(head, root, first, 0.030f, bone);
            AddWardrobeProng(head, first, second, 0.021f, bone);
            // The side * 0.019 term breaks the mirror: for side 1 this tip sits at y 0.450, for
            // side -1 at 0.412. The two branch tines are offset the same way, in the opposite
            // direction.
            AddWardrobeProng(head, second, new Vector3(side * 0.289f, 0.431f + side * 0.019f, 0.102f), 0.014f, bone);
            AddWardrobeProng(head, first, new Vector3(side * 0.134f, 0.352f - side * 0.016f, -0.015f), 0.016f, bone);
            AddWardrobeProng(head, second, new Vector3(side * 0.198f, 0.425f - side * 0.024f, 0.042f), 0.011f, bone);
            AddEllipsoid(head, root, new Vector3(0.044f, 0.031f, 0.038f), leather);
            AddEllipsoid(head, first, new Vector3(0.025f, 0.025f, 0.023f), bone);
        }
    }

    /// <summary>
    /// Each side chains three leather bars from shoulder through chest and waist to hip, with wax
    /// prongs jutting from shoulder, chest and hip and a wax knot at the waist.
    /// </summary>
    private static void AddBriarHarness(Node3D torso)
    {
        StandardMaterial3D leather = ClothMaterial(new Color("#665344"), 0.73f);
        StandardMaterial3D wax = MakeMaterial(new Color("#846851"), 0f,
            roughness: 0.88f, metallic: 0f, textureScale: 1f);
        foreach (float side in new[] { -1.0f, 1.0f })
        {
            var shoulder = new Vector3(side * 0.192f, 0.687f, -0.082f);
            var chest = new Vector3(side * 0.109f, 0.525f, -0.202f);
            var waist = new Vector3(side * 0.035f, 0.414f, -0.239f);
            // hip uses -side, so the strap that starts at the right shoulder ends at the left hip.
            // The two chains cross near the waist, where x is only ±0.035.
            var hip = new Vector3(-side * 0.186f, 0.249f, -0.188f);
            AddWardrobeBar(torso, shoulder, chest, 0.059f, 0.030f, leather);
            AddWardrobeBar(torso, chest, waist, 0.064f, 0.030f, leather);
            AddWardrobeBar(torso, waist, hip, 0.057f, 0.034f, leather);
            AddWardrobeProng(torso, shoulder, shoulder + new Vector3(side * 0.085f, 0.091f, -0.019f), 0.021f, wax);
            AddWardrobeProng(torso, chest, chest + new Vector3(side * 0.089f, 0.073f, -0.032f), 0.016f, wax);
            AddWardrobeProng(torso, hip, hip + new Vector3(-side * 0.081f, 0.043f, -0.044f), 0.015f, wax);
            AddEllipsoid(torso, waist, new Vector3(0.051f, 0.034f, 0.019f), wax);
        }
    }

    /// <summary>
    /// A sculpted hide backing in the Coat shape, then seven bone plates across the chest, fanned
    /// out from the centre.
    /// </summary>
    private static void AddBoneGorget(Node3D torso)
    {
        StandardMaterial3D hide = ClothMaterial(new Color("#584842"), 0.78f);
        StandardMaterial3D bone = MakeMaterial(new Color("#b0a088"), 0f, roughness: 0.68f, metallic: 0f);
        AddSculpted(torso, "GorgetBacking", "bone-gorget-backing", 0.208f, [
            new(0.00f, 0.292f, 0.188f), new(0.37f, 0.293f, 0.181f), new(0.73f, 0.211f, 0.145f),
            new(1.00f, 0.098f, 0.102f),
        ], hide, new Vector3(0f, 0.577f, 0.008f), 0.010f, SculptShape.Coat);
        // normalized is 0 for the centre plate and 1 for the outer ones. At vertebra 3, y rises to
        // 0.679, z moves back to -0.149 along the squared curve, height shrinks from 0.096 to
        // 0.073, and the rotation becomes (-0.35, -0.27, -0.57). Negative vertebrae mirror these
        // values.
        for (int vertebra = -3; vertebra <= +3; ++vertebra)
        {
            float normalized = Mathf.Abs(vertebra) / 3f;
            AddEllipsoid(torso, new Vector3(vertebra * 0.057f, 0.624f + normalized * 0.055f,
                -0.190f + normalized * normalized * 0.041f),
                new Vector3(0.035f, 0.096f - normalized * 0.023f, 0.026f), bone,
                new Vector3(-0.35f, -vertebra * 0.09f, -vertebra * 0.19f));
        }
    }

    /// <summary>
    /// Draws a tapered segment from start to end. The primitive is centred at the midpoint and
    /// scaled to the segment length on Y, so start and end must differ for the direction to exist.
    /// </summary>
    private static void AddWardrobeProng(Node3D parent, Vector3 start, Vector3 end, float radius, Material material)
    {
        Vector3 delta = end - start;
        Node3D node = AddPrimitive(parent, WardrobeTaper, (start + end) * 0.5f, material,
            new Vector3(radius, delta.Length(), radius));
        // Rotates the taper's up axis onto the start-to-end direction with the shortest-arc
        // quaternion. This replaces any rotation AddPrimitive applied.
        node.Quaternion = new Quaternion(Vector3.Up, delta.Normalized());
    }

    /// <summary>
    /// Builds the whole wardrobe panel once, hidden, and wires every control. It must run after the
    /// nodes that ConnectWardrobe receives exist, including _onlinePanel.
    /// </summary>
    private void BuildAppearanceInterface(CanvasLayer layer, Button evidenceWardrobe)
    {
        // Loads the saved look and wardrobe state first, because the pickers below read their
        // initial selections from _playerAppearance.
        LoadWardrobe();
        // Preview starts as the equipped look, so EQUIP is disabled until a picker changes
        // something.
        _appearancePreview = _playerAppearance;
        _appearancePanel = new ColorRect
        {
            Color = new Color("#080c0c"), Size = new Vector2(1280, 720), Visible = false,
        };
        layer.AddChild(_appearancePanel);
        StyleMenuHeading(OnlineText(_appearancePanel, "Wardrobe", new Vector2(92, 44), new Vector2(440, 62), 42));
        _wardrobeBalance = OnlineText(_appearancePanel, "", new Vector2(769, 57), new Vector2(240, 36), 20);
        _wardrobeBalance.HorizontalAlignment = HorizontalAlignment.Right;
        _wardrobeBalance.AddThemeColorOverride("font_color", new Color("#dbc18a"));
        Button back = OnlineButton(_appearancePanel, "BACK", new Vector2(1032, 56), new Vector2(156, 40),
            CloseAppearance);
        AddMenuRule(_appearancePanel, new Vector2(92, 107), new Vector2(1096, 1));
        _hiderPreviewButton = OnlineButton(_appearancePanel, "HIDER PREVIEW", new Vector2(92, 593), new Vector2(236, 40),
            () => ShowAppearanceModel(false));
        _hunterPreviewButton = OnlineButton(_appearancePanel, "HUNTER PREVIEW", new Vector2(341, 593), new Vector2(236, 40),
            () => ShowAppearanceModel(true));
        // Both preview buttons toggle, and ShowAppearanceModel keeps exactly one pressed.
        _hiderPreviewButton.ToggleMode = true;
        _hunterPreviewButton.ToggleMode = true;

        StyleMenuHeading(OnlineText(_appearancePanel, "Hider", new Vector2(616, 136), new Vector2(270, 38), 24));
        OptionButton skin = AddAppearanceChoice("Skin tone", "skin", new Vector2(616, 183),
            (int)_playerAppearance.SkinTone, [
                ("Fair", (int)SkinTone.Fair), ("Light", (int)SkinTone.Light), ("Medium", (int)SkinTone.Medium),
                ("Olive", (int)SkinTone.Olive), ("Brown", (int)SkinTone.Brown), ("Deep", (int)SkinTone.Deep),
            ]);
        OptionButton hat = AddAppearanceChoice("Hat", "hat", new Vector2(910, 183), (int)_playerAppearance.Hat,
            WardrobeOptions("hat"));
        OptionButton coat = AddAppearanceChoice("Coat", "coat", new Vector2(616, 274), (int)_playerAppearance.Coat,
            WardrobeOptions("coat"));
        // Each handler copies the current preview with one field replaced, so earlier unsaved
        // picks in other pickers survive. GetItemId maps the picked index back to the enum value,
        // since items were added with explicit ids. Hider pickers keep whichever model is showing.
        skin.ItemSelected += index => PreviewAppearance(_appearancePreview with
        {
            SkinTone = (SkinTone)skin.GetItemId((int)index),
        }, _previewHunter);
        hat.ItemSelected += index => PreviewAppearance(_appearancePreview with
        {
            Hat = (SurvivorHat)hat.GetItemId((int)index),
        }, _previewHunter);
        coat.ItemSelected += index => PreviewAppearance(_appearancePreview with
        {
            Coat = (SurvivorCoat)coat.GetItemId((int)index),
        }, _previewHunter);
        AddMenuRule(_appearancePanel, new Vector2(616, 374), new Vector2(572, 1));
        StyleMenuHeading(OnlineText(_appearancePanel, "Hunter", new Vector2(616, 389), new Vector2(270, 38), 24));
        StyleMenuHeading(OnlineText(_appearancePanel, "Equipment", new Vector2(910, 389), new Vector2(270, 38), 24));
        OptionButton hunter = AddAppearanceChoice("Hunter outfit", "hunter", new Vector2(616, 435),
            (int)_playerAppearance.HunterAdornment, WardrobeOptions("hunter"));
        OptionButton flare = AddAppearanceChoice("Flare colour", "flare", new Vector2(910, 435),
            (int)_playerAppearance.FlareHue, WardrobeOptions("flare"));
        // Hunter outfit and flare colour always switch the preview to the hunter model, since they
        // only show there.
        hunter.ItemSelected += index => PreviewAppearance(_appearancePreview with
        {
            HunterAdornment = (HunterAdornment)hunter.GetItemId((int)index),
        }, true);
        flare.ItemSelected += index => PreviewAppearance(_appearancePreview with
        {
            FlareHue = (FlareHue)flare.GetItemId((int)index),
        }, true);
        _flarePreview = new ColorRect { Position = new Vector2(1158, 442), Size = new Vector2(28, 12), MouseFilter = Control.MouseFilterEnum.Ignore };
        _appearancePanel.AddChild(_flarePreview);
        AddMenuRule(_appearancePanel, new Vector2(616, 536), new Vector2(572, 1));
        _wardrobeStatus = OnlineText(_appearancePanel, "", new Vector2(616, 550), new Vector2(572, 50), 16);
        _wardrobeStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _wardrobeEquip = OnlineButton(_appearancePanel, "EQUIP", new Vector2(616, 603), new Vector2(572, 50),
            EquipWardrobe);
        StylePrimaryButton(_wardrobeEquip);
        // ConnectWardrobe opens the wardrobe from the evidence room and from Online Rooms; the
        // pickers and preview buttons above already have their handlers.
        ConnectWardrobe(skin, hat, coat, hunter, flare, back, evidenceWardrobe,
            OnlineButton(_onlinePanel, "WARDROBE", new Vector2(1050, 104), new Vector2(140, 35), () => { }));
    }

    /// <summary>
    /// Creates a labelled picker 29 pixels below its label, fills it with (name, id) pairs in array
    /// order, and registers it for price relabelling.
    /// </summary>
    private OptionButton AddAppearanceChoice(string label, string category, Vector2 position, int selected,
        (string Name, int Id)[] options)
    {
        OnlineText(_appearancePanel, label, position, new Vector2(278, 25), 16);
        var choice = new OptionButton
        {
            Position = position + new Vector2(0, 29), Size = new Vector2(278, 44), TooltipText = label,
        };
        StyleMenuButton(choice);
        _appearancePanel.AddChild(choice);
        foreach (var (name, identifier) in options)
            choice.AddItem(name, identifier);
        // Selection goes through the id, not the index. An id missing from options yields index
        // -1, which leaves nothing selected.
        choice.Select(choice.GetItemIndex(selected));
        // The stored options array keeps the same order as the items, which
        // RefreshWardrobeControls relies on when it relabels by index.
        _wardrobeChoices.Add((choice, category, options));
        return choice;
    }

    /// <summary>
    /// Reads an enum stored by name in the appearance section, with the fallback's name as the
    /// default.
    /// </summary>
    private static T ReadAppearanceChoice<T>(global::Godot.ConfigFile settings, string key, T fallback)
        where T : struct, Enum
    {
        string stored = (string)settings.GetValue(AppearanceSection, key, fallback.ToString());
        // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers that parse but
        // name no member. Anything unparseable or undefined returns fallback.
        return Enum.TryParse(stored, out T value) && Enum.IsDefined(value) ? value : fallback;
    }

    /// <summary>
    /// Stores the new preview before redrawing, because the model refresh and the control refresh
    /// both read _appearancePreview.
    /// </summary>
    private void PreviewAppearance(PlayerAppearance appearance, bool hunter)
    {
        _appearancePreview = appearance;
        ShowAppearanceModel(hunter);
        RefreshWardrobeControls();
    }

    private void ShowAppearanceModel(bool hunter)
    {
        _previewHunter = hunter;
        // The NoSignal setters keep the pair exclusive without firing the buttons' own handlers
        // again.
        _hiderPreviewButton.SetPressedNoSignal(!hunter);
        _hunterPreviewButton.SetPressedNoSignal(hunter);
        RefreshAppearancePreview();
    }

    /// <summary>
    /// Relabels every picker item with its price, then recomputes the balance, flare swatch, EQUIP
    /// state and status line from the current preview. An item whose cost is 0 shows just its name.
    /// </summary>
    private void RefreshWardrobeControls(string? feedback = null)
    {
        foreach (var (choice, category, options) in _wardrobeChoices)
            for (int index = 0; index < options.Length; ++index)
            {
                var (name, identifier) = options[index];
                int cost = WardrobeCost(category, identifier);
                choice.SetItemText(index, cost == 0 ? name : $"{name} · {cost} cr");
            }
        // missing is the total cost of every item in the preview that still has to be bought; 0
        // means it is all affordable already or free.
        int missing = FindWardrobePurchases(_appearancePreview).Sum(item => item.Cost);
        bool changed = _appearancePreview != _playerAppearance;
        _wardrobeBalance.Text = $"{_credits:N0} CREDITS";
        _flarePreview.Color = FlareTint(_appearancePreview.FlareHue);
        // With 120 credits and 150 missing, EQUIP is disabled, reads "UNLOCK & EQUIP · 150
        // CREDITS", and the status asks for 30 more credits in the warning colour.
        _wardrobeEquip.Disabled = !changed || missing > _credits;
        _wardrobeEquip.Text = missing > 0 ? $"UNLOCK & EQUIP · {missing} CREDITS" :
            changed ? "EQUIP" : "EQUIPPED";
        // A feedback message replaces the computed status text, but the colour below still follows
        // the credit check.
        _wardrobeStatus.Text = feedback ?? (missing > _credits
            ? $"Earn {missing - _credits} more credits to unlock this selection."
            : missing > 0 ? "Previewing locked items. Unlock them to wear them in a round."
            : changed ? "Equip this look for your next round." : "Earn credits for round wins, tags, and manor objectives.");
        _wardrobeStatus.AddThemeColorOverride("font_color", new Color(missing > _credits ? "#eeb384" : "#b7bcae"));
    }

    /// <summary>
    /// Buys any locked items in the preview and makes it the equipped look.
    /// </summary>
    private void EquipWardrobe()
    {
        WardrobeItem[] purchases = FindWardrobePurchases(_appearancePreview);
        int cost = purchases.Sum(item => item.Cost);
        // Re-checks what the button state enforces, so a call with nothing changed or too few
        // credits does nothing.
        if (_appearancePreview == _playerAppearance || cost > _credits)
            return;
        int balance = _credits - cost;
        var owned = _ownedCosmetics.Concat(purchases.Select(item => item.Key)).ToArray();
        // Saves the new balance, ownership and look before touching any field. If saving fails,
        // credits, owned items and the equipped look stay as they were and only the status
        // changes.
        if (!SaveWardrobe(_appearancePreview, balance, owned, _rewardedRounds))
        {
            RefreshWardrobeControls("Could not save your outfit. Try again.");
            return;
        }
        _credits = balance;
        // UnionWith ignores items already in the set, so owned keys that were in the array before
        // are not added twice.
        _ownedCosmetics.UnionWith(owned);
        _playerAppearance = _appearancePreview;
        RefreshWardrobeControls("Equipped for your next round.");
    }

    /// <summary>
    /// Hides the panel and restores whichever menu opened it, then forgets that caller.
    /// </summary>
    private void CloseAppearance()
    {
        _appearancePanel.Hide();
        _menu.Visible = _restoreTitleAfterAppearance;
        _appearanceReturnMenu?.Show();
        // Focus returns only to a control that still exists and is visible, since the menu it
        // belonged to may have been freed or hidden meanwhile.
        if (GodotObject.IsInstanceValid(_appearanceReturnFocus) &&
            _appearanceReturnFocus.IsVisibleInTree())
            _appearanceReturnFocus.GrabFocus();
        // Clearing both references makes the next opening set its own return target.
        _appearanceReturnFocus = null;
        _appearanceReturnMenu = null;
    }

    /// <summary>
    /// Returns true only when it consumed a cancel press to close the open wardrobe.
    /// </summary>
    private bool TryCloseAppearance(InputEvent inputEvent)
    {
        // The property pattern is false for a null panel as well as a hidden one, so this is safe
        // to call before the panel is built.
        if (_appearancePanel is not { Visible: true } ||
            !inputEvent.IsActionPressed("ui_cancel"))
            return false;
        CloseAppearance();
        // Marks the cancel press handled so no other input handler also reacts to it.
        GetViewport().SetInputAsHandled();
        return true;
    }
}

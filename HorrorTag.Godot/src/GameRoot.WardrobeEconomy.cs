/*
 * Manages the wardrobe credit wallet and the visuals shown around it. Casino spins check the
 * stake, roll through CasinoRules and commit the new balance through TrySaveWalletBalance, which
 * writes with SaveWardrobe before updating _credits in memory. LoadWardrobe and SaveWardrobe move
 * one config file's worth of state in and out of the shared fields: appearance, balance, owned
 * cosmetics, rewarded round keys, cache claims and case evidence. CreditResult pays a finished
 * round once, caches the result text per round and locale, and waits three seconds before retrying
 * a failed write. The file also builds a walking doll model and decides each frame whether the
 * watcher figure or corner eyes are shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime;
using System.Numerics;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;
using static System.MathF;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Godot.Vector3;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Builds the doll under _houseRoot, turned by yaw about the up axis. Body parts and limb
    /// pivots go on the "StitchedBody" child, while the label is a direct child of the doll, so
    /// transforms applied to the body node do not move the label.
    /// </summary>
    VoodooDollVisual BuildWalkingDoll(int floor, string title, Vector3 position, float yaw)
    {
        var doll = new Node3D { Name = "WalkingVoodooDoll", Position = position, Rotation = Vector3.Up * yaw };
        _houseRoot.AddChild(doll);
        var gait = new Node3D { Name = "StitchedBody" };
        doll.AddChild(gait);
        var cloth = MakeMaterial(new Color("#8c7661"), 0, LoadMansionSurface("rough_linen"), 2.8f, .94f);
        // Each limb hangs from a pivot: the capsule's centre sits half its length below the pivot,
        // so its top end touches the pivot. For length .2 the centre is .1 below. Rotating the
        // pivot therefore swings the limb from its top.
        Node3D Limb(float at, float dy, float length)
        {
            var pivot = new Node3D { Position = new Vector3(at, dy, 0) };
            gait.AddChild(pivot);
            AddPrimitive(pivot, new CapsuleMesh
            {
                Radius = .031f, Height = length, RadialSegments = 10, Rings = 4
            }, Vector3.Down * (length * .5f), cloth);
            return pivot;
        }

        var stain = MakeMaterial(new Color("#4b292c"), 0, null, 1, .74f);
        var seam = MakeMaterial(new Color("#473632"), 0, null, 1, .83f);
        var stitch = MakeMaterial(new Color("#e1c6a2"), .52f, null, 1, .58f);
        AddPrimitive(gait, new SphereMesh
        {
            Radius = .104f, Height = .206f, RadialSegments = 14, Rings = 7
        }, new Vector3(0, .53f, 0), cloth, new Vector3(.96f, 1.12f, .88f));
        AddPrimitive(gait, new CapsuleMesh
        {
            Radius = .092f, Height = .25f, RadialSegments = 12, Rings = 5
        }, new Vector3(0, .338f, .006f), cloth, new Vector3(1.03f, 1, .68f));
        // Two stitch boxes mirrored at x = ±.036, tilted in opposite directions about the back
        // axis.
        foreach (var side in new[] { -1f, 1 })
            AddPrimitive(gait, new BoxMesh { Size = new Vector3(.025f, .025f, .011f) },
                new Vector3(side * .036f, .55f, -.083f), stitch, null, Vector3.Back * (side * .24f));
        // Five seam boxes from x = -.028 to .028; the tilt changes sign across the row, .22 at
        // index -2 and -.22 at index 2.
        for (var stitchIndex = -2; stitchIndex <= 2; stitchIndex++)
            AddPrimitive(gait, new BoxMesh { Size = new Vector3(.007f, .019f, .006f) },
                new Vector3(stitchIndex * .014f, .506f, -.088f), seam, null, Vector3.Back * (-stitchIndex * .11f));
        AddPrimitive(gait, new BoxMesh
        {
            Size = new Vector3(.064f, .068f, .012f)
        }, new Vector3(.018f, .36f, -.061f), stain, null, Vector3.Back * .26f);
        var label = new Label3D
        {
            Text = title, Position = Vector3.Up * .77f,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, PixelSize = .0018f,
            FontSize = 38, OutlineSize = 8,
            Modulate = new Color("#d8b899"),
            VisibilityRangeEnd = 7, VisibilityRangeEndMargin = 2
        };
        doll.AddChild(label);
        // Limbs are ordered left upper, right upper, left lower, right lower. The upper pair sits
        // at height .424, x = ±.127, length .2; the lower pair at .226, x = ±.059, length .225.
        return new VoodooDollVisual(doll, gait, [
            Limb(-.127f, .424f, .2f), Limb(.127f, .424f, .2f), Limb(-.059f, .226f, .225f),
            Limb(.059f, .226f, .225f)
        ], label, floor);
    }

    /// <summary>Spin the slots with the given stake and save the payout.</summary>
    private bool TrySpinCasinoSlots(int stake, out CasinoSlotsResult result)
    {
        // Assigned first so the out value is defined on every early return.
        result = default;
        if (!CanPlaceCasinoStake(stake))
            return false;
        var spin = CasinoRules.SpinSlots(stake);
        // The spin is rolled before saving; if the save fails the outcome is discarded and the
        // balance is left unchanged.
        if (!TrySaveCasinoSpin(stake, spin.Payout))
            return false;
        result = spin;
        return true;
    }

    /// <summary>Spin the roulette wheel with the selected bet.</summary>
    private bool TrySpinCasinoRoulette(
        int stake, CasinoRouletteBet bet, out CasinoRouletteResult result)
    {
        result = default;
        // The bet is validated before any spin, so an invalid bet never reaches SpinRoulette or
        // the save.
        if (!CanPlaceCasinoStake(stake) || !CasinoRules.IsValidBet(bet))
            return false;
        var spin = CasinoRules.SpinRoulette(stake, bet);
        if (!TrySaveCasinoSpin(stake, spin.Payout))
            return false;
        result = spin;
        return true;
    }

    /// <summary>
    /// The stake may not exceed the current balance, so the debit alone can never take the wallet
    /// below zero.
    /// </summary>
    private bool CanPlaceCasinoStake(int stake) =>
        CasinoRules.IsValidStake(stake) && stake <= _credits;

    /// <summary>Debit a stake, credit its payout, and save the new balance.</summary>
    private bool TrySaveCasinoSpin(int stake, int payout) => TrySaveWalletBalance(
        (int)Math.Min(int.MaxValue, (long)_credits - stake + payout));

    /// <summary>
    /// Callers pass the finished balance. For a casino spin it is computed in long as credits -
    /// stake + payout and capped at int.MaxValue, e.g. 100 - 10 + 30 = 120.
    /// </summary>
    private bool TrySaveWalletBalance(int balance, string? cacheClaims = null)
    {
        // Every other saved field is written from current state, so only the balance changes; a
        // null cacheClaims makes SaveWardrobe serialize the current claims.
        if (!SaveWardrobe(_playerAppearance, balance, _ownedCosmetics,
                _rewardedRounds, cacheClaims))
            return false;
        // The in-memory balance changes only after the file write succeeds.
        _credits = balance;
        return true;
    }

    /// <summary>
    /// Returns name and value pairs for one category, in WardrobeItems order.
    /// </summary>
    static (string Name, int Id)[] WardrobeOptions(string category) =>
        WardrobeItems.Where(item => item.Category == category)
            .Select(item => (item.Name, item.Value)).ToArray();

    /// <summary>
    /// State is reset before reading, so a missing file leaves a zero balance and empty
    /// collections.
    /// </summary>
    private void LoadWardrobe()
    {
        _ownedCosmetics.Clear();
        _rewardedRounds = [];
        _caseEvidence.Clear();
        _credits = 0;
        // Claims are loaded from an empty string before the file is read, in line with the resets
        // above.
        LoadCreditCacheClaims(string.Empty);
        using var stored = new ConfigFile();
        if (stored.Load(WardrobeSettings) == Error.Ok)
        {
            // The balance is read as long and clamped to 0..int.MaxValue, so a negative stored
            // balance loads as 0.
            _credits = (int)Math.Clamp(
                (long)stored.GetValue("credits", "balance", 0), 0, int.MaxValue);
            var owned = ((string)stored.GetValue("credits", "owned", "")).Split(
                '|', StringSplitOptions.RemoveEmptyEntries);
            // Only paid items whose keys appear in the stored list become owned; free and unknown
            // keys are dropped.
            foreach (var item in WardrobeItems)
                if (item.Cost > 0 && owned.Contains(item.Key)) _ownedCosmetics.Add(item.Key);
            // Only the newest SavedRoundCount round keys are kept.
            _rewardedRounds = ((string)stored.GetValue("credits", "rounds", ""))
                .Split('|', StringSplitOptions.RemoveEmptyEntries)
                .TakeLast(SavedRoundCount).ToArray();
            LoadCreditCacheClaims((string)stored.GetValue("credits", "cache_claims", ""));
            foreach (var style in CaseMapRules.SupportedStyles)
            {
                // Masked with 3 so only the two low bits survive, e.g. a stored 7 loads as 3;
                // styles left at None get no entry.
                var evidence = (CaseEvidence)((long)stored.GetValue(
                    "evidence", CaseEvidenceKey(style), 0) & 3);
                if (evidence != CaseEvidence.None)
                    _caseEvidence[style] = evidence;
            }
            // OwnedOutfit swaps any paid hat, coat, hunter adornment or flare that is not owned
            // for FlatCap, FieldOlive, Classic or Ember; skin tone is not checked.
            _playerAppearance = OwnedOutfit(ReadOutfit(stored));
            RestoreMasteryRewards();
            return;
        }

        // Fall back to a pre-wallet install's appearance settings.
        using var legacy = new ConfigFile();
        // The load result is not checked. The outfit is still read from this file and filtered,
        // and credits stay at zero.
        legacy.Load("user://settings.cfg");
        _playerAppearance = OwnedOutfit(ReadOutfit(legacy));
    }

    /// <summary>Replace any paid item that is not owned with the free default.</summary>
    private PlayerAppearance OwnedOutfit(PlayerAppearance appearance) => appearance with
    {
        Hat = WardrobeCost("hat", (int)appearance.Hat) == 0 ? appearance.Hat : SurvivorHat.FlatCap,
        Coat = WardrobeCost("coat", (int)appearance.Coat) == 0 ? appearance.Coat : SurvivorCoat.FieldOlive,
        HunterAdornment = WardrobeCost("hunter", (int)appearance.HunterAdornment) == 0
            ? appearance.HunterAdornment : HunterAdornment.Classic,
        FlareHue = WardrobeCost("flare", (int)appearance.FlareHue) == 0
            ? appearance.FlareHue : FlareHue.Ember
    };

    /// <summary>
    /// Reads the five appearance choices in constructor order, each with its own default.
    /// </summary>
    static PlayerAppearance ReadOutfit(ConfigFile stored) => new(
        ReadAppearanceChoice(stored, "skin", SkinTone.Medium),
        ReadAppearanceChoice(stored, "hat", SurvivorHat.FlatCap),
        ReadAppearanceChoice(stored, "coat", SurvivorCoat.FieldOlive),
        ReadAppearanceChoice(stored, "hunter", HunterAdornment.Classic),
        ReadAppearanceChoice(stored, "flare", FlareHue.Ember));

    /// <summary>
    /// Writes a fresh file holding the whole wardrobe state. An evidence argument overrides one
    /// style's value, and combinedEvidence, when given, replaces _caseEvidence as the source for
    /// the other styles.
    /// </summary>
    private bool SaveWardrobe(
        PlayerAppearance appearance, int credits,
        IEnumerable<string> owned, string[] rounds, string? cacheClaims = null,
        (HouseStyle Style, CaseEvidence Evidence)? evidence = null,
        IReadOnlyDictionary<HouseStyle, CaseEvidence>? combinedEvidence = null)
    {
        using var settings = new ConfigFile();
        // Enum choices are stored by name.
        settings.SetValue(AppearanceSection, "skin", appearance.SkinTone.ToString());
        settings.SetValue(AppearanceSection, "hat", appearance.Hat.ToString());
        settings.SetValue(AppearanceSection, "coat", appearance.Coat.ToString());
        settings.SetValue(AppearanceSection, "hunter", appearance.HunterAdornment.ToString());
        settings.SetValue(AppearanceSection, "flare", appearance.FlareHue.ToString());
        settings.SetValue("credits", "balance", credits);
        settings.SetValue("credits", "owned", string.Join('|', owned));
        settings.SetValue("credits", "rounds", string.Join('|', rounds));
        settings.SetValue("credits", "cache_claims", cacheClaims ?? SerializeCreditCacheClaims());
        foreach (var style in CaseMapRules.SupportedStyles)
        {
            // Styles whose value is None are left out of the file.
            var value = evidence is { } update && update.Style == style
                ? update.Evidence
                : (combinedEvidence ?? _caseEvidence).GetValueOrDefault(style);
            if (value != CaseEvidence.None)
                settings.SetValue("evidence", CaseEvidenceKey(style), (int)value);
        }
        // The temporary file is written completely first, then moved over the real file with
        // overwrite, so a failed write leaves the previous save in place.
        if (settings.Save(TemporaryWardrobeSettings) != Error.Ok) return false;
        try
        {
            File.Move(ProjectSettings.GlobalizePath(TemporaryWardrobeSettings),
                ProjectSettings.GlobalizePath(WardrobeSettings), true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are turned into a warning and false; other exceptions
            // propagate.
            GD.PushWarning($"The wardrobe could not be saved ({exception.GetType().Name}).");
            return false;
        }
    }

    /// <summary>
    /// Lists paid items that are currently worn but not yet owned.
    /// </summary>
    private WardrobeItem[] FindWardrobePurchases(PlayerAppearance appearance) =>
        WardrobeItems.Where(item => item.Cost > 0
            && item.Selected(appearance) && !_ownedCosmetics.Contains(item.Key)).ToArray();

    /// <summary>
    /// Returns 0 when the matching item is free, already owned, or absent. For example, an unowned
    /// hat costing 40 gives 40, and 0 once owned.
    /// </summary>
    int WardrobeCost(string category, int value) => WardrobeItems
        .Where(item => item.Category == category && item.Value == value && !_ownedCosmetics.Contains(item.Key))
        .Select(item => item.Cost).FirstOrDefault();

    /// <summary>
    /// Returns the end-of-round credit banner, or an empty string when the round cannot earn
    /// credits.
    /// </summary>
    private string CreditResult(GameState state)
    {
        // Benchmarks, diagnostic scenes and hunter practice earn no credits.
        if (_benchmarkRunning || _eightPlayerDiagnostic || _caseRouteDiagnostic != null
            || IsHunterPractice(state) || state.Phase is not (RoundPhase.HauntedWon or RoundPhase.HidersWon)
            || !state.Actors.TryGetValue(_localActorId, out var actor) || actor.IsBot)
            return string.Empty;
        // Online rounds are keyed by lobby and round generation so each one pays once.
        var round = _onlineClient is { } online
            ? $"online/{online.Ticket.Lobby.Id:N}/{state.RoundGeneration}" : $"solo/{actor.Id:N}";
        // The locale is part of the cache key, so a language change rebuilds the text without
        // paying the round again.
        var locale = TranslationServer.GetLocale();
        if (_creditResultRound == round && _creditResultLocale == locale) return _creditResultText;
        // Mastery names survive a locale change within the same round but are cleared for a new
        // round.
        if (_creditResultRound != round) _creditResultMastery = [];

        var reward = RoundCreditRules.Earned(state, actor);
        var style = state.House.Style;
        var storedEvidence = _caseEvidence.GetValueOrDefault(style);
        // Recovered evidence is ORed into the stored bits, so a style's evidence only ever gains
        // bits.
        var loadedEvidence = storedEvidence | RecoverCaseEvidence(state, actor);
        // A round pays only with a positive reward and a key not already in the saved round list.
        var unrewarded = reward.Total > 0 && !_rewardedRounds.Contains(round);
        var masteredItems = UnawardedMasteryRewards((style, loadedEvidence));
        if (unrewarded || loadedEvidence != storedEvidence || masteredItems.Length > 0)
        {
            var writeFailed = GameText("Your round rewards could not be saved. Retrying…");
            // While the retry deadline is in the future, the failure text is returned without
            // attempting another write.
            if (Time.GetTicksMsec() < _creditWriteRetry) return writeFailed;
            // Summed in long and capped at int.MaxValue.
            var balance = unrewarded
                ? (int)Math.Min(int.MaxValue, (long)_credits + reward.Total) : _credits;
            var rounds = unrewarded
                ? _rewardedRounds.Append(round).TakeLast(SavedRoundCount).ToArray() : _rewardedRounds;
            // Mastered items are saved as owned in the same write; in-memory state is committed
            // only after it succeeds.
            if (!SaveWardrobe(_playerAppearance, balance,
                    _ownedCosmetics.Concat(masteredItems.Select(item => item.Key)),
                    rounds, evidence: (style, loadedEvidence)))
            {
                // Sets the next write attempt 3000 ms from now.
                _creditWriteRetry = Time.GetTicksMsec() + 3000;
                return writeFailed;
            }
            _rewardedRounds = rounds;
            _credits = balance;
            _ownedCosmetics.UnionWith(masteredItems.Select(item => item.Key));
            if (masteredItems.Length > 0) _creditResultMastery = masteredItems.Select(item => item.Name).ToArray();
            if (loadedEvidence != storedEvidence) _caseEvidence[style] = loadedEvidence;
        }

        // Reached after a successful save or when nothing needed saving; the retry deadline is
        // cleared.
        _creditResultRound = round;
        _creditResultLocale = locale;
        _creditWriteRetry = 0;
        var parts = new List<string>(3);
        if (reward.Win > 0) parts.Add(GameFormat("win +{0}", reward.Win));
        if (reward.Tags > 0) parts.Add(GameFormat("tags +{0}", reward.Tags));
        if (reward.Tasks > 0) parts.Add(GameFormat("objectives +{0}", reward.Tasks));
        // Parts appear in win, tags, objectives order and only when nonzero.
        _creditResultText = reward.Total > 0
            ? GameFormat("YOU EARNED {0} CREDITS  ·  {1}", reward.Total, string.Join("  ·  ", parts))
            : GameText("Earn wardrobe credits for wins, tags, and manor objectives.");
        if (_creditResultMastery.Length > 0)
            _creditResultText += $"\n{GameFormat("CASE MASTERY UNLOCKED · {0}", string.Join(", ", _creditResultMastery))}";
        return _creditResultText;
    }

    /// <summary>
    /// Shows the watcher only while hunting, when the local actor exists, the active watcher
    /// targets it, and it is not on the Haunted team; otherwise the presentation is reset.
    /// </summary>
    private void UpdateWatcherPresentation()
    {
        if (_simulation == null || _simulation.State.Phase != RoundPhase.Hunting
            || !_simulation.State.Actors.TryGetValue(_localActorId, out var local)
            || _simulation.State.HorrorDirector.ActiveWatcher is not { } watcher
            || watcher.TargetActorId != _localActorId || local.Team == Team.Haunted)
        { ResetWatcherPresentation(); return; }
        // A new position or floor starts a fresh encounter, clearing both seen flags.
        if (_watcherVisualAnchor != watcher.Position || _watcherVisualFloor != watcher.Floor)
        { _watcherVisualAnchor = watcher.Position; _watcherVisualFloor = watcher.Floor;
            _watcherWasSeen = _watcherLookedAway = false; }

        // Test the watcher against the camera's view direction and vertical field of view.
        var delta = watcher.Position - local.Position;
        // Forward direction from yaw; yaw 0 gives (0, -1).
        var forward = new Vector2(-MathF.Sin(_yaw), -MathF.Cos(_yaw));
        // Cosine between the view direction and the watcher. At almost zero distance it is set to
        // -1, so the watcher cannot be seen.
        var facing = delta.LengthSquared() > .001f ? Vector2.Dot(forward, Vector2.Normalize(delta)) : -1;
        var cornerPosition = Vector2.Zero;
        var hiddenInCorner = watcher.Pose == WatcherPose.Standing && HorrorDirectorRules
            .TryGetCornerCoverDirection(_simulation.State.House, watcher.Floor, watcher.Position,
                out cornerPosition);
        var lookHeight = GetActorBaseHeight(local) + local.VerticalPosition
            + GetLocalEyeHeight(local);
        // The target height depends on the pose: 1.51 when hidden in a corner, .89 crouched and 1.25
        // standing, added to the floor's base height.
        var pitch = float.Atan2(watcher.Floor * FloorHeight + (hiddenInCorner ? 1.51f
            : watcher.Pose == WatcherPose.Crouched ? .89f : 1.25f) - lookHeight, delta.Length());
        // The pitch difference must fall within 51% of the camera FOV, e.g. 38.25° for a 75° FOV.
        var vertical = MathF.Abs(_pitch - pitch) <= Mathf.DegToRad(_camera.Fov * .51f);
        var lineClear = HorrorDirectorRules.HasWatcherSightline(_simulation.State, local, watcher);
        // Facing ≥ .55 means within about 56.6° of straight ahead.
        var seen = !_watcherLookedAway && facing >= .55f && vertical && lineClear;
        // Once seen and then lost, looked-away latches and keeps the visuals hidden until the
        // anchor changes.
        if (_watcherWasSeen && !seen) _watcherLookedAway = true;
        if (!seen || _watcherLookedAway)
        { HideWatcherVisuals(); return; }
        // Counts as properly seen once the watcher is Noticed or the player faces it within about
        // 45.6° (cosine .7).
        _watcherWasSeen |= watcher.Phase == WatcherEventPhase.Noticed || facing >= .7f;
        // A small time offset: offline, the accumulator clamped to 0..0.05; online, seconds since
        // the last snapshot clamped to 0..0.1.
        var alpha = _onlineClient == null ? Math.Clamp((float)_accumulator, 0, 0.05f)
            : Math.Clamp((Time.GetTicksMsec() - _onlineSnapshotAt) / 1000f, 0, 0.1f);
        // The omen timer runs only in the Noticed phase, otherwise 0.
        var omen = watcher.Phase == WatcherEventPhase.Noticed ? watcher.PhaseTime + alpha : 0f;
        // Horizontal bearing from the player to the watcher, as atan2(x, y).
        var bearing = MathF.Atan2(delta.X, delta.Y);
        if (hiddenInCorner)
        { _watcherFigure?.Hide(); ShowCornerEyes(watcher, cornerPosition, bearing, omen); return; }
        _watcherCornerEyes?.Hide(); ShowStandingWatcher(watcher, bearing, omen);
    }

    private void HideWatcherVisuals()
    { _watcherFigure?.Hide(); _watcherCornerEyes?.Hide(); }

    /// <summary>
    /// Clearing the anchor makes the next qualifying watcher start with fresh seen flags.
    /// </summary>
    private void ResetWatcherPresentation()
    { _watcherVisualAnchor = null; HideWatcherVisuals(); }
}

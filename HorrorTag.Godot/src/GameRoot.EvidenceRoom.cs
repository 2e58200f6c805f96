/*
 * Builds and drives the Escape-mode prompts and shortcut visuals, the Evidence Room menu,
 * case-evidence recovery and game shutdown for the game root. Escape prompts and the shortcut
 * grate read the live simulation state, and PresentEscapeShortcut repaints the visuals that
 * BuildEscapeShortcut created. The Evidence Room's dossier picker uses HouseStyle byte values as
 * item ids, and the archive picker uses indexes into _archiveChoices. Both are refreshed each time
 * the room becomes visible, and a one-second timer re-checks the weekly challenge while the room
 * is shown. ExitGame runs only once and leaves any online match before it stops audio and quits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Returns null when no prompt applies. Checks run in priority order: seal, then shortcut
    /// handle, then backup fuse box, then exit proximity, so a hider at a seal never sees the exit
    /// text.
    /// </summary>
    private string? EscapeInteractionPrompt(GameState state, ActorState actor, string interactKey)
    {
        EscapeState? escape = state.Escape;
        if (escape is null || state.Phase != RoundPhase.Hunting)
        {
            return null;
        }
        if (actor.Team == Team.Hider)
        {
            EscapeSeal? reachable = EscapeRules.FindReachableSeal(state, actor);
            if (reachable is not null)
            {
                // The backup label applies only when a backup circuit floor exists and the
                // reachable seal is the first seal. In that case the prompt says MAIN SEAL instead
                // of MANOR SEAL.
                bool backup = escape.BackupCircuitFloor is not null && reachable == escape.Seals[0];
                if (reachable.InteractingActorId == actor.Id)
                {
                    // Remaining ticks times the fixed step gives seconds. For example,
                    // CompleteAtTick 130 at Tick 100 with a FixedDelta of 1/60 gives 0.5s.
                    // MathF.Max keeps the shown value from going negative once the tick passes
                    // completion.
                    float duration = (reachable.CompleteAtTick - state.Tick) * _simulation!.Config.FixedDelta;
                    return GameFormat("BREAKING THE SEAL  {0:0.0}s  ·  STAY CLOSE", new object[]{MathF.Max(0, duration)});
                }
                // A free seal offers the interact key. A seal that another actor is breaking only
                // reports that it is busy.
                return reachable.InteractingActorId is null
                    ? GameFormat(backup ? "{0}  BREAK MAIN SEAL" : "{0}  BREAK MANOR SEAL", new object[]{interactKey})
                    : GameText("A HIDER IS BREAKING THE SEAL");
            }
        }
        // Unlike the seal check, this applies to actors of either team.
        if (EscapeShortcutRules.FindReachableHandle(state, actor) is { } shortcutHandle)
        {
            // When this handle's side is already armed, the prompt points to the opposite handle
            // instead of offering another pull.
            return escape.Shortcut?.ArmedSide == shortcutHandle.Side
                ? GameFormat("HANDLE {0} ARMED · REACH THE OTHER SIDE", new object[]{shortcutHandle.Side})
                : GameFormat("{0}  PULL SHORTCUT HANDLE {1}", new object[]{interactKey, shortcutHandle.Side});
        }
        // Applies only to a hider in a non-mission escape while the exit is still locked, and only
        // when the usable fuse box sits on the backup circuit floor.
        if (!escape.RequiresMission && actor.Team == Team.Hider && !escape.ExitUnlocked
            && escape.BackupCircuitFloor is { } backupFloor
            && FuseCircuitRules.FindUsable(state, actor)?.Floor == backupFloor)
        {
            // An actor who already has a fuse puzzle floor gets an empty string rather than null.
            return actor.FusePuzzleFloor is null
                ? interactKey + "  " + GameText("OPEN EXIT FUSE BOX")
                : "";
        }
        // Compares the squared distance with 6.25, which is a radius of 2.5, and avoids a square
        // root. Only floor 0 counts.
        if (actor.Floor == 0
            && System.Numerics.Vector2.DistanceSquared(actor.Position, escape.ExitPosition) <= 6.25f)
        {
            // When the exit is locked, the hint depends on the mode: mission objective first, then
            // the backup-power variant, then the two-seal variant.
            return escape.ExitUnlocked
                ? GameText("EXIT OPEN")
                : escape.RequiresMission
                    ? GameFormat("EXIT SEALED  ·  HOLD {0} FOR YOUR OBJECTIVE", new object[]{KeyCap("show_reference")})
                    : escape.BackupCircuitFloor is { } _
                        ? GameText("EXIT SEALED  ·  CHECK MAIN SEAL AND BACKUP POWER")
                        : GameText("EXIT SEALED  ·  BREAK BOTH MANOR SEALS");
        }
        return null;
    }

    /// <summary>
    /// Any phase other than HidersWon gets the losing title for Case, Escape and Ritual. Other
    /// match modes always get the dawn title.
    /// </summary>
    private static string RoundResultsTitle(GameState state) => GameText(state.MatchMode switch
    {
        MatchMode.Case => state.Phase == RoundPhase.HidersWon ? "THE CASE IS CLOSED" : "THE CASE IS UNRESOLVED",
        MatchMode.Escape => state.Phase == RoundPhase.HidersWon ? "THE HIDERS ESCAPED" : "THE MANOR HELD",
        MatchMode.Ritual => state.Phase == RoundPhase.HidersWon ? "THE RITUAL BROKE THE CURSE" : "THE MANOR CLAIMED THE RELICS",
        _ => "DAWN HAS COME",
    });

    /// <summary>Shortcut grates are a permanent cover for their exact doors, including active lever windows.</summary>
    private bool ShowsEscapeGrate(int doorId)
    {
        // Reports a grate only when the visual was built and the shortcut is still closed, and
        // only for the shortcut's own door id.
        if (_escapeShortcutVisual is not null && _simulation?.State.Escape?.Shortcut is { IsOpened: false } shortcut)
        {
            return shortcut.DoorId == doorId;
        }
        return false;
    }

    /// <summary>Permanent opposite-door grate and two named lever handles. Handle A/B are assigned once.</summary>
    private void BuildEscapeShortcut(EscapeShortcutState? shortcut)
    {
        // Cleared first, so any early return below leaves no visual, and PresentEscapeShortcut and
        // ShowsEscapeGrate then do nothing.
        _escapeShortcutVisual = null;
        HouseState? house = _simulation?.State.House;
        // Building needs the door and both side handles. If any lookup fails, nothing is built.
        if (shortcut is null || house is null || !house.Doors.TryGetValue(shortcut.DoorId, out DoorState? door)
            || EscapeShortcutRules.GetHandle(house, door.Id, EscapeShortcutSide.A) is not { } first
            || EscapeShortcutRules.GetHandle(house, door.Id, EscapeShortcutSide.B) is not { } second)
        {
            return;
        }

        StandardMaterial3D steel = MakeMaterial(new Color("#413b31"), 0f, null, 1f, 0.75f, 0.57f);
        StandardMaterial3D wornIron = MakeMaterial(new Color("#655444"), 0f, null, 1f, 0.67f,
            0.62f);
        StandardMaterial3D grip = MakeMaterial(new Color("#ac8758"), 0f, null, 1f, 0.59f, 0.53f);
        Vector3 position = SpatialPosition(door.Position, door.Floor, 0f);
        // Horizontal doors keep the default facing. Other orientations turn the grate a quarter
        // turn about Y so it spans the doorway.
        var root = new Node3D
        {
            Name = $"EscapeShortcut{door.Id}", Position = position,
            Rotation = new Vector3(0, door.Orientation == DoorOrientation.Horizontal ? 0f : MathF.PI / 2f, 0f),
        };
        _houseRoot.AddChild(root);
        // One unit box is shared by every grate piece. Each instance transform scales it into a
        // bar, rail or post.
        var grate = new BoxMesh { Size = Vector3.One };
        var parts = new List<Transform3D>();
        // Collects each piece as a scaled transform at its centre, to be fed into one MultiMesh
        // below.
        void Cage(Vector3 center, Vector3 scale)
        {
            parts.Add(new Transform3D(Basis.Identity.Scaled(scale), center));
        }
        // Thirteen vertical bars spaced 0.162 apart, spanning x from -0.972 to 0.972.
        for (int bar = -6; bar <= 6; bar++)
        {
            Cage(new Vector3(bar * 0.162f, 1.435f, 0f), new Vector3(0.053f, 2.84f, 0.079f));
        }
        // Four horizontal rails, each 2.07 wide, at fixed heights.
        foreach (float y in new[] { 0.17f, 0.86f, 1.96f, 2.69f })
        {
            Cage(new Vector3(0f, y, 0f), new Vector3(2.07f, 0.092f, 0.106f));
        }
        // Two side posts at x = ±1.004, just outside the outermost bars.
        foreach (float side in new[] { -1f, 1f })
        {
            Cage(new Vector3(side * 1.004f, 1.44f, 0f),
                new Vector3(0.076f, 2.86f, 0.11f));
        }
        // Holds 13 bars, 4 rails and 2 posts, so 19 instances. TransformFormat is assigned before
        // InstanceCount because Godot allows changing the format only while the count is zero.
        var multimesh = new MultiMesh
        {
            Mesh = grate, TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount = parts.Count,
        };
        for (int i = 0; i < parts.Count; i++)
        {
            multimesh.SetInstanceTransform(i, parts[i]);
        }
        var grille = new MultiMeshInstance3D
        {
            Name = "LockedGrate", Multimesh = multimesh, MaterialOverride = steel,
        };
        root.AddChild(grille);
        AddPrimitive(grille, new BoxMesh { Size = new Vector3(0.30f, 0.23f, 0.15f) }, Vector3.Up * 1.4f,
            wornIron, name: "DeadboltCarrier");
        ShortcutLever leverI = CreateLever(first, "I", steel, wornIron, grip, door, grate);
        ShortcutLever leverII = CreateLever(second, "II", steel, wornIron, grip, door, grate);
        _escapeShortcutVisual = new ShortcutVisual(grille, leverI, leverII);
        // Applies the current shortcut state straight away, so a shortcut that is already armed or
        // opened shows correctly when built.
        PresentEscapeShortcut(shortcut);
    }

    /// <summary>
    /// Can be called repeatedly with fresh state. It only sets visibility, rotation and emission
    /// and creates no nodes.
    /// </summary>
    private void PresentEscapeShortcut(EscapeShortcutState? shortcut)
    {
        if (shortcut is null || _escapeShortcutVisual is not { } visual)
        {
            return;
        }
        visual.Grate.Visible = !shortcut.IsOpened;
        // Index 0 is lever A and index 1 is lever B. A lever counts as pulled when its side is the
        // armed side.
        for (int index = 0; index < 2; index++)
        {
            ShortcutLever lever = index == 0 ? visual.A : visual.B;
            bool pulled = shortcut.ArmedSide == lever.Side;
            // Once the shortcut is opened, both levers take the pulled angle, whichever side was
            // armed.
            lever.Pivot.Rotation = new Vector3(0f, 0f, pulled || shortcut.IsOpened ? -1.12f : 0.12f);
            lever.Witness.Emission = new Color(shortcut.IsOpened ? "#7b9c6b" : pulled ? "#e4a457" :
                "#663127");
            lever.Witness.EmissionEnergyMultiplier = pulled || shortcut.IsOpened ? 0.7f : 0.15f;
        }
    }

    private Button BuildEvidenceRoom(CanvasLayer layer)
    {
        // A full 1280×720 backdrop that starts hidden. Its VisibilityChanged handler below does
        // the refreshing.
        _evidenceRoom = new ColorRect
        {
            Name = "EvidenceRoom",
            Color = new Color("#101618"),
            Size = new Vector2(1280f, 720f),
            Visible = false,
        };
        layer.AddChild(_evidenceRoom);
        StyleMenuHeading(OnlineText(_evidenceRoom, "Evidence Room", new Vector2(90f, 48f), new Vector2(565f, 62f), 43));
        OnlineButton(_evidenceRoom, "BACK", new Vector2(1030f, 58f), new Vector2(160f, 40f), CloseEvidenceRoom);
        AddMenuRule(_evidenceRoom, new Vector2(90f, 125f), new Vector2(1100f, 1f));

        var dossierPanel = new Panel { Position = new Vector2(90f, 153f), Size = new Vector2(632f, 455f) };
        dossierPanel.AddThemeStyleboxOverride("panel",
            HudPanelStyle(new Color("#151c1d"), new Color("#655441"), 1));
        _evidenceRoom.AddChild(dossierPanel);
        StyleMenuHeading(OnlineText(dossierPanel, "Case dossiers", new Vector2(26f, 21f),
            new Vector2(580f, 46f), 29));
        _dossierMap = CreateEvidencePicker(dossierPanel, "Case location", new Vector2(26f, 78f),
            new Vector2(580f, 44f));
        // Item ids are the HouseStyle byte values. RefreshDossier casts the id back to a style,
        // and OpenCaseFromEvidence reuses it as a solo map id.
        foreach (HouseStyle style in CaseMapRules.SupportedStyles)
        {
            _dossierMap.AddItem(MapName(style), (byte)style);
        }
        // The dossier map is preselected on the Observatory. Ids here are HouseStyle byte values.
        _dossierMap.Select(_dossierMap.GetItemIndex((byte)HouseStyle.Observatory));
        _dossierMap.ItemSelected += _ => RefreshDossier();
        _caseBriefing = OnlineText(dossierPanel, "", new Vector2(27f, 135f), new Vector2(573f, 65f), 18);
        _caseBriefing.Name = "CaseBriefing";
        AddMenuRule(dossierPanel, new Vector2(27f, 199f), new Vector2(578f, 1f));
        _mainEvidenceHeading = OnlineText(dossierPanel, "", new Vector2(27f, 214f),
            new Vector2(560f, 25f), 15);
        _mainEvidence = OnlineText(dossierPanel, "", new Vector2(27f, 241f), new Vector2(574f, 46f), 17);
        _mainEvidence.Name = "MainCaseEvidence";
        _alternateEvidenceHeading = OnlineText(dossierPanel, "", new Vector2(27f, 295f),
            new Vector2(560f, 25f), 15);
        _alternateEvidence = OnlineText(dossierPanel, "", new Vector2(27f, 323f), new Vector2(574f, 46f), 17);
        _alternateEvidence.Name = "AlternateCaseEvidence";
        _investigateCase = OnlineButton(dossierPanel, "INVESTIGATE", new Vector2(26f, 383f),
            new Vector2(580f, 47f), OpenCaseFromEvidence);
        StylePrimaryButton(_investigateCase);
        // Sits over the right half of the Investigate button's area. RefreshDossier shrinks that
        // button to 282 wide for the Observatory, so 26 + 282 ends at 308, just before this button
        // at 324.
        _evidencePrologue = OnlineButton(dossierPanel, "PLAY PROLOGUE", new Vector2(324f, 383f),
            new Vector2(282f, 47f), async () => await StartObservatoryPrologue());
        _evidencePrologue.TooltipText = "Investigate the missing astronomer in a short solo case.";
        BuildSoloPrologueEntry();
        BuildStoryFieldNotes(layer, dossierPanel);

        StyleMenuHeading(OnlineText(_evidenceRoom, "Weekly and archive", new Vector2(748f, 153f),
            new Vector2(442f, 42f), 27));
        _caseArchive = CreateEvidencePicker(_evidenceRoom, "Weekly and archived challenges",
            new Vector2(748f, 209f), new Vector2(442f, 44f));
        _caseArchive.ItemSelected += _ => RefreshArchiveInfo();
        _archiveInfo = OnlineText(_evidenceRoom, "", new Vector2(748f, 264f), new Vector2(442f, 48f), 17);
        OnlineButton(_evidenceRoom, "PLAY SOLO", new Vector2(748f, 323f), new Vector2(214f, 44f), PlayArchivedCase);
        OnlineButton(_evidenceRoom, "HOST PRIVATE", new Vector2(976f, 323f), new Vector2(214f, 44f),
            async () => await HostArchivedCase());
        _archiveStatus = OnlineText(_evidenceRoom, "", new Vector2(748f, 375f), new Vector2(442f, 57f), 15);
        AddMenuRule(_evidenceRoom, new Vector2(748f, 445f), new Vector2(442f, 1f));
        _evidenceBalance = OnlineText(_evidenceRoom, "", new Vector2(748f, 464f), new Vector2(442f, 40f), 18);
        _evidenceBalance.Name = "EvidenceCredits";
        OnlineText(_evidenceRoom, "Spend earned credits on outfits and gear.",
            new Vector2(748f, 507f), new Vector2(442f, 35f), 17);
        var wardrobe = new Button
        {
            Name = "EvidenceWardrobe", Text = "OPEN WARDROBE",
            Position = new Vector2(748f, 555f), Size = new Vector2(214f, 49f),
        };
        StyleMenuButton(wardrobe);
        _evidenceRoom.AddChild(wardrobe);
        BuildCloudCaseProfile();
        BuildCaseSurvivorSelection(layer);
        BuildPracticeMenu(layer);

        // Ticks every second, even if the time scale changes. RefreshCaseArchive rebuilds nothing
        // unless the week or locale changed.
        var archiveRefresh = new Timer
        {
            Name = "WeeklyArchiveRefresh", WaitTime = 1d, IgnoreTimeScale = true,
        };
        _evidenceRoom.AddChild(archiveRefresh);
        archiveRefresh.Timeout += RefreshCaseArchive;
        // On hide, the timer is stopped. On show, credits, dossier and archive are refreshed
        // before the timer starts, so stale text is never displayed.
        _evidenceRoom.VisibilityChanged += () =>
        {
            if (!_evidenceRoom.IsVisibleInTree())
            {
                archiveRefresh.Stop();
                return;
            }
            // _credits is read on every show, so the balance reflects credits earned since the
            // last visit.
            _evidenceBalance.Text = GameFormat("{0:N0} WARDROBE CREDITS", new object[]{_credits});
            RefreshDossier();
            RefreshCaseArchive();
            archiveRefresh.Start();
        };
        return wardrobe;
    }

    private static OptionButton CreateEvidencePicker(Control parent, string label, Vector2 position, Vector2 size)
    {
        // FitToLongestItem is off, so long challenge titles do not resize the picker beyond its
        // given size.
        var picker = new OptionButton
        {
            Position = position,
            Size = size,
            TooltipText = label,
            FitToLongestItem = false,
        };
        StyleMenuButton(picker);
        parent.AddChild(picker);
        return picker;
    }

    private void OpenEvidenceRoom()
    {
        HideTitleForOverlay();
        ShowEvidenceRoom();
    }

    private void ShowEvidenceRoom()
    {
        _evidenceRoom.Show();
        _dossierMap.GrabFocus();
    }

    private void CloseEvidenceRoom()
    {
        // Closing is refused while an online operation is running.
        if (_onlineBusy)
        {
            return;
        }
        _evidenceRoom.Hide();
        RestoreTitleAfterOverlay();
    }

    /// <summary>
    /// Practice and survivor-selection overlays get the input first. A cancel press then closes
    /// field notes before the room itself is checked, so field notes close even when the room is
    /// hidden.
    /// </summary>
    private bool TryCloseEvidenceRoom(InputEvent input)
    {
        if (TryClosePractice(input) || TryCloseCaseSurvivorSelection(input))
        {
            return true;
        }
        if (!input.IsActionPressed("ui_cancel"))
        {
            return false;
        }
        if (_fieldNotesPanel.Visible)
        {
            CloseStoryFieldNotes();
        }
        else if (!_evidenceRoom.Visible)
        {
            // Returns false so the caller can handle cancel elsewhere when the room is not open.
            return false;
        }
        else if (_cloudCasePanel.Visible)
        {
            CloseCloudCases();
        }
        else
        {
            CloseEvidenceRoom();
        }
        // Marks the cancel as consumed so no other handler also reacts to it.
        GetViewport().SetInputAsHandled();
        return true;
    }

    private void OpenCaseFromEvidence()
    {
        if (_onlineBusy)
        {
            return;
        }
        _evidenceRoom.Hide();
        // Case mode is selected before OpenSoloSetup so the setup opens in Case mode. The map is
        // copied after setup opens.
        _soloMode.Select(_soloMode.GetItemIndex((int)MatchMode.Case));
        OpenSoloSetup(tag: false);
        // The dossier's selected id is looked up as an id in the solo map list, so both lists must
        // use the same HouseStyle byte ids.
        _soloMap.Select(_soloMap.GetItemIndex(_dossierMap.GetSelectedId()));
        RefreshSoloBriefing();
        RefreshSoloPrologueEntry();
        // Set only after setup succeeds on the main thread, marking that the solo screen was
        // reached from the Evidence Room.
        _soloFromEvidence = true;
        _soloStartButton.GrabFocus();
    }

    private void RefreshDossier()
    {
        // Converts the item id back through byte to HouseStyle, which reverses how the items were
        // added.
        HouseStyle style = (HouseStyle)(byte)_dossierMap.GetSelectedId();
        // Styles with no recorded entry get the enum's default value.
        CaseEvidence routes = _caseEvidence.GetValueOrDefault(style);
        bool prologue = style == HouseStyle.Observatory;
        _caseBriefing.Text = CaseBriefing(style);
        _evidencePrologue.Visible = prologue;
        // Only the width changes: half width beside the prologue button for the Observatory, and
        // full width otherwise.
        _investigateCase.Size = new Vector2(prologue ? 282f : 580f, _investigateCase.Size.Y);
        _mainEvidenceHeading.Text = GameText(CaseMapRules.GetSite(style,
            ObservatoryCaseSiteKind.DomeExit).Name).ToUpperInvariant();
        _alternateEvidenceHeading.Text = GameText(CaseMapRules.GetSite(style,
            ObservatoryCaseSiteKind.GarageExit).Name).ToUpperInvariant();
        _mainEvidence.Text = EvidenceText(CaseEvidence.Main, ObservatoryCaseSiteKind.Darkroom);
        _alternateEvidence.Text = EvidenceText(CaseEvidence.Alternate, ObservatoryCaseSiteKind.WorkshopCrank);

        // A recorded route shows a confirmation. An unrecorded one names its starting site: the
        // Darkroom for the main route and the WorkshopCrank for the alternate.
        string EvidenceText(CaseEvidence route, ObservatoryCaseSiteKind first) =>
            routes.HasFlag(route) ? GameText("Recorded in your evidence.") :
                GameFormat("Unrecorded. Start at {0}.",
                    new object[]{GameText(CaseMapRules.GetSite(style, first).Name)});
    }

    /// <summary>
    /// The weekly challenge is keyed on the current UTC date, not local time.
    /// </summary>
    private void RefreshCaseArchive() =>
        RefreshCaseArchive(DateOnly.FromDateTime(DateTime.UtcNow));

    private void RefreshCaseArchive(DateOnly utcDay)
    {
        string locale = TranslationServer.GetLocale();
        CaseChallenge weekly = CaseSchedule.Weekly(utcDay);
        // Fast path: if the list exists and the locale has not changed, only slot 0 is checked.
        // When the week rolls over, it is replaced in place without rebuilding the list.
        if (_archiveChoices.Count > 0 && _archiveLocale == locale)
        {
            if (_archiveChoices[0] == weekly)
            {
                return;
            }
            _archiveChoices[0] = weekly;
            _caseArchive.SetItemText(0, GameFormat("This week · {0}", new object[]{GameText(weekly.Title)}));
            // The info text is redone only when the weekly item, id 0, is the one selected.
            if (_caseArchive.GetSelectedId() == 0)
            {
                RefreshArchiveInfo();
            }
            return;
        }
        // The selected id is kept across the rebuild. Ids are indexes into _archiveChoices: weekly
        // is 0 and archived cases are 1, 2 and so on. The separator adds no choice entry.
        int selected = _archiveChoices.Count > 0 ? _caseArchive.GetSelectedId() : 0;
        _archiveLocale = locale;
        _archiveChoices.Clear();
        _archiveChoices.Add(weekly);
        _caseArchive.Clear();
        _caseArchive.AddItem(GameFormat("This week · {0}", new object[]{GameText(weekly.Title)}), 0);
        _caseArchive.AddSeparator(GameText("Archive"));
        foreach (CaseChallenge archived in CaseSchedule.All)
        {
            // The id is read before Add, so it equals the new entry's index. For example, the
            // first archived case gets id 1.
            _caseArchive.AddItem(GameText(archived.Title), _archiveChoices.Count);
            _archiveChoices.Add(archived);
        }
        _caseArchive.Select(_caseArchive.GetItemIndex(selected));
        RefreshArchiveInfo();
    }

    /// <summary>
    /// The selected id indexes straight into _archiveChoices, which relies on the id scheme used in
    /// RefreshCaseArchive.
    /// </summary>
    private CaseChallenge SelectedArchiveCase => _archiveChoices[_caseArchive.GetSelectedId()];

    private void RefreshArchiveInfo()
    {
        CaseChallenge challenge = SelectedArchiveCase;
        // Two lines: map and difficulty, then the seed and version numbers that identify the
        // challenge.
        _archiveInfo.Text = GameText(MapName(challenge.Style)) + " · " +
            GameText(challenge.Difficulty.ToString()) + "\n" +
            GameFormat("Seed {0} · Rules v{1} · Map v{2}", new object[]{
                challenge.Seed, challenge.RulesVersion, challenge.ContentVersion});
        // Clears any earlier status message whenever a different challenge is shown.
        _archiveStatus.Text = string.Empty;
    }

    private void PlayArchivedCase()
    {
        if (_onlineBusy)
        {
            return;
        }
        CaseChallenge challenge = SelectedArchiveCase;
        _evidenceRoom.Hide();
        // Passes the challenge itself so the solo match uses its seed and settings.
        LoadSoloMatch(MatchMode.Case, challenge.Difficulty, challenge);
    }

    private async Task HostArchivedCase()
    {
        CaseChallenge challenge = SelectedArchiveCase;
        // The room is hidden only if an online client exists after the room is created. Otherwise
        // it stays open, presumably showing the outcome.
        await CreateFriendsNightRoom(MatchMode.Case, challenge);
        if (_onlineClient is not null)
        {
            _evidenceRoom.Hide();
        }
    }

    /// <summary>
    /// Styles not listed get a generic briefing.
    /// </summary>
    private static string CaseBriefing(HouseStyle style) => GameText(style switch
    {
        HouseStyle.Victorian => "The chapel bell rang at 11:59 on three nights. The night staff left their coats on the pegs.",
        HouseStyle.Asylum => "The ward register ends at 11:59. The same three names were signed on three different nights.",
        HouseStyle.HuntingLodge => "A hunter’s watch stopped at 11:59. Every night the creek beacon answers the same whistle.",
        HouseStyle.Farmhouse => "The farmhouse clocks stopped at 11:59. Someone keeps lighting a lamp between the chimes.",
        HouseStyle.FloodedEstate => "Each pump log ends at 11:59. The water reaches the same step even after the cellar is drained.",
        HouseStyle.Observatory => "An astronomer vanished at 11:59. The darkroom printed another plate at that same minute the next night.",
        HouseStyle.RailDepot => "A final departure is stamped 11:59 every night. The station has been empty for years.",
        HouseStyle.Outbuildings => "A watchman’s signal goes out at 11:59. The same reply comes back from the abandoned yard.",
        _ => "Investigate the site and find a route out."
    });

    /// <summary>
    /// The Observatory uses a fixed key, and other styles use their byte value. For example, a
    /// style whose byte value is 3 gives "case_3".
    /// </summary>
    private static string CaseEvidenceKey(HouseStyle style) => style == HouseStyle.Observatory
        ? "observatory"
        : $"case_{(byte)style}";

    private static CaseEvidence RecoverCaseEvidence(GameState state, ActorState actor)
    {
        // Evidence counts only when the actor escaped from a won Case round and the journal
        // ends with the RoundEnded entry. It also needs this actor's latest escape to name an exit site.
        // If any of these fails, the result is None.
        if (state.MatchMode != MatchMode.Case || state.Phase != RoundPhase.HidersWon
            || actor.Condition != ActorCondition.Escaped
            || state.ObservatoryCase?.Journal.LastOrDefault() is not { Kind: ObservatoryCaseEventKind.RoundEnded } ||
                state.ObservatoryCase.Journal.LastOrDefault(entry => entry.Kind == ObservatoryCaseEventKind.Escaped
                    && entry.ActorId == actor.Id) is not { SiteKind: { } site })
        {
            return CaseEvidence.None;
        }
        // Only the two route exits count as routes. Any other exit records nothing.
        return site switch
        {
            ObservatoryCaseSiteKind.DomeExit => CaseEvidence.Main,
            ObservatoryCaseSiteKind.GarageExit => CaseEvidence.Alternate,
            _ => CaseEvidence.None,
        };
    }

    /// <summary>
    /// AutoAcceptQuit is turned off so that a window close request goes through ExitGame instead of
    /// quitting at once.
    /// </summary>
    private void BuildExitInterface()
    {
        OnlineButton(_sessionPanel, "EXIT GAME", new Vector2(592f, 576f), new Vector2(168f, 44f),
            async () => await ExitGame());
        GetTree().AutoAcceptQuit = false;
        GetWindow().CloseRequested += async () => await ExitGame();
    }

    /// <summary>
    /// _exitRequested makes repeat calls, such as from the button and the close request together,
    /// return immediately.
    /// </summary>
    private async Task ExitGame()
    {
        if (_exitRequested)
        {
            return;
        }
        _exitRequested = true;
        // Online UI work is cancelled before leaving the match.
        _onlineUiStop.Cancel();
        try
        {
            if (_onlineClient is not null)
            {
                await LeaveCurrentMatch();
            }
            // Processing is disabled before audio is stopped so that no node restarts sounds
            // during shutdown.
            ProcessMode = ProcessModeEnum.Disabled;
            StopSceneAudio();
            await DrainStoppedAudio();
        }
        finally
        {
            if (IsInsideTree())
            {
                GetTree().Quit(0);
            }
        }
    }

    private void StopSceneAudio()
    {
        // Searches all descendants recursively, including nodes not owned by the scene. Stopping
        // each player and clearing its stream releases every playing sound.
        foreach (AudioStreamPlayer player in FindChildren("*", "AudioStreamPlayer", true, false)
            .OfType<AudioStreamPlayer>())
        {
            player.Stop();
            player.Stream = null;
        }
        foreach (AudioStreamPlayer3D player in FindChildren("*", "AudioStreamPlayer3D", true, false)
            .OfType<AudioStreamPlayer3D>())
        {
            player.Stop();
            player.Stream = null;
        }
    }
}

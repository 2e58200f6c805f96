/*
 * Builds the 3D station props for a case in the house scene and the end-of-round debrief that
 * summarizes it. BuildObservatoryCaseWorld replaces any earlier station tree and creates one node
 * per case site. Each node gets either a style-specific control or a generic frame, plus a sign
 * plate, an indicator sphere and two labels, all recorded in _observatoryCaseStations by site
 * kind. BuildObservatoryCaseDebrief creates the hidden debrief panel.
 * PresentObservatoryCaseDebrief shows that panel after a local round ends and rebuilds its text
 * from the case journal, formatting each entry through DescribeObservatoryCaseEvent.
 * CaseRouteSummary and ObservatoryCaseResults turn route progress flags and per-player conditions
 * into short status lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Rebuilds every case station under _houseRoot from observatory.Sites. HouseStyle picks the
    /// props, and prologue swaps story props for clue props on generic stations. The bell, lift and
    /// hoist references are reset first because they point into the tree being discarded, and the
    /// per-site loop may set them again.
    /// </summary>
    private void BuildObservatoryCaseWorld(
        ObservatoryCaseState observatory,
        HouseState house,
        bool prologue)
    {
        var style = house.Style;
        // IsInstanceValid is false both for null and for a node that was already freed, so the
        // first build and a repeated build take the same path.
        if (GodotObject.IsInstanceValid(_observatoryCaseWorld))
            _observatoryCaseWorld.QueueFree();
        var root = new Node3D { Name = "ObservatoryCaseStations" };
        _houseRoot.AddChild(root);
        _observatoryCaseWorld = root;
        // The station map and site list are replaced together so that lookups by site kind only
        // ever find nodes from the new tree.
        _observatoryCaseStations.Clear();
        _observatoryCaseSites = observatory.Sites;
        _manorLibraryBell = null;
        _manorAltarBell = null;
        _infirmaryLiftCage = null;
        _caseLiftWasMoving = false;
        ResetFloodedHoistVisuals();

        var frameMaterial = MakeMaterial(new Color("#3c3e37"), 0f, null, 1f, 0.55f, 0.55f);
        // The accent colour is chosen by a style cascade. Farmhouse and Outbuildings share one
        // colour, and any style not named here, such as Victorian or Observatory, falls through to
        // the last colour.
        var accentMaterial = MakeMaterial(
            style == HouseStyle.Asylum
                ? new Color("#a6aaa1")
                : style == HouseStyle.Farmhouse || style == HouseStyle.Outbuildings
                    ? new Color("#93785b")
                    : style == HouseStyle.FloodedEstate
                        ? new Color("#75948d")
                        : style == HouseStyle.HuntingLodge
                            ? new Color("#a38358")
                            : style == HouseStyle.RailDepot
                                ? new Color("#a36e4c")
                                : new Color("#bb9862"),
            0f, null, 1f, 0.47f, 0.63f);
        var signMaterial = MakeMaterial(new Color("#713129"), 0.52f, null, 1f, 0.32f, 0f);
        var glassMaterial = MakeMaterial(new Color("#40464a"), 0f, null, 1f, 0.23f, 0f);
        // ??= creates the three indicator materials only on the first build, so every later
        // rebuild reuses the same instances. Each new light starts with the waiting material.
        _caseIndicatorWaiting ??= MakeMaterial(
            new Color("#9b4231"), 0.48f, null, 1f, 0.94f, 0f);
        _caseIndicatorReady ??= MakeMaterial(
            new Color("#d3a852"), 0.88f, null, 1f, 0.94f, 0f);
        _caseIndicatorUsed ??= MakeMaterial(
            new Color("#7ba19c"), 0.63f, null, 1f, 0.94f, 0f);
        foreach (var site in observatory.Sites)
        {
            var station = new Node3D
            {
                Name = site.Kind.ToString(),
                Position = SpatialPosition(site.Position, site.Floor)
            };
            root.AddChild(station);
            // An Asylum garage shutter becomes a service lift. It gets the lift model, skips the
            // single sign plate, and instead gets one plate per side inside the label loop.
            var serviceLift = style == HouseStyle.Asylum
                && site.Kind == ObservatoryCaseSiteKind.GarageShutter;
            if (serviceLift) BuildInfirmaryLift(station, frameMaterial, accentMaterial);
            var compactTerminal = site.Kind is ObservatoryCaseSiteKind.DomeExit
                or ObservatoryCaseSiteKind.GarageExit;
            var tallControl = site.Kind == ObservatoryCaseSiteKind.GarageExit &&
                style is HouseStyle.Asylum or HouseStyle.HuntingLodge;
            // Tall exit controls push their frame off centre along local Z by 0.62, taking the
            // sign of the site's Y coordinate. For example, Y = -4 gives -0.62, and Y = 0 gives
            // +0.62.
            var drop = tallControl ? MathF.CopySign(0.62f, site.Position.Y) : 0f;
            Vector3? specificControlCenter = null;
            var wardTerminal = false;
            // The ward terminal is built only when the layout exists, the site's room is found by
            // id, and that room counts as the security office. Otherwise the site keeps the
            // generic frame.
            if (style == HouseStyle.Asylum && site.Kind == ObservatoryCaseSiteKind.DomeShutter)
            {
                var securityRoom = house.Layout?.Rooms.FirstOrDefault(room => room.Id == site.RoomId);
                if (securityRoom is not null && InfirmarySecurityRules.IsSecurityOffice(style, securityRoom))
                {
                    specificControlCenter = BuildInfirmaryWardTerminal(station, securityRoom, site);
                    wardTerminal = true;
                }
            }
            // On the flooded estate the two garage sites get a winch or hoist, and the returned
            // position becomes the sign centre. Every other kind keeps the earlier value, which is
            // still null there.
            if (style == HouseStyle.FloodedEstate)
                specificControlCenter = site.Kind switch
                {
                    ObservatoryCaseSiteKind.GarageShutter =>
                        BuildFloodedRoofWinch(station, frameMaterial, accentMaterial),
                    ObservatoryCaseSiteKind.GarageExit =>
                        BuildFloodedRescueHoist(station, frameMaterial, accentMaterial),
                    _ => specificControlCenter
                };
            // On Outbuildings the garage exit's control is a plaque, so the torus-and-posts frame
            // below is skipped for it.
            if (style == HouseStyle.Outbuildings &&
                site.Kind == ObservatoryCaseSiteKind.GarageExit)
                specificControlCenter = BuildOutbuildingCaseHatchPlaque(
                    station, frameMaterial);
            // The two exits get a torus with two posts only when no style-specific control
            // was built; a specific control always takes the place of the generic frame.
            if (compactTerminal && specificControlCenter is null)
            {
                AddPrimitive(station, new TorusMesh
                {
                    InnerRadius = 0.81f, OuterRadius = 0.85f,
                    Rings = 36, RingSegments = 6
                }, Vector3.Up * 0.02f, accentMaterial);
                // Tall controls raise the posts to 2.13 and later add a crossbar across their
                // tops. The -0.04 in the box height leaves room for the sphere cap at poleHeight +
                // 0.03.
                var poleHeight = tallControl ? 2.13f : 1.36f;
                foreach (var side in new[] { -0.85f, 0.85f })
                {
                    AddPrimitive(station, new BoxMesh
                    {
                        Size = new Vector3(0.11f, poleHeight - 0.04f, 0.11f)
                    }, new Vector3(side, poleHeight * 0.5f, drop), frameMaterial);
                    AddPrimitive(station, LowPolySphere(0.075f),
                        new Vector3(side, poleHeight + 0.03f, drop), accentMaterial);
                }

                if (tallControl)
                    AddPrimitive(station,
                        new BoxMesh { Size = new Vector3(1.78f, 0.05f, 0.045f) },
                        new Vector3(0f, poleHeight, drop), frameMaterial);
            }
            else if (specificControlCenter is null)
            {
                // The generic pedestal is a base, a tapered post and a top slab. Non-exit sites
                // that received a specific control skip this branch, so they also get no bell,
                // clue or story prop.
                AddPrimitive(station,
                    new BoxMesh { Size = new Vector3(0.37f, 0.12f, 0.36f) },
                    Vector3.Up * 0.06f, frameMaterial);
                AddPrimitive(station, new CylinderMesh
                {
                    TopRadius = 0.065f, BottomRadius = 0.095f, Height = 0.73f
                }, Vector3.Up * 0.47f, frameMaterial);
                AddPrimitive(station,
                    new BoxMesh { Size = new Vector3(0.46f, 0.09f, 0.38f) },
                    Vector3.Up * 0.855f, accentMaterial);
                BuildCaseStationProp(
                    station, style, site.Kind,
                    frameMaterial, accentMaterial, signMaterial, glassMaterial);
                // The two Victorian bells are kept in fields so that other code can reach them
                // after the build.
                if (style == HouseStyle.Victorian && site.Kind == ObservatoryCaseSiteKind.Darkroom)
                    _manorLibraryBell = AddManorBell(station, Vector3.Up * 0.9f);
                if (style == HouseStyle.Victorian && site.Kind == ObservatoryCaseSiteKind.DomeShutter)
                    _manorAltarBell = AddManorBell(
                        station, new Vector3(-0.12f, 0.9f, 0f));
                // A prologue build places clue props; otherwise the style's story prop is used for
                // the same site kind.
                if (prologue)
                    AddPrologueClueProp(station, site.Kind);
                else
                    AddCaseStoryProp(station, style, site.Kind);
            }

            // The sign centre follows a fixed priority. A tall-control offset wins, then the
            // service-lift plaque height, then any specific control centre, and finally a default
            // that moves exits left and lower than pedestals.
            var effectiveDrop = tallControl ? drop : 0f;
            var frameCenter = effectiveDrop != 0f
                ? new Vector3(0f, 2.1f, effectiveDrop)
                : serviceLift
                    ? Vector3.Up * ServiceLiftPlaqueHeight
                    : specificControlCenter ?? new Vector3(
                        compactTerminal ? -0.67f : 0f,
                        compactTerminal ? 1.18f : 1.27f,
                        0f);
            // Sign size grows from the default plate to a wider plate for tall controls and the
            // widest for the ward terminal. The same mesh is reused for every plate on this
            // station.
            var sign = new BoxMesh
            {
                Size = wardTerminal
                    ? new Vector3(1f, 0.29f, 0.048f)
                    : tallControl
                        ? new Vector3(0.86f, 0.26f, 0.048f)
                        : new Vector3(0.53f, 0.23f, 0.048f)
            };
            if (!serviceLift) AddPrimitive(station, sign, frameCenter, frameMaterial);
            // The thin accent bar beside the sign is only added to generic pedestal stations.
            if (!compactTerminal && !serviceLift && specificControlCenter is null)
                AddPrimitive(station,
                    new BoxMesh { Size = new Vector3(0.033f, 0.31f, 0.07f) },
                    new Vector3(-0.19f, 1.04f, 0f), accentMaterial);
            // The indicator sits in the sign's upper-right corner. For the default 0.53 by 0.23
            // plate the offset is (0.226, 0.079, 0.03). On a service lift it is pushed 0.3 forward
            // instead.
            var light = AddPrimitive(station, LowPolySphere(0.024f),
                frameCenter + new Vector3(
                    sign.Size.X * 0.5f - 0.039f,
                    sign.Size.Y * 0.5f - 0.036f,
                    serviceLift ? 0.3f : 0.03f),
                _caseIndicatorWaiting);
            light.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            var signs = new Label3D[2];
            // Index 0 is the front label and index 1 the back label, turned by π. They are
            // single-sided, so each face reads only from its own side, and each sits 0.027 off its
            // plate's plane. For a service lift each label also gets its own plate at
            // ±ServiceLiftPlaqueDepth.
            for (var index = 0; index < signs.Length; ++index)
            {
                var front = index == 0;
                var side = front ? 1f : -1f;
                var signCenter = frameCenter + Vector3.Back *
                    (serviceLift ? side * ServiceLiftPlaqueDepth : 0f);
                if (serviceLift)
                    AddPrimitive(station, sign, signCenter, frameMaterial);
                var label = new Label3D
                {
                    Name = front ? "StationSignFront" : "StationSignBack",
                    Text = CaseSignText(style, site.Kind, compactTerminal ? "Closed" : "Waiting"),
                    Position = signCenter + Vector3.Back * (side * 0.027f),
                    Rotation = Vector3.Up * (front ? 0f : Mathf.Pi),
                    DoubleSided = false,
                    Modulate = wardTerminal
                        ? new Color("#e4efda")
                        : new Color("#e7d4ae"),
                    OutlineModulate = new Color("#221917"),
                    FontSize = 34,
                    OutlineSize = 5,
                    PixelSize = wardTerminal
                        ? 0.0018f
                        : tallControl
                            ? 0.00155f
                            : 0.00125f,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    Width = wardTerminal
                        ? 495f
                        : tallControl
                            ? 470f
                            : 390f
                };
                station.AddChild(label);
                signs[index] = label;
            }
            // Each tuple stores the station node, its indicator and both labels, keyed by site
            // kind.
            _observatoryCaseStations.Add(site.Kind, (station, light, signs));
        }

        // Only when the release smoke environment variable is set does this print station counts,
        // adding a second line for the Observatory style.
        if (OS.HasEnvironment("HORROR_TAG_RELEASE_SMOKE"))
        {
            GD.Print(
                $"HAUNTED_HUNTER_CASE_PRESENTED {style} " +
                $"{_observatoryCaseStations.Count} stations");
            if (style == HouseStyle.Observatory)
                GD.Print(
                    "HAUNTED_HUNTER_OBSERVATORY_CASE_PRESENTED "
                    + $"{_observatoryCaseStations.Count} stations");
        }
    }

    /// <summary>
    /// Builds the prologue, subtitle and practice HUDs beside the session panel, then the hidden
    /// debrief inside it. This must run before PresentObservatoryCaseDebrief or
    /// HideObservatoryCaseDebrief, since both use the fields created here.
    /// </summary>
    private void BuildObservatoryCaseDebrief()
    {
        BuildPrologueNoteHud(_sessionPanel.GetParent());
        BuildCaseSurvivorSubtitles(_sessionPanel.GetParent());
        BuildPracticeHud(_sessionPanel.GetParent());
        _observatoryCaseDebrief = new ScrollContainer
        {
            Position = new Vector2(40, 119),
            Size = new Vector2(720, 320),
            Visible = false,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        _observatoryCaseDebrief.TooltipText = "Case debrief";
        _sessionPanel.AddChild(_observatoryCaseDebrief);
        _observatoryCaseDebriefText = CreateHudLabel(
            _observatoryCaseDebrief, Vector2.Zero, new Vector2(700, 0),
            15, new Color("#e7ddc8"));
        // The label is 700 wide inside a 720-wide container with horizontal scrolling turned off.
        // Wrapping plus fill sizing make long timelines grow downward and scroll vertically.
        _observatoryCaseDebriefText.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _observatoryCaseDebriefText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        BuildLocalCaseClipAction();
    }

    /// <summary>
    /// Shows the debrief only when the session panel is visible, the round has been won by either
    /// side, the online connection has not failed or closed, and the state carries a case. In any
    /// other situation it hides the debrief and restores the roster.
    /// </summary>
    private void PresentObservatoryCaseDebrief(GameState state)
    {
        var roundEnded = state.Phase is RoundPhase.HauntedWon or RoundPhase.HidersWon;
        var onlineResult = _onlineClient?.Status is OnlineConnectionState.Failed
            or OnlineConnectionState.Closed;
        if (!_sessionPanel.Visible || !roundEnded || onlineResult ||
            state.ObservatoryCase is not { } observatory)
        {
            HideObservatoryCaseDebrief();
            return;
        }

        _sessionRoster.Hide();
        _observatoryCaseDebrief.Show();
        ShowLocalCaseClipAction(true);
        // The marker holds the local actor, round generation and journal length. The text and
        // scroll position are rebuilt only when one of these changes. For example, a journal
        // growing from 12 to 13 entries rebuilds it and scrolls back to the top.
        var marker = (_localActorId, state.RoundGeneration, observatory.Journal.Count);
        if (_observatoryCaseDebriefShown == marker)
            return;
        _observatoryCaseDebriefShown = marker;
        _observatoryCaseDebrief.ScrollVertical = 0;
        var score = BuildRoundScoreText(state);
        var rows = observatory.Journal.Select(entry =>
            DescribeObservatoryCaseEvent(state, entry));
        _observatoryCaseDebriefText.Text =
            $"{score}{PersonalCaseLeadDebrief(state)}\n\n{GameText("ROUND TIMELINE")}\n" + string.Join('\n', rows);
    }

    /// <summary>
    /// Clearing the marker forces the next PresentObservatoryCaseDebrief call to rebuild the text
    /// even if nothing else changed.
    /// </summary>
    private void HideObservatoryCaseDebrief()
    {
        _observatoryCaseDebrief.Hide();
        ShowLocalCaseClipAction(false);
        _sessionRoster.Show();
        _observatoryCaseDebriefShown = null;
    }

    private string DescribeObservatoryCaseEvent(GameState state, ObservatoryCaseEvent entry)
    {
        // The tick is converted to seconds through the simulation's fixed step. For example, tick
        // 1800 with a step of 1/60 gives 30 seconds, shown as 00:30.
        var time = TimeSpan.FromSeconds(entry.Tick * _simulation.Config.FixedDelta);
        var actor = entry.ActorId is { } actorId
            ? DisplayActorName(state, actorId, GameText("Survivor"))
            : GameText("The team");
        var other = entry.TargetActorId is { } targetId
            ? DisplayActorName(state, targetId, GameText("a survivor"))
            : GameText("a survivor");
        // Arm order matters. A station use with a target is matched before the plain station use,
        // and a station use or escape without a site kind falls through to later arms. A Rescued
        // entry whose actor and target are equal, including both missing, reads as breaking free.
        var action = entry.Kind switch
        {
            ObservatoryCaseEventKind.StationActivated when entry.SiteKind is { } kind &&
                entry.TargetActorId is not null => GameFormat(
                    "{0} used {1} with {2} holding support",
                    actor, GameText(CurrentCaseSite(state.House.Style, kind).Name), other),
            ObservatoryCaseEventKind.StationActivated when entry.SiteKind is
                { } kind => GameFormat(
                    "{0} used {1}", actor,
                    GameText(CurrentCaseSite(state.House.Style, kind).Name)),
            ObservatoryCaseEventKind.Captured => GameFormat(
                "{0} caught {1}", actor, other),
            ObservatoryCaseEventKind.Rescued => entry.ActorId == entry.TargetActorId
                ? GameFormat("{0} broke free", actor)
                : GameFormat("{0} rescued {1}", actor, other),
            ObservatoryCaseEventKind.Escaped when entry.SiteKind is { } kind =>
                GameFormat(
                    "{0} escaped through {1}", actor,
                    GameText(CurrentCaseSite(state.House.Style, kind).Name)),
            ObservatoryCaseEventKind.Escaped => GameFormat("{0} escaped", actor),
            ObservatoryCaseEventKind.PursuitSight =>
                GameFormat("{0} started searching after spotting {1}", actor, other),
            ObservatoryCaseEventKind.PursuitSound =>
                GameFormat("{0} started searching after hearing a sound", actor),
            ObservatoryCaseEventKind.PursuitTracks =>
                GameFormat("{0} started searching after following sprint tracks", actor),
            ObservatoryCaseEventKind.PursuitReveal =>
                GameFormat("{0} started searching after noticing a clue", actor),
            ObservatoryCaseEventKind.PursuitDecoy =>
                GameFormat("{0} started searching after hearing a decoy", actor),
            ObservatoryCaseEventKind.RoundEnded => GameText("The round ended"),
            _ => GameText("Case updated")
        };
        // The story journal note, if any, is appended after the action on the same line.
        return $"{time:mm\\:ss}   ·   {action}{StoryJournalNote(state, entry)}";
    }

    /// <summary>
    /// Returns two lines, one per exit, each formatted as "exit name · status". The control route
    /// runs through the darkroom, dome shutter and dome exit; the emergency route runs through the
    /// workshop crank and garage exit.
    /// </summary>
    private (string Control, string Emergency) CaseRouteSummary(
        HouseStyle style, ObservatoryCaseState observatory)
    {
        string Completed(ObservatoryCaseSiteKind kind) =>
            GameFormat("{0} ready", GameText(CurrentCaseSite(style, kind).Name));
        var progress = observatory.Progress;
        // Each route reports its furthest step: SignalSent wins, then ShutterAligned names
        // the dome shutter as ready, then PlateDeveloped names the darkroom, else still
        // sealed.
        var control = progress.HasFlag(ObservatoryCaseProgress.SignalSent)
            ? GameText("Exit open")
            : progress.HasFlag(ObservatoryCaseProgress.ShutterAligned)
                ? Completed(ObservatoryCaseSiteKind.DomeShutter)
                : progress.HasFlag(ObservatoryCaseProgress.PlateDeveloped)
                    ? Completed(ObservatoryCaseSiteKind.Darkroom)
                    : GameText("Still sealed");
        // The emergency route has one step before the exit, so only CrankTaken is checked before
        // falling back to still sealed.
        var emergency = progress.HasFlag(ObservatoryCaseProgress.GarageOpened)
            ? GameText("Exit open")
            : progress.HasFlag(ObservatoryCaseProgress.CrankTaken)
                ? Completed(ObservatoryCaseSiteKind.WorkshopCrank)
                : GameText("Still sealed");
        return (
            GameText(CurrentCaseSite(style, ObservatoryCaseSiteKind.DomeExit).Name)
                + " · " + control,
            GameText(CurrentCaseSite(style, ObservatoryCaseSiteKind.GarageExit).Name)
                + " · " + emergency);
    }

    /// <summary>
    /// Lists route status and then only human hiders, ordered by display name ignoring case.
    /// Condition maps to Captured, Escaped or Still inside, and "Revived" is added when that
    /// actor's rescue entry is marked used.
    /// </summary>
    private string ObservatoryCaseResults(
        GameState state, ObservatoryCaseState observatory)
    {
        var (control, emergency) = CaseRouteSummary(state.House.Style, observatory);
        var rows = state.Actors.Values
            .Where(actor => actor.Team == Team.Hider && !actor.IsBot)
            .OrderBy(DisplayActorName, StringComparer.OrdinalIgnoreCase)
            .Select(actor =>
            {
                var outcome = actor.Condition switch
                {
                    ActorCondition.Captured => "Captured",
                    ActorCondition.Escaped => "Escaped",
                    _ => "Still inside"
                };
                var rescue = state.MissionRescues.GetValueOrDefault(actor.Id).Used
                    ? " · " + GameText("Revived")
                    : "";
                return DisplayActorName(actor) + " · " + GameText(outcome) + rescue;
            });
        // Both route lines come first, then a blank line, then one row per player. With no human
        // hiders the rows part is empty.
        return $"{control}\n{emergency}\n\n{string.Join('\n', rows)}";
    }
}

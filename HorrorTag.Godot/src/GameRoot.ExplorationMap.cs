/*
 * Draws a minimap of one house floor as a Godot control, in one of three guidance modes: the whole
 * floor, a circle of fixed world radius around the player, or only the rooms already visited. The
 * game pushes player state through Observe, which stores it and queues a redraw only when
 * something visible changed. ChangeFloor and ShowCurrentFloor move the browsed floor independently
 * of the player's floor. _Draw then reads the stored state, lays out rooms, the player dot, a
 * diverted-door cross and objective markers. In the circular mode, room fills are clipped against
 * a polygon circle and room edges against the exact circle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Pairs a grate node with its two levers so they can be handled as one shortcut.
    /// </summary>
    private sealed record ShortcutVisual(Node3D Grate, ShortcutLever A, ShortcutLever B);

    /// <summary>Exploration chart of one floor: corridors and rooms, or only the rooms already entered.</summary>
    private sealed partial class ExplorationMap : Control
    {
        /// <summary>
        /// Shared by the drawn border arc and the clipping polygon, so the clip edge lines up with
        /// the visible rim.
        /// </summary>
        private const int NearbyOutlineSegments = 48;
        private HouseLayout? _layout;
        private HouseStyle _style;
        private MansionRoom? _room;
        private int _floor;
        /// <summary>
        /// Floor currently drawn; it can differ from _floor, the player's floor, while the user
        /// browses floors.
        /// </summary>
        private int _shownFloor;
        private NavigationAid _guidance;
        private bool _controllerFloorControls;
        /// <summary>
        /// Position at the last accepted update, not every reported one, so slow drift builds up
        /// until it crosses the movement threshold.
        /// </summary>
        private System.Numerics.Vector2 _position;
        /// <summary>
        /// World position of a diverted door, marked with a cross while the player stays on that
        /// floor.
        /// </summary>
        private System.Numerics.Vector2? _diversion;

        /// <summary>
        /// Clears the visited rooms and objectives so a new house starts with an empty chart.
        /// </summary>
        public void ResetChart()
        {
            _visited.Clear();
            _objectives = [];
            _room = null;
            _layout = null;
            _diversion = null;
            QueueRedraw();
        }

        public void Observe(HouseLayout layout, HouseStyle style, int floor, System.Numerics.Vector2 position, MansionRoom? room,
            DoorState? divertedDoor, NavigationAid guidance, bool controllerFloorControls, IReadOnlyList<ObjectiveHint> objectives)
        {
            // Add succeeds only the first time a room id is seen, so this is true just on first
            // entry.
            var newRoom = room is not null && _visited.Add(room.Id);
            // 36 is 6 squared: a diverted door counts only within 6 units on the same floor.
            // Otherwise an earlier cross is kept on the same floor and dropped after a floor
            // change.
            var diversion = divertedDoor is { } activatedDoor && activatedDoor.Floor == floor && room is not null
                && System.Numerics.Vector2.DistanceSquared(position, activatedDoor.Position) <= 36f
                ? activatedDoor.Position
                : floor == _floor ? _diversion : null;
            // 0.0225 is 0.15 squared, so movement under 0.15 units does not trigger a redraw.
            var movedEnough = System.Numerics.Vector2.DistanceSquared(position, _position) >= 0.0225f || diversion != _diversion;
            var newObjectives = !_objectives.SequenceEqual(objectives);
            // Skips all work when nothing drawn would change. A null layout forces the first
            // update through.
            if (!newRoom && !movedEnough && !newObjectives && floor == _floor && guidance == _guidance
                && controllerFloorControls == _controllerFloorControls && room?.Id == _room?.Id && _layout is not null) return;
            // Snaps the view back to the player's floor on the first update, a floor change or a
            // guidance change. Otherwise a browsed floor stays shown.
            if (_layout is null || floor != _floor || guidance != _guidance) _shownFloor = floor;
            if (newObjectives) _objectives = [.. objectives];
            (_layout, _style, _room, _floor, _guidance, _controllerFloorControls, _position, _diversion) =
                (layout, style, room, floor, guidance, controllerFloorControls, position, diversion);
            // State is stored even when hidden, so the map is current the next time it is shown.
            if (Visible) QueueRedraw();
        }

        public void ShowCurrentFloor() { _shownFloor = _floor; QueueRedraw(); }

        /// <summary>
        /// Returns true when the input was consumed. With three floors, shown floor 2 and direction
        /// +1, the clamp keeps 2 but still returns true.
        /// </summary>
        public bool ChangeFloor(int direction)
        {
            if (!Visible || _guidance != NavigationAid.Full || _layout is not { Floors: > 1 } layout) return false;
            _shownFloor = Math.Clamp(_shownFloor + direction, 0, layout.Floors - 1);
            QueueRedraw();
            return true;
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), new Color("#060607"), true);
            DrawRect(new Rect2(0.5f, 0.5f, Size.X - 1, Size.Y - 1), new Color("#403731"), false);
            if (_layout is not { } layout) return;
            var font = ThemeDB.FallbackFont;
            var title = ManorFloorName(_shownFloor);
            if (_shownFloor == _floor && _room is { } currentRoom) title += "  ·  " + GameText(currentRoom.Name);
            DrawString(font, new Vector2(11, 20f), title, HorizontalAlignment.Left, -1, 12, Ink);
            var area = new Rect2(10, 30f, Size.X - 20f, Size.Y - 40);
            var nearby = _guidance == NavigationAid.Nearby;
            var explored = _guidance == NavigationAid.Explored;
            var center = area.GetCenter();
            var nearbyRadius = MathF.Min(area.Size.X, area.Size.Y) * 0.5f - 2;
            // In circular mode the circle's pixel radius maps to NearbyMapRadius world units.
            // Otherwise the layout's width and depth are fitted into the area on the tighter axis.
            var scale = nearby ? nearbyRadius / NearbyMapRadius : MathF.Min(area.Size.X / layout.Width, area.Size.Y / layout.Depth);
            // Circular mode centres the player. Other modes put world zero at the area centre.
            var origin = nearby ? center - ToCanvas(_position) * scale : center;
            var outline = nearby ? NearbyOutline(center, nearbyRadius) : null;
            if (nearby)
            {
                DrawCircle(center, nearbyRadius, new Color("#101011"));
                DrawArc(center, nearbyRadius, 0, MathF.Tau, NearbyOutlineSegments, new Color("#544740"), 1);
            }
            // Corridors go first so rooms paint over them. They are left out entirely in explored
            // mode.
            if (!explored)
                foreach (var room in layout.Rooms)
                    if (room.Floor == _shownFloor && room.Kind == MansionRoomKind.GuestLanding)
                        DrawChartRoom(room, origin, scale, outline, center, nearbyRadius, font);
            foreach (var room in layout.Rooms)
                if (room.Floor == _shownFloor && room.Kind != MansionRoomKind.GuestLanding && (!explored || _visited.Contains(room.Id)))
                    DrawChartRoom(room, origin, scale, outline, center, nearbyRadius, font);
            var mark = origin + ToCanvas(_position) * scale;
            if (_guidance == NavigationAid.Full) DrawObjectiveHints(font, area, origin, scale);
            // The player dot needs the player's floor, and in explored mode a current room, as
            // well as a point inside the area.
            if (_shownFloor == _floor && (!explored || _room is not null) && area.HasPoint(mark))
                DrawCircle(mark, 2.6f, new Color("#eed1a8"));
            var movedDoor = _shownFloor == _floor && _diversion is System.Numerics.Vector2 movedPosition
                ? origin + ToCanvas(movedPosition) * scale : (Vector2?)null;
            // In circular mode the cross must lie at least 4 pixels inside the rim. When it is
            // shown, its warning replaces the usual caption.
            if (movedDoor is { } cross && area.HasPoint(cross) && (!nearby || cross.DistanceSquaredTo(center) <= (nearbyRadius - 4) * (nearbyRadius - 4)))
            {
                var caution = new Color("#de805e");
                DrawLine(cross - new Vector2(3, 3), cross + new Vector2(3, 3), caution, 1.5f);
                DrawLine(cross + new Vector2(-3, 3), cross + new Vector2(3, -3), caution, 1.5f);
                DrawString(font, new Vector2(11, Size.Y - 7), GameText("Service route · take another doorway"), HorizontalAlignment.Left, -1, 10, caution);
            }
            else
            {
                var caption = _guidance == NavigationAid.Full
                    ? layout.Floors > 1
                        ? _controllerFloorControls ? "D-pad left/right to change floor" : "Scroll to change floor"
                        : "Complete floor"
                    : _guidance == NavigationAid.Nearby ? GameFormat("Within {0:0} m", NearbyMapRadius) : "Explored rooms";
                DrawString(font, new Vector2(11, Size.Y - 7), GameText(caption), HorizontalAlignment.Left, -1, 10, Ink);
            }
        }

        private void DrawObjectiveHints(Font font, Rect2 diagram, Vector2 origin, float scale)
        {
            var gold = new Color("#eedbaa");
            var plate = new Color("#161311f0");
            var rendered = new HashSet<int>();
            var drawn = new List<Vector2>(4);
            var placedLabels = new List<Rect2>(4);
            foreach (var hint in _objectives)
            {
                // Lock hints are drawn once per id. Hints on other floors are skipped.
                if (hint.Site.Floor != _shownFloor || hint.Kind == ObjectiveHintKind.KeyDoor && !rendered.Add(hint.Id)) continue;
                // Clamping 4 pixels inside the diagram pins off-map objectives to its edge instead
                // of hiding them.
                var point = (origin + ToCanvas(hint.Site.Position) * scale).Clamp(
                    diagram.Position + Vector2.One * 4, diagram.End - Vector2.One * 4);
                // A marker closer than about 3.5 pixels (squared 12) to an earlier one is dropped.
                if (drawn.Any(other => other.DistanceSquaredTo(point) < 12f)) continue;
                drawn.Add(point);
                DrawColoredPolygon([point + Vector2.Up * 4, point + Vector2.Right * 4, point + Vector2.Down * 4, point + Vector2.Left * 4], gold);
                var label = hint.Kind switch
                {
                    ObjectiveHintKind.Key => "Key",
                    ObjectiveHintKind.KeyDoor => "Lock",
                    ObjectiveHintKind.Relic => "Relic",
                    ObjectiveHintKind.RitualAltar => "Altar",
                    ObjectiveHintKind.EscapeSeal => "Seal",
                    ObjectiveHintKind.Mechanism => "Control",
                    ObjectiveHintKind.RitualCircle => "Circle",
                    ObjectiveHintKind.CaseSite => CaseMapRules.GetSite(_style, (ObservatoryCaseSiteKind)(byte)hint.Id).Name,
                    _ => "Exit",
                };
                var width = font.GetStringSize(label, HorizontalAlignment.Left, -1, 10).X + 7;
                var x = point.X + 6;
                // The label flips to the left of the marker when it would run past the right edge.
                if (x + width > diagram.End.X) x = point.X - width - 6;
                var bounds = new Rect2(x, Math.Clamp(point.Y - 18, diagram.Position.Y, diagram.End.Y - 14), width, 14);
                // A label overlapping an earlier label is skipped, but its marker stays drawn.
                if (placedLabels.Any(used => used.Intersects(bounds))) continue;
                placedLabels.Add(bounds);
                DrawRect(bounds, plate);
                DrawString(font, bounds.Position + new Vector2(3.5f, 10.5f), label, HorizontalAlignment.Left, -1, 10, gold);
            }
        }

        /// <summary>
        /// Returns the vertices of a regular 48-gon inscribed in the circle, used as the clipping
        /// polygon.
        /// </summary>
        private static Vector2[] NearbyOutline(Vector2 center, float radius)
        {
            var outline = new Vector2[NearbyOutlineSegments];
            for (var i = 0; i < outline.Length; ++i) outline[i] = center + Vector2.FromAngle(i * MathF.Tau / outline.Length) * radius;
            return outline;
        }

        private void DrawChartRoom(MansionRoom room, Vector2 origin, float scale, Vector2[]? outline, Vector2 center, float radius, Font font)
        {
            var size = ToCanvas(room.Size) * scale;
            // Shrinking by 0.65 pixels per side leaves a visible gap between neighbouring rooms.
            var bounds = new Rect2(origin + ToCanvas(room.Center) * scale - size * 0.5f, size).Grow(-0.65f);
            if (bounds.Size.X <= 0 || bounds.Size.Y <= 0) return;
            var corridor = room.Kind == MansionRoomKind.GuestLanding;
            var fill = new Color(corridor ? "#171817" : room.Id == _room?.Id ? "#52443c" : "#2b2826");
            var edgeColor = new Color(corridor ? "#3e4139" : "#6d5b50");
            if (outline is null)
            {
                DrawRect(bounds, fill);
                DrawRect(bounds, edgeColor, false);
                if (!corridor) DrawRoomCaption(font, bounds, GameText(room.Name));
                return;
            }
            // Cheap cull against the circle's bounding square before clipping.
            if (!bounds.Intersects(new Rect2(center - Vector2.One * radius, Vector2.One * radius * 2))) return;
            var upperRight = new Vector2(bounds.End.X, bounds.Position.Y);
            var lowerLeft = new Vector2(bounds.Position.X, bounds.End.Y);
            Vector2[] corners = [bounds.Position, upperRight, bounds.End, lowerLeft];
            // Clipping can return several pieces; only those with at least three vertices are
            // drawn.
            foreach (var clipped in Geometry2D.IntersectPolygons(corners, outline))
                if (clipped.Length >= 3) DrawColoredPolygon(clipped, fill);
            for (var i = 0; i < corners.Length; ++i)
            {
                var a = corners[i];
                var b = corners[(i + 1) % corners.Length];
                var direction = (b - a).Normalized();
                var edgeLength = a.DistanceTo(b);
                // Projects the centre onto the edge line. half is the squared half-chord. For an
                // edge from (0,0) to (10,0), centre (5,3) and radius 5: along 5, half 16, so the
                // line runs from 1 to 9.
                var along = (center - a).Dot(direction);
                var nearest = a + direction * along;
                var half = radius * radius - center.DistanceSquaredTo(nearest);
                if (half <= 0) continue;
                var enter = Mathf.Clamp(along - MathF.Sqrt(half), 0, edgeLength);
                var leave = Mathf.Clamp(along + MathF.Sqrt(half), 0, edgeLength);
                if (enter < leave) DrawLine(a + direction * enter, a + direction * leave, edgeColor, 1);
            }
            if (corridor) return;
            var mid = bounds.GetCenter();
            // Takes the row farthest from the centre that the caption can occupy: the box middle
            // offset plus half its height, capped at 12.
            var vertical = MathF.Abs(mid.Y - center.Y) + MathF.Min(bounds.Size.Y * 0.5f, 12f);
            if (vertical >= radius) return;
            // Half-chord width at that row minus the horizontal offset. The result is capped at
            // half the box, and the caption box is centred on the room.
            var width = MathF.Sqrt(radius * radius - vertical * vertical) - MathF.Abs(mid.X - center.X);
            if (width <= 0) return;
            width = MathF.Min(width, bounds.Size.X * 0.5f);
            DrawRoomCaption(font, new Rect2(mid.X - width, bounds.Position.Y, 2 * width, bounds.Size.Y), GameText(room.Name));
        }

        private void DrawRoomCaption(Font font, Rect2 bounds, string title)
        {
            var width = bounds.Size.X - 5;
            // Captions need at least 12 pixels of width and 11 of height; a second
            // line is allowed only when the box is at least 22 high.
            if (width < 12f || bounds.Size.Y < 11) return;
            var lines = new List<string> { "" };
            foreach (var word in title.Split(' '))
            {
                // Greedy word wrap into at most two lines. A word that cannot fit ends the text
                // with an ellipsis.
                var trial = lines[^1].Length == 0 ? word : $"{lines[^1]} {word}";
                if (font.GetStringSize(trial, HorizontalAlignment.Left, -1, 9).X <= width) lines[^1] = trial;
                else if (lines.Count == 1 && lines[0].Length > 0 && bounds.Size.Y >= 22) lines.Add(word);
                else
                {
                    // A first word wider than the box on its own is itself trimmed letter by
                    // letter.
                    var last = lines[^1].Length == 0 ? word : lines[^1];
                    while (last.Length > 0 && font.GetStringSize(last + "…", HorizontalAlignment.Left, -1, 9).X > width) last = last[..^1];
                    lines[^1] = last + "…";
                    break;
                }
            }
            // Lines are spaced 10 pixels apart around the box centre, so two lines sit at -5 and
            // +5.
            for (var i = 0; i < lines.Count; ++i)
                DrawString(font, new Vector2(bounds.Position.X + 2.5f, bounds.GetCenter().Y + 3.5f + (i - (lines.Count - 1) * 0.5f) * 10),
                    lines[i], HorizontalAlignment.Center, width, 9, Ink);
        }

        /// <summary>
        /// World X and Y map straight onto canvas X and Y, so world Y increases downward on screen.
        /// </summary>
        private static Vector2 ToCanvas(System.Numerics.Vector2 point) => new(point.X, point.Y);
    }
}

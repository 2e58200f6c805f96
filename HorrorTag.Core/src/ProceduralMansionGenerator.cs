/*
 * Builds the playable map for a match from a GameConfig and returns it as a HouseState: rooms,
 * walls, doors, staircases, lights, hide spots, props, creaking floor cells and service exits.
 * ConfigureExpedition first fixes the footprint and floor count. Create then either hands off to
 * the one-floor outbuilding yard or the two-floor rail depot, or builds the mansion floor by floor
 * as two wings of room columns, one on each side of a central gallery strip along y = 0. Case-map
 * yards, gardens and exit lanes are attached once a floor's rooms exist. Locking runs last, once
 * the finished layout can be tested for connectivity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public static class ProceduralMansionGenerator {
    /// <summary>
    /// Half the depth of the central gallery along y. Wing rooms start at ±2.3 and gallery rooms
    /// are 4.6 deep. IsGalleryBypassDoor recognises gallery partitions by this exact half extent.
    /// </summary>
    const float GalleryHalfWidth = 2.3f;
    /// <summary>
    /// Staircase ids below this are the main stairs from PlaceStairwells (1 and 2); service stairs
    /// take 3 and up. StairwellName names a stairwell by which side of this value its id falls on.
    /// </summary>
    const int FirstServiceStairId = 3;

    static string StairwellName(StaircaseState staircase) => staircase.Id < FirstServiceStairId
        ? "Grand Stairwell"
        : "Servants' Stairwell";

    /// <summary>
    /// Sets the map footprint before any geometry is built. HouseWidth runs along x; HouseHeight is
    /// the full y extent, which can exceed the mansion body depth chosen in Create so that outdoor
    /// areas fit. The checks run in order, so Outbuildings, RailDepot and Observatory win over the
    /// generic Case/Ritual size. For example, an Observatory case map gets 72 x 62 with 3 floors
    /// instead of 64 x 36.
    /// </summary>
    internal static GameConfig ConfigureExpedition(GameConfig config) {
        if (config.Style == HouseStyle.Outbuildings)
            return config with { ProceduralHouses = true, MansionFloors = 1, HouseWidth = 68f, HouseHeight = 54f };
        if (config.Style == HouseStyle.RailDepot)
            return config with { ProceduralHouses = true, MansionFloors = 2, HouseWidth = 76f, HouseHeight = 48f };
        if (config.Style == HouseStyle.Observatory)
            return config with {
                ProceduralHouses = true, MansionFloors = 3,
                HouseWidth = 72f,
                HouseHeight = config.MatchMode == MatchMode.Case ? 62f : 40f
            };

        if (config.Style == HouseStyle.HuntingLodge && config.MatchMode == MatchMode.Case)
            return config with {
                ProceduralHouses = true, MansionFloors = 3,
                HouseWidth = 64f, HouseHeight = 80f
            };

        // Farmhouse and Victorian case maps get their own heights, and any other Case or Ritual
        // map becomes 64 x 36 with 3 floors. A FloodedEstate in another mode keeps its floor count
        // but grows to at least 64 x 36. Every other config comes back unchanged.
        return config.Style == HouseStyle.Farmhouse && config.MatchMode == MatchMode.Case
            ? config with { ProceduralHouses = true, MansionFloors = 3, HouseWidth = 64f, HouseHeight = 80f }
            : config.Style == HouseStyle.Victorian && config.MatchMode == MatchMode.Case
                ? config with { ProceduralHouses = true, MansionFloors = 3, HouseWidth = 64f, HouseHeight = 62f }
                : config.MatchMode is MatchMode.Case or MatchMode.Ritual ? config with { ProceduralHouses = true, MansionFloors = 3, HouseWidth = 64f, HouseHeight = 36f }
                    : !IsFloodedEstate(config.Style) ? config : config with {
                          ProceduralHouses = true,
                          HouseWidth = Math.Max(64f, config.HouseWidth),
                          HouseHeight = Math.Max(36f, config.HouseHeight)
                      };
    }

    public static HouseState Create(GameConfig config) {
        // Create applies ConfigureExpedition itself, so callers may pass a raw config. The
        // rewritten values are clamped below to 1–3 floors, width 32–128 and height 24–128.
        config = ConfigureExpedition(config);
        if (config.Style == HouseStyle.Outbuildings)
            return CreateOutbuildings(config);
        if (config.Style == HouseStyle.RailDepot)
            return CreateRailDepot(config);
        bool expedition = config.MatchMode == MatchMode.Ritual;
        bool caseMap = config.MatchMode == MatchMode.Case;
        bool domesticCaseMap = caseMap && config.Style == HouseStyle.Farmhouse;
        bool victorianCaseMap = caseMap && config.Style == HouseStyle.Victorian;
        bool huntingCaseMap = caseMap && config.Style == HouseStyle.HuntingLodge;
        bool flooded = IsFloodedEstate(config.Style);
        bool observatory = config.Style == HouseStyle.Observatory;
        bool observatoryCase = caseMap && observatory;
        // Flooded estates and observatories let their service stairs turn (turnServiceStairs in
        // PlaceStairwells). Together with Ritual and Case maps they count as special-room maps.
        bool alternateCirculation = flooded || observatory;
        bool specialRooms = expedition || caseMap || alternateCirculation;
        // Special-room maps use six columns per wing instead of four, giving 12 room slots per
        // floor instead of 8. A slot index is wing * columns + column throughout, and the kind
        // arrays built below have exactly 2 * columns entries in every branch.
        int columns = specialRooms ? 6 : 4;
        int floors = Math.Clamp(config.MansionFloors, 1, 3);
        float width = Math.Clamp(config.HouseWidth, 32f, 128f);
        float height = Math.Clamp(config.HouseHeight, 24f, 128f);
        // Depth of the mansion body along y. Farmhouse, Hunting Lodge and Victorian case maps use
        // 36 and an Observatory case map 40. That leaves the rest of the 80- or 62-deep map
        // outside the walls for yards, gardens and lanes. Otherwise the body fills the whole
        // height.
        float depth = domesticCaseMap ? 36f : huntingCaseMap ? 36f : observatoryCase ? 40f : victorianCaseMap ? 36f : height;
        // Three generators seeded from config.Seed split the draws. random drives stair columns,
        // shuffles, door jitter, lights, creaks and locks. topologyRandom drives wing cuts,
        // service seams, extra doors and gallery posts. modelRandom drives the garage, landmark,
        // flooded-room and dome moves.
        var random = new DeterministicRandom(config.Seed);
        var topologyRandom = new DeterministicRandom(config.Seed ^ 1125854733);
        var modelRandom = new DeterministicRandom(config.Seed ^ 1475646011);
        var house = new HouseState { Style = config.Style };
        var rooms = new List<MansionRoom>();
        var walls = new List<HouseWall>();
        var serviceExits = new List<ServicePassage>();
        // Split columns are cut indices where the gallery is walled into separate segments.
        // CreateWingCuts lays those cuts with no jitter, so both wings share the same x there.
        // That is why AddGallery can split the gallery using wing 0's cuts alone.
        int[] splitColumns = GallerySplitColumns(config.Seed, config.Style, columns);
        float[][] wingCuts = CreateWingCuts(width, columns, splitColumns, topologyRandom);
        // Stairwells are fixed before any room kind is chosen. The returned map marks each (floor,
        // slot) that a staircase occupies, on both floors it joins. IsStairSlot reads it to keep
        // garages, landmarks, required rooms and removed doors out of those slots.
        var stairRooms = PlaceStairwells(house, random, config.Seed, floors, columns, wingCuts,
                                        splitColumns, depth, alternateCirculation);
        // Ids of the seam doors on gallery splits. These doors lead around a gallery partition, so
        // the lock pass at the end leaves them alone.
        var bypassDoors = new HashSet<int>();
        // Door ids advance for every room front and every seam, whether or not a door is created
        // there, so an id depends only on its position in the walk. With 6 columns each wing uses
        // 11 ids and each floor 22, so floor 1 starts at 23.
        int nextDoor = 1;
        for (int floor = 0; floor < floors; floor++) {
            AddGallery(rooms, walls, config.Style, floor, columns, wingCuts[0], splitColumns);
            bool IsStairSlot(int slot) => stairRooms.ContainsKey((floor, slot));
            MansionRoomKind[] kinds = observatory ? ObservatoryRoomKinds(floor) : RoomKinds(floor, floors);
            if (specialRooms && !observatory) {
                kinds = kinds
                    .Concat(flooded ? FloodedEstateRoomKinds(floor, expedition)
                                    : ExpeditionRoomKinds(floor))
                    .ToArray();
            }
            // Fisher–Yates shuffle of the floor's kinds. After this only targeted swaps move
            // rooms, so anything not forced into place stays where the shuffle put it.
            for (int i = kinds.Length - 1; i > 0; i--) {
                int other = random.Next(i + 1);
                (kinds[i], kinds[other]) = (kinds[other], kinds[i]);
            }
            // The four end slots: the first and last column of each wing. Service stairwells also
            // use end columns, which is why the garage and landmark moves filter out stair slots.
            var landingSlots = new[] { 0, columns - 1, columns, columns * 2 - 1 };
            // The ground-floor garage must sit in a stair-free end slot; if it is elsewhere, it
            // swaps with a random one. Both floor-0 kind lists contain a Garage, so its index is
            // always found.
            if (floor == 0) {
                int garage = Array.IndexOf(kinds, MansionRoomKind.Garage);
                var candidates = landingSlots.Where(slot => !IsStairSlot(slot)).ToArray();
                if (!candidates.Contains(garage)) {
                    int target = candidates[modelRandom.Next(candidates.Length)];
                    (kinds[garage], kinds[target]) = (kinds[target], kinds[garage]);
                }
            }
            // Ritual maps outside the Observatory also move the floor's landmark to a stair-free
            // end slot other than the garage's. The landmark is present because
            // ExpeditionRoomKinds and FloodedEstateRoomKinds both include it when expedition is
            // true.
            if (expedition && !observatory) {
                int landmark = Array.IndexOf(kinds, ExpeditionLandmark(floor));
                var slots = landingSlots
                    .Where(slot => kinds[slot] != MansionRoomKind.Garage && !IsStairSlot(slot)).ToArray();
                int target = slots[modelRandom.Next(slots.Length)];
                (kinds[landmark], kinds[target]) = (kinds[target], kinds[landmark]);
            }
            // Collects the kinds that must appear on this floor: the base list, the style
            // landmark, the expedition landmark, a Nursery on floor 1 of non-observatory case
            // maps, the case map's own rooms (deduplicated) and the flooded estate's rooms.
            MansionRoomKind[] required = observatory ? RequiredObservatoryRooms(floor)
                                                     : RequiredRoomKinds(floor, floors);
            if (StyleLandmark(config.Style, floor) is { } housePackage &&
                !required.Contains(housePackage)) required = required.Append(housePackage).ToArray();
            if (expedition && !observatory) required = required.Append(ExpeditionLandmark(floor)).ToArray();
            if (floor == 1 && config.MatchMode == MatchMode.Case && !observatory)
                required = required.Append(MansionRoomKind.Nursery).ToArray();
            if (caseMap && !observatory) {
                required = required
                    .Concat(CaseMapRules.RequiredRooms(config.Style, floor))
                    .Distinct().ToArray();
            }
            // Flooded estates also pin some rooms to a particular wing before the stair check
            // below runs.
            if (flooded) {
                required = required.Concat(RequiredFloodedRooms(floor)).ToArray();
                ArrangeFloodedRooms(kinds, floor, columns, IsStairSlot, required, modelRandom);
            }
            // On the observatory's top floor the Dome Gallery is placed first; domeSlot holds its
            // slot, or -1 otherwise. The dome is required on that floor, and its slot has no
            // stair, so the loop below never moves it.
            int domeSlot = observatory && floor == 2
                ? ArrangeObservatoryDome(kinds, columns, IsStairSlot, modelRandom) : -1;
            // A required room never stays in a staircase slot.
            foreach (var landmark in required) {
                // Array.IndexOf returns -1 for an absent kind, and -1 is not a stair slot, so
                // absent kinds are skipped. The replacement is the lowest stair-free slot whose
                // kind is not required; First throws if there is none. This step matters because
                // whatever kind sits in a stair slot is discarded when the rooms are built.
                int found = Array.IndexOf(kinds, landmark);
                if (!IsStairSlot(found))
                    continue;
                int replacement = Enumerable.Range(0, kinds.Length)
                    .First(index => !IsStairSlot(index) && !required.Contains(kinds[index]));
                (kinds[found], kinds[replacement]) = (kinds[replacement], kinds[found]);
            }

            // principalWing (0–2) and stackSeed (0–1) decide how many rooms per wing on this floor
            // lose their gallery door.
            int principalWing = topologyRandom.Next(3);
            int stackSeed = topologyRandom.Next(2);
            for (int wing = 0; wing < 2; wing++) {
                float[] cuts = wingCuts[wing];
                // Column of the dome in this wing, or -1 when the dome is absent or in the other
                // wing. For example, with 6 columns slot 9 is wing 1, column 3.
                int domeColumn = domeSlot >= 0 && domeSlot / columns == wing
                    ? domeSlot % columns : -1;
                // A seam is named by the column on its left: seam c is the cut between columns c
                // and c + 1. Only non-split seams can carry the service route. At least one always
                // remains; for example, 4 columns split at {1, 3} leaves seam 1.
                var extraWallColumns = Enumerable.Range(0, columns - 1)
                    .Where(column => !splitColumns.Contains(column + 1))
                    .ToArray();
                int serviceColumn = extraWallColumns[
                    topologyRandom.Next(extraWallColumns.Length)];
                // If any stair-free seam borders a room with a route hazard, the service seam
                // moves onto one of those. Taking the random pick modulo the hazard count keeps
                // the choice seed-dependent. For example, pick 3 with hazard seams {0, 4} gives
                // seam 4.
                int[] hazardSeams = extraWallColumns
                    .Where(column => {
                        int slot = wing * columns + column;
                        return !IsStairSlot(slot) && !IsStairSlot(slot + 1) &&
                            (RoomRouteRules.HazardIn(kinds[slot]) is not null ||
                                RoomRouteRules.HazardIn(kinds[slot + 1]) is not null);
                    }).ToArray();
                if (hazardSeams.Length != 0)
                    serviceColumn = hazardSeams[serviceColumn % hazardSeams.Length];
                // Number of rooms in this wing that lose their standing gallery door; special maps
                // lose one more than plain maps. principalWing 0 gives 0 and principalWing 2 gives
                // 2 (plain: 1). principalWing 1 gives 3 (plain: 2) in the wing equal to stackSeed
                // and 1 (plain: 0) in the other.
                int doorSeams = principalWing switch {
                    1 when wing == stackSeed => specialRooms ? 3 : 2,
                    1 => specialRooms ? 1 : 0,
                    2 => specialRooms ? 2 : 1,
                    _ => 0
                };
                // Rooms eligible to lose their gallery door must have no stairwell and no edge on
                // a gallery split. They must also be at least two columns from the dome, so the
                // dome and its neighbours keep their gallery doors.
                var doorCandidates = Enumerable.Range(0, columns)
                    .Where(column => !IsStairSlot(wing * columns + column) &&
                        !splitColumns.Contains(column) && !splitColumns.Contains(column + 1) &&
                        (domeColumn < 0 || Math.Abs(column - domeColumn) > 1));
                // Special maps take the rooms nearest the service seam first, with random
                // tie-breaks; plain maps take a random order. Take returns fewer rooms than
                // doorSeams when candidates run short. The first room taken becomes the service
                // entrance.
                var orderedDoors = specialRooms
                    ? doorCandidates.OrderBy(column => Math.Abs(column - serviceColumn))
                        .ThenBy(column => topologyRandom.Next(1024))
                    : doorCandidates.OrderBy(column => topologyRandom.Next(1024));
                var extraDoors = orderedDoors.Take(doorSeams).ToArray();
                // Service exit ids are 1–2 on floor 0, 3–4 on floor 1 and 5–6 on floor 2. A seam
                // exit in the same wing is offset by floors * 2; for example, with 3 floors, floor
                // 1 wing 0 has entrance 3 and seam 9. Plain maps with extra doors build no seam
                // exit, so the offset is only needed where both exist.
                int entranceExitId = floor * 2 + wing + 1;
                int seamExitId = specialRooms && extraDoors.Length != 0
                    ? entranceExitId + floors * 2 : entranceExitId;
                // Wing 0 lies on negative y and wing 1 on positive y. boundary is the gallery edge
                // and inner the outer wall at ±depth/2. With depth 36, wing 1 rooms run from y 2.3
                // to 18, centred at 10.15 and 15.7 deep.
                float outward = wing == 0 ? -1f : 1f;
                float boundary = outward * GalleryHalfWidth;
                float inner = outward * depth / 2f;
                float centerAxis = (boundary + inner) / 2f;
                float opposite = Math.Abs(inner - boundary);
                for (int column = 0; column < columns; column++) {
                    var roomCenter = new Vector2((cuts[column] + cuts[column + 1]) / 2f, centerAxis);
                    var roomSize = new Vector2(cuts[column + 1] - cuts[column], opposite);
                    bool isStair = stairRooms.TryGetValue((floor, wing * columns + column), out var stair);
                    // A staircase slot always becomes a GuestLanding named for its stairwell,
                    // whatever kind the shuffle left there.
                    var kind = isStair ? MansionRoomKind.GuestLanding : kinds[wing * columns + column];
                    // Asylum case maps rename the ground-floor Furnace Room Security Office. The
                    // furniture pass later asks InfirmarySecurityRules.IsSecurityOffice whether a
                    // room gets a terminal.
                    string name = stair != null ? StairwellName(stair)
                        : caseMap && config.Style == HouseStyle.Asylum && floor == 0 && kind == MansionRoomKind.FurnaceRoom ? "Security Office"
                        : RoomName(config.Style, kind);
                    // Room ids are floor * 16 + 2 + slot, so with 6 columns floor 1 rooms take
                    // 18–29. AddGallery uses floor * 16 + 1 and the ids just above the slots,
                    // keeping each floor within a 16-id block.
                    var room = new MansionRoom(kind, name, floor, roomCenter, roomSize) {
                        Id = floor * 16 + 2 + wing * columns + column
                    };
                    rooms.Add(room);
                    // The gallery door's x is the room centre jittered by up to 15% of the room
                    // width, then kept 2 from each side wall. For example, a room from x 0 to 10
                    // gets a door between 3.5 and 6.5.
                    float doorPosition = Math.Clamp(
                        roomCenter.X + (random.NextFloat() - .5f) * roomSize.X * .3f,
                        cuts[column] + 2f, cuts[column + 1] - 2f);
                    // A room picked for an extra door gets no standing opening or DoorState on the
                    // gallery wall. Only the first one picked keeps a narrow low opening at the
                    // same x, and that opening is registered as a service exit.
                    bool extraDoor = extraDoors.Contains(column);
                    bool serviceEntrance = extraDoors.Length != 0 && extraDoors[0] == column;
                    AddBoundary(walls, floor, cuts[column], cuts[column + 1], boundary,
                                extraDoor ? null : doorPosition,
                                serviceEntrance ? doorPosition : null, horizontal: true);
                    if (!extraDoor) {
                        house.Doors.Add(nextDoor, new DoorState {
                            Id = nextDoor, Floor = floor, Position = new(doorPosition, boundary),
                            Orientation = DoorOrientation.Horizontal
                        });
                    }
                    if (serviceEntrance)
                        serviceExits.Add(new(entranceExitId, floor, new(doorPosition, boundary),
                            DoorOrientation.Horizontal));
                    nextDoor++;
                    // Seams exist only between neighbouring columns. The seam door sits near
                    // mid-depth, jittered by up to 12.5% of the room depth. Special maps then
                    // stagger it 1.05 in alternating directions from column to column.
                    if (column < columns - 1) {
                        bool splitSeam = splitColumns.Contains(column + 1);
                        float seamAxis = centerAxis + (random.NextFloat() - .5f) * opposite * .25f;
                        if (specialRooms)
                            seamAxis += outward * (column % 2 == 0 ? -1.05f : 1.05f);
                        // On a gallery split the seam door is pulled to 1.55–1.8 from the gallery
                        // edge, just behind the partition AddGallery builds there.
                        if (splitSeam)
                            seamAxis = boundary + outward * (1.55f + random.NextFloat() * .25f);
                        // The service seam carries a low opening 1.68 from the gallery edge. It
                        // keeps a standing door too, except on special maps whose wing has no
                        // extra doors and on plain maps with principalWing 0. Split seams, both
                        // seams beside the dome and every other seam always get a door.
                        bool serviceRouteSeam = (specialRooms || extraDoors.Length == 0) && column == serviceColumn;
                        bool dormerRouteSeam = domeColumn >= 0 && (column == domeColumn || column + 1 == domeColumn);
                        bool seamRequired = splitSeam || dormerRouteSeam || (specialRooms
                            ? extraDoors.Length != 0 || !serviceRouteSeam
                            : principalWing != 0 || !serviceRouteSeam);
                        // The seam wall runs from the gallery edge to the outer wall at the next
                        // cut; AddBoundary orders its low and standing openings along it.
                        AddBoundary(walls, floor, Math.Min(boundary, inner), Math.Max(boundary, inner),
                                    cuts[column + 1],
                                    seamRequired ? seamAxis : null,
                                    serviceRouteSeam ? boundary + outward * 1.68f : null);
                        if (serviceRouteSeam)
                            serviceExits.Add(new(seamExitId, floor, new(cuts[column + 1],
                                boundary + outward * 1.68f), DoorOrientation.Vertical));
                        if (seamRequired) {
                            if (splitSeam) bypassDoors.Add(nextDoor);
                            house.Doors.Add(nextDoor, new DoorState {
                                Id = nextDoor, Floor = floor, Position = new(cuts[column + 1], seamAxis),
                                Orientation = DoorOrientation.Vertical
                            });
                        }
                        nextDoor++;
                    }
                    // Top-floor rooms always start dark; other rooms are lit with probability
                    // 0.26. A stairwell's light goes to local offset (2.55, 0) through the
                    // staircase's ToWorld. When the staircase is rotated, that offset points along
                    // the wing's outward sign.
                    bool lightOn = floor != floors - 1 && random.NextFloat() < 0.26f;
                    var lightPosition = roomCenter;
                    if (stair != null)
                        lightPosition = stair.ToWorld(new(stair.IsRotated ? outward * 2.55f : 2.55f, 0f));
                    // Light ids equal room ids, so each room has one light.
                    house.Lights.Add(room.Id, new HouseLightState {
                        Id = room.Id, Floor = floor, Position = lightPosition,
                        IsOn = lightOn, DesiredOn = lightOn
                    });
                    // Stairwells get no hide spot.
                    if (!isStair) AddShelter(house, room, outward);

                    // Each room gets three creaking cells, each up to 1.5 from the room centre on
                    // both axes and rounded to whole units.
                    for (int i = 0; i < 3; i++)
                        house.CreakingFloorCells.Add(((int)MathF.Round(
                            roomCenter.X + random.NextFloat() * 3f - 1.5f),
                            (int)MathF.Round(roomCenter.Y + random.NextFloat() * 3f - 1.5f)));
                }
            }
            // Special maps without gallery splits get two short posts across the gallery, on
            // opposite sides of its centre line. One stands at wing 0's cut 2, the other at wing
            // 1's cut 4 or 5. A post centred at y 0.95 spans -0.52 to 2.42, leaving about 1.78 of
            // clear gallery beside it.
            if (specialRooms && splitColumns.Length == 0) {
                float mirroredWing = topologyRandom.Next(2) == 0 ? -1f : 1f;
                int mirroredStair = 4 + topologyRandom.Next(2);
                walls.Add(new(floor, new(wingCuts[0][2], mirroredWing * .95f), new(.28f, 1.47f)));
                walls.Add(new(floor, new(wingCuts[1][mirroredStair], -mirroredWing * .95f),
                              new(.28f, 1.47f)));
            }
            // Observatory case maps add an exit lane at the ground-floor garage and the top-floor
            // Dome Gallery. rooms holds every floor built so far, and Single needs exactly one
            // match among them.
            var caseRoom = observatoryCase
                ? floor switch {
                    0 => rooms.Single(room => room.Kind == MansionRoomKind.Garage),
                    2 => rooms.Single(room => room.Kind == MansionRoomKind.DomeGallery),
                    _ => null
                }
                : null;
            // principalSide is the y sign of the side whose outer wall a helper rebuilds with its
            // own doorway; the generic wall on that side is then skipped.
            int principalSide = caseRoom is not null ? Math.Sign(caseRoom.Center.Y) : 0;
            if (caseRoom is not null)
                AddObservatoryCaseExit(house, width, caseRoom, rooms, walls);
            if (floor == 0 && victorianCaseMap) {
                var manorConservatory = rooms.Single(room => room.Floor == floor &&
                    room.Kind == MansionRoomKind.Conservatory);
                principalSide = Math.Sign(manorConservatory.Center.Y);
                AddManorGarden(house, width, manorConservatory, rooms, walls);
            }
            // The Farmhouse ground floor builds its field wall on the negative side in place of
            // the generic wall. Otherwise the negative outer wall is added unless a helper built
            // it, or unless this is a Hunting Lodge case map's ground floor, which
            // AddHuntingLodgeYards walls later. Outer walls sit .28 beyond ±depth/2 and reach .56
            // past each end.
            if (floor == 0 && domesticCaseMap)
                AddFarmhouseField(house, width, rooms, walls);
            else if (principalSide != -1 && (floor != 0 || !huntingCaseMap)) {
                walls.Add(new(floor, new(0f, -depth / 2f - .28f), new(width / 2f + .56f, .28f)));
            }
            if (principalSide != 1)
                walls.Add(new(floor, new(0f, depth / 2f + .28f), new(width / 2f + .56f, .28f)));
            // The west wall is always solid. On the ground floor of a map that is neither Ritual
            // nor Case, the east wall gets a standing opening at y 0, the gallery's end; elsewhere
            // it is solid.
            walls.Add(new(floor, new(-width / 2f - .28f, 0f), new(.28f, depth / 2f)));
            if (floor == 0 && !expedition && !caseMap)
                AddBoundary(walls, floor, -depth / 2f, depth / 2f, width / 2f + .28f, 0f);
            else walls.Add(new(floor, new(width / 2f + .28f, 0f), new(.28f, depth / 2f)));
        }

        // Landings, yards and escape hatches get no furniture. The Asylum security office gets a
        // terminal instead of its usual props, and the observatory case garage gets props moved
        // off its outer wall.
        var furnitureRooms = rooms.Where(room => room.Kind is not (
            MansionRoomKind.GuestLanding or MansionRoomKind.Yard
                or MansionRoomKind.EscapeHatch)).ToArray();
        var props = new List<HouseProp>();
        foreach (var room in furnitureRooms)
            if (InfirmarySecurityRules.IsSecurityOffice(config.Style, room))
                props.Add(InfirmarySecurityRules.Terminal(room));
            else if (observatoryCase && room.Floor == 0 && room.Kind == MansionRoomKind.Garage)
                AddObservatoryServiceProps(props, room);
            else
                AddRoomProps(props, room);
        // Hunting Lodge yards come after furniture and hide spots because their gate positions are
        // chosen to stay clear of both.
        if (huntingCaseMap)
            AddHuntingLodgeYards(house, width, rooms, walls, props);
        house.Layout = new HouseLayout(config.Seed, floors, width, height, rooms, walls, props, serviceExits);
        // Stair door ids can only be recorded once every door exists; light switches are installed
        // on the finished layout.
        RecordStairDoors(house);
        LightSwitchRules.Install(house, house.Layout);
        // Lock candidates are seam doors only (vertical). Split bypass doors, doors within 6 of
        // any staircase and observatory dome-ring doors are excluded.
        var doors = house.Doors.Values.Where(door => door.Orientation == DoorOrientation.Vertical &&
            !bypassDoors.Contains(door.Id) &&
            house.Staircases.Values.All(stair => Vector2.Distance(stair.Position, door.Position) > 6f) &&
            !ObservatoryRules.IsDomeRingDoor(house, door)).ToList();
        for (int i = doors.Count - 1; i > 0; i--) {
            int other = random.Next(i + 1);
            (doors[i], doors[other]) = (doors[other], doors[i]);
        }
        // Tries to lock 2 or 3 doors in shuffled order. A lock is kept only if LivingHouseRules
        // still reports every room connected; otherwise that door is unlocked and the next one
        // tried. If candidates run out first, fewer doors end up locked.
        int locks = 2 + random.Next(2);
        foreach (var door in doors) {
            if (locks == 0) break;
            door.IsLocked = true;
            if (LivingHouseRules.AllRoomsConnected(house)) locks--;
            else door.IsLocked = false;
        }
        // Doors handled by the case field, lodge, gantry and garden rules keep the state their
        // installers set. Every other unlocked door opens with probability 0.2. Locked doors stay
        // shut and draw no number, because && stops before NextFloat.
        foreach (var door in house.Doors.Values) {
            if (!FarmhouseCaseFieldRules.IsManagedPassage(house, door) &&
                !HuntingLodgeCaseRules.IsManagedPassage(house, door) &&
                !ObservatoryCaseGantryRules.IsThreshold(house, door) &&
                !ManorGardenRules.IsManagedPassage(house, door))
                door.IsOpen = !door.IsLocked && random.NextFloat() < 0.2f;
        }
        return house;
    }

    /// <summary>
    /// Lays one straight wall line from start to end at fixedAxis: along x when horizontal, along y
    /// otherwise. The line is split into segments around at most one standing opening (2.1 wide)
    /// and one low opening (1.44 wide). For example, start -5, end 5 with a standing opening at 0
    /// gives walls -5..-1.05 and 1.05..5.
    /// </summary>
    static void AddBoundary(List<HouseWall> walls, int floor, float start, float end,
        float fixedAxis, float? standingOpening = null, float? lowOpening = null, bool horizontal = false) {
        var cursor = start;
        void Wall(float a, float b) {
            if (b <= a)
                return;
            float center = (a + b) / 2f;
            // Walls are stored as a centre and half extents, with a half thickness of .28 across
            // the line.
            walls.Add(new(floor, horizontal
                    ? new(center, fixedAxis)
                    : new(fixedAxis, center), horizontal
                    ? new((b - a) / 2f, .28f) : new(.28f, (b - a) / 2f)));
        }

        // Opening closes the wall up to the gap and moves the cursor past it. A gap that reaches
        // the previous cursor or start leaves no stub, because Wall drops empty lengths.
        void Opening(float opening, float halfWidth) {
            Wall(cursor, opening - halfWidth);
            cursor = opening + halfWidth;
        }

        // Openings must be laid in ascending order. The low opening goes first if it lies before
        // the standing one, then the standing opening, then the low opening if it lies at or after
        // it; the low opening is placed only once.
        if (lowOpening is float low && (standingOpening is null || low < standingOpening.Value))
            Opening(low, .72f);
        if (standingOpening is float high)
            Opening(high, 1.05f);
        if (lowOpening is float upper && standingOpening is float standing && upper >= standing)
            Opening(upper, .72f);
        Wall(cursor, end);
    }

    /// <summary>
    /// Adds the room's one hide spot, keyed by the room id. The spot sits 1.7 in from the room's
    /// far side in direction sign, and its exit is 1.65 back toward the centre. For example, a wing
    /// 1 room centred at y 10.15 and 15.7 deep puts the spot at 16.3 and the exit at 14.65.
    /// </summary>
    static void AddShelter(HouseState house, MansionRoom room, float sign) {
        var spotCenter = room.Center + new Vector2(0f, sign * (room.Size.Y / 2f - 1.7f));
        var exit = spotCenter - new Vector2(0f, sign * 1.65f);
        int id = room.Id;
        var (kind, label) = room.Kind switch {
            MansionRoomKind.FloodedCellar => (HideSpotKind.Above, "above the cellar pipes"),
            MansionRoomKind.RafterStorage => (HideSpotKind.Above, "among the attic rafters"),
            MansionRoomKind.ServantsQuarters => (HideSpotKind.Under, "under the servants' bed"),
            MansionRoomKind.Nursery or MansionRoomKind.MasterBedroom or MansionRoomKind.GuestSuite
                => (HideSpotKind.Under, "under the bed"),
            MansionRoomKind.Kitchen => (HideSpotKind.Behind, "behind the pantry cupboard"),
            MansionRoomKind.InstrumentWorkshop
                => (HideSpotKind.Behind, "behind the instrument cabinet"),
            MansionRoomKind.Darkroom => (HideSpotKind.Behind, "behind the drying cabinet"),
            MansionRoomKind.DomeGallery => (HideSpotKind.Behind, "behind the lens cabinet"),
            _ => (HideSpotKind.Behind, "behind the wardrobe")
        };
        // Under spots have a larger footprint. Behind spots hide the occupant 1 further toward the
        // wall, while Above and Under hide at the spot itself. The alternate exit is 1.6 along x:
        // toward -x for a garage on the positive-x half, toward +x otherwise.
        house.HideSpots.Add(id, new HideSpotState {
            Id = id, Floor = room.Floor, Position = spotCenter, Kind = kind, Label = label,
            FootprintHalfExtents = kind == HideSpotKind.Under
                ? new(1.07f, .78f) : new(.9f, .55f),
            InteractionPosition = exit,
            HiddenPosition = kind == HideSpotKind.Behind
                ? spotCenter + new Vector2(0f, sign * 1f)
                : spotCenter,
            ExitPosition = exit, AlternateExitPosition = exit + new Vector2(
                room.Kind == MansionRoomKind.Garage && room.Center.X > 0f ? -1.6f : 1.6f, 0f)
        });
    }

    /// <summary>
    /// Places up to two props in the room's outer corners. rear and side are the signs of the room
    /// centre, so props sit against the wall away from y = 0. Ids are room id * 2 on the negative-x
    /// side and room id * 2 + 1 on the positive side; for example, kitchen 20 gets range 40 and
    /// counter 41.
    /// </summary>
    static void AddRoomProps(List<HouseProp> props, MansionRoom room) {
        int rear = Math.Sign(room.Center.Y);
        int side = Math.Sign(room.Center.X);

        void Add(HousePropKind kind, Vector2 halfExtents, float lateralSide) {
            // Each axis keeps a margin of 1.5 or the half extent plus .58, whichever is larger.
            // For example, a 10 x 15.7 room with a .75 x .52 range has a 1.5 margin both ways, so
            // the range sits 3.5 from centre in x and 6.35 in y.
            var safeReach = room.Size * .5f - Vector2.Max(
                new Vector2(1.5f), halfExtents + new Vector2(.58f));
            props.Add(new(room.Id * 2 + (lateralSide > 0 ? 1 : 0), kind, room.Floor,
                room.Center + new Vector2(lateralSide * safeReach.X, rear * safeReach.Y),
                halfExtents, rear < 0));
        }

        switch (room.Kind) {
            case MansionRoomKind.Kitchen:
                Add(HousePropKind.KitchenRange, new(.75f, .52f), -1f);
                Add(HousePropKind.KitchenCounter, new(.97f, .5f), 1f);
                break;
            case MansionRoomKind.Bathroom:
                Add(HousePropKind.Bathtub, new(.92f, .48f), -1f);
                Add(HousePropKind.Sink, new(.48f, .38f), 1f);
                break;
            case MansionRoomKind.PowderRoom:
                Add(HousePropKind.Toilet, new(.38f, .57f), -1f);
                Add(HousePropKind.Sink, new(.48f, .38f), 1f);
                break;
            case MansionRoomKind.Laundry:
                Add(HousePropKind.WashingMachine, new(.43f, .42f), -1f);
                Add(HousePropKind.Sink, new(.53f, .4f), 1f);
                break;
            case MansionRoomKind.BoilerRoom:
                Add(HousePropKind.Boiler, new(.82f, .65f), -1f);
                Add(HousePropKind.MetalShelf, new(.62f, .38f), 1f);
                break;
            case MansionRoomKind.InstrumentWorkshop:
                Add(HousePropKind.Workbench, new(1.15f, .56f), -1f);
                Add(HousePropKind.MetalShelf, new(.73f, .4f), 1f);
                break;
            case MansionRoomKind.Darkroom:
                Add(HousePropKind.KitchenCounter, new(1.14f, .57f), -1f);
                Add(HousePropKind.Sink, new(.58f, .42f), 1f);
                break;
            // The Dome Gallery gets a single telescope, 1.35 from centre toward the rear wall,
            // with id room id * 2.
            case MansionRoomKind.DomeGallery:
                props.Add(new(room.Id * 2, HousePropKind.ObservatoryTelescope, room.Floor,
                              room.Center + new Vector2(0f, rear * 1.35f), new(1.12f, 1.05f),
                              rear < 0));
                break;
            case MansionRoomKind.GuestSuite:
                Add(HousePropKind.Armchair, new(.62f, .55f), -1f);
                Add(HousePropKind.Bookshelf, new(.72f, .32f), 1f);
                break;
            case MansionRoomKind.Garage:
                // The garage workbench goes on the side nearer x = 0. A car fits only in a room at
                // least 8.75 by 10.75; otherwise a shelf takes the outer side.
                Add(HousePropKind.Workbench, new(.97f, .52f), -side);
                var garageRoom = room.Size;
                if (garageRoom.X >= 8.75f && garageRoom.Y >= 10.75f)
                    Add(HousePropKind.GarageCar, new(1.08f, 2.24f), side);
                else Add(HousePropKind.MetalShelf, new(.8f, .4f), side);
                break;
            case MansionRoomKind.Chapel:
            case MansionRoomKind.RitualRoom:
                Add(HousePropKind.Statue, new(.75f, .8f), -1f);
                break;
            case MansionRoomKind.AnatomyTheatre:
                Add(HousePropKind.ExamTable, new(1.04f, .56f), 1f);
                break;
            // Ossuary and Bell Tower rooms get no props.
            case MansionRoomKind.Ossuary:
            case MansionRoomKind.BellTower:
                break;
            case MansionRoomKind.Nursery:
                Add(HousePropKind.RockingChair, new(.46f, .46f), -1f);
                break;
            // Libraries and chart archives get shelves on both sides; a trunk room gets one.
            case MansionRoomKind.Library or MansionRoomKind.TrunkRoom or MansionRoomKind.ChartArchive:
                Add(HousePropKind.Bookshelf, new(.7f, .32f), -1f);
                if (room.Kind is MansionRoomKind.Library or MansionRoomKind.ChartArchive)
                    Add(HousePropKind.Bookshelf, new(.7f, .32f), 1f);
                break;
            default: Add(HousePropKind.Armchair, new(.46f, .46f), -1f); break;
        }
    }

    /// <summary>
    /// Base kinds for the non-observatory mansion: eight per floor, one per slot of a 2 x 4 plan;
    /// special maps append four more. A one-floor house swaps the Dining Hall for a Bathroom, and
    /// upper floors contain repeated kinds.
    /// </summary>
    static MansionRoomKind[] RoomKinds(int floor, int floors) => floor switch {
        0 => new[] {
            MansionRoomKind.FloodedCellar, MansionRoomKind.FurnaceRoom, MansionRoomKind.Kitchen,
            MansionRoomKind.Garage, MansionRoomKind.Laundry, MansionRoomKind.PowderRoom,
            MansionRoomKind.Chapel,
            floors == 1 ? MansionRoomKind.Bathroom : MansionRoomKind.DiningHall
        },
        1 => new[] {
            MansionRoomKind.Nursery, MansionRoomKind.MasterBedroom, MansionRoomKind.Bathroom,
            MansionRoomKind.Library, MansionRoomKind.ServantsQuarters, MansionRoomKind.TrophyRoom,
            MansionRoomKind.Conservatory, MansionRoomKind.MasterBedroom
        },
        _ => new[] {
            MansionRoomKind.RitualRoom, MansionRoomKind.TrunkRoom, MansionRoomKind.RafterStorage,
            MansionRoomKind.Library, MansionRoomKind.ServantsQuarters, MansionRoomKind.TrunkRoom,
            MansionRoomKind.RafterStorage, MansionRoomKind.RitualRoom
        }
    };

    /// <summary>
    /// A one-floor house requires nothing on its only floor.
    /// </summary>
    static MansionRoomKind[] RequiredRoomKinds(int floor, int floors) => floor switch {
        0 when floors == 1 => Array.Empty<MansionRoomKind>(),
        0 => new[] {
            MansionRoomKind.FloodedCellar, MansionRoomKind.Kitchen, MansionRoomKind.Garage,
            MansionRoomKind.Laundry, MansionRoomKind.PowderRoom
        },
        1 => new[] { MansionRoomKind.Bathroom, MansionRoomKind.ServantsQuarters },
        _ => new[] { MansionRoomKind.ServantsQuarters, MansionRoomKind.RafterStorage }
    };

    static MansionRoomKind ExpeditionLandmark(int floor) => floor switch {
        0 => MansionRoomKind.Ossuary,
        1 => MansionRoomKind.AnatomyTheatre,
        _ => MansionRoomKind.BellTower
    };

    /// <summary>
    /// Each floor's list starts with that floor's expedition landmark.
    /// </summary>
    static MansionRoomKind[] ExpeditionRoomKinds(int floor) => floor switch {
        0 => new[] {
            ExpeditionLandmark(floor), MansionRoomKind.DiningHall,
            MansionRoomKind.Conservatory, MansionRoomKind.TrophyRoom
        },
        1 => new[] {
            ExpeditionLandmark(floor), MansionRoomKind.Nursery,
            MansionRoomKind.TrunkRoom, MansionRoomKind.Library
        },
        _ => new[] {
            ExpeditionLandmark(floor), MansionRoomKind.TrophyRoom,
            MansionRoomKind.Conservatory, MansionRoomKind.Nursery
        }
    };

    /// <summary>
    /// Kinds not named here fall back to the MansionLayout room list, then to the enum name.
    /// </summary>
    static string RoomName(MansionRoomKind kind) => kind switch {
        MansionRoomKind.Bathroom => "Bathroom",
        MansionRoomKind.PowderRoom => "Powder Room",
        MansionRoomKind.Laundry => "Laundry Room",
        MansionRoomKind.Ossuary => "Ossuary",
        MansionRoomKind.AnatomyTheatre => "Anatomy Theatre",
        MansionRoomKind.BellTower => "Bell Tower",
        MansionRoomKind.BoilerRoom => "Boiler Room",
        MansionRoomKind.GuestSuite => "Guest Suite",
        MansionRoomKind.InstrumentWorkshop => "Instrument Workshop",
        MansionRoomKind.Darkroom => "Darkroom",
        MansionRoomKind.DomeGallery => "Dome Gallery",
        MansionRoomKind.ChartArchive => "Chart Archive",
        _ => MansionLayout.Rooms.FirstOrDefault(room => room.Kind == kind)?.Name ?? kind.ToString()
    };

    /// <summary>
    /// Style-specific names are checked first; every other pair falls through to the kind-only
    /// names.
    /// </summary>
    static string RoomName(HouseStyle style, MansionRoomKind kind) => (style, kind) switch {
        (HouseStyle.Farmhouse, MansionRoomKind.Kitchen) => "Farm Kitchen",
        (HouseStyle.Farmhouse, MansionRoomKind.Garage) => "Machine Shed",
        (HouseStyle.Farmhouse, MansionRoomKind.ServantsQuarters) => "Farmhands' Bunks",
        (HouseStyle.Asylum, MansionRoomKind.FurnaceRoom) => "Plant Room",
        (HouseStyle.Asylum, MansionRoomKind.Bathroom) => "Hydrotherapy Room",
        (HouseStyle.Asylum, MansionRoomKind.Nursery) => "Ward Nursery",
        (HouseStyle.Asylum, MansionRoomKind.Library) => "Records Room",
        (HouseStyle.HuntingLodge, MansionRoomKind.FurnaceRoom) => "Hearth Room",
        (HouseStyle.HuntingLodge, MansionRoomKind.TrophyRoom) => "Trophy Hall",
        (HouseStyle.HuntingLodge, MansionRoomKind.Garage) => "Equipment Shed",
        _ => RoomName(kind)
    };

    /// <summary>
    /// Kind added to the required list for floors 0 and 1 of these styles; other styles and floors
    /// add none.
    /// </summary>
    static MansionRoomKind? StyleLandmark(HouseStyle style, int floor) => (style, floor) switch {
        (HouseStyle.Victorian, 0) => MansionRoomKind.Chapel,
        (HouseStyle.Victorian, 1) => MansionRoomKind.Library,
        (HouseStyle.Farmhouse, 0) => MansionRoomKind.Kitchen,
        (HouseStyle.Farmhouse, 1) => MansionRoomKind.ServantsQuarters,
        (HouseStyle.Asylum, 0) => MansionRoomKind.FurnaceRoom,
        (HouseStyle.Asylum, 1) => MansionRoomKind.Nursery,
        (HouseStyle.HuntingLodge, 0) => MansionRoomKind.FurnaceRoom,
        (HouseStyle.HuntingLodge, 1) => MansionRoomKind.TrophyRoom,
        _ => null
    };

    /// <summary>
    /// Builds the Farmhouse case map's outdoor area on the negative-y side: a 20 x 16 fallow field
    /// from y -18 to -34, then a 7 x 5 root cellar down to -39. Each area is walled to its
    /// rectangle, with gaps at fieldOpening and shedOpening. The house front is rebuilt here at y
    /// -18.28 with the field doorway.
    /// </summary>
    static void AddFarmhouseField(HouseState house, float width, List<MansionRoom> rooms,
        List<HouseWall> walls) {
        // The access room is the ground-floor wing 0 room nearest x = 0 that holds no staircase
        // reaching floor 0. Center.Y < -5 selects wing 0, whose centres lie at about -(2.3 + 18) /
        // 2.
        var access = rooms.Where(room => room.Floor == 0 && room.Center.Y < -5f &&
            house.Staircases.Values.All(stair => !stair.Connects(0) ||
                !room.Contains(stair.Position))).MinBy(room => MathF.Abs(room.Center.X))!;
        // The field doorway is 2.65 right of the access room's centre and the cellar gate 4 left
        // of the doorway. The field's side walls stand 10 either way of the doorway. For example,
        // access centre -5 gives doorway -2.35, gate -6.35 and walls at -12.35 and 7.65.
        float fieldOpening = access.Center.X + 2.65f;
        float shedOpening = fieldOpening - 4f;
        float rootLeft = fieldOpening - 10f;
        float rootRight = fieldOpening + 10f;
        AddBoundary(walls, 0, -width / 2f - .56f, width / 2f + .56f, -18.28f, fieldOpening, horizontal: true);
        AddBoundary(walls, 0, -34f, -18.28f, rootLeft, null);
        AddBoundary(walls, 0, -34f, -18.28f, rootRight, null);
        AddBoundary(walls, 0, rootLeft - .28f, rootRight + .28f, -34f, shedOpening, horizontal: true);
        AddBoundary(walls, 0, -39f, -34f, shedOpening - 3.5f);
        AddBoundary(walls, 0, -39f, -34f, shedOpening + 3.5f);
        AddBoundary(walls, 0, shedOpening - 3.5f - .28f, shedOpening + 3.5f + .28f, -39f, null, horizontal: true);
        rooms.Add(new(MansionRoomKind.Yard, "Fallow Field", 0, new(fieldOpening, -26f),
            new(20f, 16f)) { Id = FarmhouseCaseFieldRules.FieldRoomId });
        rooms.Add(new(MansionRoomKind.EscapeHatch, "Root Cellar", 0, new(shedOpening, -36.5f),
            new(7f, 5f)) { Id = FarmhouseCaseFieldRules.CellarRoomId });
        // The field door starts open and the cellar gate locked. Create's final open pass checks
        // FarmhouseCaseFieldRules.IsManagedPassage before changing either.
        house.Doors.Add(FarmhouseCaseFieldRules.YardDoorId, new DoorState {
            Id = FarmhouseCaseFieldRules.YardDoorId, Floor = 0, Orientation = DoorOrientation.Horizontal,
            Position = new(fieldOpening, -18.28f), IsOpen = true });
        house.Doors.Add(FarmhouseCaseFieldRules.GateId, new DoorState {
            Id = FarmhouseCaseFieldRules.GateId, Floor = 0, Orientation = DoorOrientation.Horizontal,
            Position = new(shedOpening, -34f), IsLocked = true
        });
    }

    static bool IsFloodedEstate(HouseStyle style) =>
        style == HouseStyle.FloodedEstate;

    /// <summary>
    /// Creates the staircases and returns the (floor, slot) pairs each one fills. Main stairs 1 and
    /// 2 join floors 0–1 in wing 0 and floors 1–2 in wing 1, in an inner column. Service stairs 3
    /// and 4 join the same floor pairs in the opposite wing, in an end column. A main and a service
    /// stair on the same floor and wing therefore never share a slot.
    /// </summary>
    static Dictionary<(int Floor, int Slot), StaircaseState> PlaceStairwells(
        HouseState house, DeterministicRandom random, int seed, int floors, int columns,
        float[][] wingCuts, int[] splitColumns, float depth, bool turnServiceStairs) {
        var placements = new Dictionary<(int, int), StaircaseState>();

        // Inner columns allowed for a main stair. With one split cut s, columns s - 1 and s, which
        // touch it, are excluded. With two splits only the wing's own half is allowed; for
        // example, 6 columns gives {1, 2} in wing 0 and {3, 4} in wing 1. The caller passes the
        // lower floor as the wing.
        int[] Columns(int wing) {
            var candidates = Enumerable.Range(1, columns - 2);
            if (splitColumns.Length == 0)
                return candidates.ToArray();
            if (splitColumns.Length == 1)
                return candidates.Where(column => column != splitColumns[0] - 1 &&
                    column != splitColumns[0]).ToArray();
            return candidates.Where(column => (column < columns / 2) == (wing == 0)).ToArray();
        }

        float StairWidth(int wing, int column) => wingCuts[wing][column + 1] - wingCuts[wing][column];

        void Place(int id, int lower, int wing, int column, bool rotated) {
            float outward = wing == 0 ? -1f : 1f;
            var cuts = wingCuts[wing];
            // The stair sits at room centre: mid-column in x, and halfway between the gallery edge
            // and the outer wall in y (±10.15 for depth 36).
            var position = new Vector2((cuts[column] + cuts[column + 1]) / 2f,
                outward * (GalleryHalfWidth + depth / 2f) / 2f);
            var staircase = new StaircaseState {
                Id = id, LowerFloor = lower, UpperFloor = lower + 1,
                Position = position,
                IsRotated = rotated && StairWidth(wing, column) >= 8.5f
            };
            house.Staircases.Add(id, staircase);
            // Both floors get a key, so the slot is a stairwell on each.
            placements.Add((lower, wing * columns + column), staircase);
            placements.Add((lower + 1, wing * columns + column), staircase);
        }

        // A separate generator picks which main stair may turn: stair 1 or 2 on three floors,
        // stair 1 otherwise. It also picks the end columns: stair 3 takes the last column when
        // turnedServiceWest is true and column 0 otherwise, and stair 4 takes the other end.
        var stackRandom = new DeterministicRandom(seed ^ 682336087);
        int turningStack = floors == 3 ? stackRandom.Next(2) : 0;
        bool turnedServiceWest = stackRandom.Next(2) == 0;
        for (int lower = 0; lower < floors - 1; lower++) {
            bool turned = lower == turningStack;
            var choices = Columns(lower);
            int column = choices[random.Next(choices.Length)];
            // Long mezzanines provide the room required for a turned landing,
            // while compact upper gallery sections remain exact and safe.
            if (turned && StairWidth(lower, column) < 8.5f)
                column = choices.MaxBy(choice => StairWidth(lower, choice));
            Place(lower + 1, lower, lower, column, turned);
        }
        // A service stair turns only when turnServiceStairs is set and its floor pair's main stair
        // does not turn; the 8.5 width check in Place still applies.
        for (int lower = 0; lower < floors - 1; lower++)
            Place(FirstServiceStairId + lower, lower, 1 - lower,
                  turnedServiceWest == (lower == 0) ? columns - 1 : 0,
                  turnServiceStairs && lower != turningStack);
        return placements;
    }

    /// <summary>
    /// Flooded estates add four kinds per floor. The first is the floor's expedition landmark on
    /// Ritual maps, and a Conservatory or Trophy Room otherwise.
    /// </summary>
    static MansionRoomKind[] FloodedEstateRoomKinds(int floor, bool expedition) => floor switch {
        0 => new[] {
            expedition ? MansionRoomKind.Ossuary : MansionRoomKind.Conservatory,
            MansionRoomKind.BoilerRoom,
            MansionRoomKind.ServantsQuarters, MansionRoomKind.DiningHall
        },
        1 => new[] {
            expedition ? MansionRoomKind.AnatomyTheatre : MansionRoomKind.TrophyRoom,
            MansionRoomKind.GuestSuite,
            MansionRoomKind.Laundry, MansionRoomKind.Library
        },
        _ => new[] {
            expedition ? MansionRoomKind.BellTower : MansionRoomKind.TrophyRoom,
            MansionRoomKind.RafterStorage,
            MansionRoomKind.TrunkRoom, MansionRoomKind.Nursery
        }
    };

    static MansionRoomKind[] RequiredFloodedRooms(int floor) => floor switch {
        0 => new[] { MansionRoomKind.BoilerRoom },
        1 => new[] { MansionRoomKind.Laundry, MansionRoomKind.GuestSuite },
        _ => Array.Empty<MansionRoomKind>()
    };

    /// <summary>
    /// Pins kinds to a wing. On floor 0 the Flooded Cellar, Boiler Room and Laundry go to wing 1;
    /// on floor 1 the Laundry goes to wing 1 and the Guest Suite to wing 0. A kind already in a
    /// stair-free slot of its wing stays put. Otherwise it swaps with a random stair-free slot
    /// there holding neither a required kind nor a Garage. Failing that, any stair-free slot not
    /// holding a listed kind is used; with none, the kind is left as is.
    /// </summary>
    static void ArrangeFloodedRooms(MansionRoomKind[] kinds, int floor, int columns,
        Func<int, bool> isStairRoom, MansionRoomKind[] required, DeterministicRandom random) {
        void PlaceInSegment(MansionRoomKind kind, int wing) {
            int found = Array.IndexOf(kinds, kind);
            int start = wing * columns;
            if (found >= start && found < start + columns && !isStairRoom(found))
                return;
            int[] slots = Enumerable.Range(start, columns)
                .Where(slot => !isStairRoom(slot) && !required.Contains(kinds[slot]) &&
                    kinds[slot] != MansionRoomKind.Garage).ToArray();
            if (slots.Length == 0)
                slots = Enumerable.Range(start, columns).Where(slot => !isStairRoom(slot) &&
                    kinds[slot] is not (MansionRoomKind.FloodedCellar or MansionRoomKind.Garage
                        or MansionRoomKind.Ossuary or MansionRoomKind.AnatomyTheatre
                        or MansionRoomKind.BellTower or MansionRoomKind.BoilerRoom
                        or MansionRoomKind.GuestSuite)).ToArray();
            if (slots.Length == 0)
                return;
            int target = slots[random.Next(slots.Length)];
            (kinds[found], kinds[target]) = (kinds[target], kinds[found]);
        }

        // Placements run in order. Each first pass skips slots holding required kinds, so an
        // earlier placement stays protected only when its kind is on the required list.
        if (floor == 0) {
            PlaceInSegment(MansionRoomKind.FloodedCellar, 1);
            PlaceInSegment(MansionRoomKind.BoilerRoom, 1);
            PlaceInSegment(MansionRoomKind.Laundry, 1);
        } else if (floor == 1) {
            PlaceInSegment(MansionRoomKind.Laundry, 1);
            PlaceInSegment(MansionRoomKind.GuestSuite, 0);
        }
    }

    /// <summary>
    /// Returns 0, 1 or 2. The style's byte value is multiplied by 0x191 before the XOR, and the
    /// unchecked cast to uint turns a negative result into a large positive one, so the remainder
    /// is never negative. For example, a style value of 0 and seed 7 gives 7 % 3 = 1.
    /// </summary>
    public static int CirculationFamily(int seed, HouseStyle style) =>
        (int)(unchecked((uint)(seed ^ (byte)style * 0x191)) % 3u);

    /// <summary>
    /// Family 0 keeps the gallery whole, family 1 splits it once and family 2 twice. With 6
    /// columns, family 1 gives cut 4 for even seeds and cut 2 for odd ones, and family 2 gives {2,
    /// 4}. With 4 columns, family 1 gives cut 3 and family 2 gives {1, 3}.
    /// </summary>
    static int[] GallerySplitColumns(int seed, HouseStyle style, int columns) =>
        CirculationFamily(seed, style) switch {
            0 => Array.Empty<int>(),
            1 => columns == 4 || (seed & 1) == 0 ? new[] { columns / 2 + 1 } : new[] { columns / 2 - 1 },
            _ => new[] { columns / 2 - 1, columns / 2 + 1 }
        };

    /// <summary>
    /// Returns columns + 1 x positions per wing, running from -width/2 to width/2. They are evenly
    /// spaced, jittered within clamp((slot - 7.7) / 2, .25, 2.25) except at split cuts, and rounded
    /// to quarters. For example, width 64 with 6 columns gives slot 10.67 and a tolerance of about
    /// 1.48, and split cut 2 is -10.75 in both wings.
    /// </summary>
    static float[][] CreateWingCuts(float width, int columns, int[] splitColumns, DeterministicRandom random) {
        float slot = width / columns;
        float tolerance = Math.Clamp((slot - 7.7f) / 2f, .25f, 2.25f);
        var cuts = new float[2][];
        for (int wing = 0; wing < cuts.Length; wing++) {
            var values = new float[columns + 1];
            values[0] = -width / 2f;
            values[columns] = width / 2f;
            for (int i = 1; i < columns; i++) {
                float offset = splitColumns.Contains(i) ? 0f : (random.NextFloat() * 2f - 1f) * tolerance;
                values[i] = MathF.Round((-width / 2f + slot * i + offset) * 4f) / 4f;
            }
            cuts[wing] = values;
        }
        return cuts;
    }

    /// <summary>
    /// Adds the gallery as one 4.6-deep room per segment between split cuts, with a solid wall
    /// across it at each split. On floor 0 the segment reaching the positive-x end takes the
    /// corridor name, and a segment spanning x = 0 otherwise becomes Central Passage. On upper
    /// floors the segment spanning x = 0 takes the corridor name. Any other segment is named by the
    /// half its centre lies in.
    /// </summary>
    static void AddGallery(List<MansionRoom> rooms, List<HouseWall> walls, HouseStyle style,
        int floor, int columns, float[] cuts, int[] splitColumns) {
        string corridor = style == HouseStyle.Observatory ? ObservatoryCorridorName(floor)
            : floor == 0 ? "Entrance Gallery" : floor == 1 ? "Upper Gallery" : "Attic Passage";
        var edges = splitColumns.Append(columns).ToArray();
        float start = cuts[0];
        for (int segment = 0; segment < edges.Length; segment++) {
            int edge = edges[segment];
            float end = cuts[edge];
            var center = new Vector2((start + end) / 2f, 0f);
            bool centerPassage = start < 0f && end > 0f;
            string name = (floor == 0 ? edge == columns : centerPassage) ? corridor
                : centerPassage ? "Central Passage" : SideGalleryName(style, center.X < 0f);
            // The first segment's id is floor * 16 + 1; later segments take floor * 16 + columns *
            // 2 + 1 + segment, just above the room slots.
            int id = floor * 16 + (segment == 0 ? 1 : columns * 2 + 1 + segment);
            rooms.Add(new(MansionRoomKind.GuestLanding, name, floor, center,
                new(end - start, 4.6f)) { Id = id });
            if (edge != columns)
                AddBoundary(walls, floor, -GalleryHalfWidth, GalleryHalfWidth, end);
            start = end;
        }
    }

    /// <summary>
    /// Tells whether a door leads around a gallery partition, i.e. a wall centred on y = 0 with
    /// half extents at most .3 by exactly GalleryHalfWidth. A vertical door on a partition's x
    /// counts. So does a gallery-edge door whose room has a side wall on that x. Houses without a
    /// layout, outbuildings and rail depots return false.
    /// </summary>
    internal static bool IsGalleryBypassDoor(HouseState house, DoorState door) {
        var layout = house.Layout;
        if (layout is null || house.Style is HouseStyle.Outbuildings or HouseStyle.RailDepot)
            return false;
        int side = Math.Sign(door.Position.Y);
        // Only a horizontal door lying exactly on the gallery edge looks up its room, one unit
        // further out along the door's y sign.
        var room = door.Orientation == DoorOrientation.Horizontal &&
            MathF.Abs(MathF.Abs(door.Position.Y) - GalleryHalfWidth) < .001f
            ? HouseGeometry.FindRoom(house, door.Floor, door.Position + Vector2.UnitY * side)
            : null;
        foreach (var wall in layout.GeometryOn(door.Floor).Walls) {
            if (wall.Center.Y != 0f || wall.HalfExtents.Y != GalleryHalfWidth || wall.HalfExtents.X > .3f)
                continue;
            float seam = wall.Center.X;
            if (door.Orientation == DoorOrientation.Vertical && MathF.Abs(door.Position.X - seam) < .001f)
                return true;
            if (room is not null && MathF.Abs(MathF.Abs(room.Center.X - seam) - room.Size.X / 2f) < .001f)
                return true;
        }
        return false;
    }

    static string SideGalleryName(HouseStyle style, bool west) => style switch {
        HouseStyle.Farmhouse => west ? "Mudroom Passage" : "Pantry Passage",
        HouseStyle.Asylum => west ? "Ward Passage" : "Treatment Passage",
        HouseStyle.HuntingLodge => west ? "Gear Passage" : "Hearth Landing",
        HouseStyle.FloodedEstate => west ? "Dry Gallery" : "Pump Gallery",
        HouseStyle.Observatory => west ? "Instrument Landing" : "Service Landing",
        _ => west ? "West Gallery" : "East Gallery"
    };

    /// <summary>
    /// Builds the Hunting Lodge case map's yards on the ground floor's negative-y side. The Lookout
    /// Ford covers x -26..0, y -38..-18. The Hunting Blinds cover x 0..26, y -34..-18, with two
    /// baffle walls inside. The Wooded Service Lane covers x 3..9, y -39..-34, behind a locked gate
    /// at x 6. The house front is rebuilt at y -18.28 with one doorway into each yard.
    /// </summary>
    static void AddHuntingLodgeYards(HouseState house, float width, List<MansionRoom> rooms,
        List<HouseWall> walls, List<HouseProp> props) {
        // Picks a doorway x near desiredX. It searches ground-floor wing 0 rooms on that side of x
        // = 0 without a floor-0 staircase, nearest first, trying offsets whose size plus 1.56 fits
        // in half the room width. The first x with |x| between 1.6 and 24.4 that lies at least .56
        // clear of any floor-0 prop or hide spot beyond y -12.2 is used; First throws if none
        // qualifies.
        float Gate(float desiredX) => rooms.Where(room => room.Floor == 0 && room.Center.Y < -5f &&
            Math.Sign(room.Center.X) == Math.Sign(desiredX) &&
            house.Staircases.Values.All(stair => !stair.Connects(0) ||
                !room.Contains(stair.Position)))
            .OrderBy(room => MathF.Abs(room.Center.X - desiredX))
            .SelectMany(room => new[] { 2.65f, -2.65f, 1.85f, -1.85f, 3.1f, -3.1f }
                .Where(offset => MathF.Abs(offset) + 1.56f < room.Size.X / 2f)
                .Select(offset => room.Center.X + offset))
            .First(x => {
                float distance = MathF.Abs(x);
                return distance > 1.6f && distance < 24.4f && props.All(prop => prop.Floor != 0
                        || prop.Position.Y > -12.2f
                        || MathF.Abs(prop.Position.X - x) > prop.HalfExtents.X + .56f) &&
                    house.HideSpots.Values.All(spot => spot.Floor != 0 || spot.Position.Y > -12.2f
                        || MathF.Abs(spot.Position.X - x) > spot.FootprintHalfExtents.X + .56f);
            });

        // The west doorway aims for x -16 and the east one for x 16.
        float westDoor = Gate(-16f), eastDoor = Gate(16f);
        AddBoundary(walls, 0, -width / 2f - .56f, 0f, -18.28f, westDoor, horizontal: true);
        AddBoundary(walls, 0, 0f, width / 2f + .56f, -18.28f, eastDoor, horizontal: true);
        AddBoundary(walls, 0, -38f, -18.28f, -26f);
        AddBoundary(walls, 0, -38f, -18.28f, 0f);
        AddBoundary(walls, 0, -26.28f, .28f, -38f, horizontal: true);
        AddBoundary(walls, 0, -34f, -18.28f, 26f);
        AddBoundary(walls, 0, 0f, 26.28f, -34f, 6f, horizontal: true);
        AddBoundary(walls, 0, 0f, 16.2f, -23.1f, horizontal: true);
        AddBoundary(walls, 0, 10.6f, 26f, -28.8f, horizontal: true);
        AddBoundary(walls, 0, -39f, -34f, 3f);
        AddBoundary(walls, 0, -39f, -34f, 9f);
        AddBoundary(walls, 0, 2.72f, 9.28f, -39f, horizontal: true);

        var outerLookout = new MansionRoom(
            MansionRoomKind.Yard, "Lookout Ford",
            0, new(-13f, -28f), new(26f, 20f)) { Id = HuntingLodgeCaseRules.FordRoomId };
        var outerBlind = new MansionRoom(
            MansionRoomKind.Yard, "Hunting Blinds",
            0, new(13f, -26f), new(26f, 16f)) { Id = HuntingLodgeCaseRules.WoodsRoomId };
        var outerService = new MansionRoom(
            MansionRoomKind.EscapeHatch, "Wooded Service Lane", 0,
            new(6f, -36.5f), new(6f, 5f)) { Id = HuntingLodgeCaseRules.ExitRoomId };
        rooms.AddRange([outerLookout, outerBlind, outerService]);

        // A locked outer door starts closed; an unlocked one starts open.
        void AddOuterDoor(int id, float x, float y, bool locked) {
            house.Doors.Add(id, new DoorState {
                Id = id, Floor = 0, Position = new(x, y),
                Orientation = DoorOrientation.Horizontal,
                IsLocked = locked, IsOpen = !locked
            });
        }

        AddOuterDoor(HuntingLodgeCaseRules.FordDoorId, westDoor, -18.28f, false);
        AddOuterDoor(HuntingLodgeCaseRules.WoodsDoorId, eastDoor, -18.28f, false);
        AddOuterDoor(HuntingLodgeCaseRules.GateId, 6f, -34f, true);
        // The lookout light is keyed by the ford room id and starts off.
        house.Lights.Add(HuntingLodgeCaseRules.FordRoomId, new HouseLightState {
            Id = HuntingLodgeCaseRules.FordRoomId, Floor = 0, Position = HuntingLodgeCaseRules.LookoutPosition(outerLookout),
            IsOn = false, DesiredOn = false
        });
    }

    /// <summary>
    /// Builds the Victorian case map's garden beyond the conservatory's outer wall. The house front
    /// on that side is rebuilt at ±18.28 with a doorway. An 8.1-wide garden runs to a gated wall at
    /// ±27.6, and a 4.5-wide Garden Lane continues to a solid wall at ±30.25.
    /// </summary>
    static void AddManorGarden(HouseState house, float width, MansionRoom conservatory,
        List<MansionRoom> rooms, List<HouseWall> walls) {
        int side = Math.Sign(conservatory.Center.Y);
        // The doorway sits min(2.65, half the room width - 1.5) right of the conservatory centre;
        // centre 20 and width 10 give 22.65. maximum keeps the garden walls, 4.05 either side, .17
        // inside ±width/2 (±27.78 at width 64).
        float desired = conservatory.Center.X + MathF.Min(2.65f, conservatory.Size.X * .5f - 1.5f);
        float maximum = width / 2f - 4.05f - .17f;
        float doorX = Math.Clamp(desired, -maximum, maximum);
        var doorway = new Vector2(desired, side * 18.28f);
        var gate = new Vector2(doorX + .85f, side * 27.6f);
        float left = doorX - 4.05f, right = doorX + 4.05f;
        AddBoundary(walls, 0, -width / 2f - .56f, width / 2f + .56f, doorway.Y, doorway.X, horizontal: true);
        AddBoundary(walls, 0, MathF.Min(doorway.Y, side * 30.25f), MathF.Max(doorway.Y, side * 30.25f),
            left);
        AddBoundary(walls, 0, MathF.Min(doorway.Y, side * 30.25f), MathF.Max(doorway.Y, side * 30.25f),
            right);
        AddBoundary(walls, 0, left - .28f, right + .28f, gate.Y, gate.X, horizontal: true);
        AddBoundary(walls, 0, left - .28f, right + .28f, side * 30.25f, horizontal: true);
        var garden = new MansionRoom(MansionRoomKind.Yard, "Manor Garden", 0,
            new(doorX, (side * 18f + gate.Y) / 2f), new(8.1f, 9.6f)) { Id = ManorGardenRules.GardenRoomId };
        var lane = new MansionRoom(MansionRoomKind.EscapeHatch, "Garden Lane", 0,
            new(gate.X, (gate.Y + side * 30.25f) / 2f), new(4.5f, 30.25f - 27.6f)) { Id = ManorGardenRules.GardenExitId };
        rooms.AddRange([garden, lane]);
        ManorGardenRules.AddPassages(house, doorway, gate);
    }

    /// <summary>
    /// Adds an exit lane beyond the room's outer wall. The front at ±20.28 is rebuilt with a
    /// doorway at trackX, walls 2.16 either side run to ±29.7, and a solid wall closes the lane,
    /// whose room spans y 20 to 29.7. From the garage the track shifts toward x = 0; from the Dome
    /// Gallery it shifts toward +x. ObservatoryCaseGantryRules installs the doorway itself.
    /// </summary>
    static void AddObservatoryCaseExit(HouseState house, float width, MansionRoom room,
        List<MansionRoom> rooms, List<HouseWall> walls) {
        bool servicePath = room.Kind == MansionRoomKind.Garage;
        int side = Math.Sign(room.Center.Y);
        float doorZ = side * 20.28f, gateZ = side * 29.7f;
        float desired = MathF.Min(2.65f, room.Size.X * 0.5f - 1.5f);
        float trackX = room.Center.X + (servicePath ? -Math.Sign(room.Center.X) * desired : desired);
        float left = trackX - 2.16f, right = trackX + 2.16f;
        float laneBack = MathF.Min(doorZ, gateZ), laneFront = MathF.Max(doorZ, gateZ);
        AddBoundary(walls, room.Floor, -width / 2f - .56f, width / 2f + .56f, doorZ, trackX, horizontal: true);
        AddBoundary(walls, room.Floor, laneBack, laneFront, left);
        AddBoundary(walls, room.Floor, laneBack, laneFront, right);
        AddBoundary(walls, room.Floor, left - .28f, right + .28f, gateZ, horizontal: true);
        rooms.Add(new(MansionRoomKind.EscapeHatch,
            servicePath ? "Service Ramp" : "Dome Gantry", room.Floor,
            new(trackX, side * 49.7f / 2f), new(4.32f, 29.7f - 20f)) { Id = servicePath ? ObservatoryCaseGantryRules.ServiceRampRoomId : ObservatoryCaseGantryRules.GantryRoomId });
        ObservatoryCaseGantryRules.AddThreshold(house, room.Floor, new(trackX, doorZ));
    }

    /// <summary>
    /// Lays out the garage's usual props, then moves each one 3.6 toward y = 0, off the outer wall
    /// that the Service Ramp opens through.
    /// </summary>
    static void AddObservatoryServiceProps(List<HouseProp> props, MansionRoom garage) {
        int first = props.Count;
        AddRoomProps(props, garage);
        var outside = new Vector2(0f, MathF.CopySign(3.6f, -garage.Center.Y));
        for (int i = first; i < props.Count; i++) {
            var prop = props[i];
            props[i] = prop with { Position = prop.Position + outside };
        }
    }

    /// <summary>
    /// Twelve kinds per floor, one for each slot of the two six-column wings.
    /// </summary>
    static MansionRoomKind[] ObservatoryRoomKinds(int floor) => floor switch {
        0 => new[] {
            MansionRoomKind.InstrumentWorkshop, MansionRoomKind.Garage, MansionRoomKind.Kitchen,
            MansionRoomKind.BoilerRoom, MansionRoomKind.Laundry, MansionRoomKind.PowderRoom,
            MansionRoomKind.Library, MansionRoomKind.ServantsQuarters, MansionRoomKind.Chapel,
            MansionRoomKind.Conservatory, MansionRoomKind.DiningHall, MansionRoomKind.TrophyRoom
        },
        1 => new[] {
            MansionRoomKind.Darkroom, MansionRoomKind.Bathroom, MansionRoomKind.Nursery,
            MansionRoomKind.Library, MansionRoomKind.GuestSuite, MansionRoomKind.ChartArchive,
            MansionRoomKind.ServantsQuarters, MansionRoomKind.PowderRoom, MansionRoomKind.MasterBedroom,
            MansionRoomKind.TrophyRoom, MansionRoomKind.Library, MansionRoomKind.TrunkRoom
        },
        _ => new[] {
            MansionRoomKind.DomeGallery, MansionRoomKind.ChartArchive, MansionRoomKind.RafterStorage,
            MansionRoomKind.TrunkRoom, MansionRoomKind.Library, MansionRoomKind.ServantsQuarters,
            MansionRoomKind.Chapel, MansionRoomKind.RitualRoom, MansionRoomKind.TrunkRoom,
            MansionRoomKind.RafterStorage, MansionRoomKind.Conservatory, MansionRoomKind.PowderRoom
        }
    };

    static MansionRoomKind[] RequiredObservatoryRooms(int floor) => floor switch {
        0 => new[] {
            MansionRoomKind.InstrumentWorkshop, MansionRoomKind.Garage,
            MansionRoomKind.Kitchen, MansionRoomKind.BoilerRoom,
            MansionRoomKind.PowderRoom
        },
        1 => new[] {
            MansionRoomKind.Darkroom, MansionRoomKind.Bathroom,
            MansionRoomKind.Nursery
        },
        _ => new[] { MansionRoomKind.DomeGallery, MansionRoomKind.ChartArchive }
    };

    static string ObservatoryCorridorName(int floor) => floor switch {
        0 => "Entrance Gallery", 1 => "Photography Landing", _ => "Observation Walk"
    };

    /// <summary>
    /// Moves the Dome Gallery to a random slot that is not at either end of its wing and that has
    /// no staircase in itself or either neighbour, then returns the slot. Excluding the ends keeps
    /// slot - 1 and slot + 1 in the same wing.
    /// </summary>
    static int ArrangeObservatoryDome(MansionRoomKind[] kinds, int columns,
        Func<int, bool> isStairRoom, DeterministicRandom random) {
        int[] ringSlots = Enumerable.Range(0, kinds.Length).Where(slot =>
            slot % columns > 0 && slot % columns < columns - 1 && !isStairRoom(slot - 1) &&
            !isStairRoom(slot) && !isStairRoom(slot + 1)).ToArray();
        int found = Array.IndexOf(kinds, MansionRoomKind.DomeGallery);
        int target = ringSlots[random.Next(ringSlots.Length)];
        (kinds[found], kinds[target]) = (kinds[target], kinds[found]);
        return target;
    }

    /// <summary>
    /// Builds the one-floor outbuildings map: five small buildings in a walled yard. Each building
    /// gets a hide spot, props, a light, a creaking cell, and a shell with a yard door and a side
    /// door. The CirculationFamily shape chooses building positions, the escape hatch and extra
    /// yard partitions. Sizes come straight from config, 68 x 54 after ConfigureExpedition. No
    /// doors are locked and there are no stairs.
    /// </summary>
    static HouseState CreateOutbuildings(GameConfig config) {
        var random = new DeterministicRandom(config.Seed ^ 1939060335);
        int shape = CirculationFamily(config.Seed, config.Style);
        // Room centers, and therefore their door gaps, change by archetype.
        var slots = shape switch {
            0 => new[] {
                new Vector2(-21f, -14f), new(0f, -16f), new(21f, -14f),
                new(-19f, 14f), new(20f, 14f)
            },
            1 => new[] {
                new Vector2(-21f, -5f), new(-4f, -16f), new(20f, -14f),
                new(-12f, 14f), new(20f, 11f)
            },
            _ => new[] {
                new Vector2(-20f, -16f), new(3f, -17f), new(23f, 3f),
                new(4f, 16f), new(-20f, 15.5f)
            }
        };
        var roomSpecs = new[] {
            (MansionRoomKind.Chapel, "The Chapel", new Vector2(11f, 10f)),
            (MansionRoomKind.ServantsQuarters, "Watchman's Cabin", new Vector2(11f, 10f)),
            (MansionRoomKind.BoilerRoom, "Pump House", new Vector2(12f, 10f)),
            (MansionRoomKind.RitualRoom, "Mourning Parlour", new Vector2(13f, 12f)),
            (MansionRoomKind.Garage, "Coach Barn", new Vector2(13f, 10f))
        };
        var house = new HouseState { Style = HouseStyle.Outbuildings };
        var rooms = new List<MansionRoom>(roomSpecs.Length + 2);
        var walls = new List<HouseWall>();
        var props = new List<HouseProp>();
        for (int i = 0; i < roomSpecs.Length; i++) {
            var (kind, name, size) = roomSpecs[i];
            var pocketSlot = slots[i];
            // Each building shifts by -.5, 0 or .5 on each axis from its slot.
            var center = pocketSlot + new Vector2(
                random.Next(3) - 1, random.Next(3) - 1) * .5f;
            // Buildings take room ids 1–5, the escape hatch 6 and the yard 7.
            var room = new MansionRoom(kind, name, 0, center, size) { Id = i + 1 };
            rooms.Add(room);
            // rear is the building's y sign. The hide spot and props go toward the perimeter, and
            // the shell puts the yard door on the face toward y = 0.
            float rear = Math.Sign(center.Y);
            AddShelter(house, room, rear);
            AddRoomProps(props, room);
            // One light in three starts on.
            bool on = random.Next(3) == 0;
            house.Lights.Add(room.Id, new HouseLightState {
                Id = room.Id, Floor = 0, Position = center, IsOn = on, DesiredOn = on
            });
            // The generator is passed by ref, so the shell's draws continue this method's
            // sequence.
            AddOutbuildingShell(room, rear, config.Seed, ref random, walls, house);
            house.CreakingFloorCells.Add(((int)MathF.Round(center.X), (int)MathF.Round(center.Y)));
        }

        var secondExit = shape switch { 0 => new Vector2(26f, -1f), 1 => new(3f,19f), _ => new(-1f,6f) };
        rooms.Add(new(MansionRoomKind.EscapeHatch, "Escape Hatch", 0,
            secondExit, new(3f, 3f)) { Id = 6 });
        rooms.Add(new(MansionRoomKind.Yard, "The Yard", 0, Vector2.Zero,
            new(config.HouseWidth, config.HouseHeight)) { Id = 7 });

        float halfWidth = config.HouseWidth / 2f, halfHeight = config.HouseHeight / 2f;
        AddBoundary(walls, 0, -halfWidth - .56f, halfWidth + .56f, -halfHeight - .28f, null, null, true);
        AddBoundary(walls, 0, -halfWidth - .56f, halfWidth + .56f, halfHeight + .28f, null, null, true);
        AddBoundary(walls, 0, -halfHeight, halfHeight, -halfWidth - .28f);
        AddBoundary(walls, 0, -halfHeight, halfHeight, halfWidth + .28f);
        if (shape == 1)
            AddBoundary(walls, 0, 4f, 17f, 1.8f, null, null, true);
        if (shape == 2) {
            AddBoundary(walls, 0, -13f, -3.5f, -1.4f, null, null, true);
            AddBoundary(walls, 0, 4.5f, 14.5f, -1.4f, null, null, true);
        }
        // Case maps add a pocket 5.3 wide at x -12. It runs from the negative-y perimeter to 3.35
        // inside it, and its inner face has a doorway at its centre. OutbuildingRules installs the
        // case exits there.
        if (config.MatchMode == MatchMode.Case) {
            var farmhouse = new Vector2(-12f, -halfHeight + 3.35f);
            float left = farmhouse.X - 2.65f, right = farmhouse.X + 2.65f;
            AddBoundary(walls, 0, left, right, farmhouse.Y, farmhouse.X, null, true);
            AddBoundary(walls, 0, -halfHeight - .28f, farmhouse.Y, left, null);
            AddBoundary(walls, 0, -halfHeight - .28f, farmhouse.Y, right, null);
            OutbuildingRules.InstallCaseExits(house, farmhouse);
        }
        var layout = new HouseLayout(config.Seed, 1, config.HouseWidth, config.HouseHeight,
            rooms, walls, props);
        house.Layout = layout;
        LightSwitchRules.Install(house, layout);
        return house;
    }

    /// <summary>
    /// Walls one building. The face toward y = 0 has a door up to 1 either side of centre, and the
    /// opposite face is solid. One side wall, chosen by the parity of room id + seed (a negative
    /// sum leaves -1 and counts as odd), has a door 2 toward the yard from centre. Door ids are
    /// room id * 2 - 1 and room id * 2, so buildings 1–5 use 1–10.
    /// </summary>
    static void AddOutbuildingShell(MansionRoom room, float rear, int seed, ref DeterministicRandom random,
        List<HouseWall> walls, HouseState house) {
        var min = room.Center - room.Size / 2f;
        var max = room.Center + room.Size / 2f;
        float outerZ = rear < 0 ? max.Y : min.Y;
        float thresholdZ = rear < 0 ? min.Y : max.Y;
        bool rightEntry = (room.Id + seed) % 2 == 0;
        float innerDoor = rightEntry ? min.X : max.X;
        float outerDoor = rightEntry ? max.X : min.X;
        float yardDoor = room.Center.X + (random.Next(5) - 2) * .5f;
        float roomDoor = room.Center.Y - rear * 2f;
        AddBoundary(walls, 0, min.X, max.X, outerZ, yardDoor, horizontal: true);
        AddBoundary(walls, 0, min.X, max.X, thresholdZ, null, null, true);
        AddBoundary(walls, 0, min.Y, max.Y, innerDoor, roomDoor);
        AddBoundary(walls, 0, min.Y, max.Y, outerDoor);
        AddOutbuildingDoor(room.Id * 2 - 1, new(yardDoor, outerZ), DoorOrientation.Horizontal,
            ref random, house);
        AddOutbuildingDoor(room.Id * 2, new(innerDoor, roomDoor), DoorOrientation.Vertical,
            ref random, house);
    }

    /// <summary>
    /// Each outbuilding door starts open with a one-in-five chance.
    /// </summary>
    static void AddOutbuildingDoor(int id, Vector2 position, DoorOrientation orientation,
        ref DeterministicRandom random, HouseState house) =>
        house.Doors.Add(id, new DoorState {
            Id = id, Floor = 0, Position = position, Orientation = orientation,
        IsOpen = random.Next(5) == 0
        });

    /// <summary>
    /// Builds the two-floor rail depot. A station band of three rooms per floor runs from
    /// -halfLength to y -4.8, a ground-floor platform strip from -4.8 to 0, and an open rail yard
    /// from 0 to +halfLength. Cuts near x -14 and 13, each jittered up to 1, divide the station.
    /// The circulation family splits the platform and places the wagon, and seed parity picks the
    /// cut carrying the service gates.
    /// </summary>
    static HouseState CreateRailDepot(GameConfig config) {
        var random = new DeterministicRandom(config.Seed ^ 1861370893);
        var house = new HouseState { Style = HouseStyle.RailDepot };
        var walls = new List<HouseWall>();
        var rooms = new List<MansionRoom>();
        var props = new List<HouseProp>();
        var serviceExits = new List<ServicePassage>();
        // With ConfigureExpedition's 76 x 48, halfWidth is 38 and halfLength 24, so station rooms
        // are 19.2 deep around y -14.4.
        float halfWidth = config.HouseWidth / 2f, halfLength = config.HouseHeight / 2f;
        float[] cuts = { -halfWidth, -14f + (random.Next(5) - 2) * .5f,
            13f + (random.Next(5) - 2) * .5f, halfWidth };
        int family = CirculationFamily(config.Seed, config.Style);
        int upperServiceWest = (config.Seed & 1) == 0 ? 1 : 2;
        const float splitY = -4.8f;
        float stationNorthWall = -halfLength;
        float stationMidline = (stationNorthWall + splitY) / 2f;
        var gallerySpecs = new[] {
            (MansionRoomKind.TicketHall, "Ticket Hall"),
            (MansionRoomKind.WaitingRoom, "Waiting Room"),
            (MansionRoomKind.FreightShed, "Freight Shed"),
            (MansionRoomKind.RelayOffice, "Relay Office"),
            (MansionRoomKind.SignalTower, "Signal Tower"),
            (MansionRoomKind.DispatchWalk, "Dispatcher Walk")
        };
        // Family 0 keeps the platform whole, family 1 splits it at the service cut, and family 2
        // splits it at both cuts. Each split adds a wall across the 4.8-deep platform.
        int[] lowerSplits = family switch {
            0 => Array.Empty<int>(), 1 => new[] { upperServiceWest }, _ => new[] { 1, 2 }
        };
        float left = cuts[0];
        foreach (int split in lowerSplits.Append(3)) {
            float right = cuts[split], center = (left + right) / 2f;
            string name = left < 0 && right > 0 ? "Covered Platform"
                : right < 0 ? "West Platform" : "Freight Platform";
            // The first platform segment is room 1; later ones take 8 + their right cut index,
            // i.e. 9, 10 or 11. Station rooms are 2–7 and the yard is 8.
            rooms.Add(new(MansionRoomKind.GuestLanding, name, 0, new(center,
                splitY / 2f), new(right - left, -splitY)) {
                Id = left == cuts[0] ? 1 : 8 + split
            });
            if (split != 3)
                AddBoundary(walls, 0, splitY, 0f, right);
            left = right;
        }

        for (int floor = 0; floor < 2; floor++) {
            for (int column = 0; column < 3; column++) {
                // Floor 0 holds Ticket Hall, Waiting Room and Freight Shed; floor 1 holds Relay
                // Office, Signal Tower and Dispatcher Walk. Ids are 2 + floor * 3 + column.
                var (kind, name) = gallerySpecs[floor * 3 + column];
                float center = (cuts[column] + cuts[column + 1]) / 2f;
                var size = new Vector2(cuts[column + 1] - cuts[column],
                    splitY + halfLength);
                var room = new MansionRoom(kind, name, floor, new(center,
                    stationMidline), size) {
                    Id = 2 + floor * 3 + column
                };
                rooms.Add(room);
                AddShelter(house, room, -1f);
                AddRoomProps(props, room);
                // Depot props use fixed ids 601, 602, 604 and 606, above the room-based ids, which
                // stay below 16.
                if (kind == MansionRoomKind.TicketHall)
                    props.Add(new(601, HousePropKind.DepotTicketBooth, 0,
                        room.Center + new Vector2(6.2f, -6.25f), new(2.55f, .85f)));
                if (kind == MansionRoomKind.WaitingRoom)
                    foreach (int side in new[] { -1, 1 })
                        props.Add(new(603 + side, HousePropKind.DepotBench, 0,
                            room.Center + new Vector2(side * 4.4f, -5.3f), new(1.62f, .39f)));
                if (kind == MansionRoomKind.FreightShed)
                    props.Add(new(606, HousePropKind.DepotCargo, 0,
                        room.Center + new Vector2(-4.3f, -5.35f), new(1.64f, .86f)));
                // Only the Ticket Hall and Signal Tower start lit; each light sits 3.15 toward
                // negative y from its room centre.
                bool on = kind is MansionRoomKind.TicketHall or MansionRoomKind.SignalTower;
                house.Lights.Add(room.Id, new HouseLightState {
                    Id = room.Id, Floor = floor, Position = room.Center + new Vector2(0, -3.15f),
                    IsOn = on, DesiredOn = on
                });
                var step = room.Center + Vector2.UnitX * 2f;
                house.CreakingFloorCells.Add(((int)MathF.Round(step.X), (int)MathF.Round(step.Y)));
                // Ground-floor rooms open onto the platform through the splitY wall. The door is
                // 1.8–3.3 from centre: right of centre in columns 0 and 2, left in column 1. The
                // column equal to upperServiceWest also gets a low opening 3.8 left of that door,
                // registered as service exit 1.
                if (floor == 0) {
                    float splitDoorX = center + (column % 2 == 0 ? 1 : -1) * (1.8f + random.Next(4) * .5f);
                    float? serviceDoor = column == upperServiceWest ? splitDoorX - 3.8f : null;
                    AddBoundary(walls, floor, cuts[column], cuts[column + 1], splitY,
                        splitDoorX, serviceDoor, true);
                    if (serviceDoor is { } westDoor)
                        serviceExits.Add(new(1, floor, new(westDoor, splitY), DoorOrientation.Horizontal));
                    AddDepotDoor(1 + column, floor, new(splitDoorX, splitY), DoorOrientation.Horizontal,
                        true, house);
                }
            }
            // Partitions at cuts 1 and 2. On the ground floor the cut equal to upperServiceWest
            // splits at y -12.5. The section nearer the station wall has the open direct gate at y
            // -16.55..-14.87; the section nearer the platform has the closed, sealed service gate
            // at -9.6..-8.32.
            foreach (int x in new[] { 1, 2 }) {
                if (floor == 0 && x == upperServiceWest) {
                    float upperDoor = -16.55f + random.Next(5) * .42f;
                    float lowerDoor = -9.6f + random.Next(5) * .32f;
                    AddBoundary(walls, 0, stationNorthWall, -12.5f, cuts[x],
                        upperDoor);
                    AddBoundary(walls, 0, -12.5f, splitY, cuts[x],
                        lowerDoor);
                    AddDepotDoor(RailDepotRules.DirectGateId, 0, new(cuts[x], upperDoor), DoorOrientation.Vertical,
                        true, house);
                    AddDepotDoor(RailDepotRules.ServiceGateId, 0, new(cuts[x], lowerDoor), DoorOrientation.Vertical,
                        false, house, closedGate: true);
                    continue;
                }

                // Every other partition has one open door, at y -14.25 on the ground floor or
                // -10.55 upstairs, with ids 21–24 from 20 + floor * 2 + cut index.
                float doorZ = floor == 0 ? -14.25f : -10.55f;
                AddBoundary(walls, floor, stationNorthWall, splitY, cuts[x], doorZ);
                AddDepotDoor(20 + floor * 2 + x, floor, new(cuts[x], doorZ), DoorOrientation.Vertical,
                    true, house);
            }
            // Ground-floor side walls run on to y 0 to enclose the platform. Upstairs they stop at
            // splitY, and a wall along splitY + .28 closes the floor. Only the ground floor of a
            // match that is neither Case nor Ritual gets an east exit opening at
            // RailDepotRules.ExitPlatformY.
            float palisade = floor == 0 ? 0f : splitY;
            AddBoundary(walls, floor, -halfWidth, halfWidth, -halfLength - .28f, null, null, true);
            AddBoundary(walls, floor, stationNorthWall, palisade, -halfWidth - .28f);
            AddBoundary(walls, floor, stationNorthWall, palisade, halfWidth + .28f,
                floor == 0 && config.MatchMode is not (MatchMode.Case or MatchMode.Ritual) ? RailDepotRules.ExitPlatformY : null);
            if (floor == 1)
                AddBoundary(walls, floor, -halfWidth, halfWidth, splitY + .28f, null, null, true);
        }

        // The platform's yard edge at y 0 is built in three sections, each with an open door: x
        // -27, 0 and 25, door ids 10–12.
        float[] outerWalls = { -27f, 0f, 25f };
        float[] outerEdges = { -halfWidth, -13f, 13f, halfWidth };
        for (int i = 0; i < 3; i++) {
            AddBoundary(walls, 0, outerEdges[i], outerEdges[i + 1], 0f, outerWalls[i], null, true);
            AddDepotDoor(10 + i, 0, new(outerWalls[i], 0f), DoorOrientation.Horizontal,
                true, house);
        }
        AddBoundary(walls, 0, -halfWidth, halfWidth, halfLength + .28f, null, null, true);
        AddBoundary(walls, 0, 0f, halfLength, -halfWidth - .28f);
        AddBoundary(walls, 0, 0f, halfLength, halfWidth + .28f);

        rooms.Add(new(MansionRoomKind.Yard, "Foggy Rail Yard", 0, new(0f, halfLength / 2f),
            new(config.HouseWidth, halfLength)) { Id = 8 });
        // Two staircases join floors 0 and 1 at y -14.8, in column 0 and column 2, each 2.8 toward
        // its outer end of the depot. The second staircase is rotated.
        for (int i = 0; i < 2; i++) {
            int blockedLower = i == 0 ? 0 : 2;
            float stairX = (cuts[blockedLower] + cuts[blockedLower + 1]) / 2f;
            house.Staircases.Add(i + 1, new StaircaseState {
                Id = i + 1, LowerFloor = 0, UpperFloor = 1,
                Position = new(stairX + (i == 0 ? -2.8f : 2.8f), -14.8f),
                IsRotated = i == 1
            });
        }
        // The wagon's position depends on the circulation family.
        var cab = family switch { 0 => new Vector2(-9.5f, 11.7f), 1 => new(11.5f, 11.7f), _ => new(3f, 16.5f) };
        props.Add(new(650, HousePropKind.DepotWagon, 0, cab, new(5.9f, 1.23f)));
        var layout = new HouseLayout(config.Seed, 2, config.HouseWidth, config.HouseHeight,
            rooms, walls, props, serviceExits);
        house.Layout = layout;
        LightSwitchRules.Install(house, layout);
        RecordStairDoors(house);
        return house;
    }

    /// <summary>
    /// Staircases are placed before the doors around them, so each is rebuilt once every door
    /// exists to record the door nearest it.
    /// </summary>
    static void RecordStairDoors(HouseState house) {
        // Loops over a copy of the values because each staircase is replaced in the dictionary
        // inside the loop. The new instance keeps every field and adds NearestDoorId, looked up
        // from HouseGeometry across the stair's two floors.
        foreach (var stair in house.Staircases.Values.ToArray())
            house.Staircases[stair.Id] = new StaircaseState {
                Id = stair.Id, Position = stair.Position, LowerFloor = stair.LowerFloor,
                UpperFloor = stair.UpperFloor, IsRotated = stair.IsRotated,
                NearestDoorId = HouseGeometry.NearestDoorId(house, stair.Position, stair.LowerFloor, stair.UpperFloor)
            };
    }

    /// <summary>
    /// closedGate marks the door sealed; the only caller that sets it also passes open as false.
    /// </summary>
    static void AddDepotDoor(int id, int floor, Vector2 point, DoorOrientation orientation,
        bool open, HouseState house, bool closedGate = false) =>
        house.Doors.Add(id, new DoorState { Id = id, Floor = floor, Position = point,
            Orientation = orientation, IsOpen = open, IsSealed = closedGate });
}

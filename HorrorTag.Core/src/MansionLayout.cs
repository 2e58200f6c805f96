/*
 * Holds a fixed mansion layout of eighteen rooms, six on each of floors 0 to 2, and fifteen hide
 * spots, five per floor, each tied to a room. Lookups go through it: GetRoom reads a dictionary
 * keyed by room kind, FindRoom picks a room by floor and point, and HideSpotPositionsByFloor
 * groups spot positions by the floor of their room. Static fields initialize in textual order, so
 * Rooms must come before RoomsByKind, and both must come before HideSpotPositionsByFloor, which
 * calls GetRoom.
 */
using System.Numerics;

namespace HorrorTag.Core;
public static class MansionLayout{
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a kind that has no entry in Rooms.
    /// </summary>
    public static MansionRoom GetRoom(MansionRoomKind kind)=>RoomsByKind[kind];
    /// <summary>
    /// Keeps rooms on the given floor whose Contains accepts the point with a 0.25 tolerance, then
    /// takes the one whose center is nearest. For example, floor 1 at (0,0) gives Guest Landing at
    /// distance 0. On equal distances MinBy returns the earliest room in Rooms.
    /// </summary>
    public static MansionRoom FindRoom(int floor,System.Numerics.Vector2 position)=>Rooms.Where(room=>room.Floor==floor&&room.Contains(position,0.25f))
        .MinBy(room=>Vector2.DistanceSquared(room.Center,position))!;
    /// <summary>
    /// Each entry gives kind, display name, floor, center, and a second vector passed to the room.
    /// Every floor has a landing centered at the origin. List order decides FindRoom ties.
    /// </summary>
    public static readonly IReadOnlyList<MansionRoom> Rooms=[
        new MansionRoom(MansionRoomKind.FloodedCellar,"Flooded Cellar",0,new(-29,-20),new(13,9)),new MansionRoom(MansionRoomKind.DiningHall,"Dining Hall",0,new(-13,-10),new(18,8)),new MansionRoom(MansionRoomKind.GrandFoyer,"Grand Parlor",0,Vector2.Zero,new(22,8)),new MansionRoom(MansionRoomKind.FurnaceRoom,"Furnace Room",0,new(21,-10),new(20,8)),new MansionRoom(MansionRoomKind.Kitchen,"Old Kitchen",0,new(29,-20),new(13,9)),new MansionRoom(MansionRoomKind.Chapel,"Private Chapel",0,new(-29,20),new(13,9)),new MansionRoom(MansionRoomKind.GuestLanding,"Guest Landing",1,Vector2.Zero,new(22,8)),new MansionRoom(MansionRoomKind.Nursery,"Nursery",1,new(-10,20),new(18,9)),new MansionRoom(MansionRoomKind.MasterBedroom,"Master Bedroom",1,new(15,11),new(20,8)),new MansionRoom(MansionRoomKind.TrophyRoom,"Trophy Room",1,new(20,-10),new(20,8)),new MansionRoom(MansionRoomKind.Conservatory,"Dead Conservatory",1,new(30,0),new(12,8)),new MansionRoom(MansionRoomKind.Bathroom,"Bathroom & WC",1,new(-20,10),new(16,8)),new MansionRoom(MansionRoomKind.Library,"Dust Library",2,new(-30,-20),new(12,9)),new MansionRoom(MansionRoomKind.ServantsQuarters,"Servants' Quarters",2,new(-13,10),new(18,8)),new MansionRoom(MansionRoomKind.AtticLanding,"Attic Landing",2,Vector2.Zero,new(22,8)),new MansionRoom(MansionRoomKind.RitualRoom,"Ritual Room",2,new(3,20),new(18,9)),new MansionRoom(MansionRoomKind.TrunkRoom,"Trunk Room",2,new(15,-10),new(18,8)),new MansionRoom(MansionRoomKind.RafterStorage,"Rafter Storage",2,new(28,20),new(15,9))
    ];
    /// <summary>
    /// ToDictionary throws ArgumentException if a kind repeats, so each kind may appear in Rooms
    /// only once.
    /// </summary>
    private static readonly IReadOnlyDictionary<MansionRoomKind,MansionRoom> RoomsByKind=Rooms.ToDictionary(room=>room.Kind);
    /// <summary>
    /// Each spot names its room, position, hide kind, description and a size vector, followed by
    /// four more points whose use the hide spot type defines. No spot has a floor of its own; its
    /// floor comes from its room.
    /// </summary>
    public static readonly IReadOnlyList<MansionHideSpot> HideSpots=[
        new MansionHideSpot(MansionRoomKind.DiningHall,new(-15,-9),HideSpotKind.Under,"under the dining table",new(2.15f,1.22f),new(-15,-7.2f),new Vector2(-15f,-9f),new(-15,-7.2f),new(-15,-10.8f)),
        new MansionHideSpot(MansionRoomKind.FurnaceRoom,new(24,-9),HideSpotKind.Behind,"behind the cold furnace",new(0.75f,1.55f),new(22.55f,-9),new Vector2(25.18f,-9f),new(22.55f,-9),new(25.45f,-9f)),
        new MansionHideSpot(MansionRoomKind.Chapel,new(-29,18),HideSpotKind.Under,"under a chapel pew",new(2.15f,1.22f),new(-29,20),new Vector2(-29f,18f),new(-29,20),new(-29,16)),
        new MansionHideSpot(MansionRoomKind.Kitchen,new(29,-18),HideSpotKind.Behind,"behind the butcher block",new(1.55f,0.75f),new(29,-19.45f),new Vector2(29f,-16.87f),new(29,-19.45f),new(27.05f,-18f)),
        new MansionHideSpot(MansionRoomKind.FloodedCellar,new(-34,-20),HideSpotKind.Above,"above the cellar pipes",new(1.85f,1.3f),new(-31.75f,-20),new Vector2(-34f,-20f),new(-31.75f,-20),new(-34f,-18.3f)),
        new MansionHideSpot(MansionRoomKind.MasterBedroom,new(14.5f,11.2f),HideSpotKind.Under,"under the four-poster bed",new(2.25f,1.3f),new(14.5f,8.95f),new Vector2(14.5f,11.2f),new(14.5f,8.95f),new(14.5f,13.45f)),
        new MansionHideSpot(MansionRoomKind.Bathroom,new(-19.5f,10.5f),HideSpotKind.Behind,"behind the folding screen",new(0.75f,1.55f),new(-17.95f,10.5f),new(-20.68f,10.5f),new(-17.95f,10.5f),new(-21.05f,10.5f)),
        new MansionHideSpot(MansionRoomKind.Nursery,new(-10,18),HideSpotKind.Under,"under the nursery crib",new(2.15f,1.22f),new(-10,20),new Vector2(-10f,18f),new(-10,20),new(-10,16)),
        new MansionHideSpot(MansionRoomKind.TrophyRoom,new(20,-12),HideSpotKind.Behind,"behind the trophy cabinet",new(0.75f,1.55f),new(20,-9.85f),new(20,-13.93f),new(20,-9.85f),new(18.55f,-12f)),
        new MansionHideSpot(MansionRoomKind.Conservatory,new(31,-1),HideSpotKind.Behind,"behind the dead conservatory tree",new(0.9f,1.25f),new(29.35f,-1),new Vector2(32.33f,-1f),new(29.35f,-1),new(32.65f,-1f)),
        new MansionHideSpot(MansionRoomKind.Library,new(-32,-20),HideSpotKind.Above,"above the library shelves",new(1.85f,1.3f),new(-29.75f,-20),new Vector2(-32f,-20f),new(-29.75f,-20),new(-32f,-18.3f)),
        new MansionHideSpot(MansionRoomKind.ServantsQuarters,new(-13,10),HideSpotKind.Behind,"behind the servants' cabinet",new(0.75f,1.55f),new(-11.45f,10),new(-14.18f,10),new(-11.45f,10),new(-14.55f,10)),
        new MansionHideSpot(MansionRoomKind.RitualRoom,new(3,18),HideSpotKind.Under,"under the ritual table",new(2.15f,1.22f),new(3,20),new Vector2(3f,18f),new(3,20),new(3,16)),
        new MansionHideSpot(MansionRoomKind.TrunkRoom,new(15,-8),HideSpotKind.Behind,"behind the steamer trunks",new(1.55f,0.9f),new(15,-9.65f),new(15,-6.72f),new(15,-9.65f),new(13.05f,-8f)),
        new MansionHideSpot(MansionRoomKind.RafterStorage,new(24,22),HideSpotKind.Above,"among the attic rafters",new(1.85f,1.3f),new(26.25f,22),new Vector2(24f,22f),new(26.25f,22),new(24f,20.3f))
    ];
    /// <summary>
    /// The array length is the highest room floor plus one, here 3. Index i lists the positions of
    /// spots whose room is on floor i, in HideSpots order. A floor with no spots gets an empty
    /// array, not null.
    /// </summary>
    public static readonly IReadOnlyList<System.Numerics.Vector2>[] HideSpotPositionsByFloor=Enumerable.Range(0,Rooms.Max(room=>room.Floor)+1).Select(floor=>(IReadOnlyList<System.Numerics.Vector2>)HideSpots.Where(spot=>GetRoom(spot.Room).Floor==floor).Select(spot=>spot.Position).ToArray()).ToArray();
}

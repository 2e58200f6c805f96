/*
 * Turns optional map and hunter choices into concrete values. When no choice is given, it draws
 * uniformly from every enum value using the caller's Random.
 */
namespace HorrorTag.Core;
public static class MatchSelection{
    public const int StandardCooperativeCapacity=4;
    private static readonly HouseStyle[] Maps=Enum.GetValues<HouseStyle>();
    private static readonly HunterArchetype[] Hunters=Enum.GetValues<HunterArchetype>();
    public static HouseStyle ResolveMap(HouseStyle? selection,Random random)=>selection??Maps[random.Next(Maps.Length)];
    public static HunterArchetype ResolveHunter(HunterArchetype? selection,Random random)=>selection??Hunters[random.Next(Hunters.Length)];
}

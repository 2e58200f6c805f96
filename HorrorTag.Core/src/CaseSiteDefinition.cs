/*
 * Holds a case site's text, room kind, optional floor, noise, bias and effect.
 */
namespace HorrorTag.Core;

public sealed record CaseSiteDefinition(string Name, string Action, string CompletionDetail, MansionRoomKind RoomKind, int? Floor, float Noise)
{
    internal float ExteriorBias { get; init; }

    internal CaseSiteEffect Effect { get; init; }
}

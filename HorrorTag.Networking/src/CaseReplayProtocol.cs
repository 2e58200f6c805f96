/*
 * Enumerations for a case replay's outcome, its format and its connection control events, the last
 * two with fixed numeric values.
 */
namespace HorrorTag.Networking;

public enum CaseReplayStatus
{
    Verified,
    Incompatible,
    Diverged
}

public enum CaseReplayFormat : ushort { Legacy = 1, Canonical = 2 }
public enum CaseReplayControlKind : byte { Disconnect = 0, Reconnect = 1 }

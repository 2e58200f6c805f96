/*
 * Bit-flag set of cloud case routes, so Main and Alternate can be combined or both left out.
 */
namespace HorrorTag.Networking;

[Flags]
public enum CloudCaseRoutes : byte
{
    None = 0,
    Main = 1 << 0,
    Alternate = 1 << 1
}

/*
 * Casino wheel, slot and roulette enums, int-backed unlike the byte enums elsewhere.
 */
namespace HorrorTag.Core;

public enum CasinoWheelColor
{
    Green,
    Red,
    Black,
}

public enum CasinoSlotSymbol
{
    Bell,
    Key,
    Candle,
    Moon,
    Eye,
    Skull,
}

public enum CasinoRouletteBetKind
{
    Red,
    Black,
    Number,
}

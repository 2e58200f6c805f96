namespace HorrorTag.Core;

/// <summary>
/// Completed slot result. The three symbols and the payout are one immutable value.
/// </summary>
public readonly record struct CasinoSlotsResult(
    CasinoSlotSymbol First,
    CasinoSlotSymbol Second,
    CasinoSlotSymbol Third,
    int Payout);

namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Расчёт наличности смены.
/// </summary>
public static class ShiftMath
{
    /// <summary>Ожидаемая наличность в ящике: остаток внесения + наличные продажи − возвраты + внесения − выплаты.</summary>
    public static decimal ExpectedCash(decimal openingFloat, decimal salesCash, decimal returnsCash, decimal drawerIn, decimal drawerOut)
        => decimal.Round(openingFloat + salesCash - returnsCash + drawerIn - drawerOut, 2);

    /// <summary>Сверка итога смены: факт − ожидаемое.</summary>
    public static decimal CashDifference(decimal actualCash, decimal expectedCash) => decimal.Round(actualCash - expectedCash, 2);
}

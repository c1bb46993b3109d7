namespace prinevex.Shared.Pricing;

/// <summary>
/// Расчёты программы лояльности: скидка по карте (процент или фиксированная сумма),
/// начисление кешбэка и максимум бонусов к списанию.
/// </summary>
public static class LoyaltyMath
{
    public const int Percentage = 1;
    public const int FixedAmount = 2;
    public const int PointsAccrual = 3;

    /// <summary>
    /// Скидка по карте, распределённая по строкам пропорционально их базам.
    /// </summary>
    public static decimal[] CardDiscount(int programType, decimal rate, decimal[] bases, Func<decimal, decimal> round)
    {
        var total = bases.Sum();
        // An unknown program type, including points accrual, gives no card discount.
        var sum = programType switch
        {
            Percentage => round(total * Math.Clamp(rate, 0m, 100m) / 100),
            FixedAmount => Math.Min(round(rate), total),
            _ => 0m,
        };
        return PromotionEngine.Distribute(sum, bases, round);
    }

    /// <summary>Начисление кешбэка за покупку, только тип 3.</summary>
    public static decimal Accrual(int programType, decimal rate, decimal total, decimal paidBonus, Func<decimal, decimal> round) =>
        programType != PointsAccrual ? 0m : Math.Max(0m, round((total - paidBonus) * rate / 100));

    /// <summary>Максимум бон к списанию: целые, не больше баланса и чека.</summary>
    public static decimal MaxSpend(decimal balance, decimal total) =>
        Math.Max(0m, Math.Floor(Math.Min(balance, total)));
}

public static class VatCalc
{
    /// <summary>Сумма НДС, включённого в сумму <paramref name="lineTotal"/> по ставке процентов.</summary>
    public static decimal Amount(decimal lineTotal, decimal ratePercent) =>
        ratePercent <= 0 ? 0 : Math.Round(lineTotal * ratePercent / (100 + ratePercent), 2, MidpointRounding.AwayFromZero);
}

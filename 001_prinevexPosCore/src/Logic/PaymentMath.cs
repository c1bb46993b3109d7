namespace prinevex.Pos.Core.Logic;

/// <summary>Результат проверки оплаты чека.</summary>
/// <param name="Sufficient">Хватает ли внесённого на чек.</param>
/// <param name="Paid">Внесено наличными+картой.</param>
/// <param name="Due">К оплате по чеку.</param>
/// <param name="Change">Сдача (0, если не хватает).</param>
/// <param name="Shortfall">Недостача (0, если хватает).</param>
public readonly record struct PaymentResult(bool Sufficient, decimal Paid, decimal Due, decimal Change, decimal Shortfall);

/// <summary>
/// Расчёт оплаты чека: хватает ли внесённого, сдача и недостача.
/// </summary>
public static class PaymentMath
{
    /// <summary>Считает, хватает ли внесённого и какая сдача/недостача получается.</summary>
    public static PaymentResult Compute(decimal total, decimal paidCash, decimal paidCard)
    {
        // Both sides are rounded to cents before comparing, so sub-cent noise in the inputs cannot
        // decide sufficiency.
        var due = decimal.Round(total, 2);
        var paid = decimal.Round(paidCash + paidCard, 2);

        // Эпсилон только на проверку достаточности оплаты.
        bool sufficient = paid + Eps >= due;
        // Сдача никогда не отрицательна.
        decimal change = sufficient ? Math.Max(0, decimal.Round(paid - due, 2)) : 0;
        // Example: due 100.00, paid 99.996 rounds to 100.00 and is sufficient; paid 99.50 leaves a
        // shortfall of 0.50 and change 0.
        decimal shortfall = sufficient ? 0 : decimal.Round(due - paid, 2);
        return new PaymentResult(sufficient, paid, due, change, shortfall);
    }

    /// <summary>Эпсилон округления.</summary>
    private const decimal Eps = 0.005m;
}

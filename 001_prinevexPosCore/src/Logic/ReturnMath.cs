namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Расчёт возврата чека.
/// Смешанный чек (нал + карта) возвращает по участвовавшим в нём методам с округлением до тенге.
/// </summary>
public static class ReturnMath
{
  /// <summary>
  /// These values must match the payment codes that Checkout writes into the sale.
  /// </summary>
  public const int Cash = 0;
  public const int Card = 1;
  public const int Mixed = 99;

  public static (decimal Cash, decimal Card) Split(decimal refund, int payment, decimal paidCash, decimal paidCard)
  {
    if (refund <= 0) return (0m, 0m);
    if (payment == Card) return (0m, refund);
    if (payment == Mixed && paidCard > 0 && paidCash + paidCard > 0)
    {
      // Example: refund 1000 on 300 cash and 700 card gives 700 from card and 300 cash. The card
      // share is rounded to whole tenge and capped at both the card payment and the refund.
      var fromCard = Math.Min(refund, Math.Min(paidCard, Math.Round(refund * paidCard / (paidCash + paidCard), 0, MidpointRounding.AwayFromZero)));
      return (refund - fromCard, fromCard);
    }
    // Cash, bonus, and mixed sales with no card part are refunded fully in cash.
    return (refund, 0m);
  }
}

namespace prinevex.Pos.Core.Models;

/// <summary>Способ оплаты чека.</summary>
public enum PosPaymentMethod
{
    /// <summary>
    /// These numeric values are sent to the server and stored, so they must not be renumbered.
    /// </summary>
    Cash = 0,
    Card = 1,
    BankTransfer = 2,
    Bonus = 3,
    /// <summary>Несколько способов в одном чеке.</summary>
    Mixed = 99,
}

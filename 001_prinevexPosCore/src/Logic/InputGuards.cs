namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Отсев заведомо неверного ввода веса и суммы (например, отсканированного в поле штрихкода).
/// </summary>
public static class InputGuards
{
    /// <summary>
    /// Shown to the cashier when PlausibleWeight rejects the input; the text assumes a scanned
    /// barcode landed in the weight field.
    /// </summary>
    public const string WeightTooBig = "Такой вес невозможен — похоже, отсканирован штрихкод. Введите вес в кг, например 1,235";
    /// <summary>
    /// Shown when PlausibleMoney rejects the amount. Zero passes that check, negative amounts do
    /// not.
    /// </summary>
    public const string MoneyTooBig = "Сумма слишком большая — похоже, отсканирован штрихкод. Введите сумму в тенге";

    /// <summary>Вес в кг: больше нуля и не больше 999,999 кг.</summary>
    public static bool PlausibleWeight(decimal kg) => kg > 0 && kg <= MaxWeightKg;

    /// <summary>Сумма в ₸ на одном чеке — до 100 млн; сверх — почти всегда скан штрихкода в поле суммы.</summary>
    public static bool PlausibleMoney(decimal amount) => amount >= 0 && amount <= MaxMoney;

    /// <summary>999,999 кг.</summary>
    public const decimal MaxWeightKg = 999.999m;

    /// <summary>100 000 000 ₸.</summary>
    public const decimal MaxMoney = 100_000_000m;
}

using prinevex.Pos.Core.Hardware;
using prinevex.Shared.Barcodes;
using prinevex.Shared.Pricing;
using prinevex.Shared.Units;
using static prinevex.Tests.TestData;

namespace prinevex.Tests;

public class SharedTests
{
    /// <summary>
    /// Rounds half away from zero to whole units; the engines take rounding as a parameter.
    /// </summary>
    static decimal R(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    [Fact]
    public void InternalBarcode_IsValidEan13_WithFreePrefix()
    {
        // Prefix lists accept commas, semicolons and spaces; the fixed seed keeps the code
        // repeatable.
        var s = WeightedBarcodeSettings.Create(true, "20,21,22,23,24", "25;26 27,28,29", 5);
        var code = InternalBarcode.Generate(s, new Random(7));
        Assert.Equal(13, code.Length);
        // With all of 20–29 taken by weight and price codes, the code starts with 90.
        Assert.StartsWith("90", code);
        Assert.True(BarcodeScan.IsValidEan(code));
        // выключенные весовые префиксы не заняты — берётся 20
        Assert.StartsWith("20", InternalBarcode.Generate(s with { Enabled = false }));
        // Odd-position digits 4+0+3+1+3+9 = 20, even 0+6+8+3+3+3 = 23 × 3 = 69; 89 gives check
        // digit 1.
        Assert.Equal(1, InternalBarcode.Ean13CheckDigit("400638133393"));
    }

    [Fact]
    public void WeightedBarcodeSettings_BadInputFallsBackToDefaults()
    {
        // Entries that are not numbers or are out of range are dropped, an empty result falls back
        // to defaults, and 12 digits falls back to 5.
        var s = WeightedBarcodeSettings.Create(true, "x, 100", "", 12);
        Assert.Equal(WeightedBarcodeSettings.Default.WeightPrefixes, s.WeightPrefixes);
        Assert.Equal(WeightedBarcodeSettings.Default.PricePrefixes, s.PricePrefixes);
        Assert.Equal(5, s.CodeDigits);
        Assert.Equal(new[] { 21, 99 }, WeightedBarcodeSettings.Create(true, "21, x, 99, 100", "", 3).WeightPrefixes);
    }

    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();
    /// <summary>
    /// The line base is the third value minus the fourth: 1000 and 3000 − 1000 = 2000.
    /// </summary>
    static readonly PricedLine[] Lines = [new(A, Dairy, 1000, 0), new(B, null, 3000, 1000)];

    [Fact]
    public void Promotions_BestAutoWins_AndCodeCountsOnTop()
    {
        var rules = new[]
        {
            Promo("5%", 1, 5), Promo("300 ₸", 2, 300), Promo("Молочка 50%", 1, 50, scope: 2, groups: [Dairy]),
            Promo("Код", 1, 10, code: "sale10"),
        };
        // The code is matched trimmed and regardless of case.
        var r = PromotionEngine.Apply(Lines, rules, " SALE10 ", T0, R);
        Assert.Equal("Молочка 50%", r.AutoPromotion!.Name);
        // On bases 1000 and 2000, 5% gives 150, the fixed amount gives 300 and the Dairy 50% gives
        // 500, so the largest discount wins.
        Assert.Equal(new[] { 500m, 0m }, r.AutoDiscount);
        // код считается от баз, уменьшенных на автоскидку: 10% от 500 и от 2000
        Assert.Equal(new[] { 50m, 200m }, r.CodeDiscount);
        Assert.Null(r.CodeError);
        // 500 + 50 + 200 = 750.
        Assert.Equal(750m, r.LineExtra(0) + r.LineExtra(1));
    }

    [Fact]
    public void Promotions_CodeErrors()
    {
        var expired = Promo("Старый", 1, 10, code: "OLD") with { EndsAt = T0.AddHours(-1) };
        var min = Promo("Мин", 2, 100, code: "MIN", min: 5000);
        var group = Promo("Группа", 1, 10, code: "GRP", scope: 3);
        var rules = new[] { expired, min, group };
        Assert.Contains("не активен или не найден", PromotionEngine.Apply(Lines, rules, "OLD", T0, R).CodeError);
        Assert.Contains("не активен или не найден", PromotionEngine.Apply(Lines, rules, "NOPE", T0, R).CodeError);
        Assert.StartsWith("Минимум для промокода", PromotionEngine.Apply(Lines, rules, "MIN", T0, R).CodeError);
        var none = PromotionEngine.Apply(Lines, rules, "GRP", T0, R);
        Assert.Equal("Нет позиций, подходящих под промокод.", none.CodeError);
        Assert.Equal(0m, none.CodeTotal);
    }

    [Fact]
    public void Promotions_FixedAmountIsSpreadAndCapped()
    {
        var r = PromotionEngine.Apply(Lines, [Promo("5000 ₸", 2, 5000)], null, T0, R);
        // A fixed 5000 is capped at the bases 1000 and 2000.
        Assert.Equal(new[] { 1000m, 2000m }, r.AutoDiscount);
        // 100 split 100 : 200 is 33.33 and 66.67, rounded to 33 and 67.
        Assert.Equal(new[] { 33m, 67m }, PromotionEngine.Distribute(100, [100, 200], R));
    }

    [Fact]
    public void LoyaltyAndVatMath()
    {
        Assert.Equal(new[] { 50m, 150m }, LoyaltyMath.CardDiscount(LoyaltyMath.Percentage, 10, [500, 1500], R));
        Assert.Equal(new[] { 100m, 0m }, LoyaltyMath.CardDiscount(LoyaltyMath.FixedAmount, 900, [100, 0], R));
        Assert.Equal(new[] { 0m }, LoyaltyMath.CardDiscount(LoyaltyMath.PointsAccrual, 10, [100], R));
        // 5% of 1000 − 100 = 45.
        Assert.Equal(45m, LoyaltyMath.Accrual(LoyaltyMath.PointsAccrual, 5, 1000, 100, R));
        Assert.Equal(0m, LoyaltyMath.Accrual(LoyaltyMath.Percentage, 5, 1000, 0, R));
        // The balance is floored to 250, then capped by the second value.
        Assert.Equal(250m, LoyaltyMath.MaxSpend(250.9m, 400));
        Assert.Equal(100m, LoyaltyMath.MaxSpend(250.9m, 100));
        // 112 gross at 12% contains 12 of VAT.
        Assert.Equal(12m, VatCalc.Amount(112, 12));
        Assert.Equal(0m, VatCalc.Amount(112, 0));
    }

    [Fact]
    public void UnitShort_FromCodeThenNameThenDefault()
    {
        Assert.Equal("кг", UnitShort.From(" 166 ", "штука"));
        // An unknown code falls back to the name, cut to 6 characters.
        Assert.Equal("килогр", UnitShort.From("999", "килограмм весовой"));
        Assert.Equal("шт", UnitShort.From(null, " .x"));
    }
}

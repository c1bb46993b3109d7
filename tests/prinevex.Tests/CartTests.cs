/*
 * These tests check cart pricing and checkout against an in-memory store filled by one full sync.
 * The cart clock is fixed at T0, so anything that depends on Now sees the same moment on every
 * run. xUnit creates a new instance for each test and disposes it afterwards, so every test starts
 * with a fresh store and an empty cart. FillCart builds the shared scenario, and the assertions
 * pin exact discount, VAT and capping figures, so any change to pricing rules shows up here.
 */
using prinevex.Pos.Core.Data;
using prinevex.Pos.Core.Logic;
using prinevex.Shared.Pos.V1;
using static prinevex.Tests.TestData;

namespace prinevex.Tests;

public class CartTests : IDisposable
{
    readonly PosStore _store = PosStore.InMemory();
    readonly Cart _cart;

    public CartTests()
    {
        _store.ApplySync(FullSync());
        _cart = new Cart { Promotions = _store.GetPromotions(), Now = () => T0 };
    }

    public void Dispose() => _store.Dispose();

    /// <summary>Молоко ×2 (1000) + яблоки 1,5 кг (1500): автоакция 10%, промокод 100 ₸, карта 5%, скидка на чек 42.</summary>
    void FillCart()
    {
        var milk = _store.FindByBarcode("4870000000011")!;
        _cart.AddProduct(milk);
        _cart.AddProduct(milk);
        _cart.AddProduct(_store.FindByBarcode("2000000000015")!, 1.5m);
        // SetPromoCode returns null on success and trims the code. The stored PromoCode is later
        // asserted as "DRUG".
        Assert.Null(_cart.SetPromoCode(" DRUG "));
        // The card is looked up by a phone number written with spaces. Its card number, 777001, is
        // checked after Restore and in the sale.
        _cart.SetCard(_store.FindCard("8 701 555 12 34"));
        _cart.SetCartDiscount(42);
    }

    [Fact]
    public void Cart_DiscountsTotalsVat_HoldAndRestore()
    {
        FillCart();
        Assert.Equal(2, _cart.Lines.Count);
        Assert.Equal(2m, _cart.Lines[0].Quantity);
        Assert.True(_cart.Lines[1].IsWeighed);
        // Gross is 1000 + 1500 = 2500. The automatic 10% gives 250, and the promo code adds 100,
        // for 350. With the card's 108 and the cheque discount of 42, the total is 2500 − 350 −
        // 108 − 42 = 2000.
        Assert.Equal(350m, _cart.PromotionDiscount);
        Assert.Equal("Скидка 10% на чек от 2000 + промокод DRUG", _cart.PromotionName);
        Assert.Equal(108m, _cart.LoyaltyDiscount);
        var totals = _cart.Totals();
        // The VAT of 214.29 equals 2000 × 12 / 112 = 214.2857, rounded to two decimals.
        Assert.Equal(new CartTotals(2500, 0, 42, 2000, 214.29m, 2, 3.5m), totals);

        // Snapshot, Clear and Restore must round-trip the whole state, so a held cart returns with
        // the same totals and the same loyalty card.
        var held = _cart.Snapshot();
        _cart.Clear();
        Assert.True(_cart.IsEmpty);
        _cart.Restore(held);
        Assert.Equal(totals, _cart.Totals());
        Assert.Equal("777001", _cart.Card!.CardNumber);
    }

    [Fact]
    public void Cart_BadPromoCodeKeepsThePreviousOne()
    {
        FillCart();
        var before = _cart.Totals();
        // A rejected code returns a message containing it and leaves the previous code and totals
        // unchanged. A blank code clears the code, and the discount falls back to the automatic
        // 250.
        Assert.Contains("NOPE", _cart.SetPromoCode("NOPE"));
        Assert.Equal("DRUG", _cart.PromoCode);
        Assert.Equal(before, _cart.Totals());
        Assert.Null(_cart.SetPromoCode(" "));
        Assert.Null(_cart.PromoCode);
        Assert.Equal(250m, _cart.PromotionDiscount);
    }

    [Fact]
    public void Cart_CardNeedsMinimumAndUsable()
    {
        _cart.AddProduct(_store.GetProduct(Milk)!);
        // One milk costs 500, which is below this card's 600 minimum, so no discount applies. An
        // unusable card gives nothing either. The last card takes 80, leaving 500 − 80 = 420.
        _cart.SetCard(Card(1, 10, min: 600));
        Assert.Equal(0m, _cart.LoyaltyDiscount);
        _cart.SetCard(Card(1, 10) with { Usable = false });
        Assert.Equal(0m, _cart.LoyaltyDiscount);
        _cart.SetCard(Card(2, 80));
        Assert.Equal(80m, _cart.LoyaltyDiscount);
        Assert.Equal(420m, _cart.Totals().Total);
    }

    [Fact]
    public void Cart_LineRules()
    {
        var apples = _store.GetProduct(Apples)!;
        // A zero quantity throws. Two additions of the same weighed product stay as separate
        // lines, whereas piece goods such as the milk in FillCart merge into one line.
        Assert.Throws<ArgumentException>(() => _cart.AddProduct(apples, 0));
        _cart.AddProduct(apples, 0.3m);
        _cart.AddProduct(apples, 0.2m);
        Assert.Equal(2, _cart.Lines.Count);
        var milk = _cart.AddProduct(_store.GetProduct(Milk)!);
        // A line discount of 900 on a 500 line is capped at the line's value, 500.
        _cart.SetLineDiscount(milk, 900);
        Assert.Equal(500m, milk.Discount);
        // позиция со скидкой не сливается с новым таким же товаром
        Assert.NotSame(milk, _cart.AddProduct(_store.GetProduct(Milk)!));
        _cart.SetQuantity(milk, 0);
        Assert.DoesNotContain(milk, _cart.Lines);
        // After the discounted milk line is removed, the cart holds 0.3 + 0.2 kg of apples (500)
        // and the second milk (500). A cheque discount of 5000 is therefore capped at 1000, and
        // the total falls to 0.
        _cart.SetCartDiscount(5000);
        Assert.Equal(1000m, _cart.CartDiscount);
        Assert.Equal(0m, _cart.Totals().Total);

        _cart.AddProduct(_store.GetProduct(NoPrice)!);
        Assert.Equal("Молоко козье", Assert.Single(_cart.LinesWithoutPrice()).Name);

        // цена с ценника — своя строка по своей цене
        _cart.Clear();
        _cart.AddProduct(_store.GetProduct(Milk)!);
        // A price from the shelf tag, 450, creates a separate line instead of merging with the
        // line at the catalogue price, so the total is 500 + 450 = 950.
        _cart.AddProduct(_store.GetProduct(Milk)!, 1, 450);
        Assert.Equal(950m, _cart.Totals().Total);
    }

    [Fact]
    public void Checkout_BuildsSaleWithDiscountsSpreadOverLines()
    {
        FillCart();
        var shift = Guid.NewGuid();
        // Cash of 1500 plus card of 500 gives a mixed payment. The 500 of all discounts (2500 −
        // 2000) is spread over the two lines, and the line sums must add back up exactly to the
        // cart total.
        var sale = Checkout.BuildSale(_cart, 1500, 500, new CheckoutContext(null, Point, shift));
        Assert.Equal(ReturnMath.Mixed, sale.Payment);
        Assert.Equal(shift, sale.CashShiftId);
        Assert.Equal("777001", sale.LoyaltyCardNumber);
        Assert.Equal("DRUG", sale.PromotionCode);
        Assert.Equal(_store.GetPromotions().Single(p => p.Code == "DRUG").Id, sale.PromotionId);
        Assert.Equal(new[] { 199.80m, 300.20m }, sale.Lines.Select(l => l.Discount));
        Assert.Equal(_cart.Totals().Total, sale.Lines.Sum(l => l.UnitPrice * l.Quantity - l.Discount));
        Assert.Equal(12m, sale.Lines[0].VatPercent);
    }

    [Fact]
    public void Checkout_PaymentKindsReturnsAndEmptyCart()
    {
        Assert.Throws<InvalidOperationException>(() => Checkout.BuildSale(_cart, 0, 0, new(null, null, null)));
        FillCart();
        var ctx = new CheckoutContext(null, null, null);
        Assert.Equal(ReturnMath.Card, Checkout.BuildSale(_cart, 0, 2000, ctx).Payment);
        // A sale paid with bonus and no cash or card yields a payment kind that the test asserts
        // as the bare number 3.
        Assert.Equal(3, Checkout.BuildSale(_cart, 0, 0, ctx, paidBonus: 100).Payment);
        Assert.Equal(ReturnMath.Cash, Checkout.BuildSale(_cart, 0, 0, ctx).Payment);
        // A return drops the loyalty card number and zeroes PaidBonus, even when paidBonus is
        // passed.
        var ret = Checkout.BuildSale(_cart, 2000, 0, ctx, isReturn: true, paidBonus: 100);
        Assert.Null(ret.LoyaltyCardNumber);
        Assert.Equal(0m, ret.PaidBonus);
        Assert.True(ret.IsReturn);
    }
}

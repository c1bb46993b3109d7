using prinevex.Pos.Core.Models;
using prinevex.Shared.Pos.V1;

namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Сборка чека на продажу (<see cref="PosSaleDto"/>) из корзины. Никаких побочных эффектов: только собирает DTO.
/// </summary>
public static class Checkout
{
    /// <summary>Собирает продажу. Бросает, если чек пустой — пробивать нечего.</summary>
    public static PosSaleDto BuildSale(
        Cart cart, decimal paidCash, decimal paidCard, CheckoutContext ctx,
        Guid? clientSaleId = null, DateTime? occurredAt = null, bool isReturn = false, Guid? referenceSaleId = null, Guid? customerId = null, string? notes = null, decimal paidBonus = 0m)
    {
        if (cart.IsEmpty) throw new InvalidOperationException("Пустой чек — нечего пробивать.");

        // Materialised once so the distributed discount array and the DTO lines share the same
        // index order; distributed[i] belongs to lines[i].
        var lines = cart.Lines.ToList();
        var distributed = DistributeCartDiscount(lines, cart.CartDiscount);

        // More than one nonzero tender gives Mixed; a single tender picks card, then bonus, then
        // cash. With all three at zero the sale is recorded as cash.
        int payment = (paidCash > 0 ? 1 : 0) + (paidCard > 0 ? 1 : 0) + (paidBonus > 0 ? 1 : 0) > 1 ? ReturnMath.Mixed : paidCard > 0 ? ReturnMath.Card : paidBonus > 0 ? (int)PosPaymentMethod.Bonus : ReturnMath.Cash;

        return new PosSaleDto
        {
            ClientSaleId = clientSaleId ?? Guid.NewGuid(),
            OccurredAt = occurredAt ?? DateTime.UtcNow,
            CustomerId = customerId,
            CashierUserId = ctx.CashierUserId,
            RetailPointId = ctx.RetailPointId,
            CashShiftId = ctx.CashShiftId,
            IsReturn = isReturn,
            ReferenceSaleId = referenceSaleId,
            Payment = payment,
            PaidCash = paidCash,
            PaidCard = paidCard,
            Notes = notes,
            // При возврате карта лояльности не передаётся и бонусы не списываются.
            LoyaltyCardNumber = isReturn ? null : cart.Card?.CardNumber,
            PaidBonus = isReturn ? 0 : paidBonus,
            LoyaltyDiscount = cart.LoyaltyDiscount,
            PromotionId = cart.PromotionId,
            PromotionCode = cart.PromoCode,
            PromotionDiscount = cart.PromotionDiscount,
            Lines = lines.Select((l, i) => new PosSaleLineDto
            {
                ProductId = l.ProductId,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                Discount = distributed[i],
                VatPercent = l.VatPercent,
            }).ToList(),
        };
    }

    /// <summary>
    /// Размазывает общую скидку по строкам ПРОПОРЦИОНАЛЬНО сумме строки.
    /// Остаток округления падает на последнюю строку с положительной суммой.
    /// </summary>
    internal static decimal[] DistributeCartDiscount(IReadOnlyList<CartLine> lines, decimal cartDiscount)
    {
        // Базовая скидка строки: ручная + автоматическая.
        var baseDiscount = lines.Select(l => l.Discount + l.AutoDiscount).ToArray();
        // With no cart discount or no lines each line keeps only its manual plus automatic
        // discount.
        if (cartDiscount <= 0 || lines.Count == 0) return baseDiscount;

        var sums = lines.Select(l => l.LineTotal).ToArray();
        var total = sums.Sum();
        // A non-positive cart total would make the proportional share divide by zero or flip sign,
        // so the cart discount is not spread at all.
        if (total <= 0) return baseDiscount;

        decimal assigned = 0; int last = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            // Lines with zero or negative sums take no share, so a return or free line never
            // absorbs the discount.
            if (sums[i] <= 0) continue;
            // Example: discount 10 over sums 30 and 60 gives 3.33 and 6.67; shares are rounded to
            // cents before summing.
            var part = decimal.Round(cartDiscount * sums[i] / total, 2);
            baseDiscount[i] += part;
            assigned += part;
            last = i;
        }
        // The rounding remainder goes to the last positive line so the shares add up exactly to
        // the cart discount.
        if (last >= 0 && assigned != cartDiscount) baseDiscount[last] += cartDiscount - assigned;
        return baseDiscount;
    }
}

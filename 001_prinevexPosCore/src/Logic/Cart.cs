using prinevex.Pos.Core.Models;
using prinevex.Shared.Pos.V1;
using prinevex.Shared.Pricing;

namespace prinevex.Pos.Core.Logic;

/// <summary>Итоги корзины.</summary>
public readonly record struct CartTotals(
    decimal Subtotal, decimal LineDiscounts, decimal CartDiscount,
    decimal Total, decimal Vat, int LineCount, decimal Quantity);

/// <summary>
/// Корзина кассы. Скидки:
///   1. ручные — на позицию и на чек;
///   2. продвижения — правила из синхронизации (PromotionEngine): автоскидки и промокод, значение идёт
///      в AutoDiscount позиции;
///   3. карта покупателя — накопительная/бонусная, процент из снимка карты (LoyaltyMath), считается от базы
///      позиций после продвижений.
/// </summary>
public sealed class Cart
{
    private readonly List<CartLine> _lines = new();

    /// <summary>Правила продвижений (promotions-sync). Подставляются движку при каждом расчёте.</summary>
    public IReadOnlyList<PromoRule> Promotions { get; set; } = Array.Empty<PromoRule>();

    /// <summary>Округление скидок. По умолчанию — до целых.</summary>
    public Func<decimal, decimal> Round { get; set; } = v => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public IReadOnlyList<CartLine> Lines => _lines;
    /// <summary>Скидка на чек, введённая вручную.</summary>
    public decimal CartDiscount { get; private set; }
    /// <summary>Введённый кодом промокод.</summary>
    public string? PromoCode { get; private set; }
    /// <summary>Карта покупателя; null — продажа без карты (по умолчанию).</summary>
    public LoyaltyCardSyncDto? Card { get; private set; }

    /// <summary>Скидка по продвижениям в последнем расчёте (автоскидка + промокод).</summary>
    public decimal PromotionDiscount { get; private set; }
    /// <summary>Id промокода чека (или автоскидки, если промокода не было).</summary>
    public Guid? PromotionId { get; private set; }
    public string? PromotionName { get; private set; }
    /// <summary>Скидка по карте покупателя в последнем расчёте.</summary>
    public decimal LoyaltyDiscount { get; private set; }

    /// <summary>
    /// Пересчитать скидки позиций: продвижения (автоскидка и промокод) и карта покупателя;
    /// скидка на чек ограничивается суммой позиций. Возвращает ошибку промокода (null — ошибки нет).
    /// </summary>
    public string? Reprice()
    {
        var priced = _lines.Select(l => new PricedLine(l.ProductId, l.ProductGroupId, l.GrossTotal, l.Discount))
            .ToList();

        // Потенциальная (уже с автоскидкой) база каждой позиции — по ней считается скидка по карте:
        // сначала продвижения магазина, потом карта.
        var res = PromotionEngine.Apply(priced, Promotions, PromoCode, Now(), Round);
        // The engine returns extra discount per index, so priced must keep the same order as
        // _lines; the card discount is then taken from what is left after promotions.
        var potential = priced.Select((l, i) => l.Base - res.LineExtra(i)).ToArray();

        // Скидка по карте (накопительная/бонусная): только если достигнут минимум и карта действует.
        var loyalty = new decimal[_lines.Count];
        // Percentage and FixedAmount are the only card kinds discounted; any other type, an unusable
        // card, or a post-promotion sum below MinSubtotal leaves every loyalty entry at zero.
        if (Card is { Usable: true } c && (c.ProgramType is LoyaltyMath.Percentage or LoyaltyMath.FixedAmount) && potential.Sum() >= c.MinSubtotal)
            loyalty = LoyaltyMath.CardDiscount(c.ProgramType, c.Rate, potential, Round);

        // AutoDiscount is overwritten on every call, never added to, so repeated repricing does
        // not stack promotion or card discounts.
        for (var i = 0; i < _lines.Count; i++)
            _lines[i].AutoDiscount = res.LineExtra(i) + loyalty[i];

        PromotionDiscount = res.AutoTotal + res.CodeTotal;
        // id: промокод приоритетнее автоскидки; имя — обе через « + ».
        var basis = res.CodePromotion ?? res.AutoPromotion;
        PromotionId = basis?.Id;
        PromotionName = string.Join(" + ",
            new[] { res.AutoPromotion?.Name, res.CodePromotion is null ? null : $"промокод {PromoCode}" }
                .Where(s => !string.IsNullOrEmpty(s)));
        // An empty join means no promotion fired; null keeps that case apart from a real name.
        if (PromotionName.Length == 0) PromotionName = null;

        LoyaltyDiscount = loyalty.Sum();

        // Скидка на чек не больше фактической суммы позиций.
        CartDiscount = Math.Min(CartDiscount, SumLineTotals());

        return res.CodeError;
    }

    /// <summary>Ввести код. Выключить — null/пусто. Возвращает текст ошибки (если код невалиден).</summary>
    public string? SetPromoCode(string? code)
    {
        var prev = PromoCode;
        // Whitespace-only input clears the code; a real code is stored trimmed, so " ABC " and
        // "ABC" are the same code.
        PromoCode = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        var error = Reprice();
        // Невалидный код откатывается к прежнему, ошибка возвращается.
        if (error is not null && PromoCode is not null)
        {
            PromoCode = prev;
            // A second pass is needed so that line discounts again match the restored code.
            Reprice();
        }
        return error;
    }

    /// <summary>Применить карту покупателя. null — убрать. Скидки пересчитываются сразу.</summary>
    public void SetCard(LoyaltyCardSyncDto? card) { Card = card; Reprice(); }

    /// <summary>Позиции без цены продажи (UnitPrice ≤ 0) — продавать их нельзя.</summary>
    public IReadOnlyList<CartLine> LinesWithoutPrice()
        => _lines.Where(l => l.UnitPrice <= 0m).ToList();

    public static string NoPriceMessage(string name)
        => $"У товара «{name}» нет цены продажи — продать нельзя. Назначьте цену в кабинете.";

    /// <summary>
    /// Добавить товар. Обычный — +qty к существующей строке без скидки с той же ценой или новая строка.
    /// Весовой — всегда новая строка с заданным весом.
    /// priceOverride — переопределение цены (ценник/оператор).
    /// </summary>
    public CartLine AddProduct(PosProduct p, decimal qty = 1m, decimal? priceOverride = null)
    {
        if (p.IsWeighed)
        {
            if (qty <= 0) throw new ArgumentException("Для весового товара нужен вес > 0", nameof(qty));
            var line = new CartLine
            {
                ProductId = p.Id, Name = p.Name, UnitCode = p.UnitCode, UnitShort = p.UnitShort,
                IsWeighed = true, UnitPrice = priceOverride ?? p.Price, Quantity = qty,
                // НДС выключен у товара — ставка 0.
                VatPercent = p.VatEnabled ? p.VatPercent : 0m,
                ProductGroupId = p.ProductGroupId,
            };
            _lines.Add(line);
            Reprice();
            return line;
        }

        // Обычный товар без собственной скидки и с той же ценой — объединяется по количеству.
        var existing = _lines.FirstOrDefault(l => l.ProductId == p.Id && !l.IsWeighed && l.Discount == 0m
                                                  && l.UnitPrice == (priceOverride ?? p.Price));
        if (existing != null)
        {
            existing.Quantity += qty;
            Reprice();
            return existing;
        }

        var newLine = new CartLine
        {
            ProductId = p.Id, Name = p.Name, UnitCode = p.UnitCode, UnitShort = p.UnitShort,
            IsWeighed = false, UnitPrice = priceOverride ?? p.Price, Quantity = qty,
            VatPercent = p.VatEnabled ? p.VatPercent : 0m,
            ProductGroupId = p.ProductGroupId,
        };
        _lines.Add(newLine);
        Reprice();
        return newLine;
    }

    public void SetQuantity(CartLine line, decimal qty)
    {
        // Zero or a negative quantity removes the line instead of storing it.
        if (qty <= 0) { _lines.Remove(line); Reprice(); return; }
        line.Quantity = qty;
        Reprice();
    }

    /// <summary>Скидка на позицию (₸ за всю позицию); 0 — снять.</summary>
    public void SetLineDiscount(CartLine line, decimal discount)
    {
        // A line discount cannot be negative or exceed the line's gross total, so the line total
        // cannot drop below zero through it.
        line.Discount = Math.Clamp(discount, 0m, line.GrossTotal);
        Reprice();
    }

    /// <summary>Скидка на чек (введённая вручную). 0 — снять. Ограничивается суммой позиций.</summary>
    public void SetCartDiscount(decimal discount)
    {
        // No Reprice runs here, because the cart discount does not affect line discounts; it is
        // only clamped to the current line totals.
        CartDiscount = Math.Clamp(discount, 0m, SumLineTotals());
    }

    public void Remove(CartLine line) { _lines.Remove(line); Reprice(); }
    /// <summary>
    /// Promotions, Round and Now are configuration and survive Clear; only sale state is reset.
    /// </summary>
    public void Clear()
    {
        _lines.Clear();
        CartDiscount = 0m;
        PromoCode = null;
        Card = null;
        PromotionDiscount = 0m;
        PromotionId = null;
        PromotionName = null;
        LoyaltyDiscount = 0m;
    }

    private decimal SumLineTotals() => _lines.Sum(l => l.LineTotal);

    public CartTotals Totals()
    {
        var subtotal = _lines.Sum(l => l.GrossTotal);
        var lineDisc = _lines.Sum(l => l.Discount);
        // Clamped again because lines may have changed since the discount was set without a
        // reprice.
        var cartDisc = Math.Min(CartDiscount, SumLineTotals());
        // Example: line totals 1000.005 and cart discount 100 give 900.005, which rounds to
        // 900.01; the result is never below zero.
        var total = Math.Max(0, decimal.Round(SumLineTotals() - cartDisc, 2));

        // НДС: цена включает НДС (ставка позиции; выключен — 0). Считается от суммы позиции без скидок
        // за вычетом её доли скидки на чек.
        var dist = Checkout.DistributeCartDiscount(_lines, cartDisc);
        // VAT is taken from the gross total minus only the line's share of the cart discount, not
        // minus its own line or auto discounts.
        var vat = _lines.Select((l, i) => VatCalc.Amount(l.GrossTotal - dist[i], l.VatPercent)).Sum();

        return new CartTotals(subtotal, lineDisc, cartDisc, total, vat, _lines.Count, _lines.Sum(l => l.Quantity));
    }

    public bool IsEmpty => _lines.Count == 0;

    /// <summary>Снимок для временного приостановленного чека (карта и промокод сохраняются).</summary>
    public CartSnapshot Snapshot() => new(_lines.Select(Clone).ToList(), CartDiscount, PromoCode, Card);

    /// <summary>Вернуться к отложенному чеку (его скидки считаются по текущим правилам).</summary>
    public void Restore(CartSnapshot snapshot)
    {
        _lines.Clear();
        _lines.AddRange(snapshot.Lines.Select(Clone));
        CartDiscount = snapshot.CartDiscount;
        PromoCode = snapshot.PromoCode;
        Card = snapshot.Card;
        // A restored receipt is repriced with the current Promotions and Now, so its discounts may
        // differ from when it was held.
        Reprice();
    }

    private static CartLine Clone(CartLine l) => new()
    {
        ProductId = l.ProductId, Name = l.Name, UnitCode = l.UnitCode, UnitShort = l.UnitShort,
        IsWeighed = l.IsWeighed, UnitPrice = l.UnitPrice, Quantity = l.Quantity,
        Discount = l.Discount, VatPercent = l.VatPercent, ProductGroupId = l.ProductGroupId,
        AutoDiscount = l.AutoDiscount,
    };
}

public sealed record CartSnapshot(
    IReadOnlyList<CartLine> Lines,
    decimal CartDiscount,
    string? PromoCode = null,
    LoyaltyCardSyncDto? Card = null);

namespace prinevex.Shared.Pricing;

/// <summary>
/// Промо-скидки чека. На вход — строки чека с гросс-ценой (цена каталога × кол-во) и уже
/// посчитанной ручной скидкой; правило действует на базу строки = гросс − ручная скидка.
/// Скидка каждой строки не превышает её базу, поэтому ручная ≤ цена никогда не нарушается.
/// Покупатель получает выгоднейшую автоакцию, а промокод считается поверх неё —
/// на базах строк, уменьшенных на автоскидку.
/// </summary>
public sealed record PricedLine(Guid ProductId, Guid? ProductGroupId, decimal Gross, decimal ManualDiscount)
{
    public decimal Base => Math.Max(0m, Gross - ManualDiscount);
}

public sealed record PromoRule
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    /// <summary>null/пусто ⇒ автоакция; иначе промокод (без учёта регистра).</summary>
    public string? Code { get; init; }
    /// <summary>1 — процент, 2 — фиксированная сумма. Кешбэк (3) начисляется не из промо.</summary>
    public required int Type { get; init; }
    public required decimal Value { get; init; }
    /// <summary>1 — чек целиком, 2 — группа товаров, 3 — конкретные товары.</summary>
    public required int Scope { get; init; }
    public decimal MinSaleAmount { get; init; }
    public required DateTime StartsAt { get; init; }
    public DateTime? EndsAt { get; init; }
    public bool IsActive { get; init; } = true;
    public IReadOnlyList<Guid> ProductGroupIds { get; init; } = Array.Empty<Guid>();
    public IReadOnlyList<Guid> ProductIds { get; init; } = Array.Empty<Guid>();

    public bool IsAuto => string.IsNullOrWhiteSpace(Code);
    public bool ActiveAt(DateTime atUtc) => IsActive && StartsAt <= atUtc && (EndsAt is null || EndsAt > atUtc);
}

public sealed record PromoResult(decimal[] AutoDiscount, decimal[] CodeDiscount,
    PromoRule? AutoPromotion, PromoRule? CodePromotion, string? CodeError)
{
    public decimal AutoTotal => AutoDiscount.Sum();
    public decimal CodeTotal => CodeDiscount.Sum();
    public decimal LineExtra(int i) => AutoDiscount[i] + CodeDiscount[i];
}

public static class PromotionEngine
{
    public static PromoResult Apply(IReadOnlyList<PricedLine> lines, IReadOnlyList<PromoRule> rules,
        string? code, DateTime atUtc, Func<decimal, decimal> round)
    {
        var n = lines.Count;
        var bases = lines.Select(l => l.Base).ToArray();

        var bestAuto = new decimal[n];
        PromoRule? bestAutoRule = null;
        foreach (var r in rules.Where(r => r.IsAuto && r.ActiveAt(atUtc)))
        {
            var d = Discount(r, lines, bases, round);
            // Only a strictly larger total replaces the current best, so on a tie the earlier rule
            // in the list wins, and a rule that gives nothing never gets picked.
            if (d is not null && d.Sum() > bestAuto.Sum())
            {
                bestAuto = d;
                bestAutoRule = r;
            }
        }

        // Промокод считается поверх автоакции: база строки уменьшается на её автоскидку.
        var effectiveBases = bases.Select((b, i) => b - bestAuto[i]).ToArray();

        var codeDisc = new decimal[n];
        PromoRule? codeRule = null;
        string? codeError = null;
        if (!string.IsNullOrWhiteSpace(code))
        {
            var c = code.Trim();
            // The first rule in list order with a matching code is taken even if inactive; a later
            // active duplicate with the same code is never tried.
            var r = rules.FirstOrDefault(x => !x.IsAuto && string.Equals(x.Code!.Trim(), c, StringComparison.OrdinalIgnoreCase));
            if (r is null || !r.ActiveAt(atUtc))
                codeError = $"Промокод «{c}» не активен или не найден.";
            else if (Discount(r, lines, effectiveBases, round) is { } d)
            {
                codeDisc = d;
                codeRule = r;
            }
            else
            {
                // Discount returns null for either a minimum-amount miss or no matching lines, so
                // the cause is recomputed here to choose the message.
                codeError = effectiveBases.Sum() < r.MinSaleAmount
                    ? $"Минимум для промокода {r.MinSaleAmount:N0} ₸, в чеке {effectiveBases.Sum():N0} ₸."
                    : "Нет позиций, подходящих под промокод.";
            }
        }

        return new PromoResult(bestAuto, codeDisc, bestAutoRule, codeRule, codeError);
    }

    /// <summary>Скидка правила по строкам или null, если чек/группа/товар не подходят.
    /// При Type=1 скидка каждой строки считается от её базы и ограничена ею,
    /// поэтому «скидка ≤ цена» выполняется по построению.</summary>
    private static decimal[]? Discount(PromoRule r, IReadOnlyList<PricedLine> lines, decimal[] bases, Func<decimal, decimal> round)
    {
        // The minimum is checked against the whole receipt's bases, not just the matching lines;
        // for a code these bases are already reduced by the auto discount.
        if (bases.Sum() < r.MinSaleAmount) return null;
        // Lines with a zero base are never matched, so a fixed amount is never spread onto them.
        var match = lines.Select((l, i) => bases[i] > 0 && Matches(r, l)).ToArray();
        var eligible = bases.Where((_, i) => match[i]).Sum();
        if (eligible <= 0) return null;

        var d = new decimal[lines.Count];
        if (r.Type == LoyaltyMath.Percentage)
        {
            var pct = Math.Clamp(r.Value, 0m, 100m);
            for (var i = 0; i < d.Length; i++)
                if (match[i]) d[i] = Math.Min(bases[i], round(bases[i] * pct / 100));
        }
        else
        {
            // The fixed amount is first rounded, then capped at the eligible total, so it never
            // exceeds what the matching lines can absorb.
            var spread = Distribute(Math.Min(round(r.Value), eligible), bases.Select((b, i) => match[i] ? b : 0m).ToArray(), round);
            for (var i = 0; i < d.Length; i++) d[i] = spread[i];
        }

        return d.Sum() > 0 ? d : null;
    }

    private static bool Matches(PromoRule r, PricedLine l) => r.Scope switch
    {
        2 => l.ProductGroupId is { } g && r.ProductGroupIds.Contains(g),
        3 => r.ProductIds.Contains(l.ProductId),
        _ => true,
    };

    /// <summary>
    /// Распределение суммы по весам пропорционально весам, без превышения строк и с сохранением остатка
    /// на последней строке с ненулевым весом.
    /// </summary>
    public static decimal[] Distribute(decimal amount, decimal[] weights, Func<decimal, decimal> round)
    {
        var result = new decimal[weights.Length];
        var total = weights.Sum();
        if (amount <= 0 || total <= 0) return result;
        amount = Math.Min(amount, total);

        decimal acc = 0;
        var last = -1;
        for (var i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue;
            // Each share is capped at its weight; rounding drift is then absorbed by the last
            // positive-weight line.
            result[i] = Math.Min(weights[i], round(amount * weights[i] / total));
            acc += result[i];
            last = i;
        }
        if (last >= 0 && acc != amount)
            result[last] = Math.Clamp(result[last] + amount - acc, 0m, weights[last]);
        return result;
    }
}

namespace prinevex.Pos.Core.Auth;

/// <summary>Решает, можно ли доверять локально сохранённому каталогу и очереди продаж текущей кассе.</summary>
public static class CatalogOwnership
{
    public const string OrgKey = "device.orgId";

    /// <param name="storedOrg">Организация, в локальном каталоге которой лежат данные (после сверки).</param>
    /// <param name="currentOrg">Организация выбранной кассы.</param>
    /// <param name="previousPoint">Последняя касса, на которой этот клиент работал (для старых установок без поля OrgKey).</param>
    /// <param name="orgPoints">Кассы текущей организации.</param>
    /// <param name="productCount">Сколько товаров уже показывается продавцу.</param>
    /// <param name="pendingSales">Сколько продаж ждут отправки или отказались на сервере.</param>
    public static Decision Evaluate(
        Guid? storedOrg,
        Guid? currentOrg,
        Guid? previousPoint,
        IReadOnlyCollection<Guid> orgPoints,
        int productCount,
        int pendingSales)
    {
        // Обе организации известны — сравниваем их; иначе сверяем последнюю кассу.
        var foreign = storedOrg is { } s && currentOrg is { } c
            ? s != c
            : previousPoint is { } p && !orgPoints.Contains(p);
        // With both orgs unknown and no previous point, the data counts as ours and is kept.
        if (!foreign) return Decision.Keep;

        // Несданные продажи беречь важнее чистого экрана: выгрузка у неверной кассы
        // отказывается штатно, после входа в правильную они пройдут.
        if (pendingSales > 0) return Decision.BlockedByQueue;

        // Пустой каталог сбрасывать незачем.
        return productCount > 0 ? Decision.Reset : Decision.Keep;
    }

    /// <summary>
    /// BlockedByQueue outranks Reset: pending sales are checked before product count, so a foreign
    /// catalog with an unsent queue is never wiped.
    /// </summary>
    public enum Decision
    {
        /// <summary>Данные актуальны — ничего не трогаем.</summary>
        Keep,

        /// <summary>Каталог чужой — его надо сбросить и перекачивать полностью.</summary>
        Reset,

        /// <summary>Каталог чужой, но есть несданные продажи — открыть последнюю
        /// кассу, чтобы они ушли, ещё до смены организации.</summary>
        BlockedByQueue,
    }
}

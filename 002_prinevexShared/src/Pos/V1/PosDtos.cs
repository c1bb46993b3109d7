/*
 * Defines data contracts for a point-of-sale client that uploads sales and returns to a server.
 * The client sends a PosSaleBatchDto, in which IsReturn marks returns. The response splits the
 * results into Accepted and Failed entries, both carrying the client's own ClientSaleId so the
 * client can match each result to a local record. PosReturnLookupDto and its lines describe an
 * earlier receipt with the quantity per line that can still be returned. PosVersionDto carries the
 * server's current version string for the cash register.
 */
using System;
using System.Collections.Generic;

namespace prinevex.Shared.Pos.V1;

public record PosSaleAcceptedDto
{
    /// <summary>
    /// Echoes the ClientSaleId of the submitted PosSaleDto and links it to the Guid and number
    /// assigned by the server.
    /// </summary>
    public required Guid ClientSaleId { get; init; }
    public required Guid ServerSaleId { get; init; }
    public required string ServerSaleNumber { get; init; }
}

public record PosSaleFailedDto
{
    public required Guid ClientSaleId { get; init; }
    public required string Error { get; init; }
    /// <summary>
    /// Optional name of the offending field; stays null when the error is not tied to a single
    /// field.
    /// </summary>
    public string? Field { get; init; }
}

public record PosReturnLookupDto
{
    public required Guid                    SaleId    { get; init; }
    public required string                  Number    { get; init; }
    public required DateTime                Date      { get; init; }
    /// <summary>
    /// Uses the same payment codes that PosSaleDto documents: 0 for cash, 1 for card, 3 for bonuses
    /// and 99 for mixed.
    /// </summary>
    public required int                     Payment   { get; init; }
    public required IReadOnlyList<PosReturnLineDto> Lines { get; init; }
    /// <summary>
    /// Unlike the fields above, the total and paid amounts are not required and default to 0 when
    /// omitted.
    /// </summary>
    public decimal                          Total      { get; init; }
    public decimal                          PaidBonus  { get; init; }
    public decimal                          PaidCash   { get; init; }
    public decimal                          PaidCard   { get; init; }
}

public record PosReturnLineDto
{
    public required Guid    ProductId    { get; init; }
    public required string  Name         { get; init; }
    public required string  UnitCode     { get; init; }
    public string           UnitShort    { get; init; } = "шт";
    public required decimal UnitPrice    { get; init; }
    /// <summary>Сколько было продано в исходном чеке.</summary>
    public required decimal SoldQty      { get; init; }
    /// <summary>Сколько уже возвращено по этому чеку (любой возврат).</summary>
    public required decimal ReturnedQty  { get; init; }
    /// <summary>Что ещё можно вернуть = SoldQty − ReturnedQty.</summary>
    public required decimal ReturnableQty { get; init; }
    /// <summary>Ставка НДС (%) исходной строки чека — возврат считается в той же ставке.</summary>
    public decimal VatPercent            { get; init; }
}

/// <summary>Продажа (или возврат) кассы для выгрузки на сервер.</summary>
public record PosSaleDto
{
    /// <summary>
    /// Chosen by the client; the server reports acceptance or failure against this id.
    /// </summary>
    public required Guid ClientSaleId { get; init; }
    public required DateTime OccurredAt { get; init; }
    public Guid? CustomerId { get; init; }
    public Guid? CashierUserId { get; init; }
    public Guid? RetailPointId { get; init; }
    public Guid? CashShiftId { get; init; }
    public bool IsReturn { get; init; }
    public Guid? ReferenceSaleId { get; init; }
    /// <summary>0 — наличные, 1 — карта, 3 — бонусы, 99 — смешанная.</summary>
    public required int Payment { get; init; }
    /// <summary>
    /// Splits the payment by method. With Payment 99, several amounts can be nonzero, for example
    /// 300 cash plus 200 card on a 500 sale.
    /// </summary>
    public decimal PaidCash { get; init; }
    public decimal PaidCard { get; init; }
    public decimal PaidBonus { get; init; }
    public string? Notes { get; init; }
    public string? LoyaltyCardNumber { get; init; }
    public decimal LoyaltyDiscount { get; init; }
    public Guid? PromotionId { get; init; }
    public string? PromotionCode { get; init; }
    public decimal PromotionDiscount { get; init; }
    public required IReadOnlyList<PosSaleLineDto> Lines { get; init; }
}

public record PosSaleLineDto
{
    public required Guid ProductId { get; init; }
    /// <summary>
    /// Being decimal, this can hold fractional quantities such as 0.35.
    /// </summary>
    public required decimal Quantity { get; init; }
    public required decimal UnitPrice { get; init; }
    /// <summary>Вся скидка строки: ручная + авто + её доля скидки на чек.</summary>
    public decimal Discount { get; init; }
    /// <summary>
    /// A percentage, so 20 means 20%.
    /// </summary>
    public decimal VatPercent { get; init; }
}

public record PosSaleBatchDto
{
    public required IReadOnlyList<PosSaleDto> Sales { get; init; }
}

public record PosSaleBatchResponse
{
    public required IReadOnlyList<PosSaleAcceptedDto> Accepted { get; init; }
    public required IReadOnlyList<PosSaleFailedDto> Failed { get; init; }
}

/// <summary>Актуальная версия кассы на сервере.</summary>
public record PosVersionDto
{
    public required string Version { get; init; }
}

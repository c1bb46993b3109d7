/*
 * Immutable record carrying one loyalty card, its owner contact fields, its program settings and
 * its balance. Required members must be set when it is created, and nullable ones may stay null.
 */
namespace prinevex.Shared.Pos.V1;

// Карта лояльности с присвоенной ей программой.
public record LoyaltyCardSyncDto
{
    public required Guid Id { get; init; }

    public required string CardNumber { get; init; }

    public string? CustomerName { get; init; }

    public string? Phone { get; init; }

    public required string ProgramName { get; init; }

    public required int ProgramType { get; init; }

    public required decimal Rate { get; init; }

    /// <summary>
    /// Unlike the required Rate, MinSubtotal is optional and stays 0 when it is not set.
    /// </summary>
    public decimal MinSubtotal { get; init; }

    // decimal — денежная величина, не проиграть точность.
    public required decimal Balance { get; init; }

    public required bool Usable { get; init; }
}

/*
 * Immutable product record from the till's local catalogue. Its stored properties are all
 * init-only, and whether the item is sold by weight is derived from Packaging rather than stored.
 */
namespace prinevex.Pos.Core.Models;

/// <summary>Товар локального каталога кассы.</summary>
public sealed class PosProduct
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string? Article { get; init; }
    public string UnitCode { get; init; } = "";
    public string UnitShort { get; init; } = "шт";
    public PosPackaging Packaging { get; init; }
    public decimal VatPercent { get; init; }
    public bool VatEnabled { get; init; }
    public decimal Price { get; init; }
    public bool IsArchived { get; init; }
    public Guid? ProductGroupId { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a product built without barcodes gives an empty list here
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> Barcodes { get; init; } = Array.Empty<string>();

    /// <summary>Весовой товар — по способу фасовки.</summary>
    public bool IsWeighed => Packaging == PosPackaging.Weight;
}

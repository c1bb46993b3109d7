namespace prinevex.Shared.Pos.V1;

/// <summary>
/// Контрагент общего каталога для POS-синхронизации (кассы загружают в свой локальный справочник).
/// </summary>
public record CounterpartySyncDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Bin { get; init; }
    public string? Iin { get; init; }
    /// <summary>
    /// Not required, so a sender that omits it leaves the default DateTime.MinValue; the other
    /// optional fields default to null.
    /// </summary>
    public DateTime UpdatedAt { get; init; }
}

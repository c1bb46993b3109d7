/*
 * Declares the register's HTTP API as a Refit interface, and Refit generates the client that sends
 * each call to its route. The class-level header goes on every request. Shift operations take the
 * shift Id from CurrentShiftDto or OpenShiftResultDto and place it in the path. CurrentShiftAsync
 * returns ApiResponse, so the caller reads the status and content itself, for example when no
 * shift is open. Other methods surface a non-success status as Refit's ApiException.
 */
using Refit;
using prinevex.Shared.Pos.V1;

namespace prinevex.Pos.Core.Sync;

/// <summary>REST-клиент кассы к серверу.</summary>
[Headers("X-Pos-Api-Version: 1")]
public interface IServerApi
{
    /// <summary>
    /// Passing since as a query parameter allows the caller to ask only for changes after that
    /// moment.
    /// </summary>
    [Get("/api/pos/v1/sync")]
    Task<PosSyncResponse> SyncAsync([Query] DateTime? since, CancellationToken ct = default);

    [Post("/api/pos/v1/sales")]
    Task<PosSaleBatchResponse> AcceptSalesAsync([Body] PosSaleBatchDto batch,
        CancellationToken ct = default);

    [Get("/api/pos/v1/version")]
    Task<PosVersionDto> VersionAsync(CancellationToken ct = default);

    /// <summary>
    /// q carries the entered card text as a query parameter.
    /// </summary>
    [Get("/api/pos/v1/loyalty-card")]
    Task<LoyaltyCardSyncDto> LoyaltyCardAsync([Query] string q, CancellationToken ct = default);

    /// <summary>
    /// Refit binds number into the {number} path segment by parameter name.
    /// </summary>
    [Get("/api/pos/v1/sales/by-number/{number}")]
    Task<PosReturnLookupDto> ReturnLookupAsync(string number, CancellationToken ct = default);

    [Get("/api/me")]
    Task<MeDto> MeAsync(CancellationToken ct = default);

    [Post("/api/catalog/products/quick")]
    Task<QuickCreatedProductDto> QuickCreateProductAsync([Body] QuickCreateProductBody body,
        CancellationToken ct = default);

    [Get("/api/catalog/products/national-catalog")]
    Task<List<NationalCatalogHitDto>> NationalCatalogSearchAsync([Query] string q,
        CancellationToken ct = default);

    // Кассы организации — GET /api/catalog/retail-points?pageSize=200.
    [Get("/api/catalog/retail-points")]
    Task<PagedDto<RetailPointDto>> RetailPointsAsync([Query] int pageSize = 200,
        CancellationToken ct = default);

    // Счета организации — выбор счетов «Наличные»/«Эквайринг» кассира (GET /api/money/accounts).
    [Get("/api/money/accounts")]
    Task<PagedDto<MoneyAccountDto>> MoneyAccountsAsync([Query] int pageSize = 200,
        CancellationToken ct = default);

    // Счета для смен кассы.
    [Get("/api/money/shifts/accounts")]
    Task<List<ShiftAccountDto>> ShiftAccountsAsync(CancellationToken ct = default);

    /// Текущая смена по кассе.
    [Get("/api/money/shifts/current")]
    Task<ApiResponse<CurrentShiftDto>> CurrentShiftAsync([Query] Guid retailPointId,
        CancellationToken ct = default);

    /// <summary>
    /// The returned Id is what the close, drawer and report calls need.
    /// </summary>
    [Post("/api/money/shifts/open")]
    Task<OpenShiftResultDto> OpenShiftAsync([Body] OpenShiftBody body,
        CancellationToken ct = default);

    /// <summary>
    /// Refit binds the shift Id into {id}, and the body carries the counted cash.
    /// </summary>
    [Post("/api/money/shifts/{id}/close")]
    Task<CloseShiftResultDto> CloseShiftAsync(Guid id, [Body] CloseShiftBody body,
        CancellationToken ct = default);

    /// <summary>
    /// No content is returned, so success is known only by the absence of an exception. The sign of
    /// Amount sets the direction of the movement.
    /// </summary>
    [Post("/api/money/shifts/{id}/drawer")]
    Task DrawerAsync(Guid id, [Body] DrawerBody body, CancellationToken ct = default);

    /// Отчёт по смене.
    [Get("/api/money/shifts/{id}/report")]
    Task<ShiftReportDto> ShiftReportAsync(Guid id, CancellationToken ct = default);
}

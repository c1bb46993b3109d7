/*
 * End-to-end tests of the till client against the PosServer app running in this process. xUnit
 * builds a new instance per test, so each test gets a fresh server, in-memory PosStore and
 * AuthService; InitializeAsync starts the server and records its bound URL, and DisposeAsync
 * disposes the store, resets PosTime and stops the server. The helpers follow the till's own path:
 * SignIn yields a bearer client, QueueSale syncs the catalog into the store then builds and queues
 * a sale, and Upload sends the queue and marks each sale sent or failed.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using prinevex.Pos.Core.Auth;
using prinevex.Pos.Core.Data;
using prinevex.Pos.Core.Logic;
using prinevex.Pos.Core.Sync;
using prinevex.Shared.Pos.V1;
using PosServer;
using Refit;

namespace prinevex.Tests;

/// <summary>Клиент кассы против заглушки сервера, запущенной в процессе на 127.0.0.1 со свободным портом.</summary>
public class ServerTests : IAsyncLifetime
{
    static readonly Guid Point1 = Guid.Parse("0b000000-0000-0000-0000-000000000001");
    static readonly Guid Point2 = Guid.Parse("0b000000-0000-0000-0000-000000000002");
    const string MilkCode = "4870000000011", ApplesCode = "2000000000015";

    /// <summary>
    /// Port 0 lets the OS pick a free port; the real URL is read after start.
    /// </summary>
    readonly WebApplication _server = PosServerApp.Create(["--urls", "http://127.0.0.1:0"]);
    readonly AuthService _auth = new(new HttpClient { Timeout = TimeSpan.FromSeconds(10) });
    readonly PosStore _store = PosStore.InMemory();
    string _url = "";

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        _url = _server.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        _store.Dispose();
        // Sync sets the shared PosTime offset, so it is cleared here to keep tests independent.
        PosTime.SetZone(null, null);
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Each call makes a separate HttpClient with the bearer token as a default header.
    /// </summary>
    IServerApi Api(string? token) => RestService.For<IServerApi>(new HttpClient
    {
        BaseAddress = new Uri(_url), Timeout = TimeSpan.FromSeconds(10),
        DefaultRequestHeaders = { Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token) },
    });

    async Task<IServerApi> SignIn(string user = "cashier", string password = "cashier1") =>
        Api((await _auth.LoginAsync(_url + "/", user, password)).AccessToken);

    /// <summary>Синхронизация в локальную базу, корзина по штрихкодам, чек и очередь — как касса.</summary>
    async Task<PosSaleDto> QueueSale(IServerApi api, decimal cash, decimal card, Guid? shift = null, string? cardNumber = null)
    {
        // Syncing from LastSync first fills the local catalog that FindByBarcode, GetPromotions
        // and FindCard read.
        _store.ApplySync(await api.SyncAsync(_store.LastSync()));
        var cart = new Cart { Promotions = _store.GetPromotions() };
        cart.AddProduct(_store.FindByBarcode(MilkCode)!, 2);
        cart.AddProduct(_store.FindByBarcode(ApplesCode)!, 0.5m);
        if (cardNumber is not null) cart.SetCard(_store.FindCard(cardNumber));
        var sale = Checkout.BuildSale(cart, cash, card, new CheckoutContext(null, Point1, shift));
        _store.EnqueueSale(sale);
        return sale;
    }

    async Task<PosSaleBatchResponse> Upload(IServerApi api)
    {
        var answer = await api.AcceptSalesAsync(new PosSaleBatchDto { Sales = _store.PendingSales() });
        foreach (var a in answer.Accepted) _store.MarkSent(a.ClientSaleId);
        foreach (var f in answer.Failed) _store.MarkFailed(f.ClientSaleId, f.Error);
        return answer;
    }

    [Fact]
    public async Task SignIn_PasswordPinAndRefresh()
    {
        // The user name matches regardless of case, and the tokens last 3600 seconds.
        var tokens = await _auth.LoginAsync(_url, "Cashier", "cashier1");
        Assert.Equal(3600, tokens.ExpiresIn);
        var wrong = await Assert.ThrowsAsync<AuthException>(() => _auth.LoginAsync(_url, "cashier", "nope"));
        Assert.Equal("Неверный логин или пароль.", wrong.Message);

        var refreshed = await _auth.RefreshAsync(_url, tokens.RefreshToken);
        Assert.Equal("cashier", (await Api(refreshed.AccessToken).MeAsync()).UserName);
        // Refresh tokens are single-use: after one refresh the old token is refused with the
        // session-expired message.
        var reused = await Assert.ThrowsAsync<AuthException>(() => _auth.RefreshAsync(_url, tokens.RefreshToken));
        Assert.Equal("Сессия истекла — войдите снова.", reused.Message);

        var pin = await _auth.PinLoginAsync(_url, Point1, "1234");
        Assert.Equal("cashier", (await Api(pin.AccessToken).MeAsync()).UserName);
    }

    [Fact]
    public async Task SignIn_PinErrors()
    {
        async Task<string> Pin(Guid point, string pin) =>
            (await Assert.ThrowsAsync<AuthException>(() => _auth.PinLoginAsync(_url, point, pin))).Message;
        Assert.Equal("Этот кассир не привязан к этой кассе. Обратитесь к администратору.", await Pin(Point2, "1234"));
        // After PinAttempts wrong PINs the correct PIN is refused too.
        for (var i = 0; i < ServerState.PinAttempts; i++) Assert.Equal("Неверный PIN.", await Pin(Point1, "0000"));
        Assert.StartsWith("Слишком много неверных попыток", await Pin(Point1, "1234"));
        // блокировка — только для этой кассы
        Assert.Equal("admin", (await Api((await _auth.PinLoginAsync(_url, Point2, "9999")).AccessToken).MeAsync()).UserName);
    }

    [Fact]
    public async Task Sync_FullThenOnlyWhatChanged()
    {
        var api = await SignIn();
        _store.ApplySync(await api.SyncAsync(null));
        var milk = _store.FindByBarcode(MilkCode)!;
        // A full sync brings prices, stocks including one negative balance, loyalty cards,
        // promotions and the shop's five-hour offset.
        Assert.Equal((520m, 40m), (milk.Price, _store.GetStock(milk.Id)));
        Assert.Equal(-3m, Assert.Single(_store.NegativeStocks()).Quantity);
        Assert.Equal(3, _store.FindCard("1000003")!.ProgramType);
        Assert.Equal(2, _store.GetPromotions().Count);
        Assert.Equal(TimeSpan.FromHours(5), PosTime.Offset);

        // Asking again from LastSync with nothing changed returns no products or stocks and no
        // full stock snapshot.
        var delta = await api.SyncAsync(_store.LastSync());
        Assert.Empty(delta.Products);
        Assert.Empty(delta.Stocks);
        Assert.False(delta.StocksFullSnapshot);
    }

    [Fact]
    public async Task Sales_UploadMarksSentOrFailed_AndMovesStock()
    {
        var api = await SignIn();
        // The sale totals 1536: two milk at the sale price of 468, against the catalog 520, plus
        // 600 for the apples; the card earns cashback on upload.
        var sale = await QueueSale(api, 1536, 0, cardNumber: "1000003");
        // Two broken copies with new ids, one with no lines and one with an unknown product, must
        // fail with field paths while the good sale is accepted as number 1.
        _store.EnqueueSale(sale with { ClientSaleId = Guid.NewGuid(), Lines = [] });
        _store.EnqueueSale(sale with { ClientSaleId = Guid.NewGuid(), Lines = [sale.Lines[0] with { ProductId = Guid.NewGuid() }] });
        var answer = await Upload(api);
        Assert.Equal("1", Assert.Single(answer.Accepted).ServerSaleNumber);
        Assert.Equal(new[] { "lines", "lines[0].productId" }, answer.Failed.Select(f => f.Field));
        Assert.Equal((0, 2), (_store.PendingCount(), _store.FailedCount()));

        // повтор того же чека — тот же ответ, склад не двигается второй раз
        var again = await api.AcceptSalesAsync(new PosSaleBatchDto { Sales = [sale] });
        // Milk stock 40 - 2 = 38 shows a single deduction; below, 500 + 3% of 1536 = 546.08 is
        // expected to read 546.
        Assert.Equal(answer.Accepted[0].ServerSaleId, again.Accepted[0].ServerSaleId);
        _store.ApplySync(await api.SyncAsync(_store.LastSync()));
        Assert.Equal(38m, _store.GetStock(_store.FindByBarcode(MilkCode)!.Id));
        Assert.Equal(25m, _store.GetStock(_store.FindByBarcode(ApplesCode)!.Id));
        // кешбэк 3% от 1536 на карту с 500
        Assert.Equal(546m, (await api.LoyaltyCardAsync("1000003")).Balance);
    }

    [Fact]
    public async Task LoyaltyCard_ByNumberOrPhone_SavedLocally()
    {
        var api = await SignIn();
        // A phone number in any formatting finds the card, which is then saved to the store for
        // lookup by number.
        var card = await api.LoyaltyCardAsync("8 (702) 222-33-44");
        Assert.Equal("1000002", card.CardNumber);
        _store.SaveCard(card);
        Assert.Equal(200m, _store.FindCard("1000002")!.Rate);
        var missing = await Assert.ThrowsAsync<ApiException>(() => api.LoyaltyCardAsync("555"));
        Assert.Equal("Карта не найдена.", PosErrorText.Friendly(missing));
    }

    [Fact]
    public async Task ReturnLookup_SplitsTheRefund_AndLimitsWhatCanComeBack()
    {
        var api = await SignIn();
        var sale = await QueueSale(api, 1000, 536);
        var number = (await Upload(api)).Accepted[0].ServerSaleNumber;

        var found = await api.ReturnLookupAsync(number);
        Assert.Equal((ReturnMath.Mixed, 1536m), (found.Payment, found.Total));
        var milk = found.Lines[0];
        // Milk was sold as 2 pieces at 468 with none returned yet, so 2 may come back.
        Assert.Equal((2m, 0m, 2m, 468m, "шт"), (milk.SoldQty, milk.ReturnedQty, milk.ReturnableQty, milk.UnitPrice, milk.UnitShort));
        var refund = milk.UnitPrice * milk.ReturnableQty;
        // The refund 468 x 2 = 936 splits by the 1000 cash / 536 card payment: 936 x 1000 / 1536 =
        // 609.4, giving 609 cash and 327 card.
        Assert.Equal((609m, 327m), ReturnMath.Split(refund, found.Payment, found.PaidCash, found.PaidCard));

        PosSaleDto Return(decimal qty) => new()
        {
            ClientSaleId = Guid.NewGuid(), OccurredAt = DateTime.UtcNow, IsReturn = true, ReferenceSaleId = found.SaleId, Payment = 0,
            PaidCash = refund, Lines = [new PosSaleLineDto { ProductId = milk.ProductId, Quantity = qty, UnitPrice = milk.UnitPrice }],
        };
        Assert.Single((await api.AcceptSalesAsync(new PosSaleBatchDto { Sales = [Return(1.5m)] })).Accepted);
        // Only 0.5 is left after returning 1.5, so returning 1 fails on quantity and a return
        // referencing an unknown sale fails on referenceSaleId; neither changes what is
        // returnable.
        var tooMuch = await api.AcceptSalesAsync(new PosSaleBatchDto { Sales = [Return(1), Return(0.5m) with { ReferenceSaleId = Guid.NewGuid() }] });
        Assert.Equal(new[] { "lines[0].quantity", "referenceSaleId" }, tooMuch.Failed.Select(f => f.Field));
        Assert.Equal(0.5m, (await api.ReturnLookupAsync(number)).Lines[0].ReturnableQty);
        Assert.Equal("Чек № 999 не найден.", PosErrorText.Friendly(await Assert.ThrowsAsync<ApiException>(() => api.ReturnLookupAsync("999"))));
    }

    [Fact]
    public async Task QuickProduct_AndNationalCatalog()
    {
        var api = await SignIn();
        _store.ApplySync(await api.SyncAsync(null));
        var hit = Assert.Single(await api.NationalCatalogSearchAsync("кефир"));
        // Search by GTIN trims spaces and finds the same item as the name search.
        Assert.Equal(hit, Assert.Single(await api.NationalCatalogSearchAsync(" 4870000000042 ")));
        var created = await api.QuickCreateProductAsync(new QuickCreateProductBody { Name = hit.Name, Barcode = hit.Gtin, Price = 480 });
        _store.ApplySync(await api.SyncAsync(_store.LastSync()));
        var local = _store.FindByBarcode(hit.Gtin)!;
        // After a delta sync the quick-created product is in the local catalog with the server's
        // id, the given price and unit code 796.
        Assert.Equal((created.Id, 480m, "796"), (local.Id, local.Price, local.UnitCode));

        // A barcode already used by another product is a 409, and a zero price is rejected with
        // its own message.
        var taken = await Assert.ThrowsAsync<ApiException>(() => api.QuickCreateProductAsync(new QuickCreateProductBody { Name = "Другой", Barcode = MilkCode, Price = 1 }));
        Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);
        Assert.Contains("уже есть у товара", PosErrorText.Friendly(taken));
        var noPrice = await Assert.ThrowsAsync<ApiException>(() => api.QuickCreateProductAsync(new QuickCreateProductBody { Name = "Товар", Barcode = "1", Price = 0 }));
        Assert.Equal("Цена должна быть больше нуля.", PosErrorText.Friendly(noPrice));
    }

    [Fact]
    public async Task TillSetup_MePointsAndAccounts()
    {
        var api = await SignIn();
        var me = await api.MeAsync();
        var session = new PosSession { ServerUrl = _url, AccessToken = "a", RefreshToken = "r", Roles = me.Roles, Permissions = PosPermissions.FromMe(me.Permissions) };
        // The cashier's permission list from /me has no refund right and Point2 is not among the
        // cashier's points; the admin's list grants refunds.
        Assert.False(PosPermissions.CanRefund(session));
        Assert.Equal(DeviceRegistration.Decision.NotAssigned, DeviceRegistration.Evaluate(Point2, false, me.RetailPointIds));
        var admin = await (await SignIn("admin", "admin1")).MeAsync();
        Assert.True(PosPermissions.CanRefund(new PosSession { ServerUrl = _url, AccessToken = "a", RefreshToken = "r", Permissions = PosPermissions.FromMe(admin.Permissions) }));

        // pageSize 1 returns one item while Total still counts both points.
        var points = await api.RetailPointsAsync(pageSize: 1);
        Assert.Equal((1, 2), (points.Items.Count, points.Total));
        Assert.NotNull(points.Items[0].OrganizationId);
        Assert.Equal(2, (await api.MoneyAccountsAsync()).Items.Count);
        Assert.Equal("Касса наличные", Assert.Single(await api.ShiftAccountsAsync()).Name);
    }

    [Fact]
    public async Task CashShift_OpenDrawerReportClose()
    {
        var api = await SignIn();
        var none = await api.CurrentShiftAsync(Point1);
        // With no open shift the server answers 204 and the response carries null content instead
        // of throwing.
        Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);
        Assert.Null(none.Content);

        var opened = await api.OpenShiftAsync(new OpenShiftBody { RetailPointId = Point1, OpeningFloat = 5000 });
        Assert.Equal(opened.Id, (await api.CurrentShiftAsync(Point1)).Content!.Id);
        await QueueSale(api, 1000, 536, opened.Id);
        await Upload(api);
        Assert.Equal(1, _store.ShiftSales(opened.Id).Count);
        await api.DrawerAsync(opened.Id, new DrawerBody { Amount = 2000, Reason = "Размен" });
        await api.DrawerAsync(opened.Id, new DrawerBody { Amount = -700 });
        var zero = await Assert.ThrowsAsync<ApiException>(() => api.DrawerAsync(opened.Id, new DrawerBody { Amount = 0 }));
        Assert.Equal(HttpStatusCode.BadRequest, zero.StatusCode);

        var report = await api.ShiftReportAsync(opened.Id);
        // Expected cash counts only cash: float 5000 + cash sales 1000 + 2000 in - 700 out = 7300;
        // the 536 card part is left out.
        Assert.Equal((1, 1000m, 536m, 2000m, 700m, 7300m),
            (report.SalesCount, report.SalesCash, report.SalesCard, report.DrawerIn, report.DrawerOut, report.ExpectedCash));
        var closed = await api.CloseShiftAsync(opened.Id, new CloseShiftBody { ActualCash = 7250 });
        // Counting 7250 against 7300 gives -50; a second close is a 409 and a drawer entry on an
        // unknown shift a 404.
        Assert.Equal((7300m, -50m), (closed.ExpectedCash, closed.Difference));
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<ApiException>(() => api.CloseShiftAsync(opened.Id, new CloseShiftBody { ActualCash = 0 }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => api.DrawerAsync(Guid.NewGuid(), new DrawerBody { Amount = 1 }))).StatusCode);
        Assert.Null((await api.CurrentShiftAsync(Point1)).Content);
    }

    [Fact]
    public async Task Version_AndNoTokenMeansSessionExpired()
    {
        var version = await (await SignIn()).VersionAsync();
        // The server's version is newer than 3.1.9 and not newer than itself; a forged token gets
        // the session-expired text.
        Assert.True(UpdateCheck.IsNewer("3.1.9", version.Version));
        Assert.False(UpdateCheck.IsNewer(version.Version, version.Version));
        var denied = await Assert.ThrowsAsync<ApiException>(() => Api("forged").VersionAsync());
        Assert.Equal(PosErrorText.SessionExpired, PosErrorText.Friendly(denied));
    }
}

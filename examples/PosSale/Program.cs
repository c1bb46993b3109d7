// Пример: продажа от входа до номера чека на сервере.
// dotnet run --project examples/PosSale -- <сервер> <логин> <пароль> <штрихкод | штрихкод=кг> ...
using System.Globalization;
using System.Net.Http.Headers;
using prinevex.Pos.Core.Auth;
using prinevex.Pos.Core.Data;
using prinevex.Pos.Core.Logic;
using prinevex.Pos.Core.Sync;
using prinevex.Shared.Pos.V1;
using Refit;

// The server, login and password are required, and too few arguments end with exit code 2.
// Barcodes are optional, but with none the cart stays empty, and Checkout.BuildSale then throws on
// an empty cart (as CartTests checks), which the catch below turns into exit code 1.
if (args.Length < 3)
{
    Console.Error.WriteLine("Использование: PosSale <сервер> <логин> <пароль> <штрихкод | штрихкод=кг> ...");
    return 2;
}
// The trailing slash is removed, so the server address used for login, for BaseAddress and for the
// saved ServerUrl is the same string without it.
var server = args[0].TrimEnd('/');
try
{
    // вход и сессия в папке данных кассы
    var tokens = await new AuthService(new HttpClient()).LoginAsync(server, args[1], args[2]);
    // A second client carries the access token from the login as a Bearer header, so every Refit
    // call made through api is authorised.
    var api = RestService.For<IServerApi>(new HttpClient
    {
        BaseAddress = new Uri(server),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken) },
    });
    var me = await api.MeAsync();
    // The session and the sale are tied to the first retail point listed for the user, or to none
    // when the list is empty.
    Guid? point = me.RetailPointIds.Count > 0 ? me.RetailPointIds[0] : null;
    new FileTokenStore(FileTokenStore.DefaultPath()).Save(new PosSession
    {
        ServerUrl = server, AccessToken = tokens.AccessToken, RefreshToken = tokens.RefreshToken,
        CashierName = me.FullName ?? me.UserName, CashierUserId = me.Id, Roles = me.Roles,
        Permissions = PosPermissions.FromMe(me.Permissions),
        RetailPointId = point,
    });
    Console.WriteLine($"Кассир: {me.FullName ?? me.UserName}");

    // синхронизация: первая — полная, дальше — только изменения
    using var store = new PosStore(Path.Combine(PosDataDir.Path, "catalog.db"));
    // LastSync gives null on a store that has never synced, which requests a full sync. After
    // that, only changes since the stored moment are fetched, as the printed message shows.
    var since = store.LastSync();
    var sync = await api.SyncAsync(since);
    store.ApplySync(sync);
    Console.WriteLine($"Синхронизация {(since is null ? "полная" : $"с {since:u}")}: товаров {sync.Products.Count}, цен {sync.Prices.Count}, остатков {sync.Stocks.Count}");

    var cart = new Cart { Promotions = store.GetPromotions() };
    foreach (var arg in args.Skip(3))
    {
        // An argument may be "barcode=kg". Text after '=' is the quantity, and a comma is accepted
        // as the decimal separator, so "2000000000015=1,5" adds 1.5. Without '=' the quantity is
        // 1. Malformed numbers make decimal.Parse throw, which ends the run through the catch.
        var parts = arg.Split('=');
        if (store.FindByBarcode(parts[0]) is not { } product)
        {
            Console.WriteLine($"Штрихкод {parts[0]} не найден — пропущен.");
            continue;
        }
        cart.AddProduct(product, parts.Length > 1 ? decimal.Parse(parts[1].Replace(',', '.'), CultureInfo.InvariantCulture) : 1m);
    }
    // Lines with no price are reported by name and removed before totals are computed, so they
    // never reach the sale.
    foreach (var line in cart.LinesWithoutPrice())
    {
        Console.WriteLine(Cart.NoPriceMessage(line.Name));
        cart.Remove(line);
    }

    foreach (var l in cart.Lines)
        Console.WriteLine($"  {l.Name,-24} {l.Quantity,7:0.###} {l.UnitShort,-2} × {l.UnitPrice,8:0.00} − {l.Discount + l.AutoDiscount,7:0.00} = {l.LineTotal,9:0.00}");
    var totals = cart.Totals();
    Console.WriteLine($"Сумма {totals.Subtotal:0.00}, скидка {totals.Subtotal - totals.Total:0.00} ({cart.PromotionName ?? "без акций"}), " +
                      $"итого {totals.Total:0.00}, в т. ч. НДС {totals.Vat:0.00}");

    // оплата наличными всей суммы, чек в очередь и на сервер
    var payment = PaymentMath.Compute(totals.Total, totals.Total, 0);
    Console.WriteLine($"Оплачено наличными {payment.Paid:0.00}, сдача {payment.Change:0.00}");
    // The second and third arguments of BuildSale are cash and card (CartTests pairs 1500 and 500
    // with a mixed payment). Passing payment.Due as cash and 0 as card records the sale as paid in
    // cash.
    var sale = Checkout.BuildSale(cart, payment.Due, 0, new CheckoutContext(me.Id, point, null));
    // The sale is queued locally before sending, so it is not lost if the request fails. The batch
    // holds whatever PendingSales returns, which can include sales queued by earlier runs.
    store.EnqueueSale(sale);
    var answer = await api.AcceptSalesAsync(new PosSaleBatchDto { Sales = store.PendingSales() });
    // Server answers are matched back to queued sales by ClientSaleId. Each sale is marked sent or
    // failed, and failed sales keep their error text.
    foreach (var a in answer.Accepted) store.MarkSent(a.ClientSaleId);
    foreach (var f in answer.Failed) store.MarkFailed(f.ClientSaleId, f.Error);

    // The exit code reflects only this run's sale: 0 if it is among the accepted, otherwise 1 with
    // its error text. The error text is empty if the server listed the sale in neither list.
    if (answer.Accepted.FirstOrDefault(a => a.ClientSaleId == sale.ClientSaleId) is { } accepted)
    {
        Console.WriteLine($"Чек принят сервером: № {accepted.ServerSaleNumber}");
        return 0;
    }
    Console.Error.WriteLine("Сервер не принял чек: " + answer.Failed.FirstOrDefault(f => f.ClientSaleId == sale.ClientSaleId)?.Error);
    return 1;
}
catch (Exception ex)
{
    // Any exception, whether from login, sync, parsing or sending, is shown as a friendly message
    // and ends the run with exit code 1.
    Console.Error.WriteLine(PosErrorText.Friendly(ex));
    return 1;
}

/*
 * Unit tests for the till's arithmetic and decision helpers: payment change, refund split,
 * expected shift cash, input guards, cashier-facing error text, shop time zone, version
 * comparison, server URL migration, the file session store, refund permission, and catalog and
 * device-registration decisions. Each test feeds fixed inputs and compares exact results. PosTime
 * is static, so its test restores it in finally; ApiError builds a Refit exception from a fake
 * response so PosErrorText runs without a server.
 */
using System.Net;
using System.Net.Sockets;
using prinevex.Pos.Core.Auth;
using prinevex.Pos.Core.Data;
using prinevex.Pos.Core.Logic;
using static prinevex.Tests.TestData;

namespace prinevex.Tests;

public class LogicTests
{
    [Fact]
    public void Payment_ChangeAndShortfall()
    {
        // Change for a 1999.5 total paid with 1500 cash and 500 card is 2000 - 1999.5 = 0.5;
        // paying 99.5 against 100 is insufficient, with 0.5 short.
        Assert.Equal(new PaymentResult(true, 2000, 1999.5m, 0.5m, 0), PaymentMath.Compute(1999.5m, 1500, 500));
        Assert.Equal(new PaymentResult(false, 99.5m, 100, 0, 0.5m), PaymentMath.Compute(100, 99.5m, 0));
        Assert.True(PaymentMath.Compute(100.004m, 100, 0).Sufficient);
    }

    [Fact]
    public void Refund_SplitByHowTheSaleWasPaid()
    {
        Assert.Equal((0m, 500m), ReturnMath.Split(500, ReturnMath.Card, 0, 500));
        Assert.Equal((300m, 700m), ReturnMath.Split(1000, ReturnMath.Mixed, 300, 700));
        // A mixed refund follows how the sale was paid: 500 x 500 / 1500 = 166.67 in cash, rounded
        // to 167, with the card taking the remaining 333.
        Assert.Equal((167m, 333m), ReturnMath.Split(500, ReturnMath.Mixed, 500, 1000));
        // A mixed sale with no card part refunds everything in cash, and so does a payment code
        // outside the named ones.
        Assert.Equal((500m, 0m), ReturnMath.Split(500, ReturnMath.Mixed, 500, 0));
        Assert.Equal((500m, 0m), ReturnMath.Split(500, 3, 0, 0));
        Assert.Equal((0m, 0m), ReturnMath.Split(0, ReturnMath.Cash, 0, 0));
    }

    [Fact]
    public void ShiftCash_ExpectedAndDifference()
    {
        // 5000 + 12000.5 - 1500 + 2000 - 700 = 16800.5; the difference is counted cash minus
        // expected, so 16800 gives -0.5.
        var expected = ShiftMath.ExpectedCash(5000, 12000.5m, 1500, 2000, 700);
        Assert.Equal(16800.5m, expected);
        Assert.Equal(-0.5m, ShiftMath.CashDifference(16800, expected));
    }

    [Fact]
    public void InputGuards_RejectScannedBarcodes()
    {
        Assert.True(InputGuards.PlausibleWeight(1.235m));
        Assert.False(InputGuards.PlausibleWeight(0));
        // Thirteen-digit values that look like barcodes typed into a weight or money field are
        // rejected; zero weight is rejected while zero money is allowed.
        Assert.False(InputGuards.PlausibleWeight(2000000001234m));
        Assert.True(InputGuards.PlausibleMoney(0));
        Assert.False(InputGuards.PlausibleMoney(-1));
        Assert.False(InputGuards.PlausibleMoney(4870000000011m));
    }

    /// <summary>
    /// Builds the exception Refit raises for a response with this status and body, so Friendly is
    /// tested on real ApiException values.
    /// </summary>
    static async Task<Refit.ApiException> ApiError(HttpStatusCode code, string body)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/api/me");
        var resp = new HttpResponseMessage(code) { Content = new StringContent(body), RequestMessage = req };
        return await Refit.ApiException.Create(req, HttpMethod.Get, resp, new Refit.RefitSettings());
    }

    [Fact]
    public async Task ErrorText_ForTheCashier()
    {
        Assert.Equal(PosErrorText.SessionExpired, PosErrorText.Friendly(await ApiError(HttpStatusCode.Unauthorized, "{\"error\":\"Нет\"}")));
        // For 404 the trimmed title from a JSON body is shown instead of detail; a body that is
        // not JSON falls back to the generic not-found text.
        Assert.Equal("Чек не найден", PosErrorText.Friendly(await ApiError(HttpStatusCode.NotFound, "{\"detail\":\"not found\",\"title\":\" Чек не найден \"}")));
        Assert.Equal(PosErrorText.NotFound, PosErrorText.Friendly(await ApiError(HttpStatusCode.NotFound, "<html>")));
        Assert.Equal(PosErrorText.ReturnsForbidden, PosErrorText.Friendly(await ApiError(HttpStatusCode.Forbidden, "{}"), PosErrorText.ReturnsForbidden));
        Assert.Equal(PosErrorText.ServerError, PosErrorText.FromStatus(HttpStatusCode.InternalServerError, "{\"error\":\"Упало\"}"));
        Assert.Equal(PosErrorText.NoConnection, PosErrorText.Friendly(new HttpRequestException("x", new SocketException())));
        Assert.Equal(PosErrorText.NoConnection, PosErrorText.Friendly(new HttpRequestException("x", null, HttpStatusCode.BadGateway)));
        Assert.Equal(PosErrorText.Timeout, PosErrorText.Friendly(new Exception("x", new TaskCanceledException())));
        Assert.Equal(PosErrorText.BadServerUrl, PosErrorText.Friendly(new UriFormatException()));
        Assert.Equal("Смена закрыта", PosErrorText.Friendly(new InvalidOperationException("Смена закрыта")));
        Assert.StartsWith("Операция не выполнена", PosErrorText.Friendly(new Exception("boom")));
    }

    [Fact]
    public void ShopTime_ZoneOnlyWhenItsOffsetMatchesTheServer()
    {
        var now = new DateTime(2026, 12, 14, 3, 0, 0, DateTimeKind.Utc);
        // At 03:00 UTC the zone is kept only when its offset equals the server's offset in
        // minutes: 300 matches, 540 gives a bare +9 h, and an unknown zone with no offset yields
        // +5 h.
        Assert.Equal("Asia/Almaty", PosTime.Choose("Asia/Almaty", 300, now).Zone!.Id);
        Assert.Equal((null, TimeSpan.FromHours(9)), PosTime.Choose("Asia/Almaty", 540, now));
        Assert.Equal((null, TimeSpan.FromHours(5)), PosTime.Choose("Nowhere/City", null, now));
        // PosTime is shared static state, so the finally block resets it for other tests.
        try
        {
            PosTime.SetZone("Asia/Kolkata", 330);
            Assert.Equal("Asia/Kolkata", PosTime.ZoneId);
            // 03:00 UTC plus 5:30 is 08:30; with a fixed +3 h, an Unspecified kind is still read
            // as UTC, giving 06:00.
            Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), PosTime.ToLocal(now));
            PosTime.SetZone(null, 180);
            Assert.Equal(new DateTime(2026, 12, 14, 6, 0, 0), PosTime.ToLocal(DateTime.SpecifyKind(now, DateTimeKind.Unspecified)));
        }
        finally { PosTime.SetZone(null, null); }
    }

    [Fact]
    public void UpdateCheck_ComparesNumericParts()
    {
        // Parts compare as numbers, so 3.10 is newer than 3.9.1; 3.0.0 and 3.0-beta are not newer
        // than 3.0.
        Assert.True(UpdateCheck.IsNewer("3.9.1", "3.10"));
        Assert.False(UpdateCheck.IsNewer("3.0", "3.0.0"));
        Assert.False(UpdateCheck.IsNewer("3.0", "3.0-beta"));
        Assert.False(UpdateCheck.IsNewer("3.1", "3.0.9"));
    }

    [Fact]
    public void ServerUrl_MovesOnlyTheOldDomain()
    {
        // Only the old domain or its subdomains are rewritten, keeping scheme, port and path after
        // trimming; a host that merely ends with the same letters, or text that is not a URL,
        // returns null.
        Assert.Equal("https://pos.new-shop.example:8443/api", ServerUrlMigration.Candidate(" https://pos.old-shop.example:8443/api "));
        Assert.Equal("https://new-shop.example/", ServerUrlMigration.Candidate("https://OLD-shop.example/"));
        Assert.Null(ServerUrlMigration.Candidate("https://bold-shop.example"));
        Assert.Null(ServerUrlMigration.Candidate("not a url"));

        using var store = PosStore.InMemory();
        store.SetKv("device.serverUrl", "https://old-shop.example");
        var tokens = new InMemoryTokenStore();
        var session = new PosSession { ServerUrl = "https://a.old-shop.example", AccessToken = "a", RefreshToken = "r" };
        ServerUrlMigration.ApplyTo(store, "device.serverUrl", session, tokens);
        Assert.Equal("https://new-shop.example", store.GetKv("device.serverUrl"));
        Assert.Equal("https://a.new-shop.example", tokens.Load()!.ServerUrl);
    }

    [Fact]
    public void FileTokenStore_KeepsTheSessionPrivate_AndBadFileMeansNoSession()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "session.json");
        var store = new FileTokenStore(path);
        Assert.Null(store.Load());
        store.Save(new PosSession { ServerUrl = "http://127.0.0.1:5080", AccessToken = "a", RefreshToken = "r", Permissions = ["X"], RetailPointId = Point });
        Assert.Contains("\"accessToken\":\"a\"", File.ReadAllText(path));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        var loaded = new FileTokenStore(path).Load()!;
        Assert.Equal((Point, "r"), (loaded.RetailPointId!.Value, loaded.RefreshToken));
        File.WriteAllText(path, "{\"serverUrl\":");
        Assert.Null(store.Load());
        store.Clear();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void RefundRight_FromMePermissions()
    {
        var s = new PosSession { ServerUrl = "x", AccessToken = "a", RefreshToken = "r" };
        // A session with no permission list may refund; FromMe keeps only keys whose value is
        // true, so a false refund entry removes the right.
        Assert.True(PosPermissions.CanRefund(s));
        s.Permissions = PosPermissions.FromMe(new Dictionary<string, bool> { ["RetailSales"] = true, [PosPermissions.Refund] = false });
        Assert.Equal(new[] { "RetailSales" }, s.Permissions);
        Assert.False(PosPermissions.CanRefund(s));
        s.Permissions = PosPermissions.FromMe(new Dictionary<string, bool> { ["retailsalesrefund"] = true });
        Assert.True(PosPermissions.CanRefund(s));
        s.Permissions = [];
        s.Roles = ["Admin"];
        Assert.True(PosPermissions.CanRefund(s));
        Assert.Null(PosPermissions.FromMe(null));
    }

    [Fact]
    public void CatalogOwnership_Decisions()
    {
        Guid org = Guid.NewGuid(), other = Guid.NewGuid();
        // A matching organization keeps the catalog; a different one resets it, but a non-zero
        // last argument blocks the reset and a zero fifth argument keeps the catalog.
        Assert.Equal(CatalogOwnership.Decision.Keep, CatalogOwnership.Evaluate(org, org, null, [], 10, 0));
        Assert.Equal(CatalogOwnership.Decision.Reset, CatalogOwnership.Evaluate(other, org, Point, [Point], 10, 0));
        Assert.Equal(CatalogOwnership.Decision.BlockedByQueue, CatalogOwnership.Evaluate(other, org, null, [], 10, 1));
        Assert.Equal(CatalogOwnership.Decision.Keep, CatalogOwnership.Evaluate(other, org, null, [], 0, 0));
        // без организаций сверяется последняя касса
        Assert.Equal(CatalogOwnership.Decision.Reset, CatalogOwnership.Evaluate(null, org, Guid.NewGuid(), [Point], 10, 0));
        Assert.Equal(CatalogOwnership.Decision.Keep, CatalogOwnership.Evaluate(null, null, Point, [Point], 10, 0));
    }

    [Fact]
    public void DeviceRegistration_Decisions()
    {
        Assert.Equal(DeviceRegistration.Decision.NeedSelection, DeviceRegistration.Evaluate(null, true, []));
        Assert.Equal(DeviceRegistration.Decision.NotRegistered, DeviceRegistration.Evaluate(null, false, [Point]));
        Assert.Equal(DeviceRegistration.Decision.Proceed, DeviceRegistration.Evaluate(Point, false, [Point]));
        // With the second argument true a known point proceeds even with an empty list; with it
        // false a point outside the list is NotAssigned and no point at all is NotRegistered.
        Assert.Equal(DeviceRegistration.Decision.Proceed, DeviceRegistration.Evaluate(Point, true, []));
        Assert.Equal(DeviceRegistration.Decision.NotAssigned, DeviceRegistration.Evaluate(Point, false, [Guid.NewGuid()]));
    }
}

// Stand-in for the till's server (not the real server): the routes that AuthService and IServerApi call.
using System.Text.Json;
using prinevex.Pos.Core.Sync;
using prinevex.Shared.Pos.V1;

namespace PosServer;

public static class PosServerApp
{
    /// <summary>Сервер с данными из seed.json рядом с программой; адрес — из --urls.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
        var state = new ServerState(seed);

        // /api — только с выданным access-токеном
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api"))
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                var user = header.StartsWith("Bearer ") ? state.UserByToken(header["Bearer ".Length..]) : null;
                if (user is null) { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
                ctx.Items["user"] = user;
            }
            await next();
        });

        app.MapPost("/connect/token", async (HttpRequest req) => state.Token(await req.ReadFormAsync()));
        app.MapGet("/api/me", (HttpContext ctx) => ServerState.Me((SeedUser)ctx.Items["user"]!));
        app.MapGet("/api/pos/v1/sync", (DateTime? since) => state.Sync(since));
        app.MapPost("/api/pos/v1/sales", (PosSaleBatchDto batch) => state.AcceptSales(batch));
        app.MapGet("/api/pos/v1/version", () => new PosVersionDto { Version = seed.Version });
        app.MapGet("/api/pos/v1/loyalty-card", (string q) => state.LoyaltyCard(q));
        app.MapGet("/api/pos/v1/sales/by-number/{number}", (string number) => state.ReturnLookup(number));
        app.MapPost("/api/catalog/products/quick", (QuickCreateProductBody body) => state.QuickCreateProduct(body));
        app.MapGet("/api/catalog/products/national-catalog", (string q) => state.NationalCatalog(q));
        app.MapGet("/api/catalog/retail-points", (int? pageSize) => state.RetailPoints(pageSize ?? 200));
        app.MapGet("/api/money/accounts", (int? pageSize) => state.MoneyAccounts(pageSize ?? 200));
        app.MapGet("/api/money/shifts/accounts", () => state.ShiftAccounts());
        app.MapGet("/api/money/shifts/current", (Guid retailPointId) => state.CurrentShift(retailPointId));
        app.MapPost("/api/money/shifts/open", (OpenShiftBody body) => state.OpenShift(body));
        app.MapPost("/api/money/shifts/{id:guid}/drawer", (Guid id, DrawerBody body) => state.Drawer(id, body));
        app.MapGet("/api/money/shifts/{id:guid}/report", (Guid id) => state.ShiftReport(id));
        app.MapPost("/api/money/shifts/{id:guid}/close", (Guid id, CloseShiftBody body) => state.CloseShift(id, body));
        return app;
    }
}

// Stand-in for the till's server (not the real server): its data in memory and what each call does with it.
using System.Security.Cryptography;
using prinevex.Pos.Core.Logic;
using prinevex.Pos.Core.Sync;
using prinevex.Shared.Pos.V1;
using prinevex.Shared.Pricing;

namespace PosServer;

public sealed class ServerState(Seed seed)
{
    public const int PinAttempts = 5;

    sealed record Sale(Guid Id, string Number, PosSaleDto Dto);

    sealed class Shift
    {
        public required Guid Id { get; init; }
        public required Guid RetailPointId { get; init; }
        public required DateTime OpenedAt { get; init; }
        public decimal OpeningFloat { get; init; }
        public DateTime? ClosedAt { get; set; }
        public decimal DrawerIn { get; set; }
        public decimal DrawerOut { get; set; }
    }

    readonly object _gate = new();
    readonly Dictionary<Guid, StockSyncDto> _stocks = seed.Stocks.ToDictionary(s => s.ProductId);
    readonly Dictionary<string, SeedUser> _access = new(), _refresh = new();
    readonly Dictionary<Guid, int> _pinFailures = new();
    readonly List<Sale> _sales = new();
    readonly Dictionary<Guid, object> _answers = new();
    readonly List<Shift> _shifts = new();

    static decimal Round(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);
    static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
    static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
    static decimal Total(PosSaleDto s) => s.Lines.Sum(l => l.UnitPrice * l.Quantity - l.Discount);

    // ---------- вход ----------
    public IResult Token(IFormCollection f)
    {
        static IResult Denied(string description) =>
            Results.BadRequest(new { error = "invalid_grant", error_description = description });
        lock (_gate)
        {
            SeedUser? user;
            switch (f["grant_type"].ToString())
            {
                case "password":
                    user = seed.Users.FirstOrDefault(u => string.Equals(u.UserName, f["username"], StringComparison.OrdinalIgnoreCase)
                                                          && u.Password == f["password"]);
                    if (user is null) return Denied("Неверный логин или пароль.");
                    break;
                case "pin":
                    Guid.TryParse(f["retail_point_id"], out var point);
                    var fails = _pinFailures.GetValueOrDefault(point);
                    if (fails >= PinAttempts) return Denied("pin_locked");
                    user = seed.Users.FirstOrDefault(u => u.Pin is not null && u.Pin == f["pin"]);
                    if (user is null) { _pinFailures[point] = fails + 1; return Denied("pin_invalid"); }
                    if (!user.RetailPointIds.Contains(point)) return Denied("pin_not_assigned");
                    _pinFailures.Remove(point);
                    break;
                case "refresh_token":
                    if (!_refresh.Remove(f["refresh_token"].ToString(), out user)) return Denied("Сессия истекла — войдите снова.");
                    break;
                default:
                    return Results.BadRequest(new { error = "unsupported_grant_type" });
            }
            var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _access[access] = user;
            _refresh[refresh] = user;
            return Results.Json(new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = 3600 });
        }
    }

    public SeedUser? UserByToken(string accessToken)
    {
        lock (_gate) return _access.GetValueOrDefault(accessToken);
    }

    public static MeDto Me(SeedUser u) => new()
    {
        Id = u.Id, UserName = u.UserName, FullName = u.FullName, Roles = u.Roles,
        Permissions = u.Permissions, RetailPointIds = u.RetailPointIds,
    };

    // ---------- синхронизация ----------
    public PosSyncResponse Sync(DateTime? since)
    {
        bool Changed(DateTime at) => since is null || at > since;
        lock (_gate) return new PosSyncResponse
        {
            ServerTime = DateTime.UtcNow,
            Products = seed.Products.Where(p => !p.IsArchived && Changed(p.UpdatedAt)).ToList(),
            Prices = seed.Prices.Where(p => Changed(p.UpdatedAt)).ToList(),
            Stocks = _stocks.Values.Where(s => Changed(s.AsOf)).ToList(),
            StocksFullSnapshot = since is null,
            DeletedProductIds = seed.Products.Where(p => p.IsArchived && Changed(p.UpdatedAt)).Select(p => p.Id).ToList(),
            Counterparties = seed.Counterparties.Where(c => Changed(c.UpdatedAt)).ToList(),
            LoyaltyCards = seed.LoyaltyCards.ToList(),
            Promotions = seed.Promotions,
            TimeZone = seed.TimeZone,
            RetailPointTimeZones = seed.RetailPoints.ToDictionary(p => p.Id, p => p.TimeZone),
        };
    }

    // ---------- продажи ----------
    public PosSaleBatchResponse AcceptSales(PosSaleBatchDto batch)
    {
        var accepted = new List<PosSaleAcceptedDto>();
        var failed = new List<PosSaleFailedDto>();
        lock (_gate)
            foreach (var sale in batch.Sales)
            {
                // повтор того же чека получает тот же ответ и не сохраняется второй раз
                if (!_answers.TryGetValue(sale.ClientSaleId, out var answer))
                    _answers[sale.ClientSaleId] = answer = Accept(sale);
                if (answer is PosSaleAcceptedDto a) accepted.Add(a);
                else failed.Add((PosSaleFailedDto)answer);
            }
        return new PosSaleBatchResponse { Accepted = accepted, Failed = failed };
    }

    object Accept(PosSaleDto sale)
    {
        PosSaleFailedDto Fail(string error, string? field) => new() { ClientSaleId = sale.ClientSaleId, Error = error, Field = field };
        if (sale.Lines.Count == 0) return Fail("В чеке нет позиций.", "lines");
        for (var i = 0; i < sale.Lines.Count; i++)
            if (seed.Products.All(p => p.Id != sale.Lines[i].ProductId))
                return Fail("Товар не найден на сервере.", $"lines[{i}].productId");
        if (sale.IsReturn)
        {
            var original = _sales.FirstOrDefault(s => s.Id == sale.ReferenceSaleId);
            if (original is null) return Fail("Исходный чек возврата не найден.", "referenceSaleId");
            for (var i = 0; i < sale.Lines.Count; i++)
            {
                var productId = sale.Lines[i].ProductId;
                var left = Sold(original, productId) - Returned(original, productId);
                if (sale.Lines.Where(l => l.ProductId == productId).Sum(l => l.Quantity) > left)
                    return Fail($"Вернуть можно не больше {left:0.###}.", $"lines[{i}].quantity");
            }
        }

        var stored = new Sale(Guid.NewGuid(), (_sales.Count + 1).ToString(), sale);
        _sales.Add(stored);
        foreach (var l in sale.Lines)
        {
            var stock = _stocks.GetValueOrDefault(l.ProductId);
            _stocks[l.ProductId] = new StockSyncDto
            {
                ProductId = l.ProductId, StoreId = stock?.StoreId ?? sale.RetailPointId ?? Guid.Empty,
                Quantity = (stock?.Quantity ?? 0) + (sale.IsReturn ? l.Quantity : -l.Quantity), AsOf = DateTime.UtcNow,
            };
        }
        var card = seed.LoyaltyCards.FindIndex(c => c.CardNumber == sale.LoyaltyCardNumber);
        if (card >= 0)
        {
            var c = seed.LoyaltyCards[card];
            var accrual = LoyaltyMath.Accrual(c.ProgramType, c.Rate, Total(sale), sale.PaidBonus, Round);
            seed.LoyaltyCards[card] = c with { Balance = c.Balance - sale.PaidBonus + accrual };
        }
        return new PosSaleAcceptedDto { ClientSaleId = sale.ClientSaleId, ServerSaleId = stored.Id, ServerSaleNumber = stored.Number };
    }

    static decimal Sold(Sale s, Guid productId) => s.Dto.Lines.Where(l => l.ProductId == productId).Sum(l => l.Quantity);

    decimal Returned(Sale original, Guid productId) =>
        _sales.Where(s => s.Dto.IsReturn && s.Dto.ReferenceSaleId == original.Id).Sum(s => Sold(s, productId));

    public IResult ReturnLookup(string number)
    {
        lock (_gate)
        {
            var sale = _sales.FirstOrDefault(s => s.Number == number.Trim());
            if (sale is null) return Error(404, $"Чек № {number} не найден.");
            var returned = sale.Dto.Lines.Select(l => l.ProductId).Distinct().ToDictionary(p => p, p => Returned(sale, p));
            var lines = new List<PosReturnLineDto>();
            foreach (var l in sale.Dto.Lines)
            {
                var p = seed.Products.First(x => x.Id == l.ProductId);
                var back = Math.Min(returned[l.ProductId], l.Quantity);
                returned[l.ProductId] -= back;
                lines.Add(new PosReturnLineDto
                {
                    ProductId = p.Id, Name = p.Name, UnitCode = p.UnitCode, UnitShort = p.UnitShort,
                    // цена с учётом всех скидок строки — по ней и возвращают
                    UnitPrice = Math.Round((l.UnitPrice * l.Quantity - l.Discount) / l.Quantity, 2),
                    SoldQty = l.Quantity, ReturnedQty = back, ReturnableQty = l.Quantity - back, VatPercent = l.VatPercent,
                });
            }
            return Results.Ok(new PosReturnLookupDto
            {
                SaleId = sale.Id, Number = sale.Number, Date = sale.Dto.OccurredAt, Payment = sale.Dto.Payment, Lines = lines,
                Total = Total(sale.Dto), PaidBonus = sale.Dto.PaidBonus, PaidCash = sale.Dto.PaidCash, PaidCard = sale.Dto.PaidCard,
            });
        }
    }

    // ---------- карты и каталог ----------
    public IResult LoyaltyCard(string q)
    {
        var tail = Digits(q) is { Length: >= 10 } d ? d[^10..] : null;
        lock (_gate)
        {
            var card = seed.LoyaltyCards.FirstOrDefault(c => c.CardNumber == q.Trim())
                       ?? seed.LoyaltyCards.FirstOrDefault(c => tail is not null && Digits(c.Phone).EndsWith(tail));
            return card is null ? Error(404, "Карта не найдена.") : Results.Ok(card);
        }
    }

    public IResult QuickCreateProduct(QuickCreateProductBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "Укажите название товара.");
        if (body.Price <= 0) return Error(400, "Цена должна быть больше нуля.");
        var code = body.Barcode.Trim();
        lock (_gate)
        {
            if (seed.Products.FirstOrDefault(p => p.Barcodes.Contains(code)) is { } other)
                return Error(409, $"Штрихкод {code} уже есть у товара «{other.Name}».");
            var now = DateTime.UtcNow;
            var product = new ProductSyncDto
            {
                Id = Guid.NewGuid(), Name = body.Name.Trim(), Barcodes = [code], UnitCode = "796", UnitShort = "шт",
                Packaging = 1, VatPercent = 0, VatEnabled = false, IsMarked = false, IsArchived = false, UpdatedAt = now,
            };
            seed.Products.Add(product);
            seed.Prices.Add(seed.Prices.First(p => p.IsSystem) with { ProductId = product.Id, Amount = body.Price, UpdatedAt = now });
            return Results.Ok(new QuickCreatedProductDto { Id = product.Id, Name = product.Name, Barcode = code, Price = body.Price });
        }
    }

    public List<NationalCatalogHitDto> NationalCatalog(string q) =>
        seed.NationalCatalog.Where(e => e.Gtin == Digits(q) || e.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    static PagedDto<T> Page<T>(IReadOnlyList<T> all, int pageSize) => new() { Items = all.Take(pageSize).ToList(), Total = all.Count };

    public PagedDto<RetailPointDto> RetailPoints(int pageSize) => Page(
        seed.RetailPoints.Select(p => new RetailPointDto { Id = p.Id, Name = p.Name, OrganizationId = seed.OrganizationId }).ToList(), pageSize);

    public PagedDto<MoneyAccountDto> MoneyAccounts(int pageSize) =>
        Page(seed.Accounts.Select(a => new MoneyAccountDto { Id = a.Id, Name = a.Name }).ToList(), pageSize);

    public List<ShiftAccountDto> ShiftAccounts() =>
        seed.Accounts.Where(a => a.Cash).Select(a => new ShiftAccountDto { Id = a.Id, Name = a.Name }).ToList();

    // ---------- смены ----------
    public IResult CurrentShift(Guid retailPointId)
    {
        lock (_gate)
            return _shifts.FirstOrDefault(s => s.RetailPointId == retailPointId && s.ClosedAt is null) is { } s
                ? Results.Ok(new CurrentShiftDto { Id = s.Id, RetailPointId = s.RetailPointId, OpenedAt = s.OpenedAt, OpeningFloat = s.OpeningFloat })
                : Results.NoContent();
    }

    public IResult OpenShift(OpenShiftBody body)
    {
        lock (_gate)
        {
            if (_shifts.Any(s => s.RetailPointId == body.RetailPointId && s.ClosedAt is null))
                return Error(409, "На этой кассе смена уже открыта.");
            var shift = new Shift { Id = Guid.NewGuid(), RetailPointId = body.RetailPointId, OpenedAt = DateTime.UtcNow, OpeningFloat = body.OpeningFloat };
            _shifts.Add(shift);
            return Results.Ok(new OpenShiftResultDto { Id = shift.Id, OpenedAt = shift.OpenedAt });
        }
    }

    /// <summary>Смена для изменения: ошибка 404/409, если её нет или она закрыта.</summary>
    Shift? OpenShiftById(Guid id, out IResult? error)
    {
        var shift = _shifts.FirstOrDefault(s => s.Id == id);
        error = shift is null ? Error(404, "Смена не найдена.") : shift.ClosedAt is not null ? Error(409, "Смена уже закрыта.") : null;
        return error is null ? shift : null;
    }

    public IResult Drawer(Guid id, DrawerBody body)
    {
        if (body.Amount == 0) return Error(400, "Сумма внесения или выплаты не может быть нулевой.");
        lock (_gate)
        {
            if (OpenShiftById(id, out var error) is not { } shift) return error!;
            if (body.Amount > 0) shift.DrawerIn += body.Amount;
            else shift.DrawerOut -= body.Amount;
            return Results.Ok();
        }
    }

    public IResult ShiftReport(Guid id)
    {
        lock (_gate)
            return _shifts.FirstOrDefault(s => s.Id == id) is { } shift ? Results.Ok(Report(shift)) : Error(404, "Смена не найдена.");
    }

    ShiftReportDto Report(Shift shift)
    {
        var sales = _sales.Select(s => s.Dto).Where(s => s.CashShiftId == shift.Id).ToList();
        var sold = sales.Where(s => !s.IsReturn).ToList();
        var returns = sales.Where(s => s.IsReturn).ToList();
        var report = new ShiftReportDto
        {
            ShiftId = shift.Id, OpenedAt = shift.OpenedAt, ClosedAt = shift.ClosedAt, OpeningFloat = shift.OpeningFloat,
            SalesCount = sold.Count, SalesCash = sold.Sum(s => s.PaidCash), SalesCard = sold.Sum(s => s.PaidCard),
            ReturnsCount = returns.Count, ReturnsCash = returns.Sum(s => s.PaidCash), ReturnsCard = returns.Sum(s => s.PaidCard),
            DrawerIn = shift.DrawerIn, DrawerOut = shift.DrawerOut,
        };
        return report with
        {
            ExpectedCash = ShiftMath.ExpectedCash(report.OpeningFloat, report.SalesCash, report.ReturnsCash, report.DrawerIn, report.DrawerOut),
        };
    }

    public IResult CloseShift(Guid id, CloseShiftBody body)
    {
        lock (_gate)
        {
            if (OpenShiftById(id, out var error) is not { } shift) return error!;
            shift.ClosedAt = DateTime.UtcNow;
            var expected = Report(shift).ExpectedCash;
            return Results.Ok(new CloseShiftResultDto
            {
                Id = shift.Id, ClosedAt = shift.ClosedAt.Value, ExpectedCash = expected, ActualCash = body.ActualCash,
                Difference = ShiftMath.CashDifference(body.ActualCash, expected),
            });
        }
    }
}

using prinevex.Pos.Core.Data;
using prinevex.Pos.Core.Logic;
using prinevex.Pos.Core.Models;
using prinevex.Shared.Pos.V1;
using static prinevex.Tests.TestData;

namespace prinevex.Tests;

public class StoreTests : IDisposable
{
    readonly PosStore _store = PosStore.InMemory();

    public StoreTests() => _store.ApplySync(FullSync());

    public void Dispose()
    {
        _store.Dispose();
        PosTime.SetZone(null, null);
    }

    static PosSyncResponse Delta(params ProductSyncDto[] products) => new()
    {
        ServerTime = T0.AddHours(1), Products = products, Prices = [], Stocks = [], Counterparties = [], DeletedProductIds = [],
    };

    [Fact]
    public void Catalog_AfterSync()
    {
        var milk = _store.FindByBarcode(" 4870-0000-00011 ")!;
        Assert.Equal((Milk, 500m, PosPackaging.Piece, "шт", Dairy), (milk.Id, milk.Price, milk.Packaging, milk.UnitShort, milk.ProductGroupId));
        Assert.True(_store.GetProduct(Apples)!.IsWeighed);
        Assert.Equal(0m, _store.GetProduct(NoPrice)!.Price);
        Assert.Null(_store.FindByBarcode("4870000000099"));
        Assert.Equal(new[] { "Яблоки", "Молоко 1л" }, _store.GetFavorites().Select(p => p.Name));
        Assert.Equal(10m, _store.GetStock(Milk));
        Assert.Null(_store.GetStock(NoPrice));
        Assert.Equal(1, _store.NegativeCount());
        Assert.Equal(new NegativeStockRow("Яблоки", "166", -2.5m), Assert.Single(_store.NegativeStocks()));
        Assert.Equal("777001", _store.FindCard("777001")!.CardNumber);
        Assert.Equal("777001", _store.FindCard("+7 701 555 1234")!.CardNumber);
        Assert.Null(_store.FindCard("1234"));
        Assert.Equal(2, _store.GetPromotions().Count);
        Assert.Equal(T0, _store.LastSync());
        Assert.Equal(3, _store.ProductCount());
        Assert.Equal(TimeSpan.FromHours(5), PosTime.Offset);

        _store.SaveCard(Card(3, 2, number: "888002"));
        Assert.Equal(3, _store.FindCard("888002")!.ProgramType);
        _store.SetKv("device.orgId", "x");
        _store.ResetCatalog();
        Assert.Equal((0, null, 0, null), (_store.ProductCount(), _store.FindCard("777001"), _store.GetPromotions().Count, _store.LastSync()));
        Assert.Equal("x", _store.GetKv("device.orgId"));
    }

    [Fact]
    public void Search_RanksExactThenPrefixThenWordThenSubstring()
    {
        _store.ApplySync(Delta(
            Product(Guid.NewGuid(), "Полумолоко", "1"), Product(Guid.NewGuid(), "Шоколад с молоком", "2"),
            Product(Guid.NewGuid(), "Сгущёнка молоко цельное", "3"), Product(Guid.NewGuid(), "Молоко", "4"),
            Product(Guid.NewGuid(), "Молоко старое", "5", archived: true)));
        Assert.Equal(new[] { "Молоко", "Молоко 1л", "Молоко козье", "Сгущёнка молоко цельное", "Шоколад с молоком", "Полумолоко" },
            _store.SearchByName(" МОЛОКО").Select(p => p.Name));
        Assert.Empty(_store.SearchByName("  "));
        Assert.Equal(2, _store.SearchByName("молоко", limit: 2).Count);
    }

    [Fact]
    public void Sync_DeltaKeepsPricesAndStocks_DeletionsArchive()
    {
        var other = Product(Guid.NewGuid(), "Молоко 2 в 1", "4870000000011");
        _store.ApplySync(Delta(Product(Milk, "Молоко 1 л", "4870000000035", group: Dairy), other) with
        {
            Prices = [Price(Apples, 900, at: T0), Price(Apples, 1100, at: T0.AddMinutes(5))],
            Stocks = [Stock(Milk, 0), Stock(NoPrice, 3)],
            DeletedProductIds = [NoPrice],
        });
        var milk = _store.FindByBarcode("4870000000035")!;
        Assert.Equal(("Молоко 1 л", 500m), (milk.Name, milk.Price));
        Assert.Equal(other.Id, Assert.Single(_store.FindAllByBarcode("4870000000011")).Id);
        Assert.Equal(1100m, _store.GetProduct(Apples)!.Price);
        Assert.Null(_store.GetStock(Milk));
        Assert.Equal(-2.5m, _store.GetStock(Apples));
        Assert.Null(_store.FindByBarcode("4870000000028"));
        Assert.True(_store.GetProduct(NoPrice)!.IsArchived);
        Assert.Equal(T0.AddHours(1), _store.LastSync());

        _store.ApplySync(Delta() with { Stocks = [Stock(Milk, 0)], StocksFullSnapshot = true });
        Assert.Equal(0m, _store.GetStock(Milk));
        Assert.Null(_store.GetStock(Apples));
    }

    [Fact]
    public void TimeZone_PointOfTheDeviceWinsOverTheOrganisation()
    {
        _store.ApplySync(Delta() with
        {
            TimeZone = new PosTimeZoneDto { Id = "Asia/Tokyo", UtcOffsetMinutes = 540 },
            RetailPointTimeZones = new Dictionary<Guid, PosTimeZoneDto> { [Point] = new() { Id = "Asia/Kolkata", UtcOffsetMinutes = 330 } },
        });
        Assert.Equal("Asia/Tokyo", PosTime.ZoneId);
        _store.SetKv("device.retailPointId", Point.ToString());
        _store.ApplyTimeZone();
        Assert.Equal("Asia/Kolkata", PosTime.ZoneId);
    }

    static PosSaleDto Sale(Guid shift, DateTime at) => new()
    {
        ClientSaleId = Guid.NewGuid(), OccurredAt = at, CashShiftId = shift, Payment = 0, PaidCash = 500,
        Lines = [new PosSaleLineDto { ProductId = Milk, Quantity = 1, UnitPrice = 500 }],
    };

    [Fact]
    public void SaleQueue_IdempotentPendingSentFailedAndShift()
    {
        var shift = Guid.NewGuid();
        var first = Sale(shift, T0);
        _store.EnqueueSale(first);
        _store.EnqueueSale(first with { PaidCash = 1 });
        Thread.Sleep(2);
        var second = Sale(shift, T0.AddMinutes(1));
        _store.EnqueueSale(second);
        _store.EnqueueSale(Sale(Guid.NewGuid(), T0));
        Assert.Equal(3, _store.PendingCount());
        Assert.Equal(500m, _store.PendingSales()[0].PaidCash);
        Assert.Equal(first.ClientSaleId, _store.PendingSales()[0].ClientSaleId);
        Assert.Equal(first.Lines[0], _store.PendingSales()[0].Lines[0]);

        var (count, last) = _store.ShiftSales(shift);
        Assert.Equal((2, second.ClientSaleId), (count, last!.ClientSaleId));
        Assert.Equal((0, null), _store.ShiftSales(Guid.NewGuid()));

        _store.MarkSent(first.ClientSaleId);
        _store.MarkFailed(second.ClientSaleId, "Неизвестный товар");
        Assert.Equal((1, 1), (_store.PendingCount(), _store.FailedCount()));
        Assert.Equal(2, _store.ShiftSales(shift).Count);
    }
}

/*
 * Keeps the point-of-sale terminal's local SQLite data: the product catalog with barcodes, stock
 * quantities, loyalty cards, a key-value table for settings and sync state, and a queue of sales
 * waiting to be delivered. The constructor opens one connection, creates or migrates the schema,
 * then applies the stored time zone. ApplySync writes a server delta in one transaction, saves
 * promotions, time zones and the sync mark to kv after the commit, and re-applies the zone.
 * Product queries build results through Map. Queued sales move from status 0 (pending) to 1 (sent)
 * or 2 (failed), and decimals are stored as invariant-culture text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using prinevex.Pos.Core.Logic;
using prinevex.Pos.Core.Models;
using prinevex.Shared.Pos.V1;
using Microsoft.Data.Sqlite;

namespace prinevex.Pos.Core.Data;

/// <summary>Локальная SQLite-база кассового ПО: справочники, остатки, очередь продаж.</summary>
public sealed class PosStore : IDisposable
{
    /// <summary>
    /// Shared serializer options with Web defaults, which write camelCase property names.
    /// ShiftSales depends on this when it searches stored JSON for "cashShiftId".
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions J = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// A single connection stays open for the object's lifetime, and every command in the class
    /// runs on it. Dispose closes it.
    /// </summary>
    private readonly SqliteConnection _cn;

    public PosStore(string dbPath)
    {
        // Cache=Shared makes SQLite's shared cache apply to this database.
        _cn = new SqliteConnection($"Data Source={dbPath};Cache=Shared");
        _cn.Open();
        // Runs before the schema is created: WAL journaling, NORMAL sync and in-memory temp
        // storage.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY;");
        // The schema must exist before ApplyTimeZone reads the kv table.
        InitSchema();
        ApplyTimeZone();   // часовой пояс из сохранённых данных до первой продажи
    }

    /// <summary>Пустая БД в памяти — для юнит-тестов.</summary>
    public static PosStore InMemory() => new(":memory:");

    /// <summary>
    /// Prices, VAT and quantities are TEXT columns holding invariant-culture decimals. barcodes has
    /// no unique key, so one code can map to several products. Its two indexes serve lookup by code
    /// and the per-product delete in ApplySync.
    /// </summary>
    private void InitSchema()
    {
        Exec(@"
            CREATE TABLE IF NOT EXISTS products(
                Id TEXT PRIMARY KEY, Name TEXT NOT NULL, NameLower TEXT NOT NULL DEFAULT '', Article TEXT, UnitCode TEXT NOT NULL,
                Packaging INTEGER NOT NULL, VatPercent TEXT NOT NULL, VatEnabled INTEGER NOT NULL,
                Price TEXT NOT NULL DEFAULT '0', IsArchived INTEGER NOT NULL DEFAULT 0, UpdatedAt TEXT,
                IsFavorite INTEGER NOT NULL DEFAULT 0, FavoriteOrder INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS barcodes(Code TEXT NOT NULL, ProductId TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_barcodes_code ON barcodes(Code);
            CREATE INDEX IF NOT EXISTS ix_barcodes_productid ON barcodes(ProductId);
            CREATE INDEX IF NOT EXISTS ix_products_namelower ON products(NameLower);
            CREATE TABLE IF NOT EXISTS sale_queue(
                ClientSaleId TEXT PRIMARY KEY, Json TEXT NOT NULL, Status INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL, Error TEXT);
            CREATE TABLE IF NOT EXISTS kv(Key TEXT PRIMARY KEY, Value TEXT);
            CREATE TABLE IF NOT EXISTS stock(ProductId TEXT PRIMARY KEY, Quantity TEXT NOT NULL, AsOf TEXT);");

        // Миграция БД, созданных до появления столбца избранного (CREATE IF NOT EXISTS его не добавляет).
        TryExec("ALTER TABLE products ADD COLUMN IsFavorite INTEGER NOT NULL DEFAULT 0");
        // TryExec swallows the error raised when a column already exists, so these ALTERs can run
        // on every start.
        TryExec("ALTER TABLE products ADD COLUMN FavoriteOrder INTEGER NOT NULL DEFAULT 0");
        // Rows already present get 'шт' as their short unit name.
        TryExec("ALTER TABLE products ADD COLUMN UnitShort TEXT NOT NULL DEFAULT 'шт'");
        // Группа (направление) товара для разделов быстрой кнопки: ProductGroupId.
        // Если столбца не было — БД добавили товары из прежних синков без информации о группе; принудительно пересинкаем каталог.
        if (TryExec("ALTER TABLE products ADD COLUMN ProductGroupId TEXT"))
            Exec("DELETE FROM kv WHERE Key='last_sync'");

        // Loyalty cards are indexed by number for FindCard. The phone-digit lookup has no index.
        Exec(@"CREATE TABLE IF NOT EXISTS loyalty_cards(Id TEXT PRIMARY KEY, CardNumber TEXT NOT NULL, PhoneDigits TEXT, Json TEXT NOT NULL);
               CREATE INDEX IF NOT EXISTS ix_loyalty_cards_number ON loyalty_cards(CardNumber);");
    }

    /// <summary>Выполняет DDL-изменение миграции; возвращает false, если объект уже существует.</summary>
    private bool TryExec(string sql) { try { Exec(sql); return true; } catch { return false; } }

    /// <summary>Применяет результат дельта-синхронизации: upsert товаров/цен/остатков, учёт удалений.</summary>
    public void ApplySync(PosSyncResponse sync)
    {
        // Системная цена каждого товара из пачки дельта-синка (коллекция может прийти пустой).
        var systemPrices = sync.Prices.Where(p => p.IsSystem)
            .GroupBy(p => p.ProductId);
        // For each product, takes the system price with the latest UpdatedAt, and non-system
        // prices are ignored. Example: system prices 100 and 120, where 120 is newer, give 120. A
        // product with no system price in the batch gets no entry.
        var systemByProduct = systemPrices.ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.UpdatedAt).First().Amount);

        // Products, barcodes, prices, archive flags, stock and cards are written atomically. The
        // kv writes after the commit are separate statements.
        using var tx = _cn.BeginTransaction();
        using var pc = _cn.CreateCommand();
        pc.Transaction = tx;
        // On update, Price changes only when this batch carries a system price, so a stored price
        // survives a product-only delta. A newly inserted product with no price gets $pr, which is
        // "0".
        pc.CommandText = @"INSERT INTO products(Id,Name,NameLower,Article,UnitCode,UnitShort,Packaging,VatPercent,VatEnabled,Price,IsArchived,UpdatedAt,IsFavorite,FavoriteOrder,ProductGroupId)
            VALUES($id,$n,$nl,$a,$u,$us,$pk,$vp,$ve,$pr,$ar,$up,$fav,$favo,$grp)
            ON CONFLICT(Id) DO UPDATE SET Name=$n,NameLower=$nl,Article=$a,UnitCode=$u,UnitShort=$us,Packaging=$pk,VatPercent=$vp,VatEnabled=$ve,
                Price=CASE WHEN $hasPrice=1 THEN $pr ELSE products.Price END, IsArchived=$ar, UpdatedAt=$up, IsFavorite=$fav, FavoriteOrder=$favo, ProductGroupId=$grp;";
        // Parameters are created once and prepared. The loop below only reassigns their values.
        var pp = AddParams(pc, "$id", "$n", "$nl", "$a", "$u", "$us", "$pk", "$vp", "$ve", "$pr", "$hasPrice", "$ar", "$up", "$fav", "$favo", "$grp");
        pc.Prepare();

        // Barcodes are replaced per product: delete all of its codes, then insert the ones from
        // the batch.
        using var bc = _cn.CreateCommand(); bc.Transaction = tx;
        bc.CommandText = "DELETE FROM barcodes WHERE ProductId=$id";
        var bp = AddParams(bc, "$id"); bc.Prepare();
        using var bi = _cn.CreateCommand(); bi.Transaction = tx;
        bi.CommandText = "INSERT INTO barcodes(Code,ProductId) VALUES($c,$id)";
        var bip = AddParams(bi, "$c", "$id"); bi.Prepare();

        foreach (var p in sync.Products)
        {
            // When no system price exists, systemPrice stays 0m and hasPrice is false.
            var hasPrice = systemByProduct.TryGetValue(p.Id, out var systemPrice);
            var id = p.Id.ToString();
            // NameLower holds the invariant-lowercased name that SearchByName compares against.
            // SQLite's built-in LIKE folds case only for ASCII, so Cyrillic names need this
            // column.
            pp["$id"].Value = id; pp["$n"].Value = p.Name; pp["$nl"].Value = p.Name.ToLowerInvariant();
            pp["$a"].Value = (object?)p.Article ?? DBNull.Value;
            // A blank short unit name falls back to "шт", the same default ReadUnitShort uses.
            pp["$u"].Value = p.UnitCode; pp["$us"].Value = string.IsNullOrWhiteSpace(p.UnitShort) ? "шт" : p.UnitShort; pp["$pk"].Value = p.Packaging;
            pp["$vp"].Value = p.VatPercent.ToString(CultureInfo.InvariantCulture);
            pp["$ve"].Value = p.VatEnabled ? 1 : 0;
            // Always bound, but on conflict the CASE ignores it unless $hasPrice is 1.
            pp["$pr"].Value = systemPrice.ToString(CultureInfo.InvariantCulture);
            pp["$hasPrice"].Value = hasPrice ? 1 : 0;
            pp["$ar"].Value = p.IsArchived ? 1 : 0;
            // The round-trip "O" format keeps the full precision and offset or kind.
            pp["$up"].Value = p.UpdatedAt.ToString("O");
            pp["$fav"].Value = p.IsFavorite ? 1 : 0;
            pp["$favo"].Value = p.FavoriteOrder;
            // A product without a group stores NULL, which ReadGroup maps back to null.
            pp["$grp"].Value = (object?)p.ProductGroupId?.ToString() ?? DBNull.Value;
            pc.ExecuteNonQuery();

            // Runs even when the batch lists no barcodes, so such a product ends up with none.
            bp["$id"].Value = id; bc.ExecuteNonQuery();
            foreach (var b in p.Barcodes)
            {
                // Codes are normalized the same way as lookups, so "460-123" stored and "460123"
                // scanned match.
                bip["$c"].Value = OnlyDigitsOrRaw(b);
                bip["$id"].Value = id; bi.ExecuteNonQuery();
            }
        }

        // Системная цена товара изменилась, но сам товар не приехал в пачке — обновляем только цену.
        var upsertedIds = new HashSet<Guid>(sync.Products.Select(p => p.Id));
        // Applies system prices for products that are not in this batch. If the product has no
        // local row, the UPDATE affects zero rows.
        foreach (var (productId, amount) in systemByProduct)
        {
            // Products already upserted above got their price in the upsert.
            if (upsertedIds.Contains(productId)) continue;
            using var upd = _cn.CreateCommand(); upd.Transaction = tx;
            upd.CommandText = "UPDATE products SET Price=$pr WHERE Id=$id";
            Bind(upd, "$pr", amount.ToString(CultureInfo.InvariantCulture));
            Bind(upd, "$id", productId.ToString());
            upd.ExecuteNonQuery();
        }

        // Deletion is soft: rows and barcodes stay. Lookups filter on IsArchived=0, but GetProduct
        // still returns archived products.
        foreach (var id in sync.DeletedProductIds)
        {
            using var d = _cn.CreateCommand(); d.Transaction = tx;
            d.CommandText = "UPDATE products SET IsArchived=1 WHERE Id=$id";
            Bind(d, "$id", id.ToString()); d.ExecuteNonQuery();
        }

        // Полный снимок остатка: сначала чистим локальную таблицу, потом upsert'им приехавшие строки.
        if (sync.StocksFullSnapshot)
        {
            // After a full snapshot, products missing from it have no stock row, so GetStock
            // returns null for them.
            using var del = _cn.CreateCommand(); del.Transaction = tx;
            del.CommandText = "DELETE FROM stock"; del.ExecuteNonQuery();
        }

        // Without this guard, an empty Stocks list would only prepare commands that are never
        // used.
        if (sync.Stocks.Count > 0)
        {
            using var sc = _cn.CreateCommand(); sc.Transaction = tx;
            sc.CommandText = "INSERT INTO stock(ProductId,Quantity,AsOf) VALUES($id,$q,$ao) ON CONFLICT(ProductId) DO UPDATE SET Quantity=$q, AsOf=$ao";
            var sp = AddParams(sc, "$id", "$q", "$ao"); sc.Prepare();
            // Дельта: позиция стала нулевой — запись удаляем.
            using var sd = _cn.CreateCommand(); sd.Transaction = tx;
            sd.CommandText = "DELETE FROM stock WHERE ProductId=$id";
            var dp = AddParams(sd, "$id"); sd.Prepare();
            foreach (var s in sync.Stocks)
            {
                // In a delta, a zero quantity removes the row. In a full snapshot, zero is stored
                // as a row.
                if (!sync.StocksFullSnapshot && s.Quantity == 0m)
                {
                    dp["$id"].Value = s.ProductId.ToString();
                    sd.ExecuteNonQuery();
                    continue;
                }
                sp["$id"].Value = s.ProductId.ToString();
                sp["$q"].Value = s.Quantity.ToString(CultureInfo.InvariantCulture);
                sp["$ao"].Value = s.AsOf.ToString("O");
                sc.ExecuteNonQuery();
            }
        }

        // Cards are upserted by Id. PhoneDigits holds the normalized phone tail for lookup, and
        // the whole DTO is kept as JSON.
        if (sync.LoyaltyCards is { Count: > 0 })
        {
            using var lc = _cn.CreateCommand(); lc.Transaction = tx;
            lc.CommandText = @"INSERT INTO loyalty_cards(Id,CardNumber,PhoneDigits,Json) VALUES($id,$n,$ph,$j)
                                 ON CONFLICT(Id) DO UPDATE SET CardNumber=$n, PhoneDigits=$ph, Json=$j";
            var lp = AddParams(lc, "$id", "$n", "$ph", "$j"); lc.Prepare();
            foreach (var c in sync.LoyaltyCards)
            {
                lp["$id"].Value = c.Id.ToString();
                lp["$n"].Value = c.CardNumber.Trim();
                lp["$ph"].Value = (object?)PhoneTail(c.Phone) ?? DBNull.Value;
                lp["$j"].Value = System.Text.Json.JsonSerializer.Serialize(c, J);
                lc.ExecuteNonQuery();
            }
        }

        // If any step above throws, the transaction is disposed without a commit and none of the
        // batch is kept.
        tx.Commit();

        // A null collection means "not sent", so the previously stored value stays.
        if (sync.Promotions is not null)
            SetKv("promotions", System.Text.Json.JsonSerializer.Serialize(sync.Promotions, J));
        if (sync.TimeZone is not null)
            SetKv("tz.org", System.Text.Json.JsonSerializer.Serialize(sync.TimeZone, J));
        if (sync.RetailPointTimeZones is not null)
            SetKv("tz.points", System.Text.Json.JsonSerializer.Serialize(sync.RetailPointTimeZones, J));
        // Set on every sync. LastSync reads it back, and it is removed to force a full catalog
        // reload.
        SetKv("last_sync", sync.ServerTime.ToString("O"));
        // Time-zone entries may have just changed, so the global zone is recomputed.
        ApplyTimeZone();
    }

    /// <summary>Применяет сохранённый пояс (точки, если задан, иначе организации) к глобальному PosTime.</summary>
    public void ApplyTimeZone(Guid? retailPointId = null)
    {
        // Resolution order: the explicit retailPointId, otherwise device.retailPointId from kv.
        // That point's zone comes from tz.points, and if there is none, the organization zone from
        // tz.org is used.
        try
        {
            PosTimeZoneDto? point = null;
            // An unparsable or missing stored point id leaves rp null, so only the organization
            // zone applies.
            var rp = retailPointId ?? (Guid.TryParse(GetKv("device.retailPointId"), out var r) ? r : (Guid?)null);
            var pointsJson = GetKv("tz.points");

            if (rp is Guid id && !string.IsNullOrEmpty(pointsJson))
            {
                var map = System.Text.Json.JsonSerializer.Deserialize<Dictionary<Guid, PosTimeZoneDto>>(pointsJson, J);
                if (map is not null && map.TryGetValue(id, out var p)) point = p;
            }

            var orgJson = GetKv("tz.org");
            if (point is null && !string.IsNullOrEmpty(orgJson))
                point = System.Text.Json.JsonSerializer.Deserialize<PosTimeZoneDto>(orgJson, J);

            // With neither zone stored, both arguments are null. Any exception, including bad
            // stored JSON, also resets the zone to null, null.
            PosTime.SetZone(point?.Id, point?.UtcOffsetMinutes);
        }
        catch { PosTime.SetZone(null, null); }
    }

    /// <summary>Последние 10 цифр телефона (без кода страны/+7), null — если номеров не набралось.</summary>
    private static string? PhoneTail(string phone)
    {
        // Example: "+7 (912) 345-67-89" gives "79123456789" (11 digits), and the last 10 are
        // "9123456789". Fewer than 10 digits returns null. Card writes and FindCard use this same
        // function, so stored and queried tails compare equal.
        var d = new string((phone ?? "").Where(char.IsDigit).ToArray());
        return d.Length < 10 ? null : d[^10..];
    }

    /// <summary>Акции выгрузки (копия серверных PromotionItem) — для расчёта цен в кассе.</summary>
    public IReadOnlyList<prinevex.Shared.Pricing.PromoRule> GetPromotions()
    {
        // A missing key or unreadable JSON gives an empty list. A stored JSON null gives a new
        // empty list.
        var json = GetKv("promotions");
        if (string.IsNullOrEmpty(json)) return Array.Empty<prinevex.Shared.Pricing.PromoRule>();
        try { return System.Text.Json.JsonSerializer.Deserialize<List<prinevex.Shared.Pricing.PromoRule>>(json, J) ?? new(); }
        catch { return Array.Empty<prinevex.Shared.Pricing.PromoRule>(); }
    }

    /// <summary>Карта лояльности по номеру карты или цифрам телефона.</summary>
    public LoyaltyCardSyncDto? FindCard(string query)
    {
        // An empty or whitespace query returns null without touching the database.
        var q = (query ?? "").Trim();
        if (q.Length == 0) return null;
        using var cmd = _cn.CreateCommand();
        var digits = PhoneTail(q);
        // Matches the exact trimmed card number or the 10-digit phone tail. ORDER BY CardNumber=$n
        // DESC puts a card-number hit ahead of a phone hit. When the query has under 10 digits, $t
        // is NULL and the phone branch is off.
        cmd.CommandText = "SELECT Json FROM loyalty_cards WHERE CardNumber=$n OR ($t IS NOT NULL AND PhoneDigits=$t) ORDER BY CardNumber=$n DESC LIMIT 1";
        Bind(cmd, "$n", q);
        cmd.Parameters.AddWithValue("$t", (object?)digits ?? DBNull.Value);
        var json = cmd.ExecuteScalar() as string;
        // The card is rebuilt from the JSON stored at write time, not from the separate columns.
        return json is null ? null : System.Text.Json.JsonSerializer.Deserialize<LoyaltyCardSyncDto>(json, J);
    }

    /// <summary>Сохраняет карту локально (например, только что созданную на сервере).</summary>
    public void SaveCard(LoyaltyCardSyncDto c)
    {
        // Uses the same upsert as ApplySync but runs as its own statement outside any transaction.
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = @"INSERT INTO loyalty_cards(Id,CardNumber,PhoneDigits,Json) VALUES($id,$n,$ph,$j)
                            ON CONFLICT(Id) DO UPDATE SET CardNumber=$n, PhoneDigits=$ph, Json=$j";
        Bind(cmd, "$id", c.Id.ToString());
        Bind(cmd, "$n", c.CardNumber.Trim());
        cmd.Parameters.AddWithValue("$ph", (object?)PhoneTail(c.Phone) ?? DBNull.Value);
        Bind(cmd, "$j", System.Text.Json.JsonSerializer.Serialize(c, J));
        cmd.ExecuteNonQuery();
    }

    public int ProductCount()
    {
        using var cmd = _cn.CreateCommand();
        // Archived products are not counted.
        cmd.CommandText = "SELECT COUNT(*) FROM products WHERE IsArchived=0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Товар по штрих-коду (основные и доп. штрих-коды упаковок).</summary>
    public PosProduct? FindByBarcode(string code)
    {
        // Normalized with the same rule as stored barcodes.
        var c = OnlyDigitsOrRaw(code);
        using var cmd = _cn.CreateCommand();
        // With no ORDER BY, which product wins is not defined when several share a code.
        // FindAllByBarcode returns all of them.
        cmd.CommandText = @"SELECT p.* FROM products p JOIN barcodes b ON b.ProductId=p.Id
                            WHERE b.Code=$c AND p.IsArchived=0 LIMIT 1";
        Bind(cmd, "$c", c);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>Все товары, у которых этот штрих-код — основной или доп. штрих-код упаковки
    /// (один штрих-код бывает у разных товаров — производитель помечает так «2 в 1», «3 в 1»).</summary>
    public IReadOnlyList<PosProduct> FindAllByBarcode(string code)
    {
        // The same matching as FindByBarcode, but without LIMIT.
        var c = OnlyDigitsOrRaw(code);
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = @"SELECT p.* FROM products p JOIN barcodes b ON b.ProductId=p.Id
                            WHERE b.Code=$c AND p.IsArchived=0";
        Bind(cmd, "$c", c);
        using var r = cmd.ExecuteReader();
        var list = new List<PosProduct>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>Избранные товары для сенсорной сетки.</summary>
    public IReadOnlyList<PosProduct> GetFavorites(int limit = 12)
    {
        using var cmd = _cn.CreateCommand();
        // Sorted by FavoriteOrder, with Name breaking ties. Archived favorites are left out.
        cmd.CommandText = "SELECT * FROM products WHERE IsFavorite=1 AND IsArchived=0 ORDER BY FavoriteOrder, Name LIMIT $l";
        Bind(cmd, "$l", limit.ToString());
        var list = new List<PosProduct>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>Поиск по названию: сначала полное совпадение, потом начало названия, затем целое
    /// слово в названии, затем начало слова, в последнюю очередь подстрока. При равном весе
    /// короткие названия выше.</summary>
    public IReadOnlyList<PosProduct> SearchByName(string term, int limit = 50)
    {
        // An empty or whitespace term returns an empty list without querying.
        term = (term ?? string.Empty).Trim();
        if (term.Length == 0) return Array.Empty<PosProduct>();
        using var cmd = _cn.CreateCommand();
        var lower = term.ToLowerInvariant();
        // $sub keeps only names containing the term, and CASE assigns the rank. Example with
        // "сок": "сок" gives 0, "сок яблочный" gives 1, "яблочный сок натуральный" gives 2,
        // "напиток соковый" gives 3, and "морсок" gives 4. Within a rank, shorter names come
        // first, then alphabetical.
        cmd.CommandText = @"SELECT * FROM products WHERE IsArchived=0 AND NameLower LIKE $sub
                            ORDER BY CASE WHEN NameLower = $eq THEN 0
                                          WHEN NameLower LIKE $pfx THEN 1
                                          WHEN NameLower LIKE $whole OR NameLower LIKE $wholeEnd THEN 2
                                          WHEN NameLower LIKE $word THEN 3 ELSE 4 END,
                                     length(NameLower), NameLower
                            LIMIT $lim";
        Bind(cmd, "$eq", lower);
        Bind(cmd, "$pfx", lower + "%");
        Bind(cmd, "$word", "% " + lower + "%");                // начало слова внутри названия
        Bind(cmd, "$whole", "% " + lower + " %");              // целое слово в середине
        // A word at the very end counts as whole, because no "%" follows it.
        Bind(cmd, "$wholeEnd", "% " + lower);                  // слово в конце без % справа → тоже целое
        Bind(cmd, "$sub", "%" + lower + "%");
        // Limit defaults to 50 rows.
        Bind(cmd, "$lim", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<PosProduct>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>Товар по идентификатору (в том числе архивный).</summary>
    public PosProduct? GetProduct(Guid id)
    {
        // No archive filter, so this can return a product that FindByBarcode and the search skip.
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM products WHERE Id=$id";
        Bind(cmd, "$id", id.ToString());
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    public decimal? GetStock(Guid productId)
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT Quantity FROM stock WHERE ProductId=$id";
        Bind(cmd, "$id", productId.ToString());
        var s = cmd.ExecuteScalar() as string;
        // Returns null when there is no stock row or the stored text does not parse, so null means
        // "unknown", not zero.
        return s is not null && decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var q) ? q : null;
    }

    /// <summary>Число отрицательных остатков активного ассортимента.</summary>
    public int NegativeCount()
    {
        using var cmd = _cn.CreateCommand();
        // Quantity is TEXT, so it is cast to REAL for the sign test.
        cmd.CommandText = "SELECT COUNT(*) FROM stock s JOIN products p ON p.Id=s.ProductId WHERE p.IsArchived=0 AND CAST(s.Quantity AS REAL) < 0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public IReadOnlyList<NegativeStockRow> NegativeStocks(int limit = 100)
    {
        using var cmd = _cn.CreateCommand();
        // Most negative first. The cast is used only for filtering and sorting.
        cmd.CommandText = @"SELECT p.Name, p.UnitCode, s.Quantity FROM stock s JOIN products p ON p.Id=s.ProductId
                            WHERE p.IsArchived=0 AND CAST(s.Quantity AS REAL) < 0
                            ORDER BY CAST(s.Quantity AS REAL) LIMIT $l";
        Bind(cmd, "$l", limit);
        var list = new List<NegativeStockRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Parses the stored text as decimal for the returned value, rather than using the REAL
            // cast.
            var qty = decimal.Parse(r.GetString(2), CultureInfo.InvariantCulture);
            list.Add(new NegativeStockRow(r.GetString(0), r.GetString(1), qty));
        }
        return list;
    }

    /// <summary>Кладёт продажу в очередь доставки. Идемпотентно по ClientSaleId.</summary>
    public void EnqueueSale(PosSaleDto sale)
    {
        using var cmd = _cn.CreateCommand();
        // DO NOTHING makes a second enqueue of the same ClientSaleId keep the first JSON and its
        // current status.
        cmd.CommandText = @"INSERT INTO sale_queue(ClientSaleId,Json,Status,CreatedAt) VALUES($id,$j,0,$t)
                            ON CONFLICT(ClientSaleId) DO NOTHING";
        Bind(cmd, "$id", sale.ClientSaleId.ToString());
        Bind(cmd, "$j", System.Text.Json.JsonSerializer.Serialize(sale, J));
        // UTC "O" strings share one format, so sorting by CreatedAt as text follows time order.
        Bind(cmd, "$t", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<PosSaleDto> PendingSales(int limit = 200)
    {
        using var cmd = _cn.CreateCommand();
        // Only pending rows, oldest first. Reading does not change status, so the caller must call
        // MarkSent or MarkFailed, or the rows return on the next call.
        cmd.CommandText = "SELECT Json FROM sale_queue WHERE Status=0 ORDER BY CreatedAt LIMIT $lim";
        Bind(cmd, "$lim", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<PosSaleDto>();
        while (r.Read())
            list.Add(System.Text.Json.JsonSerializer.Deserialize<PosSaleDto>(r.GetString(0), J)!);
        return list;
    }

    /// <summary>Чеки смены локально: (всего по смене, последний чек) либо (0,null).</summary>
    public (int Count, PosSaleDto? Last) ShiftSales(Guid shiftId)
    {
        // Finds sales by substring in the stored JSON. This relies on J writing camelCase names
        // and Guid in the same hyphenated lowercase form as Guid.ToString(). Sales of every status
        // are counted.
        var pattern = $"%\"cashShiftId\":\"{shiftId}\"%";
        using var pre = _cn.CreateCommand();
        pre.CommandText = "SELECT COUNT(*) FROM sale_queue WHERE Json LIKE $p";
        Bind(pre, "$p", pattern);
        var total = Convert.ToInt32(pre.ExecuteScalar());
        // When nothing matches, the second query is skipped.
        if (total == 0) return (0, null);

        using var cmd = _cn.CreateCommand();
        // Of the matching sales, the latest by CreatedAt is the last receipt.
        cmd.CommandText = "SELECT Json FROM sale_queue WHERE Json LIKE $p ORDER BY CreatedAt DESC LIMIT 1";
        Bind(cmd, "$p", pattern);
        var json = cmd.ExecuteScalar() as string;
        return (total, json is null ? null : System.Text.Json.JsonSerializer.Deserialize<PosSaleDto>(json, J));
    }

    /// <summary>Продажи, отклонённые сервером на доставке (Status=2) — чтобы кассир их увидел.</summary>
    public int FailedCount()
    {
        using var cmd = _cn.CreateCommand();
        // Status 2 is set only by MarkFailed.
        cmd.CommandText = "SELECT COUNT(*) FROM sale_queue WHERE Status=2";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Очищает каталог товаров, остатки, карты лояльности и акции (очередь продаж не трогает).</summary>
    public void ResetCatalog()
    {
        // The sale queue and other kv keys, such as time zones and the device point, are kept.
        // Removing last_sync makes LastSync return null.
        Exec(@"DELETE FROM barcodes; DELETE FROM stock; DELETE FROM products; DELETE FROM loyalty_cards;
               DELETE FROM kv WHERE Key IN ('last_sync','promotions');");
    }

    /// <summary>Сколько продаж ждут отправки.</summary>
    public int PendingCount()
    {
        using var cmd = _cn.CreateCommand();
        // Counts the same rows PendingSales reads, but without a limit.
        cmd.CommandText = "SELECT COUNT(*) FROM sale_queue WHERE Status=0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void MarkSent(Guid clientSaleId)
    {
        using var cmd = _cn.CreateCommand();
        // An unknown id updates nothing and raises no error.
        cmd.CommandText = "UPDATE sale_queue SET Status=1 WHERE ClientSaleId=$id";
        Bind(cmd, "$id", clientSaleId.ToString());
        cmd.ExecuteNonQuery();
    }

    public void MarkFailed(Guid clientSaleId, string error)
    {
        using var cmd = _cn.CreateCommand();
        // A failed sale leaves the pending set, so PendingSales no longer returns it. FailedCount
        // reports it together with the stored error text.
        cmd.CommandText = "UPDATE sale_queue SET Status=2, Error=$e WHERE ClientSaleId=$id";
        Bind(cmd, "$id", clientSaleId.ToString()); Bind(cmd, "$e", error);
        cmd.ExecuteNonQuery();
    }

    // ---------- kv ----------
    public string? GetKv(string key)
    {
        // Returns null when the key is absent.
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM kv WHERE Key=$k";
        Bind(cmd, "$k", key);
        return cmd.ExecuteScalar() as string;
    }

    public void SetKv(string key, string value)
    {
        using var cmd = _cn.CreateCommand();
        // Upsert: the key is inserted the first time and its value replaced after that.
        cmd.CommandText = "INSERT INTO kv(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=$v";
        Bind(cmd, "$k", key); Bind(cmd, "$v", value);
        cmd.ExecuteNonQuery();
    }

    public DateTime? LastSync()
    {
        var s = GetKv("last_sync");
        // RoundtripKind keeps the DateTime kind encoded by the "O" string. A missing or unparsable
        // value gives null.
        return DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var d) ? d : null;
    }

    /// <summary>Краткое наименование единицы. У миграционных/тестовых БД без колонки — «шт».</summary>
    private static string ReadUnitShort(SqliteDataReader r)
    {
        // Scans column names so that readers whose SELECT lacks UnitShort still map. A NULL or
        // missing value gives "шт".
        for (var i = 0; i < r.FieldCount; i++)
            if (string.Equals(r.GetName(i), "UnitShort", StringComparison.OrdinalIgnoreCase))
                return r.IsDBNull(i) ? "шт" : r.GetString(i);
        return "шт";
    }

    /// <summary>Группа (направление) товара.</summary>
    private static Guid? ReadGroup(SqliteDataReader r)
    {
        try
        {
            // GetOrdinal throws IndexOutOfRangeException when the column is not in the row. That
            // case and an unparsable value both give null.
            var i = r.GetOrdinal("ProductGroupId");
            return !r.IsDBNull(i) && Guid.TryParse(r.GetString(i), out var g) ? g : null;
        }
        catch (IndexOutOfRangeException) { return null; } // в выборке нет колонки
    }

    private static PosProduct Map(SqliteDataReader r)
    {
        // Columns are looked up by name, so SELECT * and p.* both work. Barcodes is always left
        // empty here, and Price and VatPercent are parsed back from invariant text.
        return new PosProduct
        {
            Id = Guid.Parse(r.GetString(r.GetOrdinal("Id"))),
            Name = r.GetString(r.GetOrdinal("Name")),
            Article = r.IsDBNull(r.GetOrdinal("Article")) ? null : r.GetString(r.GetOrdinal("Article")),
            UnitCode = r.GetString(r.GetOrdinal("UnitCode")),
            UnitShort = ReadUnitShort(r),
            Packaging = (PosPackaging)r.GetInt32(r.GetOrdinal("Packaging")),
            VatPercent = decimal.Parse(r.GetString(r.GetOrdinal("VatPercent")), CultureInfo.InvariantCulture),
            VatEnabled = r.GetInt32(r.GetOrdinal("VatEnabled")) == 1,
            Price = decimal.Parse(r.GetString(r.GetOrdinal("Price")), CultureInfo.InvariantCulture),
            IsArchived = r.GetInt32(r.GetOrdinal("IsArchived")) == 1,
            ProductGroupId = ReadGroup(r),
            Barcodes = Array.Empty<string>()
        };
    }

    private static string OnlyDigitsOrRaw(string s)
    {
        // Keeps only the digits: "46 0012-345" gives "460012345", and "A12" gives "12". Input with
        // no digits, like "ABC", is returned unchanged, and null becomes an empty string.
        var digits = new string((s ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length > 0 ? digits : s ?? string.Empty;
    }

    private void Exec(string sql)
    {
        using var cmd = _cn.CreateCommand();
        // CommandText may hold several statements separated by semicolons, as InitSchema and
        // ResetCatalog use.
        cmd.CommandText = sql; cmd.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand cmd, string name, object value)
    {
        // Adds a new parameter each time, so each name should be bound only once per command.
        var p = cmd.CreateParameter(); p.ParameterName = name; p.Value = value; cmd.Parameters.Add(p);
    }

    /// <summary>Создаёт параметры подготовленного запроса.</summary>
    private static Dictionary<string, SqliteParameter> AddParams(SqliteCommand cmd, params string[] names)
    {
        // Returns the parameters by name so that loops can reassign values on one prepared
        // command.
        var d = new Dictionary<string, SqliteParameter>(names.Length);
        foreach (var n in names)
        {
            var p = cmd.CreateParameter(); p.ParameterName = n; cmd.Parameters.Add(p);
            d[n] = p;
        }
        return d;
    }

    /// <summary>
    /// Closes the one shared connection. Nothing in the class can be used after this.
    /// </summary>
    public void Dispose() => _cn.Dispose();
}

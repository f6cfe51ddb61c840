/*
 * Tests for the record methods of the MySQL provider, each on a database filled by Shop.Open. They
 * cover the application log (truncation, order, filters and its report), the cash book
 * insert-or-update and the reservation of sale numbers. They also cover how sales move goods out
 * of and back into the store and when a lack of stock stops them, and reading sales, stock takings
 * and companies back with joined names.
 */
using System;
using System.Linq;
using AlraTix.Data;
using AlraTix.Data.Model;
using Xunit;

public class RecordsTests
{
    [Fact]
    public void ApplicationLogKeepsEntriesNewestFirst()
    {
        var provider = Shop.Open();
        var start = new DateTime(2026, 12, 1, 10, 0, 0);
        // This 300-character message comes back cut to 250 characters.
        provider.AddApplicationLogEntry(new string('x', 300), 1, start);
        provider.AddApplicationLogEntry("second", 2, start.AddMinutes(1));
        provider.AddApplicationLogEntry("third", 1, start.AddMinutes(2));

        var all = provider.GetLastApplicationLogEntries<LogEntry>(null, null);
        Assert.Equal(new[] { "third", "second", new string('x', 250) }, all.Select(e => e.Message));
        Assert.Equal(start.AddMinutes(2), all[0].TimeStamp);
        // The first argument filters by user id, so user 1 sees the third and the long first
        // entry; the second argument caps the count, keeping the newest.
        Assert.Equal(new[] { "third", "xxxxx" }, provider.GetLastApplicationLogEntries<LogEntry>(1, null).Select(e => e.Message.Substring(0, Math.Min(5, e.Message.Length))));
        Assert.Equal(new[] { "third", "second" }, provider.GetLastApplicationLogEntries<LogEntry>(null, 2).Select(e => e.Message));
        Assert.Equal(new[] { 2 }, provider.GetLastApplicationLogEntries<LogEntry>(2, 1).Select(e => e.UserId));

        var report = provider.ReportAppLogEntries(new DataQueryResult()).Result;
        // The report replaces the user id with the operator's name from users.
        Assert.Equal(new[] { "AppLogMessage", "OperatorName", "AppLogTimeStamp" }, report.Columns);
        var row = report.Single(r => (string)r["AppLogMessage"] == "second");
        Assert.Equal("Bob", row["OperatorName"]);
        Assert.Equal(start.AddMinutes(1), row["AppLogTimeStamp"]);
    }

    [Fact]
    public void CashBookEntryIsInsertedThenUpdated()
    {
        var provider = Shop.Open();
        var entry = new CashBookEntry { Id = 7, Number = 99, Date = new DateTime(2026, 12, 2), Description = "float", Amount = 50 };
        // True means a new row was inserted; saving the same Id again updates that row and returns
        // false.
        Assert.True(provider.AddUpdateCashBookEntry(entry));
        entry.Amount = 75;
        Assert.False(provider.AddUpdateCashBookEntry(entry));
        // One row remains, keeping the caller's Id 7 and the new amount.
        Assert.Equal("1 7 75 float", string.Join(" ", provider.ExecuteDatatable("SELECT count(*), max(ID), max(Amount), max(Description) FROM cashbook").Rows[0].ItemArray));
    }

    [Fact]
    public void SaleNumbersAreReservedUntilFreed()
    {
        var provider = Shop.Open();
        // With no operations the first number is 1; afterwards it follows the highest Acct, here
        // 41.
        Assert.Equal(1, provider.CreateNewSaleId());
        provider.ExecuteNonQuery("INSERT INTO operations SET OperType = 2, Acct = 41");
        Assert.Equal(42, provider.CreateNewSaleId());
        // A number handed out stays reserved, so the next call skips 42 even though no operation
        // uses it yet.
        Assert.Equal(43, provider.CreateNewSaleId());
        provider.DeleteSaleId(42);
        // Freeing 42 makes it the next number again, although 43 is still reserved.
        Assert.Equal(42, provider.CreateNewSaleId());
    }

    [Fact]
    public void SalesTakeGoodsFromTheStore()
    {
        var provider = Shop.Open();
        var sale = Shop.NewSale(1);
        // Saving the sale takes each detail's quantity out of Shop's stock: 10 - 3 and 10 - 4.
        provider.AddUpdateSale(sale, new object[] { new SaleDetail { GoodsId = 1, Quantity = 3, Price = 2.5 }, new SaleDetail { GoodsId = 2, Quantity = 4, Price = 1 } }, false);
        Assert.Equal(7, Shop.Stock(provider, 1));
        Assert.Equal(6, Shop.Stock(provider, 2));

        var details = provider.GetSaleDetailsById<SaleDetail>(1).ToList();
        Assert.Equal(new[] { "Apple", "Pear" }, details.Select(d => d.Goods));
        Assert.Equal(7.5, details[0].Total);

        details[0].Quantity = 5;
        // Passing one read-back detail updates only that row, and the stock moves by the
        // difference: going from 3 to 5 takes 2 more.
        provider.AddUpdateSale(sale, new object[] { details[0] }, false);
        Assert.Equal(5, Shop.Stock(provider, 1));
        details[1].Quantity = 0;
        // A quantity of 0 deletes the detail and returns its 4 pears to the store, leaving only
        // the Apple row.
        provider.AddUpdateSale(sale, new object[] { details[1] }, false);
        Assert.Equal(10, Shop.Stock(provider, 2));
        Assert.Equal(new[] { 5.0 }, provider.GetSaleDetailsById<SaleDetail>(1).Select(d => d.Quantity));
    }

    [Fact]
    public void ASaleBeyondTheStockNeedsAllowNegativeQty()
    {
        var provider = Shop.Open();
        var error = Assert.Throws<InsufficientGoodsException>(() =>
            provider.AddUpdateSale(Shop.NewSale(1), new object[] { new SaleDetail { GoodsId = 2, Quantity = 11, Price = 1 } }, false));
        Assert.Contains("Pear", error.Message);
        Assert.Equal(10, Shop.Stock(provider, 2));

        provider.AddUpdateSale(Shop.NewSale(3), new object[] { new SaleDetail { GoodsId = 1, Quantity = 3, Price = 1 } }, false);
        var detail = provider.GetSaleDetailsById<SaleDetail>(3).Single();
        detail.Quantity = 20;
        // Raising a saved detail past the stock fails the same way.
        Assert.Throws<InsufficientGoodsException>(() => provider.AddUpdateSale(Shop.NewSale(3), new object[] { detail }, false));
        Assert.Equal(10, Shop.Stock(provider, 1));

        // With allowNegativeQty true the sale goes through and drives the stock below zero.
        provider.AddUpdateSale(Shop.NewSale(2), new object[] { new SaleDetail { GoodsId = 2, Quantity = 11, Price = 1 } }, true);
        Assert.True(Shop.Stock(provider, 2) < 0);
    }

    [Fact]
    public void SalesAreReadBackWithTheirNames()
    {
        var provider = Shop.Open();
        provider.AddUpdateSale(Shop.NewSale(1), new object[] { new SaleDetail { GoodsId = 1, Quantity = 1, Price = 2 }, new SaleDetail { GoodsId = 2, Quantity = 1, Price = 3 } }, false);
        provider.AddUpdateSale(Shop.NewSale(2, 1, 2), new object[] { new SaleDetail { GoodsId = 1, Quantity = 1, Price = 2 } }, false);
        provider.ExecuteNonQuery("INSERT INTO documents SET OperType = 2, Acct = 2");
        provider.ExecuteNonQuery("INSERT INTO documents SET OperType = 2, Acct = 2");

        // One Sale comes back per sale number, though sale 1 has two details.
        var sales = provider.GetAllSales<Sale>().OrderBy(s => s.Number).ToList();
        Assert.Equal(new[] { 1, 2 }, sales.Select(s => s.Number));
        // The names come from joins: sale 2 was made by user 2, Bob, as both operator and user.
        Assert.Equal(new[] { "Shop", "Acme", "Bob", "Bob" }, new[] { sales[1].PointOfSale, sales[1].Partner, sales[1].Operator, sales[1].User });
        Assert.Equal(new DateTime(2026, 12, 1), sales[0].Date);

        Assert.Equal("Ann", provider.GetSaleById<Sale>(1).Operator);
        Assert.Null(provider.GetSaleById<Sale>(3));
        // Invoices are found through the documents table, and the two documents for sale 2 yield a
        // single key.
        Assert.Equal(new long[] { 2 }, provider.GetAllSaleIdsWithInvoices().Keys);
    }

    [Fact]
    public void StockTakingsAndCompaniesAreRead()
    {
        var provider = Shop.Open();
        // Two rows share stock taking number 5, and a sale row with Acct 7 is mixed in.
        provider.ExecuteNonQuery("INSERT INTO operations (OperType, Acct, GoodID, ObjectID, PartnerID, OperatorID, Qtty) VALUES (4, 5, 1, 2, 1, 2, 9), (4, 5, 2, 2, 1, 2, 8), (4, 6, 1, 1, 1, 1, 7), (2, 7, 1, 1, 1, 1, 1)");
        provider.ExecuteNonQuery("INSERT INTO registration (Name, Code) VALUES ('Alpha Ltd', '123'), ('Beta Ltd', '456')");

        // Stock takings are grouped by number and sales are left out, so GetStockTakingById(7)
        // below gives null.
        Assert.Equal(new[] { 5, 6 }, provider.GetAllStockTakings<Sale>().Select(s => s.Number).OrderBy(n => n));
        var taking = provider.GetStockTakingById<Sale>(5);
        Assert.Equal(new object[] { 4, "Kiosk", "Bob" }, new object[] { taking.OperType, taking.PointOfSale, taking.Operator });
        Assert.Null(provider.GetStockTakingById<Sale>(7));

        // Companies are read from the registration table, here in the order they were inserted.
        Assert.Equal(new[] { "Alpha Ltd 123", "Beta Ltd 456" }, provider.GetAllCompanyRecords<Company>().Select(c => c.Name + " " + c.Code));
    }
}

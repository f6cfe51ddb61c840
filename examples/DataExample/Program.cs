/*
 * Runs one pass against a new MySQL database: reference rows, then a sale, then reading it back
 * and printing a report. It creates the database and inserts a user, a partner, an object and two
 * goods with stock. Next it writes a sale of two lines through the provider's DbColumn-mapped
 * objects, and then reads the sale, its details, the log and the sales by goods report back.
 */
using System;
using AlraTix.Data;
using AlraTix.Data.Model;
using MySqlProvider = AlraTix.Data.MySQL.DataProvider;

// Creates a new database through the progress dialog, fills its reference rows, writes a sale of
// two lines and a log entry, reads them back and prints the sales by goods report.
// Usage: xvfb-run -a mono DataExample.exe SERVER USER PASSWORD [DATABASE]
class Program
{
    /// <summary>
    /// Each property is tied to a DataField by DbColumn. The provider's sale methods fill or read
    /// the properties through that mapping.
    /// </summary>
    class Sale
    {
        [DbColumn(DataField.OperationType)] public int OperType { get; set; }
        [DbColumn(DataField.OperationNumber)] public int Number { get; set; }
        [DbColumn(DataField.OperationPointOfSaleId)] public int PointOfSaleId { get; set; }
        [DbColumn(DataField.OperationPartnerId)] public int PartnerId { get; set; }
        [DbColumn(DataField.OperationOperatorId)] public int OperatorId { get; set; }
        [DbColumn(DataField.OperationUserId)] public int UserId { get; set; }
        [DbColumn(DataField.OperationDate)] public DateTime Date { get; set; }
        [DbColumn(DataField.OperationPointOfSale)] public string PointOfSale { get; set; }
        [DbColumn(DataField.OperationPartner)] public string Partner { get; set; }
        [DbColumn(DataField.OperationOperator)] public string Operator { get; set; }
    }

    class SaleDetail
    {
        [DbColumn(DataField.OperationDetailId)] public int Id { get; set; }
        [DbColumn(DataField.OperationDetailGoodsId)] public int GoodsId { get; set; }
        [DbColumn(DataField.OperationDetailQuantity)] public double Quantity { get; set; }
        [DbColumn(DataField.OperationDetailPriceOut)] public double Price { get; set; }
        [DbColumn(DataField.OperationDetailGoods)] public string Goods { get; set; }
        [DbColumn(DataField.OperationDetailTotal)] public double Total { get; set; }
    }

    class LogEntry
    {
        [DbColumn(DataField.AppLogMessage)] public string Message { get; set; }
        [DbColumn(DataField.AppLogTimeStamp)] public DateTime TimeStamp { get; set; }
    }

    static void Main(string[] args)
    {
        // Server, user and password are the first three arguments. At least three must be given.
        var provider = new MySqlProvider(args[0], args[1], args[2]);
        // Without a fourth argument, the name ends in a 14-digit timestamp, so runs made in
        // different seconds get different databases.
        string name = args.Length > 3 ? args[3] : "alratix_example_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        provider.CreateDatabase(name);
        provider.Database = name;
        Console.WriteLine("Created database {0}, version {1}", name, provider.GetVersion());

        provider.ExecuteNonQuery("INSERT INTO users SET Name = ?name", new DbParam("?name", "Ann"));
        provider.ExecuteNonQuery("INSERT INTO partners SET Company = ?name", new DbParam("?name", "Acme"));
        provider.ExecuteNonQuery("INSERT INTO objects SET Name = ?name", new DbParam("?name", "Main shop"));
        foreach (string goods in new[] { "Apple", "Pear" })
        {
            // The code is the first two letters in upper case: "AP" for Apple and "PE" for Pear.
            provider.ExecuteNonQuery("INSERT INTO goods SET Code = ?code, Name = ?name, Measure1 = 'kg'", new DbParam("?code", goods.Substring(0, 2).ToUpper()), new DbParam("?name", goods));
            // LAST_INSERT_ID() ties the stock row to the goods row just inserted, giving each
            // goods 50 units in object 1.
            provider.ExecuteNonQuery("INSERT INTO store SET ObjectID = 1, GoodID = LAST_INSERT_ID(), Qtty = ?qtty", new DbParam("?qtty", 50.0));
        }

        // In the new database, ids of 1 point to the one user, partner and object inserted above.
        // The sale number comes from CreateNewSaleId.
        var sale = new Sale { OperType = 2, Number = provider.CreateNewSaleId(), PointOfSaleId = 1, PartnerId = 1, OperatorId = 1, UserId = 1, Date = DateTime.Today };
        // The two lines are 3 × 1.2 = 3.6 and 2 × 2.5 = 5.0.
        provider.AddUpdateSale(sale, new object[] { new SaleDetail { GoodsId = 1, Quantity = 3, Price = 1.2 }, new SaleDetail { GoodsId = 2, Quantity = 2, Price = 2.5 } }, false);
        provider.AddApplicationLogEntry(string.Format("Sale {0} written", sale.Number), 1, DateTime.Now);

        // The sale is read back by its number, so names such as PointOfSale and Partner come from
        // the database and not from the object written above.
        sale = provider.GetSaleById<Sale>(sale.Number);
        Console.WriteLine("Sale {0} of {1:d} at {2} to {3} by {4}", sale.Number, sale.Date, sale.PointOfSale, sale.Partner, sale.Operator);
        foreach (SaleDetail detail in provider.GetSaleDetailsById<SaleDetail>(sale.Number))
            Console.WriteLine("  {0,-8} {1,6:0.###} x {2,6:0.00} = {3,7:0.00}", detail.Goods, detail.Quantity, detail.Price, detail.Total);
        foreach (LogEntry entry in provider.GetLastApplicationLogEntries<LogEntry>(null, 1))
            Console.WriteLine("Log: {0:HH:mm:ss} {1}", entry.TimeStamp, entry.Message);

        Console.WriteLine("Sales by goods:");
        // Ordering by goods name prints the Apple row before the Pear row. The rows are read by
        // their result column names.
        DataQueryResult report = provider.ReportSalesByGoods(new DataQueryResult { OrderBy = new DbField(DataField.GoodsName) });
        foreach (System.Data.DataRow row in report.Result)
            Console.WriteLine("  {0,-8} {1,6:0.###} {2,8:0.00}", row["GoodsName"], row["OperationQuantitySum"], row["OperationSum"]);

        // Stops the provider's command thread.
        provider.Disconnect();
    }
}

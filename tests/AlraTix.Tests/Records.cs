/*
 * Each property carries a DbColumn attribute naming the DataField behind it, so property names
 * need not match column names. Shop.Open fills a new database with fixed reference rows, and
 * NewSale and Stock build sales that point at their ids and read the store quantities back.
 */
using System;
using AlraTix.Data;

// The caller's classes the provider reads rows into and writes from, and the reference rows
// the sales tests share.
public class Sale
{
    /// <summary>
    /// The tests use OperationType 2 for sales and 4 for stock takings.
    /// </summary>
    [DbColumn(DataField.OperationType)] public int OperType { get; set; }
    /// <summary>
    /// OperationNumber maps to the operations.Acct column, which is also the number CreateNewSaleId
    /// hands out.
    /// </summary>
    [DbColumn(DataField.OperationNumber)] public int Number { get; set; }
    [DbColumn(DataField.OperationPointOfSaleId)] public int PointOfSaleId { get; set; }
    [DbColumn(DataField.OperationPartnerId)] public int PartnerId { get; set; }
    [DbColumn(DataField.OperationOperatorId)] public int OperatorId { get; set; }
    [DbColumn(DataField.OperationUserId)] public int UserId { get; set; }
    [DbColumn(DataField.OperationDate)] public DateTime Date { get; set; }
    /// <summary>
    /// These names are filled from joins on the id properties above when a sale is read back.
    /// </summary>
    [DbColumn(DataField.OperationPointOfSale)] public string PointOfSale { get; set; }
    [DbColumn(DataField.OperationPartner)] public string Partner { get; set; }
    [DbColumn(DataField.OperationOperator)] public string Operator { get; set; }
    [DbColumn(DataField.OperationUser)] public string User { get; set; }
}

public class SaleDetail
{
    [DbColumn(DataField.OperationDetailId)] public int Id { get; set; }
    [DbColumn(DataField.OperationDetailGoodsId)] public int GoodsId { get; set; }
    [DbColumn(DataField.OperationDetailQuantity)] public double Quantity { get; set; }
    [DbColumn(DataField.OperationDetailPriceOut)] public double Price { get; set; }
    [DbColumn(DataField.OperationDetailVatOut)] public double Vat { get; set; }
    [DbColumn(DataField.OperationDetailGoods)] public string Goods { get; set; }
    /// <summary>
    /// Total is computed when the row is read, as quantity times price: 3 x 2.5 gives 7.5 in the
    /// sales test.
    /// </summary>
    [DbColumn(DataField.OperationDetailTotal)] public double Total { get; set; }
}

public class LogEntry
{
    [DbColumn(DataField.AppLogId)] public int Id { get; set; }
    [DbColumn(DataField.AppLogMessage)] public string Message { get; set; }
    [DbColumn(DataField.AppLogUserId)] public int UserId { get; set; }
    [DbColumn(DataField.AppLogTimeStamp)] public DateTime TimeStamp { get; set; }
}

public class CashBookEntry
{
    [DbColumn(DataField.CashEntryId)] public int Id { get; set; }
    [DbColumn(DataField.CashEntryNumber)] public int Number { get; set; }
    [DbColumn(DataField.CashEntryDate)] public DateTime Date { get; set; }
    [DbColumn(DataField.CashEntryDescription)] public string Description { get; set; }
    [DbColumn(DataField.CashEntryAmount)] public double Amount { get; set; }
}

public class Company
{
    [DbColumn(DataField.CompanyId)] public int Id { get; set; }
    [DbColumn(DataField.CompanyName)] public string Name { get; set; }
    [DbColumn(DataField.CompanyCode)] public string Code { get; set; }
}

static class Shop
{
    /// <summary>
    /// Users Ann (1) and Bob (2), partner Acme (1), points of sale Shop (1) and Kiosk (2), goods
    /// Apple (1) and Pear (2), 10 of each in Shop's store
    /// </summary>
    public static AlraTix.Data.MySQL.DataProvider Open()
    {
        // The ids in the summary rely on these tables starting empty, so auto-increment numbers
        // follow the order of the VALUES lists.
        var provider = TestDb.NewDatabase();
        provider.ExecuteNonQuery("INSERT INTO users (Name, Name2) VALUES ('Ann', 'Ann2'), ('Bob', 'Bob2')");
        provider.ExecuteNonQuery("INSERT INTO partners (Company, Company2) VALUES ('Acme', 'Acme2')");
        provider.ExecuteNonQuery("INSERT INTO objects (Name, Name2) VALUES ('Shop', 'Shop2'), ('Kiosk', 'Kiosk2')");
        provider.ExecuteNonQuery("INSERT INTO goods (Code, Name, BarCode1, Measure1) VALUES ('A1', 'Apple', '111', 'kg'), ('P1', 'Pear', '222', 'kg')");
        // Only point of sale 1, Shop, holds stock; Kiosk has no store rows.
        provider.ExecuteNonQuery("INSERT INTO store (ObjectID, GoodID, Qtty) VALUES (1, 1, 10), (1, 2, 10)");
        return provider;
    }

    public static Sale NewSale(int number, int pointOfSale = 1, int user = 1)
    {
        // OperType 2 marks a sale; the given user is both operator and user, the partner is Acme
        // and the date is fixed so tests can compare it.
        return new Sale { OperType = 2, Number = number, PointOfSaleId = pointOfSale, PartnerId = 1, OperatorId = user, UserId = user, Date = new DateTime(2026, 12, 1) };
    }

    public static double Stock(AlraTix.Data.DataProvider provider, int goods)
    {
        // Reads the stock at Shop only; Qtty comes back as a double, and the cast assumes a row
        // exists.
        return (double)provider.ExecuteScalar("SELECT Qtty FROM store WHERE ObjectID = 1 AND GoodID = ?g", new DbParam("?g", goods));
    }
}

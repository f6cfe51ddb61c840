/*
 * Checks the report and query methods of the MySQL DataProvider against one small database that
 * Open fills once and every test shares. Open writes two sales, one order row and one log entry,
 * so each report has at least one row and the expected totals can be worked out by hand. Query,
 * Filter and Column build a DataQueryResult with filters and read one named column back from its
 * rows. No test adds rows, so the shared data stays as Open left it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraTix.Data;
using AlraTix.Data.Model;
using Xunit;
using MySqlProvider = AlraTix.Data.MySQL.DataProvider;

public class ReportsTests
{
    /// <summary>
    /// Being static, Open runs once when the class is first used, and all tests read the same
    /// database.
    /// </summary>
    static readonly MySqlProvider provider = Open();

    // Sale 1 at Shop by Ann: 1 Apple at 2 (VAT 0.4) and 2 Pears at 3 (VAT 0.6); sale 2 at Kiosk by
    // Bob: 3 Apples at 2; an order of 2 at 10 (VAT 2) at Shop; one log entry.
    static MySqlProvider Open()
    {
        var shop = Shop.Open();
        shop.AddUpdateSale(Shop.NewSale(1), new object[] { new SaleDetail { GoodsId = 1, Quantity = 1, Price = 2, Vat = 0.4 }, new SaleDetail { GoodsId = 2, Quantity = 2, Price = 3, Vat = 0.6 } }, true);
        shop.AddUpdateSale(Shop.NewSale(2, 2, 2), new object[] { new SaleDetail { GoodsId = 1, Quantity = 3, Price = 2 } }, true);
        // The order row goes in through raw SQL; it is the only row ReportOrders returns, with
        // total 2 x (10 + 2) = 24.
        shop.ExecuteNonQuery("INSERT INTO operations SET OperType = 33, Acct = 1, ObjectID = 1, PartnerID = 1, OperatorID = 1, GoodID = 1, Qtty = 2, PriceOut = 10, VATOut = 2");
        // Without this entry ReportAppLogEntries would return no rows and the check that every
        // report gives rows would fail.
        shop.AddApplicationLogEntry("started", 1, DateTime.Now);
        return shop;
    }

    /// <summary>
    /// A query with no filters stands for a report over all rows.
    /// </summary>
    static DataQueryResult Query(params DataFilter[] filters)
    {
        var query = new DataQueryResult();
        query.Filters.AddRange(filters);
        return query;
    }

    static DataFilter Filter(DataField field, DataFilterLogic logic, params object[] values)
    {
        return new DataFilter { FilteredFields = new[] { new DbField(field) }, FilterLogic = logic, Values = values };
    }

    /// <summary>
    /// Result rows are indexed by the column name, which is the DataField name as a string.
    /// </summary>
    static List<object> Column(DataQueryResult result, DataField field)
    {
        return result.Result.Select(r => r[field.ToString()]).ToList();
    }

    [Fact]
    public void EveryReportTranslatesItsColumnsAndGivesRows()
    {
        // Each report method takes a query description and returns it filled with columns and
        // rows, so all of them can be checked in one loop.
        var reports = new Func<DataQueryResult, DataQueryResult>[] { provider.ReportOrders, provider.ReportSales, provider.ReportSalesByGoods,
            provider.ReportSalesByPartners, provider.ReportSalesByPointsOfSale, provider.ReportSalesByTotal, provider.ReportSalesByUser, provider.ReportAppLogEntries };
        foreach (var report in reports)
        {
            DataQueryResult result = report(Query());
            // Every result column must map to a known field and carry a translated title.
            Assert.True(result.Columns.All(c => c.Field != null && c.IsTranslated));
            // The described columns and the raw result columns must match one to one.
            Assert.Equal(result.Columns.Length, result.Result.Columns.Length);
            Assert.NotEqual(0, result.Result.Count);
        }
    }

    [Fact]
    public void VATIsIncludedSwitchesTheTotals()
    {
        // Without VATIsIncluded the VAT is added to the price: 2 x (10 + 2) = 24.
        Assert.Equal(new object[] { 24.0 }, Column(provider.ReportOrders(Query()), DataField.OperationTotal));
        var query = Query();
        query.VATIsIncluded = true;
        // With VATIsIncluded the total drops the added VAT: 2 x 10 = 20.
        Assert.Equal(new object[] { 20.0 }, Column(provider.ReportOrders(query), DataField.OperationTotal));
        // Per sale with VAT included: 1 x 2 + 2 x 3 = 8, and 3 x 2 = 6.
        Assert.Equal(new object[] { 8.0, 6.0 }, Column(provider.ReportSalesByUser(query), DataField.OperationTotal));
        // Line totals with VAT added: 1 x 2.4, 2 x 3.6 and 3 x 2. They are rounded to 6 places
        // because sums such as 2 + 0.4 are not exact in double.
        Assert.Equal(new object[] { 2.4, 7.2, 6.0 }, Column(provider.ReportSales(Query()), DataField.OperationDetailTotal).Select(v => Math.Round((double)v, 6)).Cast<object>());
    }

    [Fact]
    public void EachFilterLogicNarrowsTheRows()
    {
        // The sale lines have quantities 1, 2 and 3, so each logic keeps a known subset of them.
        var cases = new Dictionary<DataFilter, double[]>
        {
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.Less, 2), new[] { 1.0 } },
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.LessOrEqual, 2), new[] { 1.0, 2.0 } },
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.Greather, 2), new[] { 3.0 } },
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.GreatherOrEqual, 2), new[] { 2.0, 3.0 } },
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.ExactMatch, 2), new[] { 2.0 } },
            { Filter(DataField.GoodsName, DataFilterLogic.Contains, "ppl"), new[] { 1.0, 3.0 } },
            { Filter(DataField.PartnerName, DataFilterLogic.Contains, "cm"), new[] { 1.0, 2.0, 3.0 } },
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.InRange, 1.5, 2.5), new[] { 2.0 } },
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.InRange, 1.5, null), new[] { 2.0, 3.0 } },
            { Filter(DataField.OperationDetailQuantity, DataFilterLogic.InRange, null, 1.5), new[] { 1.0 } },
        };
        foreach (var filterCase in cases)
        {
            var result = provider.ReportSales(Query(filterCase.Key));
            Assert.Equal(filterCase.Value.Cast<object>(), Column(result, DataField.OperationDetailQuantity));
        }

        // With two filtered fields a row passes if either field matches. No goods name equals the
        // value, so only the second sale's line with quantity 3 is kept.
        var twoOperators = Filter(DataField.OperatorName, DataFilterLogic.ExactMatch, "Bob");
        twoOperators.FilteredFields = new[] { new DbField(DataField.OperatorName), new DbField(DataField.GoodsName) };
        Assert.Equal(new object[] { 3.0 }, Column(provider.ReportSales(Query(twoOperators)), DataField.OperationDetailQuantity));
    }

    [Fact]
    public void HiddenFilterColumnsAndGroupingsAreRemoved()
    {
        // The filter keeps every row; it is here so that ShowDataFieldColumns = false can hide the
        // point of sale column.
        var hidden = Filter(DataField.PointOfSaleName, DataFilterLogic.Contains, "");
        hidden.ShowDataFieldColumns = false;
        var result = provider.ReportSalesByGoods(Query(hidden));
        Assert.DoesNotContain(result.Columns, c => c.Field.Field == DataField.PointOfSaleName);
        Assert.DoesNotContain("PointOfSaleName", result.Result.Columns);
        // The grouping by point of sale stays in place, so the rows remain Apple and Pear at one
        // point of sale and Apple at the other: 3 rows.
        Assert.Equal(3, result.Result.Count);

        var regroup = Query(hidden, Filter(DataField.OperatorName, DataFilterLogic.Contains, ""));
        regroup.Filters[1].ShowDataFieldColumns = false;
        // With both filter columns hidden and RemoveHiddenGroupings set, rows group by goods
        // alone: Apple 1 + 3 = 4 and Pear 2.
        regroup.RemoveHiddenGroupings = true;
        regroup.OrderBy = new DbField(DataField.GoodsName);
        result = provider.ReportSalesByGoods(regroup);
        Assert.Equal(new object[] { "Apple", "Pear" }, Column(result, DataField.GoodsName));
        Assert.Equal(new object[] { 4.0, 2.0 }, Column(result, DataField.OperationQuantitySum));

        var byPointOfSale = Filter(DataField.OperationPointOfSale, DataFilterLogic.Contains, "");
        byPointOfSale.ShowDataFieldColumns = false;
        var orders = Query(byPointOfSale);
        orders.RemoveHiddenGroupings = true;
        var ordersResult = provider.ReportOrders(orders).Result;
        // After the hidden point of sale grouping is removed, the orders result starts with
        // OperationPointOfSale2 and OperationPartner, and the one order gives one row.
        Assert.Equal(new[] { "OperationPointOfSale2", "OperationPartner" }, ordersResult.Columns.Take(2));
        Assert.Equal(1, ordersResult.Count);

        var byOperator = Filter(DataField.OperationOperator, DataFilterLogic.ExactMatch, "Ann");
        byOperator.ShowDataFieldColumns = false;
        orders = Query(byOperator);
        orders.RemoveHiddenGroupings = true;
        result = provider.ReportOrders(orders);
        Assert.DoesNotContain("OperationOperator", result.Result.Columns);
        // The hidden operator column is gone while the filter still applies, and the order's total
        // stays 24.
        Assert.Equal(new object[] { 24.0 }, Column(result, DataField.OperationTotal));
        var byUser = Filter(DataField.OperationUser, DataFilterLogic.ExactMatch, "Bob");
        byUser.ShowDataFieldColumns = false;
        result = provider.ReportSalesByUser(Query(byUser));
        Assert.DoesNotContain("OperationUser", result.Result.Columns);
        // Filtering on the user keeps only the second sale, and its user column is left out.
        Assert.Equal(new object[] { 2 }, Column(result, DataField.OperationNumber));
    }

    [Fact]
    public void LazyTableModelReadsWhenFirstNeededAndSorts()
    {
        int commands = 0;
        // Counting CommandExecuted events shows when the table actually runs its query.
        provider.CommandExecuted += (sender, e) => commands++;
        var table = new LazyTableModel(provider, false, "SELECT goods.Name as GoodsName, goods.Code as GoodsCode FROM goods", new DbParam[0]);
        // Column names come from the query's aliases before any command runs.
        Assert.Equal(new[] { "GoodsName", "GoodsCode" }, table.Columns);
        Assert.Equal(0, commands);
        table.Sort("GoodsName", SortDirection.Descending);
        Assert.Equal(new[] { "Pear", "Apple" }, table.Select(r => r[0]));
        // Sorting and then enumerating runs the query once, with the rows in descending name
        // order.
        Assert.Equal(1, commands);
        Assert.Equal(2, table.Count);
        // Count reuses the rows already read and runs no second command.
        Assert.Equal(1, commands);
        Assert.Equal("Apple", new LazyTableModel(provider, true, "SELECT goods.Name FROM goods ORDER BY Name", null)[0][0]);
    }

    [Fact]
    public void QueryHelpersCountSortAndFilter()
    {
        // Counts the matching detail rows: 3, with the parameter bound to ?t.
        Assert.Equal(3L, provider.GetQueryRowsCount("SELECT operations.Qtty as OperationDetailQuantity FROM operations WHERE OperType = ?t ORDER BY Qtty", new DbParam("?t", 2)));
        // For a grouped query the count is the number of groups, here 2 goods names, not the 3
        // underlying rows.
        Assert.Equal(2L, provider.GetQueryRowsCount("SELECT goods.Name as GoodsName, SUM(operations.Qtty) as OperationQuantitySum FROM operations JOIN goods ON goods.ID = GoodID WHERE OperType = 2 GROUP BY goods.Name"));

        string query = "SELECT goods.Name as GoodsName, goods.BarCode1 FROM goods ORDER BY goods.ID";
        // The new sort key goes in front of the existing ORDER BY key, which stays as a
        // tiebreaker.
        Assert.Equal("SELECT goods.Name as GoodsName, goods.BarCode1 FROM goods ORDER BY goods.BarCode1 DESC, goods.ID",
            provider.GetQueryWithSort(query, new DbField(DataField.GoodsBarCode1), SortDirection.Descending));
        // GoodsCode is not selected by the query, so the query is returned unchanged.
        Assert.Equal(query, provider.GetQueryWithSort(query, new DbField(DataField.GoodsCode), SortDirection.Ascending));

        DbParam[] pars;
        // The filter is applied across the name and barcode fields; the text "ea 2" leaves only
        // Pear, and the out parameters must be passed along when the query runs.
        string filtered = provider.GetQueryWithFilter(query, new[] { new DbField(DataField.GoodsName), new DbField(DataField.GoodsBarCode1) }, "ea 2", out pars);
        Assert.Equal(new object[] { "Pear" }, provider.ExecuteDatatable(filtered, pars).Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
        filtered = provider.GetQueryWithFilter(query, new[] { new DbField(DataField.GoodsName), new DbField(DataField.GoodsBarCode1) }, "1", out pars);
        Assert.Equal("Apple", provider.ExecuteDatatable(filtered, pars).Rows.Cast<System.Data.DataRow>().Single()[0]);

        // Searching a field the query does not select throws ArgumentException.
        var error = Assert.Throws<ArgumentException>(() => provider.GetQueryWithFilter(query, new[] { new DbField(DataField.GoodsCode) }, "x", out pars));
        Assert.StartsWith("Cannot serach for field GoodsCode", error.Message);
    }
}

/*
 * Tests for the SQL helpers: SelectBuilder, which splits a SELECT into editable clause collections
 * and writes it back, and the field translation table that maps DataField values to table columns
 * and aliases. The table comes from a MySQL provider created with no connection settings and is
 * shared by both tests.
 */
using AlraTix.Data;
using AlraTix.Data.SQL;
using Xunit;

public class QueryRulesTests
{
    static readonly FieldTranslationCollection fields = new AlraTix.Data.MySQL.DataProvider().FieldTranslation;

    [Fact]
    public void SelectBuilderParsesClausesAndRebuildsTheQuery()
    {
        // The query has a comma and the word FROM inside a string literal, and commas inside
        // parentheses, none of which may split a column or start the FROM clause.
        var builder = new SelectBuilder(fields,
            "SELECT goods.Name as GoodsName, goods.BarCode1, SUM(operations.Qtty * (operations.PriceOut + 1)) as OperationSum, 'a, FROM b' as Lit\n" +
            " FROM (operations LEFT JOIN goods ON operations.GoodID = goods.ID)\n" +
            " WHERE (operations.OperType = 2) OR (operations.OperType = 16)\n" +
            " GROUP BY goods.Name, goods.BarCode1 ORDER BY goods.Name DESC");

        var select = builder.SelectClause;
        Assert.Equal(4, select.Count);
        Assert.Equal("GoodsName", select[0].ColumnName);
        Assert.Equal("goods.Name", select[0].SourceExpression);
        // A column counts as grouped when its source appears in GROUP BY and as aggregated when
        // wrapped in SUM; without an alias its name is the part after the table prefix.
        Assert.True(select[0].IsRenamed && select[0].IsGrouped && !select[0].IsAggregated);
        Assert.Equal("BarCode1", select[1].ColumnName);
        Assert.Equal("goods.BarCode1", select[1].SourceField);
        Assert.True(!select[1].IsRenamed && select[1].IsGrouped);
        Assert.Equal("operations.Qtty", select[2].SourceField);
        Assert.True(select[2].IsAggregated && !select[2].IsGrouped);
        Assert.Equal("'a, FROM b'", select[3].SourceExpression);
        // Lookup by DbField goes through the column alias, so GoodsName finds the first column and
        // a field that is not selected gives null.
        Assert.Same(select[0], select[new DbField(DataField.GoodsName)]);
        Assert.Null(select[new DbField(DataField.GoodsCode)]);

        builder.AddCondition("goods.Code = ?code");
        builder.SelectClause.RemoveAt(3);
        builder.OrderByClause.Insert(0, "goods.Code ASC");
        // The new condition is ANDed after the original WHERE, which is wrapped in parentheses so
        // its OR keeps its meaning; line breaks become single spaces.
        Assert.Equal(
            "SELECT goods.Name as GoodsName, goods.BarCode1, SUM(operations.Qtty * (operations.PriceOut + 1)) as OperationSum" +
            " FROM (operations LEFT JOIN goods ON operations.GoodID = goods.ID)" +
            " WHERE ((operations.OperType = 2) OR (operations.OperType = 16)) AND (goods.Code = ?code)" +
            " GROUP BY goods.Name, goods.BarCode1 ORDER BY goods.Code ASC, goods.Name DESC", builder.ToString());
    }

    [Fact]
    public void FieldTableFindsFieldsByAliasTableColumnAndColumn()
    {
        Assert.Equal(DataField.OperationPointOfSale, fields.GetFieldByAny("OperationPointOfSale").Field);
        // GetFieldByAny accepts an alias, a table.column name, a bare column and a numbered table
        // alias such as users1.
        Assert.Equal(DataField.PointOfSaleName, fields.GetFieldByAny("objects.Name").Field);
        Assert.Equal(DataField.PartnerName, fields.GetFieldByAny("Company").Field);
        Assert.Equal(DataField.OperationOperator, fields.GetFieldByAny("users1.Name").Field);
        Assert.Single(fields.GetFieldsByName("operations.ID"));
        // Name is a column in several tables, so a bare Name matches more than one field.
        Assert.True(fields.GetFieldsByName("Name").Length > 1);
        Assert.Equal("operations.Acct", fields.GetFieldFullName(new DbField(DataField.OperationNumber)));

        // TranslateColumns returns one entry per name, with a null Field for a name it cannot
        // resolve.
        ColumnInfo[] columns = fields.TranslateColumns(new[] { "GoodsName", "Catalog2", "Nothing" });
        Assert.Equal(DataField.GoodsName, columns[0].Field.Field);
        Assert.Equal(DataField.GoodsCatalog2, columns[1].Field.Field);
        Assert.Null(columns[2].Field);
    }
}

/*
 * Lists the data fields that the providers translate into tables, columns and select aliases, and
 * that mapped properties, sort orders and report filters name. FieldTranslationCollection.Add sets
 * each added field's alias to the member's name through field.ToString(), and CreateObject looks
 * up a result column by that alias.
 */
namespace AlraTix.Data
{
    /// <summary>
    /// Data fields known to the providers. Each one translates to a table column and/or a select
    /// alias through the provider's FieldTranslationCollection.
    /// </summary>
    public enum DataField
    {
        /// <summary>
        /// Renaming a member also renames the result column a select must return for it, because
        /// the alias is the member's name; GetFieldsByName still matches names in any letter case.
        /// </summary>
        AppLogId,
        AppLogMessage,
        AppLogUserId,
        AppLogTimeStamp,

        CashEntryId,
        CashEntryNumber,
        CashEntryDate,
        CashEntryDescription,
        CashEntryAmount,

        CompanyId,
        CompanyName,
        CompanyCode,
        CompanyAddress,

        GoodsCode,
        GoodsName,
        GoodsBarCode1,
        GoodsBarCode2,
        GoodsBarCode3,
        GoodsCatalog1,
        GoodsCatalog2,
        GoodsCatalog3,

        PartnerName,
        PartnerName2,
        PointOfSaleName,
        PointOfSaleName2,
        OperatorName,

        OperationType,
        OperationNumber,
        OperationPointOfSaleId,
        OperationPointOfSale,
        OperationPointOfSale2,
        OperationPartnerId,
        OperationPartner,
        OperationPartner2,
        OperationOperatorId,
        OperationOperator,
        OperationOperator2,
        OperationUserId,
        OperationUser,
        OperationUser2,
        OperationTimeStamp,
        OperationReferenceId,
        OperationDate,
        OperationQuantitySum,
        OperationSum,
        OperationVATSum,
        OperationTotal,
        SaleSum,

        OperationDetailId,
        OperationDetailGoodsId,
        OperationDetailGoods,
        OperationDetailGoods2,
        OperationDetailGoodsGroupId,
        OperationDetailMeasUnit,
        OperationDetailQuantity,
        OperationDetailPriceIn,
        OperationDetailPriceOut,
        OperationDetailPrice,
        OperationDetailDiscount,
        OperationDetailCurrencyId,
        OperationDetailLot,
        OperationDetailLotId,
        OperationDetailNote,
        OperationDetailVatIn,
        OperationDetailVatOut,
        OperationDetailVAT,
        OperationDetailSign,
        OperationDetailSum,
        OperationDetailVATSum,
        OperationDetailTotal
    }
}

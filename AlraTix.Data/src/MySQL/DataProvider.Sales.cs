/*
 * Reads and writes sales, reads stock takings, and builds sales and order reports, all as rows of
 * the operations table told apart by OperType (2 for sales, 4 for stock takings, 33 for the orders
 * report, with 16 also counted in some sales reports). Each query is SQL text whose positional
 * placeholders are filled with model aliases from fieldsTable, then handed to the shared executors
 * ExecuteLazyModel, ExecuteObject, ExecuteDataQuery or the raw
 * ExecuteReader/ExecuteScalar/ExecuteNonQuery calls. A caller can reserve a new sale number in the
 * nextacct table with CreateNewSaleId and release it with DeleteSaleId. AddUpdateSale writes the
 * detail rows of a sale one at a time and moves goods quantities in the store table to match.
 */
using System;
using System.Collections.Generic;
using System.Data;

using AlraTix.Data.Model;

namespace AlraTix.Data.MySQL
{
    // DataProvider class (Sales)
    public partial class DataProvider
    {
        /// <summary>
        /// Builds, through GetAliasesString, the select list of operation header and detail fields
        /// under their model aliases; the sale queries put it in placeholder {0}, so their extra
        /// joined columns start at {1}.
        /// </summary>
        string SaleDefaultAliases()
        {
            return GetAliasesString(DataField.OperationType, DataField.OperationNumber, DataField.OperationPointOfSaleId,
                DataField.OperationPartnerId, DataField.OperationOperatorId, DataField.OperationUserId, DataField.OperationTimeStamp,
                DataField.OperationReferenceId, DataField.OperationDate, DataField.OperationDetailId,
                DataField.OperationDetailGoodsId, DataField.OperationDetailQuantity, DataField.OperationDetailPriceIn,
                DataField.OperationDetailPriceOut, DataField.OperationDetailDiscount, DataField.OperationDetailCurrencyId,
                DataField.OperationDetailLot, DataField.OperationDetailNote, DataField.OperationDetailVatIn,
                DataField.OperationDetailVatOut, DataField.OperationDetailSign, DataField.OperationDetailLotId);

        }

        /// <summary>
        /// Stock takings are operations rows as sales are, so they select the same columns.
        /// </summary>
        string StockTakingDefaultAliases()
        {
            return SaleDefaultAliases();
        }

        /// <summary>
        /// Lists the company (registration) columns selected under their model aliases.
        /// </summary>
        string CompanyDefaultAliases()
        {
            return GetAliasesString(DataField.CompanyId, DataField.CompanyName, DataField.CompanyCode, DataField.CompanyAddress);
        }

        /// <summary>
        /// Returns one row per sale because GROUP BY Acct folds the detail rows of a sale into one,
        /// so the detail-level columns of each result row come from one of that sale's rows. The
        /// INNER JOINs drop sales whose partner or point-of-sale row is missing. The two LEFT JOINs
        /// on users, aliased users1 for the operator and users2 for the user, keep sales that have
        /// no match and leave those names null.
        /// </summary>
        public override LazyListModel<T> GetAllSales<T>()
        {
            // Placeholders {1} to {8} are filled in order with the aliases for point-of-sale name,
            // its second name, partner, partner second name, operator, operator second name, user
            // and user second name; the argument order must match the select list.
            string qryText =
                string.Format(
                @"
                SELECT {0}, objects.Name as {1}, objects.Name2 as {2}, partners.Company as {3}, partners.Company2 as {4}, users1.Name as {5}, users1.Name2 as {6}, users2.Name as {7}, users2.Name2 as {8}
                FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID) INNER JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                 LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                WHERE operations.OperType = 2
                GROUP BY Acct",
                SaleDefaultAliases(),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale2),
                fieldsTable.GetFieldAlias(DataField.OperationPartner),
                fieldsTable.GetFieldAlias(DataField.OperationPartner2),
                fieldsTable.GetFieldAlias(DataField.OperationOperator),
                fieldsTable.GetFieldAlias(DataField.OperationOperator2),
                fieldsTable.GetFieldAlias(DataField.OperationUser),
                fieldsTable.GetFieldAlias(DataField.OperationUser2));

            return ExecuteLazyModel<T>(qryText);
        }

        /// <summary>
        /// Collects the numbers of sales that have at least one documents row with the same
        /// OperType and Acct. The dictionary serves as a set: each value is true, and a sale with
        /// no document is simply absent.
        /// </summary>
        public override Dictionary<long, bool> GetAllSaleIdsWithInvoices()
        {
            // GROUP BY Acct returns each sale number once even when a sale has several detail rows
            // or several documents, which keeps Dictionary.Add below from throwing on a duplicate
            // key.
            string qryText =
                @"
                SELECT operations.Acct
                FROM (operations INNER JOIN documents as docs ON docs.OperType = operations.OperType AND docs.Acct = operations.Acct)
                WHERE operations.OperType = 2
                GROUP BY operations.Acct";

            // Build the dictionary of sale acct values.
            Dictionary<long, bool> existsDict = new Dictionary<long, bool>();
            try
            {
                using (IDataReader reader = ExecuteReader(qryText))
                {
                    // Acct is read as a 64-bit integer to fit the long key type.
                    while (reader.Read())
                        existsDict.Add(reader.GetInt64(0), true);
                }
            }
            catch (DBConnectionLostException)
            {
                // With DisableConnectionLostErrors set, a lost connection is swallowed and the
                // method returns whatever was read so far, which may be an empty dictionary.
                if (!this.DisableConnectionLostErrors)
                    throw;
            }
            return existsDict;
        }

        /// <summary>
        /// Runs the GetAllSales query narrowed to one Acct through the ?saleId parameter, so the
        /// same alias layout maps onto a single object of type T.
        /// </summary>
        public override T GetSaleById<T>(int saleId)
        {
            string qryText =
                string.Format(
                @"
                SELECT {0}, objects.Name as {1}, objects.Name2 as {2}, partners.Company as {3}, partners.Company2 as {4}, users1.Name as {5}, users1.Name2 as {6}, users2.Name as {7}, users2.Name2 as {8}
                FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID) INNER JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                 LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                WHERE operations.OperType = 2 AND Acct = ?saleId
                GROUP BY Acct",
                SaleDefaultAliases(),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale2),
                fieldsTable.GetFieldAlias(DataField.OperationPartner),
                fieldsTable.GetFieldAlias(DataField.OperationPartner2),
                fieldsTable.GetFieldAlias(DataField.OperationOperator),
                fieldsTable.GetFieldAlias(DataField.OperationOperator2),
                fieldsTable.GetFieldAlias(DataField.OperationUser),
                fieldsTable.GetFieldAlias(DataField.OperationUser2));

            return ExecuteObject<T>(qryText, new DbParam("?saleId", saleId));
        }

        /// <summary>
        /// Returns one row per detail line of the sale, since there is no GROUP BY here. The INNER
        /// JOIN on goods leaves out lines whose goods row is missing. The computed total is only
        /// PriceOut * Qtty, with no VAT or discount: Qtty 3 at PriceOut 2.5 gives 7.5.
        /// </summary>
        public override LazyListModel<T> GetSaleDetailsById<T>(int saleId)
        {
            string qryText =
                string.Format(
                @"
                SELECT {0}, goods.Measure1 as {1}, goods.Name as {2}, goods.Name2 as {3}, PriceOut * Qtty as {4}
                FROM operations INNER JOIN goods ON operations.GoodID = goods.ID
                WHERE operations.OperType = 2 AND Acct = ?saleId",
                SaleDefaultAliases(),
                fieldsTable.GetFieldAlias(DataField.OperationDetailMeasUnit),
                fieldsTable.GetFieldAlias(DataField.OperationDetailGoods),
                fieldsTable.GetFieldAlias(DataField.OperationDetailGoods2),
                fieldsTable.GetFieldAlias(DataField.OperationDetailTotal));

            return ExecuteLazyModel<T>(qryText, new DbParam("?saleId", saleId));
        }

        /// <summary>
        /// Picks the next sale number and reserves it by inserting "S" plus the number into
        /// nextacct. It starts one above the highest existing sale Acct and moves up until a free
        /// key is inserted, trying at most 10 numbers. For example, with a highest Acct of 41 it
        /// tries "S42"; if that key already exists it tries "S43", and so on up to "S51". The
        /// returned number is the one whose key was inserted.
        /// </summary>
        public override int CreateNewSaleId()
        {
            DbParam[] p = new DbParam[1];

            object obj;
            int lastSaleId;
            bool isSaved = false;

            // MAX over no sale rows returns DBNull, so an empty table starts numbering at 1.
            // Otherwise the boxed result is unboxed as int, which requires Acct to come back as a
            // 32-bit integer.
            obj = ExecuteScalar("SELECT MAX(Acct) FROM operations WHERE OperType = 2");
            if (obj != DBNull.Value)
                lastSaleId = 1 + (int)obj;
            else
                lastSaleId = 1;

            // Bounds the search to 10 candidate numbers; if all of them fail, the exception after
            // the loop is thrown.
            for (int i = 0; i < 10; ++i)
            {
                // The key is the number with an "S" prefix, the same form DeleteSaleId removes.
                p[0] = new DbParam("?NextAcct", "S" + lastSaleId.ToString());
                try
                {
                    // count(*) comes back from MySQL as a 64-bit value, hence the unboxing to
                    // long.
                    obj = ExecuteScalar("SELECT count(*) FROM nextacct WHERE NextAcct = ?NextAcct", p);
                    if ((long)obj == 0)
                    {
                        // The number counts as reserved only when the insert reports exactly one
                        // row; any other count falls through to the next number.
                        long rowsAffected = ExecuteNonQuery("INSERT INTO nextacct SET NextAcct = ?NextAcct", p);
                        if (rowsAffected == 1)
                        {
                            isSaved = true;
                            break;
                        }
                    }
                }
                catch
                {
                }
                // Reached only when the number was taken or an exception was swallowed by the
                // empty catch. After a successful insert, break skips it, so the returned value is
                // the reserved number.
                lastSaleId++;
            }

            if (!isSaved)
                throw new Exception("Unable to insert new record into nextacct table.");
            return lastSaleId;
        }

        /// <summary>
        /// Removes only the nextacct reservation key for this number; operations rows with this
        /// Acct are not touched.
        /// </summary>
        public override void DeleteSaleId(int saleId)
        {
            ExecuteNonQuery("DELETE FROM nextacct WHERE NextAcct = ?NextAcct", new DbParam("?NextAcct", "S" + saleId.ToString()));

        }

        /// <summary>
        /// Processes the details in array order, each with the same sale header. An exception from
        /// one detail ends the loop, so the later details are not written.
        /// </summary>
        public override void AddUpdateSale(object saleObject, object[] saleDetailObjects, bool allowNegativeQty)
        {
            foreach (object saleDetailObject in saleDetailObjects)
                AddUpdateSaleDetail(saleObject, saleDetailObject, allowNegativeQty);
        }

        /// <summary>
        /// Merges the sale header and one detail into a single SqlHelper, so the ?ID, ?Qtty,
        /// ?ObjectID and ?GoodID parameters used below come from those two objects. It then
        /// branches on how many operations rows carry the detail ID: 1 means update or delete and
        /// rebalance stock, 0 means insert and take the stock, and any other count throws.
        /// </summary>
        void AddUpdateSaleDetail(object saleObject, object saleDetailObject, bool allowNegativeQty)
        {
            long rowsAffected;
            SqlHelper fieldsHelper = new SqlHelper(fieldsTable);
            fieldsHelper.AddObject(saleObject);
            fieldsHelper.AddObject(saleDetailObject);

            // count(*) is unboxed as long here too; its value picks the branch below.
            rowsAffected = (long)ExecuteScalar("SELECT count(*) FROM operations WHERE ID = ?ID", fieldsHelper.Parameters);
            if (rowsAffected == 1)
            {
                // Find out old goods values to check if need to restore stock amount.
                int oldPOSId = (int)ExecuteScalar("SELECT ObjectID FROM operations WHERE ID = ?ID", fieldsHelper.Parameters);
                // The old point of sale, goods and quantity are read in three separate scalar
                // queries before anything changes; the casts need ObjectID and GoodID to return
                // int and Qtty to return double.
                int oldGoodsId = (int)ExecuteScalar("SELECT GoodID FROM operations WHERE ID = ?ID", fieldsHelper.Parameters);
                double oldQty = (double)ExecuteScalar("SELECT Qtty FROM operations WHERE ID = ?ID", fieldsHelper.Parameters);

                // The new values come from the merged parameters. They are compared with the old
                // ones below to decide whether the store quantities must move.
                int newPOSId = (int)fieldsHelper.GetParameterValue(DataField.OperationPointOfSaleId);
                int newGoodsId = (int)fieldsHelper.GetParameterValue(DataField.OperationDetailGoodsId);
                double newQty = (double)fieldsHelper.GetParameterValue(DataField.OperationDetailQuantity);

                // A zero quantity removes the detail row instead of updating it; the stock step
                // below still runs and gives the old quantity back to the store.
                if (newQty == 0)
                {
                    // Quantity is equal to 0, delete the operation row.
                    rowsAffected = ExecuteNonQuery("DELETE FROM operations WHERE ID = ?ID", fieldsHelper.Parameters);
                }
                else
                {
                    // Update the operation row with the new values.
                    rowsAffected = ExecuteNonQuery(
                        string.Format("UPDATE operations {0} WHERE ID = ?ID",
                        fieldsHelper.GetSetStatement(DataField.OperationDetailId, DataField.OperationDetailGoods, DataField.OperationDetailGoods2,
                        DataField.OperationDetailGoodsGroupId, DataField.OperationDetailMeasUnit, DataField.OperationDetailTotal, DataField.OperationOperator,
                        DataField.OperationOperator2, DataField.OperationPartner, DataField.OperationPartner2, DataField.OperationPointOfSale,
                        DataField.OperationPointOfSale2, DataField.OperationUser, DataField.OperationUser2)),
                        fieldsHelper.Parameters);
                }

                // Check if it was succesful.
                if (rowsAffected != 1)
                    throw new Exception("Unable to update operation detail.");

                // Stock moves only when the point of sale, goods or quantity changed: the old
                // quantity goes back to the old store row, then the new quantity is taken from the
                // new one. For example, if Qtty goes from 5 to 3 at the same store, the store
                // gains 5 and then loses 3, a net +2. A deletion (new Qtty 0) gains 5 and loses 0.
                if (newPOSId != oldPOSId || newGoodsId != oldGoodsId || newQty != oldQty)
                {
                    // Restore old qty.
                    fieldsHelper.AddParameters(new DbParam("?oldGoodsQty", oldQty));
                    fieldsHelper.AddParameters(new DbParam("?oldPOSId", oldPOSId));
                    fieldsHelper.AddParameters(new DbParam("?oldGoodsId", oldGoodsId));
                    // A missing store row for the old point of sale and goods matches nothing, and
                    // the affected count is not checked here.
                    ExecuteNonQuery("UPDATE store SET Qtty = Qtty + ?oldGoodsQty WHERE ObjectID = ?oldPOSId AND GoodID = ?oldGoodsId", fieldsHelper.Parameters);

                    // Update new store record.
                    if (allowNegativeQty)
                    {
                        // With negative stock allowed, the subtraction has no guard, so the store
                        // quantity may go below zero; if no store row exists, nothing changes.
                        ExecuteNonQuery("UPDATE store SET Qtty = Qtty - ?Qtty WHERE ObjectID = ?ObjectID AND GoodID = ?GoodID",
                            fieldsHelper.Parameters);
                    }
                    else
                    {
                        // The Qtty >= ?Qtty guard makes the update touch no row when stock is too
                        // low or no store row exists; for example, with 4 in stock and Qtty 5, 0
                        // rows are affected. By this point the operations row change and the
                        // restore of the old quantity have already been run.
                        rowsAffected = ExecuteNonQuery("UPDATE store SET Qtty = Qtty - ?Qtty WHERE ObjectID = ?ObjectID AND GoodID = ?GoodID AND Qtty >= ?Qtty",
                            fieldsHelper.Parameters);

                        // Check if it was succesful.
                        if (rowsAffected != 1)
                        {
                            // Get good name and show it.
                            string goodName = (string)ExecuteScalar("SELECT Name FROM goods WHERE ID = ?GoodID", fieldsHelper.Parameters);
                            // The exception carries the goods name read by ?GoodID, so the caller
                            // can say which goods ran short.
                            throw new InsufficientGoodsException(goodName);
                        }
                    }
                }
            }
            else if (rowsAffected == 0)
            {
                // Insert detail record.
                rowsAffected = ExecuteNonQuery(
                    string.Format("INSERT INTO operations {0}", fieldsHelper.GetSetStatement(DataField.OperationDetailId, DataField.OperationDetailGoods, DataField.OperationDetailGoods2,
                        DataField.OperationDetailGoodsGroupId, DataField.OperationDetailMeasUnit, DataField.OperationDetailTotal, DataField.OperationOperator,
                        DataField.OperationOperator2, DataField.OperationPartner, DataField.OperationPartner2, DataField.OperationPointOfSale,
                        DataField.OperationPointOfSale2, DataField.OperationUser, DataField.OperationUser2)),
                    fieldsHelper.Parameters);

                // Check if it was successful.
                if (rowsAffected != 1)
                    throw new Exception("Unable to insert operation detail.");

                // Update goods store object.
                if (allowNegativeQty)
                {
                    // A newly inserted detail always takes its full quantity from the store row
                    // for its point of sale and goods, with no guard in this branch.
                    ExecuteNonQuery("UPDATE store SET Qtty = Qtty - ?Qtty WHERE ObjectID = ?ObjectID AND GoodID = ?GoodID",
                            fieldsHelper.Parameters);
                }
                else
                {
                    // Same guard as in the update branch: too little stock or no store row gives 0
                    // affected rows. When that happens the operations row has already been
                    // inserted.
                    rowsAffected = ExecuteNonQuery("UPDATE store SET Qtty = Qtty - ?Qtty WHERE ObjectID = ?ObjectID AND GoodID = ?GoodID AND Qtty >= ?Qtty",
                        fieldsHelper.Parameters);

                    // Check if it was successful.
                    if (rowsAffected != 1)
                    {
                        // Get good name and show it.
                        string goodName = (string)ExecuteScalar("SELECT Name FROM goods WHERE ID = ?GoodID", fieldsHelper.Parameters);
                        // Reports the shortage by goods name, as in the update branch.
                        throw new InsufficientGoodsException(goodName);
                    }
                }
            }
            else
                throw new Exception("Wrong number of operation details found with the given Id.");
        }
    }

    // DataProvider class (StockTakings)
    public partial class DataProvider
    {
        /// <summary>
        /// Same query shape as GetAllSales but filtered on OperType 4. It returns one row per
        /// stock-taking number, built from the aliases in StockTakingDefaultAliases.
        /// </summary>
        public override LazyListModel<T> GetAllStockTakings<T>()
        {
            string qryText =
                string.Format(
                @"
                SELECT {0}, objects.Name as {1}, objects.Name2 as {2}, partners.Company as {3}, partners.Company2 as {4}, users1.Name as {5}, users1.Name2 as {6}, users2.Name as {7}, users2.Name2 as {8}
                FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                 INNER JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                 LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                WHERE operations.OperType = 4
                GROUP BY Acct",
                StockTakingDefaultAliases(),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale2),
                fieldsTable.GetFieldAlias(DataField.OperationPartner),
                fieldsTable.GetFieldAlias(DataField.OperationPartner2),
                fieldsTable.GetFieldAlias(DataField.OperationOperator),
                fieldsTable.GetFieldAlias(DataField.OperationOperator2),
                fieldsTable.GetFieldAlias(DataField.OperationUser),
                fieldsTable.GetFieldAlias(DataField.OperationUser2));

            return ExecuteLazyModel<T>(qryText);

        }

        /// <summary>
        /// Same as GetStockTakingById's list query narrowed by Acct through the ?stockTakingId
        /// parameter, returning a single object of type T.
        /// </summary>
        public override T GetStockTakingById<T>(int stockTakingId)
        {
            string qryText =
                string.Format(
                @"
                SELECT {0}, objects.Name as {1}, objects.Name2 as {2}, partners.Company as {3}, partners.Company2 as {4}, users1.Name as {5}, users1.Name2 as {6}, users2.Name as {7}, users2.Name2 as {8}
                FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID) INNER JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                 LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                WHERE operations.OperType = 4 AND Acct = ?stockTakingId
                GROUP BY Acct",
                StockTakingDefaultAliases(),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale),
                fieldsTable.GetFieldAlias(DataField.OperationPointOfSale2),
                fieldsTable.GetFieldAlias(DataField.OperationPartner),
                fieldsTable.GetFieldAlias(DataField.OperationPartner2),
                fieldsTable.GetFieldAlias(DataField.OperationOperator),
                fieldsTable.GetFieldAlias(DataField.OperationOperator2),
                fieldsTable.GetFieldAlias(DataField.OperationUser),
                fieldsTable.GetFieldAlias(DataField.OperationUser2));

            return ExecuteObject<T>(qryText, new DbParam("?stockTakingId", stockTakingId));
        }
    }

    // DataProvider class (Reports)
    public partial class DataProvider
    {
        /// <summary>
        /// Sums order amounts (OperType 33) per point of sale, partner and operator. The VAT flag
        /// says whether PriceOut already holds VAT: if it does, the total is Qtty * PriceOut; if
        /// not, VATOut is added per unit. With Qtty 2, PriceOut 10 and VATOut 2, the total is 20
        /// with VAT included and 24 without.
        /// </summary>
        public override DataQueryResult ReportOrders(DataQueryResult querySet)
        {
            string qryText;
            /* In order for the VAT setting to take effect,
             * use the proper report definition line. */
            if (querySet.VATIsIncluded)
                qryText =
                    @"
                    SELECT objects.Name as {0}, objects.Name2 as {1}, partners.Company as {2}, partners.Company2 as {3},
                     users1.Name as {4}, users1.Name2 as {5}, users2.Name as {6}, users2.Name2 as {7},
                     SUM(operations.Qtty * operations.PriceOut) as {8}
                    FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID) INNER JOIN objects ON operations.ObjectID = objects.ID)
                     LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                     LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                    WHERE operations.OperType = 33
                    GROUP BY operations.ObjectID,operations.PartnerID,operations.OperatorID,objects.Name, objects.Name2, partners.Company, partners.Company2";
            else
                qryText =
                    @"
                    SELECT objects.Name as {0}, objects.Name2 as {1}, partners.Company as {2}, partners.Company2 as {3},
                     users1.Name as {4}, users1.Name2 as {5}, users2.Name as {6}, users2.Name2 as {7},
                     SUM(operations.Qtty * (operations.PriceOut + operations.VATOut)) as {8}
                    FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID) INNER JOIN objects ON operations.ObjectID = objects.ID)
                     LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                     LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                    WHERE operations.OperType = 33
                    GROUP BY operations.ObjectID,operations.PartnerID,operations.OperatorID,objects.Name, objects.Name2, partners.Company, partners.Company2";
            // Both branches use the same nine placeholders {0} to {8} in the same order, so one
            // Format call with the nine aliases serves either text; the last one names the summed
            // total.
            qryText = string.Format(
                qryText,
                new object[]
                {
                    fieldsTable.GetFieldAlias(DataField.OperationPointOfSale),
                    fieldsTable.GetFieldAlias(DataField.OperationPointOfSale2),
                    fieldsTable.GetFieldAlias(DataField.OperationPartner),
                    fieldsTable.GetFieldAlias(DataField.OperationPartner2),
                    fieldsTable.GetFieldAlias(DataField.OperationOperator),
                    fieldsTable.GetFieldAlias(DataField.OperationOperator2),
                    fieldsTable.GetFieldAlias(DataField.OperationUser),
                    fieldsTable.GetFieldAlias(DataField.OperationUser2),
                    fieldsTable.GetFieldAlias(DataField.OperationTotal)
                });

            // The formatted SQL and the caller's querySet go to ExecuteDataQuery, which produces
            // the returned result.
            return this.ExecuteDataQuery(querySet, qryText);

        }

        /// <summary>
        /// Selects the same operation and detail fields as SaleDefaultAliases, in the same order.
        /// </summary>
        string RestaurantOrderDefaultAliases()
        {
            return GetAliasesString(DataField.OperationType, DataField.OperationNumber, DataField.OperationPointOfSaleId,
                DataField.OperationPartnerId, DataField.OperationOperatorId, DataField.OperationUserId, DataField.OperationTimeStamp,
                DataField.OperationReferenceId, DataField.OperationDate, DataField.OperationDetailId,
                DataField.OperationDetailGoodsId, DataField.OperationDetailQuantity, DataField.OperationDetailPriceIn,
                DataField.OperationDetailPriceOut, DataField.OperationDetailDiscount, DataField.OperationDetailCurrencyId,
                DataField.OperationDetailLot, DataField.OperationDetailNote, DataField.OperationDetailVatIn,
                DataField.OperationDetailVatOut, DataField.OperationDetailSign, DataField.OperationDetailLotId);
        }
    }

    // DataProvider class (Sales Reports)
    public partial class DataProvider
    {
        /// <summary>
        /// Lists every sale detail line (OperType 2) without grouping. The barcode, catalog and
        /// partner columns keep their table names as they carry no alias. The LEFT JOINs on users
        /// and goods keep lines whose operator or goods row is missing. Only the total column {11}
        /// depends on the VAT flag: with Qtty 3, PriceOut 5 and VATOut 1, the sum is 15, the VAT
        /// sum is 3, and the total is 15 with VAT included or 18 without.
        /// </summary>
        public override DataQueryResult ReportSales(DataQueryResult querySet)
        {
            string qryText;
            if (querySet.VATIsIncluded)
                qryText =
                    @"
                    SELECT operations.Acct as {0}, operations.Date as {1}, goods.Code as {2}, goods.Name as {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                     goods.Catalog1, goods.Catalog2, goods.Catalog3, partners.Company, objects.Name as {4}, users.Name as {5},
                     operations.Qtty as {6}, operations.PriceOut as {7}, operations.VATOut as {8},
                     (operations.Qtty * operations.PriceOut) as {9},
                     (operations.Qtty * operations.VATOut) as {10},
                     (operations.Qtty * operations.PriceOut) as {11}
                    FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                     INNER JOIN objects ON operations.ObjectID = objects.ID)
                     LEFT JOIN users ON operations.OperatorID = users.ID)
                     LEFT JOIN goods ON operations.GoodID = goods.ID)
                    WHERE (operations.OperType = 2)";
            else
                qryText =
                    @"
                    SELECT operations.Acct as {0}, operations.Date as {1}, goods.Code as {2}, goods.Name as {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                     goods.Catalog1, goods.Catalog2, goods.Catalog3, partners.Company, objects.Name as {4}, users.Name as {5},
                     operations.Qtty as {6}, operations.PriceOut as {7}, operations.VATOut as {8},
                     (operations.Qtty * operations.PriceOut) as {9},
                     (operations.Qtty * operations.VATOut) as {10},
                     (operations.Qtty * (operations.PriceOut + operations.VATOut)) as {11}
                    FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                     INNER JOIN objects ON operations.ObjectID = objects.ID)
                     LEFT JOIN users ON operations.OperatorID = users.ID)
                     LEFT JOIN goods ON operations.GoodID = goods.ID)
                    WHERE (operations.OperType = 2)";

            // Twelve aliases fill {0} to {11} in select-list order: number, date, goods code,
            // goods name, point of sale, operator, quantity, price, VAT, sum, VAT sum, total.
            qryText = string.Format(
                qryText,
                new object[]
                {
                    fieldsTable.GetFieldAlias(DataField.OperationNumber),
                    fieldsTable.GetFieldAlias(DataField.OperationDate),
                    fieldsTable.GetFieldAlias(DataField.GoodsCode),
                    fieldsTable.GetFieldAlias(DataField.GoodsName),
                    fieldsTable.GetFieldAlias(DataField.PointOfSaleName),
                    fieldsTable.GetFieldAlias(DataField.OperatorName),

                    fieldsTable.GetFieldAlias(DataField.OperationDetailQuantity),
                    fieldsTable.GetFieldAlias(DataField.OperationDetailPrice),
                    fieldsTable.GetFieldAlias(DataField.OperationDetailVAT),
                    fieldsTable.GetFieldAlias(DataField.OperationDetailSum),
                    fieldsTable.GetFieldAlias(DataField.OperationDetailVATSum),
                    fieldsTable.GetFieldAlias(DataField.OperationDetailTotal)
                });

            return this.ExecuteDataQuery(querySet, qryText);

        }

        /// <summary>
        /// Totals quantity, amount and VAT for OperType 2 and 16 rows, grouped by date, goods,
        /// point of sale, user, partner and OperType. As a result, type 2 and type 16 rows for the
        /// same goods on the same day stay on separate lines. All joins are LEFT, so rows with
        /// missing lookups still count. The VAT flag is not consulted, and the amount is Qtty *
        /// PriceOut.
        /// </summary>
        public override DataQueryResult ReportSalesByGoods(DataQueryResult querySet)
        {
            string qryText =
                @"
                SELECT operations.Date as {0}, goods.Code as {1}, goods.Name as {2},
                 goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3,
                 objects.Name as {3}, users.Name as {4}, partners.Company,
                 SUM(operations.Qtty) as {5},
                 SUM(operations.Qtty * operations.PriceOut) as {6},
                 SUM(operations.Qtty * operations.VatOUT) as {7}
                FROM ((((operations LEFT JOIN goods ON operations.GoodID = goods.ID)
                 LEFT JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN users ON operations.OperatorID = users.ID)
                 LEFT JOIN partners ON operations.PartnerID = partners.ID)
                WHERE ((operations.OperType = 2) OR (operations.OperType = 16))
                GROUP BY operations.Date, goods.Code, goods.Name,
                 goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3,
                 objects.Name, users.Name, partners.Company, operations.OperType";

            // Eight aliases fill {0} to {7}: date, goods code, goods name, point of sale,
            // operator, quantity sum, amount sum and VAT sum.
            qryText = string.Format(
                qryText,
                new object[]
                {
                    fieldsTable.GetFieldAlias(DataField.OperationDate),
                    fieldsTable.GetFieldAlias(DataField.GoodsCode),
                    fieldsTable.GetFieldAlias(DataField.GoodsName),
                    fieldsTable.GetFieldAlias(DataField.PointOfSaleName),

                    fieldsTable.GetFieldAlias(DataField.OperatorName),
                    fieldsTable.GetFieldAlias(DataField.OperationQuantitySum),
                    fieldsTable.GetFieldAlias(DataField.OperationSum),
                    fieldsTable.GetFieldAlias(DataField.OperationVATSum)
                });

            return this.ExecuteDataQuery(querySet, qryText);

        }

        /// <summary>
        /// Uses the same select list, filter and set of grouping columns as ReportSalesByGoods;
        /// only the order of the columns in the GROUP BY differs.
        /// </summary>
        public override DataQueryResult ReportSalesByPartners(DataQueryResult querySet)
        {
            string qryText =
                @"
                SELECT operations.Date as {0}, goods.Code as {1}, goods.Name as {2},
                 goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3,
                 objects.Name as {3}, users.Name as {4}, partners.Company,
                 SUM(operations.Qtty) as {5},
                 SUM(operations.Qtty * operations.PriceOUT) as {6},
                 SUM(operations.Qtty * operations.VatOUT) as {7}
                FROM ((((operations LEFT JOIN goods ON operations.GoodID = goods.ID)
                 LEFT JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN users ON operations.OperatorID = users.ID)
                 LEFT JOIN partners ON operations.PartnerID = partners.ID)
                WHERE ((operations.OperType = 2) OR (operations.OperType = 16))
                GROUP BY goods.Code, operations.Date, goods.Name,
                 goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3,
                 objects.Name, users.Name, partners.Company, operations.OperType";

            qryText = string.Format(
                qryText,
                new object[]
                {
                    fieldsTable.GetFieldAlias(DataField.OperationDate),
                    fieldsTable.GetFieldAlias(DataField.GoodsCode),
                    fieldsTable.GetFieldAlias(DataField.GoodsName),
                    fieldsTable.GetFieldAlias(DataField.PointOfSaleName),

                    fieldsTable.GetFieldAlias(DataField.OperatorName),
                    fieldsTable.GetFieldAlias(DataField.OperationQuantitySum),
                    fieldsTable.GetFieldAlias(DataField.OperationSum),
                    fieldsTable.GetFieldAlias(DataField.OperationVATSum)
                });

            return this.ExecuteDataQuery(querySet, qryText);

        }

        /// <summary>
        /// Same select list, filter and grouping columns as ReportSalesByPartners; only the alias
        /// list is rebuilt here.
        /// </summary>
        public override DataQueryResult ReportSalesByPointsOfSale(DataQueryResult querySet)
        {
            string qryText =
                @"
                SELECT operations.Date as {0}, goods.Code as {1}, goods.Name as {2},
                 goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3,
                 objects.Name as {3}, users.Name as {4}, partners.Company,
                 SUM(operations.Qtty) as {5},
                 SUM(operations.Qtty * operations.PriceOut) as {6},
                 SUM(operations.Qtty * operations.VatOut) as {7}
                FROM ((((operations LEFT JOIN goods ON operations.GoodID = goods.ID)
                 LEFT JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN users ON operations.OperatorID = users.ID)
                 LEFT JOIN partners ON operations.PartnerID = partners.ID)
                WHERE ((operations.OperType = 2) OR (operations.OperType = 16))
                GROUP BY goods.Code, operations.Date, goods.Name,
                 goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3,
                 objects.Name, users.Name, partners.Company, operations.OperType";

            qryText = string.Format(
                qryText,
                new object[]
                {
                    fieldsTable.GetFieldAlias(DataField.OperationDate),
                    fieldsTable.GetFieldAlias(DataField.GoodsCode),
                    fieldsTable.GetFieldAlias(DataField.GoodsName),
                    fieldsTable.GetFieldAlias(DataField.PointOfSaleName),

                    fieldsTable.GetFieldAlias(DataField.OperatorName),
                    fieldsTable.GetFieldAlias(DataField.OperationQuantitySum),
                    fieldsTable.GetFieldAlias(DataField.OperationSum),
                    fieldsTable.GetFieldAlias(DataField.OperationVATSum)
                });

            return this.ExecuteDataQuery(querySet, qryText);

        }

        /// <summary>
        /// Sums amount and VAT of sale lines (OperType 2) per sale number, date, partner and goods.
        /// The point-of-sale and operator names are outside the GROUP BY, so each group shows the
        /// value from one of its rows. The VAT flag is not consulted.
        /// </summary>
        public override DataQueryResult ReportSalesByTotal(DataQueryResult querySet)
        {
            string qryText =
                @"
                SELECT operations.Acct as {0}, operations.Date as {1}, goods.Code as {2}, goods.Name as {3},
                 goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3,
                 objects.Name as {4},  partners.Company, users.Name as {5},
                 SUM(operations.Qtty * operations.PriceOut) as {6},
                 SUM(operations.Qtty * operations.VatOut) as {7}
                FROM ((((operations LEFT JOIN objects ON operations.ObjectID = objects.ID)
                 LEFT JOIN partners ON operations.PartnerID = partners.ID)
                 LEFT JOIN goods ON operations.GoodID = goods.ID)
                 LEFT JOIN users ON operations.OperatorID = users.ID)
                WHERE (operations.OperType = 2)
                GROUP BY operations.Acct, operations.Date, partners.Company,
                 goods.Code, goods.Name, goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3";

            // Eight aliases fill {0} to {7}; the amount sum uses the SaleSum alias rather than
            // OperationSum.
            qryText = string.Format(
                qryText,
                new object[]
                {
                    fieldsTable.GetFieldAlias(DataField.OperationNumber),
                    fieldsTable.GetFieldAlias(DataField.OperationDate),
                    fieldsTable.GetFieldAlias(DataField.GoodsCode),
                    fieldsTable.GetFieldAlias(DataField.GoodsName),
                    fieldsTable.GetFieldAlias(DataField.PointOfSaleName),
                    fieldsTable.GetFieldAlias(DataField.OperatorName),

                    fieldsTable.GetFieldAlias(DataField.SaleSum),
                    fieldsTable.GetFieldAlias(DataField.OperationVATSum)
                });

            return this.ExecuteDataQuery(querySet, qryText);

        }

        /// <summary>
        /// Gives one row per sale number (OperType 2) with the names of its point of sale, partner,
        /// operator and user. It also shows the sale's summed total, where VAT is added only when
        /// the VAT flag says PriceOut excludes it, as in ReportOrders, plus the sale number and the
        /// UserRealTime column.
        /// </summary>
        public override DataQueryResult ReportSalesByUser(DataQueryResult querySet)
        {
            string qryText;
            if (querySet.VATIsIncluded)
                qryText =
                    @"
                    SELECT objects.Name as {0}, objects.Name2 as {1}, partners.Company as {2}, partners.Company2 as {3},
                     users1.Name as {4}, users1.Name2 as {5}, users2.Name as {6}, users2.Name2 as {7},
                     SUM(operations.Qtty * operations.PriceOut) as {8},
                     operations.Acct as {9}, operations.UserRealTime as {10}
                    FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID) INNER JOIN objects ON operations.ObjectID = objects.ID)
                     LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                     LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                    WHERE operations.OperType = 2
                    GROUP BY operations.Acct,objects.Name, objects.Name2, partners.Company, partners.Company2";
            else
                qryText =
                    @"
                    SELECT objects.Name as {0}, objects.Name2 as {1}, partners.Company as {2}, partners.Company2 as {3},
                     users1.Name as {4}, users1.Name2 as {5}, users2.Name as {6}, users2.Name2 as {7},
                     SUM(operations.Qtty * (operations.PriceOut + operations.VATOut)) as {8},
                     operations.Acct as {9}, operations.UserRealTime as {10}
                    FROM ((((operations INNER JOIN partners ON operations.PartnerID = partners.ID) INNER JOIN objects ON operations.ObjectID = objects.ID)
                     LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
                     LEFT JOIN users as users2 ON operations.UserID = users2.ID)
                    WHERE operations.OperType = 2
                    GROUP BY operations.Acct,objects.Name, objects.Name2, partners.Company, partners.Company2";

            // Eleven aliases fill {0} to {10}; the last two label the sale number and the
            // UserRealTime timestamp.
            qryText = string.Format(
                qryText,
                new object[]
                {
                    fieldsTable.GetFieldAlias(DataField.OperationPointOfSale),
                    fieldsTable.GetFieldAlias(DataField.OperationPointOfSale2),
                    fieldsTable.GetFieldAlias(DataField.OperationPartner),
                    fieldsTable.GetFieldAlias(DataField.OperationPartner2),

                    fieldsTable.GetFieldAlias(DataField.OperationOperator),
                    fieldsTable.GetFieldAlias(DataField.OperationOperator2),
                    fieldsTable.GetFieldAlias(DataField.OperationUser),
                    fieldsTable.GetFieldAlias(DataField.OperationUser2),
                    fieldsTable.GetFieldAlias(DataField.OperationTotal),

                    fieldsTable.GetFieldAlias(DataField.OperationNumber),
                    fieldsTable.GetFieldAlias(DataField.OperationTimeStamp)
                });

            // Runs the report through the same ExecuteDataQuery path as the other reports, passing
            // the caller's querySet.
            return this.ExecuteDataQuery(querySet, qryText);
        }
    }
}

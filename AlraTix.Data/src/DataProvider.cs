/*
 * Sets out the operations every concrete provider must supply and holds what they share: the
 * calling thread's open transaction, row-to-object mapping and the CommandExecuted notification.
 * Transactions are kept per managed thread id, and GetConnection(out transaction) hands a command
 * the thread's transaction connection if there is one, else a connection from the subclass.
 * ExecuteObject and ExecuteObjectArray run ExecuteDatatable and then convert the rows.
 * CreateObject fills the properties marked with DbColumnAttribute, finding each column by its
 * alias in fieldsTable. A subclass must therefore assign fieldsTable before any rows are mapped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using AlraTix.Data.Model;

namespace AlraTix.Data
{
    /// <summary>
    /// Base of the data providers: what every provider offers, and what they share.
    /// </summary>
    public abstract class DataProvider
    {
        /// <summary>
        /// Field translations of the provider
        /// </summary>
        protected FieldTranslationCollection fieldsTable;

        /// <summary>
        /// Open transactions keyed by managed thread id, so each thread sees only its own; every
        /// access locks the dictionary because several threads may begin or end transactions at the
        /// same time.
        /// </summary>
        private readonly Dictionary<int, TransactionContext> transactions = new Dictionary<int, TransactionContext>();
        private bool disableConnectionLostErrors;

        /// <summary>
        /// Raised after each command, with the command, its start time and its parameters
        /// </summary>
        public event DataCommandEventHandler CommandExecuted;

        #region Connection

        public abstract string Server { get; set; }
        public abstract string User { get; set; }
        public abstract string Password { get; set; }
        public abstract string Database { get; set; }
        public abstract int ConnectTimeout { get; set; }
        /// <summary>
        /// Command timeout, in seconds
        /// </summary>
        public abstract int CommandTimeout { get; set; }
        public abstract string ConnString { get; set; }
        public abstract string ProviderVersion { get; }
        internal abstract FieldTranslationCollection FieldTranslation { get; }

        /// <summary>
        /// When set, a lost connection makes commands return their empty result instead of throwing
        /// </summary>
        public bool DisableConnectionLostErrors
        {
            get { return disableConnectionLostErrors; }
            set { disableConnectionLostErrors = value; }
        }

        public abstract bool TryConnect();
        public abstract void Disconnect();
        /// <summary>
        /// Hands out a connection that belongs to no transaction; commands that must join the
        /// thread's transaction go through GetConnection(out transaction) instead.
        /// </summary>
        protected abstract object GetConnection();

        /// <summary>
        /// The connection and transaction of the calling thread's open transaction, else a new
        /// connection and a null transaction
        /// </summary>
        protected object GetConnection(out object transaction)
        {
            // The context is used after the lock is released; this holds because the setter always
            // keys by the current thread, so only this thread can replace or remove its own entry.
            TransactionContext context = ThreadTransactionContext;
            if (context == null)
            {
                transaction = null;
                // With no transaction open, the connection comes straight from the subclass and is
                // not shared with any transaction, so the caller is responsible for it.
                return GetConnection();
            }

            // Inside a transaction both values come from the context, so a command on this thread
            // runs on the transaction's connection instead of opening another.
            transaction = context.Transaction;
            return context.Connection;
        }

        #endregion Connection

        #region Database

        public abstract string GetScript(string scriptFile);
        public abstract void CreateDatabase(string dbName, ProgressCallback pCallback);
        public abstract void CreateDatabase(string dbName);
        public abstract string[] GetDatabases();
        public abstract bool CheckDatabase();
        public abstract string GetVersion();
        public abstract bool CheckCompatable(string sourceVersion);

        /// <summary>
        /// The name made safe to put into a script between name quotes: the quote and the
        /// statement separator are dropped
        /// </summary>
        protected string FilterSqlParameter(string value)
        {
            // Every backtick and semicolon is removed and nothing else is touched; for example
            // "my`db;" becomes "mydb". A null value throws ArgumentNullException from
            // Regex.Replace.
            return Regex.Replace(value, "[`;]", string.Empty);
        }

        #endregion Database

        #region Transaction

        /// <summary>
        /// The open transaction of the calling thread; null when none
        /// </summary>
        protected TransactionContext ThreadTransactionContext
        {
            get
            {
                TransactionContext context;
                // TryGetValue leaves context null when the thread has no entry, and that null is
                // how callers tell that no transaction is open.
                lock (transactions)
                    transactions.TryGetValue(Thread.CurrentThread.ManagedThreadId, out context);
                return context;
            }
            set
            {
                lock (transactions)
                {
                    // Assigning null removes the entry instead of storing null, so the dictionary
                    // holds only open transactions and ending one frees the thread's slot.
                    if (value == null)
                        transactions.Remove(Thread.CurrentThread.ManagedThreadId);
                    else
                        transactions[Thread.CurrentThread.ManagedThreadId] = value;
                }
            }
        }

        public abstract bool IsTransactionOpen { get; }
        public abstract void BeginTransaction();
        public abstract void CommitTransaction();
        public abstract void RollbackTransaction();

        #endregion Transaction

        #region Execution

        public abstract DataTable ExecuteDatatable(string commandText, params DbParam[] parameters);
        public abstract IDataReader ExecuteReader(string commandText, params DbParam[] parameters);
        public abstract object ExecuteScalar(string commandText, params DbParam[] parameters);
        public abstract int ExecuteNonQuery(string commandText, params DbParam[] parameters);

        protected void OnCommandExecuted(string command, DateTime start, DbParam[] parameters)
        {
            // Copying the delegate to a local means that a handler removed by another thread
            // between the check and the call cannot cause a NullReferenceException.
            DataCommandEventHandler handler = CommandExecuted;
            if (handler != null)
                handler(this, new DataCommandEventArgs(command, start, parameters));
        }

        /// <summary>
        /// The query's rows as T objects, read when first needed
        /// </summary>
        protected LazyListModel<T> ExecuteLazyModel<T>(string commandText, params DbParam[] parameters) where T : new()
        {
            // Only builds the model from this provider, the command text and the parameters; the
            // query is not run here.
            return new LazyListModel<T>(this, commandText, parameters);
        }

        /// <summary>
        /// The first row as a T object; default(T) when there is none
        /// </summary>
        protected T ExecuteObject<T>(string commandText, params DbParam[] parameters) where T : new()
        {
            // The whole result is read into a table although only the first row is used; with no
            // rows, a reference type T gives null.
            DataTable table = ExecuteDatatable(commandText, parameters);
            return table.Rows.Count > 0 ? CreateObject<T>(table.Rows[0]) : default(T);
        }

        /// <summary>
        /// The first column of each row
        /// </summary>
        protected T[] ExecuteObjectArray<T>(string commandText, params DbParam[] parameters)
        {
            DataTable table = ExecuteDatatable(commandText, parameters);
            // The array length follows the row count, so an empty result gives an empty array,
            // never null. A DBNull cell converts to null, and for a value type T the cast then
            // throws NullReferenceException.
            T[] result = new T[table.Rows.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = (T)ConvertValue(table.Rows[i][0], typeof(T));
            return result;
        }

        /// <summary>
        /// A T object whose mapped properties are set from the row's columns named by their
        /// fields' aliases
        /// </summary>
        internal T CreateObject<T>(DataRow row) where T : new()
        {
            T obj = new T();
            // Each mapped property is looked up by its field's alias. A column that is missing
            // from the result, or that holds DBNull, leaves the property at the value the
            // constructor gave it, so a select may return only some of the fields.
            foreach (KeyValuePair<PropertyInfo, DataField> mapped in DbColumnAttribute.GetMappedProperties(typeof(T)))
            {
                // A field that was never added to fieldsTable makes the dictionary lookup throw
                // KeyNotFoundException, and a null fieldsTable throws NullReferenceException.
                string alias = fieldsTable.GetFieldAlias(mapped.Value);
                if (row.Table.Columns.Contains(alias) && row[alias] != DBNull.Value)
                    mapped.Key.SetValue(obj, ConvertValue(row[alias], mapped.Key.PropertyType), null);
            }
            return obj;
        }

        private static object ConvertValue(object value, Type type)
        {
            if (value == DBNull.Value)
                return null;

            // Convert.ChangeType cannot target Nullable<T>, so nullable types are converted to
            // their underlying type. For example, a decimal 5 read into an int? property becomes a
            // boxed int 5, which SetValue accepts.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            // InvariantCulture keeps conversions from text to numbers and dates independent of the
            // machine's culture; "1.5" becomes 1.5 even where the comma is the decimal separator.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        #endregion Execution

        #region Data management

        public abstract long GetQueryRowsCount(string commandText, params DbParam[] parameters);
        public abstract string GetQueryWithSort(string commandText, DbField sortField, SortDirection direction);
        public abstract string GetQueryWithFilter(string commandText, IList<DbField> filterFields, string filter, out DbParam[] pars);
        internal abstract SqlHelper GetSqlHelper();

        #endregion Data management

        #region Application log, cash book and company

        public abstract LazyListModel<T> GetLastApplicationLogEntries<T>(int? userId, int? maxEntries) where T : new();
        public abstract void AddApplicationLogEntry(string message, int userId, DateTime timeStamp);
        public abstract DataQueryResult ReportAppLogEntries(DataQueryResult querySet);
        public abstract bool AddUpdateCashBookEntry(object cashBookEntryObject);
        public abstract LazyListModel<T> GetAllCompanyRecords<T>() where T : new();

        #endregion

        #region Sales and stock takings

        public abstract LazyListModel<T> GetAllSales<T>() where T : new();
        public abstract Dictionary<long, bool> GetAllSaleIdsWithInvoices();
        public abstract T GetSaleById<T>(int saleId) where T : new();
        public abstract LazyListModel<T> GetSaleDetailsById<T>(int saleId) where T : new();
        public abstract int CreateNewSaleId();
        public abstract void DeleteSaleId(int saleId);
        public abstract void AddUpdateSale(object saleObject, object[] saleDetailObjects, bool allowNegativeQty);
        public abstract LazyListModel<T> GetAllStockTakings<T>() where T : new();
        public abstract T GetStockTakingById<T>(int stockTakingId) where T : new();

        #endregion

        #region Reports

        public abstract DataQueryResult ReportOrders(DataQueryResult querySet);
        public abstract DataQueryResult ReportSales(DataQueryResult querySet);
        public abstract DataQueryResult ReportSalesByGoods(DataQueryResult querySet);
        public abstract DataQueryResult ReportSalesByPartners(DataQueryResult querySet);
        public abstract DataQueryResult ReportSalesByPointsOfSale(DataQueryResult querySet);
        public abstract DataQueryResult ReportSalesByTotal(DataQueryResult querySet);
        public abstract DataQueryResult ReportSalesByUser(DataQueryResult querySet);

        #endregion
    }
}

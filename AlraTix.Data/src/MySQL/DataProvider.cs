/*
 * Implements the MySQL data provider. It keeps connection settings and converts them to and from a
 * connection string, and opens a new MySqlConnection per command unless a transaction context is
 * open. Statements run through ExecuteReader on the calling thread, or, for DataTable fills, on a
 * single background worker thread that TryCommand bounds with a timeout. The fieldsTable built in
 * the constructor maps each DataField to a table, column and alias, and the query helpers use it
 * to rewrite SELECT text for counting, sorting, word search and report filters. The application
 * log, cashbook upsert and database creation from embedded scripts are built on these execution
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Reflection;
using System.IO;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

using AlraTix.Data;
using AlraTix.Data.SQL;
using AlraTix.Data.Model;

namespace AlraTix.Data.MySQL {
	public partial class DataProvider : global::AlraTix.Data.DataProvider {
		/// <summary>
		/// Connection settings. The ConnString getter rebuilds the connection string from these
		/// fields on every read, and its setter parses a string back into them.
		/// </summary>
		private string server = string.Empty;
		private string user = string.Empty;
		private string password = string.Empty;
		private string database = string.Empty;
		/// <summary>
		/// Seconds, written into the connection string as connection timeout; a negative value
		/// leaves the key out.
		/// </summary>
		private int connectTimeout = 5;
		/// <summary>
		/// Seconds. TryCommand waits commandTimeout * 1000 milliseconds, so the default 10000 gives
		/// 10,000,000 ms, about 2 hours 47 minutes. ExecuteReader also passes this value to each
		/// DataReaderWrapper.
		/// </summary>
		private int commandTimeout = 10000;

		#region Job executer
		//------------------------------------------------------
		private object syncRoot = new object();
		/// <summary>
		/// Guards the worker field, which TryCommand, Disconnect and EndCommand all read or
		/// replace. TryCommand also holds syncRoot for its whole run, so only one command uses the
		/// worker at a time.
		/// </summary>
		private object workerSyncRoot = new object();
		/// <summary>
		/// Auto-reset: each Set releases the waiting worker for one command and the event clears
		/// itself, so the worker blocks again until the next TryCommand.
		/// </summary>
		private AutoResetEvent startCommandEvent = new AutoResetEvent(false);
		/// <summary>
		/// Signalled by EndCommand. TryCommand resets it before starting a command so that a
		/// leftover signal cannot end the next wait early.
		/// </summary>
		private AutoResetEvent endCommandEvent = new AutoResetEvent(false);

		/// <summary>
		/// Cache only: the ConnString getter overwrites it from the individual fields before
		/// returning.
		/// </summary>
		private string connString;

		/// <summary>
		/// Null until TryCommand starts a worker. It is set back to null whenever a worker is
		/// aborted, so the next command starts a fresh thread.
		/// </summary>
		private Thread worker;
		/// <summary>
		/// The delegate the worker runs next; TryCommand writes it before it signals
		/// startCommandEvent.
		/// </summary>
		private CommandWrapper workerCommand;
		/// <summary>
		/// Written by EndCommand on the worker thread and read by TryCommand after endCommandEvent
		/// fires; null means the command finished without error.
		/// </summary>
		private Exception lastException;

		// Public Methods
		public override LazyListModel<T> GetLastApplicationLogEntries<T>(int? userId, int? maxEntries) {
			// Example: userId 7 and maxEntries 20 give SELECT <aliases> FROM applicationlog WHERE
			// applicationlog.UserID = ?userId ORDER BY UserRealTime Desc LIMIT ?maxEntries, with
			// two parameters. The clauses are appended in the order SQL requires.
			StringBuilder query = new StringBuilder(string.Format("SELECT {0} FROM applicationlog", AppLogDefaultAliases()));
			List<DbParam> parameters = new List<DbParam>();

			if (userId.HasValue) {
				query.AppendFormat(" WHERE applicationlog.UserID = ?userId");
				parameters.Add(new DbParam("?userId", userId.Value));
			}

			// Newest entries come first, so LIMIT keeps the most recent ones.
			query.Append(" ORDER BY UserRealTime Desc");

			if (maxEntries.HasValue) {
				query.AppendFormat(" LIMIT ?maxEntries");
				parameters.Add(new DbParam("?maxEntries", maxEntries.Value));
			}

			return ExecuteLazyModel<T>(query.ToString(), parameters.ToArray());
		}

		public override void AddApplicationLogEntry(string message, int userId, DateTime timeStamp) {
			// Messages longer than 250 characters are cut to their first 250. A null message fails
			// here on Length.
			if (message.Length > 250)
				message = message.Substring(0, 250);

			ExecuteNonQuery("INSERT INTO applicationlog SET Message = ?message, UserID = ?userId, UserRealTime = ?timeStamp"
				, new DbParam("?message", message), new DbParam("?userId", userId), new DbParam("?timeStamp", timeStamp));
		}

		public override DataQueryResult ReportAppLogEntries(DataQueryResult querySet) {
			// The LEFT JOIN keeps log rows whose UserID matches no user, giving them a null
			// operator name. Each column is aliased from fieldsTable so that ExecuteDataQuery can
			// map the result columns back to DataFields.
			string query = string.Format(@"
                SELECT applicationlog.Message as {0}, users.Name as {1}, applicationlog.UserRealTime as {2}
                FROM applicationlog LEFT JOIN users ON applicationlog.UserID = users.ID"
					, fieldsTable.GetFieldAlias(DataField.AppLogMessage)
					, fieldsTable.GetFieldAlias(DataField.OperatorName)
					, fieldsTable.GetFieldAlias(DataField.AppLogTimeStamp));

			return ExecuteDataQuery(querySet, query);
		}

		private string AppLogDefaultAliases() {
			// Produces one "table.column as alias" item each for the log id, message, user id and
			// time stamp.
			return GetAliasesString(new DataField[] { DataField.AppLogId, DataField.AppLogMessage, DataField.AppLogUserId, DataField.AppLogTimeStamp });
		}

		public override bool AddUpdateCashBookEntry(object cashBookEntryObject) {
			SqlHelper sqlHelper = new SqlHelper(fieldsTable);
			bool isInsert = false;
			// SqlHelper turns the entry object's fields into parameters, including the ?ID used by
			// the existence check below.
			sqlHelper.AddObject(cashBookEntryObject);

			// COUNT(*) decides between update and insert: 1 means the row exists, 0 means it does
			// not, and any other count throws. The cast to long matches MySQL returning COUNT as a
			// 64-bit integer.
			long affectedRows = (long)ExecuteScalar("SELECT count(*) FROM cashbook WHERE ID = ?ID", sqlHelper.Parameters);

			if (affectedRows == 1) {
				// GetSetStatement receives CashEntryNumber, a field that InitFieldNames maps to no
				// table or column.
				affectedRows = ExecuteNonQuery(string.Format("UPDATE cashbook {0} WHERE ID = ?ID", sqlHelper.GetSetStatement(DataField.CashEntryNumber)), sqlHelper.Parameters);
				if (affectedRows != 1) throw new Exception("Unable to update operation detail.");
			} else if (affectedRows == 0) {
				affectedRows = ExecuteNonQuery(string.Format("INSERT INTO cashbook {0}", sqlHelper.GetSetStatement(DataField.CashEntryNumber)), sqlHelper.Parameters);
				if (affectedRows != 1) throw new Exception("Unable to insert cashbook entry.");
				isInsert = true;
			} else throw new Exception("Wrong number of cashbook entries found with the given Id.");

			// True only when a new row was inserted; an update returns false.
			return isInsert;
		}
		#region Connection Properties

		public override string Server {
			get { return server; }
			set { server = value; }
		}

		public override string User {
			get { return user; }
			set { user = value; }
		}

		public override string Password {
			get { return password; }
			set { password = value; }
		}

		public override string Database {
			get { return database; }
			set { database = value; }
		}

		public override int ConnectTimeout {
			get { return connectTimeout; }
			set { connectTimeout = value; }
		}

		public override int CommandTimeout {
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}

		/// <summary>
		/// Reading rebuilds the string from the fields, and setting parses it into them. Keys the
		/// parser does not know are therefore lost, and keys missing from a new string keep their
		/// old field values. Example: with every field at its default, setting
		/// server=db;uid=app;pooling=false and reading it back gives server=db;uid=app;connection
		/// timeout=5;character set=utf8;.
		/// </summary>
		public override string ConnString {
			get {
				RecalculateConnectionString();
				return connString;
			}
			set {
				connString = value;
				RecalculateConnectionProperties();
			}
		}

		/// <summary>
		/// CheckCompatable compares a database's version string with this value by exact string
		/// equality.
		/// </summary>
		public override string ProviderVersion {
			get { return "3.06"; }
		}

		/// <summary>
		/// Exposes the same fieldsTable instance that the constructor builds.
		/// </summary>
		internal override FieldTranslationCollection FieldTranslation {
			get { return fieldsTable; }
		}
		#endregion Connection Properties
		#endregion Job executer

		#region .ctor

		/// <summary>
		/// fieldsTable is created with "?" and a backtick and must be filled before any query
		/// helper runs. Every other constructor chains here first for that reason.
		/// </summary>
		public DataProvider() {
			this.fieldsTable = new FieldTranslationCollection("?", "`");
			InitFieldNames();
			InitUpgradeTable();
		}

		/// <summary>
		/// The connection string goes through the ConnString setter, which fills the individual
		/// fields.
		/// </summary>
		public DataProvider(string connectionString) : this() { ConnString = connectionString; }
		public DataProvider(string server, string user, string pass) : this() {
			Server = server;
			User = user;
			Password = pass;
		}
		public DataProvider(string server, string user, string pass, string database) : this() {
			Server = server;
			User = user;
			Password = pass;
			Database = database;
		}

		#endregion .ctor

		/// <summary>
		/// Loop run by the single background thread that TryCommand starts. Each start signal runs
		/// the current workerCommand once and then signals completion. Any exception ends the loop
		/// and the thread. The finally block still sets endCommandEvent, so the waiting caller
		/// wakes at once instead of waiting out the timeout. A thread that TryCommand or Disconnect
		/// has already replaced stores no error and signals nothing (see EndCommand).
		/// </summary>
		private void Worker() {
			Exception error = null;
			try {

				while (true) {
					// Blocks until TryCommand sets startCommandEvent.
					startCommandEvent.WaitOne();
					if (workerCommand != null) {
						workerCommand();
					}
					// Signals success. A command that throws skips this line, and the finally
					// block signals with the error instead.
					EndCommand(null);
				}
			} catch (ThreadAbortException) {
				// Is ok
			} catch (MySqlException ex) {
				// Ignoring abort exceptions
				string lowered = ex.Message.ToLower();
				// A MySqlException whose message mentions both thread and abort is treated like an
				// abort. error stays null, so the waiting caller gets no exception from it.
				if (!lowered.Contains("thread") || !lowered.Contains("abort"))
					error = ex;
			} catch (Exception ex) {
				error = ex;
			} finally {
				EndCommand(error);
			}
		}

		/// <summary>
		/// Stores the worker's error and signals completion, but only while the calling thread is
		/// still the provider's worker. An aborted worker's late error or completion would otherwise
		/// reach the next command, which has already cleared lastException and reset endCommandEvent.
		/// </summary>
		private void EndCommand(Exception error) {
			lock (workerSyncRoot) {
				if (worker != Thread.CurrentThread)
					return;

				lastException = error;
				endCommandEvent.Set();
			}
		}

		#region Database Table Field translation

		private void InitFieldNames() {
			// A field read through a join or computed by a select has no column of its own, but one
			// that the reports read from a table alias (users1, users2) has that alias's column.
			fieldsTable.Add(DataField.AppLogId, "applicationlog", "ID");
			fieldsTable.Add(DataField.AppLogMessage, "applicationlog", "Message");
			fieldsTable.Add(DataField.AppLogUserId, "applicationlog", "UserID");
			fieldsTable.Add(DataField.AppLogTimeStamp, "applicationlog", "UserRealTime");

			fieldsTable.Add(DataField.CashEntryId, "cashbook", "ID");
			fieldsTable.Add(DataField.CashEntryNumber, null, null);
			fieldsTable.Add(DataField.CashEntryDate, "cashbook", "Date");
			fieldsTable.Add(DataField.CashEntryDescription, "cashbook", "Description");
			fieldsTable.Add(DataField.CashEntryAmount, "cashbook", "Amount");

			fieldsTable.Add(DataField.CompanyId, "registration", "ID");
			fieldsTable.Add(DataField.CompanyName, "registration", "Name");
			fieldsTable.Add(DataField.CompanyCode, "registration", "Code");
			fieldsTable.Add(DataField.CompanyAddress, "registration", "Address");

			fieldsTable.Add(DataField.GoodsCode, "goods", "Code");
			fieldsTable.Add(DataField.GoodsName, "goods", "Name");
			fieldsTable.Add(DataField.GoodsBarCode1, "goods", "BarCode1");
			fieldsTable.Add(DataField.GoodsBarCode2, "goods", "BarCode2");
			fieldsTable.Add(DataField.GoodsBarCode3, "goods", "BarCode3");
			fieldsTable.Add(DataField.GoodsCatalog1, "goods", "Catalog1");
			fieldsTable.Add(DataField.GoodsCatalog2, "goods", "Catalog2");
			fieldsTable.Add(DataField.GoodsCatalog3, "goods", "Catalog3");

			fieldsTable.Add(DataField.PartnerName, "partners", "Company");
			fieldsTable.Add(DataField.PartnerName2, "partners", "Company2");
			fieldsTable.Add(DataField.PointOfSaleName, "objects", "Name");
			fieldsTable.Add(DataField.PointOfSaleName2, "objects", "Name2");
			fieldsTable.Add(DataField.OperatorName, "users", "Name");

			// Operation header fields and the detail fields below both map to columns of the
			// single operations table.
			fieldsTable.Add(DataField.OperationType, "operations", "OperType");
			fieldsTable.Add(DataField.OperationNumber, "operations", "Acct");
			fieldsTable.Add(DataField.OperationPointOfSaleId, "operations", "ObjectID");
			fieldsTable.Add(DataField.OperationPointOfSale, null, null);
			fieldsTable.Add(DataField.OperationPointOfSale2, null, null);
			fieldsTable.Add(DataField.OperationPartnerId, "operations", "PartnerID");
			fieldsTable.Add(DataField.OperationPartner, null, null);
			fieldsTable.Add(DataField.OperationPartner2, null, null);
			fieldsTable.Add(DataField.OperationOperatorId, "operations", "OperatorID");
			fieldsTable.Add(DataField.OperationOperator, "users1", "Name");
			fieldsTable.Add(DataField.OperationOperator2, "users1", "Name2");
			fieldsTable.Add(DataField.OperationUserId, "operations", "UserID");
			fieldsTable.Add(DataField.OperationUser, "users2", "Name");
			fieldsTable.Add(DataField.OperationUser2, "users2", "Name2");
			fieldsTable.Add(DataField.OperationTimeStamp, "operations", "UserRealTime");
			fieldsTable.Add(DataField.OperationReferenceId, "operations", "ReferenceID");
			fieldsTable.Add(DataField.OperationDate, "operations", "Date");
			fieldsTable.Add(DataField.OperationQuantitySum, null, null);
			fieldsTable.Add(DataField.OperationSum, null, null);
			fieldsTable.Add(DataField.OperationVATSum, null, null);
			fieldsTable.Add(DataField.OperationTotal, null, null);
			fieldsTable.Add(DataField.SaleSum, null, null);

			fieldsTable.Add(DataField.OperationDetailId, "operations", "ID");
			fieldsTable.Add(DataField.OperationDetailGoodsId, "operations", "GoodID");
			fieldsTable.Add(DataField.OperationDetailGoods, null, null);
			fieldsTable.Add(DataField.OperationDetailGoods2, null, null);
			fieldsTable.Add(DataField.OperationDetailGoodsGroupId, null, null);
			fieldsTable.Add(DataField.OperationDetailMeasUnit, null, null);
			fieldsTable.Add(DataField.OperationDetailQuantity, "operations", "Qtty");
			fieldsTable.Add(DataField.OperationDetailPriceIn, "operations", "PriceIn");
			fieldsTable.Add(DataField.OperationDetailPriceOut, "operations", "PriceOut");
			fieldsTable.Add(DataField.OperationDetailPrice, null, null);
			fieldsTable.Add(DataField.OperationDetailDiscount, "operations", "Discount");
			fieldsTable.Add(DataField.OperationDetailCurrencyId, "operations", "CurrencyID");
			fieldsTable.Add(DataField.OperationDetailLot, "operations", "Lot");
			fieldsTable.Add(DataField.OperationDetailLotId, "operations", "LotID");
			fieldsTable.Add(DataField.OperationDetailNote, "operations", "Note");
			fieldsTable.Add(DataField.OperationDetailVatIn, "operations", "VATIn");
			fieldsTable.Add(DataField.OperationDetailVatOut, "operations", "VATOut");
			fieldsTable.Add(DataField.OperationDetailVAT, null, null);
			fieldsTable.Add(DataField.OperationDetailSign, "operations", "Sign");
			fieldsTable.Add(DataField.OperationDetailSum, null, null);
			fieldsTable.Add(DataField.OperationDetailVATSum, null, null);
			fieldsTable.Add(DataField.OperationDetailTotal, null, null);
		}

		/// <summary>
		/// Empty; the constructor still calls it.
		/// </summary>
		private void InitUpgradeTable() {
		}

		#endregion Database Table Field translation

		#region Connection

		/// <summary>
		/// Opens a connection only to test the settings and closes it at once. It returns true on
		/// success and otherwise throws: an exception when Server or User is empty,
		/// DBConnectionLostException on a socket error, or whatever MySqlConnection.Open raised.
		/// </summary>
		public override bool TryConnect() {
			MySqlConnection conn = null;
			if (!CheckConnectionParameters())
				throw new Exception("The connection parameters are not properly set.");

			try {
				conn = (MySqlConnection)GetConnection();
				return true;
			} finally {
				if (conn != null)
					conn.Close();
			}
		}

		/// <summary>
		/// Aborts the worker thread and clears the field so the next TryCommand starts a new one.
		/// Connections and open transactions are not touched.
		/// </summary>
		public override void Disconnect() {
			lock (workerSyncRoot) {
				if (worker != null) {
					worker.Abort();
					worker = null;
				}
			}
		}

		/// <summary>
		/// Recalculates the ConnectionString string from individual connection parameters
		/// </summary>
		private void RecalculateConnectionString() {
			// Example: server db, user app, an empty password, database shop and the default
			// timeout give server=db;uid=app;database='shop';connection timeout=5;character
			// set=utf8;. Empty fields are left out, and the utf8 character set is always added.
			StringBuilder buffer = new StringBuilder();

			if (!string.IsNullOrEmpty(server))
				buffer.AppendFormat("server={0};", server);
			if (!string.IsNullOrEmpty(user))
				buffer.AppendFormat("uid={0};", user);
			if (!string.IsNullOrEmpty(password))
				buffer.AppendFormat("password={0};", password);
			if (!string.IsNullOrEmpty(database))
				buffer.AppendFormat("database='{0}';", database);
			if (connectTimeout >= 0)
				buffer.AppendFormat("connection timeout={0};", connectTimeout);

			buffer.Append("character set=utf8;");

			connString = buffer.ToString();
		}

		/// <summary>
		/// Recalculates the individual connection parameters from the ConnectionString string
		/// </summary>
		private void RecalculateConnectionProperties() {
			string[] keyvalue;
			// Keys are trimmed and matched case-insensitively. Unknown keys are ignored, and the
			// fields they would set keep their current values.
			foreach (string part in connString.Split(new char[] { ';' })) {
				keyvalue = part.Split(new char[] { '=' });
				// A part with no '=' or with more than one, such as a password containing '=', is
				// skipped entirely.
				if (keyvalue.Length != 2) {
					continue;
				}

				string val = keyvalue[1].Trim();

				switch (keyvalue[0].Trim().ToLower()) {
				case "server":
					server = val;
					break;

				case "user id":
				case "uid":
					user = val;
					break;

				case "password":
					password = val;
					break;

				case "database":
					// RecalculateConnectionString quotes the name, so the quotes are taken off.
					database = val.Trim('\'');
					break;

				case "connection timeout":
					// int.TryParse sets connectTimeout to 0 when the value is not a number.
					int.TryParse(val, out connectTimeout);
					break;
				}
			}
		}

		#endregion Connection

		#region Connection parameters

		/// <summary>
		/// Only Server and User are required; an empty password or database still passes.
		/// </summary>
		private bool CheckConnectionParameters() {
			if (Server.Length == 0)
				return false;
			if (User.Length == 0)
				return false;
			return true;
		}

		#endregion Connection parameters

		#region Sql generation

		/// <summary>
		/// Joins one "table.column as alias" item per field with commas, all three parts taken from
		/// fieldsTable. No fields give an empty string.
		/// </summary>
		public string GetAliasesString(params DataField[] fields) {
			StringBuilder selectBuilder = new StringBuilder();

			foreach (DataField field in fields) {
				if (selectBuilder.Length > 0)
					selectBuilder.Append(",");

				DbField dbField = new DbField(field);
				selectBuilder.AppendFormat("{0}.{1} as {2}", fieldsTable.GetFieldTable(dbField), fieldsTable.GetFieldName(dbField), fieldsTable.GetFieldAlias(dbField));
			}

			return selectBuilder.ToString();
		}

		#endregion Sql generation

		#region Database scripting

		public override string GetScript(string scriptFile) {
			// Scripts are embedded resources named AlraTix.Data.MySQL.Scripts. followed by the
			// file name. A missing resource gives an ArgumentException whose message is the
			// parameter name.
			Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlraTix.Data.MySQL.Scripts." + scriptFile);
			if (stream == null)
				throw new ArgumentException("scriptFile");

			// Disposing the reader also disposes the resource stream.
			using (StreamReader reader = new StreamReader(stream)) {
				return reader.ReadToEnd();
			}
		}

		// Create, Upgrade, delete database
		public override void CreateDatabase(string dbName, ProgressCallback pCallback) {
			int i = 0;
			// The script is a format string, so each {0} in it becomes the database name after
			// FilterSqlParameter.
			string queryString = string.Format(GetScript("Init_Database.sql"), FilterSqlParameter(dbName));
			// Statements are split on every ';'. Blank pieces are skipped but still count toward
			// progress.
			string[] queries = queryString.Split(new char[] { ';' });
			try {
				for (i = 0; i < queries.Length; i++) {
					string query = queries[i];
					if (query.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim().Length > 0) {
						ExecuteNonQuery(query);
					}
					if (pCallback != null)
						pCallback((i * 100d) / (queries.Length - 1), query);
				}

				// CommitTransaction and RollbackTransaction act only if a transaction context is
				// open. Otherwise each statement has already run on its own connection and cannot
				// be rolled back.
				CommitTransaction();
			} catch (Exception ex) {
				RollbackTransaction();
				// The SQLSyntaxException carries the failing piece and its index. This also covers
				// errors raised by the progress callback.
				throw new SQLSyntaxException(queries[i], i, ex);
			}
		}

		public override void CreateDatabase(string dbName) {
			// The dialog is shown while the script runs and is disposed afterwards; its
			// ProgressCallback receives each step.
			using (MessageProgress progressDlg = new MessageProgress("Create new database", "Icons.DBNew24.png", string.Format("Creating database \"{0}\" ...", dbName))) {
				progressDlg.Show();
				CreateDatabase(dbName, new ProgressCallback(progressDlg.ProgressCallback));
			}
		}

		public override string[] GetDatabases() {
			// Server schemas and test are dropped from the list. List.Remove removes one match and
			// ignores names that are absent.
			List<string> databases = new List<string>(ExecuteObjectArray<string>("SHOW DATABASES"));
			databases.Remove("information_schema");
			databases.Remove("performance_schema");
			databases.Remove("mysql");
			databases.Remove("test");
			databases.Remove("sys");
			return databases.ToArray();
		}

		public override bool CheckDatabase() {
			try {
				// Any failure, including a lost connection, is reported as false.
				ExecuteDatatable("SHOW TABLES");
				return true;
			} catch {
				return false;
			}
		}

		public override string GetVersion() {
			// Reads the Version column of the system table; a non-string value fails the cast.
			return (string)ExecuteScalar("SELECT Version FROM system");
		}

		public override bool CheckCompatable(string sourceVersion) {
			return ProviderVersion == sourceVersion;
		}

		#endregion Database scripting

		#region Transaction
		// Transaction handling
		public override bool IsTransactionOpen {
			get { return ThreadTransactionContext != null; }
		}

		public override void BeginTransaction() {
			// Transactions do not nest: a call while one is open is ignored, and the first commit
			// or rollback ends it.
			if (ThreadTransactionContext != null) return;

			int threadId = Thread.CurrentThread.ManagedThreadId;
			// The connection opened here belongs to the transaction context; CommitTransaction or
			// RollbackTransaction closes it.
			MySqlConnection conn = (MySqlConnection)GetConnection();
			ThreadTransactionContext = new TransactionContext(threadId, conn.BeginTransaction(IsolationLevel.ReadCommitted), conn);
		}

		public override void CommitTransaction() {
			TransactionContext context = ThreadTransactionContext;
			if (context == null) return;

			MySqlTransaction trans = (MySqlTransaction)context.Transaction;
			// Commit and close happen before the context is cleared. If Commit throws, the context
			// stays set and a later RollbackTransaction can still end it.
			trans.Commit();
			MySqlConnection conn = (MySqlConnection)context.Connection;
			conn.Close();
			ThreadTransactionContext = null;
		}

		public override void RollbackTransaction() {
			TransactionContext context = ThreadTransactionContext;
			if (context == null) return;

			MySqlTransaction trans = (MySqlTransaction)context.Transaction;
			trans.Rollback();
			MySqlConnection conn = (MySqlConnection)context.Connection;
			conn.Close();
			ThreadTransactionContext = null;
		}
		#endregion Transaction

		#region Execution methods

		/// <summary>
		/// Runs cwDelegate on the worker thread and blocks the caller until the worker signals or
		/// commandTimeout seconds pass. On timeout the worker is aborted and
		/// DBConnectionLostException is thrown. On a stored error the worker is also aborted and
		/// the error rethrown, so each failure leaves no worker behind and the next call starts a
		/// new thread.
		/// </summary>
		private void TryCommand(CommandWrapper cwDelegate) {
			lock (syncRoot) {
				try {
					lastException = null;
					workerCommand = cwDelegate;
					// Reset before the worker is signalled so that only this command's completion
					// ends the wait.
					endCommandEvent.Reset();
					lock (workerSyncRoot) {
						// The worker is created on first use or after an abort.
						if (worker == null) {
							worker = new Thread(new ThreadStart(Worker));
							worker.Start();
						}
					}

					startCommandEvent.Set();
					// WaitOne takes milliseconds, hence the factor 1000 on the seconds value.
					if (!endCommandEvent.WaitOne(commandTimeout * 1000, false)) {
						lock (workerSyncRoot) {
							if (worker != null) {
								worker.Abort();
								worker = null;
							}
						}
						throw new DBConnectionLostException();
					} else {
						if (lastException != null) {
							lock (workerSyncRoot) {
								if (worker != null) {
									worker.Abort();
									worker = null;
								}
							}
							throw lastException;
						}
					}
				} catch (ThreadAbortException) {
					// Reached when the calling thread itself is aborted. The worker is aborted
					// too, and the runtime raises the ThreadAbortException again when the catch
					// block ends.
					lock (workerSyncRoot) {
						if (worker != null) {
							worker.Abort();
							worker = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// The fill runs on the worker thread through TryCommand, so commandTimeout bounds it.
		/// Every failure inside, including the DBConnectionLostException TryCommand throws on
		/// timeout, is wrapped in SQLSyntaxException. Failures while GetCommand opens the
		/// connection are raised as they are.
		/// </summary>
		public override DataTable ExecuteDatatable(string commandText, params DbParam[] parameters) {
			DataTable dt;
			MySqlConnection conn = null;
			try {
				MySqlCommand cmd = GetCommand(out conn, commandText, parameters);

				DateTime startTime = DateTime.Now;
				try {
					try {
						MySqlDataAdapter da = new MySqlDataAdapter(cmd);
						dt = new DataTable();

						TryCommand(() => da.Fill(dt));
					} catch (Exception ex) {
						throw new SQLSyntaxException(commandText, 1, ex);
					}
				} finally {
					// Runs whether or not the fill succeeded, with the start time taken before it.
					OnCommandExecuted(commandText, startTime, parameters);
				}

				cmd.Parameters.Clear();
			} finally {
				// conn is null when the command joined an open transaction, so the transaction's
				// connection stays open.
				if (conn != null)
					conn.Close();
			}
			return dt;
		}

		/// <summary>
		/// Unlike ExecuteDatatable, the reader runs on the calling thread with no worker timeout.
		/// Every MySqlException, not only a lost connection, becomes DBConnectionLostException.
		/// </summary>
		public override IDataReader ExecuteReader(string commandText, params DbParam[] parameters) {
			DataReaderWrapper reader = null;
			MySqlConnection conn;
			MySqlCommand cmd = GetCommand(out conn, commandText, parameters);

			DateTime startTime = DateTime.Now;
			try {
				try {
					// The reader wrapper takes ownership of the connection and the transaction
					// context. DataReader_Disposed closes or releases them, so this method
					// closes conn only when no reader was made.
					reader = new DataReaderWrapper(conn, ThreadTransactionContext, cmd.ExecuteReader(), commandTimeout);
					reader.Disposed += DataReader_Disposed;
				} catch (MySqlException ex) {
					throw new DBConnectionLostException(ex);
				}
			} finally {
				if (reader == null && conn != null)
					conn.Close();
				OnCommandExecuted(commandText, startTime, parameters);
			}

			cmd.Parameters.Clear();
			return reader;
		}

		/// <summary>
		/// Closes the wrapper's own connection when it has one, and hands a transaction connection
		/// back through the context's ReleaseConnection.
		/// </summary>
		private static void DataReader_Disposed(object sender, DataReaderDisposedEventArgs e) {
			MySqlConnection conn = e.Connection as MySqlConnection;
			if (conn != null)
				conn.Close();

			if (e.Context != null)
				e.Context.ReleaseConnection();
		}

		/// <summary>
		/// Returns the first column of the first row. It returns null when there are no rows, or
		/// when a lost connection is ignored because DisableConnectionLostErrors is set.
		/// </summary>
		public override object ExecuteScalar(string commandText, params DbParam[] parameters) {
			object result = null;
			try {
				using (IDataReader reader = ExecuteReader(commandText, parameters)) {
					if (reader == null)
						return result;

					if (reader.Read())  // e.g. select key from table limit 1
						result = reader.GetValue(0);
				}
			} catch (DBConnectionLostException) {
				if (!DisableConnectionLostErrors)
					throw;
			}

			return result;
		}

		/// <summary>
		/// Reads RecordsAffected from the reader wrapper. It returns 0 when a lost connection is
		/// ignored under DisableConnectionLostErrors.
		/// </summary>
		public override int ExecuteNonQuery(string commandText, params DbParam[] parameters) {
			int recordsAffected = 0;
			try {
				using (IDataReader reader = ExecuteReader(commandText, parameters)) {
					if (reader == null)
						return recordsAffected;

					recordsAffected = reader.RecordsAffected;
				}
			} catch (DBConnectionLostException) {
				if (!DisableConnectionLostErrors)
					throw;
			}

			return recordsAffected;
		}

		/// <summary>
		/// Opens a new connection on every call from a freshly rebuilt ConnString. Only a
		/// SocketException becomes DBConnectionLostException; other failures, such as a rejected
		/// login, propagate unchanged.
		/// </summary>
		protected override object GetConnection() {
			try {
				MySqlConnection conn = new MySqlConnection(ConnString);
				conn.Open();
				return conn;
			} catch (System.Net.Sockets.SocketException ex) {
				throw new DBConnectionLostException(ex);
			}
		}

		private MySqlCommand GetCommand(out MySqlConnection conn, string commandText, IEnumerable<DbParam> parameters) {
			object trans;
			MySqlConnection newConn = (MySqlConnection)GetConnection(out trans);
			MySqlCommand cmd = new MySqlCommand();
			cmd.Connection = newConn;
			cmd.Transaction = (MySqlTransaction)trans;
			cmd.CommandText = commandText;
			cmd.CommandType = CommandType.Text;

			if (parameters != null) {
				foreach (DbParam parameter in parameters) {
					// Each DbParam is copied by name and value, and names keep the ? prefix used
					// in the SQL text.
					cmd.Parameters.Add(new MySqlParameter(parameter.ParameterName, parameter.Value));
				}
			}
			// When a transaction is open the caller gets a null conn, so it will not close the
			// connection the transaction uses. Otherwise the caller owns newConn and must close
			// it.
			conn = (trans == null) ? newConn : null;
			return cmd;
		}

		#endregion Execution methods

		#region Data managment
		// Get query string
		public override long GetQueryRowsCount(string commandText, params DbParam[] parameters) {
			// Counts rows by wrapping the query in an outer COUNT(*). Columns neither grouped nor
			// aggregated are dropped, so a GROUP BY still yields one row per group. A constant 1
			// keeps the select list non-empty, and ORDER BY is removed. Example: SELECT a, b FROM
			// t ORDER BY a is counted through SELECT 1 FROM t.
			SelectBuilder sBuilder = new SelectBuilder(fieldsTable, commandText);

			// Remove select columns that are neither grouped nor aggregated
			for (int i = sBuilder.SelectClause.Count - 1; i >= 0; i--) {
				SelectColumnInfo colInfo = sBuilder.SelectClause[i];
				if (colInfo.IsGrouped || colInfo.IsAggregated)
					continue;

				sBuilder.SelectClause.RemoveAt(i);
			}
			if (sBuilder.SelectClause.Count == 0)
				sBuilder.SelectClause.Add(new SelectColumnInfo("1"));

			sBuilder.OrderByClause.Clear();
			string query = string.Format("SELECT COUNT(*) FROM ({0}) as CountsTable", sBuilder);
			return (long)ExecuteScalar(query, parameters);
		}

		public override string GetQueryWithSort(string commandText, DbField sortField, SortDirection direction) {
			SelectBuilder sBuilder = new SelectBuilder(fieldsTable, commandText);

			// The first select column whose field equals sortField goes to the front of ORDER BY,
			// so it takes priority over any existing order. If none matches, SelectBuilder only
			// re-renders the query.
			foreach (SelectColumnInfo colInfo in sBuilder.SelectClause) {
				DbField field = fieldsTable.GetFieldByAny(colInfo.ColumnName);
				if (field == sortField) {
					sBuilder.OrderByClause.Insert(0, string.Format("{0} {1}", colInfo.SourceExpression, (direction == SortDirection.Ascending) ? "ASC" : "DESC"));
					break;
				}
			}

			return sBuilder.ToString();
		}

		public override string GetQueryWithFilter(string commandText, IList<DbField> filterFields, string filter, out DbParam[] pars) {
			SelectBuilder sBuilder = new SelectBuilder(fieldsTable, commandText);

			// Each space-separated word becomes its own parameter, ?fPar0, ?fPar1 and so on, so
			// the words never enter the SQL text. For each word, one WHERE item ORs a LIKE over
			// all filter fields. Example: filter red box on fields A and B adds ((A LIKE
			// concat('%', ?fPar0, '%')) OR (B LIKE concat('%', ?fPar0, '%'))), then the same with
			// ?fPar1. An empty filter adds nothing.
			string[] parts = filter.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			List<DbParam> parameters = new List<DbParam>();
			foreach (string part in parts) {
				StringBuilder wherePartBuilder = new StringBuilder();

				DbParam dbPar = new DbParam("?fPar" + parameters.Count.ToString(), part);
				parameters.Add(dbPar);

				foreach (DbField field in filterFields) {
					// The LIKE needs the column's source expression, so every filter field must
					// appear in the select list or an ArgumentException is thrown.
					SelectColumnInfo colInfo = sBuilder.SelectClause[field];
					if (colInfo == null)
						throw new ArgumentException(string.Format("Cannot serach for field {0} as it is not populated from the database", field));

					if (wherePartBuilder.Length > 0)
						wherePartBuilder.Append(" OR ");

					wherePartBuilder.AppendFormat("({0} LIKE concat('%', {1}, '%'))", colInfo.SourceExpression, dbPar.ParameterName);
				}

				sBuilder.WhereClause.Add(string.Format("({0})", wherePartBuilder));
			}

			pars = parameters.ToArray();
			return sBuilder.ToString();
		}

		internal override SqlHelper GetSqlHelper() {
			return new SqlHelper(fieldsTable);
		}

		#region Helpers

		/// <summary>
		/// Increments a three-letter code, carrying into the letter on the left once a position
		/// reaches Z: ABC gives ABD, AAZ gives ABA and AZZ gives BAA. Null or any length other than
		/// 3 gives AAA.
		/// </summary>
		private static string GetNextGroupCode(string code) {
			if (string.IsNullOrEmpty(code) || code.Length != 3)
				return "AAA";

			StringBuilder newCode = new StringBuilder();

			if (code[2] < 'Z') {
				newCode.Append(code[0]);
				newCode.Append(code[1]);
				newCode.Append((char)(code[2] + 1));
			} else if (code[1] < 'Z') {
				newCode.Append(code[0]);
				newCode.Append((char)(code[1] + 1));
				newCode.Append('A');
			} else {
				newCode.Append((char)(code[0] + 1));
				newCode.Append('A');
				newCode.Append('A');
			}

			return newCode.ToString();
		}

		/// <summary>
		/// The order matters. The dictionary of renamed columns is needed to translate filters.
		/// GenerateConditionStatements fills each filter's SQLTranslation, which
		/// GenerateConditionString reads later. Hidden columns are removed before the condition
		/// string renders the final query.
		/// </summary>
		private DataQueryResult ExecuteDataQuery(DataQueryResult querySet, string query, params DbParam[] pars) {
			SqlHelper sqlHelper = new SqlHelper(fieldsTable);
			sqlHelper.AddParameters(pars);
			SelectBuilder sBuilder = new SelectBuilder(fieldsTable, query);
			var dictionary = CreateDictionaryFromSelect(querySet, sBuilder);
			sqlHelper.AddParameters(GenerateConditionStatements(querySet, dictionary));
			sBuilder = RemoveHiddenColumns(querySet, sBuilder, dictionary);
			query = GenerateConditionString(querySet, sBuilder);

			// With no break, the last column matching OrderBy wins. The index is taken after
			// hidden columns are removed, then used on the lazy table's columns.
			int orderColumn = -1;
			if (querySet.OrderBy != null) {
				for (int i = 0; i < querySet.Columns.Length; i++) {
					if (querySet.Columns[i].Field == querySet.OrderBy)
						orderColumn = i;
				}
			}

			try {
				LazyTableModel lazyTable = new LazyTableModel(this, false, query, sqlHelper.Parameters);
				if (orderColumn >= 0)
					lazyTable.Sort(lazyTable.Columns[orderColumn], SortDirection.Ascending);

				querySet.Result = lazyTable;
			} catch (DBConnectionLostException) {
				throw;
			} catch (Exception ex) {
				throw new Exception(string.Format("Error occurred while executing DataQuerySet with query: \"{0}\"", query), ex);
			}
			return querySet;
		}

		/// <summary>
		/// Translates every select column name into querySet.Columns in select order, so that
		/// column i matches SelectClause[i] for later removal by index. A column with no field must
		/// still be marked translated, or an exception is thrown. Renamed columns that have a field
		/// are recorded so filters can use their source expression, since MySQL does not accept
		/// select aliases in WHERE. A field renamed twice makes Dictionary.Add throw.
		/// </summary>
		private Dictionary<DbField, SelectColumnInfo> CreateDictionaryFromSelect(DataQueryResult querySet, SelectBuilder sBuilder) {
			var dictionary = new Dictionary<DbField, SelectColumnInfo>();
			var strCols = new List<string>();
			foreach (SelectColumnInfo colInfo in sBuilder.SelectClause)
				strCols.Add(colInfo.ColumnName);

			querySet.Columns = fieldsTable.TranslateColumns(strCols.ToArray());
			querySet.MarkTranslated();
			for (int i = 0; i < querySet.Columns.Length; i++) {
				if (querySet.Columns[i].Field == null) {
					if (!querySet.Columns[i].IsTranslated)
						throw new Exception("Unable to translate column " + strCols[i]);
				} else {
					SelectColumnInfo colInfo = sBuilder.SelectClause[i];
					if (colInfo.IsRenamed)
						dictionary.Add(querySet.Columns[i].Field, colInfo);
				}
			}

			return dictionary;
		}

		private void TranslateFilter(DataFilter filter, string template, IDictionary<DbField, SelectColumnInfo> dictionary) {
			// Earlier translations are cleared so that a reused filter does not accumulate
			// conditions.
			filter.SQLTranslation.Clear();
			foreach (DbField field in filter.FilteredFields) {
				string strTemplate;

				// A renamed column is filtered on its source expression; any other field uses its
				// full name from fieldsTable.
				if (dictionary.ContainsKey(field)) {
					SelectColumnInfo colInfo = dictionary[field];
					strTemplate = colInfo.SourceExpression;
				} else {
					strTemplate = fieldsTable.GetFieldFullName(field);
				}

				filter.SQLTranslation.Add(string.Format(template, strTemplate));
			}
		}

		/// <summary>
		/// Builds each filter's SQL through a two-step template: {{0}} survives the first
		/// string.Format as {0}, which TranslateFilter then fills with the field. Example: counter
		/// 3 with LessOrEqual gives ({{0}} &lt;= ?wPar{0}), then ({0} &lt;= ?wPar3). That yields
		/// one condition per filtered field, all sharing the single parameter ?wPar3.
		/// </summary>
		private DbParam[] GenerateConditionStatements(DataQueryResult querySet, IDictionary<DbField, SelectColumnInfo> dictionary) {
			List<DbParam> parameters = new List<DbParam>();

			int parameterCounter = 0;

			foreach (DataFilter filter in querySet.Filters) {
				// Invalid filters and filters without values add no condition and use no parameter
				// number.
				if (!filter.IsValid || filter.Values == null)
					continue;

				string template;

				switch (filter.Values.Length) {
				case 1:
					switch (filter.FilterLogic) {
					case DataFilterLogic.Less:
						template = "({{0}} < ?wPar{0})";
						break;
					case DataFilterLogic.LessOrEqual:
						template = "({{0}} <= ?wPar{0})";
						break;
					case DataFilterLogic.Greather:
						template = "({{0}} > ?wPar{0})";
						break;
					case DataFilterLogic.GreatherOrEqual:
						template = "({{0}} >= ?wPar{0})";
						break;
					case DataFilterLogic.ExactMatch:
						template = "({{0}} = ?wPar{0})";
						break;
					case DataFilterLogic.Contains:
						template = "({{0}} LIKE concat('%', ?wPar{0}, '%'))";
						break;
					default:
						// continue here moves on to the next filter, so an unsupported logic adds
						// no condition.
						continue;
					}

					template = string.Format(template, parameterCounter);

					TranslateFilter(filter, template, dictionary);

					parameters.Add(new DbParam(string.Format("?wPar{0}", parameterCounter), filter.Values[0]));
					parameterCounter++;
					break;
				case 2:
					// Two values only count for InRange. Example: counter 3 with both values gives
					// ({0} >= ?wPar3) AND ({0} <= ?wPar4) and leaves the counter at 5. With one
					// side null, only the other bound and one parameter are used.
					if (filter.FilterLogic != DataFilterLogic.InRange) continue;

					if (filter.Values[0] != null && filter.Values[1] != null)
						template = "({{0}} >= ?wPar{0}) AND ({{0}} <= ?wPar{1})";
					else if (filter.Values[0] != null)
						template = "({{0}} >= ?wPar{0})";
					else
						template = "({{0}} <= ?wPar{0})";

					template = string.Format(template, parameterCounter, parameterCounter + 1);

					TranslateFilter(filter, template, dictionary);

					// The counter advances once per value added, matching the numbers the template
					// used.
					if (filter.Values[0] != null)
						parameters.Add(new DbParam(string.Format("?wPar{0}", parameterCounter++), filter.Values[0]));

					if (filter.Values[1] != null)
						parameters.Add(new DbParam(string.Format("?wPar{0}", parameterCounter++), filter.Values[1]));
					break;
				}
			}

			return parameters.ToArray();
		}

		/// <summary>
		/// Each filter that does not show its columns hides its filtered fields and every renamed
		/// column built from those fields. It also marks the source of a renamed filtered field for
		/// removal from GROUP BY. Columns are removed from querySet.Columns and SelectClause at the
		/// same index, walking backwards. This relies on the two lists being aligned as
		/// CreateDictionaryFromSelect builds them.
		/// </summary>
		private SelectBuilder RemoveHiddenColumns(DataQueryResult querySet, SelectBuilder sBuilder, IDictionary<DbField, SelectColumnInfo> dictionary) {
			Hashtable hiddenFieldsTable = new Hashtable();
			Hashtable hiddenForGrouping = new Hashtable();
			foreach (DataFilter filter in querySet.Filters) {
				if (filter.ShowDataFieldColumns)
					continue;

				foreach (DbField field in filter.FilteredFields) {
					hiddenFieldsTable[field] = true;

					if (dictionary.ContainsKey(field)) {
						SelectColumnInfo si = dictionary[field];
						DbField sourceField = fieldsTable.GetFieldByAny(si.SourceField);
						if (sourceField != field)
							hiddenForGrouping[sourceField] = true;
					}

					foreach (DbField key in dictionary.Keys) {
						SelectColumnInfo si = dictionary[key];
						DbField sourceField = fieldsTable.GetFieldByAny(si.SourceField);

						if (sourceField == field)
							hiddenFieldsTable[key] = true;
					}
				}
			}

			List<ColumnInfo> cols = new List<ColumnInfo>(querySet.Columns);
			for (int i = sBuilder.SelectClause.Count - 1; i >= 0; i--) {
				if (cols[i].Field == null || !hiddenFieldsTable.ContainsKey(cols[i].Field))
					continue;

				cols.RemoveAt(i);
				sBuilder.SelectClause.RemoveAt(i);
			}
			querySet.Columns = cols.ToArray();

			// GROUP BY entries are dropped only when RemoveHiddenGroupings is set. Each entry must
			// resolve to exactly one field, or an exception names the column and the query.
			if (sBuilder.GroupByClause.Count > 0 && querySet.RemoveHiddenGroupings) {
				for (int i = sBuilder.GroupByClause.Count - 1; i >= 0; i--) {
					DbField[] fields = fieldsTable.GetFieldsByName(sBuilder.GroupByClause[i]);
					if (fields.Length > 1)
						throw new Exception(string.Format("Ambiguous column \"{0}\" in GROUP BY statement in the query \"{1}\"", sBuilder.GroupByClause[i], sBuilder));
					else if (fields.Length == 0)
						throw new Exception(string.Format("Unable to parse column \"{0}\" in GROUP BY statement in the query \"{1}\"", sBuilder.GroupByClause[i], sBuilder));

					// The Hashtable indexer returns null for absent keys, so these checks test
					// membership.
					if (hiddenFieldsTable[fields[0]] != null) {
						sBuilder.GroupByClause.RemoveAt(i);
					} else if (hiddenForGrouping[fields[0]] != null) {
						sBuilder.GroupByClause.RemoveAt(i);
					}

				}
			}
			return sBuilder;
		}

		/// <summary>
		/// Adds one condition per valid filter that has translations; several translations are ORed
		/// inside parentheses. Example: translations x and y give (x OR y), while a single one is
		/// added bare.
		/// </summary>
		private static string GenerateConditionString(DataQueryResult querySet, SelectBuilder sBuilder) {
			StringBuilder wherePart;

			for (int i = 0; i < querySet.Filters.Count; i++) {
				// Add filters
				if (!querySet.Filters[i].IsValid) continue;
				if (querySet.Filters[i].SQLTranslation.Count == 0) continue;

				wherePart = new StringBuilder();
				if (querySet.Filters[i].SQLTranslation.Count > 1) wherePart.Append("(");
				for (int ci = 0; ci < querySet.Filters[i].SQLTranslation.Count; ci++) {
					wherePart.Append(querySet.Filters[i].SQLTranslation[ci]);
					if (querySet.Filters[i].SQLTranslation.Count > 1 && ci < querySet.Filters[i].SQLTranslation.Count - 1)
						wherePart.Append(" OR ");
				}
				if (querySet.Filters[i].SQLTranslation.Count > 1) wherePart.Append(")");
				sBuilder.AddCondition(wherePart.ToString());
			}
			return sBuilder.ToString();
		}
		#endregion Helpers
		#endregion Data managment

		public override LazyListModel<T> GetAllCompanyRecords<T>() {
			// Selects from the registration table with the column list from CompanyDefaultAliases.
			return ExecuteLazyModel<T>(string.Format("SELECT {0} FROM registration", CompanyDefaultAliases()));
		}
	}
}

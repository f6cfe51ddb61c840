/*
 * Wraps a data reader so that its disposal can be observed: disposing closes the inner reader and
 * then raises Disposed with the connection and transaction context given to the constructor. When
 * the reader runs outside a transaction, a Disposed handler can use the connection in the
 * arguments to close it; when it runs inside one, the constructor tells the context to hold the
 * connection for this reader. Every IDataReader member except Dispose and Close passes straight to
 * the inner reader.
 */
using System;
using System.Data;

namespace AlraTix.Data
{
    /// <summary>
    /// Disposed event arguments of a DataReaderWrapper
    /// </summary>
    public class DataReaderDisposedEventArgs : EventArgs
    {
        private readonly object connection;
        private readonly TransactionContext context;

        public DataReaderDisposedEventArgs(object connection, TransactionContext context)
        {
            this.connection = connection;
            this.context = context;
        }

        /// <summary>
        /// The connection the reader owned; null inside a transaction
        /// </summary>
        public object Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// The transaction whose connection the reader used; null outside a transaction
        /// </summary>
        public TransactionContext Context
        {
            get { return context; }
        }
    }

    /// <summary>
    /// A data reader that, when disposed, closes the wrapped reader and raises Disposed so that
    /// its connection can be closed or released
    /// </summary>
    public class DataReaderWrapper : IDataReader
    {
        private readonly object connection;
        private readonly TransactionContext context;
        private readonly IDataReader reader;
        /// <summary>
        /// Kept only so that it can be reported through CommandTimeout; the wrapper applies no
        /// timeout itself.
        /// </summary>
        private readonly int commandTimeout;
        private bool disposed;

        /// <summary>
        /// Raised once, when the reader is disposed
        /// </summary>
        public event EventHandler<DataReaderDisposedEventArgs> Disposed;

        public DataReaderWrapper(object connection, TransactionContext context, IDataReader reader, int commandTimeout)
        {
            this.connection = connection;
            this.context = context;
            this.reader = reader;
            this.commandTimeout = commandTimeout;
            // Only a transaction context is told about the reader; with a null context nothing is
            // held, and the connection remains the reader's own.
            if (context != null)
                context.HoldConnection(reader);
        }

        /// <summary>
        /// Command timeout of the command that opened the reader, in seconds
        /// </summary>
        public int CommandTimeout
        {
            get { return commandTimeout; }
        }

        public void Dispose()
        {
            // The flag makes any repeated Dispose or Close do nothing, so Disposed fires at most
            // once and a handler that closes the connection never runs twice.
            if (disposed)
                return;

            // The flag is set before the inner reader is disposed, so if that call throws, a later
            // Dispose does not retry it and Disposed is never raised.
            disposed = true;
            // The inner reader is disposed before any handler runs, so a handler can close or
            // release the connection while no reader is still open on it.
            reader.Dispose();
            // With no subscriber, nothing in this class closes the connection or releases the
            // context.
            if (Disposed != null)
                Disposed(this, new DataReaderDisposedEventArgs(connection, context));
        }

        /// <summary>
        /// Close goes through Dispose, so closing a wrapper twice, or closing and then disposing
        /// it, raises Disposed only once.
        /// </summary>
        public void Close() { Dispose(); }
        public int Depth { get { return reader.Depth; } }
        public bool IsClosed { get { return reader.IsClosed; } }
        public int RecordsAffected { get { return reader.RecordsAffected; } }
        public DataTable GetSchemaTable() { return reader.GetSchemaTable(); }
        public bool NextResult() { return reader.NextResult(); }
        /// <summary>
        /// Read and the other forwarding members do not check the disposed flag; after disposal
        /// they reach the disposed inner reader, and its own behaviour applies.
        /// </summary>
        public bool Read() { return reader.Read(); }
        public int FieldCount { get { return reader.FieldCount; } }
        public object this[int i] { get { return reader[i]; } }
        public object this[string name] { get { return reader[name]; } }
        public bool GetBoolean(int i) { return reader.GetBoolean(i); }
        public byte GetByte(int i) { return reader.GetByte(i); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public char GetChar(int i) { return reader.GetChar(i); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return reader.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return reader.GetData(i); }
        public string GetDataTypeName(int i) { return reader.GetDataTypeName(i); }
        public DateTime GetDateTime(int i) { return reader.GetDateTime(i); }
        public decimal GetDecimal(int i) { return reader.GetDecimal(i); }
        public double GetDouble(int i) { return reader.GetDouble(i); }
        public Type GetFieldType(int i) { return reader.GetFieldType(i); }
        public float GetFloat(int i) { return reader.GetFloat(i); }
        public Guid GetGuid(int i) { return reader.GetGuid(i); }
        public short GetInt16(int i) { return reader.GetInt16(i); }
        public int GetInt32(int i) { return reader.GetInt32(i); }
        public long GetInt64(int i) { return reader.GetInt64(i); }
        public string GetName(int i) { return reader.GetName(i); }
        public int GetOrdinal(string name) { return reader.GetOrdinal(name); }
        public string GetString(int i) { return reader.GetString(i); }
        public object GetValue(int i) { return reader.GetValue(i); }
        public int GetValues(object[] values) { return reader.GetValues(values); }
        public bool IsDBNull(int i) { return reader.IsDBNull(i); }
    }
}

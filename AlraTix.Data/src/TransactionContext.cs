using System.Data;

namespace AlraTix.Data
{
    /// <summary>
    /// The open transaction of one thread, with the connection it runs on
    /// </summary>
    public class TransactionContext
    {
        private readonly int threadId;
        private readonly object transaction;
        private readonly object connection;
        private IDataReader heldBy;

        /// <summary>
        /// Constructor
        /// </summary>
        public TransactionContext(int threadId, object transaction, object connection)
        {
            this.threadId = threadId;
            this.transaction = transaction;
            this.connection = connection;
        }

        /// <summary>
        /// Managed id of the thread that owns the transaction
        /// </summary>
        public int ThreadId
        {
            get { return threadId; }
        }

        /// <summary>
        /// The provider's transaction object
        /// </summary>
        public object Transaction
        {
            get { return transaction; }
        }

        /// <summary>
        /// The provider's connection object
        /// </summary>
        public object Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// Marks the connection as held by an open reader
        /// </summary>
        internal void HoldConnection(IDataReader reader)
        {
            heldBy = reader;
        }

        /// <summary>
        /// Ends an open reader's hold on the connection, closing the reader if it is still open,
        /// so that the next command of the transaction can use the connection
        /// </summary>
        public void ReleaseConnection()
        {
            if (heldBy != null && !heldBy.IsClosed)
                heldBy.Close();
            heldBy = null;
        }
    }
}

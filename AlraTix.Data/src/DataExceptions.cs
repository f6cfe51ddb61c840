using System;

namespace AlraTix.Data
{
    /// <summary>
    /// The connection to the database was lost or a command ran out of time
    /// </summary>
    public class DBConnectionLostException : Exception
    {
        public DBConnectionLostException() : base("The connection to the database was lost.") { }

        public DBConnectionLostException(Exception innerException) : base("The connection to the database was lost: " + innerException.Message, innerException) { }
    }

    /// <summary>
    /// A statement failed
    /// </summary>
    public class SQLSyntaxException : Exception
    {
        public SQLSyntaxException(string query, int index, Exception innerException)
            : base(string.Format("Statement {0} failed: {1}\n{2}", index, innerException.Message, query), innerException) { }
    }

    /// <summary>
    /// The store holds too little of a goods item for the operation
    /// </summary>
    public class InsufficientGoodsException : Exception
    {
        public InsufficientGoodsException(string goodsName) : base(string.Format("Insufficient quantity of \"{0}\".", goodsName)) { }
    }
}

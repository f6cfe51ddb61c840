using System;

namespace AlraTix.Data
{
    /// <summary>
    /// Command time out exception
    /// </summary>
    public class CommandTimeoutException : SystemException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CommandTimeoutException(string message) : base(message) { }

        /// <summary>
        /// Constructor
        /// </summary>
        public CommandTimeoutException(string message, Exception innerException) : base(message, innerException) { }
    }
}

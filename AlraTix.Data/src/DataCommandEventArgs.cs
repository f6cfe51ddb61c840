using System;

namespace AlraTix.Data
{
    /// <summary>
    /// Data command event arguments
    /// </summary>
    public class DataCommandEventArgs
    {
        private readonly string command;
        private readonly DateTime startAt;
        private readonly DbParam[] parameters;

        /// <summary>
        /// Command
        /// </summary>
        public string Command
        {
            get { return command; }
        }

        /// <summary>
        /// Start date time
        /// </summary>
        public DateTime StartAt
        {
            get { return startAt; }
        }

        /// <summary>
        /// Parameters
        /// </summary>
        public DbParam[] Parameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DataCommandEventArgs(string cmd, DateTime start, params DbParam[] pars)
        {
            // Both command and parameters may be null; nothing here checks them.
            command = cmd;
            startAt = start;
            // The array is kept as passed, not copied, so later changes to its elements show
            // through Parameters.
            parameters = pars;
        }
    }
}

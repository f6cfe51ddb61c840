namespace AlraTix.Data
{
    /// <summary>
    /// A named command parameter
    /// </summary>
    public class DbParam
    {
        private readonly string parameterName;
        private readonly object value;

        /// <summary>
        /// Parameter name, with its prefix (e.g. ?ID)
        /// </summary>
        public string ParameterName
        {
            get { return parameterName; }
        }

        /// <summary>
        /// Parameter value
        /// </summary>
        public object Value
        {
            get { return value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DbParam(string parameterName, object value)
        {
            this.parameterName = parameterName;
            this.value = value;
        }
    }
}

namespace AlraTix.Data
{
    /// <summary>
    /// Column information
    /// </summary>
    public class ColumnInfo
    {
        private DbField field;
        private bool isTranslated;

        /// <summary>
        /// Field information
        /// </summary>
        public DbField Field
        {
            get { return field; }
            set { field = value; }
        }

        /// <summary>
        /// Translated flag
        /// </summary>
        public bool IsTranslated
        {
            get { return isTranslated; }
            set { isTranslated = value; }
        }

        /// <summary>
        /// Construtor
        /// </summary>
        public ColumnInfo() : this(null, false)
        { 

        }

        /// <summary>
        /// Construtor
        /// </summary>
        public ColumnInfo(DbField field, bool isTranslated)
        {
            // Field may be null; the parameterless constructor passes null and false.
            this.field = field;
            this.isTranslated = isTranslated;
        }
    }
}

using System.Collections.Generic;

namespace AlraTix.Data.Model
{
    /// <summary>
    /// How a filter compares its fields with its values
    /// </summary>
    public enum DataFilterLogic
    {
        Less,
        LessOrEqual,
        Greather,
        GreatherOrEqual,
        ExactMatch,
        Contains,
        /// <summary>
        /// Between two values; a null value leaves that end open
        /// </summary>
        InRange
    }

    /// <summary>
    /// A condition on a report: any of the filtered fields compared with the values
    /// </summary>
    public class DataFilter
    {
        private readonly List<string> sqlTranslation = new List<string>();
        private bool showDataFieldColumns = true;

        /// <summary>
        /// Fields the condition applies to; a row passes when any of them does
        /// </summary>
        public DbField[] FilteredFields { get; set; }

        public DataFilterLogic FilterLogic { get; set; }

        /// <summary>
        /// One value, or two for InRange
        /// </summary>
        public object[] Values { get; set; }

        /// <summary>
        /// FALSE hides the filtered fields' columns from the result
        /// </summary>
        public bool ShowDataFieldColumns
        {
            get { return showDataFieldColumns; }
            set { showDataFieldColumns = value; }
        }

        /// <summary>
        /// TRUE when the filter names a field
        /// </summary>
        public bool IsValid
        {
            get { return FilteredFields != null && FilteredFields.Length > 0; }
        }

        /// <summary>
        /// The condition on each filtered field, as the provider writes it
        /// </summary>
        public List<string> SQLTranslation
        {
            get { return sqlTranslation; }
        }
    }
}

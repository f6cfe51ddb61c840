using System.Collections.Generic;

namespace AlraTix.Data.Model
{
    /// <summary>
    /// A report request and its result: the filters and order asked for, and the columns and
    /// rows the report gives
    /// </summary>
    public class DataQueryResult
    {
        private ColumnInfo[] columns = new ColumnInfo[0];
        private readonly List<DataFilter> filters = new List<DataFilter>();

        /// <summary>
        /// Result columns in select order
        /// </summary>
        public ColumnInfo[] Columns
        {
            get { return columns; }
            set { columns = value; }
        }

        /// <summary>
        /// Filters that narrow the report
        /// </summary>
        public List<DataFilter> Filters
        {
            get { return filters; }
        }

        /// <summary>
        /// Field the rows are ordered by; null for the query's own order
        /// </summary>
        public DbField OrderBy { get; set; }

        /// <summary>
        /// TRUE when prices already include VAT
        /// </summary>
        public bool VATIsIncluded { get; set; }

        /// <summary>
        /// TRUE to drop the GROUP BY entries of columns that filters hide
        /// </summary>
        public bool RemoveHiddenGroupings { get; set; }

        /// <summary>
        /// The report's rows
        /// </summary>
        public LazyTableModel Result { get; set; }

        /// <summary>
        /// Marks each column that translates to a field as translated
        /// </summary>
        public void MarkTranslated()
        {
            foreach (ColumnInfo column in columns)
                column.IsTranslated = column.Field != null;
        }
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Data;

using AlraTix.Data.SQL;

namespace AlraTix.Data.Model
{
    /// <summary>
    /// A report's rows, read from the database when first needed (or at once when asked to)
    /// </summary>
    public class LazyTableModel : IEnumerable<DataRow>
    {
        private readonly DataProvider provider;
        private readonly DbParam[] parameters;
        private readonly string[] columns;
        private string query;
        private DataTable table;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">Provider that runs the query</param>
        /// <param name="loadNow">TRUE to read the rows now, FALSE to read them when first needed</param>
        /// <param name="query">Select query</param>
        /// <param name="parameters">Query parameters</param>
        public LazyTableModel(DataProvider provider, bool loadNow, string query, DbParam[] parameters)
        {
            this.provider = provider;
            this.query = query;
            this.parameters = parameters;

            List<string> names = new List<string>();
            foreach (SelectColumnInfo column in new SelectBuilder(provider.FieldTranslation, query).SelectClause)
                names.Add(column.ColumnName);
            columns = names.ToArray();

            if (loadNow)
                table = provider.ExecuteDatatable(query, parameters);
        }

        /// <summary>
        /// Column names in select order
        /// </summary>
        public string[] Columns
        {
            get { return columns; }
        }

        private DataTable Table
        {
            get
            {
                if (table == null)
                    table = provider.ExecuteDatatable(query, parameters);
                return table;
            }
        }

        public int Count
        {
            get { return Table.Rows.Count; }
        }

        public DataRow this[int index]
        {
            get { return Table.Rows[index]; }
        }

        /// <summary>
        /// Orders the rows by the column; they are read again when next needed
        /// </summary>
        public void Sort(string column, SortDirection direction)
        {
            query = provider.GetQueryWithSort(query, provider.FieldTranslation.GetFieldByAny(column), direction);
            table = null;
        }

        public IEnumerator<DataRow> GetEnumerator()
        {
            foreach (DataRow row in Table.Rows)
                yield return row;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

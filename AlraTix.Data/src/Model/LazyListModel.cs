/*
 * Turns each row of a select query into a T through the provider, reading the rows only the first
 * time Count, the indexer or an enumeration needs them. The query and its parameters are kept as
 * given, and the list, once read, is reused with no later reread.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace AlraTix.Data.Model
{
    /// <summary>
    /// A query's rows as T objects, read from the database when first needed
    /// </summary>
    public class LazyListModel<T> : IEnumerable<T> where T : new()
    {
        private readonly DataProvider provider;
        private readonly string query;
        private readonly DbParam[] parameters;
        private List<T> items;

        public LazyListModel(DataProvider provider, string query, DbParam[] parameters)
        {
            this.provider = provider;
            this.query = query;
            this.parameters = parameters;
        }

        private List<T> Items
        {
            get
            {
                if (items == null)
                {
                    // Rows are collected in a local list, so a failure partway leaves items null
                    // and the next access runs the query again.
                    List<T> read = new List<T>();
                    foreach (DataRow row in provider.ExecuteDatatable(query, parameters).Rows)
                        read.Add(provider.CreateObject<T>(row));
                    items = read;
                }
                return items;
            }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

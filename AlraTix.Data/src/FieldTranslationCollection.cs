using System;
using System.Collections.Generic;

namespace AlraTix.Data
{
    /// <summary>
    /// Translates data fields to the provider's tables, columns and select aliases. A field that
    /// is its table's own column, or a column of a table alias that a select joins, has a table and
    /// a column; any other field read through a join or computed by a select has only its alias.
    /// Each table.column belongs to one field.
    /// </summary>
    public class FieldTranslationCollection
    {
        private class FieldTranslation
        {
            public DbField Field;
            public string Table;
            public string Column;
            public string Alias;
        }

        private readonly string parameterPrefix;
        private readonly string nameQuote;
        private readonly Dictionary<DataField, FieldTranslation> fields = new Dictionary<DataField, FieldTranslation>();
        private readonly List<FieldTranslation> ordered = new List<FieldTranslation>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameterPrefix">Prefix of command parameter names (e.g. ?)</param>
        /// <param name="nameQuote">Quote around column names (e.g. `)</param>
        public FieldTranslationCollection(string parameterPrefix, string nameQuote)
        {
            this.parameterPrefix = parameterPrefix;
            this.nameQuote = nameQuote;
        }

        /// <summary>
        /// Prefix of command parameter names
        /// </summary>
        public string ParameterPrefix
        {
            get { return parameterPrefix; }
        }

        /// <summary>
        /// Quote around column names
        /// </summary>
        public string NameQuote
        {
            get { return nameQuote; }
        }

        /// <summary>
        /// Adds a field; its alias is the field's name. Table and column are null for a field
        /// that has no column of its own.
        /// </summary>
        public void Add(DataField field, string table, string column)
        {
            FieldTranslation translation = new FieldTranslation { Field = new DbField(field), Table = table, Column = column, Alias = field.ToString() };
            fields[field] = translation;
            ordered.Add(translation);
        }

        public string GetFieldAlias(DataField field)
        {
            return fields[field].Alias;
        }

        public string GetFieldAlias(DbField field)
        {
            return GetFieldAlias(field.Field);
        }

        public string GetFieldTable(DbField field)
        {
            return fields[field.Field].Table;
        }

        public string GetFieldName(DbField field)
        {
            return fields[field.Field].Column;
        }

        /// <summary>
        /// The field's column as table.column
        /// </summary>
        public string GetFieldFullName(DbField field)
        {
            FieldTranslation translation = fields[field.Field];
            return translation.Table + "." + translation.Column;
        }

        /// <summary>
        /// The first field whose alias, table.column or column is the given name; null when none
        /// </summary>
        public DbField GetFieldByAny(string name)
        {
            DbField[] found = GetFieldsByName(name);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>
        /// All the fields whose alias, table.column or (for a name without a table) column is the
        /// given name
        /// </summary>
        public DbField[] GetFieldsByName(string name)
        {
            List<DbField> found = new List<DbField>();
            if (name == null)
                return found.ToArray();

            name = name.Replace(nameQuote, string.Empty).Trim();
            bool hasTable = name.Contains(".");
            foreach (FieldTranslation translation in ordered)
            {
                if (string.Equals(translation.Alias, name, StringComparison.OrdinalIgnoreCase) ||
                    (translation.Column != null && (hasTable ?
                        string.Equals(translation.Table + "." + translation.Column, name, StringComparison.OrdinalIgnoreCase) :
                        string.Equals(translation.Column, name, StringComparison.OrdinalIgnoreCase))))
                    found.Add(translation.Field);
            }
            return found.ToArray();
        }

        /// <summary>
        /// Column information for each result column name; the field is null where the name
        /// translates to none
        /// </summary>
        public ColumnInfo[] TranslateColumns(string[] columns)
        {
            ColumnInfo[] result = new ColumnInfo[columns.Length];
            for (int i = 0; i < columns.Length; i++)
                result[i] = new ColumnInfo(GetFieldByAny(columns[i]), false);
            return result;
        }
    }
}

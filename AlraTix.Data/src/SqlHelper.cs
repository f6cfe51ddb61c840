using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace AlraTix.Data
{
    /// <summary>
    /// Collects command parameters from objects whose properties carry DbColumnAttribute and
    /// builds SET statements over them. A parameter added again under the same name replaces the
    /// earlier value.
    /// </summary>
    public class SqlHelper
    {
        private readonly FieldTranslationCollection fieldsTable;
        private readonly List<DbParam> parameters = new List<DbParam>();
        private readonly Dictionary<DataField, string> fieldParameters = new Dictionary<DataField, string>();

        /// <summary>
        /// Constructor
        /// </summary>
        public SqlHelper(FieldTranslationCollection fieldsTable)
        {
            this.fieldsTable = fieldsTable;
        }

        /// <summary>
        /// All parameters added so far
        /// </summary>
        public DbParam[] Parameters
        {
            get { return parameters.ToArray(); }
        }

        /// <summary>
        /// Adds a parameter for each mapped property that is a column of its own, named by the
        /// parameter prefix and the column (e.g. ?GoodID)
        /// </summary>
        public void AddObject(object obj)
        {
            foreach (KeyValuePair<PropertyInfo, DataField> mapped in DbColumnAttribute.GetMappedProperties(obj.GetType()))
            {
                string column = fieldsTable.GetFieldName(new DbField(mapped.Value));
                if (column == null)
                    continue;

                string name = fieldsTable.ParameterPrefix + column;
                SetParameter(new DbParam(name, mapped.Key.GetValue(obj, null)));
                fieldParameters[mapped.Value] = name;
            }
        }

        /// <summary>
        /// Adds the given parameters
        /// </summary>
        public void AddParameters(params DbParam[] pars)
        {
            foreach (DbParam par in pars)
                SetParameter(par);
        }

        /// <summary>
        /// The value added for the field by AddObject
        /// </summary>
        public object GetParameterValue(DataField field)
        {
            return parameters.Find(p => p.ParameterName == fieldParameters[field]).Value;
        }

        /// <summary>
        /// "SET `col` = ?col, ..." over the fields added by AddObject, but those left out
        /// </summary>
        public string GetSetStatement(params DataField[] leftOut)
        {
            List<DataField> skipped = new List<DataField>(leftOut);
            StringBuilder statement = new StringBuilder();
            foreach (KeyValuePair<DataField, string> field in fieldParameters)
            {
                if (skipped.Contains(field.Key))
                    continue;

                statement.Append(statement.Length == 0 ? "SET " : ", ");
                statement.AppendFormat("{0}{1}{0} = {2}", fieldsTable.NameQuote, fieldsTable.GetFieldName(new DbField(field.Key)), field.Value);
            }
            return statement.ToString();
        }

        private void SetParameter(DbParam par)
        {
            int index = parameters.FindIndex(p => p.ParameterName == par.ParameterName);
            if (index < 0)
                parameters.Add(par);
            else
                parameters[index] = par;
        }
    }
}

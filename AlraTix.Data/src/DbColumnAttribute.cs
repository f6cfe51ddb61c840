using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlraTix.Data
{
    /// <summary>
    /// Maps a property of a caller's class to the data field it holds. The provider reads rows
    /// into such properties by the field's alias and writes them through SqlHelper.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbColumnAttribute : Attribute
    {
        private readonly DataField field;

        /// <summary>
        /// The field the property holds
        /// </summary>
        public DataField Field
        {
            get { return field; }
        }

        public DbColumnAttribute(DataField field)
        {
            this.field = field;
        }

        /// <summary>
        /// The properties of the type that carry the attribute, with their fields
        /// </summary>
        internal static List<KeyValuePair<PropertyInfo, DataField>> GetMappedProperties(Type type)
        {
            List<KeyValuePair<PropertyInfo, DataField>> mapped = new List<KeyValuePair<PropertyInfo, DataField>>();
            foreach (PropertyInfo property in type.GetProperties())
            {
                DbColumnAttribute attribute = (DbColumnAttribute)GetCustomAttribute(property, typeof(DbColumnAttribute));
                if (attribute != null)
                    mapped.Add(new KeyValuePair<PropertyInfo, DataField>(property, attribute.field));
            }
            return mapped;
        }
    }
}

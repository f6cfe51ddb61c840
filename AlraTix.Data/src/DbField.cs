namespace AlraTix.Data
{
    /// <summary>
    /// A data field as a value: two instances are equal when they name the same DataField.
    /// </summary>
    public class DbField
    {
        private readonly DataField field;

        /// <summary>
        /// The field
        /// </summary>
        public DataField Field
        {
            get { return field; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DbField(DataField field)
        {
            this.field = field;
        }

        public override bool Equals(object obj)
        {
            DbField other = obj as DbField;
            return other != null && other.field == field;
        }

        public override int GetHashCode()
        {
            return field.GetHashCode();
        }

        public override string ToString()
        {
            return field.ToString();
        }

        public static bool operator ==(DbField left, DbField right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(DbField left, DbField right)
        {
            return !(left == right);
        }
    }
}

using System.Text.RegularExpressions;

namespace AlraTix.Data.SQL
{
    /// <summary>
    /// One column of a select list: "expression" or "expression AS alias"
    /// </summary>
    public class SelectColumnInfo
    {
        private static readonly Regex renameRegex = new Regex(@"\s+AS\s+", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
        private static readonly Regex columnRegex = new Regex(@"^[\w`]+(\.[\w`]+)?$");
        private static readonly Regex sourceFieldRegex = new Regex(@"(?<![\w.])[A-Za-z_]\w*(\.[A-Za-z_]\w*)?(?![\w.]|\s*\()");
        private static readonly Regex aggregateRegex = new Regex(@"\b(SUM|COUNT|MIN|MAX|AVG)\s*\(", RegexOptions.IgnoreCase);

        private readonly string sourceExpression;
        private readonly string columnName;
        private readonly bool isRenamed;
        private bool isGrouped;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="expression">The column as the select list writes it</param>
        public SelectColumnInfo(string expression)
        {
            expression = expression.Trim();
            Match rename = renameRegex.Match(SelectBuilder.Mask(expression));
            isRenamed = rename.Success;
            if (isRenamed)
            {
                sourceExpression = expression.Substring(0, rename.Index).Trim();
                columnName = expression.Substring(rename.Index + rename.Length).Trim().Trim('`');
            }
            else
            {
                sourceExpression = expression;
                columnName = OwnName(expression);
            }
        }

        /// <summary>
        /// The name the result column gets: the alias, else the column's own name
        /// </summary>
        public string ColumnName
        {
            get { return columnName; }
        }

        /// <summary>
        /// The expression before AS
        /// </summary>
        public string SourceExpression
        {
            get { return sourceExpression; }
        }

        /// <summary>
        /// The first column the expression reads (e.g. operations.Qtty in SUM(operations.Qtty));
        /// null when it reads none
        /// </summary>
        public string SourceField
        {
            get
            {
                Match match = sourceFieldRegex.Match(SelectBuilder.Mask(sourceExpression, false));
                return match.Success ? match.Value : null;
            }
        }

        /// <summary>
        /// TRUE when the column has an alias
        /// </summary>
        public bool IsRenamed
        {
            get { return isRenamed; }
        }

        /// <summary>
        /// TRUE when the expression calls SUM, COUNT, MIN, MAX or AVG
        /// </summary>
        public bool IsAggregated
        {
            get { return aggregateRegex.IsMatch(SelectBuilder.Mask(sourceExpression, false)); }
        }

        /// <summary>
        /// TRUE when the query groups on the column
        /// </summary>
        public bool IsGrouped
        {
            get { return isGrouped; }
            internal set { isGrouped = value; }
        }

        /// <summary>
        /// TRUE when the GROUP BY entry names this column, by its expression, its alias or its
        /// own name
        /// </summary>
        internal bool IsNamedBy(string groupEntry)
        {
            string entry = Normalize(groupEntry);
            return entry == Normalize(sourceExpression) || entry == Normalize(columnName) ||
                (!entry.Contains(".") && entry == Normalize(OwnName(sourceExpression)));
        }

        private static string OwnName(string expression)
        {
            if (!columnRegex.IsMatch(expression))
                return expression;
            return expression.Substring(expression.LastIndexOf('.') + 1).Trim('`');
        }

        private static string Normalize(string name)
        {
            return Regex.Replace(name, @"[\s`]", string.Empty).ToLowerInvariant();
        }

        public override string ToString()
        {
            return isRenamed ? sourceExpression + " as " + columnName : sourceExpression;
        }
    }
}

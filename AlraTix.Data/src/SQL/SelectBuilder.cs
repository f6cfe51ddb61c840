/*
 * Splits a select query into its clauses and rebuilds it with ToString. The constructor finds the
 * keywords in a masked copy of the query, where quoted and parenthesised text is blanked. It then
 * cuts the clause texts from the original query, which works because masking keeps every position.
 * Columns become SelectColumnInfo objects and are marked grouped when a GROUP BY entry names them.
 * Callers may change WhereClause, GroupByClause and OrderByClause before calling ToString.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraTix.Data.SQL
{
    /// <summary>
    /// Select columns, with the column that translates to a given field
    /// </summary>
    public class SelectColumnCollection : List<SelectColumnInfo>
    {
        private readonly FieldTranslationCollection fieldsTable;

        public SelectColumnCollection(FieldTranslationCollection fieldsTable)
        {
            this.fieldsTable = fieldsTable;
        }

        /// <summary>
        /// The column whose name translates to the field; null when none
        /// </summary>
        public SelectColumnInfo this[DbField field]
        {
            // Find returns null when no column's name translates to the field.
            get { return Find(c => fieldsTable.GetFieldByAny(c.ColumnName) == field); }
        }
    }

    /// <summary>
    /// Parses "SELECT ... FROM ... [WHERE ...] [GROUP BY ...] [ORDER BY ...]" into clauses that
    /// can be changed; ToString rebuilds the query. Keywords and commas inside parentheses or
    /// quotes do not split it.
    /// </summary>
    public class SelectBuilder
    {
        /// <summary>
        /// The word boundaries keep names such as FROMDATE from counting as keywords.
        /// </summary>
        private static readonly Regex clauseRegex = new Regex(@"\b(SELECT|FROM|WHERE|GROUP\s+BY|ORDER\s+BY)\b", RegexOptions.IgnoreCase);

        private readonly SelectColumnCollection selectClause;
        private readonly string fromClause;
        private readonly List<string> whereClause = new List<string>();
        private readonly List<string> groupByClause;
        private readonly List<string> orderByClause;

        public SelectBuilder(FieldTranslationCollection fieldsTable, string query)
        {
            Dictionary<string, string> clauses = new Dictionary<string, string>();
            // Running the regex on the masked text stops a subquery's or string's SELECT or FROM
            // from starting a clause.
            MatchCollection matches = clauseRegex.Matches(Mask(query));
            for (int i = 0; i < matches.Count; i++)
            {
                string keyword = Regex.Replace(matches[i].Value, @"\s+", " ").ToUpperInvariant();
                int start = matches[i].Index + matches[i].Length;
                // A clause runs up to the next keyword or the end of the query, and any text
                // before the first keyword is dropped. For "SELECT a, SUM(b) AS s FROM t GROUP BY
                // a" this gives SELECT "a, SUM(b) AS s", FROM "t" and GROUP BY "a".
                int end = (i + 1 < matches.Count) ? matches[i + 1].Index : query.Length;
                // When a keyword occurs twice, only the first occurrence is kept.
                if (!clauses.ContainsKey(keyword))
                    clauses[keyword] = query.Substring(start, end - start).Trim();
            }

            selectClause = new SelectColumnCollection(fieldsTable);
            // A missing clause comes back as an empty string and splits into an empty list.
            foreach (string column in Split(Get(clauses, "SELECT")))
                selectClause.Add(new SelectColumnInfo(column));
            fromClause = Get(clauses, "FROM");
            string where = Get(clauses, "WHERE");
            if (where.Length > 0)
                whereClause.Add(where);
            groupByClause = Split(Get(clauses, "GROUP BY"));
            orderByClause = Split(Get(clauses, "ORDER BY"));

            // In the example, column "a" is grouped and "SUM(b) AS s" is not.
            foreach (SelectColumnInfo column in selectClause)
                column.IsGrouped = groupByClause.Exists(column.IsNamedBy);
        }

        public SelectColumnCollection SelectClause
        {
            get { return selectClause; }
        }

        /// <summary>
        /// Conditions, AND-ed; the query's own WHERE is the first
        /// </summary>
        public List<string> WhereClause
        {
            get { return whereClause; }
        }

        public List<string> GroupByClause
        {
            get { return groupByClause; }
        }

        public List<string> OrderByClause
        {
            get { return orderByClause; }
        }

        /// <summary>
        /// Adds a condition that rows must meet as well
        /// </summary>
        public void AddCondition(string condition)
        {
            whereClause.Add(condition);
        }

        public override string ToString()
        {
            StringBuilder query = new StringBuilder("SELECT ");
            query.Append(string.Join(", ", selectClause.ConvertAll(c => c.ToString()).ToArray()));
            query.Append(" FROM ").Append(fromClause);
            if (whereClause.Count > 0)
                query.Append(" WHERE (").Append(string.Join(") AND (", whereClause.ToArray())).Append(")");
            if (groupByClause.Count > 0)
                query.Append(" GROUP BY ").Append(string.Join(", ", groupByClause.ToArray()));
            if (orderByClause.Count > 0)
                query.Append(" ORDER BY ").Append(string.Join(", ", orderByClause.ToArray()));
            return query.ToString();
        }

        private static string Get(Dictionary<string, string> clauses, string keyword)
        {
            string clause;
            return clauses.TryGetValue(keyword, out clause) ? clause : string.Empty;
        }

        /// <summary>
        /// Splits on the commas outside parentheses and quotes
        /// </summary>
        private static List<string> Split(string list)
        {
            List<string> parts = new List<string>();
            string masked = Mask(list);
            int start = 0;
            // The loop runs to list.Length, so the text after the last comma is emitted too. Empty
            // parts are dropped, so "a,,b" gives two parts.
            for (int i = 0; i <= list.Length; i++)
            {
                if (i < list.Length && masked[i] != ',')
                    continue;
                string part = list.Substring(start, i - start).Trim();
                if (part.Length > 0)
                    parts.Add(part);
                start = i + 1;
            }
            return parts;
        }

        /// <summary>
        /// The text with what stands inside quotes (and, unless told otherwise, parentheses)
        /// blanked, so that positions stay the same
        /// </summary>
        internal static string Mask(string text, bool parentheses = true)
        {
            char[] masked = text.ToCharArray();
            char quote = '\0';
            int depth = 0;
            for (int i = 0; i < masked.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                    else
                        masked[i] = ' ';
                    // A backslash inside quotes blanks the next character and skips it, so an
                    // escaped quote does not end the string.
                    if (c == '\\' && i + 1 < masked.Length)
                        masked[++i] = ' ';
                }
                else if (c == '\'' || c == '"' || c == '`')
                    quote = c;
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (depth > 0 && parentheses)
                    masked[i] = ' ';
            }
            return new string(masked);
        }
    }
}

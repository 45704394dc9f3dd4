// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text.RegularExpressions;

namespace PlatformServer;

/// <summary>
/// The small part of OData query options that the console sends, applied to rows of field values:
/// $filter as clauses joined by "and", each contains(Field,'text'), Field eq 'text' (both
/// case-insensitive) or Field eq number; $orderby as a comma list of fields, each optionally
/// "desc"; $top; $select.
/// Anything else in $filter, or an unknown field, is a FormatException.
/// </summary>
public static class OData
{
    private static readonly Regex Clause = new(
        @"\G\s*(?:(?<contains>contains)\(\s*(?<field>\w+)\s*,\s*'(?<text>(?:[^']|'')*)'\s*\)|(?<field>\w+)\s+eq\s+(?:'(?<text>(?:[^']|'')*)'|(?<text>\d+)))\s*",
        RegexOptions.IgnoreCase);

    private static readonly Regex And = new(@"\Gand\b", RegexOptions.IgnoreCase);

    public static Dictionary<string, object> Row(params (string Field, object Value)[] fields)
    {
        // Rows look fields up case-insensitively, so $filter, $orderby and $select accept any
        // casing of a field name, whereas OData property names are case-sensitive.
        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (field, value) in fields)
        {
            row[field] = value;
        }
        return row;
    }

    public static List<Dictionary<string, object>> Apply(IEnumerable<Dictionary<string, object>> rows, RestCall call)
    {
        string filter = call.Param("$filter");
        if (!string.IsNullOrWhiteSpace(filter))
        {
            foreach (Func<Dictionary<string, object>, bool> predicate in ParseFilter(filter))
            {
                rows = rows.Where(predicate);
            }
        }

        string orderBy = call.Param("$orderby");
        if (!string.IsNullOrWhiteSpace(orderBy))
        {
            IOrderedEnumerable<Dictionary<string, object>> ordered = null;
            foreach (string part in orderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string field = words[0];
                bool descending = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                Func<Dictionary<string, object>, object> key = row => Value(row, field);
                ordered = ordered == null
                    ? (descending ? rows.OrderByDescending(key, ValueComparer.Instance) : rows.OrderBy(key, ValueComparer.Instance))
                    : (descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance));
            }
            rows = ordered;
        }

        string top = call.Param("$top");
        if (!string.IsNullOrWhiteSpace(top))
        {
            rows = rows.Take(int.Parse(top));
        }

        List<Dictionary<string, object>> result = rows.ToList();
        string select = call.Param("$select");
        if (!string.IsNullOrWhiteSpace(select))
        {
            string[] fields = select.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            result = result.Select(row => fields.ToDictionary(f => row.Keys.First(k => k.Equals(f, StringComparison.OrdinalIgnoreCase)), f => Value(row, f)))
                .ToList();
        }
        return result;
    }

    private static List<Func<Dictionary<string, object>, bool>> ParseFilter(string filter)
    {
        var predicates = new List<Func<Dictionary<string, object>, bool>>();
        int position = 0;
        while (true)
        {
            Match clause = Clause.Match(filter, position);
            if (!clause.Success)
            {
                throw new FormatException("Unsupported $filter: " + filter);
            }
            string field = clause.Groups["field"].Value;
            string text = clause.Groups["text"].Value.Replace("''", "'");
            bool contains = clause.Groups["contains"].Success;
            // A number literal is matched as text against the field's string form, so Field eq 5
            // also matches a string field holding "5", and a null field compares as empty text;
            // the OData standard instead compares a literal with a property of its own type.
            predicates.Add(row =>
            {
                string value = Convert.ToString(Value(row, field)) ?? "";
                return contains
                    ? value.Contains(text, StringComparison.OrdinalIgnoreCase)
                    : value.Equals(text, StringComparison.OrdinalIgnoreCase);
            });
            position = clause.Index + clause.Length;
            if (position >= filter.Length)
            {
                return predicates;
            }
            Match and = And.Match(filter, position);
            if (!and.Success)
            {
                throw new FormatException("Unsupported $filter: " + filter);
            }
            position += and.Length;
        }
    }

    private static object Value(Dictionary<string, object> row, string field) =>
        row.TryGetValue(field, out object value) ? value : throw new FormatException("Unknown field: " + field);

    /// <summary>Orders strings case-insensitively and other values by their own comparison.</summary>
    private class ValueComparer : IComparer<object>
    {
        public static readonly ValueComparer Instance = new();

        public int Compare(object x, object y)
        {
            if (x is string a && y is string b)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(a, b);
            }
            return Comparer<object>.Default.Compare(x, y);
        }
    }
}

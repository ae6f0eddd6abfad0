using System.Text.RegularExpressions;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Tokenizer for SQL expressions, filters and join clauses written with IDO property names.
    /// </summary>
    public static class SqlParser
    {
        private const string NamePart = @"(?:\[[^\]]*\]|[A-Za-z_#@][\w#@$]*)";

        private static readonly Regex tokenRegex = new Regex(
            @"(?<escaped>\{[^}]*\})" +
            @"|(?<eqempty>(?<![<>!])=\s*N?''(?!'))" +
            @"|(?<neempty>(?:<>|!=)\s*N?''(?!'))" +
            @"|(?<eqnull>(?<![<>!])=\s*NULL\b)" +
            @"|(?<nenull>(?:<>|!=)\s*NULL\b)" +
            @"|(?<string>N?'(?:[^']|'')*')" +
            @"|(?<number>(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)" +
            @"|(?<identifier>" + NamePart + @"(?:\." + NamePart + @")*)" +
            @"|(?<whitespace>\s+)" +
            @"|(?<other>.)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static MatchCollection ParseExpression(string expression)
        {
            return tokenRegex.Matches(expression ?? string.Empty);
        }

        public static bool IsEscaped(Match m) { return m.Groups["escaped"].Success; }
        public static bool IsIdentifier(Match m) { return m.Groups["identifier"].Success; }
        public static bool IsString(Match m) { return m.Groups["string"].Success; }
        public static bool IsEqualEmptyString(Match m) { return m.Groups["eqempty"].Success; }
        public static bool IsNotEqualEmptyString(Match m) { return m.Groups["neempty"].Success; }
        public static bool IsEqualNULL(Match m) { return m.Groups["eqnull"].Success; }
        public static bool IsNotEqualNULL(Match m) { return m.Groups["nenull"].Success; }

        /// <summary>
        /// The text of a string literal without its quotes (and N prefix); doubled quotes inside
        /// stay doubled.
        /// </summary>
        public static string GetString(Match m)
        {
            string s = m.Groups["string"].Value;
            if (s.StartsWith("N") || s.StartsWith("n"))
                s = s.Substring(1);
            return s.Substring(1, s.Length - 2);
        }

        /// <summary>
        /// Splits "alias.column" (brackets allowed) into its last two parts; false for a name that
        /// is not qualified.
        /// </summary>
        public static bool ParseColumnSpec(string spec, out string tableAlias, out string columnName)
        {
            tableAlias = null;
            columnName = null;
            MatchCollection parts = Regex.Matches(spec ?? string.Empty, NamePart);
            if (parts.Count < 2)
                return false;
            tableAlias = parts[parts.Count - 2].Value.Trim('[', ']');
            columnName = parts[parts.Count - 1].Value.Trim('[', ']');
            return true;
        }
    }
}

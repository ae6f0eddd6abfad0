// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): T-SQL text
// split into tokens and statements.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal enum TokenKind { Space, Comment, String, Name, Variable, Number, Op, Other }

    internal sealed class Token
    {
        public TokenKind Kind;
        public string Text;

        public Token(TokenKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public bool IsMeaningful { get { return Kind != TokenKind.Space && Kind != TokenKind.Comment; } }

        /// <summary>
        /// Upper-case text of a name without its brackets or quotes.
        /// </summary>
        public string Upper
        {
            get { return Kind == TokenKind.Name ? Bare.ToUpperInvariant() : Text; }
        }

        public string Bare
        {
            get
            {
                if (Kind == TokenKind.Name && Text.Length > 1 && (Text[0] == '[' || Text[0] == '"'))
                    return Text.Substring(1, Text.Length - 2);
                return Text;
            }
        }

        public bool Is(string op)
        {
            return (Kind == TokenKind.Op && Text == op) || (Kind == TokenKind.Name && Text[0] != '[' && Text[0] != '"' && string.Equals(Text, op, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString() { return Text; }
    }

    internal sealed class Statement
    {
        public List<Token> Condition;
        public List<Token> Tokens = new List<Token>();
    }

    internal static class Tokens
    {
        private static readonly Regex tokenRegex = new Regex(
            @"(?<space>\s+)" +
            @"|(?<comment>--[^\n]*|/\*.*?\*/)" +
            @"|(?<string>[Nn]?'(?:[^']|'')*')" +
            @"|(?<name>\[[^\]]*\]|""[^""]*"")" +
            @"|(?<variable>@@?[A-Za-z_][\w@#$]*)" +
            @"|(?<number>(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)" +
            @"|(?<word>[A-Za-z_#][\w#$]*)" +
            @"|(?<op><>|!=|<=|>=|\|\||[-+*/%=<>(),.;~&|^])" +
            @"|(?<other>.)",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly HashSet<string> statementWords = new HashSet<string>(
            new[] { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "SET", "EXEC", "EXECUTE", "DECLARE" });

        public static List<Token> Tokenize(string text)
        {
            List<Token> tokens = new List<Token>();
            foreach (Match m in tokenRegex.Matches(text ?? string.Empty))
            {
                if (m.Groups["space"].Success) tokens.Add(new Token(TokenKind.Space, m.Value));
                else if (m.Groups["comment"].Success) tokens.Add(new Token(TokenKind.Comment, m.Value));
                else if (m.Groups["string"].Success) tokens.Add(new Token(TokenKind.String, m.Value[0] == '\'' ? m.Value : m.Value.Substring(1)));
                else if (m.Groups["name"].Success || m.Groups["word"].Success) tokens.Add(new Token(TokenKind.Name, m.Value));
                else if (m.Groups["variable"].Success) tokens.Add(new Token(TokenKind.Variable, m.Value));
                else if (m.Groups["number"].Success) tokens.Add(new Token(TokenKind.Number, m.Value));
                else if (m.Groups["op"].Success) tokens.Add(new Token(TokenKind.Op, m.Value));
                else tokens.Add(new Token(TokenKind.Other, m.Value));
            }
            return tokens;
        }

        public static string Join(IEnumerable<Token> tokens)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Token t in tokens)
                sb.Append(t.Text);
            return sb.ToString();
        }

        public static int Next(List<Token> tokens, int index)
        {
            for (int i = index + 1; i < tokens.Count; i++)
                if (tokens[i].IsMeaningful)
                    return i;
            return -1;
        }

        public static int Previous(List<Token> tokens, int index)
        {
            for (int i = index - 1; i >= 0; i--)
                if (tokens[i].IsMeaningful)
                    return i;
            return -1;
        }

        /// <summary>
        /// Index of the parenthesis closing the one at open.
        /// </summary>
        public static int Close(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].Is("(")) depth++;
                else if (tokens[i].Is(")") && --depth == 0) return i;
            }
            return tokens.Count - 1;
        }

        /// <summary>
        /// Splits a batch into statements at semicolons and where a statement keyword starts a new
        /// statement (T-SQL needs no separator); "IF condition" becomes the condition of the
        /// statement after it.
        /// </summary>
        public static List<Statement> Split(List<Token> tokens)
        {
            List<Statement> statements = new List<Statement>();
            Statement current = new Statement();
            List<Token> pendingCondition = null;
            int depth = 0;
            string first = null;
            bool sawValues = false, sawSelect = false, sawSet = false;
            Token previous = null;

            Action finish = () =>
            {
                int start = Next(current.Tokens, -1);
                if (start >= 0)
                {
                    if (current.Tokens[start].Upper == "IF")
                    {
                        pendingCondition = current.Tokens.GetRange(start + 1, current.Tokens.Count - start - 1);
                    }
                    else
                    {
                        current.Condition = pendingCondition;
                        pendingCondition = null;
                        statements.Add(current);
                    }
                }
                current = new Statement();
                first = null;
                sawValues = sawSelect = sawSet = false;
            };

            foreach (Token t in tokens)
            {
                if (depth == 0 && t.Is(";"))
                {
                    finish();
                    previous = null;
                    continue;
                }

                if (t.Kind == TokenKind.Name && depth == 0)
                {
                    string word = t.Upper;
                    if (first != null && statementWords.Contains(word) && StartsStatement(word, first, previous, sawValues, sawSelect, sawSet))
                        finish();
                    if (first == null && t.Text[0] != '[')
                        first = word;
                    else if (word == "VALUES") sawValues = true;
                    else if (word == "SELECT") sawSelect = true;
                    else if (word == "SET") sawSet = true;
                }

                if (t.Is("(")) depth++;
                else if (t.Is(")")) depth--;
                current.Tokens.Add(t);
                if (t.IsMeaningful)
                    previous = t;
            }
            finish();
            return statements;
        }

        /// <summary>
        /// Whether a keyword starts a new statement is guessed from the first word, the previous
        /// token and whether VALUES, SELECT or SET has been seen; SQL Server parses the full
        /// grammar instead.
        /// </summary>
        private static bool StartsStatement(string word, string first, Token previous, bool sawValues, bool sawSelect, bool sawSet)
        {
            string prev = previous == null ? string.Empty : previous.Upper;
            if (first == "IF")
                return true;
            switch (word)
            {
                case "SELECT":
                    if (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || prev == "AS" || prev == ")" && first == "WITH")
                        return false;
                    return !(first == "INSERT" && !sawValues && !sawSelect);
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                    return prev != "DO" && prev != "INSTEAD" && prev != "OF";
                case "SET":
                    return !(first == "UPDATE" && !sawSet) && prev != "UPDATE";
                default:
                    return true;
            }
        }
    }
}

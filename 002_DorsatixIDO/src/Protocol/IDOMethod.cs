using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Protocol
{
    /// <summary>
    /// One argument of a method specification: a property name, a literal ('text', a number or
    /// NULL), or MESSAGE, which receives the method's message. BYREF before or after an argument
    /// writes the method's output back to the property.
    /// </summary>
    public class IDOMethodParameter
    {
        public string Value { get; set; }
        public bool IsLiteral { get; set; }
        public bool IsNull { get; set; }
        public bool IsMessage { get; set; }
        public bool ByRef { get; set; }
    }

    /// <summary>
    /// A method call written as text: Name or Name(arguments).
    /// </summary>
    public class IDOMethod
    {
        private readonly List<IDOMethodParameter> parameters = new List<IDOMethodParameter>();

        public IDOMethod()
        {
            MessageParameterIndex = -1;
        }

        public string Name { get; set; }
        public List<IDOMethodParameter> Parameters { get { return parameters; } }

        /// <summary>
        /// Position of the MESSAGE argument; -1 when there is none.
        /// </summary>
        public int MessageParameterIndex { get; set; }
    }

    /// <summary>
    /// Parses method specifications from the matches of MethodSpecRegex.
    /// </summary>
    public abstract class IDOMethodParserBase
    {
        protected static readonly Regex MethodSpecRegex = new Regex(
            @"(?<byref>\bBYREF\b)" +
            @"|N?\'(?<string>([^\']|\'\')*)\'" +
            @"|(?<number>-?((\d+(\.\d*)?)|(\.\d+)))" +
            @"|(?<delimiter>[(),])" +
            @"|(?<identifier>[_a-zA-Z][_a-zA-Z0-9]*\.?[_a-zA-Z0-9]*)" +
            @"|(?<whitespace>\s+)" +
            @"|(?<other>.+?)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        protected abstract void OnParseError(Match match);

        protected Match SkipWhiteSpace(Match match)
        {
            while (match.Success && match.Groups["whitespace"].Success)
                match = match.NextMatch();
            return match;
        }

        /// <summary>
        /// Parses the method whose name is at match into method; returns the last match of the
        /// specification (its closing parenthesis, or the name when it has no arguments).
        /// </summary>
        protected Match ParseMethodSpec(Match match, IDOMethod method)
        {
            method.Name = match.Value;
            Match open = SkipWhiteSpace(match.NextMatch());
            if (!open.Success || open.Value != "(")
                return match;

            match = SkipWhiteSpace(open.NextMatch());
            if (match.Success && match.Value == ")")
                return match;

            while (true)
            {
                IDOMethodParameter p = new IDOMethodParameter();
                if (match.Groups["byref"].Success)
                {
                    p.ByRef = true;
                    match = SkipWhiteSpace(match.NextMatch());
                }

                if (match.Groups["string"].Success)
                {
                    p.IsLiteral = true;
                    p.Value = match.Groups["string"].Value.Replace("''", "'");
                }
                else if (match.Groups["number"].Success)
                {
                    p.IsLiteral = true;
                    p.Value = match.Value;
                }
                else if (match.Groups["identifier"].Success && TextUtil.CompareNoCaseInv(match.Value, "NULL") == 0)
                {
                    p.IsLiteral = true;
                    p.IsNull = true;
                }
                else if (match.Groups["identifier"].Success && TextUtil.CompareNoCaseInv(match.Value, "MESSAGE") == 0)
                {
                    p.IsMessage = true;
                    p.ByRef = true;
                    method.MessageParameterIndex = method.Parameters.Count;
                }
                else if (match.Groups["identifier"].Success)
                {
                    p.Value = match.Value;
                }
                else
                {
                    OnParseError(match);
                    return match;
                }

                match = SkipWhiteSpace(match.NextMatch());
                if (match.Groups["byref"].Success)
                {
                    p.ByRef = true;
                    match = SkipWhiteSpace(match.NextMatch());
                }
                method.Parameters.Add(p);

                if (match.Success && match.Value == ",")
                    match = SkipWhiteSpace(match.NextMatch());
                else if (match.Success && match.Value == ")")
                    return match;
                else
                {
                    OnParseError(match);
                    return match;
                }
            }
        }
    }
}

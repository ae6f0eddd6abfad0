using System.Text.RegularExpressions;
using System.Collections.Generic;
using Dorsatix.Core.Common;
using Dorsatix.IDO.Protocol;


namespace Dorsatix.IDO.DataAccess
{
	internal class PostQueryMethodSequence : IDOMethodParserBase
	{
		private string postQuerySpec = string.Empty;
		private List<IDOMethod> postQueryMethods = new List<IDOMethod>();

		// default constructor - invisible
		private PostQueryMethodSequence()
		{
		}

		public static PostQueryMethodSequence Parse(string postQuerySpec)
		{
			PostQueryMethodSequence parser = new PostQueryMethodSequence();
			parser.ParsePostQuerySpec(postQuerySpec);
			return parser;
		}

		public List<IDOMethod> Methods
		{
			get { return postQueryMethods; }
		}

		// grammar:
		//		(BYREF)?
		//		<method>(BYREF)?(,<method>(BYREF)?)*

		// regex supports multiple tokens on one matched line
		// named groups allow simple control value (and no SeekTo/Skip)
		// note that method component 'Property' allows a period
		private static Regex postQueryRegex = new Regex(POST_QUERY_REGEX, RegexOptions.Compiled);
		/// <summary>
		/// At each position the first alternative that matches wins, so BYREF is taken before
		/// identifier, and the lazy "other" group consumes one character at a time.
		/// </summary>
		private const string POST_QUERY_REGEX =
		@"(?<byref>BYREF)" +								// BYREF
		@"|N?\'(?<string>([^\']|\'\')*)\'" +		// possible national character prefix, with escapted apostrophe inside pair of apostrophes
		@"|(?<number>-?((\d+(\.\d*)?)|(\.\d+)))"+
		@"|(?<delimiter>[(),])" +							// various delimiters
		@"|(?<identifier>[_a-zA-Z][_a-zA-Z0-9]*\.?[_a-zA-Z0-9]*)" +	// matches IDO[.Property] - The period should only be allowed with IDO.Property[ Property2 [ ...]] (i.e. when parenthesis are involved).
		@"|(?<whitespace>\s+)" +							// unnecessary spaces
		@"|(?<other>.+?)";									// any other character

		private void ParsePostQuerySpec(string postQuerySpec)
		{
			// Trimming makes the first match start at position 0, so an optional leading BYREF is
			// seen there. An empty spec yields no methods.
			this.postQuerySpec = postQuerySpec.Trim();
			Match match = postQueryRegex.Match(this.postQuerySpec);
			// the optional leading BYREF of the grammar
			if (match.Groups["byref"].Success)
				match = SkipWhiteSpace(match.NextMatch());
			while (match.Success)
			{
				// match method, skipping and placing methods in the postQueryMethods collection
				if (match.Groups["identifier"].Success)
				{
					IDOMethod method = new IDOMethod();
					// ParseMethodSpec returns the last match it consumed, so NextMatch continues
					// after the method.
					match = ParseMethodSpec(match, method);
					Methods.Add(method);
				}
				else if (!match.Groups["whitespace"].Success)
				{
					ThrowParseError(match);
				}

				match = SkipWhiteSpace(match.NextMatch());
				if (match.Success) {
					// Methods must be separated by commas; anything else after a method ends
					// parsing with an error.
					if (match.Value == ",") {
						match = SkipWhiteSpace(match.NextMatch());
					}
					else {
						ThrowParseError(match);
					}
				}
			}
		}

		private void ThrowParseError(Match match)
		{
			if (match.Success)
				MGException.Throw("Invalid post query specification at or near position {0}: {1}", match.Index.ToString(), postQuerySpec);
			else
				MGException.Throw("Invalid post query specification: {0}", postQuerySpec);
		}

		protected override void OnParseError(Match match)
		{
			ThrowParseError(match);
		}
	}
}

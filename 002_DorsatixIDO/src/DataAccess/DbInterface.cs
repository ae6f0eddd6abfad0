using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Dorsatix.IDO.DataAccess
{
    /// <summary>
    /// Helpers for SQL errors. An application message inside an error or info message text is
    /// tagged &lt;Message&gt;...&lt;/Message&gt;.
    /// </summary>
    public static class DbInterface
    {
        private static readonly Regex tagged = new Regex("<Message>(?<m>.*?)</Message>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        public static bool ContainsTaggedMessages(SqlError error)
        {
            return tagged.IsMatch(error.Message ?? string.Empty);
        }

        /// <summary>
        /// The tagged messages of the text, one per line; the whole text when it has none.
        /// </summary>
        public static string ExtractTaggedMessages(SqlError error)
        {
            string text = error.Message ?? string.Empty;
            List<string> messages = new List<string>();
            foreach (Match m in tagged.Matches(text))
                messages.Add(m.Groups["m"].Value);
            return messages.Count == 0 ? text : string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// The message of a SQL exception translated through the configuration's messages, or its
        /// own text when that cannot be done.
        /// </summary>
        public static string TranslateSqlExceptionStatic(SqlException ex)
        {
            try
            {
                if (IDORuntime.AppConnectionProfile != null)
                {
                    Guid sessionID = IDORuntime.InIDOCall ? IDORuntime.Context.SessionID : Guid.Empty;
                    return new MessageProvider(IDORuntime.AppConnectionProfile, sessionID).TranslateSqlException(ex);
                }
            }
            catch (Exception)
            {
            }
            return ex.Message;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Exception raised by the runtime for conditions it reports to the caller as a message.
    /// </summary>
    public class MGException : Exception
    {
        public MGException()
        {
        }

        public MGException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Always throws; the message is used as given and never treated as a format string.
        /// </summary>
        public static void Throw(string message)
        {
            throw new MGException(message);
        }

        public static void Throw(string format, params object[] args)
        {
            throw new MGException(string.Format(format, args));
        }

        /// <summary>
        /// The user-facing text of an exception and its inner exceptions, one message per line.
        /// Wrappers that only carry another exception (reflection calls) add no text of their own.
        /// </summary>
        public static string ExtractMessages(Exception ex)
        {
            List<string> messages = new List<string>();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                    continue;
                if (!string.IsNullOrEmpty(e.Message) && !messages.Contains(e.Message))
                    messages.Add(e.Message);
            }
            return string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// Type, message and stack of an exception, for the log.
        /// </summary>
        public static string GetDiagnosticInfo(Exception ex)
        {
            return ex == null ? string.Empty : ex.ToString();
        }
    }
}

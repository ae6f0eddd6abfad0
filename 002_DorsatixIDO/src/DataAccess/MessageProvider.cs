/*
 * Looks up user-facing message text through database stored procedures and turns SQL Server errors
 * into readable messages. Each lookup opens its own AppDBCommandContext for the stored session ID,
 * asking for TransactionScopeOption.Suppress. It fills the procedure's parameters by position and
 * reads the text back from an output parameter, substituting a fallback string when that output is
 * DBNull. TranslateSqlException walks the errors of one exception and passes each one through
 * TranslateSqlError, which tries constraint mapping, then not-null mapping, then tagged-message
 * extraction, and otherwise keeps the raw text. Both mapping helpers end in GetErrorMessage, so
 * translating an error itself queries the database.
 */
using System;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;

using Dorsatix.Core.Configuration;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.DataAccess {
  /// <summary>
  /// SQL Server error numbers compared against SqlError.Number to decide which translation applies.
  /// </summary>
  internal class SqlErrorNumber{
    public const int ConstraintViolation = 547;
    public const int ColumnNotNullable = 515;
    public const int KeyViolation = 2627;
  } // end class

  public class MessageProvider : IMessageProvider {
    /// <summary>
    /// Matches the constraint kinds named in the error text; when none of them appears,
    /// TranslateConstraintMessage tries ReferencePattern instead.
    /// </summary>
    private const string ConstraintPattern = @"(((PRIMARY)|(UNIQUE)) KEY)|(FOREIGN KEY)|(CHECK)";
    private const string ReferencePattern = @"REFERENCE constraint [""'](?<cname>[^""']+)[""']";
    /// <summary>
    /// Captures the first quoted name anywhere in the message, whichever quote character encloses
    /// it.
    /// </summary>
    private const string ConstraintNamePattern = @"[""'](?<cname>[^""']+)[""']";
    private const string NullColumnPattern = @"column \'(?<columnName>.+?)\'";
    /// <summary>
    /// Skips the first two dot-separated parts of the quoted table name; for table 'db.dbo.Orders'
    /// the tableName group is Orders.
    /// </summary>
    private const string NullTablePattern = @"table \'.+?\..+?\.(?<tableName>.+?)\'";

    private ConnectionProfile connectProfile;
    private Guid sessionID;

    public MessageProvider(ConnectionProfile profile, Guid sessionID) {
      connectProfile = profile;
      this.sessionID = sessionID;
    }

    public string GetMessage(string messageID) {
      return (GetMessage(messageID, null));
    }

    public string GetMessage(string messageID, params object[] args) {
      return (AppendMessage(String.Empty, messageID, args));
    }

    public string AppendMessage(string message, string messageID) {
      return (AppendMessage(message, messageID, null));
    }

    /// <summary>
    /// Parameters are filled by index starting at 1, so MsgAppSp must declare the message first,
    /// the ID second and the substitution values after them; three args go to indexes 3, 4 and 5.
    /// Parameter 1 also carries the result back.
    /// </summary>
    public string AppendMessage(string message, string messageID, params Object[] args) {
      string retMessage;

      using (AppDBCommandContext cmdContext = new AppDBCommandContext(connectProfile, this.sessionID, System.Transactions.TransactionScopeOption.Suppress)) {
        using (SqlCommand cmd = cmdContext.DB.CreateStoredProcCmd("MsgAppSp")) {
          int numargs = 0;
          cmd.Parameters[1].Value = message;
          cmd.Parameters[2].Value = messageID;

          // A null args array, as passed by the shorter overloads, means no substitution values
          // are sent.
          if (args != null)
            numargs = args.Length;

          for (int i = 0; i < numargs; i++)
            cmd.Parameters[3 + i].Value = args[i];

          cmdContext.DB.ExecuteNonQuery(cmd);
          // A DBNull result yields a fallback text naming the ID rather than null, so callers
          // always receive a string.
          if (cmd.Parameters[1].Value == System.DBNull.Value)
            retMessage = string.Format("Error looking up message with ID={0}", messageID);
          else
            retMessage = cmd.Parameters[1].Value.ToString();
        }
      }

      return (retMessage);
    }

    public string GetErrorMessage(string objectName, AppMessageType messageType) {
      string retMessage;

      using (AppDBCommandContext cmdContext = new AppDBCommandContext(connectProfile, this.sessionID, System.Transactions.TransactionScopeOption.Suppress)) {
        using (SqlCommand cmd = cmdContext.DB.CreateStoredProcCmd("GetErrorMessageSp")) {
          cmd.Parameters[1].Value = objectName;
          cmd.Parameters[2].Value = (int)messageType;
          // The output parameter is sent as DBNull, and a DBNull value after execution is treated
          // as a missing message.
          cmd.Parameters[3].Value = System.DBNull.Value;

          cmdContext.DB.ExecuteNonQuery(cmd);
          if (cmd.Parameters[3].Value == System.DBNull.Value)
            retMessage = string.Format("Error message not found for object={0}, type={1}", objectName, messageType);
          else
            retMessage = cmd.Parameters[3].Value.ToString();
        }
      }
      return (retMessage);
    }

    public string GetErrorMessage(string objectName, AppMessageType messageType, params object[] args) {
      string retMessage;

      using (AppDBCommandContext cmdContext = new AppDBCommandContext(connectProfile, this.sessionID, System.Transactions.TransactionScopeOption.Suppress)) {
        using (SqlCommand cmd = cmdContext.DB.CreateStoredProcCmd("GetErrorMessageTextSp")) {
          // The args are joined with colons into one string parameter; for example Name, Orders
          // and INSERT become Name:Orders:INSERT.
          StringBuilder builder = new StringBuilder();
          foreach (Object arg in args) {
            if (builder.Length > 0)
              builder.Append(":");
            builder.Append(arg.ToString());
          }

          cmd.Parameters[1].Value = objectName;
          cmd.Parameters[2].Value = (int)messageType;
          cmd.Parameters[3].Value = builder.ToString();
          cmd.Parameters[4].Value = System.DBNull.Value;

          cmdContext.DB.ExecuteNonQuery(cmd);
          if (cmd.Parameters[4].Value == System.DBNull.Value)
            retMessage = string.Format("Error message not found for object={0}, type={1}", objectName, messageType);
          else
            retMessage = cmd.Parameters[4].Value.ToString();
        }
      }

      return (retMessage);
    }

    /// <summary>
    /// this translates the SqlException object into a nice, readable
    /// message.  Works with SQL Server as the source of the errors.
    /// </summary>
    /// <param name="sqlex">the SqlException object</param>
    /// <returns>a formatted string of the input</returns>
    public string TranslateSqlException(SqlException sqlex) {
      // prevTaggedTrigger starts true so the first error that reaches the stop check is not
      // dropped. It stays true only while every appended text ended with the '_' tag.
      StringBuilder sb = new StringBuilder();
      bool prevTaggedTrigger = true;

      for (int i = 0; i < sqlex.Errors.Count; i++) {
        SqlError sqlErr = sqlex.Errors[i];

        string errorTextThis = TranslateSqlError(sqlErr);

        // An error is skipped when the next error comes from a FireEvent procedure and that
        // error's translated text already contains this one, so the same text is not shown twice.
        if (i + 1 < sqlex.Errors.Count) {
          SqlError sqlErrNext = sqlex.Errors[i + 1];
          if (sqlErrNext.Procedure != null && sqlErrNext.Procedure.StartsWith("FireEvent")) {
            string errorTextNext = TranslateSqlError(sqlErrNext);
            if (errorTextNext.Contains(errorTextThis))
              continue;
          }
        }

        // stop at the first error that is not raised by an event trigger
        // once a message without the trailing tag has been appended
        if ((sqlErr.Procedure == null || !sqlErr.Procedure.StartsWith("FireEvent"))
          && !prevTaggedTrigger)
          break;

        // Concatenate the trigger messages into one string so they display nicely.
        // Take away the last underscore that was added to the message
        sb.Append(errorTextThis);
        // A trailing underscore marks a tagged message: it is stripped and collection goes on,
        // while the first untagged text switches prevTaggedTrigger off. For errors A_, B and C
        // from no FireEvent procedure the result is AB, because C then hits the stop check.
        if (sb[sb.Length - 1] == '_') {
          sb.Remove(sb.Length - 1, 1);
        } else {
          prevTaggedTrigger = false;
        }
      }

      return (sb.ToString());
    }

    public string TranslateSqlError(SqlError sqlErr) {
      string message = String.Empty;

      Trace.WriteLine(string.Format("TranslateSqlError: {0}", sqlErr.Message), "SQL");

      // The translators run in order and the first success wins; each one sets message to
      // String.Empty when it does not apply, so the later branches overwrite it.
      if (!TranslateConstraintMessage(sqlErr, out message)
        && !TranslateNotNullableMessage(sqlErr, out message)) {
        // Tagged messages are pulled out of the error by DbInterface; otherwise the raw server
        // text is returned unchanged.
        if (DbInterface.ContainsTaggedMessages(sqlErr)) {
          message = DbInterface.ExtractTaggedMessages(sqlErr);
        } else {
          message = sqlErr.Message;
        }
      }

      return message;
    }

    private bool TranslateConstraintMessage(SqlError sqlErr, out string messageText) {
      AppMessageType mtype = AppMessageType.Unknown;
      messageText = String.Empty;

      // Only the key and constraint violation numbers are mapped here; any other number leaves
      // messageText empty and returns false.
      if (sqlErr.Number == SqlErrorNumber.ConstraintViolation || sqlErr.Number == SqlErrorNumber.KeyViolation) {
        Match match = Regex.Match(sqlErr.Message, ConstraintPattern);
        string cname = String.Empty;
        if (match.Success) {
          // For key, check and foreign key errors, the first quoted name in the text becomes the
          // constraint name; a message naming 'PK_Orders' gives cname PK_Orders.
          match = Regex.Match(sqlErr.Message, ConstraintNamePattern);
          if (match.Groups["cname"].Success) {
            mtype = AppMessageType.ConstraintViolation;
            cname = match.Groups["cname"].Value;
          }
        } else {
          // Without those keywords, the name must follow "REFERENCE constraint", and the error is
          // reported as a reference violation.
          match = Regex.Match(sqlErr.Message, ReferencePattern);
          if (match.Groups["cname"].Success) {
            mtype = AppMessageType.ReferenceViolation;
            cname = match.Groups["cname"].Value;
          }
        }

        if (mtype != AppMessageType.Unknown)
          messageText = GetErrorMessage(cname, mtype);
      }

      // GetErrorMessage substitutes a fallback text for a DBNull result, so an extracted name
      // yields true even when no message is configured for it.
      return !String.IsNullOrEmpty(messageText);
    }

    private bool TranslateNotNullableMessage(SqlError sqlErr, out string messageText) {
      messageText = String.Empty;

      if (sqlErr.Number == SqlErrorNumber.ColumnNotNullable) {
        // Both the column and the table must be found; if either pattern fails, false is returned
        // and TranslateSqlError moves on to its fallbacks.
        Match match = Regex.Match(sqlErr.Message, NullColumnPattern);
        if (match.Groups["columnName"].Success) {
          string columnName = match.Groups["columnName"].Value;

          match = Regex.Match(sqlErr.Message, NullTablePattern);
          if (match.Groups["tableName"].Success) {
            string tableName = match.Groups["tableName"].Value;

            string updateAction;
            // The action is INSERT only when that word stands alone, bounded by whitespace, in the
            // text; every other 515 error is reported as UPDATE.
            if (Regex.IsMatch(sqlErr.Message, @"\sINSERT\s"))
              updateAction = "INSERT";
            else
              updateAction = "UPDATE";

            // Looks up the NULL_COLUMN message as a constraint violation, passing the column, the
            // table and the action as colon-joined arguments.
            messageText = GetErrorMessage("NULL_COLUMN", AppMessageType.ConstraintViolation,
                  columnName, tableName, updateAction);
          }
        }
      }

      return !String.IsNullOrEmpty(messageText);
    }
  } // end class
} // end namespace

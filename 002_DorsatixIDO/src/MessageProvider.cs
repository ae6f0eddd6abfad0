/*
 * Defines message services: lookup by message ID with optional format arguments, and appending a
 * looked-up message to existing text. It also builds error text for an object name and
 * AppMessageType, and turns SQL Server exceptions and single errors into text.
 * UserDefinedMessageType supplies four extra message type values.
 */
using System.Data.SqlClient;

using Dorsatix.IDO.ObjectModel;
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO
{
    #region UserDefinedMessageType enum
    public enum UserDefinedMessageType
    {
        /// <summary>
        /// Each value is a single bit, from 0x1000 to 0x8000, although the enum is not marked
        /// [Flags].
        /// </summary>
        UserDefined0 = 0x1000,
        UserDefined1 = 0x2000,
        UserDefined2 = 0x4000,
        UserDefined3 = 0x8000,
    }
    #endregion UserDefinedMessageType enum

    #region IMessageProvider interface
    public interface IMessageProvider
    {
        string GetMessage(string messageID);
        string GetMessage(string messageID, params object[] args);
        string AppendMessage(string message, string messageID);
        string AppendMessage(string message, string messageID, params object[] args);
        string GetErrorMessage(string objectName, AppMessageType messageType);
        string GetErrorMessage(string objectName, AppMessageType messageType, params object[] args);
        string TranslateSqlException(SqlException sqlex);
        string TranslateSqlError(SqlError sqlErr);
    }
    #endregion IMessageProvider interface
}

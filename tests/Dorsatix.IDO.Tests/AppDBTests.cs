/*
 * Checks that session variables are kept per session id across AppDB instances, that process
 * variables can be set, read and deleted on one AppDB, and that MessageProvider fills message
 * arguments in and falls back to fixed text for unknown ids. All three tests run against the
 * shared runtime fixture's app connection profile.
 */
using System;
using Dorsatix.Core.Common;
using Dorsatix.IDO.DataAccess;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// AppDB's session and process variables and MessageProvider's messages, on the runtime's
    /// procedures.
    /// </summary>
    [Collection("Runtime")]
    public class AppDBTests
    {
        private readonly RuntimeFixture runtime;

        public AppDBTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
        }

        [Fact]
        public void SessionVariablesBelongToTheSession()
        {
            Guid session = Guid.NewGuid();
            using (AppDB db = new AppDB(IDORuntime.AppConnectionProfile, session))
            {
                db.SetSessionVariable("Color", "red");
                Assert.Equal("red", db.GetSessionVariable("Color"));
                Assert.Equal("red", db.GetSessionVariable("Color", "none", true));
                Assert.Equal("none", db.GetSessionVariable("Color", "none"));
                db.SetSessionVariable("Size", "L");
                db.DeleteSessionVariable("Size");
                // A deleted variable reads back as an empty string rather than throwing.
                Assert.Equal("", db.GetSessionVariable("Size"));
                Assert.Equal("A session variable needs a name.", Assert.Throws<MGException>(() => db.SetSessionVariable("", "x")).Message);
                db.SetSessionVariable("Shared", "1");
            }
            // A fresh session id sees none of the first session's variables, while a new AppDB on
            // the same id still reads "Shared".
            using (AppDB other = new AppDB(IDORuntime.AppConnectionProfile, Guid.NewGuid()))
                Assert.Equal("", other.GetSessionVariable("Shared"));
            using (AppDB again = new AppDB(IDORuntime.AppConnectionProfile, session))
                Assert.Equal("1", again.GetSessionVariable("Shared"));
        }

        [Fact]
        public void ProcessVariablesBelongToTheConnection()
        {
            using (AppDB db = new AppDB(IDORuntime.AppConnectionProfile, Guid.NewGuid()))
            {
                db.SetProcessVariable("Bookmark", "<B/>");
                Assert.Equal("<B/>", db.GetProcessVariable("Bookmark"));
                db.DeleteProcessVariable("Bookmark");
                Assert.Equal("-", db.GetProcessVariable("Bookmark", "-"));
            }
        }

        [Fact]
        public void MessagesAreLookedUpWithTheirArguments()
        {
            IMessageProvider messages = new MessageProvider(IDORuntime.AppConnectionProfile, Guid.NewGuid());
            Assert.Equal("Saving one item of Orders changed more than one record.", messages.GetMessage("E=FRM_INVALID_IDO_SAVE_MULTIPLE_RECS", "Orders"));
            // The line break is normalized so that the assertion holds whatever newline the
            // message text uses.
            Assert.Equal("First" + Environment.NewLine + "The custom save method Check failed.",
                messages.AppendMessage("First", "E_FRM_CUSTOM_SAVE_FAILED", "Check").Replace("\r\n", Environment.NewLine));
            // An unknown message id gives this fixed text instead of an exception.
            Assert.Equal("Error looking up message with ID=NoSuchMessage", messages.GetMessage("NoSuchMessage"));
            Assert.Equal("A value is required for Qty of Orders (INSERT).", messages.GetErrorMessage("NULL_COLUMN", AppMessageType.ConstraintViolation, "Qty", "Orders", "INSERT"));
        }
    }
}

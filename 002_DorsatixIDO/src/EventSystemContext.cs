/*
 * Gives the event system application-wide values (application, company, user, working folder and
 * clock) through one shared instance. Each property reads IDORuntime, the assembly location or the
 * clock at the moment it is called, so nothing is cached.
 */
using System;
using System.Reflection;

using Dorsatix.EventSystem;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO
{
    internal class EventSystemContext : IFrameworkContext
    {
        /// <summary>
        /// Created during type initialization; the private constructor leaves Instance as the only
        /// way to reach it.
        /// </summary>
        private static EventSystemContext instance = new EventSystemContext();
        private EventSystemContext()
        {}

        public static IFrameworkContext Instance
        {
            get { return instance; }
        }

        #region IFrameworkContext Members

        public string AppName
        {
            get { return IDORuntime.ApplicationName; }
        }

        public string CompanyName
        {
            get { return IDORuntime.CompanyName; }
        }

        public string UserName
        {
            get { return IDORuntime.Context.UserName; }
        }

        public string UserDesc
        {
            get { return IDORuntime.Context.UserDesc; }
        }

        public string WorkingDir
        {
            get
            {
                // Keeps the path up to and including the last backslash, so C:\App\Bin\X.dll gives
                // C:\App\Bin\. With no backslash, -1 + 1 = 0 and the result is an empty string.
                string location = Assembly.GetAssembly(typeof(EventSystemContext)).Location;
                return location.Substring(0, location.LastIndexOf('\\') + 1);
            }
        }

        public DateTime CurrentDateTime
        {
            get { return DateTime.Now; }
        }

        public void PrepareForConnectionUnavailability()
        {
            return;
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Dorsatix.Core.Configuration
{
    public enum ConnectionProfileType
    {
        App,
        Admin,
    }

    [Flags]
    public enum ConnectionOptions
    {
        /// <summary>
        /// The connection always starts at the default isolation level: it is not taken from a
        /// pool where an earlier user may have changed it.
        /// </summary>
        EnsureIsoLevel = 1,
    }

    /// <summary>
    /// Where and how a configuration's database is reached.
    /// </summary>
    public class ConnectionProfile
    {
        public ConnectionProfile(string server, string database, int dbTimeout)
        {
            Server = server;
            Database = database;
            DBTimeout = dbTimeout;
        }

        public string Server { get; private set; }
        public string Database { get; private set; }
        public int DBTimeout { get; private set; }

        /// <summary>
        /// Identifies the connection target: server and database.
        /// </summary>
        public string ConnectionKey
        {
            get { return Server + "|" + Database; }
        }
    }

    public class AppProperties
    {
        public AppProperties(string appName, string companyName)
        {
            AppName = appName;
            CompanyName = companyName;
        }

        public string AppName { get; private set; }
        public string CompanyName { get; private set; }
    }

    /// <summary>
    /// One named configuration: its application and its connection profiles.
    /// </summary>
    public class Configuration
    {
        private readonly Dictionary<ConnectionProfileType, ConnectionProfile> connections;

        public Configuration(string configName, string application, Dictionary<ConnectionProfileType, ConnectionProfile> connections)
        {
            ConfigName = configName;
            Application = application;
            this.connections = connections;
        }

        public string ConfigName { get; private set; }
        public string Application { get; private set; }

        /// <summary>
        /// Null when the configuration has no profile of that type.
        /// </summary>
        public ConnectionProfile GetAppConnection(ConnectionProfileType type)
        {
            ConnectionProfile profile;
            connections.TryGetValue(type, out profile);
            return profile;
        }
    }

    public class RegionalSettings
    {
        public int MessageLanguageID { get; set; }
        public int LocaleID { get; set; }
        public string DecimalSeparator { get; set; }
        public string DigitGroupSeparator { get; set; }
        public int DigitsInGroup { get; set; }
    }

    /// <summary>
    /// The configurations of this machine, read from DorsatixConfigs.xml in the working directory:
    /// &lt;DorsatixConfigs LogFile="..."&gt; with Configuration elements (Name, Application, and
    /// Connection children with Type App or Admin, Server, Database, Timeout) and Application
    /// elements (Name, Company).
    /// </summary>
    public class DorsatixConfigs
    {
        public const string FileName = "DorsatixConfigs.xml";

        private readonly Dictionary<string, Configuration> configs = new Dictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AppProperties> applications = new Dictionary<string, AppProperties>(StringComparer.OrdinalIgnoreCase);

        private DorsatixConfigs()
        {
        }

        public string LogFile { get; private set; }

        /// <summary>
        /// Null when there is no configuration file.
        /// </summary>
        public static DorsatixConfigs FindAndLoad()
        {
            string path = Path.Combine(Directory.GetCurrentDirectory(), FileName);
            if (!File.Exists(path))
                return null;

            XElement root = XDocument.Load(path).Root;
            DorsatixConfigs result = new DorsatixConfigs();
            result.LogFile = (string)root.Attribute("LogFile");

            foreach (XElement config in root.Elements("Configuration"))
            {
                Dictionary<ConnectionProfileType, ConnectionProfile> connections = new Dictionary<ConnectionProfileType, ConnectionProfile>();
                foreach (XElement connection in config.Elements("Connection"))
                {
                    ConnectionProfileType type = (ConnectionProfileType)Enum.Parse(typeof(ConnectionProfileType), (string)connection.Attribute("Type"), true);
                    string timeout = (string)connection.Attribute("Timeout");
                    connections[type] = new ConnectionProfile(
                        (string)connection.Attribute("Server"),
                        (string)connection.Attribute("Database"),
                        string.IsNullOrEmpty(timeout) ? 30 : int.Parse(timeout, CultureInfo.InvariantCulture));
                }
                Configuration c = new Configuration((string)config.Attribute("Name"), (string)config.Attribute("Application"), connections);
                result.configs[c.ConfigName] = c;
            }

            foreach (XElement application in root.Elements("Application"))
            {
                AppProperties app = new AppProperties((string)application.Attribute("Name"), (string)application.Attribute("Company"));
                result.applications[app.AppName] = app;
            }

            return result;
        }

        public bool ConfigExists(string name)
        {
            return name != null && configs.ContainsKey(name);
        }

        public Configuration GetConfig(string name)
        {
            Configuration config;
            configs.TryGetValue(name, out config);
            return config;
        }

        /// <summary>
        /// Null for an application the file does not describe.
        /// </summary>
        public AppProperties GetAppProperties(string application)
        {
            AppProperties app = null;
            if (application != null)
                applications.TryGetValue(application, out app);
            return app;
        }
    }
}

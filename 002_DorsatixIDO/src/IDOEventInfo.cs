/*
 * Caches, per IDO and initiator, which events have handlers and which have suspending handlers,
 * loading each entry from the database. IDOEventInfoKey packs the IDO name and an optional
 * initiator into one string joined by a tilde. EventSystemCache is a ManagedCache given a
 * five-minute TimeSpan, and its LoadItem override builds the entry for a key. LoadItem reads the
 * handler lists through EventHandlers and, only for keys without an initiator, the initiators that
 * suspending insert handlers apply to. It then stores them in a new IDOEventInfo through
 * SetEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.EventSystem;
using Dorsatix.IDO;

namespace Dorsatix.IDO {
  public struct IDOEventInfoKey {
    private string keyValue;
    /// <summary>
    /// A key without an initiator holds just the IDO name.
    /// </summary>
    public IDOEventInfoKey(string idoName) : this(idoName, null) {
    }
    
    /// <summary>
    /// For IDO Orders and initiator F the key string is Orders~F; a null or empty initiator gives
    /// plain Orders, so both kinds of key can sit in one cache.
    /// </summary>
    public IDOEventInfoKey(string idoName, string initiatorSpec) {
      if (string.IsNullOrEmpty(initiatorSpec))
        this.keyValue = idoName;
      else
        this.keyValue = string.Format(
          "{0}~{1}",
          idoName,
          initiatorSpec);
    }

    public IDOEventInfoKey(string idoName, string initiatorType, string initiatorName)
      : this(idoName, FrameworkEventContext.ConstructInitiator(initiatorType, initiatorName)) {
    }

    /// <summary>
    /// Splits the key on the tilde: IDO returns the part before it, and Initiator returns the part
    /// after it or an empty string when there is none.
    /// </summary>
    public string IDO { get { return keyValue.Split(new char[] { '~' })[0]; } }
    public string Initiator {
      get {
        string[] parts = keyValue.Split(new char[] { '~' });
        if (parts.Length <= 1)
          return string.Empty;
        return parts[1];
      }
    }

    /// <summary>
    /// The hash is that of the key string, so keys built from the same IDO and initiator hash
    /// alike.
    /// </summary>
    public override int GetHashCode() {
      return keyValue.GetHashCode();
    }

    /// <summary>
    /// Return the string representation of this key.
    /// </summary>
    public override string ToString() {
      return this.keyValue;
    }
  } // end struct

  /// <summary>
  /// Encapsulates Event System metadata for an auto object (e.g. IDO) and for a specific initiator
  /// </summary>
  public class IDOEventInfo : CachedObjectBase<IDOEventInfoKey> {
    /// <summary>
    /// Names of events with handlers, as returned by EventHandlers.GetIDOEventsWithHandlers; null
    /// until SetEvents runs.
    /// </summary>
    private IList<string> eventsWithHandlers;

    private IList<string> eventsWithSuspendingHandlers;

    /// <summary>
    /// Null when no suspending insert handlers were found or the key had an initiator, the
    /// ANY_INITIATOR list when they apply to every initiator, and otherwise the initiator names.
    /// </summary>
    private List<string> suspendingInsertEventInitiatorNames;

    /// <summary>
    /// Shared empty list used as a marker: AnySuspendingInsertEventHandlers tells it apart from
    /// null, and its emptiness tells it apart from a list of names.
    /// </summary>
    public static readonly List<string> ANY_INITIATOR = new List<string>();

    public IDOEventInfo(string idoName, string initiator)
      : this(new IDOEventInfoKey(idoName, initiator)) {
    }

    public IDOEventInfo(IDOEventInfoKey key)
      : base(key) {
    }

    public bool WillEventSuspend(string eventName) {
      bool result = false;
      if (eventsWithSuspendingHandlers != null)
        result = eventsWithSuspendingHandlers.Contains(eventName);
      return result;
    }

    /// <summary>
    /// Both lists must have been set by SetEvents before this is called.
    /// </summary>
    public bool HasHandlersForEvent(string eventName) {
      return eventsWithHandlers.Contains(eventName) || eventsWithSuspendingHandlers.Contains(eventName);
    }

    /// <summary>
    /// Returns null both when there are no such handlers and for ANY_INITIATOR, so callers check
    /// AnySuspendingInsertEventHandlers first; a true flag with a null array means every initiator.
    /// </summary>
    public string[] GetSuspendingInsertEventInitiators() {
      string[] initiatorNames = null;
      if (suspendingInsertEventInitiatorNames != null
       && suspendingInsertEventInitiatorNames.Count > 0)
        initiatorNames = suspendingInsertEventInitiatorNames.ToArray();
      return initiatorNames;
    }

    public bool AnySuspendingInsertEventHandlers { get { return suspendingInsertEventInitiatorNames != null; } }

    internal void SetEvents(IList<string> eventsWithHandlers, IList<string> eventsWithSuspendingHandlers, List<string> suspendingInsertEventInitiatorNames) {
      this.eventsWithHandlers = eventsWithHandlers;
      this.eventsWithSuspendingHandlers = eventsWithSuspendingHandlers;
      this.suspendingInsertEventInitiatorNames = suspendingInsertEventInitiatorNames;
    }
  }


  internal class EventSystemCache: ManagedCache<IDOEventInfoKey, IDOEventInfo> {
    private static readonly TimeSpan TIMEOUT = new TimeSpan(0, 5, 0);
    private const string SUSPENDING_INSERT_EVENT_INITIATORS_QUERY = "SELECT * FROM dbo.IDOSuspendingInsertAppliesToInitiators(@IDOName)";
    private Guid instanceSessionID;
    private ConnectionProfile profile;
    private bool ignoreBlankAccessAs;

    private string _includeAccessAsList = string.Empty;
    private string _excludeAccessAsList = string.Empty;

    /// <summary>
    /// Private cache: its session ID and access-as filters come from the caller, and the filters
    /// are only exposed through properties in this class.
    /// </summary>
    public EventSystemCache(ConnectionProfile profile, string includeAccessAsList, string excludeAccessAsList, bool ignoreBlankAccessAs, Guid sessionID)
      : this("PrivateEventSystemCache", profile, sessionID) {
      _includeAccessAsList = includeAccessAsList;
      _excludeAccessAsList = excludeAccessAsList;
      this.ignoreBlankAccessAs = ignoreBlankAccessAs;
    }

    /// <summary>
    /// Global cache with a fresh session ID for each instance and empty access-as lists.
    /// </summary>
    public EventSystemCache(ConnectionProfile profile)
      : this("GlobalEventSystemCache", profile, Guid.NewGuid()) {
    }

    public string IncludeAccessAsList { get { return _includeAccessAsList; } }
    public string ExcludeAccessAsList { get { return _excludeAccessAsList; } }
    public bool IgnoreBlankAccessAs { get { return ignoreBlankAccessAs; } }

    protected EventSystemCache(string cacheID, ConnectionProfile profile, Guid sessionID)
      : base(cacheID, TIMEOUT) {
      this.profile = profile;
      instanceSessionID = sessionID;
    }

    protected override IDOEventInfo LoadItem(IDOEventInfoKey key) {
      List<string> eventsWithHandlers, eventsWithSuspendingHandlers;
      IDOEventInfo result = null;
      List<string> suspendingInsertEventInitiators = null;

      // The reads run with the ambient transaction suppressed, on a connection obtained from the
      // profile, and the session context is initialized before any query.
      using (SqlDb.CreateSuppressTransactionScope()) {
        using (var con = GetDB()) {
          DataAccess.AppDB.InitializeSessionContext(con, instanceSessionID, "EventSystemCache");
          EventHandlers.GetIDOEventsWithHandlers(
            con, key.IDO, key.Initiator, out eventsWithHandlers, out eventsWithSuspendingHandlers);
          // Suspending insert initiators are queried only for keys without an initiator; for other
          // keys the list stays null.
          if (string.IsNullOrEmpty(key.Initiator))
            suspendingInsertEventInitiators = QuerySuspendingInsertEventInitiators(con, key.IDO);
        }
      }

      result = new IDOEventInfo(key);
      result.SetEvents(eventsWithHandlers, eventsWithSuspendingHandlers, suspendingInsertEventInitiators);
      return result;
    }

    private List<string> QuerySuspendingInsertEventInitiators(System.Data.SqlClient.SqlConnection con, string idoName) {
      DistinctStringList names = new DistinctStringList(false);
      List<string> values = null;
      using (var cmd = con.CreateCommand()) {
        cmd.CommandType = System.Data.CommandType.Text;
        cmd.CommandText = SUSPENDING_INSERT_EVENT_INITIATORS_QUERY;
        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IDOName", idoName));
        IDORuntime.Log(LogMessageTypes.Debug, "Querying suspending insert event initiators for {0}", idoName);
        using (var rdr = cmd.ExecuteReader()) {
          while (rdr.Read()) {
            // A NULL row means the handlers apply to any initiator: ANY_INITIATOR is chosen, any
            // names already read are dropped, and reading stops. With no rows at all the result is
            // null.
            if (rdr.IsDBNull(0)) {
              values = IDOEventInfo.ANY_INITIATOR;
              names.Clear();
              break;
            } else
              names.Add(rdr.GetString(0).Trim()); // NOTE: need to trim because the DB sometimes comes back
                                                  // with padding on a varchar
          }
        }
      }

      // Names are copied into a new list only when at least one was read; after a NULL row names
      // is empty, so values keeps ANY_INITIATOR.
      if (names.Count > 0) {
        values = new List<string>();
        foreach (string name in names.Values)
          values.Add(name);
      }

      return values;
    }

    private System.Data.SqlClient.SqlConnection GetDB() {
      return SqlDb.ConnectionFromProfile(profile);
    }
  } // end class
} // end namespace

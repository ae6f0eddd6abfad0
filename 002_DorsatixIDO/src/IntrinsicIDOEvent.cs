namespace Dorsatix.IDO {

  /// <summary>
  /// Defines static methods for constructing intrinsic IDO Event Names.
  /// </summary>
  public class IntrinsicIDOEvent : IntrinsicIDOEventBase {
    private IntrinsicIDOEvent() { }

    /// <summary>
    /// Get the Pre-Event associated with an update action.
    /// </summary>
    /// <param name="action">Update Action.</param>
    /// <returns>PreEvent name.</returns>
    public static string PreEventFromUpateAction(Dorsatix.IDO.Protocol.UpdateAction action) {
      // Actions other than Insert, Update or Delete yield an empty string, not null, so callers
      // can compare without a null check.
      string eventName = string.Empty;
      if (action == Dorsatix.IDO.Protocol.UpdateAction.Insert)
        eventName = "IdoOnItemInsert";
      else if (action == Dorsatix.IDO.Protocol.UpdateAction.Update)
        eventName = "IdoOnItemUpdate";
      else if (action == Dorsatix.IDO.Protocol.UpdateAction.Delete)
        eventName = "IdoOnItemDelete";
      return eventName;
    }

    /// <summary>
    /// Get the Post-Event associated with an update action.
    /// </summary>
    /// <param name="action">Update Action.</param>
    /// <returns>PostEvent name.</returns>
    public static string PostEventFromUpateAction(Dorsatix.IDO.Protocol.UpdateAction action) {
      // Same mapping as the pre-event, but to the Post names; unmatched actions also yield an
      // empty string.
      string eventName = string.Empty;
      if (action == Dorsatix.IDO.Protocol.UpdateAction.Insert)
        eventName = "IdoPostItemInsert";
      else if (action == Dorsatix.IDO.Protocol.UpdateAction.Update)
        eventName = "IdoPostItemUpdate";
      else if (action == Dorsatix.IDO.Protocol.UpdateAction.Delete)
        eventName = "IdoPostItemDelete";
      return eventName;
    }

    /// <summary>
    /// Determine the IDOPostEvent given an IDOOnEvent.
    /// </summary>
    /// <param name="onEventName">IDO OnEvent.</param>
    /// <returns>IDO PostEvent.</returns>
    public static string PostEventFromOnEvent(string onEventName) {
      return PostEventFromOnEvent(onEventName, false);
    }

    /// <summary>
    /// Determine the IDOPostEvent given an IDOOnEvent.  Optionally enforce suspendable only.
    /// For some events, the PostEvent is also suspendable.
    /// </summary>
    /// <param name="onEventName">IDO OnEvent.</param>
    /// <param name="suspendableOnly">Strictly enforce, only return the PostEvent name if it will suspend.</param>
    /// <returns>IDO PostEvent.</returns>
    public static string PostEventFromOnEvent(string onEventName, bool suspendableOnly) {
      // Item insert, update and delete post events always count as suspendable, so they are
      // returned whatever suspendableOnly says.
      switch (onEventName) {
        case "IdoOnItemInsert":
          return "IdoPostItemInsert";

        case "IdoOnItemUpdate":
          return "IdoPostItemUpdate";

        case "IdoOnItemDelete":
          return "IdoPostItemDelete";

        case "IdoOnInvoke":
          // The invoke, load and update-collection post events never suspend, so strict callers
          // get null.
          return suspendableOnly ? null : "IdoPostInvoke";

        case "IdoOnLoadCollection":
          return suspendableOnly ? null : "IdoPostLoadCollection";

        case "IdoOnUpdateCollection":
          return suspendableOnly ? null : "IdoPostUpdateCollection";

        // Unknown event names, including post events themselves, map to null.
        default:
          return null;
      } // end switch
    }
  } // end public class
} // end namespace

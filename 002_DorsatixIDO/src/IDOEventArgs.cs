using System;

namespace Dorsatix.IDO {
  /// <summary>
  /// Base class derivative for all EventHandler arg classes.  Unless your scenario or design dictates
  /// otherwise, you should derive your event specific args class from this class.  In the case of IDO Events, 
  /// you should derive from IDOUpdateEventArgs or IDOEventArgs.
  /// </summary>
  public class IDOEventArgs : EventArgs {
    private Dorsatix.IDO.Protocol.PayloadBase requestPayload;
    public Dorsatix.IDO.Protocol.PayloadBase ResponsePayload;

    /// <summary>
    /// The only constructor, which must have a non-null request payload to be responded to.
    /// </summary>
    /// <param name="requestPayload">The payload to respond to.</param>
    public IDOEventArgs(Dorsatix.IDO.Protocol.PayloadBase requestPayload) {
      this.requestPayload = requestPayload;
    }

    /// <summary>
    /// Allow read-only access to the request payload.
    /// </summary>
    public Dorsatix.IDO.Protocol.PayloadBase RequestPayload { get { return requestPayload; } }
  } // end class

  /// <summary>
  /// Base class derivative for all IDO Update Event EventHandler arg classes.  
  /// </summary>
  public class IDOUpdateEventArgs : IDOEventArgs {
    /// <summary>
    /// Add an the action mask to set action as Insert, Update and/or Delete
    /// </summary>
    public readonly Dorsatix.IDO.Protocol.UpdateAction ActionMask;

    /// <summary>
    /// The only constructor, which must have a non-null request payload to be responded to.
    /// </summary>
    /// <param name="request">The payload to respond to.</param>
    /// <param name="actionMask">The update actions this event applies to.</param>
    public IDOUpdateEventArgs(Dorsatix.IDO.Protocol.UpdateCollectionRequestData request, Dorsatix.IDO.Protocol.UpdateAction actionMask)
      : base(request) {
      this.ActionMask = actionMask;
    }
  } // end class
} // end namespace

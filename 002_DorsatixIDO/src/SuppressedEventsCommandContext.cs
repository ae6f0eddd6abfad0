/*
 * Wraps another command context so that commands run through it fire no load, update or invoke
 * events. Only VirtualIDO is passed through to the wrapped context. Every pre-event hook returns
 * null, and every post-event hook does nothing.
 */
#define Csha
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO {

internal class SuppressedEventsCommandContext : DataAccess.ICommandContext
{
	public SuppressedEventsCommandContext(DataAccess.ICommandContext ctx) {
		this.originalContext = ctx;
	}

	#region ICommandContext Members

	public IVirtualIDO VirtualIDO {
		get {
			return this.originalContext.VirtualIDO;
		}
	}

	/// <summary>
	/// The wrapped context's own event hooks are never called from here.
	/// </summary>
	public LoadCollectionResponseData DoPreLoadCollectionEvents(DataAccess.AppDB db, LoadCollectionRequestData requestData) {
		return null;
	}

	public void DoPostLoadCollectionEvents(DataAccess.AppDB db, LoadCollectionRequestData requestData,
		LoadCollectionResponseData responseData)
	{
	}

	public UpdateCollectionResponseData DoPreUpdateCollectionEvents(DataAccess.AppDB db, UpdateCollectionRequestData requestData, UpdateAction actionMask) {
		return null;
	}

	public void DoPostUpdateCollectionEvents(DataAccess.AppDB db, UpdateCollectionRequestData requestData, UpdateCollectionResponseData responseData, UpdateAction actionMask) {
	}

	public IDOUpdateItem DoPreUpdateItemEvents(DataAccess.AppDB db, UpdateCollectionRequestData requestData, IDOUpdateItem item) {
		return null;
	}

	public void DoPostUpdateItemEvents(DataAccess.AppDB db, UpdateCollectionRequestData requestData, IDOUpdateItem item) {
	}

	public InvokeResponseData DoPreInvokeEvents(InvokeRequestData requestData) {
		return null;
	}

	public void DoPostInvokeEvents(InvokeRequestData requestData, InvokeResponseData responseData) {
	}

	#endregion

	private readonly DataAccess.ICommandContext originalContext;
}

}

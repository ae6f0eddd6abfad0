/*
 * Serves one data object described by a metadata definition (idoDef): it checks privileges, then
 * wraps each load, update or invoke request in a command run inside an execution context whose
 * transaction mode depends on the request. Each command gets a CommandRunner over this object, or
 * over an event-suppressing wrapper, as its ICommandContext, and calls back into the Do*Events
 * methods. Those methods raise the in-process delegate events and framework events whose handler
 * info comes from the event system cache. Updates first go through suspend handling: items whose
 * save would trigger a suspending framework event are test-saved one at a time in rolled-back
 * transactions, then removed or replaced by flag-only updates before the real save, and their
 * suspend events are posted afterwards. The operationFlags field carries the SuspendingSave mode
 * from DoSuspendingSaveAndRollBack into the callbacks that the same instance receives.
 */
namespace Dorsatix.IDO
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using Dorsatix.Core.Common;
    using Dorsatix.EventSystem;
    using Dorsatix.IDO;
    using Dorsatix.IDO.DataAccess;
    using Dorsatix.IDO.Metadata;
    using Dorsatix.IDO.Protocol;

    /// <summary>
    /// Each instance is bound to one definition for its lifetime; the public events are backed by
    /// the four delegate fields below rather than by field-like events.
    /// </summary>
    internal class VirtualIDO : IVirtualIDO, IIDOEventSource, IDisposable, IVirtualIDOInternal , ICommandContext
    {
        /// <summary>
        /// A flag set; the constructor replaces this default, and ValidatePrivileges requires every
        /// bit of a requested privilege to be present here.
        /// </summary>
        private ObjectPrivileges privileges = ObjectPrivileges.All;
        /// <summary>
        /// Handler chains behind the four public events; the accessors swap them atomically, and
        /// each Do*Events method copies one into a local before the null test so a concurrent
        /// remove cannot null it between the test and the call.
        /// </summary>
        private IDOEventHandler preLoadCollection;
        private IDOEventHandler postLoadCollection;
        private IDOEventHandler preUpdateCollection;
        private IDOEventHandler postUpdateCollection;
        private IIDOMetadata idoDef;
        /// <summary>
        /// Fetched lazily by the EventSystemCache property and fetched again once the held cache
        /// reports itself disposed.
        /// </summary>
        private EventSystemCache eventSystemCache;
        /// <summary>
        /// Only SuspendingSave is ever set, by DoSuspendingSaveAndRollBack, and nothing in this
        /// class clears it, so once set it holds for the rest of this instance's life;
        /// TestSaveSuspendingItems therefore creates a separate instance for test saves.
        /// </summary>
        private OperationFlags operationFlags;

        internal VirtualIDO(IIDOMetadata idoDef, ObjectPrivileges privileges)
        {
            this.idoDef = idoDef;
            this.privileges = privileges;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Commands reach the public object through the context; the wrapper used for RefreshOnly
        /// requests is built around this instance.
        /// </summary>
        IVirtualIDO ICommandContext.VirtualIDO
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Delegate handlers run first and may put a LoadCollectionResponseData into
        /// ResponsePayload; that value is returned to the command, and null means no handler
        /// supplied one. The framework event still fires afterwards even when a handler supplied a
        /// response.
        /// </summary>
        LoadCollectionResponseData ICommandContext.DoPreLoadCollectionEvents(AppDB db, LoadCollectionRequestData requestData)
        {
            LoadCollectionResponseData responseData = null;
            IDOEventHandler preLoadCollection = this.preLoadCollection;
            if (preLoadCollection != null)
            {
                IDOEventArgs e = new IDOEventArgs(requestData);
                preLoadCollection(this, e);

                // The "as" cast makes a payload of any other type behave the same as no payload,
                // giving null.
                responseData = e.ResponsePayload as LoadCollectionResponseData;

            }

            // FrameworkEventsSuppressed is tested first, so a suppressed request skips the cache
            // lookup entirely.
            if (!requestData.FrameworkEventsSuppressed && AnyHandlersForFrameworkEvent("IdoOnLoadCollection"))
            {
                FireFrameworkEvent(db.Connection, "IdoOnLoadCollection", new EventSystemLoadCollectionContext(this, requestData));
            }

            return responseData;
        }

        /// <summary>
        /// Handlers here see both the request and the response the command produced, in the same
        /// args object.
        /// </summary>
        void ICommandContext.DoPostLoadCollectionEvents(AppDB db, LoadCollectionRequestData requestData, LoadCollectionResponseData responseData)
        {
            IDOEventHandler postLoadCollection = this.postLoadCollection;
            if (postLoadCollection != null)
            {
                IDOEventArgs e = new IDOEventArgs(requestData);
                e.ResponsePayload = responseData;
                postLoadCollection(this, e);
                
            }

            if (!requestData.FrameworkEventsSuppressed && AnyHandlersForFrameworkEvent("IdoPostLoadCollection"))
            {
                FireFrameworkEvent(db.Connection, "IdoPostLoadCollection", new EventSystemLoadCollectionContext(this, requestData, responseData));
            }
        }

        /// <summary>
        /// Same pattern as the load pre-event, with the action mask added to the args; the
        /// framework event here depends only on whether handlers exist for it.
        /// </summary>
        UpdateCollectionResponseData ICommandContext.DoPreUpdateCollectionEvents(AppDB db, UpdateCollectionRequestData requestData, UpdateAction actionMask)
        {
            UpdateCollectionResponseData responseData = null;
            IDOEventHandler preUpdateCollection = this.preUpdateCollection;
            if (preUpdateCollection != null)
            {
                IDOUpdateEventArgs e = new IDOUpdateEventArgs(requestData, actionMask);
                preUpdateCollection(this, e);
                responseData = e.ResponsePayload as UpdateCollectionResponseData;
            }

            if (AnyHandlersForFrameworkEvent("IdoOnUpdateCollection"))
            {
                FireFrameworkEvent(db.Connection, "IdoOnUpdateCollection", new EventSystemUpdateCollectionContext(this, requestData));
            }

            return responseData;
        }

        /// <summary>
        /// The delegate args carry the response, while the framework event context is built from
        /// the request alone.
        /// </summary>
        void ICommandContext.DoPostUpdateCollectionEvents(AppDB db, UpdateCollectionRequestData requestData, UpdateCollectionResponseData responseData, UpdateAction actionMask)
        {
            IDOEventHandler postUpdateCollection = this.postUpdateCollection;
            if (postUpdateCollection != null)
            {
                IDOUpdateEventArgs e = new IDOUpdateEventArgs(requestData, actionMask);
                e.ResponsePayload = responseData;
                postUpdateCollection(this, e);
                
            }

            if (AnyHandlersForFrameworkEvent("IdoPostUpdateCollection"))
            {
                FireFrameworkEvent(db.Connection, "IdoPostUpdateCollection", new EventSystemUpdateCollectionContext(this, requestData));
            }
         }

        /// <summary>
        /// In suspending-save mode the connection's session variable Suspend_ValidatingMode is set
        /// to "1" before the item event fires, and the same flag is passed as testFireEvent so
        /// suspending handlers are test-fired instead of skipped. Always returns null.
        /// </summary>
        IDOUpdateItem ICommandContext.DoPreUpdateItemEvents(AppDB db, UpdateCollectionRequestData requestData, IDOUpdateItem item)
        {
            if (CheckOperationFlags(OperationFlags.SuspendingSave))
            {
                db.SetSessionVariable("Suspend_ValidatingMode", "1");
            }
            FireSaveItemFrameworkEvent(IntrinsicIDOEvent.PreEventFromUpateAction(item.Action), db, requestData, item, CheckOperationFlags(OperationFlags.SuspendingSave));
            return null;
        }
        
        /// <summary>
        /// Post-item framework events are skipped entirely in suspending-save mode, which runs
        /// under a NewTransactionWithRollback context.
        /// </summary>
        void ICommandContext.DoPostUpdateItemEvents(AppDB db, UpdateCollectionRequestData requestData, IDOUpdateItem item)
        {
            if (!CheckOperationFlags(OperationFlags.SuspendingSave))
            {
                FireSaveItemFrameworkEvent(IntrinsicIDOEvent.PostEventFromUpateAction(item.Action), db, requestData, item, false);
            }
        }

        /// <summary>
        /// No connection is passed in for invoke events, so a fresh AppDB is opened only when
        /// handlers exist and is disposed by the using block. Always returns null.
        /// </summary>
        InvokeResponseData ICommandContext.DoPreInvokeEvents(InvokeRequestData requestData)
        {
            if (AnyHandlersForFrameworkEvent("IdoOnInvoke"))
            {
                using (AppDB db = IDORuntime.Context.CreateAppDB())
                {
                    FireFrameworkEvent(db.Connection, "IdoOnInvoke", new EventSystemInvokeContext(this, requestData));
                }
            }
            return null;
        }

        /// <summary>
        /// The post-invoke context is built from the response rather than the request.
        /// </summary>
        void ICommandContext.DoPostInvokeEvents(InvokeRequestData requestData, InvokeResponseData responseData)
        {
            if (AnyHandlersForFrameworkEvent("IdoPostInvoke"))
            {
                using (AppDB db = IDORuntime.Context.CreateAppDB())
                {
                    FireFrameworkEvent(db.Connection, "IdoPostInvoke", new EventSystemInvokeContext(this, responseData));
                }
            }
        }

        public string Name
        {
            get { return idoDef.Name; }
        }

        public IIDOMetadata IDOMetadata
        {
            get { return idoDef; }
        }

        public ObjectPrivileges Privileges
        {
            get { return privileges; }
        }

        /// <summary>
        /// Checks Read, then delegates to the explicit IVirtualIDOInternal overload with no parent
        /// accessor; that overload picks the transaction mode.
        /// </summary>
        public LoadCollectionResponseData LoadCollection(LoadCollectionRequestData requestData)
        {
            IVirtualIDOInternal ivi = (IVirtualIDOInternal) this;
            ValidatePrivileges(ObjectPrivileges.Read);
            return ivi.LoadCollection(requestData, null);
        }

        /// <summary>
        /// A top-level update always demands a transaction, unlike the nested saves below that join
        /// the current one.
        /// </summary>
        public UpdateCollectionResponseData UpdateCollection(UpdateCollectionRequestData requestData)
        {
            ValidatePrivileges(ObjectPrivileges.Write);

            IExecutionContext execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.TransactionRequired);
            return InternalUpdateCollection(requestData, execContext);
        }

        /// <summary>
        /// Dynamic data object names go to the stored-procedure path, which always requires a
        /// transaction; other names go to the method path, where the method's metadata decides.
        /// </summary>
        public InvokeResponseData Invoke(InvokeRequestData requestData)
        {
            ValidatePrivileges(ObjectPrivileges.Invoke);
            InvokeResponseData responseData = null;

            if (IDODefinition.IsDynamicIDO(requestData.IDOName))
            {
                responseData = InvokeStoredProc(requestData);
            }
            else
            {
                responseData = InvokeIDOMethod(requestData);
            }

            return responseData;
        }

        /// <summary>
        /// Lock-free subscription: read the field, build the combined chain, then CompareExchange
        /// it in only if the field still holds the value read. If another thread changed it
        /// meanwhile, CompareExchange returns that newer chain, which differs from previous, so the
        /// loop retries on it. Removing the last handler leaves the field null, which the Do*Events
        /// methods treat as no subscribers.
        /// </summary>
        public event IDOEventHandler PreLoadCollection
        {
            add
            {
                IDOEventHandler current = this.preLoadCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler combined = (IDOEventHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.preLoadCollection, combined, previous);
                }
                while (current != previous);
            }

            remove
            {
                IDOEventHandler current = this.preLoadCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler reduced = (IDOEventHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.preLoadCollection, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Same compare-exchange loop as PreLoadCollection, over postLoadCollection.
        /// </summary>
        public event IDOEventHandler PostLoadCollection
        {
            add
            {
                IDOEventHandler current = this.postLoadCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler combined = (IDOEventHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.postLoadCollection, combined, previous);
                }
                while (current != previous);
            }

            remove
            {
                IDOEventHandler current = this.postLoadCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler reduced = (IDOEventHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.postLoadCollection, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Same compare-exchange loop as PreLoadCollection, over preUpdateCollection.
        /// </summary>
        public event IDOEventHandler PreUpdateCollection
        {
            add
            {
                IDOEventHandler current = this.preUpdateCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler combined = (IDOEventHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.preUpdateCollection, combined, previous);
                }
                while (current != previous);
            }

            remove
            {
                IDOEventHandler current = this.preUpdateCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler reduced = (IDOEventHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.preUpdateCollection, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Same compare-exchange loop as PreLoadCollection, over postUpdateCollection.
        /// </summary>
        public event IDOEventHandler PostUpdateCollection
        {
            add
            {
                IDOEventHandler current = this.postUpdateCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler combined = (IDOEventHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.postUpdateCollection, combined, previous);
                }
                while (current != previous);
            }

            remove
            {
                IDOEventHandler current = this.postUpdateCollection;
                IDOEventHandler previous;
                do
                {
                    previous = current;
                    IDOEventHandler reduced = (IDOEventHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<IDOEventHandler>(ref this.postUpdateCollection, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Joins the current transaction unless the request names a custom load method whose
        /// metadata sets UseTransaction; the parent accessor is handed to the command unchanged and
        /// may be null.
        /// </summary>
        LoadCollectionResponseData IVirtualIDOInternal.LoadCollection(LoadCollectionRequestData requestData, IIDOItemPropertyAccessor parentPropertyAccessor)
        {
            LoadCollectionResponseData responseData;
            LoadCollectionCommand cmd = new LoadCollectionCommand(new CommandRunner(this));
            IExecutionContext execContext;

            if (LoadRequestRequiresTransaction(requestData))
            {
                execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.TransactionRequired);
            }
            else
            {
                execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.CurrentTransaction);
            }
  
            cmd.RequestData = requestData;
            cmd.ParentPropertyAccessor = parentPropertyAccessor;
            execContext.RunCommand(cmd);
            responseData = cmd.ResponseData;
            return responseData;
        }

        /// <summary>
        /// Always joins the current transaction. When a parent accessor is given, the request's
        /// link-by properties are filled from the parent first, which changes the caller's
        /// requestData.
        /// </summary>
        UpdateCollectionResponseData IVirtualIDOInternal.SaveInsertedAndUpdatedItems(UpdateCollectionRequestData requestData, IIDOItemPropertyAccessor parentPropertyAccessor)
        {
            IExecutionContext execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.CurrentTransaction);

            SaveNewAndModifiedItemsCommand cmd = new SaveNewAndModifiedItemsCommand(new CommandRunner(this));
            if (parentPropertyAccessor != null)
            {
                requestData.UpdateLinkByPropertiesFromParent(parentPropertyAccessor);
            }
            cmd.RequestData = requestData;
            execContext.RunCommand(cmd);
            return cmd.ResponseData;
        }

        /// <summary>
        /// Deletes run through their own command in the current transaction, apart from inserts and
        /// updates.
        /// </summary>
        UpdateCollectionResponseData IVirtualIDOInternal.SaveDeletedItems(UpdateCollectionRequestData requestData)
        {
            IExecutionContext execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.CurrentTransaction);
            SaveDeletedItemsCommand cmd = new SaveDeletedItemsCommand(new CommandRunner(this));
            cmd.RequestData = requestData;
            execContext.RunCommand(cmd);
            return cmd.ResponseData;
        }

        /// <summary>
        /// The flag is set before InternalUpdateCollection so every callback during this command
        /// sees SuspendingSave; it also makes GetSuspendEventActionMask return zero, so this test
        /// save does no suspend processing of its own and cannot recurse.
        /// </summary>
        void IVirtualIDOInternal.DoSuspendingSaveAndRollBack(UpdateCollectionRequestData requestData)
        {
            IExecutionContext execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.NewTransactionWithRollback);
            operationFlags |= OperationFlags.SuspendingSave;
            InternalUpdateCollection(requestData, execContext);
        }

        /// <summary>
        /// All requested bits must be held. Example: privileges = Read and request = Write gives
        /// (Read &amp; Write) != Write, so an error is reported through MGException.Throw naming
        /// the privilege and the data object.
        /// </summary>
        private void ValidatePrivileges(ObjectPrivileges requestPrivileges)
        {
            if ((privileges & requestPrivileges) != requestPrivileges)
            {
                MGException.Throw("User requires [{0}] privilege for {1} IDO to perform this action.", requestPrivileges, idoDef.Name);
            }
        }
        
        /// <summary>
        /// A RefreshOnly attribute of "Y" switches to an event-suppressing context and skips
        /// suspend handling. Otherwise suspending items are pulled out first, the remaining request
        /// is saved, then the custom update and delete procedures are restored and suspend events
        /// are posted for the pulled-out items.
        /// </summary>
        private UpdateCollectionResponseData InternalUpdateCollection(UpdateCollectionRequestData requestData, IExecutionContext execContext)
        {
            bool  refreshingEvents = false;

            ICommandContext context = this;

            if (requestData.GetAdditionalAttribute("RefreshOnly") == "Y")
            {
                refreshingEvents = true;
            }
            if (refreshingEvents)
            {
                context = new SuppressedEventsCommandContext(this);
            }
            // The runner gets the chosen context, so a refresh-only update reaches the suppressing
            // wrapper instead of this object's event methods.
            UpdateCollectionCommand cmd = new UpdateCollectionCommand(new CommandRunner(context));
            IList<IDOUpdateItem> suspendedItems = null;

            string originalCustomUpdate = null;
            string originalCustomDelete = null;
            
            if (!refreshingEvents)
            {
                suspendedItems = ProcessSuspendedItems(requestData, out originalCustomUpdate, out originalCustomDelete);
            }
            cmd.RequestData = requestData;

            execContext.RunCommand(cmd);

            // suspendedItems is null only when refreshing, and the && test stops before Count in
            // that case. The custom procedures are swapped only when some update or delete item
            // was suspended, so a non-empty list covers every swap.
            if (!refreshingEvents && suspendedItems.Count > 0)
            {
                if (originalCustomUpdate != null)
                {
                    requestData.CustomUpdate = originalCustomUpdate;
                }
                if (originalCustomDelete != null)
                {
                    requestData.CustomDelete = originalCustomDelete;
                }

                PostSuspendedItemEvents(requestData, suspendedItems);
            }
            
            return cmd.ResponseData;
        }

        /// <summary>
        /// One connection serves all suspended items; each gets the pre-save event name for its
        /// action, with a context built on the restored request and the original item rather than
        /// its flag-only replacement.
        /// </summary>
        private void PostSuspendedItemEvents(UpdateCollectionRequestData requestData, IList<IDOUpdateItem> suspendedItems)
        {
            using (AppDB db = IDORuntime.Context.CreateAppDB())
            {
                foreach (IDOUpdateItem item in suspendedItems)
                {
                    IFrameworkEventContext frameworkEventContext = new EventSystemItemSaveContext(this, requestData, item);
                    SuspendFrameworkEvent(db.Connection, IntrinsicIDOEvent.PreEventFromUpateAction(item.Action), frameworkEventContext);
                }
            }
        }

        /// <summary>
        /// A method name with no metadata entry leaves useTransaction false, so the invoke joins
        /// the current transaction.
        /// </summary>
        private bool MethodRequiresTransaction(InvokeRequestData requestData)
        {
            Method  method = idoDef.Methods[requestData.MethodName];
            bool    useTransaction = false;

            if (method != null)
            {
                useTransaction = method.UseTransaction;
            }
            return useTransaction;
        }

        /// <summary>
        /// Requests without a custom load method, or whose method has no metadata entry, never
        /// force a transaction.
        /// </summary>
        private bool LoadRequestRequiresTransaction(LoadCollectionRequestData requestData)
        {
            bool useTransaction = false;
            
            if (requestData.CustomLoadMethod != null)
            {
                Method method = idoDef.Methods[requestData.CustomLoadMethod.Name];
                if (method != null)
                {
                    useTransaction = method.UseTransaction;
                }
            }
            return useTransaction;
        }

        private InvokeResponseData InvokeIDOMethod(InvokeRequestData requestData)
        {
            IExecutionContext execContext;
            if (MethodRequiresTransaction(requestData))
            {
                execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.TransactionRequired);
            }
            else
            {
                execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.CurrentTransaction);
            }
            InvokeCommand cmd = new InvokeCommand(new CommandRunner(this));
            cmd.RequestData = requestData;
            execContext.RunCommand(cmd);
            return cmd.ResponseData;
        }

        /// <summary>
        /// Stored-procedure invokes always run in a required transaction, whatever the method
        /// metadata says.
        /// </summary>
        private InvokeResponseData InvokeStoredProc(InvokeRequestData requestData)
        {
            IExecutionContext execContext;
            execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.TransactionRequired);
            InvokeStoredProcCommand cmd = new InvokeStoredProcCommand(new CommandRunner(this));
            cmd.RequestData = requestData;
            execContext.RunCommand(cmd);
            return cmd.ResponseData;
        }

        /// <summary>
        /// Decides per action whether this request suspends, caching each answer in a nullable so
        /// RequestSuspendsAction runs at most once per action. Example: items [Insert A, Update B,
        /// Delete C] with mask Insert|Update and standard saves for both: A is removed, B is
        /// replaced by a flag-only update, C stays; the result is [A, B], and CustomUpdate is
        /// swapped.
        /// </summary>
        private IList<IDOUpdateItem> ProcessSuspendedItems(UpdateCollectionRequestData requestData, out string originalCustomUpdate, out string originalCustomDelete)
        {
            UpdateAction eventActionMask = GetSuspendEventActionMask();
            List<IDOUpdateItem> suspendItems = new List<IDOUpdateItem>();
            originalCustomUpdate = null;
            originalCustomDelete = null;
            
            bool? requestSuspendsInsert = null;
            bool? requestSuspendsUpdate = null;
            bool? requestSuspendsDelete = null;

            // If this IDO implements any suspend events, perform a test save of each item that involves a suspending event
            // and remove it from the request data to send to the database for a normal save.

            if (eventActionMask != 0)
            {
                // For each input item, decide if saving will trigger any of the suspending events;
                // if so, move it to the temporary SuspendedItems collection and replace it with an
                // update that just sets the suspend flag.

                IDOUpdateItem[] items = requestData.Items.ToArray();
                // The loop walks an array snapshot because requestData.Items is shrunk or
                // rewritten inside it; index i always refers to the original order.
                for (int i = 0; i < items.Length; i++)
                {
                    IDOUpdateItem item = items[i];

                    bool suspendingItem = false;
                    switch (item.Action)
                    {
                        case UpdateAction.Insert:
                            if (requestSuspendsInsert == null)
                            {
                                requestSuspendsInsert = RequestSuspendsAction(requestData, eventActionMask, UpdateAction.Insert);
                            }
                            suspendingItem = requestSuspendsInsert.Value;
                            break;

                        case UpdateAction.Update:
                            if (requestSuspendsUpdate == null)
                            {
                                requestSuspendsUpdate = RequestSuspendsAction(requestData, eventActionMask, UpdateAction.Update);
                            }
                            suspendingItem = requestSuspendsUpdate.Value;
                            break;

                        case UpdateAction.Delete:
                            if (requestSuspendsDelete == null)
                            {
                                requestSuspendsDelete = RequestSuspendsAction(requestData, eventActionMask, UpdateAction.Delete);
                            }
                            suspendingItem = requestSuspendsDelete.Value;
                            break;
                    }
                    
                    if (suspendingItem)
                    {
                        // move item from the input to the suspended list
                        suspendItems.Add(item);
                        if (item.Action == UpdateAction.Insert)
                        {
                            // remove inserted items from the request, so we don't insert it when we do the normal save.
                            requestData.Items.Remove(item);
                        }
                        else 
                        {
                            // replace this item in the list with a change item that just changes key fields and the flag field
                            requestData.Items[requestData.Items.IndexOf(item)] = CreateSuspendFlagUpdateItem(item);
                        }
                    }
                }
                
                // If any items are to be suspended, run the update in a rolled-back transaction, 
                // since stored procs can have side affects that are not transactional.
                if (suspendItems.Count > 0)
                {
                    // The suspended list holds the original items, so the test save sees the real
                    // inserts and updates, not the flag-only replacements.
                    TestSaveSuspendingItems(suspendItems, requestData);
                }

                // Builds a custom procedure string of the form STD,SuspendAttachments('<primary
                // base table>',<row id property>),REF and installs it for updates and/or deletes.
                // The previous values go out to InternalUpdateCollection, which puts them back
                // after the real save.
                if ((requestSuspendsUpdate == true) || (requestSuspendsDelete == true))
                {
                    string suspendCustomProc = String.Format("STD,{2}('{0}',{1}),REF", IDOMetadata.Tables.PrimaryBaseTable.Name, IDOMetadata.GetPrimaryRowIDProperty().Name, "SuspendAttachments");
                    if (requestSuspendsUpdate == true)
                    {
                        originalCustomUpdate = requestData.CustomUpdate;
                        requestData.CustomUpdate = suspendCustomProc;

                    }
                    if (requestSuspendsDelete == true)
                    {
                        originalCustomDelete = requestData.CustomDelete;
                        requestData.CustomDelete = suspendCustomProc;
                    }
                }

            }

            return suspendItems;
        }

        /// <summary>
        /// True only when the action's bit is in the mask and the request uses the standard save
        /// for that action. Example: mask Insert|Delete with action Update gives (Update &amp;
        /// mask) = 0, which is not Update, so false.
        /// </summary>
        private static bool RequestSuspendsAction(UpdateCollectionRequestData requestData, UpdateAction suspendActionMask, UpdateAction action)
        {
            return ((action & suspendActionMask) == action) && requestData.ContainsStandardSave(action);
        }

        /// <summary>
        /// Copies request settings into a fresh request and saves through a separate instance
        /// created by name, so the SuspendingSave flag lands on that instance and not on this one.
        /// Each item is saved alone in its own rolled-back transaction, so an error points at a
        /// single item; the instance is disposed when the loop ends.
        /// </summary>
        private void TestSaveSuspendingItems(IList<IDOUpdateItem> items, UpdateCollectionRequestData originalRequest)
        {
            UpdateCollectionRequestData requestData = new UpdateCollectionRequestData();
            requestData.InitFrom(originalRequest);

            using (IVirtualIDO testDO = IDORuntime.Context.CreateVirtualIDO(Name))
            {
                // Save each item individually and roll back, so if there is an error that terminates a save, we know what item
                // caused the error.  Note we need to save a new item every time since stored procs
                // can have side-affects that can't be rolled back.
                for (int i = 0; i < items.Count; i++)
                {
                    IDOUpdateItem item = items[i].Clone();
                    requestData.Items.Add(item);
                    ((IVirtualIDOInternal)testDO).DoSuspendingSaveAndRollBack(requestData);
                    // Cleared after each test save so the next pass sends exactly one item.
                    requestData.Items.Clear();
                }
            }
        }
        
        /// <summary>
        /// Builds an Update with the same item ID, number and locking mode: the suspend flag is set
        /// to byte 1; the RowId keeps its value; primary keys keep theirs only without optimistic
        /// locking; every other property becomes IDONull. Example: keys K1, K2 plus a description,
        /// no locking and no RowId: the result holds K1, K2, a null description, flag 1 and a RowId
        /// loaded by K1 and K2.
        /// </summary>
        private IDOUpdateItem CreateSuspendFlagUpdateItem(IDOUpdateItem originalItem)
        {
            IDOUpdateItem suspendFlagUpdateItem;
            
            // create an ido update item that updates the keys and the suspend property

            Property suspendFlagProp = idoDef.GetSuspendFlagProperty();
            bool hasSuspendFlagPropInUpdate = false;
            string primaryRowIDPropName = idoDef.GetPrimaryRowIDProperty().Name;
            bool hasRowIDProp = false;
            // the DO primary key properties
            Property[] primaryKeyProperties = idoDef.PrimaryKeyProperties;
            int primaryKeyPropCount = primaryKeyProperties.Length;
            // whether or not the user request included the column
            bool[] foundPrimaryKeyProperty = new bool[primaryKeyPropCount];
            for (int i = 0; i < primaryKeyPropCount; i++)
            {
                foundPrimaryKeyProperty[i] = false;
            }
            // the actual prop name and value from the request; used to load the RowId
            string[] primaryKeyProp = new string[primaryKeyPropCount];
            string[] primaryKeyValue = new string[primaryKeyPropCount];

            // Checked before any property is copied, so a data object without a suspend flag
            // property reports its error before the item is built.
            if (suspendFlagProp == null)
            {
                MGException.Throw("The {0} IDO does not support suspending events.", Name);
            }

            suspendFlagUpdateItem = new IDOUpdateItem(UpdateAction.Update, originalItem.ItemID, originalItem.ItemNumber);
            suspendFlagUpdateItem.UseOptimisticLocking = originalItem.UseOptimisticLocking;

            foreach (IDOUpdateProperty prop in originalItem.Properties)
            {
                if (prop.Name == suspendFlagProp.Name)
                {
                    // An existing flag value in the request is replaced by 1 whatever it held.
                    suspendFlagUpdateItem.Properties.Add(prop.Name, (byte)1);
                    hasSuspendFlagPropInUpdate = true;
                }
                else
                {
                    // hasRowIDProp stays true once any property matches the RowId name, whatever
                    // order the properties arrive in.
                    bool isRowIDProp = prop.Name == primaryRowIDPropName;
                    hasRowIDProp |= isRowIDProp;
                    // keep key values only when optimistic locking is not used, and always keep the RowId
                    suspendFlagUpdateItem.Properties.Add(prop.Name,
                                (!originalItem.UseOptimisticLocking && IDOMetadata.IsPrimaryKey(prop.Name)) || isRowIDProp
                                    ? prop.Value : (object)IDONull.Value, false);

                    // keep track of which primary key properties we have found
                    if (!hasRowIDProp)
                    {
                        // Records only the first occurrence of each key and stops at the first
                        // match; tracking ends once the RowId is seen, since the key-based lookup
                        // is then skipped.
                        for (int i = 0; i < primaryKeyPropCount; i++)
                        {
                            if (prop.Name == primaryKeyProperties[i].Name && !foundPrimaryKeyProperty[i])
                            {
                                foundPrimaryKeyProperty[i] = true;
                                primaryKeyProp[i] = prop.Name;
                                primaryKeyValue[i] = prop.Value;
                                break;
                            }
                        }
                    }
                }
            }

            if (!hasSuspendFlagPropInUpdate)
            {
                // set the suspend flag prop always so that the test update works, since that flag is needed to make the test work.
                suspendFlagUpdateItem.Properties.Add(suspendFlagProp.Name, (byte)1);
            }

            // without the RowId in the request, load it from the DB using the primary keys.
            if (!hasRowIDProp)
            {
                // make sure we have found all primary keys
                bool foundAllPrimaryKeys = true;
                string missingKeyPropName = string.Empty;
                // The loop stops at the first missing key, and that key's name goes into the error
                // message.
                for (int i = 0; foundAllPrimaryKeys && i < primaryKeyPropCount; i++)
                {
                    if (!foundPrimaryKeyProperty[i])
                    {
                        foundAllPrimaryKeys = false;
                        missingKeyPropName = primaryKeyProperties[i].Name;
                    }
                }
                if (foundAllPrimaryKeys)
                {
                    // format the user input as an "IN" filter
                    string[] formattedPropVals = new string[primaryKeyPropCount];
                    for (int i = 0; i < primaryKeyPropCount; i++)
                    {
                        // Each key value is rendered as a SQL literal for its property's CLR type,
                        // then combined by CommandBuilder.FormatFilterByKey into a filter on this
                        // data object; the load asks only for the RowId property and runs in the
                        // current transaction.
                        formattedPropVals[i] = SqlLiteral.Format(primaryKeyValue[i], primaryKeyProperties[i].ClrType);
                    }

                    LoadCollectionRequestData requestData = new LoadCollectionRequestData(idoDef.Name, primaryRowIDPropName, CommandBuilder.FormatFilterByKey(idoDef, formattedPropVals), "", 1);
                    LoadCollectionCommand cmd = new LoadCollectionCommand(new CommandRunner(this));
                    IExecutionContext execContext;

                    execContext = ExecutionContextFactory.CreateContext(ExecutionContextType.CurrentTransaction);

                    cmd.RequestData = requestData;
                    execContext.RunCommand(cmd);
                    LoadCollectionResponseData responseData = cmd.ResponseData;
                    // The first value of the first returned item is taken as the RowId; when no
                    // row matches, the item is returned without a RowId.
                    if ((responseData.Items.Count >= 1) && (responseData.Items[0].PropertyValues.Count >= 1))
                    {
                        suspendFlagUpdateItem.Properties.Add(primaryRowIDPropName, responseData.Items[0].PropertyValues[0].Value);
                    }
                }
                else
                {
                    MGException.Throw("Suspending Update for IDO {0} that does not specify {1} must specify all primary keys; however, key {2} is not present.", Name, primaryRowIDPropName, missingKeyPropName);
                }
            }

            // This mark makes SkipEventSystemEvents true for the item, so its own save fires no
            // item framework events.
            suspendFlagUpdateItem.IsSuspendFlagUpdateItem = true;

            return suspendFlagUpdateItem;
        }

        /// <summary>
        /// Returns zero when the request was initiated by a framework event or this instance is in
        /// a suspending save. Otherwise it sets one bit per item event that will suspend; example:
        /// only IdoOnItemDelete suspends, so the mask is Delete.
        /// </summary>
        private UpdateAction GetSuspendEventActionMask()
        {
            UpdateAction suspendEventActionMask = (UpdateAction)0;
            bool frameworkEventInitiator = IDORuntime.Context.InitiatorType == "FrameworkEvent";

            if (!frameworkEventInitiator && !CheckOperationFlags(OperationFlags.SuspendingSave))
            {
                // The cache entry is held through a lock object that the using block releases
                // after the three lookups.
                using (ICacheLock<IDOEventInfo> eventInfo = GetEventSystemEventInfo())
                {

                    // determine which suspending events are handled by the corresponding event sources

                    if (eventInfo.Value.WillEventSuspend("IdoOnItemInsert"))
                    {
                        suspendEventActionMask |= UpdateAction.Insert;
                    }

                    if (eventInfo.Value.WillEventSuspend("IdoOnItemUpdate"))
                    {
                        suspendEventActionMask |= UpdateAction.Update;
                    }

                    if (eventInfo.Value.WillEventSuspend("IdoOnItemDelete"))
                    {
                        suspendEventActionMask |= UpdateAction.Delete;
                    }
                }
            }

            return suspendEventActionMask;
        }

        /// <summary>
        /// Handler info is keyed by data object name, initiator type and initiator name, so the
        /// same data object can have different handlers per initiator.
        /// </summary>
        private ICacheLock<IDOEventInfo> GetEventSystemEventInfo()
        {
            IDOEventInfoKey idoEventInfoKey = new IDOEventInfoKey(Name, IDORuntime.Context.InitiatorType, IDORuntime.Context.InitiatorName);
            return this.EventSystemCache[idoEventInfoKey];
        }

        /// <summary>
        /// Fetches the runtime cache on first use and again whenever the held one has been
        /// disposed.
        /// </summary>
        private EventSystemCache EventSystemCache
        {
            get
            {
                if (eventSystemCache == null || eventSystemCache.IsDisposed)
                {
                    eventSystemCache = IDORuntime.GetEventSystemCache();
                }
                return eventSystemCache;
            }
        }
        /// <summary>
        /// Logs at debug level, then fires; a false result reports the handler's error message
        /// through MGException.Throw. On success the message, which handlers may have set through
        /// the ref parameter, is returned, though the callers here ignore it.
        /// </summary>
        private string FireFrameworkEvent( SqlConnection con, string eventName, IFrameworkEventContext fwkEventContext)
        {
            string errMsg = null;
            IDORuntime.Log(LogMessageTypes.Debug, "Firing event {0} for {1} IDO, Initiator = {2}", eventName, Name, IDORuntime.Context.Initiator);
            
            bool result = EventHandlers.FireFrameworkEvent(EventSystemContext.Instance, fwkEventContext, con, eventName, 
                                        IDORuntime.Context.UserName, IDORuntime.ConfigurationName, IDORuntime.Context.SessionID, 
                                        ref errMsg);
            if (!result)
            {
                MGException.Throw(errMsg);
            }
            return errMsg;
        }

        /// <summary>
        /// Same result handling as FireFrameworkEvent, but through the test-fire entry point that
        /// takes the message as an out parameter.
        /// </summary>
        private string TestFireSuspendingFrameworkEvent(SqlConnection con, string eventName, IFrameworkEventContext fwkEventContext)
        {
            string errMsg = null;
            IDORuntime.Log(LogMessageTypes.Debug, "Test firing event {0} for {1} IDO, Initiator = {2}", eventName, Name, IDORuntime.Context.Initiator);
            bool result = EventHandlers.TestFireSuspendableFrameworkEvent(EventSystemContext.Instance, fwkEventContext, con, eventName,
                                        IDORuntime.Context.UserName, IDORuntime.ConfigurationName, IDORuntime.Context.SessionID,
                                        out errMsg);
            if (!result)
            {
                MGException.Throw(errMsg);
            }
            return errMsg;
        }

        /// <summary>
        /// No result is checked here; the event is only submitted as suspended.
        /// </summary>
        private void SuspendFrameworkEvent(SqlConnection con, string eventName, IFrameworkEventContext fwkEventContext)
        {
            IDORuntime.Log(LogMessageTypes.Debug, "Firing suspend event {0} for {1} IDO, Initiator = {2}", eventName, Name, IDORuntime.Context.Initiator);
            EventHandlers.SuspendFrameworkEvent(EventSystemContext.Instance, fwkEventContext, con, eventName,
                                        IDORuntime.Context.UserName, IDORuntime.ConfigurationName, IDORuntime.Context.SessionID);
        }

        /// <summary>
        /// Convenience overload for callers that do not care whether the event would suspend.
        /// </summary>
        private bool AnyHandlersForFrameworkEvent(string eventName)
        {
            bool eventHasSuspended;
            return AnyHandlersForFrameworkEvent(eventName, out eventHasSuspended);
        }

        /// <summary>
        /// Both results stay false when the current request was initiated by a framework event, so
        /// such requests raise no framework events from this class.
        /// </summary>
        private bool AnyHandlersForFrameworkEvent(string eventName, out bool willSuspend)
        {
            bool anyHandlers = false;
            willSuspend = false;
            
            if (IDORuntime.Context.InitiatorType != "FrameworkEvent")
            {
                using (ICacheLock<IDOEventInfo> eventInfo = GetEventSystemEventInfo())
                {
                    anyHandlers = eventInfo.Value.HasHandlersForEvent(eventName);
                    willSuspend = eventInfo.Value.WillEventSuspend(eventName);
                }
            }
            return anyHandlers;
        }

        /// <summary>
        /// Flag-only items and events without handlers are skipped. Non-suspending handlers fire
        /// normally. Suspending handlers are test-fired only when testFireEvent is true, that is
        /// during a suspending save; otherwise nothing fires here, since those events are posted
        /// later through SuspendFrameworkEvent.
        /// </summary>
        private void FireSaveItemFrameworkEvent(string eventName, AppDB db, UpdateCollectionRequestData requestData, IDOUpdateItem item, bool testFireEvent)
        {
            bool hasSuspendingHandler;
            if (!SkipEventSystemEvents(item) && AnyHandlersForFrameworkEvent(eventName, out hasSuspendingHandler))
            {
                IFrameworkEventContext fwkEventContext = new EventSystemItemSaveContext(this, requestData, item);
                if (hasSuspendingHandler)
                {
                    if (testFireEvent)
                    {
                        TestFireSuspendingFrameworkEvent(db.Connection, eventName, fwkEventContext);
                    }
                }
                else
                {
                    FireFrameworkEvent(db.Connection, eventName, fwkEventContext);
                }
            }
        }

        public static bool SkipEventSystemEvents(IDOUpdateItem item)
        {
            return item.IsSuspendFlagUpdateItem;
        }

        /// <summary>
        /// True only when every bit in flags is set, not just any of them.
        /// </summary>
        private bool CheckOperationFlags(OperationFlags flags)
        {
            return ((operationFlags & flags) == flags);
        }
    }
}

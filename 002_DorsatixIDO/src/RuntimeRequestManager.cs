/*
 * Runs inside the IDO runtime AppDomain and turns each XML request into a result. Initialize must
 * run first: it hooks assembly resolution, stores license and security access on RuntimeContext,
 * then starts IDORuntime. ProcessRequest parses the XML, opens a call-context scope for the
 * session, and dispatches on RequestType to a handler that works through a virtual IDO. Any
 * exception is turned into ErrorMessage and logged, and any payload is serialized back to XML.
 * Update requests with a transaction scope are saved one item at a time, and a ContextInfo stack
 * records the dotted path of the item being saved so a failure can be located.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Dorsatix.Core.Common;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Protocol;
using LogMsgType = Dorsatix.Core.Common.LogMessageTypes;

namespace Dorsatix.IDO
{
    #region RuntimeRequestManager

    /// <summary>Request manager hosted in the IDO Runtime AppDomain.</summary>
    public class RuntimeRequestManager : MarshalByRefObject, IRuntimeRequestManager
    {
        #region public members

        /// <summary>Construct an instance.</summary>
        public RuntimeRequestManager()
        {
        }

        /// <summary>Initialize the request manager instance.</summary>
        /// <param name="configName">Name of IDO runtime configuration to use.</param>
        /// <param name="licenseInfo">Access to license service.</param>
        /// <param name="securityInfo">Access to application server security.</param>
        public IDORuntimeStatus Initialize(
            string configName, 
            bool multiUserMode,
            ILicenseInfo licenseInfo,
            ISecurityInfo securityInfo)
        {
            // Handle Assembly resolution for appdomain.
            AppDomain.CurrentDomain.AssemblyResolve += 
                new ResolveEventHandler(OnAssemblyResolve);

            // Reflection-only loads, used for inspecting extension assemblies, resolve their
            // dependencies here; normal loads are served separately by OnAssemblyResolve.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve +=
                new ResolveEventHandler(HandleReflectionOnlyAssemblyResolve);

            RuntimeContext.SetLicenseInfo(licenseInfo);
            RuntimeContext.SetSecurityInfo(securityInfo);

            // The returned status from the runtime start-up is passed straight back to the caller.
            return IDORuntime.Initialize(configName, multiUserMode);
        }

        /// <summary>Assign a lifetime to this MarshalByRefObject.</summary>
        /// <returns>A null reference indicating the service never expires.</returns>
        public override object InitializeLifetimeService()
        {
            // A null lease makes this remoted object live as long as its AppDomain, so a long gap
            // between requests does not disconnect the caller.
            return null;
        }

        /// <summary>Process an IDO request.</summary>
        /// <param name="requestXml">
        /// The request data.
        /// </param>
        public IDORequestResult ProcessRequest(RuntimeSessionInfo sessionInfo, string requestXml)
        {
            // Begins as the empty result; handlers fill ErrorMessage, and UpdateErrorItem is set
            // only on update failures.
            IDORequestResult result = IDORequestResult.Empty;
            IDORequest request = IDORequest.FromXml(requestXml);

            IRuntimeContext context = new RuntimeContext(sessionInfo, request);

            // Handlers below reach the session and user through IDORuntime.Context, so every
            // dispatch must happen inside this scope.
            using (new MGCallContext<IRuntimeContext>(context))
            {
                PayloadBase response = null;

                try
                {
                    switch (request.RequestType)
                    {
                        case RequestType.GetPropertyInfo:
                            {
                                // GetPropertyInfo, LoadCollection and Invoke report problems
                                // through ErrorMessage, while UpdateCollection takes the whole
                                // result by ref so it can also set UpdateErrorItem.
                                response = HandleGetPropertyInfo(
                                   request, out result.ErrorMessage);
                                break;
                            }
                        case RequestType.LoadCollection:
                            {
                                response = HandleLoadCollection(
                                   request, out result.ErrorMessage);
                                break;
                            }
                        case RequestType.UpdateCollection:
                            {
                                response = HandleUpdateCollection(
                                    request, ref result);
                                break;
                            }
                        case RequestType.Invoke:
                            {
                                response = HandleInvoke(
                                    request, out result.ErrorMessage);
                                break;
                            }
                        case RequestType.GetIDONames:
                            {
                                response = HandleGetIDONames();

                                break;
                            }
                        default:
                            {
                                // An unknown request type gets an error message with no payload.
                                result.ErrorMessage = "IDORequestHandler.GetResponse: request not handled.";
                                break;
                            }
                    }
                }
                catch (UpdateCollectionException uce)
                {
                    // Update failures also carry the failing item, so the client can point at the
                    // row that failed.
                    result.ErrorMessage = MGException.ExtractMessages(uce);
                    result.UpdateErrorItem = uce.ErrorItem;

                    IDORuntime.Log(LogMsgType.Error,
                        "Error processing {0} request: {1}",
                        request.RequestType, result.ErrorMessage);
                }
                catch (System.Data.SqlClient.SqlException sqe)
                {
                    // SQL Server errors are translated into a readable message instead of the raw
                    // exception text.
                    result.ErrorMessage = DbInterface.TranslateSqlExceptionStatic(sqe);

                    IDORuntime.Log(LogMsgType.Error,
                        "Error processing {0} request: {1}",
                        request.RequestType, result.ErrorMessage);
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = MGException.ExtractMessages(ex);

                    IDORuntime.Log(LogMsgType.Error,
                        "Error processing {0} request: {1}",
                        request.RequestType, result.ErrorMessage);
                }

                // If a handler throws, response is never assigned and no payload is sent; the
                // one-item-per-transaction update path can return both a partial payload and an
                // error message.
                if (response != null)
                {
                    result.Payload = response.ToXml();
                }
            }

            return result;
        }

        /// <summary>Discard the metadata cache (and associated application state).</summary>
        public void DiscardMetadataCache()
        {
            IDORuntime.DiscardMetadataCache();
        }

        /// <summary>Retrieve event info for an initiating event.</summary>
        /// <param name="ido">Event posting IDO.</param>
        /// <param name="idoEvent">Event being posted.</param>
        /// <returns>Suspend information for this event.</returns>
        public IDOSuspendInfo GetIDOSuspendEventInfo(string ido, string idoEvent)
        {
            // Returns None for every IDO and event; the arguments are not examined.
            return IDOSuspendInfo.None;
        }

        #endregion // public members

        #region private members

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            IDORuntime.Log(LogMsgType.Debug,
                "IDO Runtime Assembly Resolve: {0}", args.Name);

            // Non-reflection loads are satisfied only from the custom assemblies held in the
            // metadata cache, looked up by full assembly name.
            return IDORuntime.GetMetadataCache().CustomAssemblies.GetAssemblyByFullName(args.Name);
        }

        private Assembly HandleReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;

            try
            {
                // A failed load is logged and null is returned, so the runtime reports the
                // assembly as not found instead of the exception escaping the event.
                assembly = ReflectionOnly.Load(args.Name);
            }
            catch (Exception ex)
            {
                IDORuntime.Log(LogMsgType.Error,
                    "Failed to resolve reflection only assembly {0}: {1}",
                    args.Name, ex.Message);
            }

            return assembly;
        }

        #region request handlers

        private GetPropertyInfoResponseData HandleGetPropertyInfo(IDORequest request, out string errorMessage)
        {
            GetPropertyInfoResponseData response = null;

            GetPropertyInfoRequestData requestData =
                    request.GetRequestPayload() as GetPropertyInfoRequestData;

            if (requestData == null)
            {
                errorMessage = "GetPropertyInfo: Invalid request data.";
            }
            else
            {
                // Property info is filtered by the current user; null means the IDO is unknown or
                // unavailable to that user.
                response =
                    IDORuntime.GetMetadataCache().GetPropertyInfo(
                        requestData.IDOName, IDORuntime.Context.UserName);

                if (response == null)
                {
                    errorMessage = String.Format(
                        "GetPropertyInfo: {0} IDO not found.", requestData.IDOName);
                }
                else
                {
                    errorMessage = String.Empty;

                    // Class-notes existence is answered by a nested Invoke on the ClassNotes IDO,
                    // passing the primary base table and a null slot for the output flag.
                    if (requestData.IncludeClassNotesFlag)
                    {
                        // Do a separate invoke to find out if the Class Notes exist.
                        InvokeRequestData invokeRequestData = new InvokeRequestData();
                        invokeRequestData.IDOName = "ClassNotes";
                        invokeRequestData.MethodName = "GetClassNotesFlag";
                        invokeRequestData.Parameters.Add(response.PrimaryBaseTable);
                        invokeRequestData.Parameters.Add(IDONull.Value);

                        // The nested call's errorMessage replaces the empty message set above, so
                        // a message from it is returned with the otherwise valid response.
                        InvokeResponseData invokeResponseData =
                            HandleInvoke(
                                new IDORequest(RequestType.Invoke, invokeRequestData),
                                out errorMessage);

                        if (String.IsNullOrEmpty(errorMessage))
                        {
                            // The flag comes back in parameter 1 as a byte; any non-zero value,
                            // such as 1, means notes exist.
                            response.ClassNotesExist =
                                invokeResponseData.Parameters[1].GetValue<byte>(0) != 0;
                        }

                        requestData.IncludeClassNotesFlag = true;
                    }

                    // Check if this IDO has Inserting event handlers and if so
                    // include that in the response.
                    if (requestData.IncludeSuspendingInsertInfo)
                    {
                        EventSystemCache esc = IDORuntime.GetEventSystemCache();
                        IDOEventInfoKey eventKey = new IDOEventInfoKey(requestData.IDOName);

                        // The event info entry is held under the cache lock only while the two
                        // values are read.
                        using (ICacheLock<IDOEventInfo> eventEntry = esc[eventKey])
                        {
                            response.InsertPostedToWorkflow =
                                eventEntry.Value.AnySuspendingInsertEventHandlers;

                            // Initiator names are fetched only when at least one suspending insert
                            // handler exists; otherwise the field is left unset.
                            if (response.InsertPostedToWorkflow)
                            {
                                response.SuspendingInsertInitiatorNames =
                                    eventEntry.Value.GetSuspendingInsertEventInitiators();
                            }
                        }
                    }
                }
            }

            return response;
        }

        private LoadCollectionResponseData HandleLoadCollection(IDORequest request, out string errorMessage)
        {
            LoadCollectionResponseData response = null;

            LoadCollectionRequestData requestData =
                request.GetRequestPayload() as LoadCollectionRequestData;

            if (requestData == null)
            {
                errorMessage = "LoadCollection: Invalid request data.";
            }
            else
            {
                // The virtual IDO is disposed as soon as the load returns; the response does not
                // depend on it staying open.
                using (IVirtualIDO ido = IDORuntime.Context.CreateVirtualIDO(requestData.IDOName))
                    response = ido.LoadCollection(requestData);
                errorMessage = String.Empty;
            }

            return response;
        }

        private UpdateCollectionResponseData HandleUpdateCollection(
            IDORequest request, ref IDORequestResult result)
        {
            UpdateCollectionResponseData response = null;

            UpdateCollectionRequestData requestData =
                request.GetRequestPayload() as UpdateCollectionRequestData;

            if (requestData == null)
            {
                result.ErrorMessage = "UpdateCollection: Invalid request data.";
            }
            else
            {
                // Without a transaction scope the whole request goes to one UpdateCollection call;
                // any other scope is split into one call per item.
                if (requestData.TxnScope == TxnScope.None)
                {
                    using (IVirtualIDO ido = IDORuntime.Context.CreateVirtualIDO(requestData.IDOName))
                        response = ido.UpdateCollection(requestData);
                }
                else
                {
                    // The per-item path catches its own UpdateCollectionException, so such
                    // failures here reach the result directly instead of ProcessRequest's catch.
                    response = UpdateCollectionOneItemPerTxn(requestData, ref result);
                }
            }

            return response;
        }

        private UpdateCollectionResponseData UpdateCollectionOneItemPerTxn(
            UpdateCollectionRequestData requestData, ref IDORequestResult result)   
        {
            // The response starts from the request and gains items only as each save succeeds, so
            // after a failure it holds just the items saved before it.
            UpdateCollectionResponseData response = new UpdateCollectionResponseData(requestData);

            ContextInfo context = new ContextInfo();
            
            try
            {
                using (IVirtualIDO ido = IDORuntime.Context.CreateVirtualIDO(requestData.IDOName))
                {
                    // Process Deleted items first.
                    SaveEachDeletedItem(ido, requestData, context);

                    // Process Updated and Inserted items next.
                    SaveEachUpdatedInsertedItem(ido, requestData, response, context);
                }
            }
            catch (UpdateCollectionException uce)
            {
                result.ErrorMessage = MGException.ExtractMessages(uce);
                // Each level pushes but pops only after success, so after the exception the stack
                // still holds the failing item's full path, for example item then nested
                // collection then nested item.
                result.UpdateErrorItem = context.GetCurrentContext();
            }

            return response;
        }

        private void SaveEachUpdatedInsertedItem(
            IVirtualIDO ido, UpdateCollectionRequestData request, 
            UpdateCollectionResponseData response, ContextInfo context)
        {
            SaveEachUpdatedInsertedItem(ido, request, response, null, context);
        }

        private void SaveEachUpdatedInsertedItem(
            IVirtualIDO ido, UpdateCollectionRequestData request, 
            UpdateCollectionResponseData response, IDOUpdateItem parentItem,
            ContextInfo context)
        {
            // One reusable request carries a single item per call, with TxnScope None so each
            // nested call saves immediately rather than splitting again.
            UpdateCollectionRequestData itemData = new UpdateCollectionRequestData();
            UpdateAction action = UpdateAction.Insert;
            itemData.InitFrom(request);
            // The returned item becomes parentItem for nested updates, and nested requests take
            // their link properties from it.
            itemData.RefreshAfterUpdate = true;
            itemData.TxnScope = TxnScope.None;

            if (parentItem != null)
            {
                // Nested requests copy link-by property values from the saved parent, so children
                // of a newly inserted parent point at it.
                request.UpdateLinkByPropertiesFromParent(parentItem);
            }

            // Pass 0 saves inserts and pass 1 saves updates, so every insert in a collection
            // precedes every update; deletes and other actions are skipped here.
            for (int actionPass = 0; actionPass < 2; actionPass++)
            {
                foreach (IDOUpdateItem item in request.Items)
                {
                    // Every item is pushed, even ones skipped by action, so the path always names
                    // the item in the current pass.
                    context.Push(MGType.ToInternal(item.ItemNumber));
                    
                    if (item.Action == action)
                    {
                        IDOUpdateItem responseItem = null;
                        itemData.Items.Add(item.Clone(false));
                        UpdateCollectionResponseData parentResponse = ido.UpdateCollection(itemData);

                        // An empty reply adds nothing to the response and also skips that item's
                        // nested updates, since there is no parent item to link them to.
                        if (parentResponse.Items.Count > 0)
                        {
                            responseItem = parentResponse.Items[0];
                            response.Items.Add(responseItem);
                        }

                        // Both lists are cleared so the next item is sent alone and the reply item
                        // is not kept in the temporary response.
                        parentResponse.Items.Clear();
                        itemData.Items.Clear();

                        if (responseItem != null)
                        {
                            foreach (UpdateCollectionRequestData childRequestData
                                in item.NestedUpdates)
                            {
                                UpdateCollectionResponseData childResponse =
                                    new UpdateCollectionResponseData(childRequestData);

                                // A nested request without a collection ID is named in the path by
                                // its IDO name.
                                if (String.IsNullOrEmpty(childRequestData.CollectionID))
                                {
                                    // Use the linked IDO to identify the collection as this
                                    // should be a singleton collection.
                                    context.Push(childRequestData.IDOName);
                                }
                                else
                                {
                                    context.Push(childRequestData.CollectionID);
                                }

                                // The child response is attached before recursion, so children
                                // saved before a failure still appear under their parent.
                                responseItem.NestedUpdates.Add(childResponse);
                                // Each nested collection gets its own virtual IDO, disposed in the
                                // finally block even if a child save throws.
                                IVirtualIDO childIDO = IDORuntime.Context.CreateVirtualIDO(childRequestData.IDOName);

                                try
                                {
                                    SaveEachUpdatedInsertedItem(
                                        childIDO, childRequestData, childResponse, responseItem, context);
                                }
                                finally
                                {
                                    if (childIDO != null)
                                    {
                                        childIDO.Dispose();
                                    }
                                }

                                // Popped only after the child recursion succeeds, keeping the
                                // failure path intact on error.
                                context.Pop();
                            }
                        }
                    }

                    context.Pop();
                }

                // The second pass reuses the same item loop for updates.
                action = UpdateAction.Update;
            }
        }

        /// <summary>
        /// Deletes recurse depth-first: every item's nested updates are visited before the item
        /// itself is deleted, so children are removed before their parent.
        /// </summary>
        private void SaveEachDeletedItem(IVirtualIDO ido, UpdateCollectionRequestData request, ContextInfo context)
        {
            UpdateCollectionRequestData itemData = new UpdateCollectionRequestData();
            itemData.InitFrom(request);
            itemData.TxnScope = TxnScope.None;

            foreach (IDOUpdateItem item in request.Items)
            {
                context.Push(MGType.ToInternal(item.ItemNumber));

                // Nested collections are searched for deletes whatever the parent item's own
                // action is.
                foreach (UpdateCollectionRequestData childRequestData in item.NestedUpdates)
                {
                    IVirtualIDO childIDO = IDORuntime.Context.CreateVirtualIDO(childRequestData.IDOName);

                    try
                    {
                        if (String.IsNullOrEmpty(childRequestData.CollectionID))
                        {
                            // Use the linked IDO to identify the collection as this
                            // should be a singleton collection.
                            context.Push(childRequestData.IDOName);
                        }
                        else
                        {
                            context.Push(childRequestData.CollectionID);
                        }

                        // The recursion handles the child collection's own nested collections the
                        // same way before its items.
                        SaveEachDeletedItem(childIDO, childRequestData, context);

                        context.Pop();
                    }
                    finally
                    {
                        if (childIDO != null)
                        {
                            childIDO.Dispose();
                        }
                    }
                }

                if (item.Action == UpdateAction.Delete)
                {
                    // Only items marked Delete are sent, one per call, after all of their nested
                    // deletes.
                    itemData.Items.Add(item.Clone());
                    ido.UpdateCollection(itemData);
                    itemData.Items.Clear();
                }

                context.Pop();
            }
        }

        private InvokeResponseData HandleInvoke(IDORequest request, out string errorMessage)
        {
            InvokeResponseData response = null;

            InvokeRequestData requestData =
                request.GetRequestPayload() as InvokeRequestData;

            if (requestData == null)
            {
                errorMessage = "HandleInvoke: Invalid request data.";
            }
            else
            {
                // The virtual IDO is created for the requested IDO name and disposed once the
                // method call returns.
                using (IVirtualIDO ido = IDORuntime.Context.CreateVirtualIDO(requestData.IDOName))
                    response = ido.Invoke(requestData);
                errorMessage = String.Empty;
            }

            return response;
        }

        private PayloadBase HandleGetIDONames()
        {
            GetIDONamesResponseData response = new GetIDONamesResponseData();
            MetaDataCache mdc = IDORuntime.GetMetadataCache();

            // Only IDO names visible to the current user are returned.
            response.IDONames = mdc.IDODefinitions.GetIDONamesForUser(IDORuntime.Context.UserName);

            return response;
        }
        #endregion request handlers

        /// <summary>Stack of item and collection identifiers being processed.</summary>
        private class ContextInfo : Stack<string>
        {
            /// <summary>Path of the item currently being processed.</summary>
            public string GetCurrentContext()
            {
                // Stack enumeration runs from the top down, so reversing gives outermost first:
                // pushing A, B, C yields C, B, A, reversed to A, B, C and joined as "A.B.C".
                string[] contexts = ToArray();
                Array.Reverse(contexts);
                return String.Join(".", contexts);
            }
        }

        #endregion private members
    }

    #endregion RuntimeRequestManager
}

/*
 * Runs load, save and method-call requests for one IDO against the application database, driven by
 * the IDO's metadata and by a command context that raises pre and post events around each request.
 * Loads either build a query or call a custom load method, turn each result row into an item,
 * apply record caps and bookmarks, run post-query methods on each row, then load nested
 * collections through other virtual IDOs. Saves walk the request items in three passes (deletes,
 * then updates, then inserts), each pass following its own save operation sequence of base-table
 * commands, custom save methods and refreshes. Saves may also write user-defined field records
 * through the UserDefinedFields IDO. Method calls are routed to intrinsic methods, extension-class
 * methods or stored procedures. The extension class manager is created in the constructor and
 * released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;


using Dorsatix.IDO;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.DataAccess
{
   
  #region Request Handlers
  /// <summary>
	/// Class <c>CommandRunner</c> execute CRUD commands.
	/// </summary>
  internal class CommandRunner : IDisposable
  {
    /// <summary>
    /// Flags for specifying method call  types.
    /// </summary>
    private enum MethodType { StdMethodCall, CustomLoadMethod }

    #region Private Fields
    /// <summary>
    /// Supplies the event hooks and the virtual IDO whose name appears in error messages; it is set
    /// once in the constructor.
    /// </summary>
    private ICommandContext cmdContext;
    /// <summary>
    /// Metadata of the IDO this runner serves: its properties, tables, keys and methods. Every
    /// lookup by property or method name in this class goes through it.
    /// </summary>
    private Metadata.IIDOMetadata idoDef;
    /// <summary>
    /// Holds the extension class instances used for extension-class methods; it is created in the
    /// constructor and set to null by Dispose.
    /// </summary>
    private ExtensionClassManager extClassManager;
    #endregion

    #region Constructors
    /// <summary>
    /// This constructor is reserved for future use.
    /// </summary>
    private CommandRunner()
    {
    }

    /// <summary>
    /// Create an instance of <c>CommandRunner</c> object.
    /// </summary>
    /// <param name="cmdContext">Command context that CommandRunner will use.</param>
    internal CommandRunner(ICommandContext cmdContext)
    {
      // idoDef is read from the context and InitExtensionClass uses idoDef, so these two
      // assignments must come before the call that follows them.
      this.cmdContext = cmdContext;
      this.idoDef = cmdContext.VirtualIDO.IDOMetadata;
      // Builds and initializes the extension class manager here, so extension-class methods can be
      // resolved by CreateMethodInvoker on any later call.
      InitExtensionClass();
    }

    #endregion

    #region IDisposable Members

    /// <summary>
    /// Release allocated resources.
    /// </summary>
    public void Dispose()
    {
      // The null check lets Dispose be called more than once; the second call finds the field
      // already cleared.
      if (extClassManager != null)
        extClassManager.Dispose();
      extClassManager = null;
    }

    #endregion

    #region Public Properties
    /// <summary>
    /// Return command context.
    /// </summary>
    public ICommandContext CommandContext
    {
      get { return cmdContext; }
    }
    #endregion

    #region Public Methods
    /// <summary>
		/// Execute a collection of queries.
		/// </summary>
		/// <param name="requestData">Request specification for collection</param>
		/// <returns>Returns a <see cref="ido.response.LoadCollectionResponseData">ido.response.LoadCollectionResponseData</see> object.</returns>
    public IDO.Protocol.LoadCollectionResponseData LoadCollection(IDO.Protocol.LoadCollectionRequestData requestData)
    {
      // No parent accessor means the query is built without values from a parent item, which is
      // the case for top-level loads.
      return LoadCollection(requestData, null);
    }

		/// <summary>
		/// Loads one collection, either top-level or nested under a parent item whose property
		/// values are reached through parentPropertyAccessor. Nested loads arrive here through
		/// IVirtualIDOInternal.LoadCollection from ProcessNestedLoadCollectionRequests, and
		/// refreshes after saves arrive through RefreshUpdateItem, so those loads also raise the
		/// load events.
		/// </summary>
		public IDO.Protocol.LoadCollectionResponseData LoadCollection(IDO.Protocol.LoadCollectionRequestData requestData, IDO.Protocol.IIDOItemPropertyAccessor parentPropertyAccessor)
		{
			IDO.Protocol.LoadCollectionResponseData responseData = null;
			// One database connection object serves the pre events, the load itself and the post
			// events, and it is disposed when the load ends. Post-query methods and nested loads
			// go through other calls and may open their own.
			using (AppDB db = IDORuntime.Context.CreateAppDB())
			{
        // A non-null response from the pre-load events replaces the whole load. The query, the
        // post-query methods, the nested loads and the post-load events are then all skipped, and
        // that response is returned as it is.
        responseData = cmdContext.DoPreLoadCollectionEvents(db, requestData);
        if (responseData == null)
        {

          // The parent accessor is used only on the standard path; a custom load method does not
          // receive it.
          if (requestData.HasCustomLoadMethod)
            responseData = CustomLoadCollection(db, requestData);
          else
            responseData = StandardLoadCollection(db, requestData, parentPropertyAccessor);

          // Post-query methods run before nested loads, so values they write back into the parent
          // rows are already in place when nested requests read the parent properties.
          ExecutePostQueryCommands(requestData, responseData);

          // Nested loads run after the post-query methods and before the post-load events, so
          // handlers of those events see the nested responses already attached to the items.
          ProcessNestedLoadCollectionRequests(requestData, responseData);
          // Post-load events get the same database object as the pre-load events, and they run
          // only when this method did the load itself.
          cmdContext.DoPostLoadCollectionEvents(db, requestData, responseData);
        }
			}
			// Is the response from the pre-load events when one was returned there, otherwise the
			// one built above.
			return responseData;
		}

    /// <summary>
    /// Save changes to collection of items.
    /// </summary>
    /// <param name="requestData">Request specification for update</param>
    /// <returns>Returns a <see cref="ido.response.UpdateCollectionResponseData">ido.response.UpdateCollectionResponseData</see> object.</returns>
    public IDO.Protocol.UpdateCollectionResponseData UpdateCollection(IDO.Protocol.UpdateCollectionRequestData requestData)
    {
      // UpdateAction.All lets every delete, update and insert item in the request be processed.
      return UpdateCollection(requestData, IDO.Protocol.UpdateAction.All);
    }

    /// <summary>
    /// Saves all items of the request in three passes, deletes first, then updates, then inserts.
    /// actionMask selects which of the three actions are carried out.
    /// </summary>
    public IDO.Protocol.UpdateCollectionResponseData UpdateCollection(IDO.Protocol.UpdateCollectionRequestData requestData, IDO.Protocol.UpdateAction actionMask)
    {
      IDO.Protocol.UpdateCollectionResponseData responseData = null;
      // One database object is shared by every item save and by the pre and post events of this
      // request.
      using (AppDB db = IDORuntime.Context.CreateAppDB())
      {
        // A non-null response from the pre-update events replaces all three save passes. Unlike
        // LoadCollection, the post-update events further down still run in that case.
        responseData = cmdContext.DoPreUpdateCollectionEvents(db, requestData, actionMask);
        if (responseData == null)
        {

          // The response starts from the request and collects refreshed items as
          // DoSaveItemProcessing adds them.
          responseData = new IDO.Protocol.UpdateCollectionResponseData(requestData);
          // One CommandBuilder serves every item of every pass.
          CommandBuilder cBldr = new CommandBuilder(idoDef);

          // start with deletes
          IDO.Protocol.UpdateAction ua = IDO.Protocol.UpdateAction.Delete;
          // Each action has its own SaveOperationSequence, and saveOpSeq is switched together with
          // ua at the end of each pass.
          IDO.Protocol.SaveOperationSequence saveOpSeq = requestData.DeleteSequence;
          //do the deletes, updates, and inserts.
          bool done = false;
          // done is set after the insert pass. Order is deletes, then updates, then inserts, each
          // with its own save sequence.
          while (!done)
          {
            // The full item list is scanned once per pass, so items are saved in request order
            // within each action.
            foreach (IDO.Protocol.IDOUpdateItem updateItem in requestData.Items)
            {
              // The bit test skips a pass that the mask excludes; for example, a mask of Update
              // and Insert leaves every delete item untouched even though the loop still visits
              // it.
              if (updateItem.Action == ua && (actionMask & ua) == ua)
              {
                try
                {
                  // Does the per-item work: the item events, SaveRow, and building the refreshed
                  // item for the response.
                  DoSaveItemProcessing(db, updateItem, requestData, responseData, cBldr, saveOpSeq);
                }
                catch (System.Exception e)
                {
                  // Wraps any failure with the item's number, which ends the whole request. Items
                  // already saved in earlier passes or earlier in this pass stay as they were
                  // written.
                  throw new UpdateCollectionException(updateItem.ItemNumber, e);
                }
              }
            }
            // do updates second
            if (ua == IDO.Protocol.UpdateAction.Delete)
            {
              // change to update and loop 
              ua = IDO.Protocol.UpdateAction.Update;
              // After the delete pass, the next pass saves updates using the update sequence.
              saveOpSeq = requestData.UpdateSequence;
            }
            else if (ua == IDO.Protocol.UpdateAction.Update)
            {
              // change to inserts and loop
              ua = IDO.Protocol.UpdateAction.Insert;
              // After the update pass, the insert pass follows; done is set once that pass ends.
              saveOpSeq = requestData.InsertSequence;
            }
            else
              done = true;
          }
        }
        // post update events
        cmdContext.DoPostUpdateCollectionEvents(db, requestData, responseData, actionMask);
      }
      return responseData;
    }

    /// <summary>
    /// Call a IDO method.
    /// </summary>
    /// <param name="requestData">Request specification for method</param>
    /// <returns>Returns a <see cref="ido.response.InvokeResponseData">ido.response.InvokeResponseData</see> object.</returns>
    public IDO.Protocol.InvokeResponseData Invoke(IDO.Protocol.InvokeRequestData requestData)
    {
      // Pre-invoke events run before the response and invoker are created, so handlers can still
      // change the request data.
      cmdContext.DoPreInvokeEvents(requestData);
      // The response takes its method name and parameters from the request; the invoker then
      // writes through those same parameters, so by-reference outputs end up in the response.
      IDO.Protocol.InvokeResponseData responseData = new IDO.Protocol.InvokeResponseData(requestData);
      // StdMethodCall makes CreateMethodInvoker refuse custom load methods. No database object is
      // passed in.
      using (IMethodInvoker mi = CreateMethodInvoker(null, responseData.MethodName, MethodType.StdMethodCall, responseData.Parameters, null))
      {
        using (MethodResult result = mi.Invoke())
        {
          // Only a non-void value-type result is returned, formatted as a normalized string;
          // reference-type results such as readers are not copied into the response.
          if (!result.IsVoid && result.ResultType.IsValueType)
            responseData.ReturnValue = Dorsatix.Core.Common.TextUtil.FormatNormalizedString(result.Value);
        }
      }
      // Post-invoke events see the response with its parameters and return value already filled
      // in.
      cmdContext.DoPostInvokeEvents(requestData, responseData);
      return responseData;
    }

    /// <summary>
    /// Calls a stored procedure named directly by the request, using the method name for both
    /// constructor arguments and skipping the metadata lookup and the method-type checks that
    /// Invoke applies.
    /// </summary>
    public IDO.Protocol.InvokeResponseData InvokeStoredProc(IDO.Protocol.InvokeRequestData requestData)
    {
      // Here the response is created before the pre-invoke events run.
      IDO.Protocol.InvokeResponseData responseData = new IDO.Protocol.InvokeResponseData(requestData);
      cmdContext.DoPreInvokeEvents(requestData);
      using (IMethodInvoker mi = new DataAccess.StoredProcMethod(requestData.MethodName, requestData.MethodName))
      {
        // The response's parameter list is handed to the invoker so that output values land in the
        // response.
        mi.Parameters = responseData.Parameters;
        using (MethodResult result = mi.Invoke())
        {
          // Same return-value rule as Invoke: only non-void value-type results are formatted into
          // ReturnValue.
          if (!result.IsVoid && result.ResultType.IsValueType)
            responseData.ReturnValue = Dorsatix.Core.Common.TextUtil.FormatNormalizedString(result.Value);
        }
      }
      // Post-invoke events get the filled-in response.
      cmdContext.DoPostInvokeEvents(requestData, responseData);
      return responseData;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Saves one item and records what the caller gets back for it. Pre-item events run first, then
    /// SaveRow; the item returned by SaveRow, or a copy of the sent item when SaveRow returns
    /// nothing, goes into the response and to the post-item events.
    /// </summary>
    private void DoSaveItemProcessing(AppDB db, IDO.Protocol.IDOUpdateItem updateItem, IDO.Protocol.UpdateCollectionRequestData requestData,
      IDO.Protocol.UpdateCollectionResponseData responseData, CommandBuilder cmdBuilder, IDO.Protocol.SaveOperationSequence saveSequence)
    {
      cmdContext.DoPreUpdateItemEvents(db, requestData, updateItem);
      // A non-null result means the save sequence had a Refresh step that found exactly one row.
      IDO.Protocol.IDOUpdateItem refreshItem = SaveRow(updateItem, db, cmdBuilder, saveSequence);
      if (refreshItem == null)
      {
        // no refresh requested, return the item as it was sent
        refreshItem = new IDO.Protocol.IDOUpdateItem(updateItem.Action, updateItem.ItemID, updateItem.ItemNumber);
        // The copy keeps action, item ID, item number and every property value. Properties are
        // added with the modified flag false, so none are reported as changed.
        foreach (IDO.Protocol.IDOUpdateProperty property in updateItem.Properties)
          refreshItem.Properties.Add(property.Name, property.Value, false);
      }
      // Transient attributes of the request item are carried over to the returned item.
      CopyTransientAttributes(updateItem, refreshItem);
      // deleted items are not returned
      if (updateItem.Action != IDO.Protocol.UpdateAction.Delete)
        responseData.Items.Add(refreshItem);
      // Post-item events receive the returned item, not the one from the request, including for
      // deletes that were left out of the response.
      cmdContext.DoPostUpdateItemEvents(db, requestData, refreshItem);
    }

    /// <summary>
    /// For each nested request, loads a child collection once per parent item in the response,
    /// using that item's property values to build the child query, and attaches the result to the
    /// item.
    /// </summary>
    private void ProcessNestedLoadCollectionRequests(IDO.Protocol.LoadCollectionRequestData requestData, IDO.Protocol.LoadCollectionResponseData responseData)
    {

      foreach (IDO.Protocol.LoadCollectionRequestData nestedRequestData in requestData.NestedRequests)
      {
        // need to determine the cap before loading any of the nested requests as the nested requests
        // loadcap can change the number of rows in the request data collection.
        int itemCount = responseData.Items.Count;
        // A positive LoadCap limits how many parent items get nested data; 0 or a negative value
        // means all of them. For example, with 10 parent items and LoadCap 3, only items 0 to 2
        // get a nested response.
        if (nestedRequestData.LoadCap > 0)
          itemCount = Math.Min(nestedRequestData.LoadCap, itemCount);

        for (int itemIx = 0; itemIx < itemCount; itemIx++)
        {
          IDO.Protocol.IDOItem item = responseData.Items[itemIx];
          // A fresh virtual IDO is created and disposed for each parent item.
          using (IVirtualIDO linkIDO = IDORuntime.Context.CreateVirtualIDO(nestedRequestData.IDOName))
          {
            // The accessor exposes this parent item's values by the parent response's property
            // list, and the child load receives it as parentPropertyAccessor.
            IDO.Protocol.IIDOItemPropertyAccessor propertyAccessor = item.CreatePropertyAccessor(responseData.PropertyList);
            IVirtualIDOInternal linkIDOInternal = linkIDO as IVirtualIDOInternal;
            // The cast assumes the virtual IDO implements IVirtualIDOInternal, whose
            // LoadCollection accepts the parent accessor.
            item.AddNestedResponse(linkIDOInternal.LoadCollection(nestedRequestData, propertyAccessor));
          }
        }
      }
    }

    /// <summary>
    /// Runs the query built from the request and turns each row into an item. When the query has a
    /// bookmark, it also applies the record cap, sets MoreItems, and stores the first and last kept
    /// rows in the bookmark for paging.
    /// </summary>
    private IDO.Protocol.LoadCollectionResponseData StandardLoadCollection(AppDB db, IDO.Protocol.LoadCollectionRequestData requestData, IDO.Protocol.IIDOItemPropertyAccessor parentPropertyAccessor)
    {
      CommandBuilder bldr = new CommandBuilder(idoDef);
      string baseIDOFilter;

      // CreateQuery also returns the filter applied to the base IDO, which is handed back in the
      // response as FilterIDO.
      QueryCommand qCmd = bldr.CreateQuery(requestData, parentPropertyAccessor, out baseIDOFilter);
      IDO.Protocol.LoadCollectionResponseData responseData = new IDO.Protocol.LoadCollectionResponseData(requestData);
      List<int> indices = null;
      // For PrevRows and LastRows the rows are treated as arriving in reverse display order: the
      // first row read fills the bookmark's LastRow and the items are reversed at the end.
      bool retrieveLastRows = false;    // LoadType=LastRows
      responseData.FilterIDO = baseIDOFilter;

      if (requestData.LoadType == IDO.Protocol.LoadCollectionType.PrevRows || requestData.LoadType == IDO.Protocol.LoadCollectionType.LastRows)
        retrieveLastRows = true;

      // indices maps each bookmark property to its column position in the query results, for use
      // by SetBookmark.
      if (qCmd.Bookmark != null)
        indices = CreateBookmarkPropertyIndices(qCmd.Bookmark, qCmd.QueryProperties);

      // firstRow keeps the first row read; lastRow and previousRow keep the last two, which decide
      // the bookmark when the surplus row is dropped.
      object[] firstRow = null;
      object[] lastRow = null;
      object[] previousRow = null;


      int recordCap;
      
      using (IDataReader reader = db.ExecuteReader(qCmd.PrimaryCommand))
      {

        // values is refilled by every Read, so rows kept for the bookmark must be copied out of
        // it.
        object[] values = new object[qCmd.QueryProperties.Count];
        while (reader.Read())
        {
          reader.GetValues(values);
          // The first row goes into two separate arrays, so later rows can overwrite lastRow
          // without touching firstRow.
          if (firstRow == null)
          {
            firstRow = new object[qCmd.QueryProperties.Count];
            lastRow = new object[qCmd.QueryProperties.Count];
            values.CopyTo(firstRow, 0);
            values.CopyTo(lastRow, 0);
          }
          else
          {
            // reuse the array that is no longer needed to store the last row
            object[] spareArray = previousRow ?? new object[qCmd.QueryProperties.Count];         // store the next to last row
            // Three arrays rotate here: the array two rows back is reused for the new last row.
            // For example, on row 3 previousRow's array (row 1) becomes lastRow and receives row
            // 3, while previousRow now points at row 2.
            previousRow = lastRow;
            lastRow = spareArray;
            values.CopyTo(lastRow, 0);
          }

          // Items get an item ID only when the request is not distinct; GetItem copies the values
          // it needs into a new item, so reusing values on the next row is harmless.
          IDO.Protocol.IDOItem item = GetItem(requestData.PropertyList, values, qCmd.QueryProperties, !requestData.Distinct);
          
          responseData.Items.Add(item);
        }

      }

      // If we are caching the result set and executed the query, see if we need to
      // update the cache bookmark.
      if (qCmd.Bookmark != null && responseData.Items.Count > 0)
      {
        // Holds the edge row on the side the query started from: FirstRow for forward loads,
        // LastRow for PrevRows and LastRows.
        SetBookmark(qCmd.Bookmark, !retrieveLastRows, firstRow, indices);

        // RecordCap 0 means no cap, -1 means the runtime default, and any other value is used as
        // given. The cap is applied only when the query uses a bookmark.
        if (requestData.RecordCap == 0)
            recordCap = responseData.Items.Count;  // no record cap...all rows will be returned.
        else if (requestData.RecordCap == -1)
          recordCap = IDORuntime.DefaultRecordCap;
        else
          recordCap = requestData.RecordCap;


        // Only the last row read is removed, so just one surplus row is dropped. For example, with
        // a cap of 3 and 4 rows read, item 4 is dropped, MoreItems is true, and row 3
        // (previousRow) becomes the far edge of the bookmark.
        if (responseData.Items.Count > recordCap)
        {
          responseData.Items.RemoveAt(responseData.Items.Count - 1);
          responseData.MoreItems = true;
          // previousRow is null when only one row was read, so the single row in lastRow is used
          // instead.
          if (previousRow != null)
            SetBookmark(qCmd.Bookmark, retrieveLastRows, previousRow, indices);
          else
            SetBookmark(qCmd.Bookmark, retrieveLastRows, lastRow, indices);
        }
        else
        {
          // No surplus row: every row was kept and the last one read marks the far edge.
          responseData.MoreItems = false;
          SetBookmark(qCmd.Bookmark, retrieveLastRows, lastRow, indices);
        }

        // The rows were read in the opposite order, so reversing them puts the items back in
        // display order after the bookmark edges were taken from the read order.
        if (retrieveLastRows)
          responseData.Items.Reverse();

      }
      if (qCmd.Bookmark != null)
      {
        // The bookmark is serialized even when no rows came back, in which case its rows were not
        // changed here.
        responseData.Bookmark = qCmd.Bookmark.ToXml();
      }
      return responseData;
    }

    /// <summary>
    /// Gets the result set from a custom load method (a stored procedure or an extension-class
    /// method). It reads up to the record cap into items, notes whether more rows remain, and sets
    /// the bookmark from what the method reports.
    /// </summary>
    private IDO.Protocol.LoadCollectionResponseData CustomLoadCollection(AppDB db, IDO.Protocol.LoadCollectionRequestData requestData)
    {

      // CustomLoadMethod makes CreateMethodInvoker reject methods not flagged as custom load
      // methods. The request is passed along as the payload for extension classes or
      // stored-procedure calls.
      IMethodInvoker mi = CreateMethodInvoker(db, requestData.CustomLoadMethod.Name, MethodType.CustomLoadMethod, requestData.CustomLoadMethod.Parameters, requestData);
      // The count before the call is kept; if the invoker adds a parameter, the value of the extra
      // last parameter is taken as the filter below.
      int parametersPassed = mi.Parameters.Count;
      IDO.Protocol.LoadCollectionResponseData responseData;

      // For an intrinsic method name this lookup may return nothing, and mdMethod is used without
      // a check further down.
      Metadata.Method mdMethod = idoDef.Methods[requestData.CustomLoadMethod.Name];
      string reqBookmark = requestData.Bookmark;
      bool moreRowsAvailable = false;
      
      using (mi)
      {
        // Stored-procedure loads get the paging settings as process variables; extension-class
        // methods read them from the request payload instead.
        if (!mdMethod.IsExtensionClassMethod)
          SetBunchingProcessVars(db, requestData);

        using (MethodResult result = mi.Invoke())
        {
          if (result.IsVoid)
            MGException.Throw("Custom load method {0}.{1} did not return a result set", cmdContext.VirtualIDO.Name,  requestData.CustomLoadMethod.Name);
          // Copying the filter into the request before the response is created means the response
          // is built from the updated filter.
          if (mi.Parameters.Count != parametersPassed)
            requestData.Filter = mi.Parameters[mi.Parameters.Count-1].Value;
          responseData = new IDO.Protocol.LoadCollectionResponseData(requestData);
          IDataReader reader = result.Value as IDataReader;
          // A DataTable result is wrapped in a reader, so both result kinds are handled by the
          // same loop.
          if (reader == null && result.Value is DataTable)
            reader = new DataTableReader(result.Value as DataTable);

          if (reader == null)
            MGException.Throw("Custom load method {0}.{1} returned an invalid result [{2}].", cmdContext.VirtualIDO.Name, requestData.CustomLoadMethod.Name, result.ResultType.Name);

          using (reader)
          {
            // RecordCap above 0 is used as given, 0 means no limit (int.MaxValue), and a negative
            // value means the runtime default cap.
            int recordCount = IDORuntime.DefaultRecordCap;
            if (requestData.RecordCap > 0)
               recordCount = requestData.RecordCap;
            else if (requestData.RecordCap == 0)
               recordCount = int.MaxValue;
            // Columns are matched to the method's declared result-set properties by position, not
            // by name, and items from custom loads never carry an item ID.
            IList<string> properties = mdMethod.ResultSetProperties;
            object[] row = new object[properties.Count];
            while (responseData.Items.Count < recordCount && reader.Read())
            {
              reader.GetValues(row);
              responseData.Items.Add(GetItem(requestData.PropertyList, row, properties, false));
            }
            // One extra Read tells whether rows remain beyond the cap. That row is not turned into
            // an item.
            moreRowsAvailable = reader.Read();
          }

          if (requestData.EnableBookmark)
          {
            // A bookmark equal to the one sent means the method did not move it; in that case
            // MoreItems is set to false below even when extra rows were read.
            responseData.Bookmark = GetCustomLoadMethodBookmark(mdMethod, requestData, db);
            // Check to see if bookmark is set. If set, there are more records available, but not passed in resultset
            if (responseData.Bookmark != reqBookmark)
            {
              // With a changed bookmark, MoreItems follows the extra-row check, and backward loads
              // are reversed into display order as in StandardLoadCollection.
              responseData.MoreItems = moreRowsAvailable;
              if (requestData.LoadType == IDO.Protocol.LoadCollectionType.PrevRows || requestData.LoadType == IDO.Protocol.LoadCollectionType.LastRows)
               responseData.Items.Reverse();
            }
            else  // bookmark not set, so all records have been returned
              responseData.MoreItems = false;
          }
        }
      }

      // When EnableBookmark is off, MoreItems and Bookmark are left as the new response object set
      // them.
      return responseData;
    }

    /// <summary>
    /// Passes the paging settings to the stored procedure as database process variables. After the
    /// call, GetCustomLoadMethodBookmark reads the Bookmark process variable back.
    /// </summary>
    private void SetBunchingProcessVars(AppDB db, IDO.Protocol.LoadCollectionRequestData requestData)
    {
      db.SetProcessVariable("EnableBookmark",requestData.EnableBookmark.ToString());
      db.SetProcessVariable("Bookmark", requestData.Bookmark);
      db.SetProcessVariable("LoadType", requestData.LoadType.ToString());
      db.SetProcessVariable("RecordCap", requestData.RecordCap.ToString());
    }

    /// <summary>
    /// Returns the request's own bookmark for extension-class methods, the Bookmark process
    /// variable for stored-procedure custom loads, and an empty string for methods not flagged as
    /// custom loads.
    /// </summary>
    private string GetCustomLoadMethodBookmark(Metadata.Method methodDef, IDO.Protocol.LoadCollectionRequestData request, AppDB db)
    {
      if (methodDef.IsCustomLoad)
      {
        if (methodDef.IsExtensionClassMethod)
          return request.Bookmark;  
        else
          return db.GetProcessVariable("Bookmark");
      }
      else
        return String.Empty;
    }

    /// <summary>
    /// Builds an item whose values follow the order of propertyList. Unbound properties are filled
    /// from metadata, query columns are placed by property name, and when includeItemID is set, an
    /// item ID is put together from any row-ID and record-date columns.
    /// </summary>
    private IDO.Protocol.IDOItem GetItem(IDO.Protocol.PropertyList propertyList, object[] record, IList<string> queryProperties, bool includeItemID)
    {
      IDO.Protocol.IDOItem item = new IDO.Protocol.IDOItem();
      // The item ID is named after the primary base table; the parts added below are keyed by each
      // property's table alias.
      Metadata.Table baseTable = idoDef.Tables.PrimaryBaseTable;
      IDO.Protocol.UpdateItemID updateItemID = null;
      bool itemIDProperty = false;

      if (includeItemID)
        updateItemID = new IDO.Protocol.UpdateItemID(baseTable.Name);

      // Reserves one value slot for each requested property, so slots can be set by index below.
      item.PropertyValues.SetCapacity(propertyList.Count);
      // Since item ID properties are unbound, they're not in query properties.
      // Initialize the item ID properties first.
      for (int i = 0; i < propertyList.Count; i++)
      {
        Metadata.Property property = idoDef.Properties[propertyList[i]];
        if (property == null)
          MGException.Throw("Error processing IDO query results:  The {1} property is not valid for the {0} IDO.", cmdContext.VirtualIDO.Name, propertyList[i]);
        // Unbound properties get no query column. A non-ID unbound property gets its metadata
        // expression as its value; item-ID properties are only noted here and filled in after the
        // ID is complete.
        if (property.Implementation == Metadata.PropertyImpl.Unbound)
        {
          if (property.IsItemID)
            itemIDProperty = true;
          else
            item.PropertyValues[i].Value = property.Expression;
        }
      }

      // record is read by query-column position, while the item is written by requested-property
      // position.
      for (int i = 0; i < queryProperties.Count; i++)
      {

        string propertyName = queryProperties[i].ToString();
        Metadata.Property property = idoDef.Properties[propertyName];
        if (property == null)
          MGException.Throw("Error processing IDO query results:  The {1} property is not valid for the {0} IDO.", cmdContext.VirtualIDO.Name, propertyName);
        // Query columns that the caller did not ask for are not copied into the item, but they
        // still supply row-ID and record-date parts for the item ID below.
        int ix = propertyList.IndexOf(property.Name);
        if (ix >= 0) // not all query properties are back into the client
        {
          if (i >= record.Length)
            MGException.Throw("Error processing IDO query results:  {0}.{1} was not found in the result set.", cmdContext.VirtualIDO.Name, propertyName);
          item.PropertyValues[ix].SetValue(record[i]);
        }

        // Null columns are skipped; the casts expect row-ID columns to hold Guid values and
        // record-date columns to hold DateTime values.
        if (updateItemID != null && !MGType.IsNull(record[i]))
        {
          if (property.IsRowID)
            updateItemID.SetRowID(property.TableAlias, (Guid)record[i]);
          else if (property.IsRecordDate)
            updateItemID.SetRecordDate(property.TableAlias, (DateTime)record[i]);
        }
      }
      // set item id property, if requested
      if (updateItemID != null)
      {
        // ItemID is set whenever an ID was requested, even if no row-ID or record-date column
        // contributed a part.
        item.ItemID = updateItemID.ToString();
        if (itemIDProperty)
        {
          // Every requested property flagged as the item ID gets the same ID string.
          for (int i = 0; i < propertyList.Count; i++)
          {
            Metadata.Property property = idoDef.Properties[propertyList[i]];
            if (property.IsItemID)
              item.PropertyValues[i].Value = updateItemID.ToString();
          }
        }
      }

      return item;
    }


    /// <summary>
    /// Carries out one save sequence for one item, step by step. Base-table updates write the row,
    /// secondary rows and user-defined fields; Refresh steps reload the item; CustomSave steps call
    /// methods with the item's values. Returns the refreshed item, or null when no Refresh step ran
    /// or the refresh found no single row.
    /// </summary>
    private IDO.Protocol.IDOUpdateItem SaveRow(IDO.Protocol.IDOUpdateItem updateItem, AppDB db,
      CommandBuilder cmdBuilder, IDO.Protocol.SaveOperationSequence saveOperationSeq)
    {
      // rowID stays empty until a BaseTableUpdate step runs, so a Refresh or user-defined field
      // save before that step works without a row ID.
      System.Guid rowID = System.Guid.Empty;
      IDO.Protocol.IDOUpdateItem refreshUpdateItem = null;
      // Info messages from successful commands are gathered here and returned in the _ItemWarnings
      // property.
      StringBuilder saveInfoMessages = new StringBuilder();  // messages generates during save

      foreach (IDO.Protocol.SaveOperationStep step in saveOperationSeq.Steps)
      {
        if (step.Operation == IDO.Protocol.SaveOperation.BaseTableUpdate)
        {
          // The builder may return no primary command; secondary commands, the row ID and the
          // user-defined field save are still handled below.
          SaveCommand saveCmd = cmdBuilder.CreateCommand(updateItem);
          // note that executing a base table update may not occur
          if (saveCmd.PrimaryCommand != null)
          {
            ExecuteSaveCommand(updateItem.Action.ToString(), db, saveCmd.PrimaryCommand, saveInfoMessages);
          }
          rowID = saveCmd.RowID;

          // After an insert, re-acquire the primary keys by the rowID in case they
          // have been changed, when secondary commands or custom saves depend on them.
          if (updateItem.Action == IDO.Protocol.UpdateAction.Insert && RefreshRequiredAfterInsert(saveCmd, saveOperationSeq, step))
          {
            RefreshKeysByRowID(updateItem, rowID);
            // Secondary commands were built before the reload, so their key parameters are reset
            // from the refreshed keys.
            foreach (SqlCommand secondaryCmd in saveCmd.SecondaryCommands)
              SetKeyParametersFromUpdateItem(secondaryCmd, updateItem);
          }

          // Each secondary command must also affect exactly one row, just as the primary does, or
          // ExecuteSaveCommand throws.
          foreach (SqlCommand secondaryCmd in saveCmd.SecondaryCommands)
            ExecuteSaveCommand("BaseTableUpdate", db, secondaryCmd, saveInfoMessages);

          // If table is Update/Insert then a user defined field record should 
          // exist.  If not, create the record.
          if (updateItem.Action != IDO.Protocol.UpdateAction.Delete)
            SaveUserDefinedFields(updateItem, rowID);
        }
        else if (step.Operation == IDO.Protocol.SaveOperation.Refresh)
        {
          // refresh all properties and return as an update item that the requestor
          // can use to refresh the item. 
          refreshUpdateItem = RefreshUpdateItem(updateItem, rowID);
        }
        else if (step.Operation == IDO.Protocol.SaveOperation.CustomSave)
        {
          // Intrinsic methods run directly with values taken from the item; their result is
          // discarded and no failure code is checked.
          if (IntrinsicMethodInvoker.IsIntrinsicMethod(step.Method.Name))
          {
            using (IMethodInvoker invoker = new IntrinsicMethodInvoker(idoDef, step.Method.Name, this.ListOfIDOMethodParameter2InvokeParameterList(step.Method.Name, step.Method.Parameters, updateItem)))
            using (MethodResult result = invoker.Invoke())
            {
              // a save step's result is not used
            }
          }
          else
          {
            // build request object from custom save step
            IDO.Protocol.InvokeRequestData request = CreateCustomSaveInvokeRequest(step, updateItem);
            // Goes through this runner's Invoke, so pre and post invoke events fire for each
            // custom save.
            IDO.Protocol.InvokeResponseData response = Invoke(request);
            // The return value is parsed from the normalized string with 0 as the default
            // argument, and MethodResultCode.Failed decides whether it signals failure.
            int returnValue = GetInvokeReturnValue(response);
            if (MethodResultCode.Failed(returnValue))
            {
              string msg;
              // The failure message comes from the method's message parameter when one is
              // declared, otherwise from the standard custom-save failure message.
              if (step.Method.MessageParameterIndex != -1)
                msg = response.Parameters[step.Method.MessageParameterIndex].Value;
              else
                msg = this.GetAppMessage(IDOMessages.ErrCustomSaveMethodFailed, step.Method.Name);
              MGException.Throw(msg);
            }
            // Output parameters are written back into the item as modified properties, so later
            // steps in the same sequence see them.
            UpdateCustomSaveOutputProperties(updateItem, step, response);
          }
        }
      }

      // Add warning messages to the outgoing refresh update item
      if (refreshUpdateItem != null)
      {
        int warningPropertyIndex = refreshUpdateItem.Properties.IndexOf("_ItemWarnings");
        // Messages are reported only when the refreshed item includes a _ItemWarnings property;
        // otherwise they are dropped.
        if (warningPropertyIndex > -1)
        {
          // add info messages as _ItemWarnings property
          warningPropertyIndex = refreshUpdateItem.Properties.IndexOf("_ItemWarnings");
          // Trailing carriage returns and line feeds left by AppendLine are trimmed.
          refreshUpdateItem.Properties[warningPropertyIndex].Value = saveInfoMessages.ToString().TrimEnd(new char[] { '\r', '\n' }); // trim trailing cr/nl
        }
      }

      return refreshUpdateItem;
    }

    /// <summary>
    /// Decides whether keys must be reloaded after an insert. The answer is yes when there are
    /// secondary commands, or when a CustomSave step follows this step before any Refresh step. For
    /// example, with [BaseTableUpdate, CustomSave, Refresh] it is true; with [BaseTableUpdate,
    /// Refresh, CustomSave] it is false, since the Refresh is found first.
    /// </summary>
    private bool RefreshRequiredAfterInsert(SaveCommand saveCmd, IDO.Protocol.SaveOperationSequence saveOperationSeq, IDO.Protocol.SaveOperationStep step)
    {
      bool refreshRequired = false;
      if (saveCmd.AnySecondaryCommands)
      {
        refreshRequired = true;
      }
      else
      {
        bool findStep = true;
        foreach (IDO.Protocol.SaveOperationStep searchStep in saveOperationSeq.Steps)
        {
          // Steps are matched by reference, so only steps after this exact step object are
          // examined.
          if (findStep && System.Object.ReferenceEquals(searchStep, step))
            findStep = false;
          else if (!findStep)
          {
            if (searchStep.Operation == IDO.Protocol.SaveOperation.Refresh)
              break;
            else if (searchStep.Operation == IDO.Protocol.SaveOperation.CustomSave)
            {
              refreshRequired = true;
              break;
            }
          }
        }
      }
      return refreshRequired;
    }

    /// <summary>
    /// Copies the item's key property values (KeySequence above 0) into the command's parameters of
    /// the same SQL names, converting each to the property's CLR type. Keys the command has no
    /// parameter for are skipped.
    /// </summary>
    private void SetKeyParametersFromUpdateItem(SqlCommand cmd, IDO.Protocol.IDOUpdateItem updateItem)
    {
      foreach (IDO.Protocol.IDOUpdateProperty property in updateItem.Properties)
      {
        Metadata.Property idoProperty = idoDef.Properties[property.Name];
        if (idoProperty != null && idoProperty.KeySequence > 0)
        {
          // check the corresponding SqlParameter
          if (cmd.Parameters.Contains(idoProperty.SqlParameterName))
          {
            SqlParameter sqlParameter = cmd.Parameters[idoProperty.SqlParameterName];
            if (sqlParameter != null)
              sqlParameter.Value = property.GetValue(idoProperty.ClrType);
          }
        }
      }
    }

    /// <summary>
    /// Updates the item's primary key values after an insert using the row ID returned by the save
    /// command.
    /// </summary>
    private void RefreshKeysByRowID(IDO.Protocol.IDOUpdateItem updateItem, System.Guid rowID)
    {
      Metadata.Property[] keyProperties = idoDef.PrimaryKeyProperties;
      Metadata.Property primaryDataRowIDProperty = idoDef.GetPrimaryRowIDProperty();

      // When the row ID itself is the single primary key, the known row ID is written directly and
      // no query is needed.
      if (keyProperties.Length == 1 && Object.ReferenceEquals(primaryDataRowIDProperty, keyProperties[0]))
      {
        int index = updateItem.Properties.IndexOf(primaryDataRowIDProperty.Name);
        if (index != -1)
          updateItem.Properties[index].SetValue(rowID);
      }
      else
      {
        // -- Make a new property list with the keys we want to refresh --
        IDO.Protocol.IDOUpdateItem tmpItem = new IDO.Protocol.IDOUpdateItem();
        // Otherwise a temporary item listing just the key properties with null values is reloaded
        // by row ID, so only the keys are queried.
        foreach (Metadata.Property keyProperty in idoDef.PrimaryKeyProperties)
          tmpItem.Properties.Add(keyProperty.Name, IDO.Protocol.IDONull.Value);

        // The reload runs through RefreshUpdateItem, which returns an item only when exactly one
        // row matches.
        IDO.Protocol.IDOUpdateItem inserted = RefreshUpdateItem(tmpItem, rowID);
        // -- Update updateItem with all refreshed properties. --
        foreach (IDO.Protocol.IDOUpdateProperty refreshedProperty in inserted.Properties)
          updateItem.Properties[refreshedProperty.Name].Value = refreshedProperty.Value;
      }
    }

    /// <summary>
    /// Runs one save command and checks the number it returns as a scalar. 0, or any result that is
    /// not an int, throws a message chosen by action: optimistic-lock errors for Update and Delete,
    /// an insert failure for Insert, and a general base-table error for anything else, such as
    /// BaseTableUpdate. Above 1 throws a multiple-records error. Any other value lets the
    /// connection's info messages be collected.
    /// </summary>
    private void ExecuteSaveCommand(string action, AppDB db, SqlCommand cmd, StringBuilder saveInfoMessages)
    {
      int result = 0;
      object scalarResult = db.ExecuteScalar(cmd);
      if (scalarResult is int)
        result = (int)scalarResult;
      if (result == 0)
      {
        string msgId;
        if (action == IDO.Protocol.UpdateAction.Update.ToString())
          msgId = IDOMessages.ErrOptimistLockUpdate;
        else if (action == IDO.Protocol.UpdateAction.Delete.ToString())
          msgId = IDOMessages.ErrOptimistLockDelete;
        else if (action == IDO.Protocol.UpdateAction.Insert.ToString())
          msgId = IDOMessages.ErrInsertFailed;
        else
          msgId = IDOMessages.ErrBaseTableSaveFailed;
        MGException.Throw(this.GetAppMessage(msgId));
      }
      else if (result > 1)
      {
        string msgId = IDOMessages.ErrInvalidIDOSaveMultRecs;
        string msg = this.GetAppMessage(msgId, idoDef.Name);
        MGException.Throw(msg);
      }
      else
      {
        // Info messages are appended only after a successful command, one line each.
        if (!String.IsNullOrEmpty(db.InfoMessages))
          saveInfoMessages.AppendLine(db.InfoMessages);
      }
    }

    /// <summary>
    /// Looks up a message without arguments by passing null as the argument array.
    /// </summary>
    private string GetAppMessage(string messageID)
    {
      return this.GetAppMessage(messageID, null);
    }

    /// <summary>
    /// Opens its own database object just to get the message provider, separate from any database
    /// object the caller is using.
    /// </summary>
    private string GetAppMessage(string messageID, params object[] args)
    {
      string msg;
      using (AppDB localDb = IDORuntime.Context.CreateAppDB())
      {
        IMessageProvider mprov = localDb.GetMessageProvider();
        msg = mprov.GetMessage(messageID, args);
      }
      return msg;
    }

    /// <summary>
    /// Reads the return value from the invoke response as an int, passing 0 as the default argument
    /// of the parser.
    /// </summary>
    private int GetInvokeReturnValue(IDO.Protocol.InvokeResponseData response)
    {
      return Dorsatix.Core.Common.TextUtil.ParseNormalizedString(response.ReturnValue, 0);
    }

    /// <summary>
    /// Copies a custom save method's output parameters back into the item. A parameter is an output
    /// when it is by-reference and neither a message nor a literal; its definition Value names the
    /// property. The response parameter at the same index holds the value, since both lists are in
    /// definition order.
    /// </summary>
    private void UpdateCustomSaveOutputProperties(IDO.Protocol.IDOUpdateItem updateItem, IDO.Protocol.SaveOperationStep step, IDO.Protocol.InvokeResponseData response)
    {
      // loop through the output parameters and update the update item
      for (int i = 0; i < step.Method.Parameters.Count; i++)
      {
        IDO.Protocol.IDOMethodParameter definitionParameter = step.Method.Parameters[i];
        if (!definitionParameter.IsMessage && !definitionParameter.IsLiteral && definitionParameter.ByRef)
        {
          // We have an output parameter
          IDO.Protocol.IDOUpdateProperty updateProperty = updateItem.Properties[definitionParameter.Value];
          IDO.Protocol.InvokeParameter invokeParameter = response.Parameters[i];
          // A null output is stored as the IDO null value's string form.
          if (invokeParameter.IsNull)
            updateProperty.Value = IDO.Protocol.IDONull.Value.ToString();
          else
            updateProperty.Value = invokeParameter.Value;
          // Marking the property modified lets later steps, such as the user-defined field save,
          // treat it as a changed value.
          updateProperty.Modified = true;
        }
      }
    }

    /// <summary>
    /// Turns a save step's parameter definitions into invoke parameters in the same order. Literals
    /// pass their value, or the IDO null string when null; message parameters pass the IDO null
    /// string; any other parameter passes the item property it names.
    /// </summary>
    private IDO.Protocol.InvokeParameterList ListOfIDOMethodParameter2InvokeParameterList(string methodName, List<IDO.Protocol.IDOMethodParameter> methodParameters, IDO.Protocol.IDOUpdateItem updateItem)
    {
      IDO.Protocol.InvokeParameterList list = new IDO.Protocol.InvokeParameterList();
      
      foreach (IDO.Protocol.IDOMethodParameter parameter in methodParameters)
      {
        string parameterValue = IDO.Protocol.IDONull.Value.ToString();
        if (parameter.IsLiteral)
        {
           if (!parameter.IsNull)
             parameterValue = parameter.Value;
        }
        else if (parameter.IsMessage)
          parameterValue = IDO.Protocol.IDONull.Value.ToString();
        else
        {
          IDO.Protocol.IDOUpdateProperty updateProperty = updateItem.Properties[parameter.Value];
          // A missing property throws, with a different message when the name is not a property of
          // this IDO than when it was just left out of the update request.
          if (updateProperty == null)
          {
            if (idoDef.Properties[parameter.Value] == null)
              MGException.Throw("Invalid property name [{0}] in custom update method [{1}].", parameter.Value, methodName);
            else
              MGException.Throw("Property [{0}] in custom update method [{1}] was not included in update request.", parameter.Value, methodName);
          }
          parameterValue = updateProperty.Value;
        }
        // The by-reference flag is kept, so output parameters come back in the invoke response.
        list.Add(parameterValue, parameter.ByRef);
      }
      return list;
    }

    /// <summary>
    /// Builds an invoke request for a non-intrinsic custom save method on this IDO, after checking
    /// that the method exists in the metadata.
    /// </summary>
    private IDO.Protocol.InvokeRequestData CreateCustomSaveInvokeRequest(IDO.Protocol.SaveOperationStep step, IDO.Protocol.IDOUpdateItem updateItem)
    {
      // Create the request object              
      if (idoDef.Methods[step.Method.Name] == null)
        MGException.Throw("Method [{0}] in custom update does not exist.", step.Method.Name);

      IDO.Protocol.InvokeRequestData request = new IDO.Protocol.InvokeRequestData();
      request.IDOName = idoDef.Name;
      request.MethodName = step.Method.Name;

      request.Parameters = ListOfIDOMethodParameter2InvokeParameterList(step.Method.Name, step.Method.Parameters, updateItem);
      return request;
    }




    /// <summary>
    /// Resolves a method name to an invoker. Intrinsic methods come first and skip every metadata
    /// check; any other method must exist, and custom load methods can only be used as custom loads
    /// and ordinary methods only as ordinary calls. Parameters and metadata are then set on
    /// whichever invoker was made.
    /// </summary>
    private IMethodInvoker CreateMethodInvoker(AppDB db, string methodName, MethodType methodType, IDO.Protocol.InvokeParameterList parameters, IDO.Protocol.PayloadBase request)
    {

      Metadata.Method mdMethod = idoDef.Methods[methodName];
      IMethodInvoker mi = null;

      if (IntrinsicMethodInvoker.IsIntrinsicMethod(methodName))
        mi = new IntrinsicMethodInvoker(idoDef, methodName);
      else
      {
        mdMethod = idoDef.Methods[methodName];
        if (mdMethod == null)
          MGException.Throw("Method {0}.{1} not found.", idoDef.Name, methodName);
        if (methodType == MethodType.StdMethodCall && mdMethod.IsCustomLoad)
          MGException.Throw("Method {0}.{1} is a custom load method and my not be invoked directly.", idoDef.Name, methodName);
        if (methodType == MethodType.CustomLoadMethod && !mdMethod.IsCustomLoad)
          MGException.Throw("Method {0}.{1} may not be specified as a custom load method.", idoDef.Name, methodName);

        // Chooses between an extension-class method and a stored procedure, based on the method
        // definition.
        mi = CreateMethodInvoker(db, mdMethod, request);
      }
      // The caller's parameter list is handed over as is, so values the invoker writes are visible
      // to the caller through that list.
      mi.Parameters = parameters;
      mi.IdoDef = idoDef;
      return mi;
    }


    /// <summary>
    /// Extension-class methods run on the extension class instance owned by the method's OwnedBy
    /// name, with the request set as that manager's payload first. All other methods run as stored
    /// procedures using the given database object.
    /// </summary>
    private IMethodInvoker CreateMethodInvoker(AppDB db, Metadata.Method methodDef, IDO.Protocol.PayloadBase request)
    {
      IMethodInvoker mi = null;
      if (methodDef.IsExtensionClassMethod)
      {
        object extClassInstance = extClassManager.GetInstance(methodDef.OwnedBy);
        if (extClassInstance == null)
          MGException.Throw("Error invoking {0}.{1} method.  Extension class for {2} IDO not found.", cmdContext.VirtualIDO.Name, methodDef.Name, methodDef.OwnedBy);
        // The payload is set on the shared manager right before the invoker is made, so the
        // instance sees the current request when it runs.
        extClassManager.SetPayload(request);
        mi = new IDO.CustomMethod(extClassInstance, methodDef);
      }
      else
      {
        mi = new DataAccess.StoredProcMethod(db, methodDef.Name, methodDef.StoredProcedure, methodDef.IsCustomLoad, request);
      }
      return mi;
    }

    /// <summary>
    /// Reloads the saved row with the item's own property list and returns it as an update item.
    /// The row is found by row ID when one is known, otherwise by all primary key values. Returns
    /// null unless exactly one row comes back.
    /// </summary>
    private IDO.Protocol.IDOUpdateItem RefreshUpdateItem(IDO.Protocol.IDOUpdateItem updateItem, Guid rowID)
    {
      // perform a load collection request with partial result set for a single row
      IDO.Protocol.LoadCollectionRequestData lcRequest = new IDO.Protocol.LoadCollectionRequestData();
      Metadata.Property primaryDataRowIDProperty = idoDef.GetPrimaryRowIDProperty();
      IDO.Protocol.IDOUpdateItem savedUpdateItem = null;

      lcRequest.IDOName = idoDef.Name;
      lcRequest.PropertyList = updateItem.Properties.MakePropertyList();

      // A cap of 2 is enough to tell one matching row from several, and any count other than 1
      // gives a null result.
      lcRequest.RecordCap = 2;

      if (rowID != System.Guid.Empty)
      {
        // Use row pointer for refreshing - also covers service requests.
        lcRequest.Filter = String.Format("{0} = {1}", primaryDataRowIDProperty.Name, SqlLiteral.Format(rowID));
      }
      else
      {
        StringBuilder filterBldr = new StringBuilder();
        string sep = string.Empty;
        // The filter joins every primary key as "Key = literal", separated by " AND ". A key
        // missing from the item throws, because the row could not be found without it.
        foreach (Metadata.Property keyProperty in idoDef.PrimaryKeyProperties)
        {
          // find the key in the updateItem
          int propIndx = updateItem.Properties.IndexOf(keyProperty.Name);
          if (propIndx == -1)
            MGException.Throw("Error refreshing update item by keys.  Key property {0}.{1} was not found.", idoDef.Name, keyProperty.Name);

          object val = updateItem.Properties[propIndx].GetValue(keyProperty.ClrType);
          filterBldr.AppendFormat("{2}{0} = {1}", keyProperty.Name, SqlLiteral.Format(val), sep);
          sep = " AND ";
        }
        lcRequest.Filter = filterBldr.ToString();
      }

      // Goes through the full LoadCollection path, so load events and any post-query commands in
      // this request run for the refresh too.
      IDO.Protocol.LoadCollectionResponseData response = LoadCollection(lcRequest);
      if (response.Items.Count == 1)      // anything else is an internal error
      {
        // create a new update item (not to run the risk of putting messages inside the wrong
        // property, in case response included warns/errors from the load op).
        IDO.Protocol.IDOItem refreshedItem = response.Items[0];
	      savedUpdateItem = new IDO.Protocol.IDOUpdateItem();
	      savedUpdateItem.Action = updateItem.Action;
	      savedUpdateItem.ItemNumber = updateItem.ItemNumber;
        // The refreshed item takes the item ID from the reloaded row, which reflects current row
        // IDs and record dates, while the action and item number come from the sent item.
        savedUpdateItem.ItemID = refreshedItem.ItemID;
	      foreach (IDO.Protocol.IDOUpdateProperty savedProperty in updateItem.Properties)
	      {
		      // Only properties that the load returned are copied; properties are added
		      // unmodified.
		      int ix = response.PropertyList.IndexOf(savedProperty.Name);
		      if (ix > -1)
		      {
			      // Updating an unbound property keeps the value sent in the response item
			      Metadata.Property propDef = idoDef.Properties[savedProperty.Name];
			      string updateValue;
			      // Unbound properties have no stored value: an item-ID property takes the
			      // refreshed ID and any other keeps the value that was sent.
			      if (propDef.Implementation == Metadata.PropertyImpl.Unbound)
			      {
				      if (propDef.IsItemID)
					      updateValue = refreshedItem.ItemID;
				      else
					      updateValue = updateItem.Properties[savedProperty.Name].Value;
			      }
			      else
				      updateValue = response.Items[0].PropertyValues[ix].Value;
			      savedUpdateItem.Properties.Add(savedProperty.Name, updateValue, false);
		      }
	      }
      }      
      return savedUpdateItem;
    }


    /// <summary>
    /// Must run after idoDef is set, since the manager is built from the IDO's extension class list
    /// and bound to this context's virtual IDO.
    /// </summary>
    private void InitExtensionClass()
    {
      extClassManager = new ExtensionClassManager(idoDef.ExtensionClassInfos);
      extClassManager.Initialize(new IDO.ExtensionClassContext(cmdContext.VirtualIDO));
    }

    /// <summary>
    /// Runs the methods parsed from the request's post-query command once per loaded row, in
    /// sequence order. Each call gets parameters from the row and writes by-reference outputs back
    /// into it, so later methods for the same row see earlier outputs. A method returning a
    /// standard error stops the load with an exception.
    /// </summary>
    private void ExecutePostQueryCommands(IDO.Protocol.LoadCollectionRequestData requestData, IDO.Protocol.LoadCollectionResponseData responseData)
    {
      if (!String.IsNullOrEmpty(requestData.PostQueryCommand) && responseData.Items.Count > 0)
      {
        PostQueryMethodSequence pqSeq = PostQueryMethodSequence.Parse(requestData.PostQueryCommand);
        for (int row = 0; row < responseData.Items.Count; row++)
        {
          for (int meth = 0; meth < pqSeq.Methods.Count; meth++)
          {
            IDO.Protocol.InvokeRequestData invokeRequest = new IDO.Protocol.InvokeRequestData();
            IDO.Protocol.IDOMethod idoMethod = pqSeq.Methods[meth];
            invokeRequest.IDOName = this.CommandContext.VirtualIDO.Name;
            invokeRequest.MethodName = idoMethod.Name;
            SetInvokeParameters(invokeRequest, idoMethod, responseData, row);
            // Calls through the virtual IDO instead of this runner's Invoke, so whatever that
            // object adds around Invoke applies to each call.
            IDO.Protocol.InvokeResponseData invokeResponse = this.CommandContext.VirtualIDO.Invoke(invokeRequest);
            if (invokeResponse.IsReturnValueStdError())
            {
              string msg = string.Empty;
              // An empty message parameter falls back to a generic message naming the failed
              // method.
              if (idoMethod.MessageParameterIndex != -1)
              {
                msg = invokeResponse.Parameters[idoMethod.MessageParameterIndex].Value;
              }
              if (string.IsNullOrEmpty(msg))
                msg = string.Format("Post query method {0}.{1} failed.",this.CommandContext.VirtualIDO.Name, idoMethod.Name);
              
              MGException.Throw(msg);
            }
            GetInvokeByRefParameters(invokeResponse, idoMethod, responseData, row);
          }
        }
      }
    }

    /// <summary>
    /// Writes each by-reference, non-message, non-null parameter's returned value into the row's
    /// property named by the parameter definition.
    /// </summary>
    private void GetInvokeByRefParameters(IDO.Protocol.InvokeResponseData invokeResponse, IDO.Protocol.IDOMethod idoMethod, IDO.Protocol.LoadCollectionResponseData responseData, int row)
    {
      for (int i = 0; i < idoMethod.Parameters.Count; i++)
      {
        IDO.Protocol.IDOMethodParameter idoParam = idoMethod.Parameters[i];
        if (idoParam.ByRef && !idoParam.IsMessage && !idoParam.IsNull)
        {
          responseData[row, idoParam.Value].Value = invokeResponse.Parameters[i].Value;
        }
      }
    }

    /// <summary>
    /// Builds invoke parameters for one row. Null and message parameters pass the IDO null value,
    /// literals pass their value, and any other parameter passes the row's value of the property it
    /// names. A property absent from the response's property list throws.
    /// </summary>
    private void SetInvokeParameters(IDO.Protocol.InvokeRequestData invokeRequest, IDO.Protocol.IDOMethod idoMethod, IDO.Protocol.LoadCollectionResponseData responseData, int item)
    {
      for (int i = 0; i < idoMethod.Parameters.Count; i++)
      {
        IDO.Protocol.IDOMethodParameter idoParam = idoMethod.Parameters[i];
        if (idoParam.IsNull)
          invokeRequest.Parameters.Add(IDO.Protocol.IDONull.Value, idoParam.ByRef);
        else if (idoParam.IsLiteral)
          invokeRequest.Parameters.Add(idoParam.Value, idoParam.ByRef);
        else if (idoParam.IsMessage)
          invokeRequest.Parameters.Add(IDO.Protocol.IDONull.Value, idoParam.ByRef);
        else
        {
          // get the value from the response
          int ix = responseData.PropertyList.IndexOf(idoParam.Value);
          if (ix == -1)
            MGException.Throw("Error executing post query method {0}.{1}: parameter {2} not found.", this.CommandContext.VirtualIDO.Name, invokeRequest.MethodName, idoParam.Value);
          invokeRequest.Parameters.Add(responseData[item, ix].Value, idoParam.ByRef);
        }
      }
    }

    /// <summary>
    /// Writes modified user-defined-field values for a saved item through the UserDefinedFields
    /// IDO. The values are keyed by base table name and row ID, and an update turns into an insert
    /// when no record for the row is found.
    /// </summary>
    private void SaveUserDefinedFields(IDO.Protocol.IDOUpdateItem updateItem, System.Guid rowID)
    {
      // Create an internal IDO update operation data structure
      IDO.Protocol.IDOUpdatePropertyList udfPropertyList = this.BuildUDFUpdatePropertyList(updateItem);
      // If no user-defined field was modified, nothing is written.
      if (udfPropertyList.Count > 0)
      {
        IDO.Protocol.UpdateCollectionRequestData reqData = new IDO.Protocol.UpdateCollectionRequestData("UserDefinedFields");
        //generate the UDF update item
        IDO.Protocol.IDOUpdateItem savedUpdateItem = new IDO.Protocol.IDOUpdateItem();
        // A row ID is required because it is the key of the user-defined field record.
        if (rowID == System.Guid.Empty)   // shouldn't be able to get here
        {
          MGException.Throw("Unable to save User Defined Fields: row ID (RowPointer) property was not found ({0})", idoDef.Name);
        }

        savedUpdateItem.Action = updateItem.Action;
        savedUpdateItem.Properties.AddRange(udfPropertyList);
        savedUpdateItem.Properties.Add("TableName", idoDef.Tables.PrimaryBaseTable.Name, false);
        // TableName and RowId are added unmodified; they are marked modified below only for
        // inserts.
        savedUpdateItem.Properties.Add("RowId", rowID, false);

        savedUpdateItem.ItemNumber = updateItem.ItemNumber;
        savedUpdateItem.UseOptimisticLocking = updateItem.UseOptimisticLocking;

        if (savedUpdateItem.Action == IDO.Protocol.UpdateAction.Update)
        {
          // With optimistic locking, the record's item ID is rebuilt from the __udf parts of the
          // base item's ID, and an empty result means no record exists yet. Without locking, the
          // record is looked up by table name and row ID.
          if (savedUpdateItem.UseOptimisticLocking)
          {
            savedUpdateItem.ItemID = this.CreateUserDefinedFieldItemID(updateItem.ItemID);
            if (String.IsNullOrEmpty(savedUpdateItem.ItemID))
              savedUpdateItem.Action = IDO.Protocol.UpdateAction.Insert;
          }
          else
          {
            if (!this.UserDefinedFieldRecordExists(idoDef.Tables.PrimaryBaseTable.Name, rowID))
              savedUpdateItem.Action = IDO.Protocol.UpdateAction.Insert;
          }
        }

        if (savedUpdateItem.Action == IDO.Protocol.UpdateAction.Insert)
        {
          // For inserts, marking the two key properties modified makes the insert include them.
          savedUpdateItem.Properties["TableName"].Modified = true;
          savedUpdateItem.Properties["RowId"].Modified = true;
        }

        // No refresh is asked for, since the result is not returned to the caller.
        reqData.RefreshAfterUpdate = false;
        reqData.Items.Add(savedUpdateItem);

        using (IVirtualIDO idoRef = IDORuntime.Context.CreateVirtualIDO("UserDefinedFields"))
        {
          IVirtualIDOInternal idoInt = idoRef as IVirtualIDOInternal;
          // The cast assumes the virtual IDO implements IVirtualIDOInternal; null is passed as the
          // second argument.
          idoInt.SaveInsertedAndUpdatedItems(reqData, null);
        }
      }
    }

    /// <summary>
    /// Builds an item ID for the UserDefinedFields record from the __udf row ID and record date
    /// held in the base item's ID. Returns an empty string when either part is missing.
    /// </summary>
    private string CreateUserDefinedFieldItemID(string fromItemID)
    {
      IDO.Protocol.UpdateItemID baseUpdateItemID = IDO.Protocol.UpdateItemID.Parse(fromItemID);
      IDO.Protocol.UpdateItemID udfUpdateItemID = null;
      System.Guid rowID = baseUpdateItemID.GetRowID("__udf");
      if (rowID != Guid.Empty)
      {
        System.DateTime recordDate = baseUpdateItemID.GetRecordDate("__udf");
        if (recordDate != DateTime.MinValue)
        {
          Metadata.MetaDataCache cache = IDORuntime.GetMetadataCache();
          // This local idoDef is the UserDefinedFields definition from the metadata cache, not the
          // field of the same name.
          Metadata.IIDOMetadata idoDef = cache.IDODefinitions.GetIDODefinition("UserDefinedFields", IDORuntime.Context.UserName);
          udfUpdateItemID = new IDO.Protocol.UpdateItemID(idoDef.Tables.PrimaryBaseTable.Name, idoDef.Tables.PrimaryBaseTable.Alias, rowID, recordDate);
        }
      }

      if (udfUpdateItemID != null)
        return udfUpdateItemID.ToString();
      return String.Empty;
    }

    /// <summary>
    /// Checks whether a user-defined field record exists for the table and row by loading it
    /// through the UserDefinedFields IDO. Exactly one returned item counts as existing.
    /// </summary>
    private bool UserDefinedFieldRecordExists(string primaryBaseTable, Guid rowID)
    {
      bool recordExists = false;
      using (IVirtualIDO idoRef = IDORuntime.Context.CreateVirtualIDO("UserDefinedFields"))
      {
        string filter = String.Format("TableName = {0} AND RowId = {1}", SqlLiteral.Format(primaryBaseTable), SqlLiteral.Format(rowID));
        IDO.Protocol.LoadCollectionRequestData request = new IDO.Protocol.LoadCollectionRequestData("UserDefinedFields","TableName",filter,"",1);
        IDO.Protocol.LoadCollectionResponseData response = idoRef.LoadCollection(request);
        recordExists = (response.Items.Count == 1);
      }
      return recordExists;
    }

    /// <summary>
    /// Collects modified properties flagged as user-defined fields, keyed by their column name
    /// rather than their property name, as the UserDefinedFields IDO expects.
    /// </summary>
    private IDO.Protocol.IDOUpdatePropertyList BuildUDFUpdatePropertyList(IDO.Protocol.IDOUpdateItem updateItem)
    {
      IDO.Protocol.IDOUpdatePropertyList udfPropertyList = new IDO.Protocol.IDOUpdatePropertyList();
      foreach (IDO.Protocol.IDOUpdateProperty updateProperty in updateItem.Properties)
      {
        if (updateProperty.Modified)
        {
          Metadata.Property udfProperty = idoDef.Properties[updateProperty.Name];
          if (udfProperty != null && udfProperty.IsUDF)
            udfPropertyList.Add(udfProperty.ColumnName, updateProperty.Value);
        }
      }
      return udfPropertyList;
    }

    /// <summary>
    /// Both items are cast to the transient-attribute interface without a check, so both types must
    /// implement it. Each source key is then added to the target.
    /// </summary>
    private void CopyTransientAttributes(IDO.Protocol.IDOUpdateItem updateItem, IDO.Protocol.IDOUpdateItem refreshItem)
    {
      IDO.Protocol.ISupportsTransientAttributes sourceAtts = updateItem as IDO.Protocol.ISupportsTransientAttributes;
      IDO.Protocol.ISupportsTransientAttributes targetAtts = refreshItem as IDO.Protocol.ISupportsTransientAttributes;
      foreach (string key in sourceAtts.TransientAttributes.Keys)
        targetAtts.TransientAttributes.Add(key, sourceAtts.TransientAttributes[key]);
    }

    /// <summary>
    /// Fills the bookmark's FirstRow or LastRow, as chosen by first, with the values at the mapped
    /// query-column positions converted to internal form. For example, with indices [1, 0] the
    /// bookmark row gets record[1] and then record[0].
    /// </summary>
    private void SetBookmark(Bookmark bookmark, bool first, object[] record, IList<int> indices)
    {
      string[] row = first ? bookmark.FirstRow : bookmark.LastRow;
      for (int i = 0; i < indices.Count; i++)
      {
        row[i] = MGType.ToInternal(record[indices[i]]);
      }
    }

    /// <summary>
    /// Maps each bookmark property name to its position in the query properties, keeping bookmark
    /// order. For example, names [B, A] against query properties [A, B, C] give [1, 0]; a name not
    /// found gives -1.
    /// </summary>
    private List<int> CreateBookmarkPropertyIndices(Bookmark bookmark, IList<string> queryProperties)
    {
      List<int> indices = new List<int>();
      for (int i = 0; i < bookmark.PropertyNames.Length; i++)
        indices.Add(queryProperties.IndexOf(bookmark.PropertyNames[i]));
      return indices;
    }
    #endregion
  }
  #endregion
}

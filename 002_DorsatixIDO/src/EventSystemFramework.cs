/*
 * Exposes the data of one IDO call to the event system as a framework context, so event handlers
 * can read and change it. Each context wraps the IVirtualIDO together with one payload: an
 * update-collection request, a load-collection request with an optional response, a single update
 * item within an update, or an invoke's method and parameters. Getters read from the wrapped
 * objects, and setters write straight back into them. Code that later uses the same request,
 * response or parameters therefore sees the handlers' changes. The item-save context may issue its
 * own LoadCollection through EventIDO to find a row pointer.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dorsatix.Core.Common;
using Dorsatix.Core.DataAccess;
using Dorsatix.EventSystem;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO
{
  /// <summary>
  /// Framework context for an update-collection call. It reports which context members apply to
  /// this kind of call.
  /// </summary>
  internal class EventSystemUpdateCollectionContext : EventSystemFrameworkContext
  {
    UpdateCollectionRequestData requestData;

    internal EventSystemUpdateCollectionContext(IVirtualIDO ido, UpdateCollectionRequestData requestData)
      : base(ido)
    {
      this.requestData = requestData;
    }

    /// <summary>
    /// The CustomInsert, CustomUpdate and CustomDelete properties pass through to the request. A
    /// value set by a handler replaces the request's own value.
    /// </summary>
    public override string CustomInsert
    {
      get { return this.requestData.CustomInsert; }
      set { this.requestData.CustomInsert = value; }
    }

    public override string CustomUpdate
    {
      get { return this.requestData.CustomUpdate; }
      set { this.requestData.CustomUpdate = value; }
    }

    public override string CustomDelete
    {
      get { return this.requestData.CustomDelete; }
      set { this.requestData.CustomDelete = value; }
    }

    /// <summary>
    /// UpdateCollection doesn't support VariableName
    /// </summary>
    public override bool VariableNameIsApplicable
    {
      get
      {
        return false;
      }
    }

    public override bool VariableValueIsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool RecordCapIsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool PropertyValue_row_IsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool RowsIsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool PropertyValueIsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool PropertyModifiedIsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool MethodNameIsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool MethodParmsIsApplicable
    {
      get
      {
        return true;
      }
    }

    public override bool MethodParmIsApplicable
    {
      get
      {
        return true;
      }
    }
  }

  /// <summary>
  /// Framework context for a load-collection call. The response is present only when the
  /// three-argument constructor is used.
  /// </summary>
  internal class EventSystemLoadCollectionContext : EventSystemFrameworkContext
  {
    private LoadCollectionRequestData requestData;
    private LoadCollectionResponseData responseData;

    internal EventSystemLoadCollectionContext(IVirtualIDO ido, LoadCollectionRequestData requestData)
      : base(ido)
    {
      this.requestData = requestData;
    }

    internal EventSystemLoadCollectionContext(IVirtualIDO ido, LoadCollectionRequestData requestData, LoadCollectionResponseData responseData)
      : this(ido, requestData)
    {
      this.responseData = responseData;
    }

    public override string FilterString
    {
      get { return this.requestData.Filter; }
    }

    public override string LoadFlags
    {
      get
      {
        // The load type always comes first, and Distinct and a non-default ReadMode are added
        // after it with commas. For example, a load type X with Distinct set and ReadMode
        // Uncommitted gives "X,Distinct,Uncommitted".
        StringBuilder sb = new StringBuilder(this.requestData.LoadType.ToString()); // Load type is required.
        if (this.requestData.Distinct)
          sb.Append(",Distinct");

        if (this.requestData.ReadMode != Protocol.ReadMode.Default)
          sb.AppendFormat(",{0}", this.requestData.ReadMode.ToString());

        return sb.ToString();
      }
    }

    public override string PostQueryActions
    {
      get
      {
        return this.requestData.PostQueryCommand;
      }
    }

    public override string PropertyNames
    {
      get { return this.requestData.PropertyList.ToString(); }
    }

    public override int RecordCap
    {
      get { return this.requestData.RecordCap; }
    }

    /// <summary>
    /// Row numbers are one-based and converted before indexing the response. Without a response,
    /// the IDONull text is returned instead of a value.
    /// </summary>
    public override string PropertyValue(int rowNumber, string propertyName)
    {
      string value = IDONull.Value.ToString();

      if (this.responseData != null)
        value = responseData[MiscUtility.OneBasedToZeroBasedIndex(rowNumber), propertyName].Value;

      return value;
    }

    /// <summary>
    /// Returns null when no response is attached.
    /// </summary>
    public override byte[] PropertyValueAsBlob(int rowNumber, string propertyName)
    {
      byte[] value = null;
      if (this.responseData != null)
        value = responseData[MiscUtility.OneBasedToZeroBasedIndex(rowNumber), propertyName].GetValue<byte[]>();

      return value;
    }

    /// <summary>
    /// With no response attached, the set is silently ignored. The same holds for the blob overload
    /// below.
    /// </summary>
    public override void SetPropertyValue(int rowNumber, string propertyName, string propertyValue)
    {
      if (this.responseData != null)
        responseData[MiscUtility.OneBasedToZeroBasedIndex(rowNumber), propertyName].Value = propertyValue;
    }

    public override void SetPropertyValue(int rowNumber, string propertyName, byte[] propertyValue)
    {
      if (this.responseData != null)
        responseData[MiscUtility.OneBasedToZeroBasedIndex(rowNumber), propertyName].SetValue(propertyValue);
    }

    /// <summary>
    /// Counts the response items, so the result is 0 before a response exists.
    /// </summary>
    public override int Rows
    {
      get
      {
        if (this.responseData != null)
          return this.responseData.Items.Count;

        return 0;
      }
    }
  }

  /// <summary>
  /// Framework context for saving one update item within an update-collection call. Property reads
  /// and writes go to that item rather than to the whole request.
  /// </summary>
  internal class EventSystemItemSaveContext : EventSystemUpdateCollectionContext
  {
    private IDOUpdateItem updateItem;

    internal EventSystemItemSaveContext(IVirtualIDO ido, UpdateCollectionRequestData requestData, IDOUpdateItem updateItem)
      : base(ido, requestData)
    {
      this.updateItem = updateItem;
    }

    public override string PropertyNames
    {
      get
      {
        // Joins the item's property names with ", ", so properties A, B and C give "A, B, C".
        StringBuilder sb = new StringBuilder();
        foreach (IDOUpdateProperty p in this.updateItem.Properties)
        {
          if (sb.Length > 0)
            sb.AppendFormat(", {0}", p.Name);
          else
            sb.Append(p.Name);
        }
        return sb.ToString();
      }
    }

    /// <summary>
    /// Looks up a property on the update item. When it is missing, it builds a message from the
    /// application database's message provider and passes it to MGException.Throw. The message
    /// names the property, the item's action and the IDO.
    /// </summary>
    private IDOUpdateProperty GetProperty(string propertyName)
    {
      IDOUpdateProperty property = this.updateItem.Properties[propertyName];
      if (property == null)
        using (AppDB db = IDORuntime.Context.CreateAppDB())
        {
          MGException.Throw(
            db.GetMessageProvider().GetMessage(
              "E=NoExistIs2",
              "@ido.Property",
              "@UpdateCollection.ActionType",
              string.Format("@:UpdateCollection.ActionType:{0}", this.updateItem.Action.ToString()),
              "@IDOCollection.CollectionName",
              this.IDO,
              "@ido.Properties.PropertyName",
              propertyName));
        }

      return property;
    }

    public override string PropertyValue(string propertyName)
    {
      IDOUpdateProperty uproperty = this.GetProperty(propertyName);
      // An empty value is returned as is. Otherwise, when metadata gives the property a DateTime
      // CLR type, the value is parsed from its internal text and written back out, so the text is
      // returned in the normalized internal form.
      if ((uproperty.Value != string.Empty) && EventIDO.IDOMetadata.Properties[propertyName].ClrType == typeof(System.DateTime))
        return MGType.ToInternal(MGType.FromInternal<DateTime>(uproperty.Value));
      else
        return uproperty.Value;
    }

    public override byte[] PropertyValueAsBlob(string propertyName)
    {
      IDOUpdateProperty uproperty = this.GetProperty(propertyName);
      return uproperty.GetValue<byte[]>();
    }

    /// <summary>
    /// Method that attempts to return the RowPointer for the instance represented by the UpdateItem tied to
    /// the current event system frame.
    /// 
    /// This method will first check if the frame's UpdateItem contains a value for RowPointer. If it does,
    /// that value will be returned.
    /// 
    /// If no value for RowPointer is set for the update item but the update item has an ItemID, the RowPointer
    /// is taken from the ItemID (an empty GUID results in null).
    /// 
    /// Otherwise, if the update item does not use optimistic locking, this method will attempt to load the RowPointer
    /// from the database by applying a filter created from the key properties and values present in the current
    /// UpdateItem. This action will result in a call to LoadCollection.
    /// 
    /// If the above steps don't make it possible to return a RowPointer, null will be returned.
    /// </summary>
    public override Guid? GetRowPointer()
    {
      // The row pointer is read from whichever property the IDO metadata names as its primary row
      // ID.
      Metadata.Property primaryRowIdProperty = EventIDO.IDOMetadata.GetPrimaryRowIDProperty();

      Guid? rowPointer = null;

      IDOUpdateProperty property = this.updateItem.Properties[primaryRowIdProperty.Name];
      if (property != null)
        rowPointer = property.GetNullableValue<Guid>();
      else //the property wasn't explicitly defined and not part of the UpdateItem; if possible derive a RowPointer from UpdateItem ItemID value or perform a LoadCollection to determine the RowPointer
      {
        if (!string.IsNullOrEmpty(this.updateItem.ItemID))
        {
          UpdateItemID itemID = UpdateItemID.Parse(this.updateItem.ItemID);
          rowPointer = itemID.GetRowID(primaryRowIdProperty.TableAlias); //empty GUID used to represent no value (null)
          if ((rowPointer != null) && (rowPointer.Value == Guid.Empty))
            rowPointer = null;
        }
        else if (!this.updateItem.UseOptimisticLocking)
        {
          // The lookup loads only the row ID property and caps the result at one record. That
          // makes PropertyValues[0] of the first item the row pointer.
          LoadCollectionRequestData loadRequest = new LoadCollectionRequestData();
          loadRequest.IDOName = this.IDO;
          loadRequest.PropertyList = new PropertyList(primaryRowIdProperty.Name);
          loadRequest.RecordCap = 1;

          StringBuilder filter = new StringBuilder();
          string separator = "";

          // Each primary key must appear on the update item, or an error is raised. The filter
          // joins one equality per key with AND. For keys A and B it reads "A = <literal of A> AND
          // B = <literal of B>".
          foreach (Metadata.Property keyProperty in EventIDO.IDOMetadata.PrimaryKeyProperties)
          {
            int updatePropertyIndex = this.updateItem.Properties.IndexOf(keyProperty.Name);
            if (updatePropertyIndex == -1)
              MGException.Throw("Error retrieving RowPointer by keys.  Key property {0}.{1} was not found.", this.IDO, keyProperty.Name);

            // The value is converted to the key's CLR type before SqlLiteral formats it, so the
            // literal matches the column type.
            object value = this.updateItem.Properties[updatePropertyIndex].GetValue(keyProperty.ClrType);
            filter.AppendFormat("{2}{0} = {1}", keyProperty.Name, SqlLiteral.Format(value), separator);
            separator = " AND ";
          }

          loadRequest.Filter = filter.ToString();
          // The lookup request is marked to suppress framework events before it is sent.
          loadRequest.SuppressFrameworkEvents();
          LoadCollectionResponseData loadResponse = EventIDO.LoadCollection(loadRequest);

          // If no row matches the keys, rowPointer stays null.
          if (loadResponse.Items.Count > 0)
            rowPointer = loadResponse.Items[0].PropertyValues[0].GetNullableValue<Guid>();
        }
      }

      return rowPointer;
    }

    public override void SetPropertyValue(string propertyName, string propertyValue)
    {
      // Sets on an item whose action is Remove are ignored without error. The same holds for the
      // blob overload below.
      if (this.updateItem.Action != UpdateAction.Remove)
      {
        IDOUpdateProperty uproperty = this.GetProperty(propertyName);
        uproperty.Value = propertyValue;
        // Marking the property modified makes PropertyModified report true for it afterwards.
        uproperty.Modified = true;
      }
    }

    public override void SetPropertyValue(string propertyName, byte[] propertyValue)
    {
      if (this.updateItem.Action != UpdateAction.Remove)
      {
        IDOUpdateProperty uproperty = this.GetProperty(propertyName);
        uproperty.SetValue(propertyValue);
        uproperty.Modified = true;
      }
    }

    public override bool PropertyModified(string propertyName)
    {
      IDOUpdateProperty uproperty = this.GetProperty(propertyName);
      return uproperty.Modified;
    }
  }

  /// <summary>
  /// Framework context for an invoke call, exposing the method name and its parameters.
  /// </summary>
  internal class EventSystemInvokeContext : EventSystemFrameworkContext
  {
    private InvokeDataBase invokeData;

    internal EventSystemInvokeContext(IVirtualIDO ido, InvokeDataBase invokeData)
      : base(ido)
    {
      this.invokeData = invokeData;
    }

    public override string MethodName
    {
      get { return this.invokeData.MethodName; }
    }

    public override int MethodParms
    {
      get { return this.invokeData.Parameters.Count; }
    }

    /// <summary>
    /// Positions are one-based, so position 1 reads Parameters[0]. A position past Count returns
    /// the IDONull text.
    /// </summary>
    public override string MethodParm(int parmPosition)
    {
      string value = IDONull.Value.ToString();
      if (parmPosition <= this.invokeData.Parameters.Count)
        value = invokeData.Parameters[parmPosition - 1].Value;

      return value;
    }

    /// <summary>
    /// Positions are one-based. A position past Count is ignored.
    /// </summary>
    public override void SetMethodParm(int parmPosition, string internalValue)
    {
      if (parmPosition <= this.invokeData.Parameters.Count)
        this.invokeData.Parameters[parmPosition - 1].Value = internalValue;
    }
  }
}

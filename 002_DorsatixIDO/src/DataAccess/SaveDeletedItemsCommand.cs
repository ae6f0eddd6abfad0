/*
 * Saves the deletions in each top-level item's nested collections and then runs the remaining
 * nested updates through CommandRunner.UpdateCollection. A failure in a nested save is rethrown as
 * an UpdateCollectionException whose ErrorItem is a dotted path from the top item down to the
 * failing item.
 */
using System;
using Dorsatix.IDO.Protocol;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.DataAccess
{
	internal class UpdateCollectionException:Dorsatix.Core.Common.MGException
	{
		string errorItem = string.Empty;
		
		public UpdateCollectionException() : base()
		{}
		/// <summary>
		/// SQL Server exceptions get a translated message; any other exception uses the messages
		/// extracted from it.
		/// </summary>
		public UpdateCollectionException(int itemNumber, Exception ex) : 
		base(ex is System.Data.SqlClient.SqlException ? DbInterface.TranslateSqlExceptionStatic(ex as System.Data.SqlClient.SqlException) : ExtractMessages(ex))
		{
			errorItem = MGType.ToInternal(itemNumber);
		}
		public UpdateCollectionException(int itemNumber, string collectionID, UpdateCollectionException childUpdateEx) : base(ExtractMessages(childUpdateEx))
		{
			// The path is this item's number, the trimmed collection name, and the child's own
			// path, so nesting builds it one level at a time.
			errorItem = string.Format("{0}.{1}.{2}", MGType.ToInternal(itemNumber), TrimPrefix(collectionID), childUpdateEx.ErrorItem);
		}
		private string TrimPrefix(string idoName)
		{
			// Keeps only the second dot-separated part: "Sales.Orders" gives "Orders", "A.B.C"
			// gives "B", and "Orders" is returned unchanged.
			string[] prefixParts = idoName.Split('.');
			if (prefixParts.Length > 1)
				return prefixParts[1];
			else
				return idoName;
		}
		public string ErrorItem
		{
			get { return errorItem;}
		}
	}
	internal class SaveDeletedItemsCommand:UpdateCollectionCommand
	{
		public SaveDeletedItemsCommand(CommandRunner cmdRunner) : base(cmdRunner)
		{
		}
		public override bool Execute()
		{
			// Traverse top level IDOs
			foreach (IDOUpdateItem top in ((UpdateCollectionRequestData)RequestData).Items)
			{
				foreach (UpdateCollectionRequestData nested in top.NestedUpdates)
				{
					using (IVirtualIDO vIDO = IDORuntime.Context.CreateVirtualIDO(nested.IDOName))
					{
						IVirtualIDOInternal viInt = vIDO as IVirtualIDOInternal;
						try
						{
							viInt.SaveDeletedItems(nested);
						}
						catch (UpdateCollectionException updEx)
						{
							// The IDO name is used in the error path when the nested collection
							// has no ID.
							string errItem = nested.CollectionID;
							if (string.IsNullOrEmpty(errItem))
								errItem = nested.IDOName;
							throw new UpdateCollectionException(top.ItemNumber, errItem, updEx);
						}
					}
				}
			}
			// Runs only after every nested deletion succeeded, and touches only nested
			// collections.
			responseData = CommandRunner.UpdateCollection(RequestData, UpdateAction.UpdateNestedCollectionOnly);
			return true;
		}
	}
}

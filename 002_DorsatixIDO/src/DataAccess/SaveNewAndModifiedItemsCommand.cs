using System;
using Dorsatix.IDO;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO.DataAccess
{
    /// <summary>
    /// Saves inserted and updated items, then each nested child collection of every item that is
    /// not a deletion.
    /// </summary>
    class SaveNewAndModifiedItemsCommand : UpdateCollectionCommand
    {
	    public SaveNewAndModifiedItemsCommand(CommandRunner cmdRunner) : base(cmdRunner) {}
	
	    public override bool Execute()
	    {
            // Item numbers must exist before the save, since the parent response item for each
            // nested save is found by item number.
            RequestData.Items.GenerateMissingItemNumbers();

            // The Invalid action is passed alongside the request data here, while deletions are
            // handled by SaveDeletedItemsCommand.
            responseData = CommandRunner.UpdateCollection(RequestData, Dorsatix.IDO.Protocol.UpdateAction.Invalid);

            foreach (Protocol.IDOUpdateItem item in RequestData.Items)
            {
                if (item.Action != Dorsatix.IDO.Protocol.UpdateAction.Deleted)
                {
                    foreach (Dorsatix.IDO.Protocol.UpdateCollectionRequestData nestedRequest in item.NestedUpdates)
                    {
                        using (IVirtualIDO virtIDO = IDORuntime.Context.CreateVirtualIDO(nestedRequest.IDOName))
                        {
                            IVirtualIDOInternal idoInt = virtIDO as IVirtualIDOInternal;

                            // Matches the parent's response item so the child results can be
                            // attached to it.
                            Protocol.IDOUpdateItem responseItem = responseData.Items.FindByItemNumber(item.ItemNumber);
                            try
                            {
                                Dorsatix.IDO.Protocol.UpdateCollectionResponseData nestedResponse = idoInt.SaveInsertedAndUpdatedItems(nestedRequest, responseItem);

                                // To maintain the csn, link the PrimaryBase table item csn back to the parent
                                responseItem.AddNestedUpdate(nestedResponse);
                            }

                                    // IDO's should only throw an UpdateCollectionException.  All other exceptions are a failure.
                            catch (UpdateCollectionException within)
                            {
                                // If this bubbles up to the parent, then this will become its outer exception and need
                                // a collection id.  Assure that the nested IDO has one.
                                string idoCollectionID = nestedRequest.CollectionID;

                                // An empty collection id would leave the wrapping exception
                                // without a way to name the failing collection, so the IDO name
                                // stands in.
                                if (string.IsNullOrEmpty(idoCollectionID))
                                {
                                    idoCollectionID = nestedRequest.IDOName;
                                }

                                // Wraps the nested failure with the parent item number; other
                                // exception types pass through unwrapped.
                                throw new UpdateCollectionException(item.ItemNumber, idoCollectionID, within);
                            }                            
                        }
                    }
                }
            }
		
		    return true;
        }
    }
}

/*
 * Runs one update-collection request, held in RequestData, and keeps the result for ResponseData.
 * When the request carries nested update requests, Execute creates two child commands that share
 * this CommandRunner and request. Deleted items are saved first, then new and modified items, and
 * the second response is merged into the deletion response. Otherwise the whole request goes
 * through a single CommandRunner.UpdateCollection call.
 */
using Dorsatix.IDO;

namespace Dorsatix.IDO.DataAccess
{
    class UpdateCollectionCommand : IDOCommand
    {
        protected Protocol.UpdateCollectionResponseData responseData;
        private Protocol.UpdateCollectionRequestData requestData;

        public UpdateCollectionCommand(CommandRunner cmdRunner) : base(cmdRunner) {}

        public Protocol.UpdateCollectionRequestData RequestData
        {
            get { return this.requestData; }
            set { this.requestData = value; }
        }

        public Protocol.UpdateCollectionResponseData ResponseData 
        {
            get { return this.responseData; }

        }

	    public override bool Execute()
	    {
            // RequestData must be set before Execute; a null request throws here.
            if (requestData.ContainsNestedUpdateRequests())
            {
                responseData = SaveDeletedItems();
                responseData.Merge(SaveNewAndModifiedItems());
            }
            else
            {
                responseData = CommandRunner.UpdateCollection(requestData);
            }
    
		    return true;
        }

        private Protocol.UpdateCollectionResponseData SaveNewAndModifiedItems()
        {
            SaveNewAndModifiedItemsCommand cmd = new SaveNewAndModifiedItemsCommand(CommandRunner);
            cmd.RequestData = requestData;
            cmd.Execute();

            return cmd.ResponseData;
        }

        private Protocol.UpdateCollectionResponseData SaveDeletedItems()
        {
            SaveDeletedItemsCommand cmd = new SaveDeletedItemsCommand(CommandRunner);
            cmd.RequestData = requestData;
            cmd.Execute();

            return cmd.ResponseData;
        }
    }
}

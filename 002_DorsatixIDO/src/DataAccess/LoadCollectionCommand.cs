/*
 * Wraps one collection load as an IDOCommand. The caller sets RequestData, and
 * ParentPropertyAccessor when loading under a parent, then calls Execute. Execute passes both to
 * the CommandRunner's LoadCollection and keeps the result for ResponseData.
 */
using Dorsatix.IDO.Protocol;
using System.Data.SqlClient;

namespace Dorsatix.IDO.DataAccess
{
    /// <summary>
    /// Represents an IDO LoadCollection request.
    /// </summary>
    internal class LoadCollectionCommand : IDOCommand
    {
        private LoadCollectionResponseData responseData = null;
        private LoadCollectionRequestData requestData = null;
        private IIDOItemPropertyAccessor parentPropertyAccessor = null;

        public LoadCollectionCommand(CommandRunner cmdRunner)
            : base(cmdRunner)
        {
        }

        public LoadCollectionRequestData RequestData
        {
            get
            {
                return this.requestData;
            }
            set
            {
                this.requestData = value;
            }
        }

        public IIDOItemPropertyAccessor ParentPropertyAccessor
        {
            get
            {
                return this.parentPropertyAccessor;
            }

            set
            {
                this.parentPropertyAccessor = value;
            }
        }

        /// <summary>
        /// Stays null until Execute has run; each Execute replaces it.
        /// </summary>
        public LoadCollectionResponseData ResponseData
        {
            get
            {
                return this.responseData;
            }
        }

        public override bool Execute()
        {
            this.responseData = this.CommandRunner.LoadCollection(requestData, parentPropertyAccessor);
            // Reports success whenever LoadCollection returns without throwing; failures surface
            // as exceptions, not as false.
            return true;
        }
    }
}

/*
 * Serializable value carrying a request's payload, its error message and the item an update error
 * applies to.
 */
using System;

namespace Dorsatix.IDO
{
    [Serializable]
    public struct IDORequestResult
    {
        public static IDORequestResult Empty
        {
            get
            {
                return IDORequestResult.emptyResult;
            }
        }

        /// <summary>
        /// Built with the two-argument constructor, so Payload and ErrorMessage are null and
        /// UpdateErrorItem is String.Empty.
        /// </summary>
        static IDORequestResult emptyResult = new IDORequestResult(null, null);

        public string Payload;
        public string ErrorMessage;
        public string UpdateErrorItem;

        public IDORequestResult(string payload, string errorMessage)
            : this(payload, errorMessage, String.Empty)
        {
        }

        public IDORequestResult(string payload, string errorMessage, string updateErrorItem)
        {
            this.Payload = payload;
            this.ErrorMessage = errorMessage;
            this.UpdateErrorItem = updateErrorItem;
        }

        /// <summary>
        /// Ignores UpdateErrorItem. default(IDORequestResult) also counts as empty, since both
        /// checked fields are null there.
        /// </summary>
        public bool IsEmpty()
        {
            return ((this.Payload == null) && (this.ErrorMessage == null));
        }
    }
}

/*
 * Serializable value telling whether a suspend handler exists and which initiators it applies to.
 */
using System;

namespace Dorsatix.IDO
{
    [Serializable]
    public struct IDOSuspendInfo
    {
        public bool HasSuspendHandler;
        public string[] AppliesToInitiators;
        public IDOSuspendInfo(bool hasSuspendHandler, string[] appliesToInitiators)
        {
            this.HasSuspendHandler = hasSuspendHandler;
            this.AppliesToInitiators = appliesToInitiators;
        }

        /// <summary>
        /// None has no handler and a null initiator list, so code reading AppliesToInitiators from
        /// None gets null.
        /// </summary>
        static IDOSuspendInfo emptyEventInfo = new IDOSuspendInfo(false, null);
        public static IDOSuspendInfo None
        {
            get
            {
                return IDOSuspendInfo.emptyEventInfo; 
            }
        }
        
    }
}

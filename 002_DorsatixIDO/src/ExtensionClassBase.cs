using System;
using System.Collections.Generic;
using System.Text;
using Dorsatix.Core.Configuration;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO
{
    /// <summary>
    /// Represents the base class for IDO extension classes.
    /// </summary>
    public class ExtensionClassBase : IIDOExtensionClass
    {
        // Represents the current context
        private IIDOExtensionClassContext extClassContext;
 
        public ExtensionClassBase()
        {
 
        }

        /// <summary>
        /// Gets the represented IDO name.
        /// </summary>
        public string IDOName
        {
            // Context is null until SetContext has run, so this and every helper below that
            // reaches Context.IDO throw if called earlier.
            get { return this.Context.IDO.Name; }
        }

        /// <summary>
        /// Loads rows from this same IDO through a fresh virtual IDO that is disposed before
        /// returning. The response stays usable after the dispose because it is a separate object.
        /// recordCap is passed through unchanged.
        /// </summary>
        protected Dorsatix.IDO.Protocol.LoadCollectionResponseData LoadCollection(string propertyList, string filter, string orderBy, int recordCap)
        {
            Dorsatix.IDO.Protocol.LoadCollectionRequestData request = new Dorsatix.IDO.Protocol.LoadCollectionRequestData();
            request.IDOName = this.Context.IDO.Name;
            request.PropertyList.SetProperties(propertyList);
            request.Filter = filter;
            request.RecordCap = recordCap;
            request.OrderBy = orderBy;

            Dorsatix.IDO.Protocol.LoadCollectionResponseData result;

            using (IVirtualIDO vido = IDORuntime.Context.CreateVirtualIDO(this.Context.IDO.Name))
            {
                result = vido.LoadCollection(request);
            }

            return result;
        }

        /// <summary>
        /// Calls a method on this same IDO. Arguments are added as parameters in the order given,
        /// so they must match the method's parameter order. The response created on the next line
        /// is replaced by the result of the call.
        /// </summary>
        protected Dorsatix.IDO.Protocol.InvokeResponseData Invoke(string methodName, params object[] args)
        {
            Dorsatix.IDO.Protocol.InvokeRequestData request = new Dorsatix.IDO.Protocol.InvokeRequestData();
            Dorsatix.IDO.Protocol.InvokeResponseData response = new Dorsatix.IDO.Protocol.InvokeResponseData();
            request.IDOName = this.Context.IDO.Name;
            request.MethodName = methodName;

            for (int i = 0; i < args.Length; i++)
            {
                request.Parameters.Add(args[i]);
            }

            using (IVirtualIDO vido = IDORuntime.Context.CreateVirtualIDO(this.Context.IDO.Name))
            {
                response = vido.Invoke(request);
            }

            return response;
        }

        protected IMessageProvider GetMessageProvider() 
        {
            return new MessageProvider(IDORuntime.AppConnectionProfile, IDORuntime.Context.SessionID);
        }

        /// <summary>
        /// Fires an application event.
        /// </summary>
        /// <param name="eventName">
        /// The application event name, ex. WorkOrder.Approve.siteID
        /// </param>
        /// <param name="synchronous">
        /// A boolean value indicating whether to the event should fire synchronously or
        /// asynchronously.
        /// </param>
        /// <param name="transactional">
        /// A boolean value indicating whether the event handlers should run within the context 
        /// of the current transaction.
        /// </param>
        /// <param name="result">
        /// Returns the result of the event.
        /// </param>
        /// <returns>
        /// Returns true if the event succeeded, false otherwise.
        /// </returns>
        protected bool FireApplicationEvent(string eventName, bool synchronous, bool transactional, out string result, ref ApplicationEventParameter[] parameters) 
        {
            // This overload owns the connection it creates and disposes it after the event. Use
            // the other overload to share an existing connection or transaction.
            AppDB db = this.CreateAppDB();

            using (db)
            {
                return this.FireApplicationEvent(db, eventName, synchronous, transactional, out result, ref parameters);
            }
        }

        /// <summary>
        /// Parameters pass through database tables, linked by a single id, instead of being handed
        /// to the event call directly. On a synchronous call, parameters is replaced with only the
        /// output values read back, so input-only entries are no longer in the array afterwards.
        /// </summary>
        protected bool FireApplicationEvent(AppDB db, string eventName, bool synchronous, bool transactional, out string result, ref ApplicationEventParameter[] parameters)
        {
            // Stays null when there are no parameters, so the event is fired with no parameter
            // set.
            Guid? globalID = null;

            /*************** Insert parameters ***************/
            if (parameters.Length > 0)
            {
                globalID = Guid.NewGuid();

                // One command is reused for every parameter: only Name, Value and IsOutput change
                // between executions, and the id is set once.
                using (System.Data.SqlClient.SqlCommand cmd = db.CreateStoredProcCmd("InsertEventInputParameterSp"))
                {
                    cmd.Parameters["@EventParmId"].Value = globalID;

                    foreach (ApplicationEventParameter parameter in parameters)
                    {
                        cmd.Parameters["@Name"].Value = parameter.Name;
                        // A null value must become DBNull, or ADO.NET treats the parameter as not
                        // supplied.
                        if (parameter.Value == null)
                            cmd.Parameters["@Value"].Value = DBNull.Value;
                        else
                            cmd.Parameters["@Value"].Value = parameter.Value;

                        cmd.Parameters["@IsOutput"].Value = parameter.Output;
                        db.ExecuteNonQuery(cmd);
                    }//foreach
                }//using
            }//if

            /***************** Call event ********************/
            bool actionResult = Dorsatix.EventSystem.EventHandlers.FireApplicationEvent(synchronous,
                EventSystemContext.Instance,
                IDORuntime.Context.Initiator,
                db.Connection,
                eventName,
                IDORuntime.Context.UserName,
                IDORuntime.ConfigurationName,
                IDORuntime.Context.SessionID,
                ref globalID,
                transactional,
                out result);

            /************** Retrieve parameters **************/
            if (synchronous)
            {
                // The readback only runs for synchronous events, because an asynchronous handler
                // may not have written its outputs yet. globalID is passed by ref to the event
                // call, so the value used here is whatever that call left in it.
                List<ApplicationEventParameter> returnItems = new List<ApplicationEventParameter>();
                using (System.Data.SqlClient.SqlCommand cmd = db.CreateStoredProcCmd("EventGetOutputParametersSp"))
                {
                    cmd.Parameters["@EventParmId"].Value = globalID;
                    using (Core.DataAccess.MGDataReader reader = new Dorsatix.Core.DataAccess.MGDataReader(db.ExecuteReader(cmd)))
                    {
                        while (reader.Read())
                        {
                            ApplicationEventParameter item = new ApplicationEventParameter();
                            item.Name = reader.GetString(0);
                            // Each value is read with GetString, so every returned value comes
                            // back as a string, whatever type was inserted.
                            item.Value = reader.GetString(1);
                            item.Output = true;
                            returnItems.Add(item);
                        }
                    }
                }

                parameters = returnItems.ToArray();
            }

            return actionResult;
        }

        #region IIDOExtensionClass Members

        public virtual void SetContext(IIDOExtensionClassContext context)
        {
            this.extClassContext = context;
        }

        /// <summary>
        /// Standard dispose pattern. Subclasses release their resources by overriding
        /// Dispose(bool), not by overriding this method.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Gets the current context.
        /// </summary>
        protected IIDOExtensionClassContext Context
        {
            get { return this.extClassContext; }
        }

        /// <summary>
        /// Creates an app db for use in the specific implementation.  The app DB 
        /// represents a default connection for interacting with the DB. 
        /// </summary>
        /// <returns>An app DB instance.</returns>
        protected AppDB CreateAppDB()
        {
            return IDORuntime.Context.CreateAppDB();
        }

        /// <summary>
        /// Creates an app db for use in the specific implementation.  The app DB 
        /// represents a default connection for interacting with the DB. 
        /// </summary>
        /// <returns>An app DB instance.</returns>
        protected AppDB CreateAppDB(ConnectionOptions options)
        {
            return IDORuntime.Context.CreateAppDB(options);
        }

        protected virtual void Dispose(bool disposing)
        {

        }

        #endregion
    }
}

/*
 * Implements IIDOCommands by forwarding each call: metadata questions go to the runtime metadata
 * cache, while load, update and invoke requests go to a virtual IDO created from the runtime
 * context for that one call and disposed before returning. The overloads taking plain arguments
 * only assemble request objects and pass them to the overloads taking request data. No state is
 * kept between calls.
 */
using Dorsatix.Core.Common;
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.Metadata;
using Dorsatix.Data;
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.V2;

#pragma warning disable 0618

namespace Dorsatix.IDO
{
	internal class IDOCommandHelper : IIDOCommands
	{
		#region Constructors
		public IDOCommandHelper()
		{
		}
		#endregion


		#region IIDOCommands Members
		public GetPropertyInfoResponseData GetPropertyInfo(string idoName)
		{
			MetaDataCache m = IDORuntime.GetMetadataCache();
			// Property info is fetched for the current context's user name, so results can differ
			// per user.
			return m.GetPropertyInfo(idoName, IDORuntime.Context.UserName);
		}

		public GetPropertyInfoResponseData GetPropertyInfo(string idoName, bool includeClassNotesFlag)
		{
			GetPropertyInfoResponseData gPIRD = GetPropertyInfo(idoName);
			if (includeClassNotesFlag)
			{
				// Asks the ClassNotes IDO for the flag, passing the primary base table and a null
				// slot that comes back filled as parameter 1; any nonzero byte means notes exist.
				InvokeResponseData iRD = this.Invoke("ClassNotes", "GetClassNotesFlag", gPIRD.PrimaryBaseTable, IDONull.Value);
				gPIRD.ClassNotesExist = iRD.Parameters[1].GetValue<byte>() != 0;
			}

			return gPIRD;
		}

		public string[] GetIDONames()
		{
			MetaDataCache m = IDORuntime.GetMetadataCache();
			return m.IDODefinitions.GetIDONames();
		}

		public LoadCollectionResponseData LoadCollection(string idoName, string propertyList, string filter, string orderBy, int recordCap)
		{
			// The property list string is wrapped in a PropertyList before building the request.
			return LoadCollection(idoName, new PropertyList(propertyList), filter, orderBy, recordCap);
		}

		public LoadCollectionResponseData LoadCollection(string idoName,
														 PropertyList propertyList,
														 string filter,
														 string orderBy,
														 int recordCap)
		{
			LoadCollectionRequestData requestData = new LoadCollectionRequestData();
			requestData.IDOName = idoName;
			requestData.PropertyList = propertyList;
			requestData.Filter = filter;
			requestData.OrderBy = orderBy;
			requestData.RecordCap = recordCap;
			return LoadCollection(requestData);
		}

		public LoadCollectionResponseData LoadCollection(LoadCollectionRequestData requestData)
		{
			LoadCollectionResponseData responseData;
			using (IVirtualIDO IDO = IDORuntime.Context.CreateVirtualIDO(requestData.IDOName))
			{
				responseData = IDO.LoadCollection(requestData);
			}
			return responseData;
		}

		public UpdateCollectionResponseData UpdateCollection(UpdateCollectionRequestData requestData)
		{
			// Returning inside the using still disposes the virtual IDO after UpdateCollection
			// finishes.
			using (IVirtualIDO IDO = IDORuntime.Context.CreateVirtualIDO(requestData.IDOName))
				return IDO.UpdateCollection(requestData);
		}

		public InvokeResponseData Invoke(string idoName, string methodName, params object[] parameters)
		{
			InvokeRequestData requestData = new InvokeRequestData();
			requestData.IDOName = idoName;
			requestData.MethodName = methodName;
			// Arguments are added in order, so each one's position in the params array is its
			// parameter index.
			for (int ix = 0; ix < parameters.Length; ++ix)
			{
				requestData.Parameters.Add(parameters[ix]);
			}

			return Invoke(requestData);
		}

		public InvokeResponseData Invoke(InvokeRequestData requestData)
		{
			// This empty response is always replaced by the IDO's result.
			InvokeResponseData responseData = new InvokeResponseData();
			using (IVirtualIDO IDO = IDORuntime.Context.CreateVirtualIDO(requestData.IDOName))
			{
				responseData = IDO.Invoke(requestData);
			}
			return responseData;
		}

		#endregion
	}
}

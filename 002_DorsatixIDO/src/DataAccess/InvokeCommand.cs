/*
 * Wraps one method invocation. Execute hands RequestData to the command runner and stores the
 * reply in ResponseData. It returns false only for an integer return value at or above
 * MethodResultCode.MinError.
 */
#define Csha
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.DataAccess {

internal class InvokeCommand: IDOCommand
{
	public InvokeCommand(CommandRunner cmdRunner)
		:base(cmdRunner)
	{}

	public InvokeRequestData RequestData { get { return requestData; } set { requestData = value; } }
	public InvokeResponseData ResponseData { get { return responseData; } }

	public override bool Execute()
	{
		// A response with no integer return value counts as success.
		bool ok = true;
		int retval = 0;

		responseData = CommandRunner.Invoke(requestData);

		if (responseData.HasIntegerReturnValue(out retval))
			ok = retval < MethodResultCode.MinError; // don't rollback on SoftError

		return ok;
	}

	private InvokeResponseData responseData;
	private InvokeRequestData requestData;
}


}

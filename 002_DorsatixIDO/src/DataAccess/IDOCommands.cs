/*
 * Runs an IDO command through a shared CommandRunner and turns the result into a continue-or-stop
 * flag. IDOCommand holds the runner for derived commands. InvokeStoredProcCommand expects
 * RequestData to be set before Execute, which passes it to the runner and keeps the reply in
 * ResponseData.
 */
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.DataAccess
{
  /// <summary>
  /// Base class that retains a CommandRunner object for IDOCommand derived classes
  /// </summary>
  internal abstract class IDOCommand : IIDOCommand
  {
    /// <summary>
    /// Set once by the constructor and exposed to derived commands only through the protected
    /// CommandRunner property.
    /// </summary>
    private CommandRunner cmdRunner;

    //********************************************************************
    /// <summary>Base IDO Command constructor.</summary>
    //********************************************************************
    public IDOCommand(CommandRunner cmdRunner)
    {
      this.cmdRunner = cmdRunner;
    }    

    protected CommandRunner CommandRunner
    {
      get { return this.cmdRunner; }
    }

    public abstract bool Execute();
  }

  //********************************************************************
  /// <summary>InvokeStoredProcCommand class.</summary>
  //********************************************************************
  internal class InvokeStoredProcCommand : IDOCommand
  {
    private InvokeResponseData responseData;
    private InvokeRequestData requestData;

    public InvokeStoredProcCommand(CommandRunner cmdRunner)
      : base(cmdRunner)
    {
    }

    public InvokeRequestData RequestData
    {
      get { return this.requestData; }
      set { this.requestData = value; }
    }

    public InvokeResponseData ResponseData {
      get { return this.responseData; }
    }

    //********************************************************************
    /// <summary>See IDOCommand.Execute for description of the function.</summary>
    ///
    /// <returns>True if the command was successful.</returns>
    //********************************************************************
    public override bool Execute()
    {
      int returnValue = 0;
      bool continueExecution = true;

      // The response is stored before it is checked, so callers can still read ResponseData when
      // Execute returns false.
      this.responseData = CommandRunner.InvokeStoredProc(requestData);
      // A response with no integer return value counts as success and leaves continueExecution
      // true.
      if (this.responseData.HasIntegerReturnValue(out returnValue))
      {
        // Any code below MethodResultCode.MinError continues, and MinError or higher stops. A code
        // equal to MinError returns false.
        continueExecution = returnValue < MethodResultCode.MinError;
      }
      return continueExecution;
    }
  }
}

/*
 * Gives extension class code the virtual IDO it runs against, a command helper created fresh for
 * each context, and a settable request payload.
 */
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO
{
  public class ExtensionClassContext : IIDOExtensionClassContext
  {
    private IVirtualIDO virtualIDO;
    private IIDOCommands commandHelper;

    public ExtensionClassContext(IVirtualIDO virtualIDO)
    {
      this.virtualIDO = virtualIDO;
      this.commandHelper = new IDOCommandHelper();
    }

    public IVirtualIDO IDO
    {
      get { return this.virtualIDO; }
    }

    public IIDOCommands Commands
    {
      get { return this.commandHelper; }
    }

    public Dorsatix.IDO.Protocol.PayloadBase Request
    {
      get;
      set;
    }
  }
}

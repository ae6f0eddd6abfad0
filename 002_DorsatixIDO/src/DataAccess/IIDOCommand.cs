using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.DataAccess
{
  /// <summary>
  /// The interface for all IDO commands.
  /// </summary>
  internal interface IIDOCommand
  {
    /// <summary>
    /// Executes the command against the database and returns false if the command failed.
    /// </summary>
    bool Execute();
  }
}

using System.Collections.Generic;
using System.Data.SqlClient;

namespace Dorsatix.IDO.DataAccess {
  /// <summary>
  /// An abstract base class for sql command encapsulations.  The
  /// primary command is the one that carries the "real" result set
  /// or status from the database.  Secondary commands may be
  /// used to link in additional result sets by the client.
  /// </summary>
  internal abstract class Command {
    /// <summary>
    /// The builder is kept so subclasses and callers can reach what produced the primary command.
    /// </summary>
    private CommandBuilder cmdBuilder;
    private SqlCommand primaryCommand;

    /// <summary>
    /// Sub-classes must supply a way to return secondary commands from 
    /// this method.
    /// </summary>
    public abstract IEnumerable<SqlCommand> SecondaryCommands { get; }

    protected Command(CommandBuilder cmdBuilder, SqlCommand cmd) {
      this.cmdBuilder = cmdBuilder;
      this.primaryCommand = cmd;
    }

    /// <summary>
    /// The primary command carries the real result or status; secondary ones only add linked result
    /// sets.
    /// </summary>
    public CommandBuilder CommandBuilder { get { return(cmdBuilder); } }
    public SqlCommand PrimaryCommand { get { return (primaryCommand); } }
  } // end class
} // end namespace

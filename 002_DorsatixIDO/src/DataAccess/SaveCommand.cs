using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Dorsatix.IDO.DataAccess
{
	//----------------------------------------------------------------------------
	//	SaveCommand
	//----------------------------------------------------------------------------
    internal class SaveCommand : Command
    {
        //----------------------------
        //	Members
        //----------------------------
        private List<UpdateCommandInfo> secondaryCommands;
		/// <summary>
		/// Guid.Empty means no row is tied to this command; the one-argument constructor leaves it
		/// so.
		/// </summary>
		private Guid rowID = Guid.Empty;

		//----------------------------
		//	Construction
		//----------------------------
		/// <summary>
		/// Constructs a <see cref="SaveCommand"/> object.
		/// </summary>
		/// 
		/// <param name="cmdBuilder">The <see cref="cmdBuilder"/> that created this <see cref="SaveCommand"/> object.</param>
		/// <param name="cmd">The <see cref="SqlCommand"/> assigned to this <see cref="SaveCommand"/> object.</param>
        public SaveCommand(CommandBuilder cmdBuilder, SqlCommand cmd) : base(cmdBuilder, cmd) { }
		/// <summary>
		/// Constructs a <see cref="SaveCommand"/> object.
		/// </summary>
		/// 
		/// <param name="cmdBuilder">The <see cref="cmdBuilder"/> that created this <see cref="SaveCommand"/> object.</param>
		/// <param name="cmd">The <see cref="SqlCommand"/> assigned to this <see cref="SaveCommand"/> object.</param>
		/// <param name="rowID">	
		/// The RowID of the row affected by this save command.
		/// </param>
		public SaveCommand(CommandBuilder cmdBuilder,SqlCommand cmd, Guid rowID) : this(cmdBuilder,cmd) { this.rowID = rowID; }
		//----------------------------
		//	Properties
		//----------------------------
		/// <summary>
		/// The RowID of the row affected by this command.
		/// </summary>
		public Guid RowID { get { return rowID; } set { rowID = value; } }

		//----------------------------
		//	Methods
		//----------------------------
		/// <summary>
		/// Adds a secondary command to this command.
		/// </summary>
		/// 
		/// <param name="cmd">
		/// The secondary <see cref="SqlCommand"/>.
		/// </param>
		public void AddSecondaryCommand(SqlCommand cmd, Guid rowID)
		{
			// The list is created only on the first add, so a command with no secondary commands
			// keeps it null.
			if (secondaryCommands == null)
				secondaryCommands = new List<UpdateCommandInfo>();

			secondaryCommands.Add(new UpdateCommandInfo(cmd, rowID));
		}
		/// <summary>
		/// Adds a secondary command to this command.
		/// </summary>
		/// 
		/// <param name="cmd">
		/// The secondary <see cref="SqlCommand"/>.
		/// </param>
		public void AddSecondaryCommand(SqlCommand cmd)
		{
			// Guid.Empty here marks a secondary command that carries no row of its own.
			AddSecondaryCommand(cmd, Guid.Empty);
		}

		/// <summary>
		/// Determines whether this <see cref="SaveCommand"/> contains any secondary commands.
		/// </summary>
		public bool AnySecondaryCommands { get { return (secondaryCommands != null && secondaryCommands.Count > 0); } }

		/// <summary>
		/// Retrieves a <see cref="IEnumerator{T}"/> that enumerates the secondary <see cref="SqlCommand"/> objects.
		/// </summary>
		public override IEnumerable<SqlCommand> SecondaryCommands
		{
			// This getter is an iterator, so the list is read as it is enumerated, not when the
			// property is fetched.
			get
			{
				if (secondaryCommands != null)
					foreach (UpdateCommandInfo cmd in secondaryCommands)
						yield return cmd.SqlCommand;
			}
		}
		/// <summary>
		/// Retrieves the RowID for the given secondary <see cref="SqlCommand"/>.
		/// </summary>
		/// <param name="cmd">
		/// The secondary <see cref="SqlCommand"/>.
		/// </param>
		public Guid GetSecondaryCommandRowID(SqlCommand cmd)
		{
			// Guid.Empty is both the starting value and the "not found" result, so an unmatched
			// command returns Guid.Empty.
			Guid rowID = Guid.Empty;

			// The loop stops at the first match with a non-empty RowID; a matched entry whose
			// RowID is Guid.Empty does not stop it, and a later entry for the same command can
			// then win.
			for(int i = 0;rowID == Guid.Empty && i < secondaryCommands.Count;i++)
			{
				// Matching is by reference, so an equal but distinct SqlCommand object is never
				// found.
				if (object.ReferenceEquals(cmd, secondaryCommands[i].SqlCommand))
					rowID = secondaryCommands[i].RowID;
			}

			return rowID;
		}

		//----------------------------
		//	UpdateCommandInfo
		//----------------------------
		private struct UpdateCommandInfo
		{
			/// <summary>
			/// A struct holding a command and the RowID it was added with, kept together so the
			/// RowID can be found from the command.
			/// </summary>
			public SqlCommand SqlCommand;
			public Guid RowID;

			public UpdateCommandInfo(SqlCommand cmd, Guid rowID)
			{
				SqlCommand = cmd;
				RowID = rowID;
			}
		}
    }
}

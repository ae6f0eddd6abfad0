/*
 * Maps an ExecutionContextType to an object that runs batches of IIDOCommand.
 * TransactionScopeContext wraps each batch in a TransactionScope that uses the chosen scope
 * option, isolation level and the maximum timeout. It stops at the first command that returns
 * false and completes the scope only when every command succeeded and autoCommit is set.
 * CurrentTransactionContext runs the commands directly inside whatever ambient transaction already
 * exists.
 */
using System.Transactions;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO.DataAccess
{
	internal class ExecutionContextFactory
	{
		private ExecutionContextFactory()
		{
		}
		public static IExecutionContext CreateContext(ExecutionContextType contextType)
		{
			// Uses ReadCommitted when the caller gives no isolation level.
			return CreateContext(contextType, IsolationLevel.ReadCommitted);
		}
		public static IExecutionContext CreateContext(ExecutionContextType contextType, IsolationLevel isolationLevel)
		{
			IExecutionContext newContext;
			// NoTransaction does not pass the isolationLevel argument on, and
			// NewTransactionWithRollback never completes its scope. Any type not listed here gets
			// a CurrentTransactionContext.
			if (contextType == ExecutionContextType.TransactionRequired)
				newContext = new TransactionScopeContext(TransactionScopeOption.Required, isolationLevel);
			else if (contextType == ExecutionContextType.NewTransactionRequired)
				newContext = new TransactionScopeContext(TransactionScopeOption.RequiresNew, isolationLevel);
			else if (contextType == ExecutionContextType.NoTransaction)
				newContext = new TransactionScopeContext(TransactionScopeOption.Suppress);
			else if (contextType == ExecutionContextType.NewTransactionWithRollback)
				newContext = new TransactionScopeContext(TransactionScopeOption.RequiresNew, isolationLevel, false);
			else
				newContext = new CurrentTransactionContext();
			return newContext;
		}
	}
	internal class TransactionScopeContext : IExecutionContext
	{
		private TransactionScopeOption scopeOption;
		private IsolationLevel isolationLevel = IsolationLevel.ReadCommitted;
		/// <summary>
		/// When false, the scope is disposed without Complete, so the batch's work is rolled back.
		/// </summary>
		private bool autoCommit = true;

		public TransactionScopeContext(TransactionScopeOption option) : this(option, IsolationLevel.ReadCommitted)
		{
		}
		public TransactionScopeContext(TransactionScopeOption option, IsolationLevel isoLevel) : this (option, isoLevel, true)
		{
		}
		public TransactionScopeContext(TransactionScopeOption option, IsolationLevel isoLevel, bool autoCommit)
		{
			this.scopeOption = option;
			this.isolationLevel = isoLevel;
			this.autoCommit = autoCommit;
		}

		public void RunCommand(IIDOCommand idoCommand)
		{
			RunCommands(new IIDOCommand[] { idoCommand });
		}
		public void RunCommands(IIDOCommand[] idoCommands)
		{
			TransactionOptions transOptions = new TransactionOptions();
			transOptions.IsolationLevel = isolationLevel;
			// The timeout is set to the machine-wide maximum instead of the default.
			transOptions.Timeout = TransactionManager.MaximumTimeout;

			using (TransactionScope scope = new TransactionScope(scopeOption, transOptions))
			{
				bool ok = true;
				// The loop condition stops the batch at the first command that returns false.
				for (int i = 0; ok && (i < idoCommands.Length); i++)
					ok = idoCommands[i].Execute();

				// Disposing a scope that was not completed aborts its transaction, including an
				// outer one the scope joined under Required.
				if (ok && autoCommit)
					scope.Complete();
			}
		}
	}
	internal class CurrentTransactionContext : IExecutionContext
	{
		public CurrentTransactionContext()
		{
		}
		public void RunCommand(IIDOCommand idoCommand)
		{
			// The command's success result is not examined.
			idoCommand.Execute();
		}
		public void RunCommands(IIDOCommand[] idoCommands)
		{
			bool ok = true;
			// A false result only skips the remaining commands; nothing is reported back to the
			// caller.
			for (int i = 0; ok && (i < idoCommands.Length); i++)
				ok = idoCommands[i].Execute();
		}
	}
}

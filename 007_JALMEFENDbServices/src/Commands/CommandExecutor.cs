/*
 * Contract for executing a supplier-built IDbCommand, yielding an optional integer.
 */
using System;
using System.Data;

namespace JALMEFEN.DbServices.Commands
{
	public interface CommandExecutor
	{
		int? Execute(Func<IDbCommand> commandSupplier);
	}
}

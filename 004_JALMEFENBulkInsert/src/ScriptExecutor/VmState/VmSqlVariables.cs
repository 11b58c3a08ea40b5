/*
 * Stores script variables by case-insensitive name, each tagged with the block depth where it was
 * declared, and answers reads of platform facts. Declare stamps the current depth, which
 * OnScopeChanged keeps in step. Lowering the depth drops every variable declared deeper, so
 * block-local names vanish when their block ends. Reads with a "@@@" prefix go to computed
 * platform values.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.BulkInsert.ScriptExecutor.VmState
{
	public class VmSqlVariables
	{
		public const string VarRowcount = "@@ROWCOUNT";
		public const string VarLastInsertID = "@@IDENTITY";
		public const string VarFetchStatus = "@@FETCH_STATUS";

		public readonly DbmsPlatform Platform;

		public VmSqlVariables(DbmsPlatform platform) => Platform = platform;

		public struct VariableState
		{
			public object Value;
			public readonly string Type;
			public readonly int DepthWhereDeclared;

			public VariableState(string type, int depth, object value)
			{
				Type = type;
				DepthWhereDeclared = depth;
				Value = value;
			}
		}

		private readonly Dictionary<string, VariableState> _variables = new Dictionary<string, VariableState>(StringComparer.OrdinalIgnoreCase);

		// ReSharper disable once InconsistentNaming
		private int currentScopeDepth;

		/// <summary>
		/// Example: a variable declared at depth 2 survives a move to depth 3 but is removed when
		/// the depth drops to 1, and raising the depth removes nothing. Keys are gathered first
		/// because the dictionary cannot be changed while it is being enumerated.
		/// </summary>
		internal void OnScopeChanged(int value)
		{
			if (value < currentScopeDepth)
			{
				List<string> toDelete = null;

				foreach (var pair in _variables)
					if (pair.Value.DepthWhereDeclared > value)
						(toDelete ?? (toDelete = new List<string>())).Add(pair.Key);

				if (toDelete != null)
					foreach (var keyToDelete in toDelete)
						_variables.Remove(keyToDelete);
			}

			currentScopeDepth = value;
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException when the name already exists at any depth, so
		/// redeclaring a name before its scope ends fails.
		/// </summary>
		public void Declare(string name, string type, object value = null)
		{
			var state = new VariableState(type, currentScopeDepth, value);

			_variables.Add(name, state);
		}

		public void Assign(string name, object value)
		{
			if (!_variables.TryGetValue(name, out var state))
			{
				// An undeclared name starting with @@ is created on first assignment as an int at
				// the outermost depth, so leaving a scope never prunes it; any other undeclared
				// name throws.
				if (name.StartsWith("@@")) // system variables conventionally start with @@
				{
					state = new VariableState("int", 0, value);
				}
				else
				{
					throw new KeyNotFoundException($"No variable named {name} is declared on VmSql");
				}
			}
			else
				state.Value = value;

			_variables[name] = state;
		}

		private bool TryGetValue(string name, out object value)
		{
			value = null;

			var exists = _variables.TryGetValue(name, out var state);
			value = exists ? state.Value : null;
			return exists;
		}

		private bool TryGetSystemValue(string name, out object value)
		{
			switch (name.ToLowerInvariant())
			{
				case "platform":
					// Returns the MsSql name whenever that flag is set, even if MySql is also set.
					value = Platform.HasFlag(DbmsPlatform.MsSql)
						? nameof(DbmsPlatform.MsSql)
						: Platform.HasFlag(DbmsPlatform.MySql)
							? nameof(DbmsPlatform.MySql)
							: "Other";
					return true;

				case "is_mysql":
					value = Platform.HasFlag(DbmsPlatform.MySql);
					return true;

				case "is_mssql":
					value = Platform.HasFlag(DbmsPlatform.MsSql);
					return true;

				case "is_azure":
					// HasFlag with a combined mask is true only when both MsSql and SqlAzure are
					// set.
					value = Platform.HasFlag(DbmsPlatform.MsSql | DbmsPlatform.SqlAzure);
					return true;

				default:
					value = null;
					return false;
			}
		}

		public object this[string name]
		{
			get
			{
				// Example: "@@@is_mysql" has its three leading characters removed and looks up
				// "is_mysql", case-insensitively through ToLowerInvariant.
				if (name.StartsWith("@@@"))
				{
					if (TryGetSystemValue(name.Substring(3), out var value))
						return value;
					
					throw new KeyNotFoundException($"No system variable with name {name} exists on SqlVm");
				}

				if (TryGetValue(name, out var o))
					return o;

				throw new KeyNotFoundException($"No variable with name {name} is declared on SqlVm");
			}

			set
			{
				// A whole VariableState is stored as given, bypassing the declaration check and
				// keeping its own type and depth; any other value goes through Assign.
				if (value is VariableState state)
					_variables[name] = state;
				else
					Assign(name, value);
			}
		}

		public void Clear()
		{
			_variables.Clear();
		}

		public IEnumerable<KeyValuePair<string, VariableState>> EnumAllVariables()
		{
			foreach (var pair in _variables)
				yield return pair;
		}
	}
}

/*
 * Keeps a process-wide, mutable registry of DBMS provider services, seeded by the static
 * constructor with SQL Server, MySQL and PostgreSQL entries. Callers look up an entry either by
 * its identifier or by its data provider class name, both compared case-insensitively. Callers can
 * also add entries, enumerate them or empty the list. Every method works on the one shared static
 * list, and none of them locks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.BulkInsert.Installer;

public class ProviderLocator
{
	public const string MSSqlServer = "MSSqlServer";

	public const string MySql = "MySql";

	public const string PgSql = "PgSql";

	/// <summary>
	/// Provider names act as keys: registerProvider keeps them unique, and lookups return the first
	/// match.
	/// </summary>
	private static readonly List<DbmsProviderService> providers;

	/// <summary>
	/// These three fields still point at the built-in entries after Clear() or after a replacement
	/// through registerProvider.
	/// </summary>
	internal static DbmsProviderService MsSQL;

	internal static DbmsProviderService MySQL;

	internal static DbmsProviderService PgSQL;

	static ProviderLocator()
	{
		providers = new List<DbmsProviderService>();
		MsSQL = new DbmsProviderService("MSSqlServer", DbmsPlatform.MsSql)
		{
			DisplayName = "Microsoft SQL Server"
		};
		MySQL = new DbmsProviderService("MySql", DbmsPlatform.MySql)
		{
			DisplayName = "MySQL Server"
		};
		PgSQL = new DbmsProviderService("PgSql", DbmsPlatform.PgSql)
		{
			DisplayName = "PostgreSQL Server"
		};
		providers.Add(MsSQL);
		providers.Add(MySQL);
		providers.Add(PgSQL);
	}

	/// <summary>
	/// A miss returns null when throwWhenNotFound is false; otherwise it throws
	/// KeyNotFoundException.
	/// </summary>
	public static DbmsProviderService GetProviderByName(string name, bool throwWhenNotFound = true)
	{
		DbmsProviderService dbmsProviderService = providers.FirstOrDefault((DbmsProviderService p) => p.name.Equals(name, StringComparison.OrdinalIgnoreCase));
		if (dbmsProviderService == null && throwWhenNotFound)
		{
			throw new KeyNotFoundException("No dbms service found with identifier: " + name);
		}
		return dbmsProviderService;
	}

	public static DbmsProviderService GetProviderByPxDataProviderClassName(string className)
	{
		DbmsProviderService dbmsProviderService = providers.FirstOrDefault((DbmsProviderService p) => p.pxDataProviderFullClassName.Equals(className, StringComparison.OrdinalIgnoreCase));
		if (dbmsProviderService == null)
		{
			throw new KeyNotFoundException("No dbms service found that uses provider of type: " + className);
		}
		return dbmsProviderService;
	}

	/// <summary>
	/// Returns false and leaves the list unchanged when the name is already taken and
	/// overwriteDefault is false. With overwriteDefault true, the old entry is removed and the new
	/// one is appended at the end of the list.
	/// </summary>
	public static bool registerProvider(DbmsProviderService provider, bool overwriteDefault = false)
	{
		DbmsProviderService providerByName = GetProviderByName(provider.name, throwWhenNotFound: false);
		if (providerByName != null)
		{
			if (!overwriteDefault)
			{
				return false;
			}
			providers.Remove(providerByName);
		}
		providers.Add(provider);
		return true;
	}

	public static IEnumerable<DbmsProviderService> EnumerateAll()
	{
		// Hands out the live list typed as a sequence, so later registrations show up in it.
		return providers.AsEnumerable();
	}

	public static void Clear()
	{
		providers.Clear();
	}
}

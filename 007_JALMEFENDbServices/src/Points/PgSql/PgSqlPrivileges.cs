/*
 * Loads the role attributes of the connected PostgreSQL user from pg_catalog.pg_roles with one
 * query, and folds the boolean attribute columns into a flags value. It then answers whether that
 * user may create databases or is a superuser. If the query returns no row, current_user stays a
 * default struct with no flags, and both checks return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.PgSql
{
	public class PgSqlPrivileges
	{
		private RoleInfo current_user;

		internal static PgSqlPrivileges readFromDb(DbAdapterBase adapter)
		{
			var result = new PgSqlPrivileges();
			// The command comes from the given adapter, so it runs on that adapter's connection
			// and transaction.
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandText = @"SELECT r.rolname, r.rolsuper, r.rolinherit,
  r.rolcreaterole, r.rolcreatedb, r.rolcanlogin,
  r.rolreplication, r.rolconnlimit, r.rolvaliduntil,
  ARRAY(SELECT b.rolname
        FROM pg_catalog.pg_auth_members m
        JOIN pg_catalog.pg_roles b ON (m.roleid = b.oid)
        WHERE m.member = r.oid) as memberof,
		r.rolbypassrls
FROM pg_catalog.pg_roles r
WHERE r.rolname = current_user
ORDER BY r.rolname; ";

				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						// Each row builds a new RoleInfo. The query filters on current_user, so
						// normally at most one row arrives.
						result.current_user = new RoleInfo();
						result.current_user.roleName = reader.GetString(0);
						result.current_user.privileges |= reader.GetBoolean(1) ? Priviliege.Superuser : Priviliege.None;
						result.current_user.privileges |= reader.GetBoolean(2) ? Priviliege.Inherit : Priviliege.None;
						result.current_user.privileges |= reader.GetBoolean(3) ? Priviliege.Createrole : Priviliege.None;
						result.current_user.privileges |= reader.GetBoolean(4) ? Priviliege.Createdb : Priviliege.None;
						result.current_user.privileges |= reader.GetBoolean(5) ? Priviliege.Canlogin : Priviliege.None;
						result.current_user.privileges |= reader.GetBoolean(6) ? Priviliege.Replication : Priviliege.None;
						// Index 9 is the memberof array column. Indexes 7 and 8 (connection limit
						// and expiry) and 10 (rolbypassrls) are not read.
						result.current_user.memberOf = new HashSet<string>((string[]) reader.GetValue(9));
					}
				}
			}

			return result;
		}

		internal bool CanCreateDatabase()
		{
			return current_user.privileges.HasFlag(Priviliege.Createdb);
		}

		internal bool IsSuperUser()
		{
			return current_user.privileges.HasFlag(Priviliege.Superuser);
		}

		/// <summary>
		/// The values are distinct powers of two, so any combination of attributes fits in one
		/// value and HasFlag can test each one.
		/// </summary>
		[Flags]
		private enum Priviliege
		{
			None = 0,
			Superuser = 1,
			Inherit = 2,
			Createrole = 4,
			Createdb = 8,
			Canlogin = 16,
			Replication = 32
		}

		private struct RoleInfo
		{
			public string roleName;
			public Priviliege privileges;
			public HashSet<string> memberOf;
		}

	}
}

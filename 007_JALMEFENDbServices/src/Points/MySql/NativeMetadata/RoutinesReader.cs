/*
 * Lists the stored procedures and functions of the current MySQL database. The query depends on
 * the server version: when dbmsVersion.UseSmartIdent() is true it reads
 * information_schema.routines (name, type, dtd_identifier), otherwise mysql.proc (name, type, …,
 * returns, body). Each row becomes a NonTableEntity function or stored procedure carrying its
 * return text.
 */
using System.Data;
using System.Collections.Generic;
using System;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.MySql.NativeMetadata
{
    internal static class RoutinesReader
    {
        private const string TheQuery5 = "SELECT name, type, sql_data_access, is_deterministic, param_list, `returns`, `body` " +
                "FROM mysql.proc WHERE db=DATABASE()";
        private const string TheQuery8 = "SELECT routine_name, routine_type, dtd_identifier " +
                "FROM information_schema.routines WHERE routine_schema = DATABASE()";

        private static NonTableEntity Read(IDataReader dr, bool useTheQuery8)
        {
            string name = dr.GetString(0).Trim();
            // The routine type is parsed case-insensitively. Any unrecognised value is treated as
            // a procedure.
            if (!Enum.TryParse(dr.GetString(1), true, out Model.EntityType type))
                type = Model.EntityType.Procedure;
            string returnsOrDtd;
            // The return text comes from `returns` (column 5) in the mysql.proc query and from
            // dtd_identifier (column 2) in the information_schema query.
            if(!useTheQuery8)
                returnsOrDtd = GetString(dr, 5);
            else
                returnsOrDtd = GetString(dr, 2);
            // Only Function rows become functions. Every other type is created as a stored
            // procedure.
            if (type == Model.EntityType.Function)
                return NonTableEntity.function(name, SqlDialect.MySql, returnsOrDtd);
            return NonTableEntity.storedProc(name, SqlDialect.MySql, returnsOrDtd);
        }

        public static IEnumerable<NonTableEntity> GetRoutines(Func<DbAdapterBase> adapterSupplier, Version dbmsVersion)
        {
            bool useTheQuery8 = dbmsVersion.UseSmartIdent();
            List<NonTableEntity> routines = new List<NonTableEntity>();
            using (var a = adapterSupplier())
            using (var cmd = a.createCommand())
            {
                cmd.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
                cmd.CommandText = useTheQuery8 ? TheQuery8 : TheQuery5;
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        routines.Add(Read(dr, useTheQuery8));
                    }
                }
            }
            return routines;
        }

        private static string GetString(IDataReader dr, int i)
        {
            // The column may come back as a string or as a byte array. Byte arrays are decoded as
            // UTF-8 and any other value goes through ToString, so a DBNull would give its string
            // form rather than null.
            var val = dr.GetValue(i);
            if (val is string s)
                return s;
            if (val is byte[] bytes)
                return System.Text.Encoding.UTF8.GetString(bytes);
            return val.ToString();
        }
    }
}

/*
 * Builds a picture of the current connection's MySQL privileges from the rows of SHOW GRANTS and
 * answers capability questions against it. readFromDb runs the statement through the adapter's
 * command and passes each row's first column to parseGrant. parseGrant turns one grant line into
 * an AllowedAction: a set of Priviliege flags plus the database and table names taken from the ON
 * clause. The entries sit in allowed, and each can/has method scans that list, treating a null
 * database mask as a global grant. Each check looks at one entry at a time, so flags from separate
 * grant lines are never combined.
 */
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace JALMEFEN.DbServices.Points.MySql
{
    public class MySqlPrivileges
    {
        /// <summary>
        /// readFromDb adds one entry per SHOW GRANTS row, in row order.
        /// </summary>
        public readonly List<AllowedAction> allowed = new List<AllowedAction>();

        /// <summary>
        /// Each privilege is its own bit, so a line's privileges OR together into one value; Usage
        /// is zero, so it adds nothing and HasFlag(Usage) is true for any value.
        /// </summary>
        [Flags]
        public enum Priviliege
        {
            Usage = 0,
            Insert = 1 << 0,
            Select = 1 << 1,
            Update = 1 << 2,
            Delete = 1 << 3,
            Create = 1 << 4,
            Alter = 1 << 5,
            Drop = 1 << 6,
            Event = 1 << 7,
            Index = 1 << 8,
            Trigger = 1 << 9,
            AlterRoutine = 1 << 10,
            CreateRoutine = 1 << 11,
            Execute = 1 << 12,
            CreateTemporaryTables = 1 << 13,
            CreateUser = 1 << 14,
            CreateView = 1 << 15,
            CreateTablespace = 1 << 16,
            File = 1 << 17,
            LockTables = 1 << 18,
            Process = 1 << 19,
            Proxy = 1 << 20,
            References = 1 << 21,
            Reload = 1 << 22,
            ReplicationClient = 1 << 23,
            ReplicationSlave = 1 << 24,
            ShowDatabases = 1 << 25,
            ShowView = 1 << 26,
            Shutdown = 1 << 27,
            Super = 1 << 28,
            GrantOption = 1 << 29,
            /// <summary>
            /// Bit 29 (GrantOption) and bit 20 (Proxy) are subtracted from the 30-bit mask:
            /// 0x3FFFFFFF - 0x20000000 - 0x100000 = 0x1FEFFFFF, that is, bits 0 to 28 except 20.
            /// </summary>
            All = (1 << 30) - 1 - GrantOption - Proxy,
        }

        /// <summary>
        /// A null dabaseMask means no backticked name followed ON, as with *.*; a null tableMask
        /// means no second backticked name, as with `db`.*.
        /// </summary>
        public struct AllowedAction
        {
            public String tableMask;
            public String dabaseMask;
            public Priviliege privileges;
        }

        private class PrivilegesAlias
        {
            public String text;
            public Priviliege value;
        };

        /// <summary>
        /// Multi-word keys use single spaces because parseGrant rebuilds phrases by joining split
        /// words with one space; lookup ignores case.
        /// </summary>
        private static readonly List<PrivilegesAlias> Aliases = new List<PrivilegesAlias>()
        {
            new PrivilegesAlias() { text = "ALL", value = Priviliege.All },
            new PrivilegesAlias() { text = "ALL PRIVILEGES", value = Priviliege.All },
            new PrivilegesAlias() { text = "ALTER", value = Priviliege.Alter },
            new PrivilegesAlias() { text = "ALTER ROUTINE", value = Priviliege.AlterRoutine },
            new PrivilegesAlias() { text = "CREATE", value = Priviliege.Create },
            new PrivilegesAlias() { text = "CREATE ROUTINE", value = Priviliege.CreateRoutine },
            new PrivilegesAlias() { text = "CREATE TABLESPACE", value = Priviliege.CreateTablespace },
            new PrivilegesAlias() { text = "CREATE TEMPORARY TABLES", value = Priviliege.CreateTemporaryTables },
            new PrivilegesAlias() { text = "CREATE USER", value = Priviliege.CreateUser },
            new PrivilegesAlias() { text = "CREATE VIEW", value = Priviliege.CreateView },
            new PrivilegesAlias() { text = "DELETE", value = Priviliege.Delete },
            new PrivilegesAlias() { text = "DROP", value = Priviliege.Drop },
            new PrivilegesAlias() { text = "EVENT", value = Priviliege.Event },
            new PrivilegesAlias() { text = "EXECUTE", value = Priviliege.Execute },
            new PrivilegesAlias() { text = "FILE", value = Priviliege.File },
            new PrivilegesAlias() { text = "GRANT OPTION", value = Priviliege.GrantOption },
            new PrivilegesAlias() { text = "INDEX", value = Priviliege.Index },
            new PrivilegesAlias() { text = "INSERT", value = Priviliege.Insert },
            new PrivilegesAlias() { text = "LOCK TABLES", value = Priviliege.LockTables },
            new PrivilegesAlias() { text = "PROCESS", value = Priviliege.Process },
            new PrivilegesAlias() { text = "PROXY", value = Priviliege.Proxy },
            new PrivilegesAlias() { text = "REFERENCES", value = Priviliege.References },
            new PrivilegesAlias() { text = "RELOAD", value = Priviliege.Reload },
            new PrivilegesAlias() { text = "REPLICATION CLIENT", value = Priviliege.ReplicationClient },
            new PrivilegesAlias() { text = "REPLICATION SLAVE", value = Priviliege.ReplicationSlave },
            new PrivilegesAlias() { text = "SELECT", value = Priviliege.Select },
            new PrivilegesAlias() { text = "SHOW DATABASES", value = Priviliege.ShowDatabases },
            new PrivilegesAlias() { text = "SHOW VIEW", value = Priviliege.ShowView },
            new PrivilegesAlias() { text = "SHUTDOWN", value = Priviliege.Shutdown },
            new PrivilegesAlias() { text = "SUPER", value = Priviliege.Super },
            new PrivilegesAlias() { text = "TRIGGER", value = Priviliege.Trigger },
            new PrivilegesAlias() { text = "UPDATE", value = Priviliege.Update },
            new PrivilegesAlias() { text = "USAGE", value = Priviliege.Usage },
        };


        /// <summary>
        /// A failing query or read throws out of here, and no partial object is returned.
        /// </summary>
        public static MySqlPrivileges readFromDb(DbAdapterBase adapter)
        {
            var priv = new MySqlPrivileges();
            using (var cmd = adapter.createCommand())
            {
                cmd.CommandText = "SHOW GRANTS";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var line = reader.GetString(0);
                        priv.allowed.Add(parseGrant(line));
                    }
                }
            }

            return priv;
        }


        /// <summary>
        /// Example: "GRANT SELECT, INSERT ON `shop`.* TO ..." gives SELECT at the comma, INSERT at
        /// ON, so privileges = 3, dabaseMask "shop", tableMask null.
        /// </summary>
        private static AllowedAction parseGrant(String line)
        {
            bool grantReached = false;
            bool atReached = false;
            var action = new AllowedAction() { privileges = Priviliege.Usage, dabaseMask = null, tableMask = null };
            String phrase = null;
            foreach (var word in line.Split(new char[] { ' ' }))
            {
                // Only the first GRANT is skipped as the keyword; a later one, as in "GRANT
                // OPTION", is added to the phrase like any other word.
                if (!grantReached && word.Equals("GRANT", StringComparison.OrdinalIgnoreCase))
                {
                    grantReached = true;
                }
                else if (!atReached)
                {
                    // ON is matched case-sensitively, unlike GRANT; a phrase still open when the
                    // line ends without a comma or ON is never looked up.
                    bool on = word.Equals("ON");
                    if (!on)
                        phrase = (phrase is null) ? word : (String.Concat(phrase, " ", word));
                    bool comma = !(phrase is null) && phrase.EndsWith(",");
                    if (comma || on)
                    {
                        // The trailing comma is stripped before lookup; a phrase that matches no
                        // alias exactly, such as one with extra words, adds no flag and is
                        // discarded.
                        if (comma) { phrase = phrase.Substring(0, phrase.Length - 1); }
                        var alias = Aliases.FirstOrDefault(a => a.text.Equals(phrase, StringComparison.OrdinalIgnoreCase));
                        if (alias != null) { action.privileges |= alias.value; }
                        phrase = null;
                    }
                    if (on) { atReached = true; }
                }
                else
                {
                    // Only the word right after ON is read: the first backticked name becomes the
                    // database mask, the second the table mask, e.g. `shop`.`orders` gives "shop"
                    // and "orders".
                    var s = word;
                    int openTick = s.IndexOf('`');
                    int closeTick = s.IndexOf('`', openTick + 1);
                    action.dabaseMask = openTick >= 0 && closeTick > openTick ? s.Substring(openTick + 1, closeTick - openTick - 1) : null;

                    // When no closing tick was found, the table search is skipped and tableMask
                    // ends up null.
                    openTick = closeTick <= 0 ? -1 : s.IndexOf('`', closeTick + 1);
                    closeTick = closeTick <= 0 ? -1 : s.IndexOf('`', openTick + 1);
                    action.tableMask = openTick >= 0 && closeTick > openTick ? s.Substring(openTick + 1, closeTick - openTick - 1) : null;
                    // The TO clause and anything after it are ignored.
                    break;
                }
            }
            return action;
        }


        /// <summary>
        /// Only grants without a database name count, so CREATE on `shop`.* does not allow creating
        /// databases.
        /// </summary>
        public bool canCreateDatabase()
        {
            return allowed.Any(a => a.dabaseMask == null && a.privileges.HasFlag(Priviliege.Create));
        }

        /// <summary>
        /// A database-level grant counts only when its name equals dbName exactly and
        /// case-sensitively; wildcard characters in masks are not interpreted, and a table-level
        /// grant never counts.
        /// </summary>
        public bool canCreateTables(String dbName)
        {
            return allowed.Any(a => ((a.dabaseMask == null) || (a.dabaseMask == dbName && a.tableMask == null))
                                && a.privileges.HasFlag(Priviliege.Create));
        }

        /// <summary>
        /// HasFlag with several bits needs all of them in one entry: INSERT on *.* plus UPDATE,
        /// DELETE on `shop`.* returns false for "shop". Table-level grants count here because
        /// tableMask is not checked.
        /// </summary>
        public bool hasDataWriterRights(String dbName)
        {
            return allowed.Any(a => ((a.dabaseMask == null) || (a.dabaseMask == dbName))
                                && a.privileges.HasFlag(Priviliege.Insert | Priviliege.Update | Priviliege.Delete));
        }

        public bool hasDataReaderRights(String dbName)
        {
            return allowed.Any(a => ((a.dabaseMask == null) || (a.dabaseMask == dbName))
                                && a.privileges.HasFlag(Priviliege.Select));
        }

        /// <summary>
        /// All four of CREATE, ALTER, DROP and CREATE TEMPORARY TABLES must come from one matching
        /// entry.
        /// </summary>
        public bool hasDataDefinitionAdminRights(String dbName)
        {
            return allowed.Any(a => ((a.dabaseMask == null) || (a.dabaseMask == dbName))
                                && a.privileges.HasFlag(Priviliege.Create | Priviliege.Alter | Priviliege.Drop | Priviliege.CreateTemporaryTables));
        }

        /// <summary>
        /// SUPER counts wherever it appears, whatever the database or table mask.
        /// </summary>
        public bool isSuperUser()
        {
            return allowed.Any(a => a.privileges.HasFlag(Priviliege.Super));
        }

        public bool hasExecuteRights(String dbName)
        {
            return allowed.Any(a => ((a.dabaseMask == null) || (a.dabaseMask == dbName))
                                && a.privileges.HasFlag(Priviliege.Execute));
        }
    }
}

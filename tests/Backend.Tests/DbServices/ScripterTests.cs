using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.QueryObjectModel;
using Xunit;

namespace Backend.Tests.DbServices
{
    public class ScripterTests
    {
        /// <summary>
        /// Each row pairs a key of Expected with its scripter.
        /// </summary>
        public static IEnumerable<object[]> Scripters => new[]
        {
            new object[] { "MySql", MySqlScripter.Instance },
            new object[] { "MsSql", PointMsSqlServer.GenericScripter },
        };

        private static YaqlTableQuery SelectWithJoin()
        {
            var query = new YaqlTableQuery(Yaql.schemaTable("Orders", "o"),
                Yaql.join("Customer", "c", Yaql.column("CustomerID", "c").eq(Yaql.column("CustomerID", "o"))));
            query.where(Yaql.column("Status", "o").eq("Open"));
            return query;
        }

        [Theory]
        [MemberData(nameof(Scripters))]
        public void SelectUpdateInsertAndFunctionsAreScriptedForTheDialect(string dialect, SqlScripterBase scripter)
        {
            var select = SelectWithJoin().ToSql(scripter);
            // SQL Server puts the alias after UPDATE and the table in FROM. MySQL names table and
            // alias before SET.
            var update = new CmdUpdate("Orders", "o").set("Status", "Closed")
                .where(Yaql.column("OrderID", "o").eq(5)).getSQL(scripter).Single();
            var insert = new CmdInsert(Yaql.schemaTable("Orders"));
            insert.Columns.Add(Yaql.column("OrderID"));
            insert.FirstRow.Add(Yaql.constant(7));
            var inserted = insert.getSQL(scripter).Single();
            var dateAdd = Yaql.dateAdd(Yaql.column("Created"), Yaql.constant(3), SqlDateInterval.Day).ToSql(scripter);
            // MySQL wraps the mask byte in ASCII() before the bitwise AND. SQL Server applies & to
            // SUBSTRING directly.
            var mask = Yaql.companyIdEq(2, new[] { 1 }, hasCompanyMask: true).ToSql(scripter);
            var year = Yaql.datePart(SqlDateInterval.Year, Yaql.column("Created")).ToSql(scripter);
            var andOr = Yaql.and(new[] { Yaql.column("A").eq(1), Yaql.column("B").eq(2).or(Yaql.column("C").eq(3)) }).ToSql(scripter);

            // The array order must match the order of each Expected entry.
            Assert.Equal(Expected[dialect], new[] { select, update, inserted, dateAdd, mask, year, andOr });
        }

        /// <summary>
        /// Exact strings, including the double spaces in both UPDATE lines and the MsSql DatePart
        /// abbreviation.
        /// </summary>
        private static readonly Dictionary<string, string[]> Expected = new Dictionary<string, string[]>
        {
            ["MySql"] = new[]
            {
                "(SELECT * FROM `Orders` `o` INNER JOIN `Customer` `c` ON(`c`.`CustomerID` = `o`.`CustomerID`) WHERE `o`.`Status` = 'Open')",
                "UPDATE `Orders` `o`  SET `o`.`Status` = 'Closed' WHERE `o`.`OrderID` = 5",
                "INSERT INTO `Orders` (`OrderID`) VALUES (7)",
                "Date_Add(`Created`, INTERVAL 3 Day)",
                "(`CompanyID` = 2 OR `CompanyID` IN (1) AND 8 = ASCII(SUBSTRING(`CompanyMask`, 1, 1)) & 8)",
                "YEAR(`Created`)",
                "(`A` = 1) AND ((`B` = 2) OR (`C` = 3))",
            },
            ["MsSql"] = new[]
            {
                "(SELECT * FROM [Orders] [o] INNER JOIN [Customer] [c] ON([c].[CustomerID] = [o].[CustomerID]) WHERE [o].[Status] = 'Open')",
                "UPDATE [o] SET [o].[Status] = 'Closed' FROM [Orders] [o]  WHERE [o].[OrderID] = 5",
                "INSERT INTO [Orders] ([OrderID]) VALUES (7)",
                "DateAdd(Day, 3, [Created])",
                "([CompanyID] = 2 OR [CompanyID] IN (1) AND 8 = SUBSTRING([CompanyMask], 1, 1) & 8)",
                "DatePart(yyyy, [Created])",
                "([A] = 1) AND (([B] = 2) OR ([C] = 3))",
            },
        };
    }
}

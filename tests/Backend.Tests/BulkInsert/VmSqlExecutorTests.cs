/*
 * Tests VmSqlExecutor, which runs batches made by the SQL Server scripter on MySQL and PostgreSQL
 * points. One test checks that a comment attribute such as --[Skip] or --[Native] above a batch
 * decides whether the batch runs. The theory runs SQL Server style scripts and compares the values
 * left in table R with the expected text. Each test first splits its script into batches at GO
 * lines with ScriptIntoBatches. It then passes those batches to execute with a fresh
 * ExecutionContext and the default pipeline.
 */
using Backend.Tests.Support;
using JALMEFEN.BulkInsert.Installer;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.PgSql;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.QueryObjectModel;
using System.Linq;
using Xunit;

namespace Backend.Tests.BulkInsert
{
    public class VmSqlExecutorTests
    {
        [Fact]
        public void AttributesChooseTheBatchPipeline()
        {
            var point = new PointMySql(TestDatabases.CreateMySql(siteTables: true));
            // Only the --[Native] batch is expected to run. --[Skip] and --[mysql:pg:Skip] skip
            // theirs, and --[Abort] stops the run, so the plain batch after it never runs.
            var batches = PointMsSqlServer.GenericScripter.ScriptIntoBatches(
                "--[Skip]\nCREATE TABLE Skipped (A int NULL)\nGO\n" +
                "--[Native]\nCREATE TABLE native_made (a INT NULL) ENGINE=InnoDB\nGO\n" +
                "--[mysql:pg:Skip]\nCREATE TABLE SkippedOnBoth (A int NULL)\nGO\n" +
                "--[Abort]\nCREATE TABLE Aborted (A int NULL)\nGO\n" +
                "CREATE TABLE AfterAbort (A int NULL)\nGO\n", "patch");

            new VmSqlExecutor(point) { UpdateID = 1 }.execute(batches, new ExecutionContext(), BatchExecutionPipeline.Default);

            // The cache is cleared so the TableExists checks below reflect the tables made by
            // execute.
            point.SchemaReader.ClearCache();
            Assert.True(point.Schema.TableExists("native_made"));
            Assert.False(point.Schema.TableExists("Skipped"));
            Assert.False(point.Schema.TableExists("SkippedOnBoth"));
            Assert.False(point.Schema.TableExists("Aborted"));
            Assert.False(point.Schema.TableExists("AfterAbort"));
            // UPScripts is expected to hold exactly one ExecuteMethod value, "Native". Skipped and
            // aborted batches leave no row there.
            var methods = point.selectVector(new YaqlVectorQuery(Yaql.schemaTable("UPScripts")) { Column = Yaql.column("ExecuteMethod") }, databaseInvariant: false);
            Assert.Equal(new[] { "Native" }, methods);
        }

        [Theory]
        [InlineData("mysql", "IF 1 = 1\nBEGIN\n INSERT INTO R (V) VALUES (1)\nEND\nIF @@ROWCOUNT = 1 INSERT INTO R (V) VALUES (2)\n", "1,2")]
        [InlineData("mysql", "DECLARE @n int\nSELECT @n = A FROM Src GROUP BY A HAVING COUNT(A) > 1\nIF @n IS NULL INSERT INTO R (V) VALUES (9)\nIF EXISTS (SELECT A FROM Src GROUP BY A HAVING COUNT(A) > 1) INSERT INTO R (V) VALUES (8)\n", "9")]
        [InlineData("mysql", "INSERT INTO R (V) SELECT CAST(A - 2 AS int) FROM Src\n", "-1")]
        [InlineData("pgsql", "DECLARE @d int = -3\nINSERT INTO R (V) SELECT -@d FROM Src\n", "3")]
        [InlineData("mysql", "INSERT INTO R (V) VALUES (1)\nINSERT INTO R (V) VALUES (5)\nGO\nDELETE r FROM R r CROSS APPLY Src d WHERE d.A = r.V\n", "5")]
        [InlineData("mysql", "DECLARE @s varchar(60) = 'INSERT INTO R (V) VALUES (1)'\nEXEC (@s)\nEXEC sp_executesql @s\nEXEC ('INSERT INTO R (V) ' + 'VALUES (3)')\nIF @s IS NOT NULL INSERT INTO R (V) VALUES (2)\n", "1,1,2,3")]
        [InlineData("mysql", "DECLARE @m decimal(9,2) = 1.5, @t datetime\nSELECT @t = T FROM Src\nIF @m + 1 = 2.5 INSERT INTO R (V) VALUES (1)\nIF @m = 2 INSERT INTO R (V) VALUES (2)\nIF @t < GETDATE() INSERT INTO R (V) VALUES (3)\nIF -@m > -1.6 INSERT INTO R (V) VALUES (4)\n", "1,3,4")]
        [InlineData("mysql", "DECLARE @c int = CASE WHEN 1 = 2 THEN 1 END\nIF CONCAT('a', @c) = 'a' INSERT INTO R (V) VALUES (1)\nIF 'abc' NOT LIKE 'x%' INSERT INTO R (V) VALUES (2)\nIF @c LIKE '1' OR @c IS NULL INSERT INTO R (V) VALUES (3)\n", "1,2,3")]
        [InlineData("mysql", "INSERT INTO Src (B) VALUES (200)\nINSERT INTO R (V) SELECT B FROM Src WHERE B IS NOT NULL\n", "200")]
        [InlineData("mysql", "INSERT INTO Company (CompanyID, V) VALUES (1, 6)\nEXEC pp_SmartExecuteSql N'INSERT INTO R (V) SELECT d.V FROM Company d JOIN Company ON Company.CompanyID = d.CompanyID'\n", "6")]
        public void StatementsGiveTheirSqlServerResults(string dbms, string script, string expected)
        {
            PointDbmsBase point = dbms == "mysql" ? new PointMySql(TestDatabases.CreateMySql(siteTables: true)) : new PointPgSql(TestDatabases.CreatePg(siteTables: true));
            var executor = new VmSqlExecutor(point) { UpdateID = 1 };
            // Two scripts run in order. The first makes R, Src and Company, and the second seeds
            // one Src row with A = 1 and then appends the case script. For example, CAST(A - 2 AS
            // int) gives 1 - 2 = -1. In the decimal case, @m = 1.5 makes @m + 1 = 2.5 true and
            // -1.5 > -1.6 true, so the case expects 1,3,4.
            foreach (var sql in new[] { "CREATE TABLE R (V int NULL)\nGO\nCREATE TABLE Src (A int NULL, T datetime NULL, B tinyint NULL)\nGO\nCREATE TABLE Company (CompanyID int NOT NULL, ParentCompanyID int NULL, V int NULL)\nGO\n", "INSERT INTO Src (A, T) VALUES (1, '2024-05-06')\nGO\n" + script + "GO\n" })
            {
                // As SqlFilePatcher does, the cached schema is cleared after the tables are made.
                point.SchemaReader.ClearCache();
                executor.execute(PointMsSqlServer.GenericScripter.ScriptIntoBatches(sql, "patch"), new ExecutionContext(), BatchExecutionPipeline.Default);
            }

            var values = point.selectVector<int>(new YaqlVectorQuery(Yaql.schemaTable("R")) { Column = Yaql.column("V") }, databaseInvariant: false);
            // Values are sorted before joining, so the order in which rows were inserted does not
            // affect the comparison.
            Assert.Equal(expected, string.Join(",", values.OrderBy(v => v)));
        }
    }
}

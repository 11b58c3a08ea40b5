using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.Tests.Support;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Points.PgSql;
using JALMEFEN.DbServices.QueryObjectModel;
using Xunit;

namespace Backend.Tests.Verbs
{
    [Collection("PatchTool")]
    public class SqlVerbTests
    {
        /// <summary>
        /// The same script runs on MySQL and PostgreSQL. It has six GO-separated batches, so six
        /// UPScripts rows. The UPDATE join turns Price 150 into 225, and the Stock default fills 5
        /// into the existing row, giving "1:225:5".
        /// </summary>
        private const string PatchSql = @"CREATE TABLE Item (ItemID int NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Price int NULL)
GO
CREATE TABLE ItemPrice (ItemID int NOT NULL PRIMARY KEY, NewPrice int NOT NULL)
GO
INSERT INTO Item (ItemID, Name, Price) VALUES (1, 'Bolt', 150)
INSERT INTO ItemPrice (ItemID, NewPrice) VALUES (1, 225)
GO
UPDATE i SET Price = p.NewPrice FROM Item i INNER JOIN ItemPrice p ON p.ItemID = i.ItemID
GO
ALTER TABLE Item ADD Stock int NOT NULL DEFAULT 5
GO
CREATE INDEX Item_Name ON Item (Name)
GO
";
        /// <summary>
        /// Two batches, so two UPScripts rows once rolled back.
        /// </summary>
        private const string RollbackSql = "DROP TABLE ItemPrice\nGO\nDROP TABLE Item\nGO\n";

        private readonly PatchToolFixture _tool;

        public SqlVerbTests(PatchToolFixture tool) => _tool = tool;

        private (string Site, PointDbmsBase Point) MakeSite(string name, string dbms, string version)
        {
            var connection = dbms == "mysql" ? TestDatabases.CreateMySql(siteTables: true) : TestDatabases.CreatePg(siteTables: true);
            var site = _tool.MakeSite(name, dbms, connection, version);
            File.WriteAllText(Path.Combine(site, "Bin", "Extra.dll"), "old dll");
            return (site, dbms == "mysql" ? new PointMySql(connection) : new PointPgSql(connection));
        }

        private static List<string> Select(PointDbmsBase point, string table, params string[] columns)
        {
            // The tool changes the schema in its own process, so cached schema info would be
            // stale.
            point.SchemaReader.ClearCache();
            if (!point.Schema.TableExists(table))
            {
                // null means the table does not exist, unlike an empty list, which means no rows.
                return null;
            }
            var header = point.Schema.GetTable(table);
            var query = new YaqlTableQuery(Yaql.schemaTable(table));
            query.Columns.AddRange(columns.Select(c => (YaqlScalarAlilased)Yaql.column(c)));
            // Each row joins its columns with ":", and rows are sorted so the order rows come back
            // in does not matter.
            return point.selectTable(query, columns.Select(header.getColumnByName).ToList())
                .Select(r => string.Join(":", r)).OrderBy(r => r).ToList();
        }

        [Theory]
        [InlineData("mysql")]
        [InlineData("pgsql")]
        public void PatchRunsTheDatabasePatchAndRollbackUndoesIt(string dbms)
        {
            // Each DBMS case uses its own build, so the two runs do not share one patch.
            var (site, point) = MakeSite("sql-" + dbms, dbms, dbms == "mysql" ? "26.220.0001" : "26.221.0001");
            var build = dbms == "mysql" ? "26.220.0001" : "26.221.0001";
            _tool.MakePatch(build + "-1", ("Bin/Extra.dll", "new dll"), ("sql/patch.sql", PatchSql), ("sql/rollback.sql", RollbackSql));

            Assert.Equal(0, _tool.PatchTool("patch", "-p", site).ExitCode);
            Assert.Equal(new[] { "1:225:5" }, Select(point, "Item", "ItemID", "Price", "Stock"));
            // Names are lowercased because PostgreSQL folds unquoted names.
            Assert.Contains(point.Schema.GetTable("Item").Indices, i => i.Columns.Single().Name.ToLower() == "name");
            Assert.Equal(6, Select(point, "UPScripts", "ScriptHash").Count);

            Assert.Equal(0, _tool.PatchTool("rollback", "-p", site).ExitCode);
            Assert.Null(Select(point, "Item", "ItemID"));
            Assert.Equal("old dll", File.ReadAllText(Path.Combine(site, "Bin", "Extra.dll")));
            // Only the rollback script's own batches stay recorded.
            Assert.Equal(2, Select(point, "UPScripts", "ScriptHash").Count);
        }

        [Fact]
        public void PatchDatabaseRunsOnlyTheSqlOfTheInstalledPatchAndSkipsAppliedBatches()
        {
            var (site, point) = MakeSite("patch-database", "mysql", "26.222.0001");
            var patch = _tool.MakePatch("26.222.0001-1", ("Bin/Extra.dll", "new dll"), ("sql/patch.sql", PatchSql), ("sql/rollback.sql", RollbackSql));
            // Copying patch.json marks the patch as installed without its files, so only its SQL
            // runs.
            File.Copy(Path.Combine(patch, "patch.json"), Path.Combine(site, "Bin", "patch.json"));

            Assert.Equal(0, _tool.PatchTool("patchDatabase", "-p", site).ExitCode);
            Assert.Equal(new[] { "1:225" }, Select(point, "Item", "ItemID", "Price"));
            Assert.Equal("old dll", File.ReadAllText(Path.Combine(site, "Bin", "Extra.dll")));

            // Batches already applied are skipped, so the count stays at six.
            Assert.Equal(0, _tool.PatchTool("patchDatabase", "-p", site).ExitCode);
            Assert.Equal(6, Select(point, "UPScripts", "ScriptHash").Count);
        }

        [Fact]
        public void AFailingBatchStopsThePatchWithoutRunningRollbackSql()
        {
            var (site, point) = MakeSite("sql-failing", "mysql", "26.223.0001");
            _tool.MakePatch("26.223.0001-1", ("Bin/Extra.dll", "new dll"),
                ("sql/patch.sql", "CREATE TABLE Item (ItemID int NOT NULL PRIMARY KEY)\nGO\nINSERT INTO Missing (A) VALUES (1)\nGO\nCREATE TABLE Later (A int NULL)\nGO\n"),
                ("sql/rollback.sql", "DROP TABLE Item\nGO\n"));

            Assert.Equal(1, _tool.PatchTool("patch", "-p", site).ExitCode);

            // The SQL patch is not counted as applied, so rollback.sql does not drop the table of the first batch.
            Assert.Empty(Select(point, "Item", "ItemID"));
            // The batch after the failing one never runs.
            Assert.Null(Select(point, "Later", "A"));
            Assert.Empty(Select(point, "UPHistory", "UpdateID"));
            Assert.Equal("old dll", File.ReadAllText(Path.Combine(site, "Bin", "Extra.dll")));
        }

        [Fact]
        public void ADatabasePatchIsRefusedOnPostgreSqlBefore26200()
        {
            // Build 26.100 is below 26.200, so on PostgreSQL neither the SQL nor the files are
            // applied.
            var (site, point) = MakeSite("old-pgsql", "pgsql", "26.100.0001");
            _tool.MakePatch("26.100.0001-1", ("Bin/Extra.dll", "new dll"), ("sql/patch.sql", PatchSql), ("sql/rollback.sql", RollbackSql));

            Assert.Equal(1, _tool.PatchTool("patch", "-p", site).ExitCode);
            Assert.Null(Select(point, "Item", "ItemID"));
            Assert.Equal("old dll", File.ReadAllText(Path.Combine(site, "Bin", "Extra.dll")));
        }
    }
}

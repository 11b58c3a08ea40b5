using System.Collections.Generic;
using System.Linq;
using Backend.Tests.Support;
using JALMEFEN.BulkInsert.Installer;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.PgSql;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.QueryObjectModel;
using Xunit;

namespace Backend.Tests.BulkInsert
{
    public class VmSqlExecutorTests
    {
        internal const string Script = @"CREATE TABLE Item (ItemID int NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Price int NULL)
GO
CREATE TABLE ItemPrice (ItemID int NOT NULL PRIMARY KEY, NewPrice int NOT NULL)
GO
INSERT INTO Item (ItemID, Name, Price) VALUES (1, 'Bolt', 150)
INSERT INTO Item (ItemID, Name, Price) VALUES (2, 'Nut', 50)
INSERT INTO ItemPrice (ItemID, NewPrice) VALUES (1, 225)
GO
UPDATE i SET Price = p.NewPrice FROM Item i INNER JOIN ItemPrice p ON p.ItemID = i.ItemID
GO
ALTER TABLE Item ADD Stock int NOT NULL DEFAULT 5
GO
CREATE INDEX Item_Name ON Item (Name)
GO
";

        public static IEnumerable<object[]> Points => new[]
        {
            new object[] { "MySql" },
            new object[] { "PgSql" },
        };

        internal static PointDbmsBase NewSitePoint(string dbms) => dbms == "MySql"
            ? new PointMySql(TestDatabases.CreateMySql(siteTables: true))
            : new PointPgSql(TestDatabases.CreatePg(siteTables: true));

        // The pipeline SqlFilePatcher passes for the point.
        private static BatchExecutionPipeline PatchToolPipeline(PointDbmsBase point) => point.Platform.HasFlag(DbmsPlatform.MySql)
            ? BatchExecutionPipeline.SqlServerWideVariablesWithStaticCorrections
            : BatchExecutionPipeline.Default;

        [Theory]
        [MemberData(nameof(Points))]
        public void ScriptRunsTranslatedAndASecondRunSkipsTheAppliedBatches(string dbms)
        {
            var point = NewSitePoint(dbms);
            // As SqlFilePatcher does, the schema cache is refreshed after each schema-changing batch.
            for (int run = 0; run < 2; run++)
            {
                foreach (var batch in PointMsSqlServer.GenericScripter.ScriptIntoBatches(Script, "patch"))
                {
                    new VmSqlExecutor(point) { UpdateID = 1 }.execute(new List<ScriptBatch> { batch }, new ExecutionContext(), PatchToolPipeline(point));
                    point.SchemaReader.ClearCache();
                }
            }

            var item = point.Schema.GetTable("Item");
            Assert.NotNull(item.getColumnByName("Stock"));
            Assert.Contains(item.Indices, i => !i.IsPrimaryKey && i.Columns.Single().Name.Equals("Name", System.StringComparison.OrdinalIgnoreCase));
            var query = new YaqlTableQuery(Yaql.schemaTable("Item"));
            query.Columns.AddRange(new YaqlScalarAlilased[] { Yaql.column("ItemID"), Yaql.column("Price"), Yaql.column("Stock") });
            var rows = point.selectTable(query, new List<TableColumn> { item.getColumnByName("ItemID"), item.getColumnByName("Price"), item.getColumnByName("Stock") })
                .OrderBy(r => System.Convert.ToInt32(r[0])).Select(r => $"{r[0]}:{r[1]}:{r[2]}").ToList();
            Assert.Equal(new[] { "1:225:5", "2:50:5" }, rows);
            var hashes = point.selectVector(new YaqlVectorQuery(Yaql.schemaTable("UPScripts")) { Column = Yaql.column("ScriptHash") }, databaseInvariant: false);
            Assert.Equal(6, hashes.Count);
            Assert.Equal(6, hashes.Distinct().Count());
        }
    
        [Fact]
        public void AFailingBatchStopsTheScriptWhenThePatchToolObserverInterrupts()
        {
            var point = NewSitePoint("MySql");
            var batches = PointMsSqlServer.GenericScripter.ScriptIntoBatches("INSERT INTO Missing (A) VALUES (1)\nGO\nCREATE TABLE Later (A int NULL)\nGO\n", "patch");
            var context = new ExecutionContext(new PatchTool.SqlServices.LoggingExecutionObserver(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance));

            Assert.ThrowsAny<System.Exception>(() => new VmSqlExecutor(point) { UpdateID = 1 }.execute(batches, context, BatchExecutionPipeline.Default));
            point.SchemaReader.ClearCache();
            Assert.False(point.Schema.TableExists("Later"));
        }
    
        [Fact]
        public void AttributesChooseTheBatchPipeline()
        {
            var point = NewSitePoint("MySql");
            var batches = PointMsSqlServer.GenericScripter.ScriptIntoBatches(
                "--[Skip]\nCREATE TABLE Skipped (A int NULL)\nGO\n" +
                "--[Native]\nCREATE TABLE native_made (a INT NULL) ENGINE=InnoDB\nGO\n" +
                "--[Abort]\nCREATE TABLE Aborted (A int NULL)\nGO\n" +
                "CREATE TABLE AfterAbort (A int NULL)\nGO\n", "patch");

            new VmSqlExecutor(point) { UpdateID = 1 }.execute(batches, new ExecutionContext(), BatchExecutionPipeline.Default);

            point.SchemaReader.ClearCache();
            Assert.True(point.Schema.TableExists("native_made"));
            Assert.False(point.Schema.TableExists("Skipped"));
            Assert.False(point.Schema.TableExists("Aborted"));
            Assert.False(point.Schema.TableExists("AfterAbort"));
            var methods = point.selectVector(new YaqlVectorQuery(Yaql.schemaTable("UPScripts")) { Column = Yaql.column("ExecuteMethod") }, databaseInvariant: false);
            Assert.Equal(new[] { "Native" }, methods);
        }
    }
}

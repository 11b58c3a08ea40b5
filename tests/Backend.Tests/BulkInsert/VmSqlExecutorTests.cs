using Backend.Tests.Support;
using JALMEFEN.BulkInsert.Installer;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.QueryObjectModel;
using Xunit;

namespace Backend.Tests.BulkInsert
{
    public class VmSqlExecutorTests
    {
        [Fact]
        public void AttributesChooseTheBatchPipeline()
        {
            var point = new PointMySql(TestDatabases.CreateMySql(siteTables: true));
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

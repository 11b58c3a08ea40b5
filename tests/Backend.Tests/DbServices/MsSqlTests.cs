using System.Data;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MsSql.NativeMetadata;
using Xunit;

namespace Backend.Tests.DbServices
{
    public class MsSqlTests
    {
        [Fact]
        public void GenericScripterSplitsOnGoAndHashesTheBatchBody()
        {
            // A lower-case go with spaces still splits. The empty batch between it and the next GO
            // is dropped, so there are three batches.
            var batches = PointMsSqlServer.GenericScripter.ScriptIntoBatches(
                "--[VmSql]\nUPDATE A SET X = 1\nGO\n-- a note\nCREATE TABLE B (C int NULL)\n  go  \n\nGO\nUPDATE A SET X = 1\n", "patch");

            Assert.Equal(3, batches.Count);
            Assert.Equal("UPDATE A SET X = 1", batches[0].SqlScript);
            Assert.Equal("--[VmSql]", batches[0].RawAttributesComments);
            Assert.Equal(1, batches[0].Source.lineNumber);
            Assert.Equal("CREATE TABLE B (C int NULL)", batches[1].SqlScript);
            Assert.Equal("-- a note", batches[1].RawAttributesComments);
            Assert.Equal(4, batches[1].Source.lineNumber);
            // The hash is 64 lower-case hex digits.
            Assert.Matches("^[0-9a-f]{64}$", batches[0].Hash);
            // Only the body (and a Method directive) makes the hash: pipeline directives and
            // comments don't, so a batch keeps its UPScripts row when they change.
            Assert.Equal(batches[0].Hash, batches[2].Hash);
            Assert.NotEqual(batches[0].Hash, batches[1].Hash);
            var commented = PointMsSqlServer.GenericScripter.ScriptIntoBatches("-- other note\nUPDATE A SET X = 1", "patch");
            Assert.Equal(batches[2].Hash, commented[0].Hash);
        }

        [Theory]
        [InlineData(56, SqlDbType.Int)]
        [InlineData(106, SqlDbType.Decimal)]
        [InlineData(240, SqlDbType.Udt)]
        public void NativeTypeCodesMapToSqlDbTypes(byte code, SqlDbType expected)
        {
            Assert.Equal(expected, ColumnReader.fromNativeType(code));
        }
    }
}

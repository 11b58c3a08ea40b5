using System.Collections.Generic;
using System.Data;
using System.Linq;
using Backend.Tests.Support;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.PgSql;
using JALMEFEN.DbServices.QueryObjectModel;
using Xunit;

namespace Backend.Tests.DbServices
{
    public class PgSqlPointTests
    {
        [Fact]
        public void CommandsRunOnPostgreSqlAndTheSchemaReadsBack()
        {
            var point = new PointPgSql(TestDatabases.CreatePg(siteTables: false));
            var context = new ExecutionContext();

            var customer = new TableHeader("Customer");
            customer.Columns.Add(new TableColumn("CustomerID") { Type = SqlDbType.Int, Identity = true });
            customer.Columns.Add(new TableColumn("Name") { Type = SqlDbType.NVarChar, Size = 50, IsNullable = true });
            customer.Indices.Add(TableIndex.primaryKey("PK_Customer", "CustomerID"));
            var orders = new TableHeader("Orders");
            orders.Columns.Add(new TableColumn("OrderID") { Type = SqlDbType.Int });
            orders.Columns.Add(new TableColumn("CustomerID") { Type = SqlDbType.Int });
            orders.Columns.Add(new TableColumn("Status") { Type = SqlDbType.NVarChar, Size = 10, IsNullable = true });
            orders.Indices.Add(TableIndex.primaryKey("PK_Orders", "OrderID"));
            point.executeSingleCommand(new CmdTableCreate(customer, point.DbmsVersion), context);
            point.executeSingleCommand(new CmdTableCreate(orders, point.DbmsVersion), context);

            // CustomerID is identity, so only Name is inserted. Acme gets 1, which the order row
            // then refers to.
            point.executeSingleCommand(new CmdInsert(Yaql.schemaTable("Customer")) { Columns = { "Name" }, FirstRow = { Yaql.constant("Acme") } }, context);
            point.executeSingleCommand(new CmdInsert(Yaql.schemaTable("Orders")) { Columns = { "OrderID", "CustomerID", "Status" }, FirstRow = { Yaql.constant(7), Yaql.constant(1), Yaql.constant("Open") } }, context);
            point.executeSingleCommand(new CmdUpdate(Yaql.schemaTable("Orders")).set("Status", "Closed")
                .where(Yaql.eq(Yaql.column("OrderID"), 7)), context);

            var query = new YaqlTableQuery(Yaql.schemaTable("Orders", "o"),
                Yaql.join("Customer", "c", Yaql.eq(Yaql.column("CustomerID", "c"), Yaql.column("CustomerID", "o"))));
            query.Columns.AddRange(new YaqlScalarAlilased[] { Yaql.column("Name", "c"), Yaql.column("Status", "o") });
            // The column list gives the types used to read the two selected values.
            var rows = point.selectTable(query, new List<TableColumn> { customer.Columns[1], orders.Columns[2] }).ToList();
            Assert.Equal(new object[] { "Acme", "Closed" }, Assert.Single(rows));

            var added = new TableColumn("Amount") { Type = SqlDbType.Decimal, Precision = 10, Scale = 2, IsNullable = true };
            point.executeSingleCommand(new CmdColumnCreate(orders, point.DbmsVersion) { definition = added }, context);
            var index = TableIndex.key("Orders_Status", "Status");
            point.executeSingleCommand(new CmdIndexCreate(index, orders), context);

            // Clear the cache, or a schema read before the new column and index could be returned.
            point.SchemaReader.ClearCache();
            var read = point.Schema.GetTable("Orders");
            // Names read back in lower case, while getColumnByName("Amount") still finds amount,
            // so the lookup ignores case.
            Assert.Equal(new[] { "orderid", "customerid", "status", "amount" }, read.Columns.Select(c => c.Name));
            Assert.Equal(SqlDbType.Decimal, read.getColumnByName("Amount").Type);
            Assert.Contains(read.Indices, i => i.IsPrimaryKey && i.Columns.Single().Name == "orderid");
            Assert.Contains(read.Indices, i => !i.IsPrimaryKey && i.Columns.Single().Name == "status");
            Assert.True(point.Schema.GetTable("Customer").getColumnByName("CustomerID").Identity);

            // The index is dropped first, then the column it does not use, then the table.
            point.executeSingleCommand(new CmdIndexDrop("Orders", index), context);
            point.executeSingleCommand(new CmdColumnDrop { TableName = "Orders", Name = "Amount" }, context);
            point.executeSingleCommand(new CmdTableDrop("Orders"), context);
            point.SchemaReader.ClearCache();
            Assert.False(point.Schema.TableExists("Orders"));
        }
    }
}

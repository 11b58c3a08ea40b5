/*
 * An MS SQL database point that connects to nothing. Platform is the only member that returns a
 * value; every other overridden property and method throws NotSupportedException. It can be passed
 * wherever a PointDbmsBase is required, as long as the caller reads nothing but the platform.
 */
using System;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

namespace PatchTool.SqlServices
{
    public class EmptyDbPoint : PointDbmsBase
    {
        public override string DbName => throw new NotSupportedException();

        public override string DbHost => throw new NotSupportedException();

        public override SchemaTransformerBase SchemaTransformer => throw new NotSupportedException();

        public override SqlScripterBase Scripter => throw new NotSupportedException();

        public override SchemaReaderBase SchemaReader => throw new NotSupportedException();

        /// <summary>
        /// This is the one member callers may read. It reports MS SQL without opening any
        /// connection.
        /// </summary>
        public override DbmsPlatform Platform => DbmsPlatform.MsSql;

        protected override SqlScripterBase ScripterGeneric => throw new NotSupportedException();

        public EmptyDbPoint() : base(false, false)
        {
        }

        /// <summary>
        /// All capability checks, schema, scripting and data-reading members below fail at call
        /// time. Any code path that reaches them with this instance stops with
        /// NotSupportedException.
        /// </summary>
        public override bool CanCreatePartitions()
        {
            throw new NotSupportedException();
        }

        public override ITableAdapter createTableAdapter(YaqlTable table, TableHeader th)
        {
            throw new NotSupportedException();
        }

        public override ValrirexDbKeeperBase getDbKeeper()
        {
            throw new NotSupportedException();
        }

        public override bool IsCorrectSQLServerVersion()
        {
            throw new NotSupportedException();
        }

        public override bool isDbmsFullTextCapable()
        {
            throw new NotSupportedException();
        }

        public override bool IsServerSettingCorrect()
        {
            throw new NotSupportedException();
        }

        public override bool IsTransactionIsolationModeCorrect()
        {
            throw new NotSupportedException();
        }

        public override object readColumnInDataReader(IDataReader dr, SqlDbType dataType, int i)
        {
            throw new NotSupportedException();
        }

        protected override bool isDatabaseCreated(string name = null)
        {
            throw new NotSupportedException();
        }
    }
}

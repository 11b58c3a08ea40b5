/*
 * Removes rows whose CompanyMask is all zero bytes from the transfer and reports each one through
 * a callback instead. The header pass finds the mask column, maps the primary-key columns other
 * than CompanyID to header positions, and builds one condition shared by all such rows. The key
 * values of each matching row go to the callback together with that condition.
 */
using JALMEFEN.BulkInsert.Provider.TransferTriggers;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.BulkInsert.Provider
{
    public class TransferTriggerOnZeroMask : ITransferTrigger
    {
        protected YaqlCondition keysPredicate;
        protected readonly List<string> pkColumns;
        protected int[] pkProjection;
        protected readonly List<int> parents;
        private readonly Action<object[], YaqlCondition> fnCallbackForMaskEqualZero;
        private int ixCompanyMask = -1;

        public TransferTriggerOnZeroMask(Action<object[], YaqlCondition> fnCallbackForMaskEqualZero, TableIndex primaryKey, IEnumerable<int> parents)
        {
            this.fnCallbackForMaskEqualZero = fnCallbackForMaskEqualZero;
            // CompanyID is left out of the key because the condition below matches it against the
            // parent list instead.
            this.pkColumns = primaryKey.Columns.Where(c => !c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)).Select(c => c.Name).ToList();
            this.pkProjection = new int[pkColumns.Count];
            this.parents = parents.ToList();
        }
        public bool WillTransformHeader(List<TableColumn> header)
        {
            ixCompanyMask = header.FindIndex(c => c.Name.Equals("CompanyMask", StringComparison.OrdinalIgnoreCase));

            pkProjection = pkColumns.Select(cn => PxDataRows.IndexOfColumn(header, cn)).ToArray();

            // Parameter names are the positions 0,1,... of pkColumns, matching the order of the
            // values passed to the callback. Example: parents 2 and 3 make CompanyID match 2, 3,
            // -2 or -3.
            keysPredicate = Yaql.and(
                Yaql.and(pkColumns.Select((cn, ix) => Yaql.eq(Yaql.column(cn, null), Yaql.required(ix.ToString())))),
                Yaql.isIn(Yaql.column("CompanyID", null), parents.Union(parents.Select(a => -a))));

            return ixCompanyMask >= 0;
        }

        public TransferTriggerDecision MakeDecisionForRow(object[] row)
        {
            if (ixCompanyMask < 0)
                return TransferTriggerDecision.Continue;

            // A non-byte[] or null mask makes mask null, and the row then continues.
            var mask = row[ixCompanyMask] as byte[];
            // An empty array has no non-zero byte, so it counts as a zero mask.
            if (mask == null || mask.Any(b => b != 0))
                return TransferTriggerDecision.Continue;

            var parameters = new object[pkProjection.Length];

            for (var i = 0; i < pkProjection.Length; i++)
                parameters[i] = row[pkProjection[i]] ;

            fnCallbackForMaskEqualZero(parameters, keysPredicate);

            return TransferTriggerDecision.SkipToNextRow;
        }

    }
}

/*
 * Builds and runs lists of database commands that maintain a multi-tenant schema. The work covers
 * deleting, copying and inserting companies, widening and repairing CompanyMask columns, locking
 * the database and recording update history. Most public methods assemble a List<CommandBase> from
 * schema headers and company lists read through Point, then pass it to execute, which runs it
 * through the open transaction scope, an external session, a fresh session or Point itself.
 * processTables surrounds per-table commands with commands that switch constraints, triggers and
 * full-text indexes off before and on after, for MySQL, PostgreSQL and the Point's own dialect. A
 * nested TemplateManager, held in a static field, is filled by BeforeDataReplacement and read
 * later by GetRidOfParentOrphants. Subclasses supply table splitting, database size and full-text
 * scripts, and MaintFromPoint picks the subclass from the Point's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using JALMEFEN.BulkInsert.Installer;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Complex;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.DbReports;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MsSql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using Serilog;
using MySqlCommands = JALMEFEN.DbServices.Points.MySql.Commands;
using PgSqlCommands = JALMEFEN.DbServices.Points.PgSql.Commands;

namespace JALMEFEN.BulkInsert
{
    /// <summary>
    /// DBMS-independent part of maintaining Valrirex schemas for InitializeTool and DatabaseUpGrade
    /// </summary>
    public abstract class DbmsMaintenance
    {
        /// <summary>
        /// Pairs one row filter, which selects a bunch of rows by their primary key values, with
        /// the data sets extracted under that filter for each child company, keyed by company ID.
        /// </summary>
        public class BunchData
        {
            public YaqlCondition rowFilter;
            /// <summary>
            /// Child company ID to that child's extracted data under rowFilter.
            /// </summary>
            public Dictionary<int, PxDataSet> data;
            public BunchData(YaqlCondition f)
            {
                this.rowFilter = f;
                this.data = new Dictionary<int, PxDataSet>();
            }
            public void Add(int companyId, PxDataSet ds)
            {
                // Indexer assignment, not Dictionary.Add, so a second Add for the same company
                // replaces the earlier data set instead of throwing.
                this.data[companyId] = ds;
            }
        }

        /// <summary>
        /// Holds the stable-sharing export templates keyed by root table, and the bunches that
        /// CloneChangedBunches cloned from a parent into a child. The working instance lives in the
        /// outer class's static TmplMgr field, so the two static steps share it across calls.
        /// </summary>
        private class TemplateManager
        {
            public Dictionary<string, ExportTemplate> templates;
            /// <summary>
            /// Nested as parent company ID, then template root table, then bunch key, then
            /// BunchData holding the filter and the affected children.
            /// </summary>
            public Dictionary<int, Dictionary<string, Dictionary<string, BunchData>>> changedBunches;

            private TemplateManager()
            {
                templates = new Dictionary<string, ExportTemplate>();
                changedBunches = new Dictionary<int, Dictionary<string, Dictionary<string, BunchData>>>();
            }

            /// <summary>
            /// Assigns the new manager to the static TmplMgr field as well as returning it, so
            /// CloneChangedBunches can read it right after this call.
            /// </summary>
            public static TemplateManager ReadTemplates(string dirName, PointDbmsBase Point, ExecutionContext context)
            {
                TmplMgr = new TemplateManager();
                try
                {
                    // Directory.GetFiles with a pattern searches only the top level of the folder,
                    // so templates in subfolders are not read.
                    string[] xmlFiles = Directory.GetFiles(dirName, "*.xml");
                    foreach (string f in xmlFiles)
                    {
                        try
                        {
                            // A file that fails to deserialize is skipped by the empty catch, so
                            // one bad template does not stop the rest from loading.
                            ExportTemplate tmpl = ExportTemplate.XmlSerializer.Read(f);
                            // Only templates flagged IsStableSharing are kept; the others are read
                            // and then dropped.
                            if (tmpl.IsStableSharing)
                            {
                                // Dictionary.Add throws on a second template with the same
                                // RootTable, and the inner catch swallows that exception, so the
                                // first such file in enumeration order wins.
                                TmplMgr.templates.Add(tmpl.RootTable, tmpl);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                // Cannot access folder with templates - skip this part silently
                catch { }
                // On any folder failure the manager comes back with whatever templates were added
                // before the failure, possibly none.
                return TmplMgr;
            }

            /// <summary>
            /// Undoes parent visibility for rows that children received copies of. For every
            /// parent, template and bunch recorded in TmplMgr, it re-extracts the parent's current
            /// rows under the bunch filter. For every child registered on that bunch, it then
            /// issues one UPDATE per parent row that applies YaqlCompanyMask.sub(childId, 3) to
            /// that row's CompanyMask, matching the row by its primary key values and the parent's
            /// company ID.
            /// </summary>
            public static void GetRidOfParentOrphants(PointDbmsBase Point, ExecutionContext context)
            {
                TemplateManager tm = TmplMgr;
                // Only positive company IDs are passed to companyIdEq when building the
                // parent-company condition.
                var companies = Point.getCompanies(true).Where(c => c.Id > 0).ToList();
                // Returns without work when TmplMgr was never set in this process, for example
                // when BeforeDataReplacement did not run before UpdateFinish.
                if (tm == null)
                {
                    return;
                }
                foreach (var companyKp in tm.changedBunches)
                {
                    int parentId = companyKp.Key;
                    foreach (var templateKv in companyKp.Value)
                    {
                        // Template keys in changedBunches are taken from templates in
                        // CloneChangedBunches, so this lookup finds the template that produced the
                        // bunch.
                        DataDownloader dld = new DataDownloader(Point, tm.templates[templateKv.Key]);
                        foreach (var bunchKv in templateKv.Value)
                        {
                            BunchData bd = bunchKv.Value;
                            // Parent rows are read again here rather than taken from BunchData,
                            // which stores only the children's data.
                            PxDataSet parentRows = dld.ExtractSelected(parentId, bd.rowFilter, true);
                            foreach (var childKv in bd.data)
                            {
                                int companyId = childKv.Key;
                                foreach(var table in parentRows)
                                {
                                    // Whether the table has a CompanyMask column decides the form
                                    // of the company condition built below.
                                    bool needsMask = Point.Schema.GetTable(table.Name).HasCompanyMask();
                                    // The key column names are listed in primary-key index order,
                                    // and the predicate below pairs them by position with the
                                    // row's projected values.
                                    var keyColNames = table.GetPrimaryKeyIndices().Select(i => table.Columns[i].Name).ToArray();
                                    foreach(var row in table.Rows)
                                    {
                                        // pkValues is indexed in step with keyColNames; element i
                                        // is compared with column i in the WHERE clause.
                                        object[] pkValues = table.RowProjection(row);
                                        
                                        // One single-row UPDATE per parent row per child, each
                                        // executed on its own. A bunch of 10 parent rows shared by
                                        // 3 children therefore sends 30 commands.
                                        CmdUpdate upd = new CmdUpdate(table.Name).set("CompanyMask", YaqlCompanyMask.sub(companyId, 3)).where(
                                            Yaql.and(
                                                Yaql.and(keyColNames.Select((s, i) => Yaql.eq(Yaql.column(s), pkValues[i]))),
                                                Yaql.companyIdEq(parentId, companies, needsMask)));
                                        Point.executeSingleCommand(upd, context);
                                    }
                                }

                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Compares parent and child data for each template root table and clones parent data
            /// into children that differ. TmplMgr must already hold the templates from
            /// ReadTemplates. For each parent company, every row of the template's root table
            /// becomes a bunch filtered by its primary key. Writable children whose extracted data
            /// differs from the parent's under that filter are cloned from the parent and recorded
            /// for GetRidOfParentOrphants.
            /// </summary>
            internal static void CloneChangedBunches(PointDbmsBase Point)
            {
                TemplateManager tm = TmplMgr;
                var companies = Point.getCompanies(true).Where(c => c.Id>0).ToList();
                HashSet<int> parentCompanies = new HashSet<int>();
                // Collects the distinct parent IDs of positive companies; the HashSet keeps a
                // parent shared by several children only once.
                foreach (var c in companies)
                {
                    if (c.ParentId.HasValue && c.ParentId.HasValue)
                    {
                        parentCompanies.Add(c.ParentId.Value);
                    }
                }
                foreach (int companyId in parentCompanies)
                {
                    // Selects the rows belonging to this parent company, with mask handling
                    // enabled.
                    YaqlCondition dataPred = Yaql.companyIdEq(companyId, companies, true);
                    foreach (KeyValuePair<string, ExportTemplate> tkp in tm.templates)
                    {
                        DataDownloader dld = new DataDownloader(Point, tkp.Value);
                        // Reads the template's root table, whose rows under dataPred define the
                        // bunches.
                        var table = Point.GetTable(tkp.Key, FileMode.Open);
                        var dataRows = table.ReadRows(dataPred);
                        var ds = new PxDataTable(table.Header, dataRows);
                        var keyColumns = ds.Columns.ToArray();
                        var keyIndices = ds.GetPrimaryKeyIndices();
                        
                        // Each parent row of the root table becomes one bunch, filtered by that
                        // row's primary key values.
                        foreach (object[] r in dataRows)
                        {
                            // Starts from a true condition and ANDs one equality per key column,
                            // so a two-column key gives true AND k1 = v1 AND k2 = v2.
                            YaqlCondition bunchFilter = Yaql.trueCondition;
                            string bunchKey = "";
                            foreach (int i in keyIndices)
                            {
                                YaqlColumn key = Yaql.column(keyColumns[i].Name);
                                // Passes the key column's own definition and the platform to
                                // EnsureScalarTypes for the comparison just added.
                                bunchFilter = Yaql.and(bunchFilter, Yaql.eq(key, r[i])).EnsureScalarTypes(new Dictionary<YaqlSchemaTable, List<TableColumn>>{
                                    {new YaqlSchemaTable("Table", key.TableAlias), new List<TableColumn>{keyColumns[i]}} 
                                },Point.Platform);
                                // The bunch key joins the key values with trailing dashes; a row
                                // with keys 42 and A gives "42-A-".
                                bunchKey += r[i].ToString() + "-";
                            }
                            // Parent data is extracted once per bunch and compared against each
                            // child below.
                            PxDataSet parentData = dld.ExtractSelected(companyId, bunchFilter, true);
                            // Read-only children are never compared or cloned.
                            foreach (int childId in companies.Where(c => c.ParentId == companyId && !c.IsReadonly).Select(c => c.Id))
                            {
                                PxDataSet childData = dld.ExtractSelected(childId, bunchFilter, true);
                                // Only children whose data differs from the parent's are cloned
                                // and registered; identical children are left untouched.
                                if (DataDownloader.HaveDiff(parentData, childData))
                                {
                                    // Cloning happens before registration, while childData still
                                    // holds what the child had before the clone.
                                    dld.CloneFromParent(childId, bunchFilter);
                                    // registeres parent bunches for checking of orphants
                                    if(!tm.changedBunches.ContainsKey(companyId))
                                    {
                                        tm.changedBunches[companyId] = new Dictionary<string, Dictionary<string, BunchData>>();
                                    }
                                    Dictionary<string, Dictionary<string, BunchData>> perCompany = tm.changedBunches[companyId];
                                    if (!perCompany.ContainsKey(tkp.Key))
                                    {
                                        perCompany[tkp.Key] = new Dictionary<string, BunchData>();
                                    }
                                    Dictionary<string, BunchData> perTemplate = perCompany[tkp.Key];
                                    if (!perTemplate.ContainsKey(bunchKey))
                                    {
                                        perTemplate[bunchKey] = new BunchData(bunchFilter);
                                    }
                                    BunchData bd = perTemplate[bunchKey];
                                    // Records the child's pre-clone data under the shared bunch
                                    // filter, so several children can hang off one parent bunch.
                                    bd.Add(childId, childData);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Created in the constructor and passed to every command execution by this instance.
        /// </summary>
        protected readonly ExecutionContext context;
        /// <summary>
        /// Static, so one manager is shared by every maintenance instance and subclass in the
        /// process. It is set by BeforeDataReplacement and read by the static
        /// GetRidOfParentOrphants.
        /// </summary>
        private static TemplateManager TmplMgr = null;

        /// <summary>
        /// Database access point that supplies schema, company lists and command execution.
        /// </summary>
        protected PointDbmsBase Point;

        /// <summary>
        /// Open transaction scope set by withTransaction and cleared by that scope's Dispose. While
        /// set, execute and executeWithLogger run commands on its session.
        /// </summary>
        private CTransactionScope transaction;

        /// <summary>
        /// A null observer is replaced by a SimpleExecutionObserver, so context always has one.
        /// </summary>
        protected DbmsMaintenance(PointDbmsBase point, IExecutionObserver observer)
        {
            Point = point;
            context = new MaintenanceContext(observer ?? new SimpleExecutionObserver());
        }

        /// <summary>
        /// Public entry to the template manager's orphan cleanup, which works on the static
        /// TmplMgr.
        /// </summary>
        public static void GetRidOfParentOrphants(PointDbmsBase point, ExecutionContext context)
        {
            TemplateManager.GetRidOfParentOrphants(point, context);
        }

        public abstract void SplitTables(Dictionary<string, int> tables);

        public abstract long GetDbSize();

        /// <summary>
        /// Non-view tables that carry a company ID, except Company and UPSnapshot, with names
        /// compared case-insensitively. Each access re-evaluates against the current Point.Schema.
        /// </summary>
        public IEnumerable<TableHeader> TablesForCompanyDeletion
        {
            get
            {
                return Point.Schema.Where(
                                t => !t.IsView
                                && t.HasCompanyId()
                                && !t.Name.Equals("Company", StringComparison.OrdinalIgnoreCase)
                                && !t.Name.Equals("UPSnapshot", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Same set as TablesForCompanyDeletion, also leaving out UPSnapshotHistory.
        /// </summary>
        public IEnumerable<TableHeader> TablesForSnapshotDeletion
        {
            get
            {
                return TablesForCompanyDeletion.Where(t => !t.Name.Equals("UPSnapshotHistory", StringComparison.OrdinalIgnoreCase));
            }
        }
        /// <summary>
        /// Core of both company deletion paths. Data rows are deleted where CompanyID is in the
        /// company plus, when deleteSnapshots is set, its snapshots. Mask updates target rows whose
        /// CompanyID is in the company's parent list. Without flags, per-table commands are used as
        /// they are; with flags, they are wrapped by processTablesWithConstraintsOff. The Company
        /// and UPSnapshot deletes are appended last, and the whole list runs in one execute call.
        /// </summary>
        private void DeleteCompanyGeneral(int companyID, DeleteCompanyPreservation preservation,
            Dictionary<string, TableForSnapshot> restrictions, ConstraintsOffFlags? flags, bool deleteSnapshots,
            bool deleteCompany, int limitRows, TableHeader header, bool updateMaskOnly, bool useRepeatableDelete)
        {
            var dbCompanies = Point.getCompanies(false);
            // Parents of the company; their rows receive the mask update in DeleteCompanyExecutor.
            List<int> parents = CompanyHeader.GetParentsListForCompany(companyID, dbCompanies);
            List<int> children = new List<int> { companyID };
            if (deleteSnapshots)
            {
                // not necessary to filter by Company Mask because all children are forced to delete with every company
                List<int> snapshots = Point.getDbKeeper().getSnapshots(companyID);
                // Snapshot IDs join the delete list, so their data rows go in the same pass as the
                // company's.
                children.AddRange(snapshots);
            }
            YaqlCondition condDestPoints = Yaql.isIn(Yaql.column("CompanyID"), parents);
            YaqlCondition condWhatDeletePoints = Yaql.isIn(Yaql.column("CompanyID"), children);
            var generator = new DeleteCompanyExecutor(condWhatDeletePoints, condDestPoints, companyID,
                preservation, restrictions);
            IEnumerable<TableHeader> tables;
            // A given header restricts the work to that single table, and no schema filter is
            // applied to it.
            if (header != null)
            {
                tables = new[] {header};
            }
            else
            {
                var filterSnapshotTablesCommon = new Func<TableHeader, bool>(th =>
                    !th.IsView && th.HasCompanyId()
                               && !th.Name.Equals("Company", StringComparison.OrdinalIgnoreCase));
                var filterSnapshotTables = filterSnapshotTablesCommon;

                // When anything is preserved, every table whose name starts with UPSnapshot is
                // skipped, which covers both UPSnapshot and UPSnapshotHistory.
                if (preservation != DeleteCompanyPreservation.None)
                    filterSnapshotTables = th => filterSnapshotTablesCommon(th) &&
                                                 !th.Name.StartsWith("UPSnapshot",
                                                     StringComparison.OrdinalIgnoreCase);

                tables = Point.Schema.Where(filterSnapshotTables);
            }

            List<CommandBase> deletes = new List<CommandBase>();

            if (!flags.HasValue)
            {
                foreach (TableHeader th in tables.Where(t => !t.IsView))
                {
                    // No constraint switching on this path; only the generator's update and delete
                    // commands are queued.
                    deletes.AddRange(generator.GenerateDeleteCompanyTable(th, limitRows, updateMaskOnly, useRepeatableDelete));
                }
            }
            else
            {
                Func<TableHeader, IEnumerable<CommandBase>> fnCommandGenerator = th =>
                    generator.GenerateDeleteCompanyTable(th, limitRows, updateMaskOnly, useRepeatableDelete);
                // With flags, every command generated for a table sits between the constraint-off
                // and constraint-on commands built by processTables.
                deletes.AddRange(processTablesWithConstraintsOff(tables, fnCommandGenerator, flags.Value));
            }

            if (deleteCompany)
            {
                // Deletes the Company rows for the company and any snapshot IDs gathered above.
                deletes.Add(new CmdDelete("Company") { Condition = condWhatDeletePoints });
            }

            if (deleteSnapshots)
            {
                // Snapshot registry rows are matched by SourceCompany rather than CompanyID.
                deletes.Add(new CmdDelete("UPSnapshot")
                {
                    Condition = Yaql.eq(Yaql.column("SourceCompany"), companyID)
                });
            }

            execute(deletes);
        }

        /// <summary>
        /// Deletes a company's data in row-limited chunks without touching constraints, the Company
        /// row or snapshots. SessionState.BeSafe is added to the context's RequiredConditions only
        /// for this call and restored in finally even on failure. A nonzero batchSize also makes
        /// DeleteCompanyExecutor skip the parent mask update, since that update is emitted only
        /// when limitRows is 0.
        /// </summary>
        public void DeleteCompanyByBatch(int companyID, int batchSize, TableHeader header, bool updateMaskOnly)
        {
            var ctx = context.RequiredConditions;
            try
            {
                context.RequiredConditions = context.RequiredConditions | SessionState.BeSafe;
                DeleteCompanyGeneral(companyID, DeleteCompanyPreservation.Snapshots, null, null, false, 
                    false, batchSize, header, updateMaskOnly, false);
            }
            finally
            {
                context.RequiredConditions = ctx;
            }
        }

        /// <summary>
        /// Full deletion with foreign keys and full-text indexes switched off before and back on
        /// after, and repeatable 5000-row deletes per table. With preservation None and ID 5,
        /// snapshots of 5 are deleted too, Company rows for 5 and its snapshots are removed, and
        /// UPSnapshot rows with SourceCompany 5 are deleted. With preservation Company, the Company
        /// row stays.
        /// </summary>
        public void DeleteCompany(int companyID, DeleteCompanyPreservation preservation, Dictionary<string, TableForSnapshot> restrictions = null)
        {

            var flags = ConstraintsOffFlags.DisableBeforeStart | ConstraintsOffFlags.EnableWhenFinshed | ConstraintsOffFlags.AffectFullTextIndex | ConstraintsOffFlags.AffectForeignKeys;
            // A company ID of 0 or below never pulls snapshots in, even with preservation None.
            bool deleteSnapshots = preservation == DeleteCompanyPreservation.None && companyID > 0;
            bool deleteCompany = preservation != DeleteCompanyPreservation.Company;
            DeleteCompanyGeneral(companyID, preservation, restrictions, flags, deleteSnapshots, deleteCompany, 0, null, false, true);
        }

        /// <summary>
        /// Must run before data replacement so CloneChangedBunches can compare parents and children
        /// while the old data is still present. ReadTemplates has to run first because
        /// CloneChangedBunches reads the TmplMgr it sets.
        /// </summary>
        public virtual void BeforeDataReplacement()
        {
            // Read compare/export templates
            string dirName = "..\\Files\\App_Data\\XmlExportDefinitions\\";
            // GetEntryAssembly can return null, in which case the relative folder path is kept and
            // resolved against the process working directory.
            string assemblyPath = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(assemblyPath))
            {
                string exeBaseDir = Path.GetDirectoryName(assemblyPath);
                if (!string.IsNullOrEmpty(exeBaseDir))
                {
                    // The templates folder is resolved against the entry assembly's directory, so
                    // the result does not depend on the working directory.
                    dirName = Path.GetFullPath(Path.Combine(exeBaseDir, "..\\Files\\App_Data\\XmlExportDefinitions\\"));
                }
            }
            TmplMgr = TemplateManager.ReadTemplates(dirName, Point, context);
            TemplateManager.CloneChangedBunches(Point);
        }

        /// <summary>
        /// For every non-view table with a company ID, each company gets its generator's mask
        /// transfer, from rows stored under the negated ID onto matching rows of the positive ID,
        /// followed by deletion of the negated rows. The flags omit DisableBeforeStart, so only the
        /// global off switches precede the work and constraints are re-enabled at the end. Commands
        /// this Point cannot run, such as other DBMS switches, are filtered out.
        /// </summary>
        public virtual void AfterDataReplacement(int[] companies)
        {
            // need generator because uUpdate inside might be split into few
            var gens = companies.Select(c => new AfterDataReplacementCommandGenerator(c)).ToArray();
            var cru = processTablesWithConstraintsOff(Point.Schema.Where(t => !t.IsView && t.HasCompanyId()),
                th => gens.SelectMany(c => c.fnTransferMasks(th, Point.Schema)), ConstraintsOffFlags.EnableWhenFinshed
                    | ConstraintsOffFlags.AffectFullTextIndex | ConstraintsOffFlags.AffectUniqIndexes
                    | ConstraintsOffFlags.AffectForeignKeys).Where(c => c.CanBeExecutedBy(Point)).ToList();

            execute(cru);
        }

        public void AdjustCompanyMaskWidth(IEnumerable<int> companies)
        {
            // The schema reader cache is cleared first so Point.Schema reflects the current column
            // sizes and defaults.
            Point.SchemaReader.ClearCache();
            // Concatenating 0 keeps Max from throwing on a database without companies.
            int maxExistingCompanyId = Point.GetCompanies(true, true).Select(c => c.Id).Concat(new[] { 0 }).Max();
            List<CommandBase> cru = getExtendCompanyMaskScript(companies, maxExistingCompanyId, Point.Schema);

            execute(cru);
        }

        /// <summary>
        /// Widens and re-defaults CompanyMask in every non-view table that has one, then sets each
        /// new company's entry in every row. Empty input yields an empty list. Example: ids {130}
        /// with maxExisting 100 give maxPossible 130; a 32-byte column fails 32*4 &gt;= 130 and
        /// becomes 32*(1+130/128) = 64 bytes. The script starts with a max-company reload set to
        /// the largest new ID.
        /// </summary>
        protected static List<CommandBase> getExtendCompanyMaskScript(IEnumerable<int> companyIds,
            int? maxExistingCompanyId, IEnumerable<TableHeader> tables)
        {
            List<CommandBase> cru = new List<CommandBase>();
            var ids = companyIds.ToArray();
            if (ids.Length == 0)
            {
                return cru; // nothing to do
            }
            int maxExistingCompanyIdValue = maxExistingCompanyId ?? 0;
            int maxPossibleCompanyID = ids.Concat(new[] { maxExistingCompanyIdValue }).Max();
            cru.Add(new CmdServiceReloadMaxCompany { MaxCompanyBeingCreated = ids.Max() });
            var tablesWithCompanys = tables.Where(t => !t.IsView && t.HasCompanyMask());
            foreach (var th in tablesWithCompanys)
            {
                var colMask = th.getColumnByName("CompanyMask");
                // The check treats each byte of Size as covering four company IDs, so 32 bytes
                // cover IDs up to 128.
                if (colMask.Size*4 < maxPossibleCompanyID)
                {
                    colMask.Size = 32*(1 + maxPossibleCompanyID/128);
                }
                // An existing default constraint is dropped so it can be re-created below with the
                // widened column definition; a column without one gets VariantNoMask as its
                // default type.
                if (colMask.Default.Type != DefaultValueType.None)
                {
                    cru.Add(new CmdColumnDefaultDrop
                    {
                        TableName = th.Name,
                        ConstraintName = colMask.Default.ConstraintName,
                        ColumnName = colMask.Name
                    });
                }
                else
                {
                    colMask.Default.Type = DefaultValueType.VariantNoMask;
                }

                // The default is recreated from colMask after its Size may have changed above.
                cru.Add(new CmdColumnDefaultCreate
                {
                    TableName = th.Name,
                    Column = colMask
                });
                // One UPDATE per table per new company. Each sets that company's entry to 2 on
                // rows of company 1 and to colMask's default bits for -1 on all other rows.
                cru.AddRange(ids.Select(t =>
                    new CmdUpdate(th.Name)
                    {
                        AssignValues =
                        {
                            {
                                "CompanyMask",
                                YaqlCompanyMask.set(
                                    t,
                                    Yaql.caseWhen(Yaql.eq(Yaql.column("CompanyID"), 1), Yaql.constant(2))
                                        .elseEnd(colMask.Default.getDefaultBits(-1)))
                            }
                        }
                    }));
            }
            return cru;
        }

        /// <summary>
        /// Writes the Company row for companyID. An existing row is updated in place, keeping its
        /// Sequence and, when companyCD is null, its CD. Otherwise the row is inserted, either by
        /// copying the base company's row when the base exists and the table has BAccountId, or by
        /// a plain insert with a computed sequence. A base ID of 0 or below is stored as a null
        /// ParentCompanyID.
        /// </summary>
        public void InsertCompanyRecord(int companyID, string companyCD, int? baseCompanyID, string companyType,
            bool isReadonly, string companyKey)
        {
            TableHeader thComp = Point.Schema.GetTable("Company");
            Dictionary<int, CompanyHeader> dbCompanies =
                Point.getCompanies(true).ToDictionary(k => k.Id);
            bool extendedCompany = thComp.Columns.Any(c => c.Name.Equals("BAccountId"));

            // A null baseCompanyID fails this comparison and stays null, which is also stored as a
            // null parent.
            if (baseCompanyID < 0)
            {
                baseCompanyID = 0;
            }

            CommandBase ercInsert;
            // company could be added by another thread or autofix
            CompanyHeader cmp = dbCompanies.Values.FirstOrDefault(c => c.Id == companyID);
            // The row may have been added since the cached list was read, so the cache is
            // invalidated and the list re-read before deciding to insert.
            if (cmp == null)
            {
                Point.InvalidateCompaniesCache();
                dbCompanies = Point.getCompanies(true).ToDictionary(k => k.Id);
                cmp = dbCompanies.Values.FirstOrDefault(c => c.Id == companyID);
            }
            if (cmp != null) // company exists - just fix it
            {
                var cduc = new CmdUpdate("Company") { Condition = Yaql.eq(Yaql.column("CompanyID"), companyID) };
                cduc.AssignValues.Add("CompanyCD", Yaql.constant(companyCD ?? cmp.Cd));
                cduc.AssignValues.Add("CompanyKey", Yaql.constant(companyKey));
                cduc.AssignValues.Add("CompanyType", Yaql.constant(companyType));
                cduc.AssignValues.Add("IsReadOnly", Yaql.constant(isReadonly));
                cduc.AssignValues.Add("ParentCompanyID", Yaql.constant(baseCompanyID == 0 ? null : baseCompanyID));
                cduc.AssignValues.Add("Sequence", Yaql.constant(cmp.Sequence));
                ercInsert = cduc;
            }
            else
            {
                // Without a CD the company ID's text is used, so ID 7 gets CD "7".
                companyCD = companyCD ?? companyID.ToString();
                // The copy path needs an existing positive base company and the extended table;
                // all other inserts take the plain path below.
                if (baseCompanyID > 0 && baseCompanyID.HasValue && dbCompanies.ContainsKey(baseCompanyID.Value)
                    && extendedCompany)
                {
                    // copy selected record from other company, these records are usually present
                    CmdInsertSelect cis = new CmdInsertSelect(thComp, thComp)
                    {
                        Condition = Yaql.eq(Yaql.column("CompanyID"), baseCompanyID),
                        AssignValues =
                        {
                            {"CompanyID", Yaql.constant(companyID)},
                            {"CompanyCD", Yaql.constant(companyCD)},
                            {"CompanyKey", Yaql.constant(companyKey)},
                            {"CompanyType", Yaql.constant(companyType)},
                            {"IsReadOnly", Yaql.constant(isReadonly)},
                            {"ParentCompanyID", Yaql.constant(baseCompanyID == 0 ? null : baseCompanyID)},
                        }
                    };
                    ercInsert = cis;
                }
                else
                {
                    int? seq;
                    // Tenant IDs 1 and below, or a database without positive tenants, get no sequence.
                    // Otherwise the sequence is one past the largest among positive tenants, with
                    // a missing sequence counted as 0.
                    if (companyID <= 1 || !dbCompanies.Values.Any(c => c.Id > 0))
                    {
                        seq = null;
                    }
                    else
                    {
                        // Example: positive tenants with sequences 1, null and 4 and new ID 6 give
                        // Max(1, 0, 4) + 1 = 5.
                        seq = dbCompanies.Values.Where(c => c.Id > 0)
                            .Max(c => c.Sequence ?? 0) + 1;
                    }

                    CmdInsert ins = new CmdInsert("Company")
                    {
                        Columns = {"CompanyID", "CompanyCD", "CompanyKey", "CompanyType", "IsReadOnly", "ParentCompanyID", "Sequence"},
                        FirstRow =
                        {
                            Yaql.constant(companyID),
                            Yaql.constant(companyCD),
                            Yaql.constant(companyKey),
                            Yaql.constant(companyType),
                            Yaql.constant(isReadonly),
                            Yaql.constant(baseCompanyID == 0 ? null : baseCompanyID),
                            Yaql.constant(seq)
                        }
                    };
                    if (extendedCompany)
                    {
                        // The extended table gets an empty PhoneMask in the plain insert.
                        ins.AddColumnWithValue("PhoneMask", Yaql.constant(String.Empty));
                    }
                    ercInsert = ins;
                }
            }

            // Runs on the open transaction's session when there is one, otherwise directly on
            // Point, without the session logic of execute.
            executeWithLogger(ercInsert);
        }

        /// <summary>
        /// Gives companyID its own admin account cloned from company 1's admin. The order matters.
        /// First, companyID's entry is set to 0 in the masks of all admin rows in Users and
        /// UsersInRoles. Then any admin rows already owned by companyID are deleted, so a rerun
        /// leaves one copy. Finally company 1's admin rows are copied with the new username,
        /// password and a fresh PKID. The copied mask sets company 1's entry to 0 and companyID's
        /// to 2.
        /// </summary>
        public void RegisterAdminUser(int companyID, string username, string password, bool mustChangePass)
        {
            List<CommandBase> cru = new List<CommandBase>();
            cru.Add(new CmdUpdate("Users")
            {
                AssignValues = { { "CompanyMask", YaqlCompanyMask.set(companyID, 0) } },
                Condition = Yaql.eq(Yaql.column("username"), "admin")
            });
            cru.Add(new CmdUpdate("UsersInRoles")
            {
                AssignValues = { { "CompanyMask", YaqlCompanyMask.set(companyID, 0) } },
                Condition = Yaql.eq(Yaql.column("username"), "admin")
            });
            cru.Add(new CmdDelete("Users")
            {
                Condition = Yaql.and(
                    Yaql.eq(Yaql.column("username"), "admin"),
                    Yaql.eq(Yaql.column("CompanyID"), companyID))
            });
            cru.Add(new CmdDelete("UsersInRoles")
            {
                Condition = Yaql.and(
                    Yaql.eq(Yaql.column("username"), "admin"),
                    Yaql.eq(Yaql.column("CompanyID"), companyID))
            });
            TableHeader th = Point.Schema.GetTable("Users");
            TableHeader thr = Point.Schema.GetTable("UsersInRoles");
            cru.Add(new CmdInsertSelect(th, th)
            {
                AssignValues =
                {
                    { "CompanyID", Yaql.constant(companyID) },
                    { "PKID", Yaql.newUuid() },
                    { "Username", Yaql.constant(username) },
                    { "Password", Yaql.constant(password) },
                    { "PasswordChangeOnNextLogin", Yaql.constant(mustChangePass) },
                    { "CompanyMask", YaqlCompanyMask.set(
                        YaqlCompanyMask.set(1, 0), companyID, 2) }
                },
                Condition = Yaql.and(
                    Yaql.eq(Yaql.column("username"), "admin"),
                    Yaql.eq(Yaql.column("CompanyID"), 1))
            });
            cru.Add(new CmdInsertSelect(thr, thr)
            {
                AssignValues =
                {
                    { "CompanyID", Yaql.constant(companyID) },
                    { "Username", Yaql.constant(username) },
                    { "CompanyMask", YaqlCompanyMask.set(
                        YaqlCompanyMask.set(1, 0), companyID, 2) }
                },
                Condition = Yaql.and(
                    Yaql.eq(Yaql.column("username"), "admin"),
                    Yaql.eq(Yaql.column("CompanyID"), 1))
            });
            // All six commands go through one execute call, so they share whatever session or
            // transaction execute chooses.
            execute(cru);
        }

        /// <summary>
        /// Queues one WatchDog row per company that is not a snapshot, read-only or a template,
        /// using the given type's Name as the table name. Nothing is done when Company or WatchDog
        /// is missing.
        /// </summary>
        public void InsertRestartMark(Type restartInfoTableType)
        {
            if (!Point.Schema.TableExists("Company"))
            {
                return;
            }

            if (!Point.Schema.TableExists("WatchDog"))
            {
                return;
            }
            List<CommandBase> cru = Point.getCompanies(true).Where(c => !c.IsSnapshot && !c.IsReadonly && !c.IsTemplate)
                    .Select(cmp => (CommandBase)ValrirexDb.insertIntoWatchDog(restartInfoTableType.Name, cmp.Id)).ToList();

            execute(cru);
        }

        /// <summary>
        /// Inserts a WatchDog row with TableName Company for each positive company from the company
        /// list read with false.
        /// </summary>
        public void ReinitialiseCompanies()
        {
            var cols = new List<YaqlColumn> { "CompanyID", "TableName" };
            YaqlScalar yaqlCompany = Yaql.constant("Company");
            List<CommandBase> cru = Point.getCompanies(false).Where(c=>c.Id>0).Select(
                   cmp => (CommandBase)new CmdInsert("WatchDog") { Columns = cols, FirstRow = { Yaql.constant(cmp.Id), yaqlCompany } }).ToList();

            execute(cru);
        }

        /// <summary>
        /// Positive company IDs from the same list ReinitialiseCompanies uses, so the two can be
        /// paired across a restart.
        /// </summary>
        public List<int> GetCurrentCompanies()
        {
            return Point.getCompanies(false).Where(c => c.Id > 0).Select(cmp => cmp.Id).ToList();
        }

        /// <summary>
        /// Uses the given IDs as they are, with no positivity filter and no table existence checks.
        /// </summary>
        public void ReinitialiseCompanies(List<int> companies)
        {
            var cols = new List<YaqlColumn> { "CompanyID", "TableName" };
            YaqlScalar yaqlCompany = Yaql.constant("Company");
            List<CommandBase> cru = companies.Select(
                   cid => (CommandBase)new CmdInsert("WatchDog") { Columns = cols, FirstRow = { Yaql.constant(cid), yaqlCompany } }).ToList();

            execute(cru);
        }

        /// <summary>
        /// No-op here; subclasses can override it.
        /// </summary>
        public virtual void ReinitialiseSequences()
        {
            // should be overriden in message databases in order to update sequences
        }

        /// <summary>
        /// Stamps every Version row's Altered with the current time and queues WatchDog rows for
        /// Company and Version for each company ID of 0 or above. ID 0 is included here, unlike
        /// ReinitialiseCompanies. All three tables must exist, otherwise nothing happens.
        /// </summary>
        public void ReinitialiseVersion()
        {
            if (!Point.Schema.TableExists("Company"))
            {
                return;
            }

            if (!Point.Schema.TableExists("Version"))
            {
                return;
            }

            if (!Point.Schema.TableExists("WatchDog"))
            {
                return;
            }
            
            List<CommandBase> cru = new List<CommandBase>
            {
                new CmdUpdate("Version")
                {
                    // No condition is set, so every row of Version is updated.
                    AssignValues = { { "Altered", Yaql.now() } }
                }
            };
            foreach (CompanyHeader cmp in Point.getCompanies(true).Where(c=>c.Id >=0))
            {
                cru.Add(ValrirexDb.insertIntoWatchDog("Company", cmp.Id));
                cru.Add(ValrirexDb.insertIntoWatchDog("Version", cmp.Id));
            }

            execute(cru);
        }

        /// <summary>
        /// Adds one fixed SiteMap node for the company. It is skipped when SiteMap has no rows at
        /// all or the node already exists for that company, so repeated calls insert it at most
        /// once.
        /// </summary>
        public void RegisterPortal(int companyID)
        {
            if(!Point.tableHasAnyData("SiteMap") || Point.tableHasAnyData("SiteMap",
                    Yaql.and(
                        Yaql.eq(Yaql.column("CompanyID"), companyID),
                        Yaql.eq(Yaql.column("NodeID"), "D0B3F1D6-F9F8-46BB-9A84-69EA4DB907BA"))))
            {
                return;
            }

            CmdInsert insertSiteMap = new CmdInsert("SiteMap");
            insertSiteMap.AddColumnWithValue("CompanyID", Yaql.constant(companyID));
            insertSiteMap.AddColumnWithValue("Position", Yaql.constant(941));
            insertSiteMap.AddColumnWithValue("Title", Yaql.constant("Portal Map"));
            insertSiteMap.AddColumnWithValue("Description", Yaql.@null);
            insertSiteMap.AddColumnWithValue("Url", Yaql.constant("~/Pages/SM/SM200521.aspx"));
            insertSiteMap.AddColumnWithValue("ScreenID", Yaql.constant("SM200521"));
            insertSiteMap.AddColumnWithValue("NodeID", Yaql.constant("D0B3F1D6-F9F8-46BB-9A84-69EA4DB907BA"));
            insertSiteMap.AddColumnWithValue("ParentID", Yaql.constant("DEEB974A-9865-4DFE-A3A8-594CF97A24D1"));
            insertSiteMap.AddColumnWithValue("CreatedByID", Yaql.constant("B5344897-037E-4D58-B5C3-1BDFD0F47BF9"));
            insertSiteMap.AddColumnWithValue("CreatedByScreenID", Yaql.constant("SM200521"));
            insertSiteMap.AddColumnWithValue("CreatedDateTime", Yaql.now());
            insertSiteMap.AddColumnWithValue("LastModifiedByID", Yaql.constant("B5344897-037E-4D58-B5C3-1BDFD0F47BF9"));
            insertSiteMap.AddColumnWithValue("LastModifiedByScreenID", Yaql.constant("SM200521"));
            insertSiteMap.AddColumnWithValue("LastModifiedDateTime", Yaql.now());
            // Runs through the transaction session when one is open.
            executeWithLogger(insertSiteMap);
        }

        /// <summary>
        /// No-op here; subclasses can override it.
        /// </summary>
        public virtual void FixUsersAndObjectsSchema(Action<ObjectInDifferentSchema> untransferrableListener,
            bool fixUserSchema = true)
        {
        }

        /// <summary>
        /// Copies data and structure of company
        /// </summary>
        /// <param name="src">Source company ID</param>
        /// <param name="newCompany">Destination company object. Should be created before this call.</param>
        public void CopyCompanyOnDatabaseServer(int src, CompanyHeader newCompany, bool preserveSnapshots,
            IOperationProgressInitializer progressInitializer, bool justCustomizationTables = false)
        {
            // The company list is read once and used for both parent chains and the final mask
            // corrections.
            var dbCompanies = Point.getCompanies(true);
            Dictionary<string, YaqlScalar> ValuesForCopiedCompany = new Dictionary<string, YaqlScalar>()
            {
                { "ParentCompanyID", Yaql.constant(newCompany.ParentId) },
                { "IsReadOnly", Yaql.constant(newCompany.IsReadonly) },
                { "CompanyType", Yaql.constant(newCompany.Type) },
                { "CompanyKey", Yaql.constant(newCompany.Key) },
                { "CompanyCD", Yaql.constant(newCompany.Cd) },
                { "Sequence", Yaql.constant(newCompany.Sequence) }
            };

            // Parent chains for both companies decide, in copyTable, which parent rows are shared,
            // copied or re-masked.
            List<int> destParents = CompanyHeader.GetParentsListForCompany(newCompany.Id, dbCompanies);
            List<int> srcParents = CompanyHeader.GetParentsListForCompany(src, dbCompanies);
            CommandBase[] emptyArr = new CommandBase[0];
            // Tables listed by TablesCopyingProvider get no commands at all.
            var excludedTables = TablesCopyingProvider.GetAllExcludedTables();
            
            // Per-table generator. It yields nothing for excluded tables, for UPSnapshot* tables
            // when snapshots are not preserved, and for non-customization tables when
            // justCustomizationTables is set. For all other tables it yields
            // copyTableWithCompose's commands with clearDest true, so target rows are deleted
            // first.
            Func<TableHeader, IEnumerable<CommandBase>> commandGenerator = th =>
            {
                if (excludedTables.Contains(th.Name))
                {
                    return emptyArr;
                }

                if (!preserveSnapshots && th.Name.StartsWith("UPSnapshot", StringComparison.OrdinalIgnoreCase))
                {
                    return emptyArr;
                }

                if (justCustomizationTables && !CustomizationTables.Contains(th.Name, StringComparer.OrdinalIgnoreCase))
                {
                    return emptyArr;
                }
                var commands = ScriptGenerator.copyTableWithCompose(th, src, srcParents, newCompany.Id,
                    destParents, true).ToList();
                // For the Company table, each insert-select also takes the new company's parent,
                // read-only flag, type, key, CD and sequence instead of the source's values.
                foreach (var command in commands)
                {
                    // For the Company table it is needed to override default values such as a record status.
                    if (th.Name.Equals("Company", StringComparison.OrdinalIgnoreCase) && command is CmdInsertSelect)
                    {
                        foreach (var keyValuePair in ValuesForCopiedCompany)
                        {
                            (command as CmdInsertSelect).AssignValues.Add(keyValuePair.Key, keyValuePair.Value);
                        }
                    }
                }
                
                return commands;
            };

            var (commandsBefore, immediate, disabledWhileCopying) = processTables(Point.Schema, commandGenerator,
                ConstraintsOffFlags.DisableBeforeStart
                | ConstraintsOffFlags.EnableWhenFinshed
                | ConstraintsOffFlags.AffectFullTextIndex
                | ConstraintsOffFlags.AffectForeignKeys);

            // Union also drops repeated command objects under their equality, and commands this
            // Point cannot run are filtered out.
            List<CommandBase> allCommands = commandsBefore.Union(immediate).Union(disabledWhileCopying).Where(c => c.CanBeExecutedBy(Point)).ToList();
            var parentCorrections =
                ScriptGenerator.hideParentRowsOfModifiedRecords(Point.Schema, dbCompanies, newCompany.Id);
            // Progress is sized to every command, including the parent mask corrections run at the
            // end.
            var allLen = allCommands.Count + parentCorrections.Count;
            progressInitializer.InitializeProgress(allLen);
            // When one session is required, everything runs in a single execute; otherwise each
            // group is sent as its own batch, in the same before, copy, after order.
            if (CouldNotBeSplitted(allCommands))
            {
                execute(allCommands);
            }
            else
            {
                // move "Non-split-able" commands to separate sessions
                executeWithSplit(commandsBefore.Where(c => c.CanBeExecutedBy(Point)).ToList());
                executeWithSplit(immediate.Where(c => c.CanBeExecutedBy(Point)).ToList());
                executeWithSplit(disabledWhileCopying.Where(c => c.CanBeExecutedBy(Point)).ToList());
            }
            // Parent mask corrections run last, after constraints are back on.
            execute(parentCorrections);
        }

        /// <summary>
        /// Automatically corrects user and company masks taking parent-child relation into account
        /// </summary>
        public void CorrectCompanyMask(int? companyID = null)
        {
            // Uses every non-view table with both CompanyMask and CompanyID, through the
            // ScriptGenerator overload that picks them.
            var fixParentMasks = ScriptGenerator.hideParentRowsOfModifiedRecords(Point.Schema, Point.getCompanies(true),
                companyID);
            execute(fixParentMasks);
        }

        /// <summary>
        /// Automatically corrects user and company masks taking parent-child relation into account
        /// </summary>
        public void CorrectCompanyMask(List<TableHeader> tables, int? companyID = null)
        {
            // Limits the correction script to the given tables.
            var fixParentMasks = ScriptGenerator.hideParentRowsOfModifiedRecords(Point.Schema, Point.getCompanies(true),
                tables, companyID);
            execute(fixParentMasks);
        }

        public virtual IEnumerable<CommandBase> DisableFullTextScript
        {
            // Empty here; subclasses can override it. processTables reads it when
            // AffectFullTextIndex is set.
            get { yield break; } // overwritten in MS SQL Point
        }

        public virtual IEnumerable<CommandBase> EnableFullTextScript
        {
            get { yield break; } // overwritten in MS SQL Point
        }

        public void DisableFullText()
        {
            // Executes whatever the subclass's script yields; with the base script the list is
            // empty and execute returns at once.
            execute(DisableFullTextScript.ToList());
        }

        public void EnableFullText()
        {
            execute(EnableFullTextScript.ToList());
        }
        public void DisableIndexRebuild()
        {
            // Sets Point.Scripter.RebuildIndexes to false; nothing in this class sets it back.
            Point.Scripter.RebuildIndexes = false;
        }


        /// <summary>
        /// The low bits choose phases, disabling before and enabling after. The 0x10 to 0x40 bits
        /// choose which kinds of objects are switched. Callers combine one or both phase bits with
        /// one or more kinds.
        /// </summary>
        [Flags]
        public enum ConstraintsOffFlags
        {
            // Disables constraints of given types
            DisableBeforeStart = 0x1,
            // Enables constraints of given types
            EnableWhenFinshed = 0x2,
            // Disables and then enables constraints (as well as indices)
            DisableThenEnable = DisableBeforeStart | EnableWhenFinshed,
            // Allows to disable and enable full-text indices if constraints are affected too
            AffectFullTextIndex = 0x10,
            /// <summary>
            /// Unique indexes, switched per table and in the MySQL global switch.
            /// </summary>
            AffectUniqIndexes = 0x20,
            /// <summary>
            /// Foreign keys, switched per table and in the MySQL global switch.
            /// </summary>
            AffectForeignKeys = 0x40,
            AffectAll = AffectFullTextIndex | AffectUniqIndexes | AffectForeignKeys
        }

        /// <summary>
        /// Splits the work into three lists. The first holds commands that switch things off. The
        /// second holds fnActions output per table. The third holds commands that switch things
        /// back on: full-text first, then per-table indexes and triggers, then foreign keys, then
        /// global enables. Commands for MySQL, PostgreSQL and the Point's own dialect are all
        /// produced, so callers filter them by CanBeExecutedBy.
        /// </summary>
        private (List<CommandBase>, List<CommandBase>, List<CommandBase>) processTables(IEnumerable<TableHeader> headers,
            Func<TableHeader, IEnumerable<CommandBase>> fnActions,
            ConstraintsOffFlags flags = ConstraintsOffFlags.AffectForeignKeys | ConstraintsOffFlags.DisableBeforeStart |
            ConstraintsOffFlags.EnableWhenFinshed)
        {
            List<CommandBase> commandsBefore = new List<CommandBase>();
            List<CommandBase> immediateCommands = new List<CommandBase>();
            List<CommandBase> disabledWhileCopying = new List<CommandBase>();

            bool disableConstraints = flags.HasFlag(ConstraintsOffFlags.DisableBeforeStart);
            bool enableConstraints = flags.HasFlag(ConstraintsOffFlags.EnableWhenFinshed);
            bool isAffectForeignKeys = flags.HasFlag(ConstraintsOffFlags.AffectForeignKeys);
            bool isAffectUniqIndexes = flags.HasFlag(ConstraintsOffFlags.AffectUniqIndexes);
            bool isAffectFullText = flags.HasFlag(ConstraintsOffFlags.AffectFullTextIndex);

            if (disableConstraints)
            {
                // The parameterized MySQL global off switch is added only when DisableBeforeStart
                // is set.
                commandsBefore.Add(new MySqlCommands.CmdSwitchConstraintsGlobal
                {
                    Enable = false,
                    AffectsForeigns = isAffectForeignKeys,
                    AffectsUniqueIndexes = isAffectUniqIndexes
                });
                if (isAffectFullText)
                {
                    commandsBefore.AddRange(DisableFullTextScript);
                }
            }
            // These two global off switches are added even without DisableBeforeStart, so
            // AfterDataReplacement also gets them.
            commandsBefore.Add(MySqlCommands.CmdSwitchConstraintsGlobal.Off);
            commandsBefore.Add(PgSqlCommands.CmdSwitchConstraintsGlobal.Off);
            List<CommandBase> recreateIndexesAfter = new List<CommandBase>(); // should always be executed after dc-constraint creation
            List<CommandBase> recreateForeignKeysAfter = new List<CommandBase>();
            foreach (TableHeader th in headers.Where(t => !t.IsView))
            {
                if (disableConstraints && (isAffectUniqIndexes || isAffectForeignKeys))
                {
                    // Both kinds switch the whole table off; unique indexes alone switch only
                    // indices; foreign keys alone switch everything but indices.
                    commandsBefore.Add(isAffectUniqIndexes && isAffectForeignKeys
                        ? CmdSwitchConstraintsOnTable.Off(th)
                        : isAffectUniqIndexes
                            ? CmdSwitchConstraintsOnTable.Off_Indices(th)
                            : CmdSwitchConstraintsOnTable.Off_BesidesIndices(th));
                    // PostgreSQL triggers are switched off whenever either kind is affected.
                    commandsBefore.Add(PgSqlCommands.CmdSwitchTriggersOnTable.Off(th));
                    if (isAffectUniqIndexes)
                    {
                        commandsBefore.Add(PgSqlCommands.CmdSwitchConstraintsOnTable.Off_Indices(th));
                    }
                }

                // Re-enabling is queued per table only when EnableWhenFinshed is set and a kind is
                // affected.
                if (enableConstraints && (isAffectUniqIndexes || isAffectForeignKeys))
                {
                    recreateIndexesAfter.Add(CmdSwitchConstraintsOnTable.On_Indices(th));
                    if (isAffectUniqIndexes)
                    {
                        recreateIndexesAfter.Add(PgSqlCommands.CmdSwitchConstraintsOnTable.On_Indices(th, !disableConstraints)); // not needed if MSSQL has not disabled it's uniqueIdx
                    }
                    if (isAffectForeignKeys)
                    {
                        // Foreign keys go into their own list so they are re-created after all
                        // indexes.
                        recreateForeignKeysAfter.Add(CmdSwitchConstraintsOnTable.On_BesidesIndices(th));
                    }
                    recreateIndexesAfter.Add(PgSqlCommands.CmdSwitchTriggersOnTable.On(th));
                }

                // Per-table actions are queued after that table's switches, but since switches go
                // to the first list, all switching runs before any action.
                immediateCommands.AddRange(fnActions(th));
            }

            // Indexes and triggers come before foreign keys in the re-enable list.
            disabledWhileCopying.AddRange(recreateIndexesAfter);
            disabledWhileCopying.AddRange(recreateForeignKeysAfter);

            if (enableConstraints)
            {
                if (isAffectFullText)
                {
                    disabledWhileCopying.InsertRange(0, EnableFullTextScript); // must be created first
                }

                // Global enables go after every per-table re-enable.
                disabledWhileCopying.Add(new MySqlCommands.CmdSwitchConstraintsGlobal
                {
                    Enable = true,
                    AffectsForeigns = isAffectForeignKeys,
                    AffectsUniqueIndexes = isAffectUniqIndexes
                });
                disabledWhileCopying.Add(new PgSqlCommands.CmdSwitchConstraintsGlobal { Enable = true });
            }
            return (commandsBefore, immediateCommands, disabledWhileCopying);
        }

        /// <summary>
        /// Flattens processTables' three lists into one, in before, action, after order.
        /// </summary>
        public List<CommandBase> processTablesWithConstraintsOff(IEnumerable<TableHeader> headers, Func<TableHeader, IEnumerable<CommandBase>> fnActions,
            ConstraintsOffFlags flags = ConstraintsOffFlags.AffectForeignKeys | ConstraintsOffFlags.DisableBeforeStart | ConstraintsOffFlags.EnableWhenFinshed)
        {
            List<CommandBase> cru = new List<CommandBase>();
            var (commandsBefore, immediateCommands, disabledWhileCopying) = processTables(headers, fnActions, flags);

            cru.AddRange(commandsBefore);
            cru.AddRange(immediateCommands);
            cru.AddRange(disabledWhileCopying);
            return cru;
        }

        /// <summary>
        /// Takes the maintenance lock. Nothing happens without a Version table. It throws when
        /// another host's lock is still inside waitForLockRelease. It drops WatchDog, which
        /// UnlockDatabase recreates, and ensures UPLock exists with a Purpose column. It then
        /// replaces the single DatabaseID 1 row with this host, purpose and the UTC time.
        /// </summary>
        public void LockDatabase(string hostname, string purpose)
        {
            if (!Point.SchemaReader.TableExists("Version"))
            {
                return;
            }
            if (IsDatabaseLocked(hostname))
            {
                throw new InvalidOperationException("The Database has been locked by another update process.");
            }

            List<CommandBase> cru = new List<CommandBase>();
            if (Point.Schema.TableExists("WatchDog"))
            {
                cru.Add(new CmdTableDrop { Name = "WatchDog" });
            }

            List<TableColumn> colsLock = Point.SchemaReader.getTableColumns("UPLock");
            // A null column list is treated as a missing UPLock table, so the table is created.
            bool recreateLock = colsLock == null;
            if (!recreateLock && colsLock.All(c => !"Purpose".Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Existing UPLock table is an outdated one from earlier releases and needs to be replaced
                cru.Add(new CmdTableDrop("UPLock"));
                recreateLock = true;
            }

            if (recreateLock)
            {
                cru.Add(new CmdTableCreate(ValrirexDb.UpLockTable, Point.DbmsVersion));
            }

            // Delete then insert keeps at most one lock row with DatabaseID 1.
            cru.Add(new CmdDelete("UPLock") { Condition = Yaql.eq(Yaql.column("DatabaseID"), 1) });
            cru.Add(new CmdInsert("UPLock") { Columns = { "DatabaseID", "Host", "Purpose", "Date" },
                FirstRow = { Yaql.constant(1), Yaql.constant(hostname), Yaql.constant(purpose), Yaql.utcnow() } });
            if (cru.Any())
            {
                execute(cru);
            }
        }

        /// <summary>
        /// Writes one SystemEvent row directly through Point and reports any failure as a warning
        /// through the observer instead of throwing.
        /// </summary>
        public virtual void LogSystemEvent(string level = "", string source= "", string eventId= "", string screenId= "",
            string tenant= null, string user= null, string details = "")
        {
            try
            {
                int levelInt = 0;
                // Matching is case-insensitive through ToUpperInvariant, so "warning" maps to 3;
                // any unlisted text, including the empty default, leaves 0.
                switch (level.ToUpperInvariant())
                {
                    case "DEBUG":
                        levelInt = 1;
                        break;
                    case "INFORMATION":
                        levelInt = 2;
                        break;
                    case "WARNING":
                        levelInt = 3;
                        break;
                    case "ERROR":
                        levelInt = 4;
                        break;
                    case "FATAL":
                        levelInt = 5;
                        break;
                }

                // Serialized with Newtonsoft.Json as
                // {"Properties":{"SourceContext":source,"CustomMessage":details}}.
                var properties = new
                {
                    Properties = new Dictionary<string, string>
                    {
                        ["SourceContext"] = source,
                        ["CustomMessage"] = details
                    }
                };

                // Session must not be obtained because it will cause immediate error when fetching VersionDigest
                Point.executeSingleCommand(new CmdInsert("SystemEvent")
                    .AddColumnWithValue("Level", levelInt)
                    .AddColumnWithValue("Source", source)
                    .AddColumnWithValue("EventID", eventId)
                    .AddColumnWithValue("ScreenID", screenId)
                    .AddColumnWithValue("User", user)
                    .AddColumnWithValue("TenantName", tenant)
                    .AddColumnWithValue("Date", DateTime.UtcNow)
                    .AddColumnWithValue("Details", details)
                    .AddColumnWithValue("Properties", Newtonsoft.Json.JsonConvert.SerializeObject(properties)), context, false);
            }
            catch (Exception e)
            {
                // Ignore if table cannot be found
                context?.EventsObserver?.Warning(e);
            }
        }

        /// <summary>
        /// Releases the lock. WatchDog is recreated when it is missing at execution time, and the
        /// DatabaseID 1 row is deleted from UPLock. Nothing happens without a Version table.
        /// </summary>
        public void UnlockDatabase()
        {
            if (!Point.SchemaReader.TableExists("Version"))
            {
                return;
            }

            List<CommandBase> cru = new List<CommandBase>();

            // WatchDog may be missing due to it's being temporary; In other cases it will be restored BEFORE lock.

            var recreateWatchDog = new CmdTableCreate(ValrirexDb.WatchDogTable, Point.DbmsVersion);
            // The existence check is a predicate run against the Point when the conditional
            // command executes, not when the list is built.
            cru.Add(new CmdConditional(recreateWatchDog, pt => !pt.SchemaReader.TableExists("WatchDog")));
            // The two extra WatchDog indexes are added only when the table definition carries
            // exactly one index.
            if (recreateWatchDog.Indices.Count == 1)
            {
                TableIndex indexByCompany = null; 
                TableIndex indexByTstamp = null;
                if (Point.Scripter.Dialect == SqlDialect.T_SQL)
                {
                    // In T-SQL an index can NOT contain keys if it is higher then 900 bytes. MAX data types columns cannot be index key.
                    // So TableChange IndexKey column must be included column
                    indexByCompany = TableIndex.key("WatchDog_IX", new[] { "CompanyID","tstamp", }); 
                    indexByCompany.mssqlIncludedColumns = new List<string> { "ChangeID","TableName" };
                    indexByTstamp = TableIndex.key("WatchDog_IX_TS", new[] { "tstamp"});
                    indexByTstamp.mssqlIncludedColumns = new List<string> { "ChangeID", "TableName" };
                }
                else
                {
                    // Other dialects put all four columns into the index keys.
                    indexByCompany = TableIndex.key("WatchDog_IX", new[] { "CompanyID", "tstamp", "ChangeID", "TableName" });
                    indexByTstamp = TableIndex.key("WatchDog_IX_TS", new[] { "tstamp", "ChangeID", "TableName" });
                }
                recreateWatchDog.Indices.Add(indexByCompany);
                recreateWatchDog.Indices.Add(indexByTstamp);
            }

            // The lock row is deleted only if UPLock exists when the list is built.
            if (Point.SchemaReader.TableExists("UPLock"))
            {
                cru.Add(new CmdDelete("UPLock") { Condition = Yaql.eq(Yaql.column("DatabaseID"), 1) });
            }

            if (cru.Any())
            {
                execute(cru);
            }
        }

        /// <summary>
        /// True only for a maintenance-mode lock held by another host, case-insensitively, that is
        /// younger than waitForLockRelease by database time. Example: host A locks at 10:00. Host B
        /// sees it locked at 11:00 but not at 11:31, and host A never sees its own lock.
        /// </summary>
        public bool IsDatabaseLocked(string hostname)
        {
            DatabaseLockStatus ls = Point.getLockStatus();
            return ls != null && ls.Reason == PXLockoutReason.MaintenanceMode 
                              && ls.DbNow < ls.LockDate.Add(waitForLockRelease)
                              && !ls.Host.Equals(hostname, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records the start of an update and returns its UpdateID, or -1 without UPHistory. It
        /// recreates UPTrace if missing, inserts an UPHistory row with Finished null and then, when
        /// UPHistoryComponents exists, one component row each for the new primary and secondary
        /// versions. oldPrimaryVersion is set before any return, defaulting to version 00.000.0000.
        /// </summary>
        public static int UpdateStart(PointDbmsBase Point, ExecutionContext context, string hostname,
            IEnumerable<DataVersion> versions, out DataVersion oldPrimaryVersion)
        {
            if (!Point.SchemaReader.TableExists("UPTrace"))
            {
                // restore trace table dropped during previous update
                Point.executeSingleCommand(
                    new CmdTableCreate(ValrirexDb.UpTraceTable, Point.DbmsVersion), context);
            }
            DataVersion primary = Point.getDataVersions().GetPrimaryVersion();
            if (primary == null)
            {
                primary = new DataVersion { Version = "00.000.0000" };
            }

            oldPrimaryVersion = primary;
            DataVersion newPrimary = versions?.GetPrimaryVersion();
            string lastKnownVersionOfNPRepo = Point.GetLatestPrimaryToVersion();
            bool hasSecondary = false;
            DataVersion oldSecondaryVersion = null;
            DataVersion newSecondary = versions?.GetSecondaryVersion();
            if (newSecondary != null)
            {
                hasSecondary = true;
                // A new secondary without a stored one compares against a 00.000.0000 PartnerAddon
                // default.
                oldSecondaryVersion = Point.getDataVersions().GetSecondaryVersion() ??
                    new DataVersion { Version = "00.000.0000", ComponentType = ComponentType.PartnerAddon, ComponentName = "PartnerApplication" };
            }

            List<TableColumn> colsHistory = Point.SchemaReader.getTableColumns("UPHistory");
            List<TableColumn> colsHistoryComp = Point.SchemaReader.getTableColumns("UPHistoryComponents");

            if (colsHistory == null)
            {
                return -1;
            }

            CmdInsert insertInto = new CmdInsert("UPHistory")
            {
                Columns = { "Host", "Started", "Finished" },
                FirstRow = { Yaql.constant(hostname), Yaql.now(), Yaql.constant((string)null) }
            };
            // FromVersion prefers the old secondary over the old primary, and the optional columns
            // are added only if they exist.
            if (TableHeader.IndexOfColumn(colsHistory, "FromVersion") >= 0)
            {
                insertInto.AddColumnWithValue("FromVersion", Yaql.constant(oldSecondaryVersion?.Version ?? oldPrimaryVersion.Version));
            }

            if (TableHeader.IndexOfColumn(colsHistory, "ToVersion") >= 0)
            {
                // ToVersion prefers the new secondary, then the new primary, then "(unspecified)".
                insertInto.AddColumnWithValue("ToVersion", 
                    Yaql.constant(newSecondary?.Version ?? (newPrimary != null ? newPrimary.Version : "(unspecified)")));
            }

            int updateId;
            // The insert and getLastInsertId run on the same session's Point, so the ID read is
            // the one this insert produced.
            using (var session = Point.createSession())
            {
                session.Point.executeSingleCommand(insertInto, context);
                // this way the value from datbase is provided. Logger is created later
                updateId = session.Point.getLastInsertId<int>();
                if (colsHistoryComp == null)
                {
                    // it's really OK to have record not fully filled - but without details table
                    // old updates does not perform version updating properly
                    return updateId;
                }
            }


            if (newPrimary != null)
            {
                // FromVersion uses the latest recorded primary ToVersion when there is one,
                // otherwise the stored primary version.
                Point.executeSingleCommand(new CmdInsert("UPHistoryComponents")
                    .AddColumnWithValue("UpdateID", updateId)
                    .AddColumnWithValue("ComponentName", oldPrimaryVersion.ComponentName)
                    .AddColumnWithValue("ComponentType", (char)(int)oldPrimaryVersion.ComponentType)
                    .AddColumnWithValue("FromVersion", lastKnownVersionOfNPRepo ?? oldPrimaryVersion.Version)
                    .AddColumnWithValue("ToVersion", newPrimary.Version.ToString()), context);
            }

            if (hasSecondary)
            {
                Point.executeSingleCommand(new CmdInsert("UPHistoryComponents")
                    .AddColumnWithValue("UpdateID", updateId)
                    .AddColumnWithValue("ComponentName", oldSecondaryVersion.ComponentName)
                    .AddColumnWithValue("ComponentType", (char)(int)oldSecondaryVersion.ComponentType)
                    .AddColumnWithValue("FromVersion", oldSecondaryVersion.Version)
                    .AddColumnWithValue("ToVersion", newSecondary.Version.ToString()), context);
            }
            return updateId;
        }

        /// <summary>
        /// Closes an update. It clears parent orphants, writes the version update commands and sets
        /// Finished on the UPHistory row. When no usable update ID exists, it inserts a complete
        /// UPHistory row plus component rows that start from 00.000.0000. Nothing is written when
        /// UPHistory, UPHistoryComponents or Version is missing, and the restart is left to handle
        /// it.
        /// </summary>
        public static void UpdateFinish(PointDbmsBase point, ExecutionContext context, string hostname,
            IEnumerable<DataVersion> versions)
        {
            // temorary fix for customers without GetRidOfParentOrphants executed
            TemplateManager.GetRidOfParentOrphants(point, context);
            if (!point.SchemaReader.TableExists("UPHistory") || !point.SchemaReader.TableExists("UPHistoryComponents") || 
                !point.SchemaReader.TableExists("Version"))
            {
                Trace.TraceInformation(
                    "Cannot write to UPHistory* tables. DB update will restart, so it's OK not to write to them during the first run.");
                return;
            }
            DataVersion primaryVer = versions.GetPrimaryVersion();
            if (primaryVer != null)
            {
                point.executeSingleCommand(point.getVersionUpdateCommand(primaryVer), context);

            }
            DataVersion secondaryVer = versions.GetSecondaryVersion();
            if (secondaryVer != null)
            {
                point.executeSingleCommand(point.getVersionUpdateCommand(secondaryVer), context);
            }

            CommandBase cmd;
            // The ID saved in the context wins; otherwise the latest UPHistory ID is read, and -1
            // counts as missing.
            int? updateId = context.UpdateId ?? point.getLatestUpdateId();
            if (updateId.HasValue && updateId.Value != -1)
            {
                cmd = new CmdUpdate("UPHistory")
                        .set("Finished" ,Yaql.now())
                        .where(Yaql.eq(Yaql.column("UpdateID"), updateId));
                point.executeSingleCommand(cmd, context);
            }
            else
            {
                cmd = new CmdInsert("UPHistory") { Columns = { "Host", "Started", "Finished" }, FirstRow = { Yaql.constant(hostname), Yaql.now(), Yaql.now() } };
                point.executeSingleCommand(cmd, context);
                // The new row's ID is read back for the component rows.
                updateId = point.getLatestUpdateId();

                if (primaryVer != null)
                {
                    cmd = new CmdInsert("UPHistoryComponents")
                        .AddColumnWithValue("UpdateID", updateId)
                        .AddColumnWithValue("ComponentName", primaryVer.ComponentName)
                        .AddColumnWithValue("ComponentType", (char) (int) primaryVer.ComponentType)
                        .AddColumnWithValue("FromVersion", "00.000.0000")
                        .AddColumnWithValue("ToVersion", primaryVer.Version);
                    point.executeSingleCommand(cmd, context);
                }

                if (secondaryVer != null)
                {
                    point.executeSingleCommand(point.getVersionUpdateCommand(secondaryVer), context);
                    cmd = new CmdInsert("UPHistoryComponents")
                        .AddColumnWithValue("UpdateID", updateId)
                        .AddColumnWithValue("ComponentName", secondaryVer.ComponentName)
                        .AddColumnWithValue("ComponentType", (char)(int)secondaryVer.ComponentType)
                        .AddColumnWithValue("FromVersion", "00.000.0000")
                        .AddColumnWithValue("ToVersion", secondaryVer.Version);
                    point.executeSingleCommand(cmd, context);
                }
            }
        }

        /// <summary>
        /// True when all commands must share one session, matching the same conditions execute
        /// checks.
        /// </summary>
        private bool CouldNotBeSplitted(IEnumerable<CommandBase> batch, DbmsSession extSession = null)
        {
            // needs one and the same session across it's statements if there is a transaction, external connection or session, or any statement requires a session
            return Point.UsesExternalConnection || transaction != null || extSession != null || 
                   batch.Any(b=>b.requiresSession());
        }

        /// <summary>
        /// Sends a non-empty list straight to Point.executeCommandsBatch, without the transaction
        /// or session routing of execute.
        /// </summary>
        public void executeWithSplit(List<CommandBase> batch, DbmsSession extSession = null)
        {
            if (batch.Count == 0)
            {
                return; // nothing to do
            }
            Point.executeCommandsBatch(batch, context);
        }
        /// <summary>
        /// Routes a non-empty list by priority: an external connection first, then the open
        /// transaction, then extSession, then a new session created and disposed here when any
        /// command requires one, otherwise Point.
        /// </summary>
        public void execute(List<CommandBase> batch, DbmsSession extSession=null)
        {
            if (batch.Count == 0)
            {
                return; // nothing to do
            }
            if (Point.UsesExternalConnection)
            {
                Point.executeCommands(batch, context);
            }
            else
            {
                if (transaction != null)
                {
                    transaction.Point.executeCommands(batch, context);
                }
                else if (extSession != null)
                {
                    extSession.Point.executeCommands(batch, context);
                }
                else if (batch.Any(b => b.requiresSession()))
                {
                    using (DbmsSession session = Point.createSession())
                    {
                        session.Point.executeCommands(batch, context);
                    }
                }
                else
                {
                    Point.executeCommands(batch, context);
                }
            }
        }

        /// <summary>
        /// Same routing as the list overload for one command, checking only that command for a
        /// session requirement.
        /// </summary>
        public void execute(CommandBase cmd, DbmsSession extSession = null)
        {
            if (Point.UsesExternalConnection)
            {
                Point.executeSingleCommand(cmd, context);
            }
            else
            {
                if (transaction != null)
                {
                    transaction.Point.executeSingleCommand(cmd, context);
                }
                else if (extSession != null)
                {
                    extSession.Point.executeSingleCommand(cmd, context);
                }
                else if (cmd.requiresSession())
                {
                    using (DbmsSession session = Point.createSession())
                    {
                        session.Point.executeSingleCommand(cmd, context);
                    }
                }
                else
                {
                    Point.executeSingleCommand(cmd, context);
                }
            }
        }

        /// <summary>
        /// Checks only the transaction, so a command requiring a session runs on Point when no
        /// transaction is open.
        /// </summary>
        protected void executeWithLogger(CommandBase cmd)
        {
            var ssn = transaction != null ? transaction.Point : Point;
            ssn.executeSingleCommand(cmd, context);
        }

        /// <summary>
        /// Opens a session and begins a transaction, then stores the scope so execute routes
        /// through it until Dispose. A second call replaces the stored scope without closing the
        /// first.
        /// </summary>
        public DbmsMaintTransctionScope withTransaction()
        {
            return transaction = new CTransactionScope(this);
        }

        /// <summary>
        /// Native SQL goes straight to Point and bypasses the transaction and session routing.
        /// </summary>
        internal void execute(List<string> cru)
        {
            Point.executeNativeSql(cru, context);
        }

        /// <summary>
        /// Scope that owns one session and its transaction.
        /// </summary>
        class CTransactionScope : DbmsMaintTransctionScope, IDisposable
        {
            /// <summary>
            /// Set only by Commit; Dispose rolls back while it is false.
            /// </summary>
            private bool commited;
            private readonly DbmsSession session;
            private readonly DbmsMaintenance creator;

            public CTransactionScope(DbmsMaintenance theCreator)
            {
                this.creator = theCreator;
                session = creator.Point.createSession();
                session.beginTransaction();
            }

            /// <summary>
            /// Marks the scope committed only after commitTransaction returns, so a failed commit
            /// is still rolled back in Dispose.
            /// </summary>
            public void Commit()
            {
                session.commitTransaction();
                commited = true;
            }

            internal PointDbmsBase Point
            {
                get { return session.Point; }
            }
            /// <summary>
            /// Rolls back uncommitted work, disposes the session and clears the creator's field
            /// only if it still points to this scope, so a newer scope is left in place.
            /// </summary>
            public void Dispose()
            {
                if (!commited)
                {
                    session.rollbackTransaction();
                }
                session.Dispose();
                if(creator.transaction == this) {
                    creator.transaction = null;
                }
            }
        }

        /// <summary>
        /// Moves masks from rows stored under a negated company ID onto matching rows of the
        /// positive ID. For company 3, t1 rows have CompanyID -3 and t0 rows have CompanyID 3.
        /// </summary>
        private class AfterDataReplacementCommandGenerator
        {
            private YaqlCondition condMinusCompany;
            private YaqlCondition condPlusCompany;
            /// <summary>
            /// t1's mask is the value copied onto t0.
            /// </summary>
            private YaqlScalar joinedMask = Yaql.column("CompanyMask", "t1");

            public AfterDataReplacementCommandGenerator(int companyID)
            {
                condMinusCompany = Yaql.eq(Yaql.column("CompanyID", "t1"), -companyID);
                condPlusCompany = Yaql.eq(Yaql.column("CompanyID", "t0"), companyID);
            }

            /// <summary>
            /// Yields nothing unless the table has no custom company ID and has a CompanyMask. The
            /// mask update is yielded only when there is a primary key to join on, while the
            /// negated rows are deleted in either case. As an iterator, ValidateMainTable runs only
            /// when the sequence is enumerated.
            /// </summary>
            public IEnumerable<CommandBase> fnTransferMasks(TableHeader th, IDataSchema pointSchema)
            {
                TableIndex pk = th.GetPrimaryKey();
                if (th.HasNoCustomCompanyId() && th.HasCompanyMask())
                {
                    YaqlCondition joinCondition = Yaql.and(Yaql.conditionForJoinOnIndex(th, pk, "t0", "t1"), condMinusCompany);
                    CmdUpdate upd = new CmdUpdate(th.Name, "t0").set("CompanyMask", joinedMask).where(condPlusCompany);
                    upd.Joins.Add(Yaql.join(th.Name, "t1", joinCondition, YaqlJoinType.Inner));
                    upd.ValidateMainTable(pointSchema);
                    if (pk != null)
                    {
                        yield return upd;
                    }
                    // Deleting the negated rows after the mask copy leaves only the positive
                    // company's rows.
                    yield return new CmdDelete(new YaqlSchemaTable(th.Name, "t1")).where(condMinusCompany);
                }
            }
        }

        /// <summary>
        /// Builds per-table delete commands for a company: a data-row condition, a parent mask
        /// condition and optional per-table restrictions.
        /// </summary>
        private class DeleteCompanyExecutor
        {
            private int companyID;
            private YaqlCondition condDeleteData;
            private YaqlCondition condUpdateMask;
            private DeleteCompanyPreservation preservation;
            private Dictionary<string, TableForSnapshot> restrictions;

            public DeleteCompanyExecutor(YaqlCondition condDeleteData, YaqlCondition condUpdateMask, int companyID,
                DeleteCompanyPreservation preservation, Dictionary<string, TableForSnapshot> restrictions = null)
            {
                this.condDeleteData = condDeleteData;
                this.condUpdateMask = condUpdateMask;
                this.preservation = preservation;
                this.restrictions = restrictions;
                this.companyID = companyID;
            }

            /// <summary>
            /// Yields nothing for UPSnapshot* tables when something is preserved, for the Company
            /// table, and for a restricted table that is both excluded and preserved. Otherwise it
            /// yields an optional parent mask update followed by one delete, with any restriction
            /// ANDed into both conditions.
            /// </summary>
            public IEnumerable<CommandBase> GenerateDeleteCompanyTable(TableHeader th, int limitRows, bool updateMaskOnly,
                bool useRepeatableDelete)
            {
                if (preservation != DeleteCompanyPreservation.None && th.Name.StartsWith("UPSnapshot", StringComparison.OrdinalIgnoreCase))
                {
                    yield break;
                }
                if (th.Name.Equals("Company", StringComparison.OrdinalIgnoreCase))
                {
                    yield break;
                }

                YaqlCondition maskCondition = condUpdateMask;
                YaqlCondition deleteCondition = condDeleteData;
                TableForSnapshot restriction;
                if (restrictions != null && restrictions.TryGetValue(th.Name, out restriction))
                {
                    if (restriction.ExcludeTable && restriction.Preserve)
                    {
                        yield break;
                    }
                    if (restriction.Restriction != null)
                    {
                        maskCondition = Yaql.and(maskCondition, restriction.Restriction);
                        deleteCondition = Yaql.and(deleteCondition, restriction.Restriction);
                    }
                }

                // Parent masks are adjusted only for positive companies and only when no row limit
                // is set, which excludes batch deletion.
                if (th.HasCompanyMask() && companyID > 0 && limitRows == 0)
                {
                    // The column's default bits for this company are what YaqlCompanyMask.add
                    // applies to matching parent rows.
                    int defaultBits = th.getColumnByName("CompanyMask").Default.getDefaultBits(companyID);
                    yield return new CmdUpdate(th.Name).where(maskCondition)
                        .set("CompanyMask", YaqlCompanyMask.add(companyID, defaultBits));
                }

                // With updateMaskOnly, the parent mask update above is the table's only command.
                if (updateMaskOnly)
                {
                    yield break;
                }

                CmdDelete delete;
                if (!useRepeatableDelete)
                {
                    delete = new CmdDelete(th.Name);
                    delete.LimitRows = limitRows;
                }
                else
                {
                    // Repeatable deletes run in 5000-row chunks until done, overriding the
                    // limitRows argument.
                    var repeatableDelete = new CmdRepeatableDelete(th.Name);
                    repeatableDelete.RepeatCount = Int32.MaxValue;
                    delete = repeatableDelete;
                    delete.LimitRows = 5000;
                }
                yield return delete.where(deleteCondition);
            }
        }

        /// <summary>
        /// The method corrects the user and company masks of modified records to reestablish
        /// the correct hierarchical structure between companies. This method corrects the
        /// user and company masks taking into account the relationship of parent and child rows.
        /// </summary>
        public void AfterSnapshotRestoration(int companyTo, int companySnapshot)
        {
            // Parents of the target company are the rows this script corrects; with no parents the
            // script is empty.
            var dbCompanies = Point.getCompanies(true);
            List<int> parents = CompanyHeader.GetParentsListForCompany(companyTo, dbCompanies);
            var fixParentMasks = ScriptGenerator.fixRowsDeletedFromSnapshotsParents(Point.Schema, companyTo, companySnapshot, parents);
            execute(fixParentMasks);
        }

        #region Script generators


        /// <summary>
        /// Static builders for mask-correction, company-copy, snapshot-fix and table-split scripts.
        /// They only build commands and never execute them.
        /// </summary>
        public static class ScriptGenerator
        {
            public static List<CommandBase> hideParentRowsOfModifiedRecords(IDataSchema schema,
                List<CompanyHeader> companies, int? company = default(int?))
            {
                // Only non-view tables with both CompanyMask and CompanyID take part.
                var tables = schema.Where(t => !t.IsView
                                && t.HasCompanyMask()
                                && t.HasCompanyId()).ToList();
                return hideParentRowsOfModifiedRecords(schema, companies, tables, company);
            }

            /// <summary>
            /// Produces three relation commands, then one update per table, then one more per table
            /// for each company whose parent ID is above 1. For 4 tables and 2 such companies that
            /// is 3 + 4 + 8 = 15 commands.
            /// </summary>
            public static List<CommandBase> hideParentRowsOfModifiedRecords(IDataSchema schema,
                List<CompanyHeader> companies, List<TableHeader> tables, int? company = default(int?))
            {
                List<CommandBase> scripting = new List<CommandBase>();

                // reset masks for companies that are not part of any group
                scripting.Add(new CmdFillCompanyRelations());
                // The temporary relations table is filled first and dropped right after, since
                // CmdAdjustMasksOnParents is queued between them.
                scripting.Add(new CmdAdjustMasksOnParents(tables, company));
                scripting.Add(new CmdTableDrop{Name = ValrirexDb.CompanyRelationsTable.Name, IsTemporary = true});
                YaqlCondition needsUpdate;
                // Rows of companies above 1 where YaqlCompanyMask.test(CompanyID, 3) is 0 get
                // their own entry set to 2.
                needsUpdate = Yaql.and(Yaql.gt(Yaql.column("CompanyID"), 1),
                            Yaql.eq(YaqlCompanyMask.test(Yaql.column("CompanyID"), 3), 0));

                
                YaqlScalar yaqlNewMask = YaqlCompanyMask.set(Yaql.column("CompanyID"), 2);
                scripting.AddRange(tables.Select(th => new CmdUpdate(th.Name)
                {
                    Condition = needsUpdate,
                    AssignValues = {{"CompanyMask", yaqlNewMask}}
                }));
                foreach(var company_ in companies)
                {
                    if(company_.ParentId != null && company_.ParentId > 1)
                    {
                        // Rows of company 1 whose entry for the parent tests 0 get the child's
                        // entry set to 0.
                        needsUpdate = Yaql.and(
                            Yaql.eq(Yaql.column("CompanyID"), 1),
                            Yaql.eq(YaqlCompanyMask.test(company_.ParentId, 2), 0));
                        yaqlNewMask = YaqlCompanyMask.set(company_.Id, 0);
                        scripting.AddRange(tables.Select(th => new CmdUpdate(th.Name)
                        {
                            Condition = needsUpdate,
                            AssignValues = {{"CompanyMask", yaqlNewMask}}
                        }));
                    }
                }
                return scripting;
            }

            /// <summary>
            /// Tables with an identity column get all their copy commands wrapped in one
            /// ComposedCommand, so the identity-insert switches and the inserts between them form a
            /// single command.
            /// </summary>
            public static IEnumerable<CommandBase> copyTableWithCompose(TableHeader th, int source,
                List<int> sourceParents, int target, List<int> targetParents, bool clearDest)
            {
                if (th.Columns.All(c => !c.Identity))
                {
                    return copyTable(th, source, sourceParents, target, targetParents, clearDest);
                }

                return new[]
                {
                    new ComposedCommand(copyTable(th, source, sourceParents, target, targetParents, clearDest).ToList())
                };
            }

            /// <summary>
            /// Copies company rows from source into target. Example: source 5 with parents [1, 2]
            /// and target 9 with parents [1, 3] give shared [1] and source-only [2]. The target's
            /// rows are cleared and its parents' masks reset. Shared-parent rows visible to the
            /// source get BinaryIntersectionImplSql over both company constants. Source-only parent
            /// rows visible to the source are inserted as target rows. Finally the source's own
            /// rows are copied, split per DatabaseRecordStatus value when that column exists.
            /// </summary>
            public static IEnumerable<CommandBase> copyTable(TableHeader th, int source, List<int> sourceParents,
                int target, List<int> targetParents, bool clearDest)
            {
                // Tables without a company ID produce no commands.
                if (!th.HasCompanyId())
                {
                    yield break;
                }

                bool isWithMaxLengthColumn = th.Columns.Any(c => c.hasMaxLength());

                var sourceCompanyConst = Yaql.constant(source);
                var dstCompanyConst = Yaql.constant(target);
                // isSourceCompany is only used inside source > 0 branches, where it is never null.
                YaqlCondition isSourceCompany = source > 0 ? Yaql.eq(YaqlCompanyMask.test(source, 2), 1) : null;
                var companyMaskColumn = th.getColumnByName("CompanyMask");
                var templateData = new TemplateData
                {
                    th = th,
                    dstCompanyConst = dstCompanyConst,
                    isWithMaxLengthColumn = isWithMaxLengthColumn,
                    companyMaskColumn = companyMaskColumn
                };
                if (clearDest)
                {
                    // Tables with a max-length column are cleared in repeatable 5000-row deletes.
                    if (isWithMaxLengthColumn)
                    {
                        yield return new CmdRepeatableDelete(th.Name)
                            {LimitRows = 5000, Condition = Yaql.eq(Yaql.column("CompanyID"), dstCompanyConst), RepeatCount = Int32.MaxValue};
                    }
                    else
                    {
                        yield return new CmdDelete(th.Name) {Condition = Yaql.eq(Yaql.column("CompanyID"), dstCompanyConst)};
                    }
                }

                if (companyMaskColumn != null)
                {
                    // A positive source applies YaqlCompanyMask.sub(target, 3) on the target's
                    // parent rows; otherwise the target's entry is set to the mask column's
                    // default bits.
                    if (source > 0)
                    {
                        yield return new CmdUpdate(th.Name).@set("CompanyMask", YaqlCompanyMask.sub(target, 3))
                            .where(Yaql.isIn(Yaql.column("CompanyID"), targetParents));
                    }
                    else
                    {
                        yield return new CmdUpdate(th.Name).set("CompanyMask",
                                YaqlCompanyMask.set(target, th.getColumnByName("CompanyMask").Default.getDefaultBits(target)))
                            .where(Yaql.isIn(Yaql.column("CompanyID"), targetParents));
                    }
                }
                var isWithIdentities = th.Columns.Any(c => c.Identity);
                if (isWithIdentities)
                {
                    // Identity insert is switched on before any insert and off after the last one.
                    yield return new CmdIdentityInsert(true) {TableName = th.Name};
                }
                List<int> sharedParents = sourceParents.Intersect(targetParents).ToList();
                if (source > 0 && sharedParents.Any() && companyMaskColumn != null)
                {
                    yield return new CmdUpdate(th.Name).set("CompanyMask",
                            new YaqlScalarFunction(SqlFunction.BinaryIntersectionImplSql, Yaql.column("CompanyMask"), sourceCompanyConst,
                                dstCompanyConst))
                        .where(Yaql.and(Yaql.isIn(Yaql.column("CompanyID"), sharedParents), isSourceCompany));
                }
                List<int> sourceOnlyParents = sourceParents.Except(sharedParents).ToList();
                if (source > 0 && sourceOnlyParents.Any() && companyMaskColumn != null)
                {
                    YaqlCondition additionalCondition = Yaql.and(
                        Yaql.isIn(Yaql.column("CompanyID"), sourceOnlyParents),
                        isSourceCompany);
                    // With DatabaseRecordStatus, one insert per enum value keeps each statement to
                    // one status.
                    if (th.HasDatabaseRecordStatus())
                    {
                        foreach (var recordStatus in Enum.GetValues(typeof(DatabaseRecordStatus)))
                        {
                            yield return
                                ScriptGenerator.insertFromSource(
                                    Yaql.and(additionalCondition, Yaql.eq(Yaql.column("DatabaseRecordStatus"), (int) recordStatus)),
                                    ref templateData);
                        }
                    }
                    else
                    {
                        yield return ScriptGenerator.insertFromSource(additionalCondition, ref templateData);
                    }
                }
                // The source's own rows are copied with their CompanyID replaced by the target's.
                YaqlCondition eqSourceCompany = Yaql.eq(Yaql.column("CompanyID"), sourceCompanyConst);
                if (th.HasDatabaseRecordStatus())
                {
                    foreach (var recordStatus in Enum.GetValues(typeof(DatabaseRecordStatus)))
                    {
                        yield return ScriptGenerator.insertFromDestination(
                            Yaql.and(eqSourceCompany, Yaql.eq(Yaql.column("DatabaseRecordStatus"), (int)recordStatus)),
                            ref templateData);
                    }
                }
                else
                {
                    yield return ScriptGenerator.insertFromDestination(eqSourceCompany, ref templateData);
                }
                if (isWithIdentities)
                {
                    yield return new CmdIdentityInsert(false) {TableName = th.Name};
                }
            }

            /// <summary>
            /// Per-table values shared by insertFromSource and insertFromDestination.
            /// </summary>
            struct TemplateData
            {
                public TableHeader th;
                public YaqlScalar dstCompanyConst;
                public bool isWithMaxLengthColumn;
                public TableColumn companyMaskColumn;
            }

            /// <summary>
            /// Inserts copies of the rows matching the condition under the target company, giving
            /// them the column's default mask. Tables with max-length columns are copied in
            /// 50000-row pages by SomeKey.
            /// </summary>
            static CommandBase insertFromSource(YaqlCondition condition, ref TemplateData templateData)
            {
                var cmd = new CmdInsertSelect(templateData.th, templateData.th)
                {
                    Condition = condition,
                    AssignValues =
                    {
                        {"CompanyID", templateData.dstCompanyConst},
                        {"CompanyMask", Yaql.@default("CompanyMask")}
                    }
                };
                if (templateData.isWithMaxLengthColumn)
                {
                    cmd.BatchSize = 50000;
                    cmd.paging = CmdInsertSelect.PagingMethod.SomeKey;
                }
                return cmd;
            }

            /// <summary>
            /// Inserts copies of the rows matching the condition under the target company. When the
            /// table has a mask, only rows with a non-empty mask are copied and the copies get the
            /// default mask. Max-length tables are paged the same way as in insertFromSource.
            /// </summary>
            static CommandBase insertFromDestination(YaqlCondition condition, ref TemplateData templateData)
            {
                var cmd = new CmdInsertSelect(templateData.th, templateData.th)
                {
                    Condition = condition,
                    AssignValues = {{"CompanyID", templateData.dstCompanyConst}}
                };
                if (templateData.companyMaskColumn != null)
                {
                    cmd.Condition = Yaql.and(cmd.Condition, Yaql.ne(Yaql.column("CompanyMask"), Yaql.emptyBinaryMask));
                    cmd.AssignValues.Add("CompanyMask", Yaql.@default("CompanyMask"));
                }
                if (templateData.isWithMaxLengthColumn)
                {
                    cmd.BatchSize = 50000;
                    cmd.paging = CmdInsertSelect.PagingMethod.SomeKey;
                }
                return cmd;
            }

            /// <summary>
            /// Returns an empty script when the target has no parents. Otherwise, for every table
            /// with a mask and a primary key or unique index, it updates target-parent rows t1 that
            /// match, on that key, a source row t2 with an empty mask, applying
            /// YaqlCompanyMask.sub(targetID, 3). Tables with neither key are skipped.
            /// </summary>
            public static List<CommandBase> fixRowsDeletedFromSnapshotsParents(IDataSchema schema, int targetID,
                int sourceID, List<int> targetsParents)
            {
                List<CommandBase> scripting = new List<CommandBase>();
                if (!targetsParents.Any())
                {
                    return scripting;
                }

                YaqlScalar destinationCompanyMask = YaqlCompanyMask.sub(targetID, 3, "t1");
                YaqlCondition sourceIsSnapshot = Yaql.eq(Yaql.column("CompanyID", "t2"), sourceID);
                YaqlCondition sourceMaskEmpty =
                    Yaql.eq(Yaql.column("CompanyMask", "t2"), Yaql.emptyBinaryMask);
                YaqlCondition destNeedsFix = Yaql.isIn(Yaql.column("CompanyID", "t1"), targetsParents);
                
                foreach (TableHeader th in schema.Where(t => t.HasCompanyMask()))
                {
                    // Falls back to the first unique index when there is no primary key.
                    TableIndex pk = th.GetPrimaryKey() ?? th.Indices.FirstOrDefault(ix => ix.IsUnique);
                    if (pk != null)
                    {
                        CmdUpdate upd = new CmdUpdate(new YaqlSchemaTable(th.Name, "t1"))
                            .innerJoin(th.Name, "t2", 
                                Yaql.and(Yaql.and(Yaql.conditionForJoinOnIndex(th, pk, "t1", "t2"), sourceIsSnapshot), sourceMaskEmpty))
                            .set("CompanyMask", destinationCompanyMask)
                            .where(destNeedsFix);
                        upd.ValidateMainTable(schema);
                        scripting.Add(upd);
                        // Only when source and target are the same company are the empty-mask rows
                        // themselves deleted afterwards.
                        if (sourceID == targetID) // Required for Company and Restore snapshot
                        {
                            scripting.Add(new CmdDelete(new YaqlSchemaTable(th.Name, "t2"))
                            {
                                Condition = Yaql.and(sourceIsSnapshot, sourceMaskEmpty)
                            });
                        }
                    }
                }
                return scripting;
            }

            /// <summary>
            /// Changes how a table's rows are shared, judged by the CompanyMask default. No column
            /// or a CompanyMask default counts as PerDbRecord, VariantCompanyMask as Shared and any
            /// other default as PerCompanyRecord. An unchanged option yields nothing. An existing
            /// column only gets its default dropped and re-created with the new type. A missing
            /// column is created, along with the identity rework below when needed.
            /// </summary>
            public static IEnumerable<CommandBase> splitTable(TableHeader th, SplitOptions newOption,
                int maxId, Version dbmsVersion)
            {
                TableColumn colMask = th.getColumnByName("CompanyMask");
                SplitOptions currentOption = colMask == null ? SplitOptions.PerDbRecord :
                    colMask.Default.Type == DefaultValueType.CompanyMask ? SplitOptions.PerDbRecord :
                    (colMask.Default.Type == DefaultValueType.VariantCompanyMask ?
                        SplitOptions.Shared : SplitOptions.PerCompanyRecord);
                if(currentOption == newOption)
                {
                    yield break;
                }

                bool dropDefaultForMask = true;
                DefaultValueType newDefaultType = DefaultValueType.None;
                if(newOption == SplitOptions.PerDbRecord)
                {
                    newDefaultType = DefaultValueType.CompanyMask;
                }
                else
                {
                    newDefaultType = newOption == SplitOptions.Shared ? 
                        DefaultValueType.VariantCompanyMask : DefaultValueType.VariantNoMask;
                    if (colMask == null)
                    {
                        // Size rounds maxId up to whole 128-ID blocks of 32 bytes: maxId 200 gives
                        // 32 * 2 = 64.
                        colMask = new TableColumn("CompanyMask")
                        {
                            Type = SqlDbType.VarBinary,
                            Size = 32 * ((maxId + 127) / 128),
                            Default = {Type = newDefaultType}
                        };
                        th.Columns.Add(colMask);
                        TableIndex pk = th.GetPrimaryKey();
                        TableColumn identity = th.Columns.FirstOrDefault(c => c.Identity);
                        // An identity column not already named Company* is moved aside so the
                        // original name can be re-created as a plain column.
                        if (pk != null && identity != null && !identity.Name.StartsWith("Company", StringComparison.OrdinalIgnoreCase))
                        {
                            string identityName = identity.Name;
                            // The existing identity column is renamed to "Company" plus its name,
                            // keeping its values.
                            TableColumn idNew = identity.ShallowCopy("Company" + identityName);
                            yield return new CmdColumnAlter
                            {
                                ColumnName = identityName, TableName = th.Name, definition = idNew
                            };
                            identity.IsNullable = true;
                            identity.Identity = false;
                            // The re-created column under the old name is nullable, not an
                            // identity and sequence-defaulted, so it can be added to a table that
                            // already has rows.
                            identity.Default.Type = DefaultValueType.Sequence;
                            yield return new CmdColumnCreate(th, dbmsVersion)
                            {
                                definition = identity
                            };
                            // Copies every row's value from the renamed identity column into the
                            // re-created column.
                            yield return new CmdUpdate(th.Name)
                            {
                                AssignValues =
                                {
                                    {identity.Name, Yaql.column(idNew.Name)}
                                }
                            };
                            // Once filled, the re-created column is made non-nullable.
                            TableColumn columnOriginal = identity.ShallowCopy(null);
                            columnOriginal.IsNullable = false;
                            yield return new CmdColumnAlter
                            {
                                TableName = th.Name, definition = columnOriginal
                            };
                            // A unique, non-primary copy of the primary key is created under the
                            // name of the table plus _IdentCurrent.
                            pk = pk.ShallowCopy(th.Name + "_IdentCurrent");
                            pk.IsUnique = true;
                            pk.IsPrimaryKey = false;
                            yield return new CmdIndexCreate(pk, th);
                        }

                        yield return new CmdColumnCreate(th, dbmsVersion)
                        {
                            definition = colMask
                        };
                        yield return new CmdColumnCreate(th, dbmsVersion)
                        {
                            definition = ValrirexDb.UsrCompanyMaskDefintion
                        };
                        // A newly created column already carries the new default, so no drop and
                        // re-create is needed.
                        dropDefaultForMask = false;
                    }
                }

                if (dropDefaultForMask)
                {
                    // The default type is changed on colMask first, so the re-created default uses
                    // the new type.
                    colMask.Default.Type = newDefaultType;
                    yield return new CmdColumnDefaultDrop
                    {
                        TableName = th.Name,
                        ColumnName = colMask.Name,
                        ConstraintName = colMask.Default.ConstraintName
                    };
                    yield return new CmdColumnDefaultCreate
                    {
                        Column = colMask,
                        TableName = th.Name
                    };
                }
            }
        }


        #endregion

        /// <summary>
        /// Hook called after the lock is taken; empty here.
        /// </summary>
        public virtual void AfterDatabaseLocked(DatabaseLockHandler lockHandler)
        {
        }

        /// <summary>
        /// Hook called after the lock is released; empty here.
        /// </summary>
        public virtual void AfterDatabaseUnlocked(DatabaseLockHandler lockHandler)
        {
        }

        /// <summary>
        /// Picks the subclass from the Point's runtime type, checking MS SQL, then MySQL, then
        /// PostgreSQL, each with a fresh SimpleExecutionObserver. Any other Point type throws
        /// InvalidOperationException.
        /// </summary>
        public static DbmsMaintenance MaintFromPoint(PointDbmsBase point)
        {
            IExecutionObserver obs = new SimpleExecutionObserver();
            if(point is PointMsSqlServer)
            {
                return new MsSqlMaintenance(point as PointMsSqlServer, obs);
            } 
            else if (point is JALMEFEN.DbServices.Points.MySql.PointMySql)
            {
                return new MySqlMaintenance(point as JALMEFEN.DbServices.Points.MySql.PointMySql, obs);
            }
            else if (point is JALMEFEN.DbServices.Points.PgSql.PointPgSql)
            {
                return new PgSqlMaintenance(point as JALMEFEN.DbServices.Points.PgSql.PointPgSql, obs);
            }
            else
            {
                throw new InvalidOperationException("Cannot create DbmsMaintenance for point of type " + point.GetType().Name);
            }
        }

        /// <summary>
        /// Table names matched case-insensitively when CopyCompanyOnDatabaseServer copies only
        /// customization tables.
        /// </summary>
        public static readonly string[] CustomizationTables = new[]
        {
           "CustProject", "CustObject", "CustProjectRevision", "CustomizationStorage"
        };

        /// <summary>
        /// One hour thirty minutes; IsDatabaseLocked ignores locks older than this.
        /// </summary>
        public static readonly TimeSpan waitForLockRelease = new TimeSpan(1, 30, 0);
    }
}

/*
 * Drives the install or upgrade of a database. It resolves an install provider for the connection
 * type, optionally runs schema scripts, then applies company deletions, creations and updates in a
 * fixed order. Run is the entry point: it locks an existing database, registers the update, calls
 * updateOrCreateDbSchema and setupDatabase, and then finishes the update and unlocks. For updated
 * companies, data comes from the full payload folders, or from the folders found by
 * RescanDeltasFolder when a delta exists for the old data version. The Simplex methods queue
 * operations one at a time and hand them to Run together.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;

using JALMEFEN.BulkInsert.Installer.DatabaseSetup;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.CommonEvents;

namespace JALMEFEN.BulkInsert.Installer
{
    public class ExternalInstallation
    {
        protected readonly ConnectionDefinition connection;
        protected ExternalInstallExecutionObserver observer;
        protected readonly DatabasePayloadReader helper;
        protected readonly BaseInstallProvider provider;
        /// <summary>
        /// Keyed by source data version, ignoring case. It is filled by RescanDeltasFolder and
        /// emptied only when the deltas folder is missing.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, DataUpgradeDelta>
            Deltas = new System.Collections.Generic.Dictionary<string, DataUpgradeDelta>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Holds operations queued by AddCompanySimplex until DatabaseActionSimplex runs them.
        /// </summary>
        private readonly System.Collections.Generic.List<CompanyOperation> _cmpList;

        /// <summary>
        /// Root folder with one subfolder per source version, each holding one subfolder per data
        /// type; it is scanned again on every GetImportDataIntents call.
        /// </summary>
        public string DeltasPath;

        public ExternalInstallation(ConnectionDefinition connection, string databaseFolder, Func<SqlEvent, SqlEventReaction> eventsObserver = null)
        {
            this.connection = connection;
            observer = new ExternalInstallExecutionObserver(eventsObserver);
            // This constructor reads the payload descriptor ERPDatabaseSetup.adc, while the other
            // reads DatabaseSetup.adc; both take data from the Data subfolder of databaseFolder.
            helper = new DatabasePayloadReader(databaseFolder, "ERPDatabaseSetup.adc", Path.Combine(databaseFolder, "Data"));
            // The provider is found by the connection type name and gets the same observer, so its
            // events reach the same callback.
            provider = ProviderLocator.GetProviderByName(connection.Type, true).GetInstallProvider(connection, observer);
            _cmpList = new System.Collections.Generic.List<CompanyOperation>();
        }

        public ExternalInstallation(string databaseName, string databaseServer, string databaseFolder, string databaseType, Func<string, double, int, int> eventsObserver = null)
        {
            // The connection uses integrated security, so no user name or password is set.
            connection = new ConnectionDefinition
            {
                Database = databaseName,
                IntegratedSecurity = true,
                Server = databaseServer,
                Type = databaseType
            };
            observer = new ExternalInstallExecutionObserver(eventsObserver);
            helper = new DatabasePayloadReader(databaseFolder, "DatabaseSetup.adc", Path.Combine(databaseFolder, "Data"));
            provider = ProviderLocator.GetProviderByName(connection.Type, true).GetInstallProvider(connection, observer);
            _cmpList = new System.Collections.Generic.List<CompanyOperation>();
        }

        protected void setupDatabase(System.Collections.Generic.List<CompanyOperation> companyOperations, DataVersion oldVersion)
        {
            // Step counter passed as the second SqlEvent argument and incremented after each
            // message, so the messages are numbered 1, 2, 3 and so on.
            double scriptNum = 1;
            var maintenance = provider.Maintenance;
            // Full-text stays disabled through deletion, data loading and mask correction, and is
            // enabled again near the end.
            maintenance.DisableFullText();
            foreach (var toDelete in companyOperations.Where(o => o.Operation == OpertaionType.Delete))
            {
                observer.OnEvent(new SqlEvent("Delete company " + toDelete.Description.CompanyID, scriptNum++));
                maintenance.DeleteCompany(toDelete.Description.CompanyID, DeleteCompanyPreservation.None, null);
            }
            // Deletions run before anything else; the schema cache is cleared afterwards so later
            // reads go back to the database.
            provider.Point.SchemaReader.ClearCache();
            // The header list covers every operation, including deletes and no-ops, and is passed
            // to each InsertData call.
            var companylist = companyOperations.Select(c => new CompanyHeader
            {
                Id = c.Description.CompanyID,
                Cd = c.Description.CompanyCD,
                ParentId = c.Description.ParentID,
                Key = c.Description.Key
            }).ToList();

            // When no operation targets company 1, it is added as "GeneralMaster" with no parent,
            // so the header list always contains ID 1.
            if (companyOperations.All(co => co.Description.CompanyID != 1))
            {
                companylist.Add(new CompanyHeader { Id = 1, Cd = "GeneralMaster", ParentId = null, Key = "GeneralMaster" });
            }

            var existingCompanyIDs = provider.CompaniesList().Select(c => c.CompanyID).ToArray();
            // Takes the highest ID known to the database or to the request. For example, a
            // database maximum of 5 and requested IDs 3 and 8 give 8; no recorded maximum and no
            // operations give 0.
            var maxCompanyID = Math.Max(provider.Point.getMaxCompanyId() ?? 0,
                companyOperations.Any() ? companyOperations.Max(c => c.Description.CompanyID) : 0);
            maintenance.BeforeDataReplacement();
            // The creation path widens company masks for the new IDs, loads their data, writes
            // their [Company] rows, then registers admin users only for operations that carry one.
            var dataInsertCompanies = companyOperations.Where(o => o.Operation == OpertaionType.Create).ToList();
            if (dataInsertCompanies.Any())
            {
                observer.OnEvent(new SqlEvent("Extend binary masks width", scriptNum++));
                maintenance.AdjustCompanyMaskWidth(dataInsertCompanies.Select(kv => kv.Description.CompanyID));

                observer.OnEvent(new SqlEvent("Insert data into companies being created", scriptNum++));
                var insertDataIntents = composeDataInsertRequests(dataInsertCompanies).ToList();
                provider.InsertData(insertDataIntents, maxCompanyID, companylist, null, observer);

                observer.OnEvent(new SqlEvent("Create records in [Company] table", scriptNum++));
                foreach (var dataCreateCompany in dataInsertCompanies)
                {
                    provider.Maintenance.InsertCompanyRecord(
                        dataCreateCompany.Description.CompanyID,
                        dataCreateCompany.Description.CompanyCD, dataCreateCompany.Description.ParentID,
                        dataCreateCompany.DataTypeName,
                        dataCreateCompany.Description.IsReadOnly ?? false,
                        dataCreateCompany.Description.Key);
                }

                if (dataInsertCompanies.Any(o => o.AdminUser != null))
                {
                    observer.OnEvent(new SqlEvent("Create admin user", scriptNum++));
                    foreach (var op in dataInsertCompanies.Where(o => o.AdminUser != null))
                    {
                        maintenance.RegisterAdminUser(op.Description.CompanyID, op.AdminUser.userName, 
                            op.AdminUser.password, op.AdminUser.changePassOnLogin);
                    }
                }

            }
            var dataUpdateCompanies = companyOperations.Where(o => o.Operation == OpertaionType.Update).ToList();
            if (dataUpdateCompanies.Any())
            {
                observer.OnEvent(new SqlEvent("Preserve access masks for companies to be updated", scriptNum++));

                observer.OnEvent(new SqlEvent("Insert data into companies being created or updated", scriptNum++));
                var dataIntents = GetImportDataIntents(oldVersion, dataUpdateCompanies).ToList();
                // Drops data types with no updated company, then orders the requests by their
                // lowest target ID. For example, targets {7, 4} and {2} have minimums 4 and 2, so
                // {2} runs first.
                dataIntents.RemoveAll(r => r.TargetCompanies.Length == 0);
                if (dataIntents.Count > 1)
                {
                    dataIntents.Sort((r1, r2) => r1.TargetCompanies.Min().CompareTo(r2.TargetCompanies.Min()));
                }
                // Unlike the creation call, which passes null here, this call passes the IDs of
                // the updated companies.
                provider.InsertData(dataIntents, maxCompanyID, companylist, dataUpdateCompanies.Select(u => u.Description.CompanyID).ToArray(), observer);

                observer.OnEvent(new SqlEvent("Update records in [Company] table", scriptNum++));
                foreach (var k in dataUpdateCompanies)
                {
                    // The same InsertCompanyRecord used for new companies writes the [Company]
                    // rows of updated ones.
                    maintenance.InsertCompanyRecord(
                        k.Description.CompanyID, k.Description.CompanyCD, k.Description.ParentID,
                        k.DataTypeName, k.Description.IsReadOnly ?? false, k.Description.Key);
                }

                observer.OnEvent(new SqlEvent("Restore access masks on data that belongs to updated companies", scriptNum++));
                // Receives the updated IDs after their data and records are written, pairing with
                // the BeforeDataReplacement call made earlier.
                maintenance.AfterDataReplacement(dataUpdateCompanies.Select(co => co.Description.CompanyID).ToArray());
            }
            observer.OnEvent(new SqlEvent("Company mask adjustment starting", scriptNum++));
            
            // Mask correction runs with a null argument whenever at least one operation is not
            // NoOp; an empty list skips it.
            if (companyOperations.Any(o => (o.Operation != OpertaionType.NoOp))) {
                maintenance.CorrectCompanyMask(null);
            }

            maintenance.EnableFullText();
            observer.OnEvent(new SqlEvent("Ensure system tables are created", scriptNum++));
            // Version reinitialisation is skipped when every operation is Update, and also when
            // the list is empty.
            if (companyOperations.Any(o => o.Operation != OpertaionType.Update))
            {
                maintenance.ReinitialiseVersion();
            }
        }

        //************************************************
        /// <summary> Creates insert request for each data type based on actual company of data type.
        /// If companies that belong to the data type are the same, insert request will contain all requared companies. 
        /// </summary>
        /// <param name="dataInsertCompanies">
        /// Companies to be created.
        /// </param>
        /// <returns>
        /// DataInsertionRequest containing all companies for a specific data type.
        /// </returns>
        private System.Collections.Generic.IEnumerable<DataInsertionRequest> composeDataInsertRequests(
            System.Collections.Generic.IEnumerable<CompanyOperation> dataInsertCompanies)
        {
            // Builds one request per filled data type, even when no created company uses it; in
            // that case TargetCompanies is empty. Names are matched here with case-sensitive ==,
            // unlike in GetImportDataIntents.
            return helper.DataTypes.FilledDataTypes.Select(info => new DataInsertionRequest(info.Name)
            {
                TargetCompanies = dataInsertCompanies.Where(co => co.DataTypeName == info.Name)
                    .Select(co => co.Description.CompanyID).ToArray(),
                FolderWithAdbs = info.Folder,
                IncludeCustomization = info.Customization
            });
        }

        public void Run(System.Collections.Generic.List<CompanyOperation> companyOperations,
            bool skipDbSchemaUpdate = false)
        {
            // A database with no recorded data version counts as "00.000.0000" when checking
            // whether an upgrade to the payload's primary component version is allowed.
            var currentDataVersion = provider.Point.getDataVersions(true).GetPrimaryVersion() ?? new DataVersion { Version = "00.000.0000"};
            InstallationCommon.IsAllowToUpgrade<VersionException>(currentDataVersion.Version, helper.ComponentVersions.GetPrimaryVersion().Version, helper.KnownVersions);

            int updateId = 0;
            var maintenance = provider.Maintenance;
            // The database name lookup ignores case. A missing database is created and the schema
            // update is forced; updateId stays 0 and no lock is taken.
            if (!provider.DatabaseList().Contains(connection.Database, StringComparer.OrdinalIgnoreCase))
            {
                provider.DatabaseCreate(connection.Database, 0, null);
                skipDbSchemaUpdate = false;
            }
            else
            {
                maintenance.LockDatabase(Environment.MachineName, "External installation");
                try
                {
                    // UpdateStart returns the update ID used by the schema scripts. It also
                    // replaces currentDataVersion with the version it reports, which later selects
                    // the delta folder.
                    updateId = DbmsMaintenance.UpdateStart(provider.Point, new ExecutionContext(null), Environment.MachineName, helper.ComponentVersions, out currentDataVersion);
                }
                catch
                {
                    // Unlocks before rethrowing, because the finally block below is never reached
                    // when the start fails.
                    maintenance.UnlockDatabase();
                    throw;
                }
            }

            try
            {
                if (!skipDbSchemaUpdate)
                {
                    updateOrCreateDbSchema(updateId);
                }
                setupDatabase(companyOperations, currentDataVersion);
            }
            finally
            {
                // Once the schema and data steps begin, this runs whether they succeed or fail, on
                // both the created-database and existing-database paths.
                DbmsMaintenance.UpdateFinish(provider.Point, new ExecutionContext(null), Environment.MachineName, helper.ComponentVersions);
                maintenance.UnlockDatabase();
            }
        }

        private void updateOrCreateDbSchema(int updateID)
        {
            var dbScriptRequests = new System.Collections.Generic.List<DatabaseScriptRequest>();
            // Keeps only schema files whose server type fits connection.Type, in the order
            // SchemaFiles.Values yields them.
            foreach (var fileInfo in helper.SchemaFiles.Values)
            {
                if (fileInfo.MeetsServerType(connection.Type))
                {
                    dbScriptRequests.Add(new DatabaseScriptRequest
                    {
                        FileName = fileInfo.Path,
                        ExecMethod = fileInfo.ExecMethod,
                        IsCustomScript = fileInfo.IsCustom,
                    });
                }
            }
            observer.OnEvent(new SqlEvent("Starting Database Schema update script", 0.0));
            var context = new ExecutionContext(observer) { UpdateId = updateID };
            // Validation runs before any script. Any error aborts with all messages listed one per
            // line, and no script is run.
            var errors = provider.Point.ValidateSchemaBeforeUpgrade().ToArray();
            if (errors.Any())
            {
                throw new InvalidOperationException("The database cannot be upgraded because of the following errors:" + Environment.NewLine + string.Join(Environment.NewLine, errors));
            }
            foreach (var request in dbScriptRequests)
            {
                // Every script runs with the same context, so each request carries the update ID
                // from UpdateStart.
                provider.Point.ExecuteSingleRequest(request, context);
            }
        }

        protected virtual System.Collections.Generic.IEnumerable<DataInsertionRequest> GetImportDataIntents(
            DataVersion  oldVesion, System.Collections.Generic.List<CompanyOperation> companies)
        {
            // The deltas folder is scanned again on each call, so newly added version folders are
            // seen.
            RescanDeltasFolder(DeltasPath);
            var result = new System.Collections.Generic.List<DataInsertionRequest>();
            DataUpgradeDelta delta;
            // A null old version, or no delta for that version, means the full data folders are
            // used for every type.
            delta = oldVesion != null && Deltas.TryGetValue(oldVesion.Version, out delta) ? delta : null;
            foreach (var info in helper.DataTypes.Values)
            {
                var req = new DataInsertionRequest(info.Name)
                {
                    IncludeCustomization = info.Customization,
                    FolderWithAdbs = info.Folder,
                    TargetCompanies = companies.Where(ci => String.Equals(ci.DataTypeName, info.Name, StringComparison.OrdinalIgnoreCase))
                        .Select(ci => ci.Description.CompanyID).ToArray()
                };
                // Types with no matching company are left out; names are matched ignoring case.
                if (req.TargetCompanies.Any())
                {
                    string deltaFolder;
                    // When the delta has an existing folder for this type, the request switches
                    // from the full ADB folder to the delta folder; otherwise the full folder
                    // stays.
                    if (delta != null && delta.Companies.TryGetValue(info.Name, out deltaFolder) && Directory.Exists(deltaFolder))
                    {
                        req.FolderWithAdbs = null;
                        req.FolderWithDeltas = deltaFolder;
                    }
                    result.Add(req);
                }
            }
            return result;
        }

        public void RescanDeltasFolder(string deltasPath)
        {
            // A missing or null path empties the whole set.
            if (!Directory.Exists(deltasPath))
            {
                Deltas.Clear();
                return;
            }
            foreach (var dv in Directory.EnumerateDirectories(deltasPath))
            {
                var dvName = Path.GetFileName(dv);
                // Only folders not seen before are added. Existing entries keep their data-type
                // folders, and entries whose folders were removed stay until the root folder
                // disappears.
                if (!Deltas.ContainsKey(dvName))
                {
                    var delta = new DataUpgradeDelta(dvName);
                    Deltas.Add(delta.SourceVersion, delta);
                    string dvPath = Path.Combine(deltasPath, dvName);
                    foreach (var dt in Directory.EnumerateDirectories(dvPath))
                    {
                        var path = Path.Combine(dvPath, dt);
                        var dtName = Path.GetFileName(dt);
                        // Maps each data-type subfolder name to its path under the version folder.
                        delta.Companies.Add(dtName, path);
                    }
                }
            }
        }

        /// <summary>
        /// Admin login registered for a newly created company; changePassOnLogin is passed on to
        /// RegisterAdminUser.
        /// </summary>
        public class CompanyAdminAccount
        {
            public string userName;
            public string password;
            public bool changePassOnLogin;
        }

        public enum OpertaionType
        {
            Create,
            Delete,
            Update,
            NoOp
        }

        /// <summary>
        /// One queued change for a company. AdminUser is read only for Create operations and may be
        /// null. DataTypeName selects which data type's payload the company receives.
        /// </summary>
        public struct CompanyOperation
        {
            public OpertaionType Operation;
            public CompanyDescription Description;
            public CompanyAdminAccount AdminUser;
            public string DataTypeName;
        }
        /// <summary>
        /// Writes the company row and the optional admin user directly, without the lock, version
        /// check or data loading that Run performs.
        /// </summary>
        public void AddCompany(CompanyDescription cd, CompanyAdminAccount adminUser = null)
        {
            var m = provider.Maintenance;
            m.InsertCompanyRecord(cd.CompanyID, cd.CompanyCD, cd.ParentID, cd.Type, cd.IsReadOnly ?? false, cd.Key);
            if (adminUser != null)
            {
                m.RegisterAdminUser(cd.CompanyID, adminUser.userName, adminUser.password, adminUser.changePassOnLogin);
            }
        }

        public void DeleteCompany(int companyId, bool keepSnapshots = false)
        {
            // keepSnapshots selects snapshot preservation; otherwise nothing is kept.
            provider.Maintenance.DeleteCompany(companyId,
                keepSnapshots ? DeleteCompanyPreservation.Snapshots : DeleteCompanyPreservation.None, null);
        }
        public void CreateDatabase(string dbName, int sizeForAzure = 0)
        {
            provider.DatabaseCreate(dbName, sizeForAzure, null);
        }

        // Simplex
        public void AddCompanySimplex(int companyId, bool readOnly, string companyKey, int parentId, string companyType, string operation)
        {
            CompanyOperation cmp = new CompanyOperation();
            // CompanyCD is the ID written in invariant culture, so 12 becomes "12", and a parentId
            // of 0 means no parent.
            CompanyDescription cd = new CompanyDescription
            {
                CompanyCD = companyId.ToString(CultureInfo.InvariantCulture),
                CompanyID = companyId,
                IsReadOnly = readOnly,
                Key = companyKey,
                ParentID = (parentId == 0) ? (int?)null : parentId,
                Type = companyType
            };

            cmp.AdminUser = null;
            cmp.DataTypeName = companyType;
            cmp.Description = cd;
            cmp.Operation = translateOperation(operation);

            _cmpList.Add(cmp);
        }

        public void DatabaseActionSimplex(bool skipSchema)
        {
            // The queue is cleared only after Run returns; if Run throws, the queued operations
            // stay for the next call.
            Run(_cmpList, skipSchema);
            _cmpList.Clear();
        }

        private OpertaionType translateOperation(string operation)
        {
            // Matching ignores case, and "UPGRADE" maps to Update. NoOp cannot be requested this
            // way, and any other text throws.
            switch (operation.ToUpperInvariant())
            {
                case "CREATE": return OpertaionType.Create;
                case "UPGRADE": return OpertaionType.Update;
                case "DELETE": return OpertaionType.Delete;
                default: throw new Exception("Invalid operation parameter: " + operation);
            }
        }

    }
}

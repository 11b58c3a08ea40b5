/*
 * Holds the provider-independent half of an installer: subclasses supply the connection point, the
 * maintenance helper and the login and permission checks, and the methods here list tables,
 * companies and databases, create or drop databases, and load data. InsertData drives the load,
 * taking each request either through bulk-transfer tasks built from adb folders or through XML
 * delta files. Before a bulk transfer it runs company-scoped delete and rewrite commands from
 * BeforeDataReplacement. After each request it installs endpoints for the lowest planned target
 * company. The Point's schema and cached company list are shared by all these steps.
 */
using Npgsql;
using JALMEFEN.BulkInsert.DataCompare;
using JALMEFEN.BulkInsert.DataCompare.Commands;
using JALMEFEN.BulkInsert.DataTransfer;
using JALMEFEN.BulkInsert.Provider;
using JALMEFEN.BulkInsert.Provider.RowTransforms;
using JALMEFEN.Api.ContractBased.Common;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.FileSystem;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;

namespace JALMEFEN.BulkInsert.Installer
{
	public abstract class BaseInstallProvider
	{
		protected readonly ConnectionDefinition definition;
		public readonly IExecutionObserver observer;

		public abstract DbmsMaintenance Maintenance { get; }
		public abstract PointDbmsBase Point { get; }
		public abstract string DbName { get; }

		public abstract bool LoginExists(string login);
		public abstract string GetServerName();
		public abstract string GetMachineName();
		public abstract string GetUserName();
		public abstract SqlServerAuthentication GetServerAuthMode();
		public abstract void TryConnect();
		public abstract bool CanUseServer();
		public abstract bool CanUseDatabase();
		public abstract bool CanCreateDatabase();
		public abstract bool CanCreateStoredProcedures();
		public abstract bool CanSizeDatabase();
		public abstract bool CanMaintDatabase();
		public abstract void GrantLogin(string login, string user, bool integrated, string domain, string password);

		public abstract ConnectionDefinition ParseConnectionString(string connString);
		public abstract string GetConnectionString(ConnectionDefinition connParam);

		protected BaseInstallProvider(ConnectionDefinition conn, IExecutionObserver observer)
		{
			definition = conn;
			this.observer = observer;
		}

		/// <summary>
		/// Maps every schema table name, case-insensitively, to the integer value of its
		/// SplitOptions; two names that differ only by case would make ToDictionary throw.
		/// </summary>
		public Dictionary<string, int> GetTables(int timeout)
		{
			// Reads the split mode from the default of the CompanyMask column: FormulaShared gives
			// Shared, FormulaSplit gives Split, and any other default, or no such column, gives
			// Separate.
			Func<TableHeader, SplitOptions> fnDefaultToSplitOption = th =>
			{
				TableColumn companyMaskCol = th.getColumnByName("CompanyMask");
				var companyMaskColDefaultValueType = companyMaskCol == null ? DefaultValueType.Null : companyMaskCol.Default.Type;
				switch (companyMaskColDefaultValueType)
				{
					case DefaultValueType.FormulaShared:
						return SplitOptions.Shared;
					case DefaultValueType.FormulaSplit:
						return SplitOptions.Split;
					default:
						return SplitOptions.Separate;
				}
			};

			// Sets the timeout on the shared Point, so it also applies to commands run after this
			// call.
			Point.DefaultCommandTimeout = timeout;
			return Point.Schema.ToDictionary(
				t => t.Name,
				t => (int)fnDefaultToSplitOption(t),
				StringComparer.OrdinalIgnoreCase
			);
		}

		public IEnumerable<DataVersion> GetVersions()
		{
			return Point.getDataVersions(true);
		}

		public IEnumerable<CompanyDescription> CompaniesList()
		{
			return Point.getCompanies(false).Select(CompanyDescription.fromDbServicesCompany);
		}

		public IEnumerable<string> DatabaseList()
		{
			return Point.getDatabaseNames(false);
		}

		public IEnumerable<string> DataserverFileNameList()
		{
			return Point.getDataserverFiles(false);
		}

		/// <summary>
		/// Creates the database first, then applies the database settings with the Point's schema
		/// name; the settings command runs against the database the first command created.
		/// </summary>
		public void DatabaseCreate(string name, int maxDbSizeGb, string customCollation = null)
		{
			Point.executeSingleCommand(new CmdDatabaseCreate()
			{
				dbName = name,
				dbMaxSizeGb = maxDbSizeGb,
				customCollation = customCollation,

			}, new ExecutionContext(this.observer), false);

			Point.executeSingleCommand(new CmdDatabaseEnsureSettings
			{
				dbName = name,
				schemaName = Point.DbSchema

			}, new ExecutionContext(this.observer), false);

		}

		public void DatabaseDrop(string name)
		{
			Point.executeSingleCommand(new CmdDatabaseDrop()
			{
				dbName = name
			}, new ExecutionContext(observer), false);
		}

		/// <summary>
		/// Loads each request in order; companies listed in cidsForBeforeDataReplacement get their
		/// existing rows cleared or moved aside before new data arrives, and customObserver, when
		/// given, replaces the provider's observer for progress.
		/// </summary>
		public void InsertData(List<DataInsertionRequest> requests, int companiesCount, List<CompanyHeader> hierarchyToBe, int[] cidsForBeforeDataReplacement, IExecutionObserver customObserver = null)
		{
			CommandBase[] emptyArray = new CommandBase[0];
			IExecutionObserver effectiveObserver = customObserver ?? observer;
			float current = 0;
			// Only when some companies are to be replaced are constraints and foreign keys
			// switched off on non-view tables that have a company id, keeping just the commands
			// this Point can run.
			if (cidsForBeforeDataReplacement != null && cidsForBeforeDataReplacement.Length != 0)
			{
				List<CommandBase> constraintsOff = Maintenance.processTablesWithConstraintsOff(
					Point.Schema.Where(t => t.HasCompanyId() && !t.IsView),
					t => emptyArray,
					DbmsMaintenance.ConstraintsOffFlags.DisableBeforeStart | DbmsMaintenance.ConstraintsOffFlags.AffectForeignKeys)
					.Where(c => c.CanBeExecutedBy(Point)).ToList();
				Maintenance.execute(constraintsOff);
			}

			// The company list is read once, before any request runs, and the delta path uses this
			// snapshot.
			List<CompanyHeader> companiesOld = Point.getCompanies(true);
			// Keys of the form "table-cid" ensure each table and company pair is cleared only once
			// across all requests.
			HashSet<string> companiesProcessed = new HashSet<string>();
			foreach (DataInsertionRequest request in requests)
			{
				var executor = new BatchTransferExecutorSync(new DataTransferObserverForInstaller(effectiveObserver), "Import data");
				// Each request takes an equal slice of progress; with 4 requests the second one
				// spans 0.25 to 0.5.
				effectiveObserver.PushProgressFrame(current / requests.Count, (current + 1) / requests.Count, "Inserting " + request.Tag + " data");
				Log.Information(request.ToString());
				if (request.FolderWithAdbs != null)
				{
					List<CommandBase> beforeHeadsDisabling = new List<CommandBase>();
					var tasks = buildUpInsertCommandsAndTasks(companiesCount, hierarchyToBe, effectiveObserver, request);
					var cmpTaskExists = false;
					foreach (var task in tasks)
					{
						var tableName = task.Destination.TableName;
						var fcmTransform = task.Transforms.OfType<FillCidMaskTransform>().FirstOrDefault();
						if (fcmTransform != null)
						{
							int value = fcmTransform.Value;

							// exception
							if (task.Destination.TableName.Equals("Company", StringComparison.OrdinalIgnoreCase) && value == 1)
							{
								continue;
							}

							var uniqStr = $"{tableName}-{value}";
							if (!companiesProcessed.Contains(uniqStr) &&
							    cidsForBeforeDataReplacement != null && Array.IndexOf(cidsForBeforeDataReplacement, value) >= 0)
							{
								companiesProcessed.Add(uniqStr);
								beforeHeadsDisabling.AddRange(BeforeDataReplacement(tableName, value));
							}
						}

						if (task.Destination.TableName.Equals("Company", StringComparison.OrdinalIgnoreCase))
						{
							cmpTaskExists = true;
						}
						executor.Tasks.Enqueue(task);
					}

					// Masked tables that got no task of their own are still cleared for every
					// target company that is also in the replacement list.
					if (cidsForBeforeDataReplacement != null)
					{
						foreach (var efftargetCid in request.TargetCompanies.Intersect(cidsForBeforeDataReplacement))
						{
							foreach (var table in Point.Schema.Where(t => t.HasCompanyMask()))
							{
								var uniqStr = $"{table.Name}-{efftargetCid}";
								if (!companiesProcessed.Contains(uniqStr))
								{
									companiesProcessed.Add(uniqStr);
									beforeHeadsDisabling.AddRange(BeforeDataReplacement(table.Name, efftargetCid));
								}
							}
						}
					}

					// The clearing commands must run before the transfer starts, or the new rows
					// would be deleted or have their CompanyID rewritten along with the old ones.
					Maintenance.execute(beforeHeadsDisabling);
					executor.StartSync();

					// Loading the Company table changes the companies the Point has cached, so
					// that cache is dropped.
					if (cmpTaskExists)
					{
						Point.InvalidateCompaniesCache();
					}
				}
				else
				{
					updateDatabaseWithDelta(request, companiesOld, effectiveObserver);
				}
				current++;
				// Picks the lowest target company present in the planned hierarchy; targets {7, 3,
				// 9} with 3 and 9 in the hierarchy give 3, and no match gives 0, which skips the
				// endpoint install.
				int cidForInstall = request.TargetCompanies.Where(targetCompanyId => hierarchyToBe.Any(hierarchyCompany => hierarchyCompany.Id == targetCompanyId)).OrderBy(c => c).FirstOrDefault();
				if (cidForInstall != 0)
				{
					EndpointsInstaller.Install(Point, new ExecutionContext(effectiveObserver),
						request.FolderWithAdbs ?? request.FolderWithDeltas, cidForInstall, hierarchyToBe);
				}

				effectiveObserver.PopProgressFrame();
			}
		}

		/// <summary>
		/// Yields lazily, so nothing is built until the caller enumerates the result. Tables
		/// missing from the schema, views, tables without a company id and tables with a custom
		/// company id yield nothing.
		/// </summary>
		public IEnumerable<CommandBase> BeforeDataReplacement(string tableName, int companyID)
		{
			List<CompanyHeader> ccc = Point.getCompanies(true);

			// For companyID 3, a masked table first loses rows with CompanyID -3, then has its
			// rows with CompanyID 3 set to -3; an unmasked table simply loses its CompanyID 3
			// rows.
			var condThatOtherCompany = Yaql.eq(Yaql.column("CompanyID"), -companyID);
			var condThatCompany = Yaql.eq(Yaql.column("CompanyID"), companyID);
			var table = Point.Schema.GetTable(tableName);

			if (table != null && table.HasCompanyId() && !table.IsView && table.HasNoCustomCompanyId())
			{

				if (table.HasCompanyMask())
				{
					yield return new CmdDelete(table.Name).where(condThatOtherCompany);
					yield return new CmdUpdate(table.Name).where(condThatCompany).set("CompanyID", Yaql.constant(-companyID, SqlDbType.Variant));
				}
				else
				{
					yield return new CmdDelete(table.Name).where(condThatCompany);
				}
			}
		}

		/// <summary>
		/// Builds one set of transfer tasks per adb file, passing each target company with its
		/// parent chain in the planned hierarchy.
		/// </summary>
		private List<TransferTableTask> buildUpInsertCommandsAndTasks(int companiesCount, List<CompanyHeader> hierarchyToBe, IExecutionObserver effectiveObserver, DataInsertionRequest request)
		{
			// Caches the parent chain per company id, so repeated target ids share one lookup.
			Dictionary<int, List<int>> parentsDict = new Dictionary<int, List<int>>();
			foreach (var cid in request.TargetCompanies)
			{
				List<int> chiefs;
				if (!parentsDict.TryGetValue(cid, out chiefs))
				{
					parentsDict.Add(cid, CompanyHeader.getParentsChain(cid, hierarchyToBe));
				}
			}
			// Keeps the order and any repeats of TargetCompanies, unlike the dictionary.
			var parentsList = request.TargetCompanies.Select(c => new Tuple<int, List<int>>(c, parentsDict[c])).ToList();
			var tasks = new List<TransferTableTask>();
			var sourcePointFullFS = new PointFileSystem(request.FolderWithAdbs, FileFormat.Full);

			// Union merges partial-format and full-format files found in the folder and drops any
			// file both enumerations return.
			foreach (FileTableAdapter sourceFile in new PointFileSystem(request.FolderWithAdbs, FileFormat.Partial).EnumerateFiles(true)
				.Union(sourcePointFullFS.EnumerateFiles(true)))
			{
				tasks.AddRange(PredefinedTransforms.importFromAdb(
					sourceFile,
					Point,
					parentsList,
					companiesCount,
					effectiveObserver,
					request.IncludeCustomization
				));
			}
			return tasks;
		}

		/// <summary>
		/// Applies every XML file in the delta folder to the table of the same name, once for each
		/// target company, adjusting the script for that company's parents and dependants.
		/// </summary>
		private void updateDatabaseWithDelta(DataInsertionRequest request, List<CompanyHeader> companies, IExecutionObserver effectiveObserver)
		{
			var options = new ExecutionContext(effectiveObserver)
			{
				RequiredConditions = SessionState.IsNotPlatformRestricted | SessionState.IsSafe
			};

			foreach (var fileName in Directory.EnumerateFiles(request.FolderWithDeltas, "*.xml"))
			{
				var tableName = Path.GetFileNameWithoutExtension(fileName);

				try
				{
					var th = Point.Schema.GetTable(tableName);
					// Unique indexes other than the primary key are dropped before and recreated
					// after the script on MS SQL.
					var ixForTable = th.Indices.Where(ix => !ix.IsPrimaryKey && ix.IsUnique).ToArray();
					var ixCreate = ixForTable.Select(a => new CmdIndexCreate(a, th)).Cast<CommandBase>().ToList();
					var ixDrop = ixForTable.Select(a => new CmdIndexDrop(tableName, a)).Cast<CommandBase>().ToList();
					var isMsSql = Point.Platform.HasFlag(DbmsPlatform.MsSql);

					var holder = PointExtensionsForCompare.ReadDeltaCommandsFromXml(th, fileName);
					foreach (var cidDest in request.TargetCompanies)
					{
						var commands = holder.Select(c => c.ToDbmsCommand(cidDest, tableName)).ToList();

						var parentsListForCurrent = CompanyHeader.GetParentsListForCompany(cidDest, companies).ToArray();
						// Dependants are the companies whose parent list contains the target
						// company.
						var dependentForCurrent = companies.Select(c => Tuple.Create(c.Id, CompanyHeader.GetParentsListForCompany(c.Id, companies))).Where(t => t.Item2.Contains(cidDest))
							.Select(t => t.Item1).ToArray();

						List<CommandBase> applyScript = PointExtensionsForCompare.AdjustApplyScript(Point, commands, th, cidDest, parentsListForCurrent, dependentForCurrent);
						if (isMsSql)
						{
							applyScript.InsertRange(0, ixDrop);
							applyScript.AddRange(ixCreate);
						}

						Point.executeCommands(applyScript, options, false);
					}
				}
				catch (Exception ex)
				{
					// A failure on one table, including a file name with no matching table, is
					// written to standard error and the next file is still processed.
					Console.Error.WriteLine("Apply commands to {0} table failed, reason is {1}.", tableName, ex.Message);
				}
			}
		}

		/// <summary>
		/// Applies database settings only when the Point reports that the current settings are not
		/// correct.
		/// </summary>
		public void EnsureDatabaseHasCorrectSettings()
		{
			if (!this.Point.IsDatabaseHasCorrectSettings())
			{
				this.Maintenance.execute(new CmdDatabaseEnsureSettings
				{
					dbName = this.Point.DbName,
					schemaName = this.Point.DbSchema
				});
			}
		}

		/// <summary>
		/// Checks server-level settings, not database ones, and runs the server settings command
		/// only when the check fails.
		/// </summary>
		public void EnsureDatabaseHasCorrectSettingsBeforeDBWork()
		{
			if (!this.Point.IsServerSettingCorrect())
			{
				Point.executeSingleCommand(new CmdServerEnsureSettings(),
					new ExecutionContext(this.observer), true);
			}
		}

		/// <summary>
		/// Unlike EnsureDatabaseHasCorrectSettings, this one acts when the Point reports that
		/// settings still need to be set.
		/// </summary>
		public void EnsureDatabaseSetsCorrectSettings()
		{
			if (this.Point.IsDatabaseNeedsSetsCorrectSettings())
			{
				this.Maintenance.execute(new CmdDatabaseEnsureSettings
				{
					dbName = this.Point.DbName,
					schemaName = this.Point.DbSchema
				});
			}
		}
	}
}

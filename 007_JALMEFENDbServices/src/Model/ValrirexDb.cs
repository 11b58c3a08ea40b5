/*
 * Collects names of system tables and columns, definitions of several system tables, and helpers
 * for company masks. In a company mask each company gets two bits and four companies share a byte.
 * CalcCompanyMaskValue, maskByteOfCompany, the getDefaultBits overloads and GetDefaultCompanyMask
 * share that layout: company n sits in byte (n-1)/4 at bit offset 2*((n-1)%4). The TableHeader
 * fields describe tables by columns and primary key, and insertIntoWatchDog builds rows for one of
 * them. GetCommonReferenceToColumnName and DetermineRole classify column names case-insensitively
 * against the constants.
 */
using System;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Commands.Data;

namespace JALMEFEN.DbServices.Model
{
	public static class ValrirexDb
	{
		/// <summary>
		/// Prefixed to a base name to form the custom column names below, such as UsrCompanyID.
		/// </summary>
		public const string PrefixCustomization = "Usr";
		public const string DeletedDatabaseRecord = "DeletedDatabaseRecord";
		public const string CustomDeletedDatabaseRecord = ValrirexDb.PrefixCustomization + ValrirexDb.DeletedDatabaseRecord;
		public const string DatabaseRecordStatus = "DatabaseRecordStatus";
		public const string DatabaseRecordStatusPartition = "DatabaseRecordStatusPartition";
		public const string Company = "Company";
		public const string CompanyId = "CompanyID";
		public const string WebAppType = "WebAppType";
		public const string CompanyMask = "CompanyMask";
		public const string GroupMask = "GroupMask";
		public const string CustomCompanyId = ValrirexDb.PrefixCustomization + ValrirexDb.CompanyId;
		public const string CustomCompanyMask = ValrirexDb.PrefixCustomization + ValrirexDb.CompanyMask;
		public const string CompanySize = "Size";
		public const string NoteId = "NoteID";
		public const string RecordId = "RecordID";
		public const string FieldNameColumn = "FieldName";
		public const string ValueNumericColumn = "ValueNumeric";
		public const string ValueDateColumn = "ValueDate";
		public const string ValueStringColumn = "ValueString";
		public const string ValueTextColumn = "ValueText";
		public const string PostfixForAttributesTable = "KvExt";
		public const string Removed = "Removed";
		public const string Version = "Version";
		public const string UpHistory = "UPHistory";
		public const string UpHistoryComponents = "UPHistoryComponents";
		public const string UpErrors = "UPErrors";
		public const string UpScripts = "UPScripts";
		public const string UpSnapshot = "UPSnapshot";
		public const string UpSnapshotHistory = "UPSnapshotHistory";
		public const string FromVersion = "FromVersion";
		public const string ToVersion = "ToVersion";
		public const string Users = "Users";
		public const string UsersInRoles = "UsersInRoles";
		public const string Sitemap = "SiteMap";
		public const string PortalMap = "PortalMap";
		public const string FSSetup = "FSSetup";
		public const string TableSize = "TableSize";
		public const string CompanyCd = "CompanyCD";
		public const string BaseCuryID = "BaseCuryID";
		public const string BAccountID = "BAccountID";
		public const string CountryID = "CountryID";
		public const string PhoneMask = "PhoneMask";
		public const string ParentCompanyId = "ParentCompanyID";
		public const string CompanyType = "CompanyType";
		public const string Theme = "Theme";
		public const string IsReadonly = "IsReadOnly";
		public const string IsTemplate = "IsTemplate";
		public const string CompanyKey = "CompanyKey";
		public const string CompanySequence = "Sequence";
		public const string TStamp = "tstamp";
		public const string IsUnderDeletion = "IsUnderDeletion";

		public const string CreatedDateTime = "CreatedDateTime";
		public const string CreatedByID = "CreatedByID";
		public const string CreatedByScreenID = "CreatedByScreenID";

		public const string LastModifiedDateTime = "LastModifiedDateTime";
		public const string LastModifiedByID = "LastModifiedByID";
		public const string LastModifiedByScreenID = "LastModifiedByScreenID";

		/// <summary>
		/// GetCommonReferenceToColumnName and DetermineRole read entries 0 to 2 of these arrays by
		/// index, so each must keep its three entries.
		/// </summary>
		public static readonly string[] CreatedColumns = new[] { CreatedByID, CreatedDateTime, CreatedByScreenID };
		public static readonly string[] LastModifiedColumns = new[] { LastModifiedByID, LastModifiedDateTime, LastModifiedByScreenID };

		public const string SnapshotManifestFile = "Manifest.xml";
		public const string DistributedCache = "DistributedCache";
		public const string CacheVersion = "CacheVersion";
		public const string DateInfo = "DateInfo";

		/// <summary>
		/// Returns a mask holding only this company's bits, with every lower byte zero; company
		/// must be at least 1. For company 6 and mask 3: from = 1 and shift = 2, so the result is
		/// the two bytes {0x00, 0x0C}. Mask is expected to be a two-bit value such as MASK_READ or
		/// MASK_READWRITE, since larger values reach into a neighbour's bits.
		/// </summary>
		public static byte[] CalcCompanyMaskValue(int company, int mask) {
			int from = ((company - 1) / 4); // byte at this position
			int shift = 2 * ((company - 1) % 4); // shift to move mask bits up
			byte[] val = new byte[from + 1];
			val[from] = (byte)(mask << shift);
			return val;
		}

		/// <summary>
		/// Two-bit access values per company: 2 is read and 3 is read and write, while
		/// getDefaultBits uses 0 for no access.
		/// </summary>
		public const int MASK_READ = 0x2;
		public const int MASK_READWRITE = 0x3;

		/// <summary>
		/// Returns the one-based position of the company's byte, unlike the zero-based index in
		/// CalcCompanyMaskValue: company 4 gives 1, and company 5 gives 2.
		/// </summary>
		public static int maskByteOfCompany(int companyId) {
			int from = ((companyId + 3) / 4); // byte at this position
			return from;
		}

		/// <summary>
		/// Maps the enum default to two bits. CompanyMaskReadWrite gives 3, CompanyMaskNoAccess
		/// gives 0, and every other type falls back to MASK_READ.
		/// </summary>
		private static int getDefaultBits(DefaultValueType defaultMask)
		{
		    switch (defaultMask)
		    {
				case(DefaultValueType.CompanyMaskReadWrite):
					return ValrirexDb.MASK_READWRITE;
				case(DefaultValueType.CompanyMaskNoAccess):
					return 0;
				default:
					return ValrirexDb.MASK_READ;
			}
		}

		/// <summary>
		/// The raw default is used only when it has text and the company id is positive, since the
		/// raw path needs a valid byte position. Otherwise the column's enum type decides.
		/// </summary>
		public static int getDefaultBits(TableColumn.DefaultValue colDefault, int companyId)
		{
		    if (string.IsNullOrWhiteSpace(colDefault.RawValue) || companyId <= 0)
		    {
				// Process default value from the enumeration
				return ValrirexDb.getDefaultBits(colDefault.Type);
			}
			else
			{
				// Reply with what was given as a default raw value. We expect the following format: 0x0A0F1F
				return ValrirexDb.getDefaultBits(colDefault.RawValue, companyId);
			}
		}

		/// <summary>
		/// Reads a company's two bits from a hex string such as 0x0A0F1F, with or without the
		/// prefix and in either letter case. Each byte is two hex digits. The second digit holds
		/// the companies in slots 0 and 1 of that byte, and the first digit holds slots 2 and 3,
		/// matching CalcCompanyMaskValue.
		/// </summary>
		private static int getDefaultBits(string defaultMask, int companyId)
		{
			var mask = defaultMask.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? defaultMask.Substring(2) : defaultMask;

			int from = ((companyId - 1) / 4); // byte at this position
			// For positive ids this equals (companyId - 1) % 4, the company's slot within its
			// byte.
			int shift = ((companyId + 3) % 4); // shift to move mask bits up

			// When the string ends before this company's byte, the bits are read as 00, which
			// means no access.
			var twoDigits = mask.Length > from * 2 ? mask.Substring(from * 2, 2) : "00";
			char c = Char.ToUpperInvariant(twoDigits[shift < 2 ? 1 : 0]);
			int val = c > '9' ? c - 'A' + 10 : c - '0';
			// Example, 0A0F1F and company 6: from = 1 and shift = 1, so the pair is 0F. Its second
			// digit F gives 15, and (15 >> 2) & 3 = 3, read and write. Company 2 reads A = 10 from
			// the pair 0A, and (10 >> 2) & 3 = 2, read only.
			return (val >> (shift & 0x1) * 2) & 0x3;
		}

		/// <summary>
		/// Builds a mask giving every company up to maxCompanyID the same bits, rounded up to whole
		/// bytes.
		/// </summary>
		public static byte[] GetDefaultCompanyMask(int maxCompanyID, int defaultMask = MASK_READ)
		{
			// Multiplying by 85 (binary 01010101) copies the two-bit value into all four slots:
			// MASK_READ gives 0xAA and MASK_READWRITE gives 0xFF.
			byte defMask = (byte)(defaultMask * 85);
			// Ceiling of maxCompanyID / 4: six companies need 2 bytes, and 0 gives an empty array.
			int arraySize = ((maxCompanyID + 3) / 4);
			byte[] result = new byte[arraySize];
			for (int i = 0; i < arraySize; i++)
				result[i] = defMask;
			return result;
		}

		public static string GetKvExtTableName(string tableName)
		{
			return tableName + PostfixForAttributesTable;
		}

		/// <summary>
		/// The suffix match ignores case. For OrderKvExt the base is Order, keeping the caller's
		/// casing. On false, baseTable is null.
		/// </summary>
		public static bool IsKvExtTable(string tableName, out string baseTable)
		{
			baseTable = null;
			if (!tableName.EndsWith(PostfixForAttributesTable, StringComparison.OrdinalIgnoreCase))
				return false;
			baseTable = tableName.Substring(0, tableName.Length - PostfixForAttributesTable.Length);
			return true;
		}

		/// <summary>
		/// Only builds the insert, setting just CompanyID and TableName. In WatchDogTable, ChangeID
		/// is an identity column and tstamp a timestamp, so the database fills both.
		/// </summary>
		public static CmdInsert insertIntoWatchDog(string tableName, int companyId)
		{
			CmdInsert cmd = new CmdInsert(WatchDog);
			cmd.AddColumnWithValue(CompanyId, Yaql.constant(companyId, System.Data.SqlDbType.Variant));
			cmd.AddColumnWithValue(WatchDog_TableName, Yaql.constant(tableName, System.Data.SqlDbType.Variant));
			return cmd;
		}

		/// <summary>
		/// The columns which are recorded as a reference to CompanyID in some other database
		/// </summary>
		public static string GetCommonReferenceToColumnName(string name)
		{
			// Reads name[0] first, so name must be non-empty; switching on the lower-cased first
			// letter narrows which constants are compared. A match in any case returns the
			// constant's own spelling, so companyid becomes CompanyID. No match returns name
			// unchanged.
			switch (Char.ToLower(name[0]))
			{
				case 'c':
					if (name.Equals(CompanyId, StringComparison.OrdinalIgnoreCase))
						return CompanyId;
					if (name.Equals(CompanyMask, StringComparison.OrdinalIgnoreCase))
						return CompanyMask;
					if (name.Equals(CreatedColumns[0], StringComparison.OrdinalIgnoreCase))
						return CreatedColumns[0];
					if (name.Equals(CreatedColumns[1], StringComparison.OrdinalIgnoreCase))
						return CreatedColumns[1];
					if (name.Equals(CreatedColumns[2], StringComparison.OrdinalIgnoreCase))
						return CreatedColumns[2];
					break;
				case 'l':

					if (name.Equals(LastModifiedColumns[0], StringComparison.OrdinalIgnoreCase))
						return LastModifiedColumns[0];
					if (name.Equals(LastModifiedColumns[1], StringComparison.OrdinalIgnoreCase))
						return LastModifiedColumns[1];
					if (name.Equals(LastModifiedColumns[2], StringComparison.OrdinalIgnoreCase))
						return LastModifiedColumns[2];
					break;
				case 't':
					if (name.Equals(TStamp, StringComparison.OrdinalIgnoreCase))
						return ValrirexDb.TStamp;
					break;
				case 'n':
					if (name.Equals(NoteId, StringComparison.OrdinalIgnoreCase))
						return NoteId;
					break;
				case 'd':
					if (name.Equals(DeletedDatabaseRecord, StringComparison.OrdinalIgnoreCase))
						return DeletedDatabaseRecord;
					if (name.Equals(ValrirexDb.DatabaseRecordStatus, StringComparison.OrdinalIgnoreCase))
						return ValrirexDb.DatabaseRecordStatus;
					break;
				case 'w':
					if (name.Equals(WebAppType, StringComparison.OrdinalIgnoreCase))
						return WebAppType;
					break;
			}
			return name;
		}

		public const int DefaultBatchSize = 50000;
		public const int DefaultBatchSizeSmall = 5000;
		/// <summary>
		/// Negative bases, in line with CompanyHeader.IsSnapshot, which treats any negative Id as a
		/// snapshot.
		/// </summary>
		public const int SNAPSHOTS_OFFSET_BASE = -100000000;
		public const int SNAPSHOTS_MAX_PER_COMPANY = 10000; // Maximum number of per-company snapshots (well, up to - also depends on other reserved slots)
		public const int XML_SNAPSHOTS_OFFSET_BASE = -600000000;

		public static Guid AdminGuid = new Guid("B5344897-037E-4D58-B5C3-1BDFD0F47BF9");

		#region CompanyRelations
		public const string CompanyRelations = "companyRelations";
		/// <summary>
		/// The key spans all three columns, so each Viewer, Child and Parent triple is stored at
		/// most once.
		/// </summary>
		public static readonly TableHeader CompanyRelationsTable = new TableHeader(CompanyRelations, false)
		{
			Columns = {
				new TableColumn("Viewer") { IsNullable=false, Type = SqlDbType.Int},
				new TableColumn("Child") { IsNullable=false, Type = SqlDbType.Int},
				new TableColumn("Parent") { IsNullable=false, Type = SqlDbType.Int}
			},
			Indices = {TableIndex.primaryKey(null, "Viewer", "Child", "Parent")}
		};
		#endregion CompanyRelations

		#region WatchDog
		public const string WatchDog = "WatchDog";
		public const string WatchDog_ChangeID = "ChangeID";
		public const string WatchDog_TableName = "TableName";
		/// <summary>
		/// One row per change, keyed by the identity ChangeID. CompanyID defaults to zero when not
		/// given.
		/// </summary>
		public static readonly TableHeader WatchDogTable = new TableHeader(WatchDog, false)
		{
			Columns = {
				new TableColumn(CompanyId) { Type = SqlDbType.Int, IsNullable=false, Default = {Type=DefaultValueType.Zero}},
				new TableColumn(TStamp) { Type = SqlDbType.Timestamp, IsNullable=false},
				new TableColumn(WatchDog_ChangeID) { Type = SqlDbType.BigInt, Identity=true, IsNullable=false},
				new TableColumn(WatchDog_TableName) { Type = SqlDbType.VarChar, Size=100, IsNullable=false},
			},
			Indices = {TableIndex.primaryKey (null, WatchDog_ChangeID)}
		};
		#endregion WatchDog

		#region UPLock
		public const string UpLock = "UPLock";

		/// <summary>
		/// Keyed on DatabaseID, which defaults to one, so the table holds at most one row per
		/// database id.
		/// </summary>
		public static readonly TableHeader UpLockTable = new TableHeader(UpLock, false)
		{
			Columns = {
				new TableColumn("DatabaseID") { Type = SqlDbType.Int, Default = {Type=DefaultValueType.One}},
				new TableColumn("Host") { Type = SqlDbType.NVarChar, Size=-1},
				new TableColumn("Purpose") { Type = SqlDbType.NVarChar, Size=-1},
				new TableColumn("Date") { Type = SqlDbType.DateTime, Size=3, IsNullable=true}
			},
			Indices = {TableIndex.primaryKey(null, "DatabaseID")}
		};
		#endregion UPLock
		#region UPTrace
		public const string UpTrace = "UPTrace";
		/// <summary>
		/// FinishedAt defaults to the current time and SecondsSpent to zero, so inserts may leave
		/// out the finish time and duration.
		/// </summary>
		public static readonly TableHeader UpTraceTable = new TableHeader(UpTrace, false)
		{
			Columns = {
				new TableColumn("UPTraceID") { Type = SqlDbType.Int, Identity = true},
				new TableColumn("UpdateID") { Type = SqlDbType.Int},
				new TableColumn("Object") { Type = SqlDbType.NVarChar, Size = 120},
				new TableColumn("Action") { Type = SqlDbType.NVarChar, Size = -1},
				new TableColumn("FinishedAt") { Type = SqlDbType.DateTime2, Scale = 6, Default = {Type = DefaultValueType.CurrentDateTime}},
				new TableColumn("SecondsSpent") { Type = SqlDbType.Decimal, Precision = 19, Scale = 6, Default = {Type = DefaultValueType.Zero}}
			},
			Indices = {
				TableIndex.primaryKey("UPTrace_PK", "UPTraceID")
			}
		};
		#endregion UPTrace

		#region FUTURE AttributesTable

		/// <summary>
		/// The key over CompanyID, RecordID and FieldName allows one row per field of a record in a
		/// company. The nullable columns hold numeric, date, short text and long text values.
		/// </summary>
		public static readonly TableHeader AttributesTableTemplate = new TableHeader("KvExtTemplate", false)
		{
			Columns =
			{
				new TableColumn(CompanyId) {Type = SqlDbType.Int, Default = {Type=DefaultValueType.Zero}},
				new TableColumn(RecordId) {Type = SqlDbType.UniqueIdentifier},
				new TableColumn(FieldNameColumn) {Type = SqlDbType.VarChar, Size = 50},
				new TableColumn(ValueNumericColumn) {Type = SqlDbType.Decimal, Precision = 28,
					Scale = 8, IsNullable = true},
				new TableColumn(ValueDateColumn) {Type = SqlDbType.DateTime, IsNullable = true},
				new TableColumn(ValueStringColumn) {Type = SqlDbType.NVarChar, Size = 256, IsNullable = true},
				new TableColumn(ValueTextColumn) {Type = SqlDbType.NVarChar, Size = -1, IsNullable = true}
			},
			Indices =
			{
                TableIndex.primaryKey (null, CompanyId, RecordId, FieldNameColumn)
			}
		};
		#endregion

		#region Version

		/// <summary>
		/// Keyed on DatabaseID and ComponentName, so each component has one version row per
		/// database. ComponentName, Version and Hash correspond to the fields of DataVersion, and
		/// Version must fit in 20 characters.
		/// </summary>
		public static readonly TableHeader VersionTable = new TableHeader(Version, false)
		{
			Columns =
			{
				new DbServices.Model.Entities.TableColumn("DatabaseID") { IsNullable=false, Type = SqlDbType.Int, Default = new TableColumn.DefaultValue { Type = DefaultValueType.One}},
				new DbServices.Model.Entities.TableColumn("ComponentName") { IsNullable=false, Type = SqlDbType.VarChar, Size = 100 },
				new DbServices.Model.Entities.TableColumn("ComponentTable") { IsNullable=false, Type = SqlDbType.VarChar, Size = 1 },
				new DbServices.Model.Entities.TableColumn("Version") { IsNullable=false, Type = SqlDbType.VarChar, Size = 20 },
				new DbServices.Model.Entities.TableColumn("Date") { IsNullable=true, Type = SqlDbType.DateTime },
				new DbServices.Model.Entities.TableColumn("Hash") { IsNullable=true, Type = SqlDbType.Int },
				new DbServices.Model.Entities.TableColumn("Altered") { IsNullable=true, Type = SqlDbType.DateTime },
			},
			Indices =
			{
                TableIndex.primaryKey (null, "DatabaseID", "ComponentName")
			}
		};

		#endregion

        /// <summary>
        /// Roles returned by DetermineRole.
        /// </summary>
        public enum ColumnRole
        {
			None,
			CompanyID,  //  CompanyID AND CustomCompanyID
			CompanyMask,   // CompanyMask AND CustomCompanyMask
			TimeStamp,
			DeletedDatabaseRecord,
			NoteID,
			AuxNoteID,
			LastModifiedStamp,
			CreatedStamp,

			/// <summary>
			/// These aliases reuse earlier values, so they compare equal to those members and add
			/// no new role. Enum formatting may report either name for such a value.
			/// </summary>
			CompanyId = CompanyID,
			MaskOfCompanyID = CompanyMask,
			LastModifiedTimestamp = LastModifiedStamp,
			NoteId = NoteID,
		}

		//This one is only informative for "tenant" placeholders
		public static readonly TableColumn UsrCompanyMaskDefintion = new TableColumn(CustomCompanyMask)
		{ Type = SqlDbType.VarBinary, Size = 1, IsNullable = true };

		public const string AppSchema = "AppSchema";
		public const string SysSchema = "SysSchema";

		public static readonly DateTime DefaultDitaDateTime = new DateTime(1970, 1, 23);
		public static readonly Guid DeafultDitaGuid = Guid.Parse("57699ab3-d2e3-4767-a289-c979e8db17e6");
		public static readonly short DefaultDitaRecordSourceID = 22377;

		/// <summary>
		/// Checks run in order. A Timestamp type wins over any name, then names are matched
		/// case-insensitively against the listed columns. RefNoteID and OrigNoteID count as
		/// auxiliary note ids, and anything else is None.
		/// </summary>
		public static ColumnRole DetermineRole(SqlDbType type, string name)
		{
			if (type == SqlDbType.Timestamp)
				return ColumnRole.TimeStamp;
			if (name.Equals(CompanyId, StringComparison.OrdinalIgnoreCase))
				return ColumnRole.CompanyID;
			if (name.Equals(CompanyMask, StringComparison.OrdinalIgnoreCase))
				return ColumnRole.CompanyMask;
			if (name.Equals(DeletedDatabaseRecord, StringComparison.OrdinalIgnoreCase))
				return ColumnRole.DeletedDatabaseRecord;
			if (name.Equals(NoteId, StringComparison.OrdinalIgnoreCase))
				return ColumnRole.NoteID;
			if (name.Equals("RefNoteID", StringComparison.OrdinalIgnoreCase) || name.Equals("OrigNoteID", StringComparison.OrdinalIgnoreCase))
				return ColumnRole.AuxNoteID;
			if (name.Equals(LastModifiedColumns[0], StringComparison.OrdinalIgnoreCase) || name.Equals(LastModifiedColumns[1], StringComparison.OrdinalIgnoreCase) ||
				name.Equals(LastModifiedColumns[2], StringComparison.OrdinalIgnoreCase))
				return ColumnRole.LastModifiedStamp;
			if (name.Equals(CreatedColumns[0], StringComparison.OrdinalIgnoreCase) || name.Equals(CreatedColumns[1], StringComparison.OrdinalIgnoreCase) ||
				name.Equals(CreatedColumns[2], StringComparison.OrdinalIgnoreCase))
				return ColumnRole.CreatedStamp;
			return ColumnRole.None;
		}
	}
}

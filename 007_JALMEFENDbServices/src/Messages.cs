/*
 * Holds message templates for errors and diagnostics. Messages has the upgrade and schema errors
 * plus a format extension that fills their placeholders, and MsgNotLocalizable has internal texts
 * for data loading, XML schema reading and dependency layout.
 */
using System.Linq;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices
{
	public static class Messages
	{
        /// <summary>
        /// Placeholders: {0} leading message text, {1} table name, {2} file name, {3} line number.
        /// </summary>
        public const string ErrorOnTableCopy = "{0} Table name: {1}. File name: {2}. Line number: {3}.";

        public const string DB_CANNOT_BE_UPGRADED_CAUSE_ERRORS = "The database cannot be upgraded because of the following errors:";
        /// <summary>
        /// {0} is the table name.
        /// </summary>
        public const string TABLE_N_DOES_NOT_HAVE_PK = "Table {0} does not have a primary key. Primary key is required for every table in the database.";
        public const string DBCreatePartitionSchemeError = "The following permissions should be used to execute CREATE PARTITION SCHEME: \nALTER ANY DATASPACE permission.\nCONTROL or ALTER permission on the database.\nCONTROL SERVER or ALTER ANY DATABASE permission on the server of the database.";
        /// <summary>
        /// {0} is the heap table, {1} the index column.
        /// </summary>
        public const string HEAP_TABLE_INDEX_COLUMN_ERROR = "Table {0} is a heap and has an index column {1} in a non-existent index";

        /// <summary>
        /// {0} is the table whose last update failed.
        /// </summary>
        public const string TABLE_UPDATE_FAILED = "The last update of the {0} table failed, potentially resulting in data corruption. The upgrade cannot be performed. Restore the data from a backup or contact support for assistance.";

        /// <summary>
        /// Lets a template be filled in place, e.g. TABLE_N_DOES_NOT_HAVE_PK.format(name). Like
        /// string.Format, it throws FormatException when a placeholder index has no matching
        /// argument.
        /// </summary>
        public static string format(this string ts, params object[] args)
	    {
            return string.Format(ts, args);
	    }
    }
    /// <summary>
    /// Internal to the assembly. Some entries are full templates with placeholders, others are
    /// prefixes for concatenation.
    /// </summary>
    class MsgNotLocalizable
    {
        // Data provider
        public const string IdentityInsertError = "The record `{0}`[{5}] was supposed to take identity value from column #{1} `{2}`, but column #{3} `{4}` also contains a reference to be filled during insertion";

        // schema to xml
        public const string CantLoadXml = "The provided XML was created in a newer version of Valrirex, unfortunatelly it cannot be loaded into this version.";
        /// <summary>
        /// {0} is the table named in the XML.
        /// </summary>
        public const string TableFromXmlNotInSchema = "The provided XML references the {0} table that does not exist in this version of Valrirex. The file may have been created in a newer version of Valrirex.";
        /// <summary>
        /// Ends with a dash and space so the table name can be appended by concatenation.
        /// </summary>
        public const string CantParseSide = "Side passed to parser does not contain table - ";

        // Dependency overview
        public const string LayoutNodeNoChildError = "Layout node contains no child named ";
        /// <summary>
        /// {0} is the node, {1} its count of immediate children.
        /// </summary>
        public const string TreeNodeMessage   = "TreeNode: {0} (with {1} immediate children)";
        public const string RootNode          = "==Root==";
        public const string UnassignedNodesError = "Unassigned nodes remaining (must be caused by circular references or parents in different branches - please ask JD to fix this)";
        /// <summary>
        /// Ends with a space so the file name can be appended.
        /// </summary>
        public const string CouldNotFindFreeFilenameError = "Could not find a free filename for ";
        public const string HeadersAlreadyWrittenError = "Headers already written";
        /// <summary>
        /// {0} is the file name.
        /// </summary>
        public const string FileDoesntExistError = "File {0} doesn't exist.";
        /// <summary>
        /// {0} is the unique key definition, {1} the table it must refer to.
        /// </summary>
        public const string UniqueKeysWrongTableError = "The definition of unique keys {0} must refer to the table {1}.";
    }
}

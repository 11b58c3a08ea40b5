/*
 * Reads the wiki, upload and file-type tables through the point's query model and turns raw rows
 * into model objects, using WikiMarkupToHtmlLookupBuilder for the keying.
 * HasRevisionsMissingContentHtml serves as a cheap gate. ReadPages must run before ReadWikis,
 * because ReadWikis needs the pages. Each reader passes a column-name list to ReadRows, and the
 * positional row[n] indexes rely on that list order. CompanyID is unboxed with a direct (int)
 * cast, while the other values go through the helper converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration
{
    internal static class WikiMarkupToHtmlReader
    {
        /// <summary>
        /// True when any WikiRevision has non-empty Content but a null or empty ContentHtml.
        /// </summary>
        public static bool HasRevisionsMissingContentHtml(PointDbmsBase point)
        {
            YaqlColumn content = Yaql.column("Content");
            YaqlColumn contentHtml = Yaql.column("ContentHtml");
            YaqlCondition missingHtml = Yaql.or(
                Yaql.isNull(contentHtml),
                Yaql.eq(contentHtml, String.Empty));
            YaqlCondition condition = Yaql.and(
                Yaql.and(
                    Yaql.isNotNull(content),
                    Yaql.ne(content, String.Empty)
                ),
                Yaql.parethesis(missingHtml));

            return point.tableHasAnyData("WikiRevision", condition);
        }

        /// <summary>
        /// Reads every WikiPage row without a filter and keys the pages through a local builder.
        /// </summary>
        public static (Dictionary<string, WikiPageKey> PageNames, Dictionary<WikiPageKey, WikiPageInfo> Pages) ReadPages(PointDbmsBase point)
        {
            IEnumerable<object[]> pageRows = ReadRows(
                point,
                "WikiPage",
                Yaql.trueCondition,
                "CompanyID",
                "PageID",
                "WikiID",
                "Name",
                "StatusID",
                "ArticleType",
                "IsHtml");
            WikiMarkupToHtmlLookupBuilder builder = new WikiMarkupToHtmlLookupBuilder();

            foreach (object[] row in pageRows)
            {
                // PageID goes through ToGuid, so it may come back either as a Guid or as a string.
                WikiPageKey key = new WikiPageKey(
                    (int)row[0],
                    WikiMarkupToHtmlUpgradeHelper.ToGuid(row[1]));
                Guid? wikiId = WikiMarkupToHtmlUpgradeHelper.ToNullableGuid(row[2]);
                string name = WikiMarkupToHtmlUpgradeHelper.ToString(row[3]);
                var page = new WikiPageInfo(
                    key,
                    wikiId,
                    name,
                    WikiMarkupToHtmlUpgradeHelper.ToInt(row[4]),
                    WikiMarkupToHtmlUpgradeHelper.ToNullableInt(row[5]),
                    WikiMarkupToHtmlUpgradeHelper.ToBool(row[6]));

                builder.AddPage(page);
            }

            // Only these two maps are returned; the other maps of the local builder are left
            // unused.
            return (builder.PageNames, builder.Pages);
        }

        /// <summary>
        /// Returns one entry per page-language row; a null LastRevisionID or LastPublishedID
        /// becomes 0 through ToInt.
        /// </summary>
        public static List<WikiPageLanguageInfo> ReadPageLanguages(PointDbmsBase point)
        {
            IEnumerable<object[]> rows = ReadRows(
                point,
                "WikiPageLanguage",
                Yaql.trueCondition,
                "CompanyID",
                "PageID",
                "Language",
                "LastRevisionID",
                "LastPublishedID");
            List<WikiPageLanguageInfo> pageLanguages = new List<WikiPageLanguageInfo>();

            foreach (object[] row in rows)
            {
                WikiPageKey pageKey = new WikiPageKey(
                    (int)row[0],
                    WikiMarkupToHtmlUpgradeHelper.ToGuid(row[1]));
                string language = WikiMarkupToHtmlUpgradeHelper.ToString(row[2]);
                int lastRevisionId = WikiMarkupToHtmlUpgradeHelper.ToInt(row[3]);
                int lastPublishedId = WikiMarkupToHtmlUpgradeHelper.ToInt(row[4]);

                pageLanguages.Add(new WikiPageLanguageInfo(pageKey, language, lastRevisionId, lastPublishedId));
            }

            return pageLanguages;
        }

        public static Dictionary<string, WikiPageKey> ReadWikis(PointDbmsBase point, IReadOnlyDictionary<WikiPageKey, WikiPageInfo> pages)
        {
            IEnumerable<object[]> rows = ReadRows(
                point,
                "WikiDescriptor",
                Yaql.trueCondition,
                "CompanyID",
                "PageID");
            // A fresh builder is filled with the already-read pages, because BuildWikiNames
            // resolves descriptor keys against Pages.
            WikiMarkupToHtmlLookupBuilder builder = new WikiMarkupToHtmlLookupBuilder();

            foreach (WikiPageInfo page in pages.Values)
            {
                builder.AddPage(page);
            }

            foreach (object[] row in rows)
            {
                WikiPageKey key = new WikiPageKey(
                    (int)row[0],
                    WikiMarkupToHtmlUpgradeHelper.ToGuid(row[1]));
                builder.AddWikiDescriptor(key);
            }

            return builder.BuildWikiNames();
        }

        /// <summary>
        /// Returns the id-keyed map and hands back the name-keyed map through the out parameter. A
        /// file with an empty name appears only in the id map.
        /// </summary>
        public static Dictionary<WikiFileKey, WikiUploadFileInfo> ReadFiles(
            PointDbmsBase point,
            out Dictionary<string, WikiUploadFileInfo> filesByName)
        {
            IEnumerable<object[]> rows = ReadRows(
                point,
                "UploadFile",
                Yaql.trueCondition,
                "CompanyID",
                "FileID",
                "Name");
            WikiMarkupToHtmlLookupBuilder builder = new WikiMarkupToHtmlLookupBuilder();

            foreach (object[] row in rows)
            {
                int companyId = (int)row[0];
                Guid fileId = WikiMarkupToHtmlUpgradeHelper.ToGuid(row[1]);
                string name = WikiMarkupToHtmlUpgradeHelper.ToString(row[2]);
                var file = new WikiUploadFileInfo(fileId, name);

                builder.AddFile(companyId, file);
            }

            filesByName = builder.FilesByName;
            return builder.FilesById;
        }

        public static Dictionary<int, Dictionary<string, string>> ReadExtensionImages(PointDbmsBase point)
        {
            IEnumerable<object[]> rows = ReadRows(
                point,
                "UploadAllowedFileTypes",
                Yaql.trueCondition,
                "CompanyID",
                "FileExt",
                "IconUrl");
            WikiMarkupToHtmlLookupBuilder builder = new WikiMarkupToHtmlLookupBuilder();

            foreach (object[] row in rows)
            {
                int companyId = (int)row[0];
                // Normalizing here means the settings map gets keys like ".pdf", whether the table
                // holds "PDF" or ".Pdf".
                string extension = WikiMarkupToHtmlUpgradeHelper.NormalizeExtension(WikiMarkupToHtmlUpgradeHelper.ToString(row[1]));
                string iconUrl = WikiMarkupToHtmlUpgradeHelper.ToString(row[2]);

                builder.AddExtensionImage(companyId, extension, iconUrl);
            }

            return builder.ExtensionImages;
        }

        /// <summary>
        /// Returns the Content and ContentHtml of the first row that matches the page, language and
        /// revision condition, or null when there is no match.
        /// </summary>
        public static WikiRevisionInfo? ReadRevision(
            PointDbmsBase point,
            WikiPageKey pageKey,
            string language,
            int revisionId)
        {
            IEnumerable<object[]> rows = ReadRows(
                point,
                "WikiRevision",
                pageKey.ToRevisionCondition(language, revisionId),
                "Content",
                "ContentHtml");

            foreach (object[] row in rows)
            {
                // Returns on the first row, so any further matching rows are ignored.
                return new WikiRevisionInfo(
                    WikiMarkupToHtmlUpgradeHelper.ToString(row[0]),
                    WikiMarkupToHtmlUpgradeHelper.ToString(row[1]));
            }

            return null;
        }

        private static IEnumerable<object[]> ReadRows(
            PointDbmsBase point,
            string tableName,
            YaqlCondition condition,
            params string[] columnNames)
        {
            // Column headers are looked up in the same order as the names, so the selected values
            // line up with row indexes.
            TableHeader table = point.Schema.GetTable(tableName);
            List<TableColumn> tableColumns = columnNames.Select(table.getColumnByName).ToList();
            YaqlTableQuery query = new YaqlTableQuery(Yaql.schemaTable(tableName))
            {
                Condition = condition ?? Yaql.trueCondition
            };

            // A null alias keeps each column under its own name.
            query.Columns.AddRange(columnNames.Select(columnName => new YaqlScalarAlilased(Yaql.column(columnName), null)));

            return point.selectTable(query, tableColumns);
        }
    }
}

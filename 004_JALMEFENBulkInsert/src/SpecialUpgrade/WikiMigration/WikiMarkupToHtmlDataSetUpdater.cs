/*
 * Runs the markup-to-HTML conversion over an in-memory DataSet and writes the results back into
 * its rows. FillContentHtml reads the page-language rows, supplies a revision reader that finds
 * WikiRevision rows by primary key, and enumerates WikiMarkupToHtmlConverter.Convert with system
 * articles included. Each yielded update sets ContentHtml on the matching revision rows and, when
 * flagged, IsHtml on the page row. Rows.Find needs primary keys on WikiRevision (company, page,
 * language, revision) and WikiPage (company, page), in that column order; without them it throws
 * MissingPrimaryKeyException. Warnings go to the optional callback and are dropped when none is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration;

public static class WikiMarkupToHtmlDataSetUpdater
{
    public static void FillContentHtml(
        DataSet dataSet,
        WikiMarkupToHtmlDataSetConversionContext conversionContext,
        Action<Exception>? warning = null)
    {
        DataTable? pageTable = dataSet.Tables["WikiPage"];
        DataTable? pageLanguageTable = dataSet.Tables["WikiPageLanguage"];
        DataTable? revisionTable = dataSet.Tables["WikiRevision"];
        // If any of the three tables is absent, the DataSet is left untouched.
        if (pageTable == null || pageLanguageTable == null || revisionTable == null)
        {
            return;
        }

        // Pages are resolved from these lookups, not from pageTable, so the context must already
        // have received them through Add; otherwise every page is warned about and skipped.
        WikiMarkupToHtmlLookups lookups = conversionContext.CreateLookups();
        var context = new ExecutionContext(new WarningObserver(warning));
        List<WikiPageLanguageInfo> pageLanguages = ReadDataSetPageLanguages(pageLanguageTable);
        Func<WikiPageLanguageInfo, int, WikiRevisionInfo?> revisionReader =
            (pageLanguage, revisionId) => ReadDataSetRevision(revisionTable, pageLanguage.PageKey, pageLanguage.Language, revisionId);

        foreach (WikiPageContentHtmlUpdate update in WikiMarkupToHtmlConverter.Convert(
                     context,
                     lookups,
                     pageLanguages,
                     conversionContext.ExtensionImages,
                     revisionReader,
                     convertSystemArticles: true))
        {
            foreach (WikiRevisionContentHtmlUpdate revision in update.Revisions)
            {
                // A revision row that cannot be found when writing is skipped without a warning.
                DataRow? revisionRow = FindDataSetRevision(revisionTable, revision.PageKey, revision.Language, revision.RevisionId);
                if (revisionRow != null)
                {
                    revisionRow["ContentHtml"] = revision.ContentHtml;
                }
            }

            if (update.MarkPageAsHtml)
            {
                // IsHtml is set only after the page's revisions are written, because the converter
                // yields a page only when all its languages succeed.
                MarkDataSetPageAsHtml(pageTable, update.PageKey);
            }
        }
    }

    private static List<WikiPageLanguageInfo> ReadDataSetPageLanguages(DataTable pageLanguageTable)
    {
        var items = new List<WikiPageLanguageInfo>();
        foreach (DataRow row in pageLanguageTable.Rows)
        {
            items.Add(new WikiPageLanguageInfo(
                new WikiPageKey(WikiMarkupToHtmlUpgradeHelper.ToInt(row["CompanyID"]), WikiMarkupToHtmlUpgradeHelper.ToGuid(row["PageID"])),
                WikiMarkupToHtmlUpgradeHelper.ToString(row["Language"]),
                WikiMarkupToHtmlUpgradeHelper.ToInt(row["LastRevisionID"]),
                WikiMarkupToHtmlUpgradeHelper.ToInt(row["LastPublishedID"])));
        }

        return items;
    }

    private static WikiRevisionInfo? ReadDataSetRevision(
        DataTable revisionTable,
        WikiPageKey pageKey,
        string language,
        int revisionId)
    {
        DataRow? row = FindDataSetRevision(revisionTable, pageKey, language, revisionId);
        // When the table has no ContentHtml column, the stored HTML reads as null, so HTML pages
        // copy Content.
        return row == null
            ? null
            : new WikiRevisionInfo(
                WikiMarkupToHtmlUpgradeHelper.ToString(row["Content"]),
                revisionTable.Columns.Contains("ContentHtml") ? WikiMarkupToHtmlUpgradeHelper.ToString(row["ContentHtml"]) : null);
    }

    /// <summary>
    /// The key values must follow the order of the table's primary-key columns.
    /// </summary>
    private static DataRow? FindDataSetRevision(DataTable revisionTable, WikiPageKey pageKey, string language, int revisionId)
        => revisionTable.Rows.Find(new object[]
        {
            pageKey.CompanyId,
            pageKey.PageId,
            language,
            revisionId
        });

    private static void MarkDataSetPageAsHtml(DataTable pageTable, WikiPageKey pageKey)
    {
        DataRow? row = pageTable.Rows.Find(new object[] { pageKey.CompanyId, pageKey.PageId });
        if (row != null)
        {
            row["IsHtml"] = true;
        }
    }

    /// <summary>
    /// Adapts the optional callback to the observer the converter reports through; a null callback
    /// turns warnings into no-ops.
    /// </summary>
    private sealed class WarningObserver : SimpleExecutionObserver
    {
        private readonly Action<Exception>? _warning;

        public WarningObserver(Action<Exception>? warning) => _warning = warning;

        public override void Warning(Exception ex) => _warning?.Invoke(ex);
    }
}

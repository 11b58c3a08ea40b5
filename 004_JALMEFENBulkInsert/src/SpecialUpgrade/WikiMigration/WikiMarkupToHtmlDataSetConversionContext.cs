/*
 * Accumulates lookup data from one or more DataSets into a single WikiMarkupToHtmlLookupBuilder:
 * pages, wiki descriptors, upload files and per-company extension icons, each read from a table
 * found by name. Add may be called repeatedly; every call appends rows from whichever of the four
 * tables are present and ignores the absent ones. CreateLookups then produces the lookups used by
 * the converter and the link resolver, while ExtensionImages exposes the builder's per-company
 * icon map directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration;

public sealed class WikiMarkupToHtmlDataSetConversionContext
{
    /// <summary>
    /// One builder shared by every Add call, so the rows from all the DataSets merge into the same
    /// lookups.
    /// </summary>
    private readonly WikiMarkupToHtmlLookupBuilder _lookups = new();

    internal Dictionary<int, Dictionary<string, string>> ExtensionImages => _lookups.ExtensionImages;

    /// <summary>
    /// Every cell is converted through WikiMarkupToHtmlUpgradeHelper rather than cast directly.
    /// </summary>
    public void Add(DataSet dataSet)
    {
        AddPages(dataSet.Tables["WikiPage"]);
        AddWikis(dataSet.Tables["WikiDescriptor"]);
        AddFiles(dataSet.Tables["UploadFile"]);
        AddExtensionImages(dataSet.Tables["UploadAllowedFileTypes"]);
    }

    internal WikiMarkupToHtmlLookups CreateLookups() => _lookups.CreateLookups();

    private void AddPages(DataTable? pageTable)
    {
        if (pageTable == null)
        {
            return;
        }

        foreach (DataRow row in pageTable.Rows)
        {
            // Pages are keyed by CompanyID plus PageID, the same WikiPageKey the converter and
            // resolver look up.
            var key = new WikiPageKey(WikiMarkupToHtmlUpgradeHelper.ToInt(row["CompanyID"]), WikiMarkupToHtmlUpgradeHelper.ToGuid(row["PageID"]));
            var wikiId = WikiMarkupToHtmlUpgradeHelper.ToNullableGuid(row["WikiID"]);
            string name = WikiMarkupToHtmlUpgradeHelper.ToString(row["Name"]);
            var info = new WikiPageInfo(
                key,
                wikiId,
                name,
                WikiMarkupToHtmlUpgradeHelper.ToInt(row["StatusID"]),
                WikiMarkupToHtmlUpgradeHelper.ToNullableInt(row["ArticleType"]),
                WikiMarkupToHtmlUpgradeHelper.ToBool(row["IsHtml"]));
            _lookups.AddPage(info);
        }
    }

    private void AddWikis(DataTable? descriptorTable)
    {
        if (descriptorTable == null)
        {
            return;
        }

        foreach (DataRow row in descriptorTable.Rows)
        {
            // Descriptor rows register only a page key; the link resolver later uses that key's
            // PageId as the wiki id.
            var key = new WikiPageKey(WikiMarkupToHtmlUpgradeHelper.ToInt(row["CompanyID"]), WikiMarkupToHtmlUpgradeHelper.ToGuid(row["PageID"]));
            _lookups.AddWikiDescriptor(key);
        }
    }

    private void AddFiles(DataTable? fileTable)
    {
        if (fileTable == null)
        {
            return;
        }

        foreach (DataRow row in fileTable.Rows)
        {
            int companyId = WikiMarkupToHtmlUpgradeHelper.ToInt(row["CompanyID"]);
            Guid fileId = WikiMarkupToHtmlUpgradeHelper.ToGuid(row["FileID"]);
            string name = WikiMarkupToHtmlUpgradeHelper.ToString(row["Name"]);
            _lookups.AddFile(companyId, new WikiUploadFileInfo(fileId, name));
        }
    }

    private void AddExtensionImages(DataTable? fileTypesTable)
    {
        if (fileTypesTable == null)
        {
            return;
        }

        foreach (DataRow row in fileTypesTable.Rows)
        {
            int companyId = WikiMarkupToHtmlUpgradeHelper.ToInt(row["CompanyID"]);
            // The extension is normalized before it is stored, so the icon map is keyed by the
            // normalized form.
            string extension = WikiMarkupToHtmlUpgradeHelper.NormalizeExtension(WikiMarkupToHtmlUpgradeHelper.ToString(row["FileExt"]));
            string iconUrl = WikiMarkupToHtmlUpgradeHelper.ToString(row["IconUrl"]);
            _lookups.AddExtensionImage(companyId, extension, iconUrl);
        }
    }
}

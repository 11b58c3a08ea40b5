/*
 * Collects wiki pages, wiki descriptor keys, uploaded files and file-type icons into dictionaries
 * that can be looked up by id or by a composite name string, and derives a map of wiki names from
 * the descriptors and pages. Callers must make all their Add calls first, because BuildWikiNames
 * and CreateLookups only see what has been added so far. Adding the same key again overwrites the
 * earlier entry. Every name-keyed dictionary compares keys case-insensitively, so "Home" and
 * "home" land on the same entry.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration
{
    internal sealed class WikiMarkupToHtmlLookupBuilder
    {
        /// <summary>
        /// Descriptor keys are checked against Pages only when BuildWikiNames runs, so a descriptor
        /// may be added before its page.
        /// </summary>
        private readonly List<WikiPageKey> _wikiDescriptorKeys = new List<WikiPageKey>();

        public Dictionary<WikiPageKey, WikiPageInfo> Pages { get; } = new Dictionary<WikiPageKey, WikiPageInfo>();

        /// <summary>
        /// Keys come from PageNameKey, in the form "company|wikiId|name".
        /// </summary>
        public Dictionary<string, WikiPageKey> PageNames { get; } = new Dictionary<string, WikiPageKey>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<WikiFileKey, WikiUploadFileInfo> FilesById { get; } = new Dictionary<WikiFileKey, WikiUploadFileInfo>();

        public Dictionary<string, WikiUploadFileInfo> FilesByName { get; } = new Dictionary<string, WikiUploadFileInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The outer key is the company id; the inner map goes from a normalized extension to an
        /// icon URL, ignoring case.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> ExtensionImages { get; } = new Dictionary<int, Dictionary<string, string>>();

        public void AddPage(WikiPageInfo page)
        {
            Pages[page.Key] = page;

            // A page with no wiki id or no name still goes into Pages but cannot be found by name.
            if (page.WikiId != null && !string.IsNullOrEmpty(page.Name))
            {
                PageNames[WikiMarkupToHtmlUpgradeHelper.PageNameKey(page.CompanyId, page.WikiId.Value, page.Name)] = page.Key;
            }
        }

        public void AddWikiDescriptor(WikiPageKey key)
        {
            _wikiDescriptorKeys.Add(key);
        }

        public void AddFile(int companyId, WikiUploadFileInfo file)
        {
            FilesById[new WikiFileKey(companyId, file.FileId)] = file;

            if (!string.IsNullOrEmpty(file.Name))
            {
                FilesByName[WikiMarkupToHtmlUpgradeHelper.NameKey(companyId, file.Name)] = file;
            }
        }

        public void AddExtensionImage(int companyId, string extension, string iconUrl)
        {
            // Rows without an extension or an icon URL are dropped without any error.
            if (string.IsNullOrEmpty(extension) || string.IsNullOrEmpty(iconUrl))
            {
                return;
            }

            if (!ExtensionImages.TryGetValue(companyId, out Dictionary<string, string> extensionImages))
            {
                // The inner map for a company is created the first time one of its extensions is
                // added.
                ExtensionImages[companyId] = extensionImages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            extensionImages[extension] = iconUrl;
        }

        /// <summary>
        /// Works in two passes and returns a new dictionary on each call. First, each descriptor
        /// whose page is known claims "company|name", and later descriptors overwrite earlier ones
        /// with the same name. Second, pages with no wiki id fill only the names that are still
        /// free.
        /// </summary>
        public Dictionary<string, WikiPageKey> BuildWikiNames()
        {
            Dictionary<string, WikiPageKey> wikiNames = new Dictionary<string, WikiPageKey>(StringComparer.OrdinalIgnoreCase);

            foreach (WikiPageKey key in _wikiDescriptorKeys)
            {
                if (Pages.TryGetValue(key, out WikiPageInfo page) && !string.IsNullOrEmpty(page.Name))
                {
                    wikiNames[WikiMarkupToHtmlUpgradeHelper.NameKey(key.CompanyId, page.Name)] = key;
                }
            }

            foreach (WikiPageInfo page in Pages.Values)
            {
                // A Guid.Empty wiki id counts the same as a missing one.
                if (page.WikiId != null && page.WikiId != Guid.Empty)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(page.Name))
                {
                    continue;
                }

                string key = WikiMarkupToHtmlUpgradeHelper.NameKey(page.CompanyId, page.Name);
                // Example: a descriptor page "Help" in company 1 takes "1|Help", so a wiki-less
                // page "help" in company 1 is skipped here.
                if (!wikiNames.ContainsKey(key))
                {
                    wikiNames[key] = page.Key;
                }
            }

            return wikiNames;
        }

        public WikiMarkupToHtmlLookups CreateLookups()
        {
            // The builder's own dictionaries are handed over as read-only references, so any Add
            // made after this call still shows through them.
            return new WikiMarkupToHtmlLookups(Pages, PageNames, BuildWikiNames(), FilesById, FilesByName);
        }
    }

    /// <summary>
    /// Read-only bundle of the page, name and file maps that the converter uses to resolve links.
    /// </summary>
    internal sealed class WikiMarkupToHtmlLookups
    {
        public WikiMarkupToHtmlLookups(
            IReadOnlyDictionary<WikiPageKey, WikiPageInfo> pages,
            IReadOnlyDictionary<string, WikiPageKey> pageNames,
            IReadOnlyDictionary<string, WikiPageKey> wikiNames,
            IReadOnlyDictionary<WikiFileKey, WikiUploadFileInfo> filesById,
            IReadOnlyDictionary<string, WikiUploadFileInfo> filesByName)
        {
            Pages = pages;
            PageNames = pageNames;
            WikiNames = wikiNames;
            FilesById = filesById;
            FilesByName = filesByName;
        }

        public IReadOnlyDictionary<WikiPageKey, WikiPageInfo> Pages { get; }

        public IReadOnlyDictionary<string, WikiPageKey> PageNames { get; }

        public IReadOnlyDictionary<string, WikiPageKey> WikiNames { get; }

        public IReadOnlyDictionary<WikiFileKey, WikiUploadFileInfo> FilesById { get; }

        public IReadOnlyDictionary<string, WikiUploadFileInfo> FilesByName { get; }
    }
}

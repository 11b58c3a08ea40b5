/*
 * Parser context that turns article, file and image references met during parsing into LinkInfo
 * values, resolved against the lookups for the company of the page being converted. Article links
 * match by GUID, or by name with an optional wiki-name prefix and a backslash; unresolved ones
 * become non-existing links to the article show URL. File and image references match by GUID or by
 * name. All URLs are built from the settings' base URLs through AppendQuery.
 */
using System;
using System.IO;
using System.Web;
using JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration.Models;
using JALMEFEN.Data.Wiki.Parser;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration;

internal sealed class WikiMarkupToHtmlLinkResolver : PXWikiParserContext
{
    private readonly WikiPageInfo _page;
    private readonly WikiMarkupToHtmlLookups _lookups;

    public WikiMarkupToHtmlLinkResolver(WikiPageInfo page, WikiMarkupToHtmlLookups lookups, ISettings settings)
        : base(settings)
    {
        _page = page;
        _lookups = lookups;
        IsSimpleRender = false;
        RenderSectionLink = false;
        HideBrokenLink = true;
        RedirectAvailable = true;
    }

    public override LinkInfo CreateArticleLink(string link)
    {
        WikiPageKey? pageKey = ResolvePageLink(link);
        // A link counts as existing only if it resolves to a key and that key is also present in
        // the page lookups.
        if (!pageKey.HasValue || !_lookups.Pages.TryGetValue(pageKey.Value, out WikiPageInfo target))
        {
            return CreateMissingArticleLink(link);
        }

        return new LinkInfo
        {
            PageID = target.PageId,
            DefaultCaption = target.Name,
            Url = AppendQuery(Settings.ArticleShowUrl, "pageId=" + target.PageId),
            IsExisting = true
        };
    }

    public override LinkInfo CreateFileLink(string link, PXLinkElement element) => CreateFileLink(link);

    /// <summary>
    /// Images resolve exactly like file links, using the element's Name.
    /// </summary>
    public override LinkInfo CreateImageLink(PXImageElement element, bool getBinaryData) => CreateFileLink(element.Name);

    private WikiPageKey? ResolvePageLink(string link)
    {
        if (string.IsNullOrEmpty(link))
        {
            return null;
        }

        string target = link;
        // The section part is dropped, so "Page#Intro" resolves as "Page".
        int section = target.IndexOf('#');
        if (section >= 0)
        {
            target = target.Substring(0, section);
        }

        // A GUID is taken as a page id within the current company, without any name check.
        if (Guid.TryParse(target, out Guid pageId))
        {
            return new WikiPageKey(_page.CompanyId, pageId);
        }

        Guid? wikiId = _page.WikiId;
        string pageName = target;
        int pathSeparator = target.IndexOf('\\');
        // Only the first backslash splits, and only when it is not at index 0. Example:
        // "Docs\Setup" gives wiki "Docs" and page "Setup", while "\Setup" is looked up whole as a
        // page name. An unknown wiki name returns null.
        if (pathSeparator > 0)
        {
            string wikiName = target.Substring(0, pathSeparator);
            pageName = target.Substring(pathSeparator + 1);
            if (!_lookups.WikiNames.TryGetValue(WikiMarkupToHtmlUpgradeHelper.NameKey(_page.CompanyId, wikiName), out WikiPageKey wikiKey))
            {
                return null;
            }

            wikiId = wikiKey.PageId;
        }

        // Without a wiki id, from neither the page nor a prefix, the name lookup is not attempted.
        return wikiId.HasValue && _lookups.PageNames.TryGetValue(
            WikiMarkupToHtmlUpgradeHelper.PageNameKey(_page.CompanyId, wikiId.Value, pageName),
            out WikiPageKey key)
            ? key
            : default(WikiPageKey?);
    }

    private LinkInfo CreateFileLink(string link)
    {
        if (!TryGetFile(link, out WikiUploadFileInfo file))
        {
            return new LinkInfo
            {
                DefaultCaption = link,
                Url = link,
                IsExisting = false
            };
        }

        // The extension keeps its leading dot and is appended to the fileID in the download URL,
        // giving for example "fileID=<guid>.png"; the edit URL gets no extension.
        string extension = Path.GetExtension(file.Name ?? string.Empty);
        return new LinkInfo
        {
            DefaultCaption = file.Name,
            Extension = extension,
            Url = AppendQuery(Settings.GetFileUrl, "fileID=" + file.FileId + extension),
            FileInfoPath = AppendQuery(Settings.FileEditUrl, "fileID=" + file.FileId),
            IsExisting = true
        };
    }

    private bool TryGetFile(string link, out WikiUploadFileInfo file)
    {
        if (string.IsNullOrEmpty(link))
        {
            file = default;
            return false;
        }

        // Both the GUID and the name lookups are scoped to the current page's company.
        string fileLink = WikiMarkupToHtmlUpgradeHelper.NormalizeFileLink(link);
        return Guid.TryParse(fileLink, out Guid fileId)
            ? _lookups.FilesById.TryGetValue(new WikiFileKey(_page.CompanyId, fileId), out file)
            : _lookups.FilesByName.TryGetValue(WikiMarkupToHtmlUpgradeHelper.NameKey(_page.CompanyId, fileLink), out file);
    }

    private LinkInfo CreateMissingArticleLink(string link)
    {
        return new LinkInfo
        {
            DefaultCaption = link,
            Url = AppendQuery(Settings.ArticleShowUrl, "wiki=none&art=" + HttpUtility.UrlEncode(link)),
            IsExisting = false
        };
    }

    /// <summary>
    /// An empty base gives "?query"; a base that already has '?' gets '&amp;'. Example: "Show.aspx"
    /// plus "pageId=X" gives "Show.aspx?pageId=X", and "Show.aspx?a=1" gives
    /// "Show.aspx?a=1&amp;pageId=X".
    /// </summary>
    private static string AppendQuery(string url, string query)
    {
        return string.IsNullOrEmpty(url)
            ? "?" + query
            : url + (url.IndexOf('?') >= 0 ? "&" : "?") + query;
    }
}

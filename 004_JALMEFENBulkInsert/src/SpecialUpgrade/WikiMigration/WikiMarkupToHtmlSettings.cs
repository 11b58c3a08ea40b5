/*
 * Builds the wiki parser settings with fixed viewer-relative URLs and an icon map for each file
 * extension. The caller passes the extension map of a single company.
 */
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration
{
    internal static class WikiMarkupToHtmlSettings
    {
        private const string WikiImagesUrl = "../../App_Themes/Default/Images/Wiki";
        private const string ArticleShowUrl = "?ScreenId=ShowWiki";
        private const string GetFileUrl = "../../Frames/GetFile.ashx";
        private const string FileEditUrl = "../../Pages/SM/SM202510.aspx";

        /// <summary>
        /// extensionImages must not be null, because it is enumerated directly.
        /// </summary>
        public static JALMEFEN.Data.Wiki.Parser.ISettings Create(Dictionary<string, string> extensionImages)
        {
            var settings = new JALMEFEN.Data.Wiki.Parser.PXSettings
            {
                ArticleShowUrl = ArticleShowUrl,
                GetFileUrl = GetFileUrl,
                FileEditUrl = FileEditUrl,
                DefaultStylesPath = string.Empty,
                GetCSSUrl = string.Empty,
                MagnifyImageUrl = string.Empty,
                PlayFlashIconUrl = "../../App_Themes/Default/Images/Wiki/PlayFlash.gif",
                RootUrl = "../..",
                ExternalRootUrl = "../..",
                SearchLink = string.Empty,
                SearchUnknownLink = string.Empty,
                DefaultExtensionImage = "../../App_Themes/Default/Images/Wiki/binary.gif",
                FilesDirectAccess = false,
                IsHtml = false,
                NamedLinks = false
            };

            foreach (KeyValuePair<string, string> extensionImage in extensionImages)
            {
                // Each icon URL is rewritten through ToViewerRelativeUrl, and the indexer lets a
                // repeated extension overwrite the earlier one.
                settings.ExtensionsImages[extensionImage.Key] = WikiMarkupToHtmlUrlNormalizer.ToViewerRelativeUrl(extensionImage.Value);
            }

            return settings;
        }
    }
}

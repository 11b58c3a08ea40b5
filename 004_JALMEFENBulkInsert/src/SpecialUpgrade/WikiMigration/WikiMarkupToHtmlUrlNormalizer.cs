using System;
using System.Text.RegularExpressions;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration;

/// <summary>
/// Normalizes URLs before their wiki markup is converted to HTML content.
/// </summary>
/// <remarks>
/// <para>
/// Converted wiki HTML is viewed in aspx pages located in
/// <c>VersionsRoot/Pages/xx.xxxxxx</c> by <c>Frames/WebDialog.aspx</c>, while
/// the source markup may contain browser-site-absolute links such as
/// <c>~/Pages/AR/AR303000.aspx</c> or links such as <c>Pages/AR/AR303000.aspx</c>.
/// Relative to the viewer page that path resolves to <c>Version/Pages/AR/AR303000.aspx</c>,
/// which is wrong. The normalizer rewrites known Valrirex application paths to
/// viewer-relative paths that start from the page's version root.
/// </para>
/// <para>
/// Absolute URLs with a scheme, document-relative links, fragments, queries and
/// paths without a known application segment are intentionally unchanged, so that
/// they continue to open the same resource from the converted page.
/// </para>
/// </remarks>
internal static class WikiMarkupToHtmlUrlNormalizer
{
	public const string ViewerRootUrl = "../..";

	/// <summary>
	/// Only paths whose first segment, or a later "/segment", matches one of these names are
	/// rewritten; the match ignores case.
	/// </summary>
	private static readonly string[] AppRootSegments =
	{
		"App_Themes",
		"Frames",
		"Pages",
		"Scripts"
	};

	/// <summary>
	/// Captures the attribute name with its equals sign, and the quote, so a rewrite keeps the
	/// original spacing and quote style. The URL is matched lazily up to the same quote character.
	/// </summary>
	private static readonly Regex HtmlUrlAttributeRegex = new(
		"(?<prefix>^|[\\s<])(?<name>(?:href|src|action)\\b\\s*=\\s*)(?<quote>[\"'])(?<url>.*?)(\\k<quote>)",
		RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

	/// <summary>
	/// The order of checks matters: "~/" paths must be rewritten before the absolute-URI test, and
	/// "../", "./", "#" and "?" must return first so they are never prefixed twice.
	/// </summary>
	public static string ToViewerRelativeUrl(string url)
	{
		if (string.IsNullOrEmpty(url))
			return url;

		// Backslashes become forward slashes, so even an otherwise unchanged URL comes back with
		// "/" separators.
		url = url.Replace('\\', '/');

		if (IsAlreadyDocumentRelative(url) || IsFragmentOrQuery(url))
			return url;

		if (url.StartsWith("~/", StringComparison.Ordinal))
			return ViewerRootUrl + "/" + url.Substring(2);

		if (Uri.TryCreate(url, UriKind.Absolute, out _))
			return url;

		if (url.StartsWith("/", StringComparison.Ordinal))
			return TryConvertAppRootedPath(url, url);

		return TryConvertKnownAppPath(url, url);
	}

	public static string NormalizeHtmlLinks(string html)
	{
		if (string.IsNullOrEmpty(html))
			return html;

		// A match whose URL does not change is returned as it was, so untouched attributes keep
		// their exact text.
		return HtmlUrlAttributeRegex.Replace(html, match =>
		{
			string originalUrl = match.Groups["url"].Value;
			string normalizedUrl = ToViewerRelativeUrl(originalUrl);
			if (string.Equals(originalUrl, normalizedUrl, StringComparison.Ordinal))
				return match.Value;

			return match.Groups["prefix"].Value
				+ match.Groups["name"].Value
				+ match.Groups["quote"].Value
				+ normalizedUrl
				+ match.Groups["quote"].Value;
		});
	}

	private static string TryConvertAppRootedPath(string pathAndSuffix, string fallback)
	{
		return TryConvertKnownAppPath(pathAndSuffix, fallback);
	}

	private static string TryConvertKnownAppPath(string path, string fallback)
	{
		string suffix = string.Empty;
		// The query or fragment is split off first so that it cannot affect segment matching, and
		// it is added back unchanged. Example: "Pages/X.aspx?a=1#b" gives
		// "../../Pages/X.aspx?a=1#b".
		int suffixStart = path.IndexOfAny(new[] { '?', '#' });
		if (suffixStart >= 0)
		{
			suffix = path.Substring(suffixStart);
			path = path.Substring(0, suffixStart);
		}

		if (!TryGetKnownAppPath(path, out string appPath))
			return fallback;

		return ViewerRootUrl + "/" + appPath + suffix;
	}

	private static bool TryGetKnownAppPath(string path, out string appPath)
	{
		string trimmedPath = path.TrimStart('/');

		foreach (string segment in AppRootSegments)
		{
			if (StartsWithSegment(trimmedPath, segment))
			{
				appPath = trimmedPath;
				return true;
			}

			string nestedPath = "/" + segment;
			// A known segment can also appear after a prefix. Example: "Site/Pages/AR/A.aspx"
			// yields "Pages/AR/A.aspx", and the prefix is dropped. The segments are tried in array
			// order, and the first hit wins.
			int nestedIndex = trimmedPath.IndexOf(nestedPath, StringComparison.OrdinalIgnoreCase);
			if (nestedIndex >= 0)
			{
				appPath = trimmedPath.Substring(nestedIndex + 1);
				return true;
			}
		}

		appPath = null;
		return false;
	}

	private static bool StartsWithSegment(string path, string segment)
	{
		return path.Equals(segment, StringComparison.OrdinalIgnoreCase)
			|| path.StartsWith(segment + "/", StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsAlreadyDocumentRelative(string url)
	{
		return url.StartsWith("../", StringComparison.Ordinal)
			|| url.StartsWith("./", StringComparison.Ordinal);
	}

	private static bool IsFragmentOrQuery(string url)
	{
		return url.StartsWith("#", StringComparison.Ordinal)
			|| url.StartsWith("?", StringComparison.Ordinal);
	}

}

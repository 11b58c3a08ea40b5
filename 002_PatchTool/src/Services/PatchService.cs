/*
 * HTTP helpers for fetching patch data and archives. Each call creates its own HttpClient with a
 * one-hour timeout, so no connection state is shared between calls. The Download overloads either
 * POST a JSON checksum list or GET a URL. Both then pass the response to handleDownloadResponse,
 * which saves a 200 body under the server-supplied file name and extracts it in place. Get<T>
 * deserializes a JSON response, optionally returning one response header, and relies on
 * CheckStatusCode to throw on failures other than 404. DownloadPatchArchive resolves a version,
 * streams the archive to options.Archive and returns 0 or 1 as an exit code instead of throwing.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Patch.Common;
using PatchTool.CommandLineOptions;
using PatchTool.Services.Interfaces;
using JALMEFEN.WebConfig;

namespace PatchTool.Services
{
    /// <summary>
    /// This service provides methods that work with the <see cref="HttpClient"/> class.
    /// </summary>
    /// <inheritdoc cref="IPatchService" />
    internal class PatchService : IPatchService
    {
        /// <summary>
        /// Two or three dot-separated number groups plus a fourth part, cut off before a hyphen or
        /// the end. For example, 24.105.0012.34-beta matches with the value 24.105.0012.34.
        /// </summary>
        private const string VersionRegExp = @"^[0-9]{1,2}\.[0-9]{2,3}\.[0-9]{2,4}(?:\.?[0-9]{2,4}|\.[0-9])(?=-|$)";
        private readonly ILogger<PatchService> _logger;

        public PatchService(
            ILogger<PatchService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The returned status is whatever the server sent; non-200 answers are logged by
        /// handleDownloadResponse, not thrown.
        /// </summary>
        public async Task<HttpStatusCode> Download(string url, string path, params string[] checksums)
        {
            _logger.LogDebug("The URL for the HTTP request: {u}", url);
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromHours(1)
            };

            // An empty params array is sent as the JSON body [], for example when the overload is
            // called with no checksums.
            var requestContent = new StringContent(JsonConvert.SerializeObject(checksums), Encoding.UTF8, "application/json");

            using (var response = await client.PostAsync(url, requestContent))
            {
                _logger.LogDebug("Code returned by the checksum request: {0}", response.StatusCode);
                // The body must be consumed here, before the using block disposes the response.
                await handleDownloadResponse(path, response).ConfigureAwait(continueOnCapturedContext: false);
                return response.StatusCode;
            }
        }
        
        public async Task<HttpStatusCode> Download(string url, string path)
        {
            _logger.LogDebug("The URL for the HTTP request: {u}", url);
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromHours(1)
            };

            using (var response = await client.GetAsync(url))
            {
                _logger.LogDebug("Code returned by the file request: {0}", response.StatusCode);
                await handleDownloadResponse(path, response).ConfigureAwait(continueOnCapturedContext: false);
                return response.StatusCode;
            }
        }

        private async Task handleDownloadResponse(string path, HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // FileNameStar, the encoded form of the Content-Disposition parameter, is
                // preferred over the plain FileName.
                var fileName = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName;
                if (string.IsNullOrEmpty(fileName))
                    throw new Exception("The download failed because the server did not provide the name of the downloaded patch file.");

                // Strips any directory part, so a name like ../x.zip becomes x.zip and the file is
                // written directly under path. The names . and .. are rejected because they refer
                // to directories.
                fileName = Path.GetFileName(fileName);
                if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                    throw new Exception("The download failed because the server provided an invalid name for the downloaded patch file.");
                
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                var patchArchiveFilePath = Path.Combine(path, fileName);
                
                using (var content = response.Content)
                using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false))
                using (var fileStream = new FileStream(patchArchiveFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    await stream.CopyToAsync(fileStream).ConfigureAwait(continueOnCapturedContext: false);

                // Extracts next to the zip itself. This ExtractToDirectory overload throws if an
                // entry's target file already exists in path.
                System.IO.Compression.ZipFile.ExtractToDirectory(patchArchiveFilePath, path);
            }
            else
            {
                // On a non-200 answer the body is only logged as a warning; the caller must
                // inspect the returned status code.
                var message = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                if (!string.IsNullOrEmpty(message))
                    _logger.LogWarning(message);
            }
        }

        /// <inheritdoc cref="IPatchService.Get{T}(string)" />
        public async Task<(T content, HttpStatusCode statusCode)> Get<T>(string targetUrl)
        {
            // Passing a null header name skips the header lookup, and the third tuple element is
            // dropped.
            var (content, statusCode, _) = await Get<T>(targetUrl, null).ConfigureAwait(continueOnCapturedContext: false);

            return (content, statusCode);
        }
        
        /// <inheritdoc cref="IPatchService.Get{T}(string,string)" />
        public async Task<(T content, HttpStatusCode statusCode, string headerValue)> Get<T>(string targetUrl, string headerName)
        {
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromHours(1)
            };

            _logger.LogDebug("Sending the HTTP request to URL: {0}", targetUrl);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var response = await client.GetAsync(targetUrl).ConfigureAwait(continueOnCapturedContext: false);
            // The bool result is ignored: a 404 falls through to deserialization and is reported
            // through the returned status code, while other failures throw inside CheckStatusCode.
            await CheckStatusCode(targetUrl, response).ConfigureAwait(continueOnCapturedContext: false);

            string headerValue = null;
            // Only response headers are searched, not content headers, so a header such as
            // Content-Type is never found here.
            if (headerName != null &&
                response.Headers.TryGetValues(headerName, out var values))
                headerValue = values.FirstOrDefault();

            return (await response.Content.ReadAsAsync<T>().ConfigureAwait(continueOnCapturedContext: false), response.StatusCode, headerValue);
        }

        /// <inheritdoc cref="IPatchService.CheckStatusCode" />
        public async Task<bool> CheckStatusCode(string targetUrl, HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.LogDebug("The HTTP request result: Not found");
                    return false;
                }

                var description = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                // The message includes the response body so that the server's reason shows up in
                // the exception.
                throw new Exception($"Failed to get the HTTP response from {targetUrl}.\nStatus Code: {response.StatusCode}\nReason: {description}");
            }

            return true;
        }

        /// <inheritdoc cref="IPatchService.DownloadPatchArchive" />
        public async Task<int> DownloadPatchArchive(ValrirexPatchDownloadOptions options, string baseUrl)
        {
            _logger.LogInformation("Download of the patch's archive started");
            
            // Arguments provided 
            if (string.IsNullOrEmpty(options.SitePath) && string.IsNullOrEmpty(options.BuildVersion))
            {
                _logger.LogError("Provide either the\u00A0-p (path) or -b (build) argument.");
                return 1;
            }

            // Version provided
            string version = options.BuildVersion;

            // Version not provided, SitePath provided
            if (string.IsNullOrEmpty(version))
            {
                // A version read from the site's web.config is used as is, without the regular
                // expression check applied to a -b value.
                var webConfig = new WebConfig(Path.Combine(options.SitePath, "web.config"));
                version = webConfig.Version;
            }
            // Version provided
            else
            {
                // Full match check, then trimming to the matched part. For example,
                // 24.105.0012.34-beta is reduced to 24.105.0012.34.
                var regExp = new Regex(VersionRegExp);
                if (!regExp.IsMatch(version))
                {
                    _logger.LogError("Invalid version format: {version}. The expected format: XX.XXX.XXXX", version);
                    return 1;
                }
                //Taking only the needed part of version name
                version = regExp.Match(version).Value;
            }

            _logger.LogInformation("Version determined: {version}", version);

            try
            {
                // The query string is added only when a patch version was given, and its value is
                // inserted without URL encoding.
                string exactPatchVersion = string.IsNullOrEmpty(options.PatchVersion) ? "" : $"?exactPatchVersion={options.PatchVersion}";
                // For example, version 24.105.0012.34 with patch version 7 yields
                // {baseUrl}/api/patch/24.105.0012.34/downloadPathArchive?exactPatchVersion=7.
                var targetUrl = $"{baseUrl}/api/patch/{version}/downloadPathArchive{exactPatchVersion}";

                using var client = new HttpClient {
                    Timeout = TimeSpan.FromHours(1)
                };

                // ResponseHeadersRead lets the archive be streamed to disk instead of being
                // buffered in memory first.
                using var response = await client.GetAsync(targetUrl, HttpCompletionOption.ResponseHeadersRead);
                
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    // An existing file at options.Archive is overwritten.
                    using var fileStream = new FileStream(options.Archive, FileMode.Create, FileAccess.Write, FileShare.None);
                    
                    await stream.CopyToAsync(fileStream);
                    _logger.LogInformation("Download completed successfully. File saved to {path}", options.Archive);
                }
                else if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.Conflict)
                {
                    _logger.LogWarning("No patches are available for download for the {Version} version", version);
                    return 0;
                }
                else
                {
                    _logger.LogError("The server returned an unknown error");
                    // Thrown inside the try, so it ends up in the catch below and produces return
                    // code 1.
                    throw new Exception("The server returned an unknown error");
                }
            }
            catch (Exception e)
            {
                // Every failure, including network, timeout and file errors, is logged and turned
                // into return code 1.
                _logger.LogError(e, e.Message);
                return 1;
            }
            
            return 0;
        }
    }
}

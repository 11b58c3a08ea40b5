using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PatchTool.CommandLineOptions;

namespace PatchTool.Services.Interfaces
{
    /// <summary>
    /// Talks to the patch server over HTTP.
    /// </summary>
    internal interface IPatchService
    {
        /// <summary>
        /// Posts the checksums of the site's copies; the archive the server answers with is saved
        /// into the folder <paramref name="path"/> and extracted there.
        /// </summary>
        Task<HttpStatusCode> Download(string url, string path, params string[] checksums);

        /// <summary>
        /// The archive the server answers with is saved into the folder <paramref name="path"/>
        /// and extracted there.
        /// </summary>
        Task<HttpStatusCode> Download(string url, string path);

        Task<(T content, HttpStatusCode statusCode)> Get<T>(string targetUrl);

        /// <summary>
        /// Also returns the value of the response header <paramref name="headerName"/>.
        /// </summary>
        Task<(T content, HttpStatusCode statusCode, string headerValue)> Get<T>(string targetUrl, string headerName);

        /// <summary>
        /// Throws on an unsuccessful status other than 404.
        /// </summary>
        Task<bool> CheckStatusCode(string targetUrl, HttpResponseMessage response);

        /// <summary>
        /// Downloads a patch archive to the options' output path; returns the exit code.
        /// </summary>
        Task<int> DownloadPatchArchive(ValrirexPatchDownloadOptions options, string baseUrl);
    }
}

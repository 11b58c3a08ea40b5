using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Backend.Tests.Support;
using Xunit;

namespace Backend.Tests.Verbs
{
    [Collection("PatchTool")]
    public class InformationVerbTests
    {
        private readonly PatchToolFixture _tool;

        public InformationVerbTests(PatchToolFixture tool) => _tool = tool;

        [Fact]
        public void ChecksumLogsTheFilesChecksum()
        {
            var file = Path.Combine(_tool.Root, "checksum.txt");
            File.WriteAllText(file, "some content");

            var (exitCode, output) = _tool.PatchTool("checksum", "-p", file);

            Assert.Equal(0, exitCode);
            // Convert.ToHexString gives uppercase hex, so the tool must print the SHA-512 in
            // uppercase to match.
            Assert.Contains(Convert.ToHexString(SHA512.HashData(File.ReadAllBytes(file))), output);
        }

        [Fact]
        public void CheckTellsWhetherTheServerHasANewerPatch()
        {
            var site = _tool.MakeSite("check-site", version: "26.201.0001");
            // Exit code 0 means no newer patch on the server.
            Assert.Equal(0, _tool.PatchTool("check", "-p", site).ExitCode);

            _tool.MakePatch("26.201.0001-1", ("Bin/Extra.dll", "v1"));
            // 1 once the server holds a patch for the site's build.
            Assert.Equal(1, _tool.PatchTool("check", "-p", site).ExitCode);

            File.Delete(Path.Combine(site, "Bin", "PX.Data.dll"));
            // 3 once Bin/PX.Data.dll is gone.
            Assert.Equal(3, _tool.PatchTool("check", "-p", site).ExitCode);
        }

        [Fact]
        public void DownloadSavesTheArchiveByBuildOrBySite()
        {
            _tool.MakePatch("26.202.0001-1", ("Bin/Extra.dll", "v1"));
            var byBuild = Path.Combine(_tool.Root, "by-build.zip");
            Assert.Equal(0, _tool.PatchTool("download", "-a", byBuild, "-b", "26.202.0001").ExitCode);
            Assert.Contains("\"26.202.0001-1\"", PatchJson(byBuild));

            var site = _tool.MakeSite("download-site", version: "26.202.0001");
            var bySite = Path.Combine(_tool.Root, "by-site.zip");
            Assert.Equal(0, _tool.PatchTool("download", "-a", bySite, "-p", site).ExitCode);
            Assert.Contains("\"26.202.0001-1\"", PatchJson(bySite));

            // A four-part build number is accepted.
            Assert.DoesNotContain("Invalid version format", _tool.PatchTool("download", "-a", Path.Combine(_tool.Root, "build5.zip"), "-b", "26.202.0001.5").Output);

            // A two-part build such as "26.2" is refused with exit code 1.
            var (exitCode, output) = _tool.PatchTool("download", "-a", Path.Combine(_tool.Root, "bad.zip"), "-b", "26.2");
            Assert.Equal(1, exitCode);
            Assert.Contains("Invalid version format", output);
        }

        private static string PatchJson(string zip)
        {
            using var archive = ZipFile.OpenRead(zip);
            // GetEntry returns null if the archive has no patch.json.
            using var reader = new StreamReader(archive.GetEntry("patch.json").Open());
            return reader.ReadToEnd();
        }
    }
}

using System.IO;
using System.IO.Compression;
using System.Linq;
using Backend.Tests.Support;
using MySqlConnector;
using Xunit;

namespace Backend.Tests.Verbs
{
    [Collection("PatchTool")]
    public class SiteVerbTests
    {
        private readonly PatchToolFixture _tool;

        public SiteVerbTests(PatchToolFixture tool) => _tool = tool;

        /// <summary>
        /// A site of the given build on a fresh MariaDB database with the site tables, holding
        /// Bin/Extra.dll and Pages/AP101000.aspx.
        /// </summary>
        private (string Site, string Connection) MakeSite(string name, string version)
        {
            var connection = TestDatabases.CreateMySql(siteTables: true);
            var site = _tool.MakeSite(name, "mysql", connection, version);
            Directory.CreateDirectory(Path.Combine(site, "Pages"));
            File.WriteAllText(Path.Combine(site, "Bin", "Extra.dll"), "old dll");
            File.WriteAllText(Path.Combine(site, "Pages", "AP101000.aspx"), "old page");
            return (site, connection);
        }

        private static string Read(string site, string relativePath) => File.ReadAllText(Path.Combine(site, relativePath));

        /// <summary>
        /// One "Name:From&gt;To" string per history component, ordered by update, e.g. "Apply
        /// patch:26.210.0001&gt;26.210.00011".
        /// </summary>
        private static string[] History(string connection)
        {
            using var db = new MySqlConnection(connection);
            db.Open();
            using var cmd = new MySqlCommand("SELECT CONCAT(c.ComponentName, ':', c.FromVersion, '>', c.ToVersion) FROM UPHistoryComponents c JOIN UPHistory h ON h.UpdateID = c.UpdateID ORDER BY h.UpdateID", db);
            using var reader = cmd.ExecuteReader();
            var rows = new System.Collections.Generic.List<string>();
            while (reader.Read())
            {
                rows.Add(reader.GetString(0));
            }
            return rows.ToArray();
        }

        [Fact]
        public void PatchAppliesTheServersNextPatchOnce()
        {
            var (site, connection) = MakeSite("patch-site", "26.210.0001");
            // The cs/ prefix is dropped on install: cs/App_Data/... lands in App_Data/... at the
            // site root. Scripts/app.js is new to the site.
            _tool.MakePatch("26.210.0001-1", ("Bin/Extra.dll", "new dll"), ("Pages/AP101000.aspx", "new page"), ("Scripts/app.js", "new script"),
                ("cs/App_Data/CodeRepository/Objects/Item.cs", "class Item { }"));

            Assert.Equal(0, _tool.PatchTool("patch", "-p", site).ExitCode);

            Assert.Equal("new dll", Read(site, "Bin/Extra.dll"));
            Assert.Equal("new page", Read(site, "Pages/AP101000.aspx"));
            Assert.Equal("new script", Read(site, "Scripts/app.js"));
            Assert.Equal("class Item { }", Read(site, "App_Data/CodeRepository/Objects/Item.cs"));
            Assert.Contains("26.210.0001-1", Read(site, "Bin/patch.json"));
            // Before the first patch, the untouched build is saved beside the site folder as
            // <build>_origin.zip.
            Assert.True(File.Exists(site + ".backup/26.210.0001_origin.zip"));
            // The target version is recorded without its dash: 26.210.0001-1 becomes 26.210.00011.
            Assert.Equal(new[] { "Apply patch:26.210.0001>26.210.00011" }, History(connection));

            // The same patch again: nothing to do.
            var (exitCode, output) = _tool.PatchTool("patch", "-p", site);
            Assert.Equal(0, exitCode);
            Assert.Contains("has already been applied", output);
            // The second run adds no history row.
            Assert.Single(History(connection));
        }

        [Fact]
        public void PatchFromAnArchiveChecksTheSignatureAndTheBuild()
        {
            var (site, _) = MakeSite("archive-site", "26.211.0001");
            _tool.MakePatch("26.211.0001-1", ("Bin/Extra.dll", "new dll"));
            _tool.MakePatch("26.212.0001-1", ("Bin/Extra.dll", "other build"));
            var archive = Path.Combine(_tool.Root, "archive.zip");
            Assert.Equal(0, _tool.PatchTool("download", "-a", archive, "-b", "26.211.0001").ExitCode);
            var otherBuild = Path.Combine(_tool.Root, "other-build.zip");
            Assert.Equal(0, _tool.PatchTool("download", "-a", otherBuild, "-b", "26.212.0001").ExitCode);

            // The inner archive gets one more entry, so its signature no longer fits.
            var tampered = Path.Combine(_tool.Root, "tampered.zip");
            File.Copy(archive, tampered);
            // The outer archive is edited in place: the inner zip is copied to memory, an entry is
            // added, and the result is written back as files.zip.
            using (var outer = ZipFile.Open(tampered, ZipArchiveMode.Update))
            {
                var entry = outer.GetEntry("files.zip");
                var inner = new MemoryStream();
                using (var stream = entry.Open())
                {
                    stream.CopyTo(inner);
                }
                // leaveOpen is true, so the memory stream is still usable after disposing writes
                // the inner zip's central directory into it.
                using (var innerZip = new ZipArchive(inner, ZipArchiveMode.Update, true))
                {
                    using var writer = new StreamWriter(innerZip.CreateEntry("Bin/Injected.dll").Open());
                    writer.Write("injected");
                }
                // The old entry is deleted first, since ZipArchive would otherwise keep two
                // entries named files.zip.
                entry.Delete();
                using var replaced = outer.CreateEntry("files.zip").Open();
                // Rewinds after the inner zip was written, or nothing would be copied.
                inner.Position = 0;
                inner.CopyTo(replaced);
            }

            Assert.Equal(1, _tool.PatchTool("patch", "-p", site, "-a", tampered).ExitCode);
            Assert.Equal("old dll", Read(site, "Bin/Extra.dll"));
            // An archive of another build is refused and the site stays as it was.
            Assert.Equal(1, _tool.PatchTool("patch", "-p", site, "-a", otherBuild).ExitCode);
            Assert.Equal("old dll", Read(site, "Bin/Extra.dll"));

            // The flag lets the changed archive through.
            Assert.Equal(0, _tool.PatchTool("patch", "-p", site, "-a", tampered, "--skip-signature-verification").ExitCode);
            Assert.Equal("new dll", Read(site, "Bin/Extra.dll"));
        }

        [Fact]
        public void AFailureWhilePatchingRestoresTheSite()
        {
            var (site, connection) = MakeSite("failing-site", "26.213.0001");
            // No FileExtensions entry covers ".weird", so patching that file fails after the dll.
            _tool.MakePatch("26.213.0001-1", ("Bin/Extra.dll", "new dll"), ("Scripts/app.js", "new script"), ("Bin/data.weird", "x"));

            Assert.Equal(1, _tool.PatchTool("patch", "-p", site).ExitCode);

            // The dll patched before the failure is reverted, the new script is removed, and
            // neither patch.json nor a history row is left.
            Assert.Equal("old dll", Read(site, "Bin/Extra.dll"));
            Assert.False(File.Exists(Path.Combine(site, "Scripts", "app.js")));
            Assert.False(File.Exists(Path.Combine(site, "Bin", "patch.json")));
            Assert.Empty(History(connection));
        }

        [Fact]
        public void RollbackRestoresTheNewestBackupOfTheSitesBuild()
        {
            var (site, connection) = MakeSite("rollback-site", "26.214.0001");
            // Each patch backs up the site first, so before -2 the site at -1 is saved as
            // 26.214.0001-1.zip.
            _tool.MakePatch("26.214.0001-1", ("Bin/Extra.dll", "dll 1"), ("Scripts/app.js", "script 1"));
            Assert.Equal(0, _tool.PatchTool("patch", "-p", site).ExitCode);
            _tool.MakePatch("26.214.0001-2", ("Bin/Extra.dll", "dll 2"), ("Scripts/app.js", "script 2"), ("Scripts/more.js", "more 2"));
            Assert.Equal(0, _tool.PatchTool("patch", "-p", site).ExitCode);
            // A backup of another build, with a higher number, is not taken.
            File.Copy(site + ".backup/26.214.0001-1.zip", site + ".backup/26.299.0001-9.zip");

            Assert.Equal(0, _tool.PatchTool("rollback", "-p", site).ExitCode);

            // The site is back at -1, and more.js, added only by -2, is gone.
            Assert.Equal("dll 1", Read(site, "Bin/Extra.dll"));
            Assert.Equal("script 1", Read(site, "Scripts/app.js"));
            Assert.False(File.Exists(Path.Combine(site, "Scripts", "more.js")));
            Assert.Contains("26.214.0001-1", Read(site, "Bin/patch.json"));
            // Versions are again recorded without dashes.
            Assert.Equal("Uninstall patch:26.214.00012>26.214.00011", History(connection).Last());
        }

        [Fact]
        public void PatchInstallerAndRollbackInstallerWorkOnTheWizardsFiles()
        {
            // The wizard: its site files under Files, its own files under Data, and the Node.js
            // archive it carries.
            var wizard = Path.Combine(_tool.Root, "wizard");
            // The relative name puts the site files at wizard/Files under the fixture root.
            _tool.MakeSite(Path.Combine("wizard", "Files"), version: "26.215.0001");
            File.WriteAllText(Path.Combine(wizard, "Files", "Bin", "Extra.dll"), "old dll");
            Directory.CreateDirectory(Path.Combine(wizard, "Data", "Scripts"));
            File.WriteAllText(Path.Combine(wizard, "Data", "Scripts", "setup.sql"), "old sql");
            Directory.CreateDirectory(Path.Combine(wizard, "Data", "Components"));
            // The archive is named after the Node.js version and carries the stub npm.cmd under a
            // folder of the same name.
            using (var node = ZipFile.Open(Path.Combine(wizard, "Data", "Components", "node-v20.0.0-win-x64.zip"), ZipArchiveMode.Create))
            {
                node.CreateEntryFromFile(Path.Combine(TestDatabases.RepositoryRoot, "stubs", "bin", "npm.cmd"), "node-v20.0.0-win-x64/npm.cmd");
            }
            // Bin/ entries land under the wizard's Files, and Data/ entries under its Data.
            _tool.MakePatch("26.215.0001-1", ("Bin/Extra.dll", "new dll"), ("Data/Scripts/setup.sql", "new sql"));
            var backup = Path.Combine(_tool.Root, "wizard-backup.zip");

            Assert.Equal(0, _tool.PatchTool("patchInstaller", "-p", wizard, "-z", backup, "-f").ExitCode);
            Assert.Equal("new dll", Read(wizard, "Files/Bin/Extra.dll"));
            Assert.Equal("new sql", Read(wizard, "Data/Scripts/setup.sql"));

            Assert.Equal(0, _tool.PatchTool("rollbackInstaller", "-p", wizard, "-z", backup).ExitCode);
            Assert.Equal("old dll", Read(wizard, "Files/Bin/Extra.dll"));
            Assert.Equal("old sql", Read(wizard, "Data/Scripts/setup.sql"));
            // The wizard had no patch.json before, so rollback leaves none.
            Assert.False(File.Exists(Path.Combine(wizard, "Files", "Bin", "patch.json")));
        }
    }
}

using System.IO;
using System.IO.Compression;
using System.Linq;
using Backend.Tests.Support;
using MySqlConnector;
using Xunit;

namespace Backend.Tests.Verbs
{
    [Collection("PatchTool")]
    public class FrontendVerbTests
    {
        private readonly PatchToolFixture _tool;

        public FrontendVerbTests(PatchToolFixture tool) => _tool = tool;

        private static string Read(string site, string relativePath) => File.ReadAllText(Path.Combine(site, relativePath));

        private static void Write(string site, string relativePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(site, relativePath)));
            File.WriteAllText(Path.Combine(site, relativePath), content);
        }

        /// <summary>
        /// A site with the modern UI sources, a tenant's customized screen (level 7 in CustProject),
        /// a published customized page under CstPublished, the customization engine and debug
        /// symbols. The patch brings a UI file, an npm project file, the page and the symbols.
        /// </summary>
        [Fact]
        public void PatchAndRollbackRebuildTheUiRepublishPagesAndSwapSymbols()
        {
            var connection = TestDatabases.CreateMySql(siteTables: true);
            var site = _tool.MakeSite("ui-site", "mysql", connection, "26.220.0001", "--pdb", "--frontend", "--engine",
                "--node", Path.Combine(PatchToolFixture.Stubs, "bin"), "--npm-cache", Path.Combine(_tool.Root, "npm-cache"), "--npm-registry", "http://127.0.0.1:9");
            var oldSymbols = Read(site, "Bin/PX.Data.pdb");
            Write(site, "FrontendSources/screen/src/screens/AP/AP101000/AP101000.ts", "old screen");
            // This tenant file ties to the CustObject row inserted below; its level 7 comes from
            // CustProject and shows up in the bundle checked after rollback.
            Write(site, "FrontendSources/screen/src/customizationScreens/Company/screens/AP/AP101000/AP101000_Sales.ts", "tenant screen");
            Write(site, "Pages/AP/AP101000.aspx", "old page");
            Write(site, "Pages/CstPublished/AP/AP101000.aspx", "old customized page");
            // The published info and doc zip make the patch call the engine's UpdatePages with
            // that zip path.
            Write(site, "App_Data/CustomizationPublishedInfo.xml", "<CustomizationPublishedInfo project=\"Sales\" />");
            using (var doc = ZipFile.Open(Path.Combine(site, "App_Data", "CustomizationPublishedDoc.zip"), ZipArchiveMode.Create))
            {
                doc.CreateEntry("project.xml");
            }
            using (var db = new MySqlConnection(connection))
            {
                db.Open();
                // A verbatim string, so MySQL receives each doubled backslash and reads it as one:
                // screens\AP\AP101000\AP101000_Sales.ts.
                new MySqlCommand(@"INSERT INTO CustProject VALUES (2, 1, 'Sales', 7);
                    INSERT INTO CustObject VALUES (2, 1, 'PerTenantFile#screens\\AP\\AP101000\\AP101000_Sales.ts', 'PerTenantFile', 0)", db).ExecuteNonQuery();
            }
            // Kept to check that rollback restores the npm project exactly.
            var oldNpmProject = Read(site, "App_Data/HtmlMerger/package.json");
            // The page is carried as Pages/AP101000.aspx; the checks below expect it under
            // Pages/AP and under CstPublished. The package.json version goes from 1.0.0 to 1.0.1,
            // so the change can be seen.
            _tool.MakePatch("26.220.0001-1", ("FrontendSources/screen/src/screens/AP/AP101000/AP101000.ts", "new screen"),
                ("App_Data/HtmlMerger/package.json", oldNpmProject.Replace("1.0.0", "1.0.1")), ("Pages/AP101000.aspx", "new page"),
                ("symbols/PX.Data.pdb", "new symbols"));

            Assert.Equal(0, _tool.PatchTool("patch", "-p", site).ExitCode);

            Assert.Equal("new screen", Read(site, "FrontendSources/screen/src/screens/AP/AP101000/AP101000.ts"));
            Assert.Equal("new page", Read(site, "Pages/AP/AP101000.aspx"));
            Assert.Equal("new page", Read(site, "Pages/CstPublished/AP/AP101000.aspx"));
            Assert.Equal("new symbols", Read(site, "Bin/PX.Data.pdb"));
            Assert.Contains("1.0.1", Read(site, "App_Data/HtmlMerger/package.json"));
            // The stub engine logs one line per call: UpdatePages first, then
            // RepublishUICustomization for tenant Company.
            var calls = File.ReadAllLines(Path.Combine(site, "Bin", "PX.CommandLine.calls.log"));
            Assert.Equal($"/method UpdatePages /differentsources /path {site}/App_Data/CustomizationPublishedDoc.zip /aspxfiles Pages/AP101000.aspx", calls[0]);
            Assert.StartsWith("/method RepublishUICustomization /tenants Company /logfile ", calls[1]);
            // With the engine present, the UI is not built with npm, so no screen bundles are
            // written.
            Assert.False(Directory.Exists(Path.Combine(site, "Scripts", "Screens")));

            // Without the engine's library the UI is built with npm; the site is given through a
            // link, which the working folder of npm resolves (kernel32 stand-in).
            File.Delete(Path.Combine(site, "Bin", "PX.Web.Customization.dll"));
            var link = Path.Combine(_tool.Root, "ui-site-link");
            Directory.CreateSymbolicLink(link, site);
            Assert.Equal(0, _tool.PatchTool("rollback", "-p", link).ExitCode);

            Assert.Equal("old screen", Read(site, "FrontendSources/screen/src/screens/AP/AP101000/AP101000.ts"));
            Assert.Equal("old page", Read(site, "Pages/AP/AP101000.aspx"));
            Assert.Equal("old customized page", Read(site, "Pages/CstPublished/AP/AP101000.aspx"));
            Assert.Equal(oldSymbols, Read(site, "Bin/PX.Data.pdb"));
            Assert.Equal(oldNpmProject, Read(site, "App_Data/HtmlMerger/package.json"));
            // Still two lines: with the engine's library gone, rollback makes no engine calls.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(site, "Bin", "PX.CommandLine.calls.log")).Length);
            Assert.Contains("customizationScreens", Read(site, "FrontendSources/screen/modules.json"));
            // The bundle holds the tenant file with its level from CustProject.
            Assert.Equal("// screens/AP/AP101000/AP101000_Sales.ts (level 7)\ntenant screen", Read(site, "Scripts/Screens/Company/AP101000.bundle.js"));
            // The Levels folder used during the build must not be left behind.
            Assert.False(Directory.Exists(Path.Combine(site, "FrontendSources/screen/src/customizationScreens/Company/Levels")));
            var npmRun = Directory.GetFiles(Path.Combine(site, "App_Data", "Logs"), "npm-*-run_getmodules-arguments.txt").Single();
            // The logged folder is the resolved site path, not the link.
            Assert.Equal($"{site}/FrontendSources npm run getmodules", File.ReadAllText(npmRun));
        }
    }
}

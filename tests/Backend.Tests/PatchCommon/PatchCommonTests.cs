using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Patch.Common;
using Patch.Common.Helpers;
using Xunit;

namespace Backend.Tests.PatchCommon
{
    public class PatchCommonTests
    {
        [Fact]
        public void ChecksumIsTheUpperCaseSha512OfTheFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "patch");

            var expected = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes("patch")));
            Assert.Equal(expected, CryptographyWrapper.SHA256CheckSum(file));
        }

        [Fact]
        public void ExtractTakesTheListedFilesAndFolders()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var zip = Path.Combine(folder, "a.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "patch.json", "other.txt", "sql/patch.sql" })
                {
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(name);
                }
            }

            var output = Path.Combine(folder, "out");
            var extracted = new ArchiveHelper(NullLogger<ArchiveHelper>.Instance)
                .Extract(zip, output, new[] { "patch.json" }, new[] { "sql" });

            Assert.Equal(new[] { "patch.json", @"sql\patch.sql" }, extracted);
            Assert.Equal("patch.json", File.ReadAllText(Path.Combine(output, "patch.json")));
            Assert.False(File.Exists(Path.Combine(output, "other.txt")));
        }
    }
}

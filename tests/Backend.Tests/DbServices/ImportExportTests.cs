using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using JALMEFEN.Archiver;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.Model.ImportExport.Serialization;
using JALMEFEN.DbServices.Points.FileSystem;
using JALMEFEN.DbServices.Points.ZipArchive;
using Xunit;

namespace Backend.Tests.DbServices
{
    public class ImportExportTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose
        /// removes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "impexp-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        private static TableColumn Column(string name, SqlDbType type, bool nullable = false, int size = 0)
        {
            // Decimal columns get precision 19 and scale 4. Other types get precision 0 and no
            // scale.
            return new TableColumn(name) { Type = type, IsNullable = nullable, Size = size, Precision = type == SqlDbType.Decimal ? 19 : 0, Scale = type == SqlDbType.Decimal ? 4 : (int?)null };
        }

        private static TableHeader Table(string name, string key, params TableColumn[] columns)
        {
            var th = new TableHeader(name);
            th.Columns.AddRange(columns);
            // The primary key is PK_<table> over the one key column.
            th.Indices.Add(TableIndex.primaryKey("PK_" + name, key));
            return th;
        }

        [Theory]
        [InlineData(FileFormat.Adb)]
        [InlineData(FileFormat.Xml)]
        public void TableWrittenToFileSystemPointIsReadBackEqual(FileFormat format)
        {
            var header = Table("TestOrder", "OrderID",
                Column("OrderID", SqlDbType.Int),
                Column("Descr", SqlDbType.NVarChar, true, 60),
                Column("Amount", SqlDbType.Decimal),
                Column("Created", SqlDbType.DateTime),
                Column("Active", SqlDbType.Bit),
                Column("RefID", SqlDbType.UniqueIdentifier, true),
                Column("Payload", SqlDbType.VarBinary, true, -1),
                Column("Remark", SqlDbType.NVarChar, true, -1));
            // Row one has XML special characters, a decimal with trailing zeros, milliseconds, raw
            // bytes and a 1500-character max-length string. Row two is null in every nullable
            // column.
            var rows = new List<object[]>
            {
                new object[] { 1, "First <order> & \"quotes\"", 12.3400m, new DateTime(2024, 5, 6, 7, 8, 9, 120), true, Guid.NewGuid(), new byte[] { 0, 1, 254 }, new string('x', 1500) },
                new object[] { 2, null, -0.5m, new DateTime(1999, 12, 31), false, null, null, null },
            };

            var writing = new PointFileSystem(folder, format).GetTable("TestOrder", FileMode.Create);
            writing.SetIncomingDataColumns(header.Columns);
            // WriteRows returns how many rows it wrote.
            Assert.Equal(2, writing.WriteRows(rows, false));

            // A new point reads the files, so the values cannot come from the writer's memory.
            var reading = new PointFileSystem(folder, format).GetTable("TestOrder");
            var read = reading.ReadRows(null).ToList();

            Assert.Equal(header.Columns.Select(c => c.Name), reading.Header.Columns.Select(c => c.Name));
            // Every value must compare equal, including nulls, bytes and milliseconds.
            Assert.Equal(rows, read);
        }

        [Fact]
        public void TableWrittenTwiceToZipArchiveIsReadBackAsLastWritten()
        {
            var header = Table("TestLine", "LineID", Column("LineID", SqlDbType.Int), Column("Descr", SqlDbType.NVarChar, true, 30));
            var rows = new List<object[]> { new object[] { 1, "one" }, new object[] { 2, null } };
            var zipName = Path.Combine(Directory.CreateDirectory(folder).FullName, "data.zip");
            using (var za = new ZipArchiveWrapper(new FileStream(zipName, FileMode.OpenOrCreate), true))
            {
                var writing = new ZipTableAdapter("TestLine", za, FileFormat.Xml, FileFormat.Xml);
                writing.SetIncomingDataColumns(header.Columns);
                writing.WriteRows(rows, false);
                // The second write replaces the first, so only row 1 is read back after reopening.
                writing.WriteRows(rows.Take(1), false);
            }

            using (var za = new ZipArchiveWrapper(new FileStream(zipName, FileMode.OpenOrCreate), true))
            {
                Assert.Equal(rows.Take(1), new ZipTableAdapter("TestLine", za, FileFormat.Xml, FileFormat.Xml).ReadRows(null).ToList());
            }
        }

        [Fact]
        public void TemplateWrittenAndReadBackHasTheSameRootTablesAndLinks()
        {
            var template = new ExportTemplate("Contact")
            {
                RootTableIdentity = "ContactID",
                RootTableUniqueKeysStr = "Contact(DisplayName)",
                IsStableSharing = true,
                RelationsVersion = 20240101,
            };
            // Every property set here is compared after the round trip through Describe.
            template.Links.Add(new TableLinkWeak("Address", "Contact", new[] { Tuple.Create("ContactID", "ContactID") })
                { LinkName = "main", IncludeParents = false, UniqueKeysString = "Address(AddressCD)", ForbidChagesOn = LinkSide.Target });
            template.Links.Add(new TableLinkNote("Contact", "NoteID"));
            template.Links.Add(new TableLinkToMaster("Contact", "Company", new[] { Tuple.Create("CompanyID", "CompanyID") }) { CanSplitLocation = true });
            var byUrl = new TableLinkWeakByUrl("Contact", "Document", new[] { Tuple.Create("DocUrl", "RefNbr") }) { Mutable = true };
            byUrl.InitializeCustomProperties(new Dictionary<string, string> { ["baseurl"] = "https://host/doc.aspx", ["paramnames"] = "ref" });
            template.Links.Add(byUrl);

            var fileName = Path.Combine(Directory.CreateDirectory(folder).FullName, "Contact.xml");
            using (var xs = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                ExportTemplate.XmlSerializer.WriteTo(template, xs);
            }
            var read = ExportTemplate.XmlSerializer.Read(fileName);

            Assert.Equal(("Contact", "ContactID", "Contact(DisplayName)", true, (int?)20240101),
                (read.RootTable, read.RootTableIdentity, read.RootTableUniqueKeysStr, read.IsStableSharing, read.RelationsVersion));
            // Tables lists the root first, then each table the links bring in, in link order. Note
            // comes from TableLinkNote.
            Assert.Equal(new[] { "Contact", "Address", "Note", "Company", "Document" }, read.Tables);
            Assert.Equal(template.Links.Select(Describe), read.Links.Select(Describe));
            // "Address(AddressCD)" checked against table Address yields the key column list
            // ["AddressCD"].
            Assert.Equal(new List<string> { "AddressCD" }, ExportTemplate.XmlSerializer.ParseAndChekUniqueKeys(read.Links[0].UniqueKeysString, "Address"));
        }

        /// <summary>
        /// Custom properties are sorted by key, so their stored order does not change the result.
        /// </summary>
        private static string Describe(TableLinkBase link)
        {
            return link + $" {link.UniqueKeysString} {link.Mutable} {link.IncludeParents} {link.CanSplitLocation} {link.CanRecursivellyNest} {link.ForbidChagesOn} "
                   + string.Join(";", link.GetCustomProperties().OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void DataSetWrittenToXmlIsReadBackWithLinksRestored()
        {
            var contact = Table("Contact", "ContactID", Column("ContactID", SqlDbType.Int), Column("DisplayName", SqlDbType.NVarChar, false, 60),
                Column("NoteID", SqlDbType.UniqueIdentifier, true), Column("ParentID", SqlDbType.Int, true));
            var address = Table("Address", "AddressID", Column("AddressID", SqlDbType.Int), Column("ContactID", SqlDbType.Int), Column("City", SqlDbType.NVarChar, true, 50));
            var note = Table("Note", "NoteID", Column("NoteID", SqlDbType.UniqueIdentifier), Column("NoteText", SqlDbType.NVarChar, true, -1));
            Guid note1 = Guid.NewGuid();
            var data = new PxDataSet();
            data.Add(new PxDataTable(contact, new[] { new object[] { 10, "Ann", note1, null }, new object[] { 11, "Bob", null, 10 } }));
            data.Add(new PxDataTable(address, new[] { new object[] { 1, 10, "Oslo" }, new object[] { 2, 10, "Bergen" }, new object[] { 3, 11, "Rome" } }));
            data.Add(new PxDataTable(note, new[] { new object[] { note1, "likes tea" } }));

            var template = new ExportTemplate("Contact") { RootTableIdentity = "ContactID" };
            template.Links.Add(new TableLinkWeak("Address", "Contact", new[] { Tuple.Create("ContactID", "ContactID") }) { LinkName = "addresses" });
            template.Links.Add(new TableLinkNote("Contact", "NoteID"));
            // Self-link: ParentID points at another Contact's ContactID.
            template.Links.Add(new TableLinkWeak("Contact", "Contact", new[] { Tuple.Create("ParentID", "ContactID") }) { CanRecursivellyNest = true });
            var xml = new DataSetXmlWriter(data, template) { WriteSchema = true }.WriteToMemory();

            // Reading replaces root keys with reference objects, and links point at the same
            // objects.
            var reader = new DataSetXmReader(xml, null, true);

            var contacts = reader.DataSet.GetTable("Contact").Rows.ToList();
            var addresses = reader.DataSet.GetTable("Address").Rows.ToList();
            var notes = reader.DataSet.GetTable("Note").Rows.ToList();
            Assert.Equal(new[] { "Ann", "Bob" }, contacts.Select(r => r[1]));
            // Contact keys come back as PxDataReferenceIdentity objects, not the ints 10 and 11
            // that were written.
            Assert.All(contacts, r => Assert.IsType<PxDataReferenceIdentity>(r[0]));
            Assert.Equal(new[] { "Oslo/Ann", "Bergen/Ann", "Rome/Bob" },
                addresses.Select(a => $"{a[2]}/{contacts.Single(c => ReferenceEquals(c[0], a[1]))[1]}"));
            // AddressID keys are not replaced: they stay 1, 2, 3.
            Assert.Equal(new object[] { 1, 2, 3 }, addresses.Select(a => a[0]));
            Assert.Equal("likes tea", Assert.Single(notes)[1]);
            // Ann's NoteID and the note's key are the same object.
            Assert.Same(contacts[0][2], notes[0][0]);
            // Bob's ParentID is the same object as Ann's ContactID, through the recursive link.
            Assert.Same(contacts[0][0], contacts[1][3]);
            Assert.Equal(new[] { "Contact", "Address", "Note" }, reader.Relations.Tables);
        }

        [Fact]
        public void ValueFromStringReversesTheWriter()
        {
            var columns = new[]
            {
                Column("A", SqlDbType.DateTime), Column("B", SqlDbType.SmallDateTime), Column("C", SqlDbType.Date),
                Column("D", SqlDbType.Float), Column("E", SqlDbType.Real), Column("F", SqlDbType.BigInt), Column("G", SqlDbType.TinyInt),
            };
            // 0.1 + 0.2 is 0.30000000000000004, so the double needs round-trip precision.
            // long.MinValue and 255 test the range ends.
            var values = new object[] { new DateTime(2020, 1, 2, 3, 4, 5), new DateTime(2020, 1, 2, 3, 4, 0), new DateTime(2020, 1, 2), 0.1 + 0.2, 1.5f, long.MinValue, (byte)255 };

            var back = columns.Select((c, i) => DataSetXmReader.ValueFromString(DataSetXmlWriter.valueToString(values[i], c), c));

            Assert.Equal(values, back);
            // An empty string reads back as null, here for a BigInt column.
            Assert.Null(DataSetXmReader.ValueFromString("", columns[5]));
        }
    }
}

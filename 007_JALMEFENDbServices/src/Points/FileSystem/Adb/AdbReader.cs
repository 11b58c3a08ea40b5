/*
 * Reads one table from the ADB binary format. An optional header holds the tag ADB plus a version
 * digit, an Int32 length, and the table schema as UTF-8 XML. Without that tag the stream is
 * rewound, version 0 is assumed and no header is available. Rows follow as consecutive column
 * values with no separators or counts, so callers read columns in schema order while hasMoreData
 * is true. Each value's layout depends on its SQL type, its nullability and the format version:
 * before version 3 strings use per-type encodings, and before version 2 SmallDateTime has its own
 * short layout.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace JALMEFEN.DbServices.Points.FileSystem.Adb
{
    public class AdbReader : FileReader, IDisposable
    {
        private readonly BinaryReader reader;
        /// <summary>
        /// Whether Dispose closes the reader and the stream; true for readers opened from a file
        /// name.
        /// </summary>
        private readonly bool ownStream;
        private readonly Stream sm;
        /// <summary>
        /// 0 means no recognised header; otherwise it is the digit after ADB, so ADB3 gives 3.
        /// </summary>
        private int formatVersion = 0;
        private TableHeader header;

        /// <summary>
        /// A missing file yields the shared NotExistingFile reader instead of an exception.
        /// </summary>
        public static FileReader Create(string fileName, FileSystemOptions options)
        {
            if (!File.Exists(fileName))
            {
                return NotExistingFile.Instance;
            }
            return new AdbReader(fileName);
        }

        private AdbReader(string fileName)
        {
            ownStream = true;
            sm = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            reader = new BinaryReader(sm);
            tryReadHeader();

        }

        /// <summary>
        /// Rewinds to the start, so the stream must be seekable.
        /// </summary>
        public AdbReader(Stream stream, bool ownStream = false)
        {
            sm = stream;
            sm.Position = 0;
            reader = new BinaryReader(sm);
            this.ownStream = ownStream;
            tryReadHeader();
        }

        /// <summary>
        /// When the tag is not ADB, the position is restored so the bytes can be read as row data.
        /// A 4-byte tag whose decoded text is not four characters long also fails.
        /// </summary>
        private bool tryReadHeader()
        {
            var backup = reader.BaseStream.Position;
            var tagBytes = reader.ReadBytes(4);
            var tag = Encoding.UTF8.GetString(tagBytes);

            if (!tag.StartsWith("ADB") || tag.Length != 4)
            {
                formatVersion = 0;
                reader.BaseStream.Position = backup;
                return false;
            }

            // A non-numeric version character leaves formatVersion at 0, because TryParse sets it
            // to 0 on failure.
            int.TryParse(tag.Substring(3), out formatVersion);

            int schemaLength = reader.ReadInt32();
            byte[] schema = ReadAvailableBytes(schemaLength);
            string schemaString = Encoding.UTF8.GetString(schema);

            this.header = SchemaXmlReader.ReadTableFromXml(XElement.Parse(schemaString));
            return true;
        }

        /// <summary>
        /// Dispatches on the column type. Each parser consumes exactly that value's bytes, so the
        /// type must match what was written or every following value is misread.
        /// </summary>
        public virtual object ReadColumn(TableColumn col)
        {
            switch (col.Type)
            {
                case SqlDbType.Int:
                    return ParseInt32(col);
                case SqlDbType.Bit:
                    return ParseBoolean(col);
                case SqlDbType.TinyInt:
                    return ParseByte(col);
                case SqlDbType.SmallInt:
                    return ParseInt16(col);
                case SqlDbType.BigInt:
                    return ParseInt64(col);
                case SqlDbType.Float:
                    return ParseDouble(col);
                case SqlDbType.Decimal:
                    return ParseDecimal(col);
                case SqlDbType.Real:
                    return ParseSingle(col);
                case SqlDbType.UniqueIdentifier:
                    return ReadGuid(col);
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Date:
                case SqlDbType.Time:
                    return ParseDateTime(col);
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                    if (formatVersion < 3)
                        return ParseString(col);
                    else
                        return ParseStringV3(col);
                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp:
                case SqlDbType.VarBinary:
                    return ParseBinary(col);
                default:
                    throw new Exception(string.Format("Wrong Data Type '{0}' for column '{1}'", col.Type, col.Name));
            }
        }

        /// <summary>
        /// Reads one value per column, in list order, from the current position.
        /// </summary>
        public object[] readRow(List<TableColumn>columns, Dictionary<string,int> indexByName)
        {
            object[] values = new object[columns.Count];
            for (int i = 0; i < values.Length; i++)
            {
                TableColumn col = columns[i];
                values[i] = ReadColumn(col);
            }
            return values;
        }

        /// <summary>
        /// True until the position reaches the stream end, which requires a stream with a known
        /// length.
        /// </summary>
        public bool hasMoreData()
        {
            return (reader.BaseStream.Position != reader.BaseStream.Length);
        }

        public bool hasHeader()
        {
            return (header != null);
        }

        public TableHeader GetHeader()
        {
            return this.header;
        }

        /// <summary>
        /// Reads a Real column. Nullable numeric values carry a length byte
        /// before the value, and 0xff means null; non-nullable values are the bare fixed-size
        /// bytes.
        /// </summary>
        private Single? ParseSingle(TableColumn fi)
        {
            const byte valueLenght = sizeof(Single);
            byte len = valueLenght;

            if (fi.IsNullable)
            {
                len = reader.ReadByte();
                if (len == 0xff)
                    return null;
            }

            var v = reader.ReadBytes(len);
            return BitConverter.ToSingle(v, 0);
        }

        private double? ParseDouble(TableColumn fi)
        {
            const byte valueLenght = sizeof(double);
            byte len = valueLenght;

            if (fi.IsNullable)
            {
                len = reader.ReadByte();
                if (len == 0xff)
                    return null;
            }

            var v = reader.ReadBytes(len);
            return BitConverter.ToDouble(v, 0);
        }

        private decimal? ParseDecimal(TableColumn fi)
        {
            // This layout is present whether or not the column is nullable: a marker byte (0xff
            // for null), an unused byte, the scale, a sign byte where 0 means negative, the three
            // 32-bit parts from low to high, and 32 bits of padding, 20 bytes in all. For example,
            // 12.5 is stored with scale 1 and a low part of 125.
            byte n = reader.ReadByte();
            if (n == 0xff)
                return null;

            reader.ReadByte();
            byte scale = reader.ReadByte();
            bool negative = (reader.ReadByte() == 0);
            int lo = reader.ReadInt32();
            int mid = reader.ReadInt32();
            int hi = reader.ReadInt32();
            int padding = reader.ReadInt32() ;
            return new decimal(lo, mid, hi, negative, scale);
        }

        private DateTime? ParseDateTime(TableColumn fi)
        {
            // Nullable values are preceded by a marker byte, 0xff for null. DateTime and DateTime2
            // are two Int32 values, days and milliseconds since 1900-01-01, so days 2 and
            // 21,600,000 ms give 1900-01-03 06:00.
            if (fi.IsNullable)
            {
                byte b = reader.ReadByte();
                if (b == 0xff)
                    return null;
            }

            DateTime value = new DateTime(1900, 1, 1, 0, 0, 0);
            switch (fi.Type)
            {
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                    int days = reader.ReadInt32();
                    int milisec = reader.ReadInt32();
                    value = value.AddDays(days);
                    value = value.AddMilliseconds(milisec);
                    break;
                case SqlDbType.SmallDateTime:
                    // From version 2, SmallDateTime uses the DateTime layout; older files store
                    // UInt16 days and Int16 minutes since 1900-01-01.
                    if (formatVersion >= 2)
                        goto case SqlDbType.DateTime;
                    int d = reader.ReadUInt16();
                    int m = reader.ReadInt16();
                    value = value.AddDays(d).AddMinutes(m);
                    break;
                case SqlDbType.Date:
                    // Date is a 3-byte little-endian day count since 0001-01-01, so bytes 01 00 00
                    // give 0001-01-02.
                    var n = reader.ReadByte() + (reader.ReadByte() << 8) + (reader.ReadByte() << 16);
                    value = (new DateTime(1, 1, 1)).AddDays(n);
                    break;
                default:
                    throw new Exception(string.Format("Wrong DateTime type '{0}' for the column '{1}'", fi.Type, fi.Name));
            }
            return value;
        }

        private int? ParseInt32(TableColumn fi)
        {
            const byte valueLenght = sizeof(Int32);
            byte len = valueLenght;

            // For nullable columns the prefix byte is the value's byte count and is used as the
            // read length, so a nullable 5 is stored as 04 05 00 00 00. Non-nullable values are
            // the bare 4 bytes.
            if (fi.IsNullable)
            {
                len = reader.ReadByte();
                if (len == 0xff)
                    return null;
            }

            byte[] bytes = reader.ReadBytes(len);
            return BitConverter.ToInt32(bytes, 0);
        }

        private Int64? ParseInt64(TableColumn fi)
        {
            const byte valueLenght = sizeof(Int64);
            byte len = valueLenght;

            if (fi.IsNullable)
            {
                len = reader.ReadByte();
                if (len == 0xff)
                    return null;
            }

            byte[] bytes = reader.ReadBytes(len);
            return BitConverter.ToInt64(bytes, 0);
        }

        private bool? ParseBoolean(TableColumn fi) 
        {
            // Always preceded by a marker byte (0xff for null), whatever the column's nullability;
            // any nonzero second byte reads as true.
            byte n = reader.ReadByte();
            if (n == 0xff)
                return null;

            var val = reader.ReadByte();
            return val != 0;
        }

        private Guid? ReadGuid(TableColumn fi)
        {
            // A length byte (0xff for null) followed by that many bytes for the Guid constructor,
            // normally 16.
            byte n = reader.ReadByte();
            if (n == 0xff)
                return null;

            byte[] b = reader.ReadBytes(n);
            return new Guid(b);
        }

        private byte? ParseByte(TableColumn fi)
        {
            // Nullable bytes have a marker byte first, 0xff for null; the value byte follows.
            if (fi.IsNullable)
            {
                byte b = reader.ReadByte();
                if (b == 0xff)
                    return null;
            }
            return reader.ReadByte();
        }

        private short? ParseInt16(TableColumn fi)
        {
            const byte valueLenght = sizeof(Int16);
            byte len = valueLenght;

            if (fi.IsNullable)
            {
                len = reader.ReadByte();
                if (len == 0xff)
                    return null;
            }

            byte[] bytes = reader.ReadBytes(len);
            return BitConverter.ToInt16(bytes, 0);
        }

        private byte[] ParseBinary(TableColumn fi)
        {
            byte[] value = null;
            Int32 len;
            // Length prefixes differ by type. Timestamp has an Int16 prefix. Image has an Int32
            // prefix, negative for null. Nullable Binary has an Int32 prefix and reads as null
            // when it is negative or over 8000, while non-nullable Binary has no prefix and reads
            // the declared Size. VarBinary uses ReadLongByteArray.
            switch (fi.Type)
            {
                case SqlDbType.Timestamp:
                    len = reader.ReadInt16();
                    value = ReadAvailableBytes(len);
                    break;
                case SqlDbType.Image:
                    len = reader.ReadInt32();
                    if (len < 0)
                        return null;
                    if (len == 0)
                        return new byte[0];
                    value = ReadAvailableBytes(len);
                    if (value.Length < 0)
                        return null;
                    break;
                case SqlDbType.Binary:
                    if (fi.IsNullable)
                    {
                        len = reader.ReadInt32();
                        if (len > 8000 || len < 0) return null;
                    }
                    else
                    {
                        len = fi.Size;
                    }

                    value = ReadAvailableBytes(len);
                    break;
                case SqlDbType.VarBinary:
                    value = ReadLongByteArray(fi.hasMaxLength());
                    break;
                default:
                    throw new Exception("WrongType");
            }


            return value;
        }

        /// <summary>
        /// Version 3 strings are UTF-8. Char, NChar and non-max VarChar or NVarChar carry an Int16
        /// byte count; max and Text types carry an Int32; -1 means null. Char and NChar are padded
        /// with spaces to the declared size, so "ab" in Char(5) reads as "ab   ".
        /// </summary>
        private string ParseStringV3(TableColumn fi)
        {
            int len = 0;
            switch (fi.Type)
            {
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                    if (!fi.hasMaxLength())
                        goto case SqlDbType.NChar;
                    goto case SqlDbType.NText; // max
                case SqlDbType.Char:
                case SqlDbType.NChar:
                    len = reader.ReadInt16();
                    break;
                case SqlDbType.NText:
                case SqlDbType.Text:
                    len = reader.ReadInt32();
                    break;
            }
            if (len < 0)
                return null;
            byte[] bytes = ReadAvailableBytes(len);
            string val = Encoding.UTF8.GetString(bytes);
            if (fi.Type == SqlDbType.Char || fi.Type == SqlDbType.NChar)
            {
                if (val.Length < fi.Size)
                    val += new String(' ', fi.Size - val.Length);
            }
            return val;
        }

        /// <summary>
        /// Older string layout. NVarChar, NText and NChar are UTF-16 and the other types UTF-8.
        /// Non-nullable Char and NChar have no prefix and read Size bytes, or Size*2 bytes for
        /// NChar.
        /// </summary>
        private string ParseString(TableColumn fi)
        {
            string val = null;
            byte[] value;
            int len;
            switch (fi.Type)
            {
                case SqlDbType.NVarChar:
                    value = this.ReadLongByteArray(fi.hasMaxLength());
                    if (value != null)
                        val = Encoding.Unicode.GetString(value);
                    break;
                case SqlDbType.NText:
                    len = reader.ReadInt32();
                    if (len < 0)
                        return null;
                    value = ReadAvailableBytes(len);
                    val = Encoding.Unicode.GetString(value);
                    break;
                case SqlDbType.Text:
                    len = reader.ReadInt32();
                    if (len < 0)
                        return null;
                    value = ReadAvailableBytes(len);
                    val = Encoding.UTF8.GetString(value);
                    break;
                case SqlDbType.VarChar:
                    len = reader.ReadInt16();
                    if (len < 0)
                        return null;
                    value = ReadAvailableBytes(len);
                    val = Encoding.UTF8.GetString(value);
                    break;
                case SqlDbType.Char:
                    if (fi.IsNullable)
                    {
                        len = reader.ReadInt16();
                        if (len > 16000 || len < 0) return null;
                    }
                    else
                    {
                        len = fi.Size;
                    }
                    value = ReadAvailableBytes(len);
                    val = Encoding.UTF8.GetString(value);
                    break;
                case SqlDbType.NChar:
                    if (fi.IsNullable)
                    {
                        len = reader.ReadInt16();
                        if (len > 8000 || len < 0) return null;
                    }
                    else
                    {
                        len = fi.Size*2;
                    }
                    value = ReadAvailableBytes(len);
                    val = Encoding.Unicode.GetString(value);
                    break;
                default:
                    throw new Exception("Wrong String Type");
            }

            return val;
        }

        /// <summary>
        /// Max columns have an Int64 length, others an Int16; a negative length means null and zero
        /// means an empty array.
        /// </summary>
        private byte[] ReadLongByteArray(bool isMax)
        {
            long len = isMax ? reader.ReadInt64() : reader.ReadInt16();

            if (len < 0)
                return null;
            if (len == 0)
                return new byte[0];
            if (len < int.MaxValue)
                return ReadAvailableBytes(len);
            throw new Exception("Value is too big for reading.");
        }

        /// <summary>
        /// Clamps the request to the bytes left, so a length larger than what remains yields only
        /// the remaining bytes.
        /// </summary>
        private byte[] ReadAvailableBytes(long count)
        {
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (count > remaining)
                count = remaining;
            return reader.ReadBytes((int) count);
        }

        public void Dispose()
        {
            // Only owned resources are released; a caller-supplied stream stays open unless
            // ownStream was set.
            if (reader != null && ownStream)
            {
                reader.Close();
                reader.Dispose();
            }
            if (sm != null && ownStream)
            {
                sm.Dispose();
            }
        }
    }
}

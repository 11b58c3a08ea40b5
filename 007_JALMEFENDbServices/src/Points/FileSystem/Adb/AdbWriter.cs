/*
 * Writes one table in the ADB format, always as version 3, matching what AdbReader parses. The
 * target is a caller's stream or a file opened on first use, or at creation unless creation is
 * lazy; a non-append open deletes any existing file first. Header must be assigned before the
 * first row. writeSingleRow writes the tag, schema length and schema XML when the stream is empty,
 * then each value in column order. Nullable fixed-size values use 0xff as the null marker and
 * variable-size data uses a -1 length. In append mode a non-empty file gets rows only, so its
 * existing header must describe them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.DbServices.Points.FileSystem.Adb
{
    public class AdbWriter : FileWriter, IDisposable
    {

        private readonly string pathName;
        private BinaryWriter _writer;
        private readonly bool ownStream;
        private Stream sm;
        /// <summary>
        /// Written into the tag. Version 3 makes the reader use UTF-8 strings and the DateTime
        /// layout for SmallDateTime.
        /// </summary>
        private const int formatVersion = 3;
        public bool Append = false;

        private TableHeader _header;

        public static FileWriter Create(string pathName, FileSystemOptions options, bool lazyFileCreation, bool appendToFile = false)
        {
            var writer = new AdbWriter(pathName, appendToFile);
            if (!lazyFileCreation)
            {
                writer.ensureFileIsCreated();
            }
            return writer;
        }

        private AdbWriter(string pathName, bool appendToFile = false)
        {
            this.pathName = pathName;
            Append = appendToFile;
            ownStream = true;
        }

        /// <summary>
        /// The stream is used from its current position, and writeSingleRow writes the header only
        /// when that position is 0.
        /// </summary>
        public AdbWriter(Stream stream, bool closeStreamOnDispose = false)
        {
            this.sm = stream;
            ownStream = closeStreamOnDispose;
            this.pathName = null;
            this._writer = new BinaryWriter(this.sm);
        }

        private void WriteHeader()
        {
            ensureFileIsCreated();

            // FileMode.Append starts at the end of the file, so an existing non-empty file keeps
            // its header and no second header is written.
            if (Append && _writer.BaseStream.Position > 0)
                return;

            // The tag ADB3, then the Int32 byte length of the UTF-8 schema XML, then the XML
            // itself.
            _writer.Write(Encoding.UTF8.GetBytes("ADB" + formatVersion.ToString()));

            string stringHeader = SchemaXmlWriter.TableHeaderToXml(Header).ToString(System.Xml.Linq.SaveOptions.OmitDuplicateNamespaces);
            byte[] hdr = Encoding.UTF8.GetBytes(stringHeader);
            _writer.Write(hdr.Length);
            _writer.Write(hdr);
        }

        public void ensureFileIsCreated()
        {
            if (sm != null)
                return;
            // Without Append, an existing file is deleted so that no old bytes remain beyond the
            // new data.
            if (!Append)  
                File.Delete(pathName);
            sm = new FileStream(pathName, Append? FileMode.Append : FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            _writer = new BinaryWriter(sm);
        }

        public TableHeader Header
        {
            get
            {
                return _header;
            }
            set
            {
                // Once anything has been written, the header can no longer change, so assigning it
                // throws.
                if (_writer != null && _writer.BaseStream.Position > 0)
                    throw new InvalidOperationException("Headers already written");
                _header = value;
            }
        }

        /// <summary>
        /// row and columns are matched by index, and the row's length decides how many values are
        /// written.
        /// </summary>
        public void writeSingleRow(object[] row, List<TableColumn> columns)
        {
            ensureFileIsCreated();
            if (_writer.BaseStream.Position == 0)
            {
                WriteHeader();
            }
            for (int i = 0; i < row.Length; i++)
                writeColumn(columns[i], row[i]);
        }
        private void writeColumn(TableColumn col, Object value)
        {
            switch (col.Type)
            {
                case SqlDbType.Int:
                    WriteInt32(col, (Int32?)value);
                    break;
                case SqlDbType.TinyInt:
                    WriteByte(col, value == null ? null : (byte?)System.Convert.ToByte(value));
                    break;
                case SqlDbType.SmallInt:
                    WriteInt16(col, (Int16?)value);
                    break;
                case SqlDbType.BigInt:
                    WriteInt64(col, (Int64?)value);
                    break;
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                    WriteString(col, (string)value);
                    break;
                case SqlDbType.UniqueIdentifier:
                    WriteGuid(col, value);
                    break;
                case SqlDbType.Bit:
                    WriteBoolean(col, (Boolean?)value);
                    break;
                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp:
                case SqlDbType.VarBinary:
                    WriteBinary(col, (Byte[])value);
                    break;
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Date:
                case SqlDbType.Time:
                    WriteDateTime(col, (DateTime?)value);
                    break;
                case SqlDbType.Float:
                    WriteDouble(col, (Double?)value);
                    break;
                case SqlDbType.Decimal:
                    WriteDecimal(col, (Decimal?)value);
                    break;
                case SqlDbType.Real:
                    WriteSingle(col, (Single?)value);
                    break;
                default:
                    throw new Exception(string.Format("Wrong Data Type '{0}' for column '{1}'", col.Type, col.Name));
            }
        }

        private void WriteByte(TableColumn fi, byte? value)
        {
            if (fi.IsNullable)
            {
                if (!value.HasValue)
                    _writer.Write((byte)0xff);
                else
                    _writer.Write((byte) 1);
            }

            if (value.HasValue)
                _writer.Write(value.Value);
        }
        private void WriteInt16(TableColumn fi, Int16? value)
        {
            byte[] bytes = !value.HasValue ? null : BitConverter.GetBytes(value.Value);

            if (fi.IsNullable)
            {
                if (bytes == null)
                    _writer.Write((byte)0xff);
                else
                    _writer.Write((byte)bytes.Length);
            }

            if (value.HasValue)
                _writer.Write(bytes);
        }
        private void WriteInt32(TableColumn fi, Int32? value)
        {
            // For nullable columns the prefix byte is the value's byte count, 4 here, which the
            // reader uses as its read length; the same scheme serves Int16, Int64, Single and
            // Double.
            byte[] bytes = !value.HasValue ? null : BitConverter.GetBytes(value.Value);

            if (fi.IsNullable)
            {
                if (bytes == null)
                    _writer.Write((byte)0xff);
                else
                    _writer.Write((byte)bytes.Length);
            }

            if (value.HasValue)
                _writer.Write(bytes);
        }
        private void WriteInt64(TableColumn fi, Int64? value)
        {
            byte[] bytes = !value.HasValue ? null : BitConverter.GetBytes(value.Value);

            if (fi.IsNullable)
            {
                if (bytes == null)
                    _writer.Write((byte)0xff);
                else
                    _writer.Write((byte)bytes.Length);
            }

            if (value.HasValue)
                _writer.Write(bytes);
        }

        private void WriteSingle(TableColumn fi, Single? value)
        {
            byte[] bytes = !value.HasValue ? null : BitConverter.GetBytes(value.Value);

            if (fi.IsNullable)
            {
                if (bytes == null)
                    _writer.Write((byte)0xff);
                else
                    _writer.Write((byte)bytes.Length);
            }

            if (value.HasValue)
                _writer.Write(bytes);
        }

        private void WriteDouble(TableColumn fi, Double? value)
        {
            byte[] bytes = !value.HasValue ? null : BitConverter.GetBytes(value.Value);

            if (fi.IsNullable)
            {
                if (bytes == null)
                    _writer.Write((byte)0xff);
                else
                    _writer.Write((byte)bytes.Length);
            }

            if (value.HasValue)
                _writer.Write(bytes);
        }

        /// <summary>
        /// Writes the low three bytes of the flags word (for a decimal the first two are zero and
        /// the third is the scale). Next comes 1 for positive or 0 for negative, taken from the
        /// sign byte, then the three 32-bit parts and a zero Int32. For example, -1.5 gives 00 00
        /// 01 00, then 15, 0, 0, 0. A null writes only 0xff, a value the first flag byte never has.
        /// </summary>
        private void WriteDecimal(TableColumn fi, Decimal? value)
        {
            if (!value.HasValue)
            {
                _writer.Write((byte) 0xff);
                return;
            }

            int[] bits = Decimal.GetBits(value.Value);
            byte[] flagBytes = BitConverter.GetBytes(bits[3]);
            _writer.Write(flagBytes[0]); 
            _writer.Write(flagBytes[1]);
            _writer.Write(flagBytes[2]);
            byte positive = BitConverter.GetBytes(!BitConverter.ToBoolean(flagBytes,3))[0];
            _writer.Write(positive);
            for(int i=0; i<bits.Length-1; i++) _writer.Write(bits[i]);
            _writer.Write(0);
        }

        /// <summary>
        /// The value is written twice: the first byte is the non-null marker that the reader checks
        /// against 0xff, and the second is the value itself.
        /// </summary>
        private void WriteBoolean(TableColumn fi, bool? value)
        {
            if (!value.HasValue)
            {
                _writer.Write((byte)0xff);
                return;
            }
            _writer.Write(value.Value);
            _writer.Write(value.Value);

        }

        private void WriteDateTime(TableColumn fi, DateTime? value)
        {
            if (!value.HasValue)
            {
                _writer.Write((byte)0xff);
                return;
            }
            // Splits the value into whole days since 1900-01-01 and the remaining milliseconds, so
            // 1900-01-03 06:00 writes 2 and 21,600,000. Nullable columns first get a length byte:
            // 8 for the two Int32s, or 3 for Date.
            DateTime someDate = new DateTime(1900, 1, 1, 0, 0, 0);
            TimeSpan days = (value - someDate).Value;
            someDate = someDate.AddDays(days.Days);
            TimeSpan time = (value - someDate).Value;
            switch (fi.Type)
            {
                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                case SqlDbType.DateTime2:
                    if (fi.IsNullable)
                        _writer.Write((byte)8);
                    _writer.Write((Int32)Math.Floor(days.TotalDays));
                    _writer.Write((Int32)Math.Floor(time.TotalMilliseconds));
                    break;
                case SqlDbType.Date:
                    if (fi.IsNullable)
                        _writer.Write((byte)3);
                    byte[] bytes = new byte[3];
                    // Date is written as a day count since 0001-01-01 in three little-endian
                    // bytes.
                    TimeSpan dT = (value - new DateTime(1, 1, 1)).Value;
                    int n = (int)Math.Floor(dT.TotalDays);
                    bytes[2] = (byte)((n >> 16) & 0xFF);
                    bytes[1] = (byte)((n >> 8) & 0xFF);
                    bytes[0] = (byte)(n & 0xFF);
                    _writer.Write(bytes);
                    break;
                default:
                    throw new Exception(string.Format("Wrong DateTime type '{0}' for the column '{1}'", fi.Type, fi.Name));
            }
        }

        private void WriteGuid(TableColumn fi, Object value)
        {
            // Accepts a Guid or its string form, and a string that does not parse is stored as
            // Guid.Empty. The layout is a length byte of 16 followed by the 16 bytes.
            if (value == null)
            {
                _writer.Write((byte)0xff);
                return;
            }

            Guid guid;
            if (value is string) { 
                if (!Guid.TryParse(value as string, out guid))
                    guid = Guid.Empty;
            }
            else
                guid = (Guid)value;

            byte[] bytes = guid.ToByteArray();
            _writer.Write((byte)bytes.Length);
            _writer.Write(bytes);
        }

        private void WriteBinary(TableColumn fi, byte[] value)
        {
            // len is -1 for null and is written as the prefix where the type has one. Non-nullable
            // Binary has no prefix because the reader uses the declared size. Timestamp content is
            // replaced by zero bytes of the same length. The bytes follow only when len is
            // positive.
            Int64 len = value == null ? -1 : value.Length;

            switch (fi.Type)
            {
                case SqlDbType.Timestamp:
                    _writer.Write((Int16)len);
                    value = new byte[value.Length];
                    break;
                case SqlDbType.Image:
                    _writer.Write((Int32)len);
                    break;
                case SqlDbType.Binary:
                    if (fi.IsNullable)
                    {
                        _writer.Write((Int32)len);
                    }
                    break;
                case SqlDbType.VarBinary:
                    if (fi.hasMaxLength())   // Max
                        _writer.Write(len);
                    else
                        _writer.Write((Int16)len);
                    break;
                default:
                    throw new Exception("WrongType");
            }

            if (len > 0)
                _writer.Write(value);
        }

        private void WriteString(TableColumn fi, string value)
        {
            // Version 3 string layout: UTF-8 bytes after an Int16 length for Char, NChar and
            // non-max VarChar or NVarChar, or after an Int32 length for max and Text types. A
            // length of -1 marks null.
            var bytes = value == null ? null : Encoding.UTF8.GetBytes(value);
            var len = bytes == null ? -1 : bytes.Length;

            switch (fi.Type)
            {
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                    if (!fi.hasMaxLength()) 
                        goto case SqlDbType.NChar;
                    goto case SqlDbType.NText; // max
                case SqlDbType.Char:
                case SqlDbType.NChar:
                    _writer.Write((Int16)len);
                    break;
                case SqlDbType.NText:
                case SqlDbType.Text:
                    _writer.Write(len);
                    break;
                default:
                    throw new Exception("Wrong String Type");
            }

            if (bytes != null)
                _writer.Write(bytes);
        }

        /// <summary>
        /// The BinaryWriter is closed only when ownStream is true, because its Close also closes
        /// the underlying stream.
        /// </summary>
        public void Dispose()
        {
            // The writer is flushed whether or not the stream is owned, so buffered bytes reach a
            // caller's stream that stays open.
            if (_writer != null)
            {
                _writer.Flush();
                if (ownStream)
                {
                    _writer.Close();
                    _writer.Dispose();
                }
            }
            if (ownStream && sm != null)
            {
                sm.Close();
            }
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace JALMEFEN.BulkInsert
{
    /// <summary>
    /// Reports UTF-8 so XML written through it declares utf-8 instead of the default UTF-16.
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        // Use UTF8 encoding.
        public override Encoding Encoding => Encoding.UTF8;

        // Creates and initializes a StringWriter.
        public Utf8StringWriter() : base()
        {
        }

        // Creates and initializes a StringWriter with a specified format control.
        public Utf8StringWriter(IFormatProvider formatProvider) : base(formatProvider)
        {
        }

        // Creates and initializes a StringWriter with the specified StringBuilder.
        public Utf8StringWriter(StringBuilder sb) : base(sb)
        {
        }

        // Creates a StringWriter with the specified StringBuilder and format control.
        public Utf8StringWriter(StringBuilder sb, IFormatProvider formatProvider) : base(sb, formatProvider)
        {
        }
    }
}

/*
 * Holds the format provider passed to conversions and the row used to evaluate In's list, both
 * fixed at construction.
 */
using System;

namespace JALMEFEN.Common.Parser
{
	public class OperatorContext
	{
		private IFormatProvider formatProvider;
		private object row;

		public IFormatProvider FormatProvider
		{
			get
			{
				return formatProvider;
			}
		}

		public object Row
		{
			get
			{
				return row;
			}
        }

		public OperatorContext(object row, IFormatProvider formatProvider)
		{
			this.formatProvider = formatProvider;
			this.row = row;
		}
	}
}

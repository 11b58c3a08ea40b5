/*
 * Holds the format provider, plus a free Tag, that FunctionNode passes as the first argument to
 * context methods.
 */
using System;

namespace JALMEFEN.Common.Parser
{
	public class FunctionContext
	{
		public FunctionContext(IFormatProvider formatProvider)
		{
			this.formatProvider = formatProvider;
		}

		public IFormatProvider FormatProvider
		{
			get { return formatProvider; }
		}

		public object Tag { get; set; }

		private IFormatProvider formatProvider;
	}
}

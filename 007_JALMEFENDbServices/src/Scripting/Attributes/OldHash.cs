/*
 * Reads the required Hash value of an OldHash batch attribute and writes it back as a single Hash
 * pair.
 */
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	public class OldHash : BatchAttributeBase
	{
		private static readonly string[] _aliases = new string[] { "OldHash" };

		private string _hash;

		public override string[] Aliases
		{
			get { return _aliases; }
		}

		public string Hash
		{
			get { return _hash; }
		}

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			// A missing hash throws before the base class sees the parameters.
			if (!this.tryGetMainParameter(parameters, "Hash", out _hash))
				throw new ArgumentException("No hash was defined for OldHash attribute.");
			base.ReadParameters(parameters);
		}

		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			yield return new KeyValuePair<string, object>("Hash", _hash);
		}
	}
}

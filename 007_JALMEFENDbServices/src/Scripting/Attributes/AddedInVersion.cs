/*
 * Attribute, written back under the name "MinVersion", that carries a batch hash: ReadParameters
 * keeps the value of the last "Hash" key, matched ignoring case, then runs the base step, and
 * CollectKvPairs emits it as Hash = value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	public class AddedInVersion : BatchAttributeBase
	{
		public string hash;
		private static readonly string[] aliases = new string[] {"MinVersion"};

		public override string[] Aliases => aliases;

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			foreach (var kv in parameters)
			{
				if ("Hash".Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
					this.hash = kv.Value;
			}

			base.ReadParameters(parameters);
		}

		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			yield return new KeyValuePair<string, object>("Hash", string.Join(" ", this.hash));
		}
	}
}

/*
 * Holds settings for SQL generation, including a lazily created dictionary of required values.
 * PushRequireds saves the current dictionary on a stack and swaps in a copy, so later edits can be
 * undone by a matching PopRequireds that restores the saved one.
 */
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
	public class SqlGenerationOptions
	{
		public Dictionary<string, object> RequiredValues { get; private set; }
		public bool IgnoreAlias;
		public string PrimaryKey;
		public void ensureRequiredDictionary()
		{
			if (RequiredValues == null)
				RequiredValues = new Dictionary<string, object>();
		}

		public bool ParenthesisAroundQuery = true;
		private Stack<Dictionary<string, object>> SavedRequires;

		public SqlGenerationOptions(IEnumerable<KeyValuePair<string, object>> requireds = null)
		{
			if (requireds != null)
			{
				this.ensureRequiredDictionary();
				// Dictionary.Add throws if the requireds sequence repeats a key.
				foreach (KeyValuePair<string, object> kv in requireds)
					RequiredValues.Add(kv.Key, kv.Value);
			}
		}

		public void PushRequireds()
		{
			this.ensureRequiredDictionary();
			Dictionary<string, object> saved = RequiredValues;
			if (SavedRequires == null)
				SavedRequires = new Stack<Dictionary<string, object>>();
			SavedRequires.Push(saved);
			// A fresh copy means edits after the push leave the saved dictionary untouched.
			RequiredValues = new Dictionary<string, object>();
			if (saved != null)
				foreach (KeyValuePair<string, object> kv in saved)
					RequiredValues.Add(kv.Key, kv.Value);
		}

		public bool PopRequireds()
		{
			// Without a prior push, nothing changes and false is returned.
			if (SavedRequires == null || SavedRequires.Count == 0)
				return false;
			RequiredValues = SavedRequires.Pop();
			return true;
		}
	}
}

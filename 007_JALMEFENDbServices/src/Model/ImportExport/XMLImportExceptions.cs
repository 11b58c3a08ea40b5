/*
 * Defines two serializable exceptions for XML import: one for a table whose unique key takes
 * different values in the export template, one for an insert the relations model forbids. Each
 * stores its details in properties that GetObjectData writes to SerializationInfo under the
 * property names.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Text;
using System.Linq;
namespace JALMEFEN.DbServices.Model.ImportExport
{
	[Serializable()]
	public class XMLUniqueKeysInconsistentException : InvalidOperationException
	{
		public string Table { get; set; }
		public IEnumerable<string> Keys { get; set; }
		public XMLUniqueKeysInconsistentException(string table, IEnumerable<IEnumerable<string>> keys)
			: base($"The unique key of the {table} table has the following different values in the export template: {string.Join("; ", keys.Select(x => string.Join(", ", x)))}. Specify the same unique key value for this table.")
		{
			Table = table;
			// Each key set becomes one comma-joined string, so [[A,B],[C]] gives "A, B" and "C";
			// the message joins these with semicolons.
			Keys = keys.Select(x => string.Join(", ", x)).ToList();
		}
		public XMLUniqueKeysInconsistentException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Reads the entries that GetObjectData stores under the same property names.
			Table = info.GetString(nameof(Table));
			Keys = (IEnumerable<string>)info.GetValue(nameof(Keys), typeof(IEnumerable<string>));
		}
		public  override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(Table), Table);
			info.AddValue(nameof(Keys), Keys);
		}
	}
	[Serializable()]
	public class InvalidPrimaryKeyInsertException : InvalidOperationException
	{
		public string[] Vals { get; set; }
		/// <summary>
		/// Needs at least two values: the first names the record type, the second its key.
		/// </summary>
		public InvalidPrimaryKeyInsertException(params string[] vals)
			:base($"This import would lead to insertion of a {vals[0]} record with key {vals[1]}. Such action is prohibited by the relations model, please check if your destination is correctly set up.")
		{
			Vals = vals;
		}
		public InvalidPrimaryKeyInsertException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			Vals = (string[])info.GetValue(nameof(Vals), typeof(string[]));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(Vals), Vals);
		}
	}
}

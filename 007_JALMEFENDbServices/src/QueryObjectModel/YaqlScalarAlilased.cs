/*
 * Pairs a scalar with an optional output alias for a select list. It renders "expression AS
 * quotedAlias" when the alias is non-blank and the bare expression otherwise.
 */
using System.Dynamic;
using JALMEFEN.DbServices.Points.DbmsBase;

// ReSharper disable InconsistentNaming
namespace JALMEFEN.DbServices.QueryObjectModel
{
	public class YaqlScalarAlilased
	{
		public readonly YaqlScalar Scalar;
		public string Alias
		{
			get;
			protected set;
		}

		public YaqlScalarAlilased(YaqlScalar scalar, string alias = null)
		{
			Scalar = scalar;
			Alias = alias;
		}

		/// <summary>
		/// Lets a column be used directly wherever an aliased select item is expected, with no
		/// alias.
		/// </summary>
		public static implicit operator YaqlScalarAlilased(YaqlColumn scalar) => new YaqlScalarAlilased(scalar, null);

		public virtual string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			return string.IsNullOrWhiteSpace(Alias)
				? ((YaqlArgument) Scalar).ToSql(scripter, options)
				: ((YaqlArgument) Scalar).ToSql(scripter, options) + " AS " + scripter.quoteColumn(Alias);
		}

		public override string ToString()
		{
			// These toString methods are needed to track error query state via MessageText
			return string.IsNullOrWhiteSpace(Alias) ? $"`{Scalar}`" : $"`{Alias}`.`{Scalar}`";
		}
	}
}

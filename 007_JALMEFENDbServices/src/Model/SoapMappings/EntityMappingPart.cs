/*
 * Holds one token of a parsed entity mapping and renders it in two ways: ToString gives a tagged
 * form in which id tokens show their kind, such as (e:5), while GetValue gives the bare text, so
 * an EntityId token with Value 5 yields "5".
 */
using System;

namespace JALMEFEN.DbServices.Model.SoapMappings
{
	/// <summary>
	/// Represents a single token or identifier in an entity mapping.
	/// </summary>
	public class EntityMappingPart
	{
		public EntityMappingToken Token;
		/// <summary>
		/// Only the four id tokens read Value; the letter and slash tokens ignore it, so the
		/// constructor's default of 0 suits them.
		/// </summary>
		public int Value;

		public EntityMappingPart(EntityMappingToken token, int value = 0)
		{
			Token = token;
			Value = value;
		}

		public override string ToString()
		{
			switch (Token)
			{
				case EntityMappingToken.PrefixE:  return "E";
				case EntityMappingToken.Slash:    return "/";
				case EntityMappingToken.LetterA:  return "A";
				case EntityMappingToken.LetterI:  return "I";
				case EntityMappingToken.ActionId:      return "(a:" + Value + ")";
				case EntityMappingToken.EntityId:      return "(e:" + Value + ")";
				case EntityMappingToken.FieldId:       return "(f:" + Value + ")";
				case EntityMappingToken.ParameterId:   return "(p:" + Value + ")";
				default: throw new InvalidOperationException();
			}
		}

		public string GetValue()
		{
			switch (Token)
			{
				case EntityMappingToken.PrefixE:  return "E";
				case EntityMappingToken.Slash:    return "/";
				case EntityMappingToken.LetterA:  return "A";
				case EntityMappingToken.LetterI:  return "I";
				case EntityMappingToken.ActionId:      return Value.ToString();
				case EntityMappingToken.EntityId:      return Value.ToString();
				case EntityMappingToken.FieldId:       return Value.ToString();
				case EntityMappingToken.ParameterId:   return Value.ToString();
				// Both renderers handle the same eight tokens, and any other enum value throws
				// instead of producing text.
				default: throw new InvalidOperationException();
			}
		}
	}
}

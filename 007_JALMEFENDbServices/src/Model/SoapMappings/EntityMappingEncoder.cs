/*
 * Splits mapping text into a lazy sequence of parts: the letter markers E, A and I, slashes, and
 * numbers tagged by their position. A small state machine held in nextEntity decides the tag of
 * each number. Digits are counted, and the number is only parsed when a separator or the end of
 * the text is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.ImportExport;

namespace JALMEFEN.DbServices.Model.SoapMappings
{
	/// <summary>
	/// Provides methods to encode and decode entity mapping to/from a string
	/// </summary>
	public static class EntityMappingEncoder
	{
		public static IEnumerable<EntityMappingPart> ParseMapping(string mappingText)
		{
			int mappingLen = mappingText.Length;
			int start = 0;
			int len = 0;
			EntityMappingToken nextEntity = EntityMappingToken.PrefixE;
			// The lambdas capture start, len and nextEntity, so they read the values current when
			// they run, not when they were created. A digit run too large for int makes int.Parse
			// throw.
			Func<EntityMappingPart> makeCurrentTuple = () => new EntityMappingPart(nextEntity, int.Parse(mappingText.Substring(start, len)));
			Func<EntityMappingToken, EntityMappingPart> makeCurrentTupleE = (EntityMappingToken e) => new EntityMappingPart(e, int.Parse(mappingText.Substring(start, len)));
			// Example, E/5/7. E yields PrefixE. The first slash moves the state to EntityId. At
			// the next slash, 5 is emitted as EntityId and the state moves to FieldId. At the end,
			// 7 is emitted as FieldId.
			for (int iC = 0; iC < mappingLen; iC++)
			{
				char ch = mappingText[iC];
				switch (ch)
				{
					case 'E':
						yield return new EntityMappingPart(EntityMappingToken.PrefixE, 0);
						break;
					case 'A':
						yield return new EntityMappingPart(EntityMappingToken.LetterA, 0);
						nextEntity = EntityMappingToken.ActionId;
						start = iC + 1;
						len = 0;
						break;
					case 'I':
						if (len > 0)
							yield return makeCurrentTupleE(EntityMappingToken.EntityId);
						yield return new EntityMappingPart(EntityMappingToken.LetterI, 0);
						nextEntity = EntityMappingToken.FieldId;
						start = iC + 1;
						len = 0;
						break;
					case '/':
						if (len > 0)
							yield return makeCurrentTuple();
						// Slashes advance the state. Entity ids and field ids alternate, and after
						// A an action id is followed by a parameter id and then an entity id.
						switch (nextEntity)
						{
							case EntityMappingToken.PrefixE:
								nextEntity = EntityMappingToken.EntityId;
								break;
							case EntityMappingToken.EntityId:
								nextEntity = EntityMappingToken.FieldId;
								break;
							case EntityMappingToken.ActionId:
								nextEntity = EntityMappingToken.ParameterId;
								break;
							case EntityMappingToken.ParameterId:
								nextEntity = EntityMappingToken.EntityId;
								break;
							case EntityMappingToken.FieldId:
								nextEntity = EntityMappingToken.EntityId;
								break;
						}
						start = iC + 1;
						len = 0;
						yield return new EntityMappingPart(EntityMappingToken.Slash, 0);
						break;
					// Any character other than the handled letters, a slash or a digit throws.
					// Because this is an iterator, the exception surfaces during enumeration, not
					// at the call.
					default:
						if (ch >= '0' && ch <= '9')
							len++;
						else
							throw new InvalidOperationException();
						break;
				}
			}
			if (len > 0)
				yield return makeCurrentTuple();
		}
	}
}

/*
 * Turns an entity-mapping string into parsed parts and binds one part, the first entity id, to a
 * data reference, so the rebuilt text follows that reference's value. Text output walks the parts
 * in order. A bound slot gives the reference's value, and every other slot gives the part's own
 * value. Assignment from the database is refused, so the value can only change through the bound
 * reference.
 */
using System;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.ImportExport;

namespace JALMEFEN.DbServices.Model.SoapMappings
{
	public class EntityMappingBuilder : PxDataReference
	{
		public EntityMappingPart[] mapping;
		public PxDataReference<int>[] variableParts;
		public string oldValue;

		/// <summary>
		/// ToArray forces the lazy parser here, so malformed text throws at construction. The text
		/// must contain an entity-id part. Only the first such part's slot is bound to firstEntity,
		/// and the other slots stay null.
		/// </summary>
		public EntityMappingBuilder(string mappingText, PxDataReference<int> firstEntity)
		{
			oldValue = mappingText;
			mapping = EntityMappingEncoder.ParseMapping(mappingText).ToArray();
			variableParts = new PxDataReference<int>[mapping.Length];
			int index = -1;
			for (int i = 0; i < mapping.Length; i++)
			{
				if (mapping[i].Token == EntityMappingToken.EntityId)
				{
					index = i;
					break;
				}
			}
			variableParts[index] = firstEntity;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < mapping.Length; i++)
				sb.Append(variableParts[i] == null ? mapping[i].ToString() : variableParts[i].ToString());
			return sb.ToString();
		}

		public bool WasOldValueProvided
		{
			get { return false; }
		}

		public bool IsNewValueAssigned
		{
			get { return true; }
		}

		/// <summary>
		/// Uses GetValue for the fixed parts and GetNewValue for the bound reference. The entity-id
		/// slot therefore carries the reference's new value, while all other parts keep the value
		/// parsed from the text.
		/// </summary>
		public object GetNewValue()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < mapping.Length; i++)
				sb.Append(variableParts[i] == null ? mapping[i].GetValue() : variableParts[i].GetNewValue());
			return sb.ToString();
		}

		public object GetOldValue()
		{
			return oldValue;
		}

		/// <summary>
		/// Both setters throw rather than store anything.
		/// </summary>
		public void SetValueFromDbCounterpart(object v)
		{
			throw new InvalidOperationException("Cannot assign to an EntityMapping");
		}

		public void SetValueAssignedByDatabase(object otherValue)
		{
			throw new InvalidOperationException("Cannot assign to an EntityMapping");
		}

		public bool GenerateValueToInsert(out object toInsert, PxReferenceApplicationState state, int iCol, string rowId)
		{
			throw new InvalidOperationException("This method cannot be called by program flow!");
		}
	}
}

/*
 * Rewrites APRegister references to APInvoice inside a generic-inquiry design. It only touches
 * rows whose DesignID equals one fixed value and whose CompanyID parses to an integer above 1.
 * Upgrade walks eight element kinds in turn: relations, join conditions, where clauses, result
 * columns, filters, group-bys, sorts and navigation conditions. Attributes are read without regard
 * to name case, and the matching attribute is rewritten through XmlHelper. The loops share only
 * the anyChanged flag, so their order does not matter, and the result is true once any single
 * element was rewritten.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System;
	using System.Linq;
	using System.Xml.Linq;
	using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class GI_v28 : XmlEntityUpgrader
	{
		/// <summary>
		/// Compared with == against each element's DesignID, so a match needs the same characters
		/// in the same letter case; elements of any other design are left as they are.
		/// </summary>
		private const string _DesignID = "DE76708A-DDB0-468A-A83B-2DEFFE07CE43";

		public string EntityNameToUpgrade => "GIDesign";
		public int MaxVersionToUpgradeFrom => 20250922;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			// Relations rename ParentTable only when it is exactly APRegister; a value such as
			// APRegisterExt does not match.
			foreach (XElement relation in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GIRelation")))
			{
				string parentTable = XmlHelper.AttributeIgnoreCase(relation, "ParentTable")?.Value;
				string companyID = XmlHelper.AttributeIgnoreCase(relation, "CompanyID")?.Value;
				string designID = XmlHelper.AttributeIgnoreCase(relation, "DesignID")?.Value;

				// A missing CompanyID, a non-numeric one or the value 1 skips the row; for example
				// ParentTable="APRegister" with CompanyID="2" and the fixed DesignID becomes
				// ParentTable="APInvoice".
				if (parentTable == "APRegister" 
					&& int.TryParse(companyID, out int cid) 
					&& cid > 1 
					&& designID == _DesignID)
				{
					XmlHelper.SetAttributeValueIgnoreCase(relation, "ParentTable", "APInvoice");
					anyChanged = true;
				}
			}

			// Join conditions match by prefix, so only a ParentField starting with "APRegister."
			// is rewritten; the null test runs first because a missing attribute yields null and
			// StartsWith would throw on it.
			foreach (XElement gionField in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GIOn")))
			{
				string parentField = XmlHelper.AttributeIgnoreCase(gionField, "ParentField")?.Value;
				string companyID = XmlHelper.AttributeIgnoreCase(gionField, "CompanyID")?.Value;
				string designID = XmlHelper.AttributeIgnoreCase(gionField, "DesignID")?.Value;

				if (parentField != null 
					&& parentField.StartsWith("APRegister.") 
					&& int.TryParse(companyID, out int cid) 
					&& cid > 1 
					&& designID == _DesignID)
				{
					// Replace swaps every occurrence, not just the prefix: "APRegister.RefNbr"
					// becomes "APInvoice.RefNbr".
					XmlHelper.SetAttributeValueIgnoreCase(gionField, "ParentField", parentField.Replace("APRegister.", "APInvoice."));
					anyChanged = true;
				}
			}

			// Where clauses apply the same prefix rule to DataFieldName.
			foreach (XElement where in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GIWhere")))
			{
				string dataFieldName = XmlHelper.AttributeIgnoreCase(where, "DataFieldName")?.Value;
				string companyID = XmlHelper.AttributeIgnoreCase(where, "CompanyID")?.Value;
				string designID = XmlHelper.AttributeIgnoreCase(where, "DesignID")?.Value;

				if (dataFieldName != null 
					&& dataFieldName.StartsWith("APRegister.") 
					&& int.TryParse(companyID, out int cid) 
					&& cid > 1 
					&& designID == _DesignID)
				{
					XmlHelper.SetAttributeValueIgnoreCase(where, "DataFieldName", dataFieldName.Replace("APRegister.", "APInvoice."));
					anyChanged = true;
				}
			}

			// Result columns are tested on five attributes; a row qualifies when ObjectName is
			// APRegister or any of the four expression attributes contains "APRegister.".
			foreach (XElement result in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GIResult")))
			{
				string objectName = XmlHelper.AttributeIgnoreCase(result, "ObjectName")?.Value;
				string field = XmlHelper.AttributeIgnoreCase(result, "Field")?.Value;
				string schemaField = XmlHelper.AttributeIgnoreCase(result, "SchemaField")?.Value;
				string aggregateFunction = XmlHelper.AttributeIgnoreCase(result, "AggregateFunction")?.Value;
				string totalAggregateFunction = XmlHelper.AttributeIgnoreCase(result, "TotalAggregateFunction")?.Value;
				string companyID = XmlHelper.AttributeIgnoreCase(result, "CompanyID")?.Value;
				string designID = XmlHelper.AttributeIgnoreCase(result, "DesignID")?.Value;

				if (int.TryParse(companyID, out int cid) && cid > 1 && designID == _DesignID)
				{
					bool needsUpdate = 
						objectName == "APRegister" ||
						(field != null && field.Contains("APRegister.")) ||
						(schemaField != null && schemaField.Contains("APRegister.")) ||
						(aggregateFunction != null && aggregateFunction.Contains("APRegister.")) ||
						(totalAggregateFunction != null && totalAggregateFunction.Contains("APRegister."));

					if (needsUpdate)
					{
						// ObjectName is set to APInvoice only when it was APRegister; rows bound
						// to another table keep their ObjectName and only have their expressions rewritten.
						if (objectName == "APRegister")
						{
							XmlHelper.SetAttributeValueIgnoreCase(result, "ObjectName", "APInvoice");
						}
						
						// Once a row qualifies, each present expression attribute is passed back
						// through Replace even if it holds no APRegister reference. For example,
						// ObjectName="APRegister" with Field="APRegister.DocDate" yields
						// ObjectName="APInvoice" and Field="APInvoice.DocDate".
						if (field != null)
						{
							XmlHelper.SetAttributeValueIgnoreCase(result, "Field", 
								field.Replace("APRegister.", "APInvoice."));
						}
						
						if (schemaField != null)
						{
							XmlHelper.SetAttributeValueIgnoreCase(result, "SchemaField", 
								schemaField.Replace("APRegister.", "APInvoice."));
						}
						
						if (aggregateFunction != null)
						{
							XmlHelper.SetAttributeValueIgnoreCase(result, "AggregateFunction", 
								aggregateFunction.Replace("APRegister.", "APInvoice."));
						}
						
						if (totalAggregateFunction != null)
						{
							XmlHelper.SetAttributeValueIgnoreCase(result, "TotalAggregateFunction", 
								totalAggregateFunction.Replace("APRegister.", "APInvoice."));
						}
						
						anyChanged = true;
					}
				}
			}

			// Filters, group-bys, sorts and navigation conditions look for "APRegister." anywhere
			// in the value with Contains rather than at the start, so "Sum(APRegister.CuryDocBal)"
			// becomes "Sum(APInvoice.CuryDocBal)".
			foreach (XElement filter in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GIFilter")))
			{
				string fieldName = XmlHelper.AttributeIgnoreCase(filter, "FieldName")?.Value;
				string companyID = XmlHelper.AttributeIgnoreCase(filter, "CompanyID")?.Value;
				string designID = XmlHelper.AttributeIgnoreCase(filter, "DesignID")?.Value;

				if (fieldName != null 
					&& fieldName.Contains("APRegister.") 
					&& int.TryParse(companyID, out int cid) 
					&& cid > 1 
					&& designID == _DesignID)
				{
					XmlHelper.SetAttributeValueIgnoreCase(filter, "FieldName", 
						fieldName.Replace("APRegister.", "APInvoice."));
					anyChanged = true;
				}
			}

			// Group-by rows use the same Contains rule on DataFieldName.
			foreach (XElement groupBy in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GIGroupBy")))
			{
				string dataFieldName = XmlHelper.AttributeIgnoreCase(groupBy, "DataFieldName")?.Value;
				string companyID = XmlHelper.AttributeIgnoreCase(groupBy, "CompanyID")?.Value;
				string designID = XmlHelper.AttributeIgnoreCase(groupBy, "DesignID")?.Value;

				if (dataFieldName != null 
					&& dataFieldName.Contains("APRegister.") 
					&& int.TryParse(companyID, out int cid) 
					&& cid > 1 
					&& designID == _DesignID)
				{
					XmlHelper.SetAttributeValueIgnoreCase(groupBy, "DataFieldName", 
						dataFieldName.Replace("APRegister.", "APInvoice."));
					anyChanged = true;
				}
			}

			// Sort rows repeat the group-by rule on their own DataFieldName.
			foreach (XElement sort in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GISort")))
			{
				string dataFieldName = XmlHelper.AttributeIgnoreCase(sort, "DataFieldName")?.Value;
				string companyID = XmlHelper.AttributeIgnoreCase(sort, "CompanyID")?.Value;
				string designID = XmlHelper.AttributeIgnoreCase(sort, "DesignID")?.Value;

				if (dataFieldName != null 
					&& dataFieldName.Contains("APRegister.") 
					&& int.TryParse(companyID, out int cid) 
					&& cid > 1 
					&& designID == _DesignID)
				{
					XmlHelper.SetAttributeValueIgnoreCase(sort, "DataFieldName", 
						dataFieldName.Replace("APRegister.", "APInvoice."));
					anyChanged = true;
				}
			}

			foreach (XElement navCond in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "GINavigationCondition")))
			{
				// Values here come from GetAttributeValueIgnoreCase and are assigned straight to
				// string, unlike the ?.Value reads above.
				string dataField = XmlHelper.GetAttributeValueIgnoreCase(navCond, "DataField");
				string companyID = XmlHelper.GetAttributeValueIgnoreCase(navCond, "CompanyID");
				string designID = XmlHelper.GetAttributeValueIgnoreCase(navCond, "DesignID");

				if (dataField != null 
					&& dataField.Contains("APRegister.") 
					&& int.TryParse(companyID, out var cid) 
					&& cid > 1 
					&& designID == _DesignID)
				{
					XmlHelper.SetAttributeValueIgnoreCase(navCond, "DataField", 
						dataField.Replace("APRegister.", "APInvoice."));
					anyChanged = true;
				}
			}

			// False means none of the eight loops rewrote anything.
			return anyChanged;
		}
	}
}

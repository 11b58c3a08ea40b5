/*
 * Holds a company ID and filter GUID pair as an immutable value with field-by-field equality, so
 * rows can be compared, hashed and deconstructed. Parse turns two raw objects into that pair
 * through ParseUtils. It checks the company ID first and stops at the first value that fails,
 * returning an error built from a PivotMigrationException.
 */
using System;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	// This struct represents all pivot table filter data available in the
	// backup tables we created for "PivotTablesMigrationToNewUI".
	internal struct FilterRowData : IEquatable<FilterRowData>
	{
		public FilterRowData(int companyID, Guid filterId)
		{
			CompanyID = companyID;
			FilterID = filterId;
		}

		public int CompanyID { get; }

		public Guid FilterID { get; }

        public static ResultOrError<FilterRowData> Parse(object companyIdObj, object filterIdObj)
        {
            var companyIdRes = ParseUtils.ParseAsInt(companyIdObj);

            // Anything that is not an int fails, including a null result, and the message prints
            // "<null>" for null input.
            if (companyIdRes is not int companyID)
                return new PivotMigrationException(
                    $"Failed to parse \"{nameof(FilterRowData.CompanyID)}\" value: {companyIdObj ?? "<null>"}");

            var filterIdRes = ParseUtils.ParseAsGuid(filterIdObj);

            if (filterIdRes is not Guid filterID)
                return new PivotMigrationException(
                    $"Failed to parse \"{nameof(FilterRowData.FilterID)}\" value: {filterIdObj ?? "<null>"}");

            return new FilterRowData(companyID, filterID);
        }

		public override bool Equals(object obj)
		{
			return obj is FilterRowData other && Equals(other);
		}

		/// <summary>
		/// Must stay in step with GetHashCode, which combines the same two fields.
		/// </summary>
		public bool Equals(FilterRowData other)
		{
			return CompanyID == other.CompanyID && FilterID == other.FilterID;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(CompanyID, FilterID);
		}

		/// <summary>
		/// Enables tuple syntax such as var (companyID, filterID) = row.
		/// </summary>
		public void Deconstruct(out int companyID, out Guid filterID)
		{
			companyID = CompanyID;
			filterID = FilterID;
		}

		public override string ToString()
		{
			return $"CompanyID={CompanyID}, FilterID={FilterID}";
		}
    };
}

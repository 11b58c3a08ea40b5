/*
 * Two value-type keys name one dashboard widget row by company, dashboard and widget. One uses int
 * identifiers and the other uses Guid identifiers. Each key turns its three fields into an AND of
 * column equalities for the Condition of a Yaql command, and renders the same values as text for
 * messages.
 */
using System;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards
{
	public struct WidgetKey
	{
		public int CompanyID;
		public int DashboardID;
		public int WidgetID;

		public YaqlCondition toCondition()
		{
			return
				Yaql.and(
					Yaql.and(
						Yaql.eq(Yaql.column("CompanyID"), CompanyID),
						Yaql.eq(Yaql.column("DashboardID"), DashboardID)),
					Yaql.eq(Yaql.column("WidgetID"), WidgetID)
				);
		}

		public override string ToString()
		{
			return $"CompanyID={CompanyID}, DashboardID={DashboardID}, WidgetID={WidgetID}";
		}
	}
    /// <summary>
    /// Same shape and condition as WidgetKey, but the dashboard and widget are matched by Guid
    /// values instead of ints.
    /// </summary>
    public struct WidgetV2Key
    {
        public int CompanyID;
        public Guid DashboardID;
        public Guid WidgetID;

        public YaqlCondition ToCondition()
        {
            return
                Yaql.and(
                    Yaql.and(
                        Yaql.eq(Yaql.column("CompanyID"), CompanyID),
                        Yaql.eq(Yaql.column("DashboardID"), DashboardID)),
                    Yaql.eq(Yaql.column("WidgetID"), WidgetID)
                );
        }

        public override string ToString()
        {
            return $"CompanyID={CompanyID}, DashboardID={DashboardID}, WidgetID={WidgetID}";
        }
    }
}

using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// A batch attribute whose conditions form one group, of which any one must hold.
	/// </summary>
	public interface IChecksPointConditionAny
	{
		bool meetsCondition(PointDbmsBase point);
	}
}

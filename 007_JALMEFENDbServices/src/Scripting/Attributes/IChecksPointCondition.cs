using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// A batch attribute that lets the batch run only where the point meets its condition; all such
	/// conditions of a batch must hold.
	/// </summary>
	public interface IChecksPointCondition
	{
		bool meetsCondition(PointDbmsBase point);
	}
}

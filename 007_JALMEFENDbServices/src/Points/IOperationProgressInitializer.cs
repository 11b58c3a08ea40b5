namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// Told the number of steps of a long operation before it starts.
	/// </summary>
	public interface IOperationProgressInitializer
	{
		void InitializeProgress(int totalSteps);
	}
}

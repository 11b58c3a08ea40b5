using System;
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.DbServices.ModelSync
{
	/// <summary>
	/// Hears of the errors of a transfer between points and says how to go on after each one.
	/// </summary>
	public interface TransferOperationObserver
	{
		void ReportError(Exception ex);

		ActionOnException AskHowToRecoverFromError(Exception ex);
	}
}

using System;
using System.Threading;

namespace JALMEFEN.BulkInsert
{
    public static partial class RetryableOperation
    {
        /// <summary>
        /// Runs the operation up to attemptCount times while it throws one of the two exception
        /// types, waiting AttemptsInterval between tries; feedback gets the number of the failed
        /// try and its exception. The last failure is rethrown; other exceptions pass at once.
        /// </summary>
        public static void DoOperation<ExceptionType1, ExceptionType2>(Action operation, int attemptCount, Action<int, Exception> feedback)
        where ExceptionType1 : Exception
        where ExceptionType2 : Exception
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    operation();
                    return;
                }
                catch (Exception ex) when ((ex is ExceptionType1 || ex is ExceptionType2) && attempt < attemptCount)
                {
                    feedback?.Invoke(attempt, ex);
                    Thread.Sleep(AttemptsInterval);
                }
            }
        }
    }
}

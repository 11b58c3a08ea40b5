/*
 * Retry entry points that fill in defaults (3 attempts, Exception as the retried type) and pass
 * everything on to the two-exception-type DoOperation overload with an attempt count and an
 * optional feedback callback.
 */
using System;
using JALMEFEN.DbServices;

namespace JALMEFEN.BulkInsert
{
    public static partial class RetryableOperation
    {
        public const int AttemptsCount = 3;
        /// <summary>
        /// 1000 milliseconds, i.e. one second.
        /// </summary>
        public const int AttemptsInterval = 1000; // millis

        public static void DoOperation(Action operation)
        {
            DoOperation<Exception>(operation);
        }

        public static void DoOperation(Action operation, int attemptCount, Action<int, Exception> feedback = null)
        {
            DoOperation<Exception>(operation, attemptCount, feedback);
        }

        public static void DoOperation<ExceptionType>(Action operation)
        where ExceptionType : Exception
        {
            // A single exception type is passed as both type arguments of the two-type overload.
            DoOperation<ExceptionType, ExceptionType>(operation, AttemptsCount, null);
        }

        public static void DoOperation<ExceptionType1, ExceptionType2>(Action operation)
        where ExceptionType1 : Exception
        where ExceptionType2 : Exception
        {
            DoOperation<ExceptionType1, ExceptionType2>(operation, AttemptsCount, null);
        }

        public static void DoOperation<ExceptionType>(Action operation, int attemptCount, Action<int, Exception> feedback = null)
        where ExceptionType : Exception
        {
            DoOperation<ExceptionType, ExceptionType>(operation, attemptCount, feedback);
        }
    }
}

/*
 * Exception type for pivot migration failures, with the usual constructor set, so callers can
 * catch migration errors apart from other exceptions.
 */
using System.Runtime.Serialization;
using System;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI
{
    [Serializable]
    public class PivotMigrationException : Exception
    {
        public PivotMigrationException()
        {
        }

        public PivotMigrationException(string message) : base(message)
        {
        }

        public PivotMigrationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Called during deserialization; the base constructor restores the message and inner
        /// exception from the serialized data.
        /// </summary>
        protected PivotMigrationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

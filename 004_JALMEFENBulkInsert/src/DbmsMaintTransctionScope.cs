using System;

namespace JALMEFEN.BulkInsert
{
    /// <summary>
    /// A transaction of DbmsMaintenance; disposing it without a commit rolls the work back.
    /// </summary>
    public interface DbmsMaintTransctionScope : IDisposable
    {
    }
}

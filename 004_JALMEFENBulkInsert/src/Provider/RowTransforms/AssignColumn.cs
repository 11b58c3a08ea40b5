/*
 * Two ways to fill one named column in every row: AssignColumn writes the same stored value each
 * time, while AssignColumnFunction calls its delegate anew for each row, so the values can differ
 * from row to row.
 */
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
    public class AssignColumn<T> : AssignColumnBase<T>
    {
        private readonly T ConstValue;

        public AssignColumn(string columnName, T value = default): base(columnName) 
        {
            this.ConstValue = value;
        }

        public override T Value => this.ConstValue;
    }
    public class AssignColumnFunction<T> : AssignColumnBase<T>
    {
        private readonly System.Func<T> FnValue;

        public AssignColumnFunction(string columnName, System.Func<T> fnValue) : base(columnName)
        {
            FnValue = fnValue;
        }

        public override T Value => FnValue();
    }
}

/*
 * Point whose schema is an empty DataSchema and which reports one fixed version entry. For any
 * table name it hands out a new BlackHoleTableAdapter that discards everything written to it.
 */
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Schema;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Points.BlackHole
{
  public class PointBlackHole : Point
  {
    private readonly DataSchema emptyOne = new DataSchema();

    public IDataSchema Schema
    {
      get
      {
        return emptyOne;
      }
    }

    public IEnumerable<DataVersion> getDataVersions(bool checkDbExists = true)
    {
      yield return new DataVersion() { Version = "00.000.0000", ComponentName = "BlackHole", ComponentType = ComponentType.Primary};
    }

    /// <summary>
    /// The mode is ignored and each call creates a new adapter, so calls share no state.
    /// </summary>
    public ITableAdapter GetTable(string tableName, System.IO.FileMode mode = System.IO.FileMode.Open)
    {
      return new BlackHoleTableAdapter(tableName);
    }
  }
}

using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Schema;
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Points.DataValidator
{
  /// <summary>
  /// This is a virtual Database-Service that does neither store not retrieve any data.
  /// Based on the given data-schema any consumed data will be examined and validated whether
  /// truncations would occur or invalid values are to be inserted into typed columns.
  /// The first version of the data-scheme provided will be loaded as schema static property
  /// of this component. To validate the data of a complete environment one instance would
  /// then be constructed per primary components TableLayout and all related secondary components
  /// data would be attached. A clone of the configured schema will serve as the bases for the
  /// validator. Sizes and value constraints can be tried by the validator targets. Important is
  /// that a validator can discover components that cause problems, i.e. their structures do not
  /// match the reference at least in the Primary Layout, therefore only targets that use a
  /// reference layout should be validated. "Type" does not need to be a valid component type though.
  /// </summary>
  public class PointDataValidator : Point
  {
    private IDataSchema schema;

    /// <summary>
    /// Builds a new dictionary on each read, holding only tables whose report counted at least one
    /// problem.
    /// </summary>
    public Dictionary<string, ValidationReport> AllProblems
    {
      get
      {
        var ret = new Dictionary<string, ValidationReport>();

        foreach (var kv in validators)
        {
          if (kv.Value.Report.TotalProblemsCount > 0)
          {
            ret.Add(kv.Key, kv.Value.Report);
          }
        }

        return ret;
      }
    }

    public PointDataValidator(IDataSchema reference)
    {
      // Works on a copy so the caller's reference schema is never changed by the validator.
      var copy = new DataSchema(reference);
      // Makes GetTable hand back the schema's own tables rather than copies.
      copy.ReturnClonesInsteadOfTables = false;

      schema = copy;
    }

    public IDataSchema Schema { get { return schema; } }

    private Dictionary<string, ValidatorTableAdapter> validators = new Dictionary<string, ValidatorTableAdapter>();

    /// <summary>
    /// checkDbExists is ignored; the versions always come from the cloned schema.
    /// </summary>
    public IEnumerable<DataVersion> getDataVersions(bool checkDbExists = true)
    {
      return schema.Versions;
    }

    public ITableAdapter GetTable(string tableName, System.IO.FileMode mode = System.IO.FileMode.Open)
    {
      // Each table name keeps a single validator, so problems reported before stay in
      // AllProblems.
      ValidatorTableAdapter existing;
      if (validators.TryGetValue(tableName, out existing))
      {
        return existing;
      }
      return validators[tableName] = new ValidatorTableAdapter(schema.GetTable(tableName));
    }
  }
}

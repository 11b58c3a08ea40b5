/*
 * Collects validation problems for one table: every problem is counted, but only the first few are
 * stored with their row, their column and that column's size.
 */
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Points.DataValidator
{
  public class ValidationReport
  {
    public const int MaxProblemsToReport = 6;
    private readonly List<ValidationProblem> problems = new List<ValidationProblem>();

    public IEnumerable<ValidationProblem> Problems { get { return problems; } }

    public int TotalProblemsCount { get; private set; }

    internal bool onProblemFound(ValiadtionIssueType type, TableColumn tc, int iRow)
    {
      // With the limit of 6, a seventh problem leaves Problems at six entries while
      // TotalProblemsCount becomes 7.
      if (TotalProblemsCount < MaxProblemsToReport)
      {
        problems.Add(new ValidationProblem() { iRow = iRow, relatedColumn = tc, Type = type, iParam = tc.Size });
      }

      TotalProblemsCount++;

      // Returns false, so a caller that ends an || chain with this call gets 'not okay' as the
      // cell result.
      return false;
    }
  }
}

/*
 * Pretty-prints T-SQL with the ScriptDom parser and generator, falling back to the unchanged input
 * whenever parsing fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace JALMEFEN.BulkInsert
{
    public class SqlFormatter
    {
        public static string FormatSQL(string input, bool quotedIdentifiers)
        {
            // The SQL Server 2008 (version 100) grammar; quotedIdentifiers decides whether double
            // quotes delimit identifiers.
            TSqlParser parser = new TSql100Parser(quotedIdentifiers);

            var generator = new Sql100ScriptGenerator(new SqlScriptGeneratorOptions() { SqlVersion = SqlVersion.Sql100, KeywordCasing = KeywordCasing.Uppercase, IndentationSize = 2, AlignClauseBodies = true, IndentViewBody = true, AlignColumnDefinitionFields = true, AsKeywordOnOwnLine = true, NewLineBeforeFromClause = true, NewLineBeforeGroupByClause = true, NewLineBeforeHavingClause = true, NewLineBeforeJoinClause = true, NewLineBeforeOrderByClause = true, NewLineBeforeWhereClause = true, MultilineSelectElementsList = true });
            try
            {
                IList<ParseError> errors;
                var rdr = new StringReader(input);
                var sqlFragment = parser.Parse(rdr, out errors);
                // Output is produced only when the parse reports no errors.
                if ((errors == null) || (errors.Count <= 0))
                {
                    string res;
                    generator.GenerateScript(sqlFragment, out res);

                    var commentIndex = input.IndexOf("/* ");
                    if (commentIndex > 0)
                    {
                        var comment = input.Substring(commentIndex);
                        res = String.Format("{0}\n{1}", res, comment);

                    }
                    return res;
                }
            }
            catch
            {
            }
            // Reached on parse errors or on any exception, returning the input as given.
            return input;
        }
    }
}

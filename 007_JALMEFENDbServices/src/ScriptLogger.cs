/*
 * Writes the SQL that commands execute into a script file. Each call appends one statement. When
 * the command object differs from the previous call's, a '-- ' header with the command's text
 * comes first, after a blank line. For batch inserts, parameter placeholders in the SQL are
 * replaced by binary literals that the scripter builds from the command's parameter values, so the
 * script holds the values themselves.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices
{
    public class ScriptLogger
    {
        private readonly string _sqlFile;
        /// <summary>
        /// Compared by reference, so consecutive statements from the same command object share one
        /// header.
        /// </summary>
        private CommandBase _lastCommand;

        /// <summary>
        /// Create logger saving SQL script to the file
        /// </summary>
        /// <param name="pathName">The file to save script.If it doesn't exist, the file will be created</param>
        /// <param name="append">If true the script will be added to the end of the 'pathname'. If false, the file 'pathname' will be removed prior to saving script.</param>
        public ScriptLogger(string pathName, bool append = false)
        {
            if (string.IsNullOrWhiteSpace(pathName))
            {
                throw new ArgumentException("Pathname for sql log is invalid", "pathName");
            }
            _sqlFile = pathName;

            // With append the existing file is kept. Otherwise it is deleted here, and the first
            // saveSqlScript call creates it again.
            if (append) { return; }

            if (File.Exists(_sqlFile))
            {
                File.Delete(_sqlFile);
            }
        }

        public void saveSqlScript(string sql, CommandBase cmd, SqlScripterBase scripter)
        {
            // The file is opened and disposed on every call, which flushes each statement to disk
            // before the next call.
            using (var log = File.AppendText(_sqlFile))
            {
                if (!ReferenceEquals(_lastCommand, cmd))
                {
                    if (_lastCommand != null)
                    {
                        log.WriteLine();
                    }
                    log.Write("-- ");
                    log.WriteLine(cmd.ToString());
                    _lastCommand = cmd;
                }
                CmdInsertBatch batchCmd = cmd as CmdInsertBatch;
                if (batchCmd != null)
                {
                    saveInsertBatch(log, sql, batchCmd, scripter);
                }
                else
                {
                    log.Write(sql);
                    log.WriteLine(";");
                }
            }
        }

        private void saveInsertBatch(StreamWriter log, string sql, CmdInsertBatch cmd, SqlScripterBase scripter)
        {
            var specialChars = new char[] { '@', '\'' };
            int nextFrom = 0;
            int next = 0;
            bool insideLiteral = false;
            // A quote not preceded by a backslash toggles insideLiteral, so an '@' inside a string
            // literal is copied unchanged.
            while ((next = sql.IndexOfAny(specialChars, next)) >= 0)
            {
                var cur = sql[next];
                var prev = (next > 0) ? sql[next - 1] : '\0';
                switch (cur)
                {
                    case '\'':
                        if (prev != '\\') insideLiteral = !insideLiteral;
                        next++;
                        break;
                    case '@':
                        if (!insideLiteral)
                        {
                            log.Write(sql.Substring(nextFrom, next - nextFrom));
                            // Skips '@' and the character after it, then reads digits. For text
                            // '@x12' with next at '@', next moves to '1', 12 is read, and next
                            // ends just past '2'.
                            next += 2;
                            var byteId = readNextNum(sql, ref next);
                            // The number indexes cmd.parameters, and the scripter's literal for
                            // that value is written in place of the placeholder text.
                            log.Write(scripter.binaryLiteral(cmd.parameters[byteId]));
                            nextFrom = next;

                        }
                        else
                        {
                            next++;
                        }
                        break;
                }
            }
            // Writes everything after the last replaced placeholder, or the whole SQL if none was
            // replaced.
            log.Write(sql.Substring(nextFrom, sql.Length - nextFrom));
        }

        private int readNextNum(string from, ref int cur)
        {
            var start = cur;
            // Advances cur over consecutive digits and leaves it on the first non-digit. int.Parse
            // throws FormatException if no digit follows.
            while (from[cur] >= '0' && from[cur] <= '9')
            {
                cur++;
            }
            return int.Parse(from.Substring(start, cur - start));
        }
    }
}

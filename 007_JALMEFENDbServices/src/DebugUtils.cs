/*
 * Builds a one-line description of the current call stack for debug output. Each printed frame
 * shows its declaring type, method, file name and line number, and is prefixed by a growing run of
 * '<' marks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace JALMEFEN.DbServices
{
    public static class DebugUtils
    {
        public static string FormatTrace(int levelFrom, int depth = 3, string separator = null)
        {
            var lines = new List<string>();
            StackFrame[] frames = (new StackTrace(fNeedFileInfo: true).GetFrames());
            int maxLevel = levelFrom + depth;
            int indent = 1;
            // The pre-increment skips frame levelFrom itself. Frame 0 is FormatTrace, so levelFrom
            // 0 with depth 3 prints frames 1 to 3 with marks '<', '<<' and '<<<'. It stops early
            // if the stack is shorter.
            for (int j = levelFrom; ++j <= maxLevel && j < frames.Length; indent++)
            {
                StackFrame sf = frames[j];
                lines.Add($"{new string('<', indent)} {sf.GetMethod().DeclaringType.Name}.{sf.GetMethod().Name} @ {Path.GetFileName(sf.GetFileName())}:{sf.GetFileLineNumber()}");
            }
            return String.Join(separator??" ", lines);
        }
    }
}

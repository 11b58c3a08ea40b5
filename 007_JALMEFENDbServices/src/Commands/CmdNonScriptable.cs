/*
 * A command that contributes no SQL text: scripting yields an empty sequence, it reports itself as
 * a Select, and the description set by the caller doubles as its display text.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands {
    public class CmdNonScriptable : CommandBase {
        public virtual string Description { get; set; }

        public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
            yield break;
        }

        public override CommandType CommandType {
            get { return CommandType.Select; }
        }

        public override string ToString() {
            // Falls back to a fixed label when no description was set.
            return Description ?? "Unspecified command";
        }
    }
}

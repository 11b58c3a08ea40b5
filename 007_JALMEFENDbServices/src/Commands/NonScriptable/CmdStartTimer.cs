/*
 * A non-scriptable command that starts a stopwatch when executed. The stopwatch lives on the
 * command, so SecondsSpent can be read from it later, while the executor only writes to it.
 */
using System;
using System.Data;
using System.Diagnostics;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.DbServices.Commands.NonScriptable {
    public class CmdStartTimer : CmdNonScriptable {
        public override CommandExecutor CreateExecutor(Points.DbmsBase.PointDbmsBase point, ExecutionContext context) {
            return new StartTimerExecutor(this);
        }

        Stopwatch timer;

        public double SecondsSpent {
            get {
                if (timer != null) {
                    // Converts ticks to seconds: 25,000,000 ticks at a frequency of 10,000,000
                    // gives 2.5. Before the executor runs, the result is -1.
                    return 1.0 * timer.ElapsedTicks / Stopwatch.Frequency;
                } else {
                    return -1;
                }
            }
        }

        public override string Description {
            get {
                return "Start performance timer";
            }
            // Ignores assigned values so the fixed text always shows.
            set {
                // nothing
            }
        }


        private class StartTimerExecutor : CommandExecutor {
            private CmdStartTimer timerHolder;

            public StartTimerExecutor(CmdStartTimer cmdStartTimer) {
                this.timerHolder = cmdStartTimer;
            }


            public int? Execute(Func<IDbCommand> commandSupplier) {
                // Each run replaces the stopwatch, restarting the measurement from zero, and
                // returns 0.
                timerHolder.timer = new Stopwatch();
                timerHolder.timer.Start();
                return 0;
            }
        }
    }
}

/*
 * Stops script execution when run. If the script has SupprIO set, it instead reports "%halted"
 * through the output handler; the choice is made when GetCalc builds the step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperHalt : OperStmBase, IContextJumpOper
    {
        public OperHalt()
        {
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.CxtJmp);
            bw.Write((byte)CxtJmpT.Halt);
        }

        internal static void Calc(ExecutingContext ec)
        {
            Halt();
        }

        internal static void CalcSuppr(ExecutingContext ec)
        {
            if (ec.scr.Output != null)
            {
                ec.scr.Output("%halted");
            }
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // SupprIO is read once here, so changing it after the steps are built does not affect
            // them.
            return new[] { scr.SupprIO != null ? new Action<ExecutingContext>(CalcSuppr) : new Action<ExecutingContext>(Calc) };
        }

        public override string ToString()
        {
            string res = "";
            res = "Halt //Const";
            return res;
        }
    }
}

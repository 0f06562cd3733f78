/*
 * Pauses script execution. If the script has a susp_called callback, that callback is invoked;
 * otherwise the current thread is suspended with Thread.Suspend until it is resumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace StmParser
{
    public sealed class OperSusp : OperStmBase
    {
        public OperSusp()
        {
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.CxtJmp);
            bw.Write((byte)CxtJmpT.Susp);
        }

        internal static void Calc(ExecutingContext ec)
        {
            // The check is made on every run, so a callback set later takes effect.
            if (ec.scr.susp_called == null)
            {
                Thread.CurrentThread.Suspend();
            }
            else
            {
                ec.scr.susp_called();
            }
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        public override string ToString()
        {
            string res = "";
            res = "Susp //Const";
            return res;
        }
    }
}

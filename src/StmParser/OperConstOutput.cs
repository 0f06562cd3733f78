/*
 * Outputs fixed text, which is the form OperOutput takes once its value is a constant. It is saved
 * under the StmT.Sleep group with the ConstOutput sub-tag, followed by the text. Load reads back
 * only the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperConstOutput : OperStmBase 
    {
        public string OutputText = "";

        public OperConstOutput(string otp, StmBlock bl)
        {
            this.OutputText = otp;
            this.bl = bl;
            this.scr = bl.scr;
        }

        protected internal OperConstOutput()
        {
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.Sleep);
            bw.Write((byte)StmSubT.ConstOutput);

            // Written in BinaryWriter's length-prefixed string format, which matches ReadString in
            // Load.
            bw.Write(OutputText);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new OperConstOutput()
            {
                OutputText = br.ReadString()
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            // If the script has no Output handler, the statement does nothing.
            if (ec.scr.Output != null) { ec.scr.Output(OutputText); }
        }

        public override string ToString()
        {
            string res = "";
            res = $"Output \"{OutputText}\" //Const";
            return res;
        }
    }
}

/*
 * Outputs a string value that may depend on variables. The value starts as a dynamic value built
 * from the parameter text. Optimizing it can make it static, and at that point Simplify replaces
 * the statement with an OperConstOutput holding the text. At run time the value's own step
 * precedes Calc, which passes the value's result to the script's Output handler if one is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperOutput : OperStmBase
    {
        public InputSValue OutputValue;

        public OperOutput(StmBlock sb, string[] par)
        {
            if (par.Length < 2)
            {
                throw new InsufficientStmParamCount(sb.scr, 2, par);
            }
            this.OutputValue = new DInputSValue(par[1]);
        }

        public OperOutput(InputSValue otp, StmBlock bl)
        {
            this.OutputValue = otp;
            this.bl = bl;
            this.scr = bl.scr;
        }

        protected internal OperOutput()
        {
        }

        /// <summary>
        /// A static value becomes an OperConstOutput. The same value object keeps this instance,
        /// and any other value is wrapped in a new OperOutput.
        /// </summary>
        public StmBase Simplify(InputSValue notp)
        {
            if (notp is SInputSValue)
            {
                return new OperConstOutput(notp.res, bl);
            }
            else if (notp == OutputValue)
            {
                return this;
            }
            return new OperOutput(notp, bl);
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(OutputValue.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(OutputValue.FinalOptimize(nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return OutputValue.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.Sleep);
            bw.Write((byte)StmSubT.Output);

            // Saved after the StmT.Sleep group tag and the Output sub-tag; Load reads only the
            // value.
            OutputValue.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new OperOutput()
            {
                OutputValue = InputSValue.Load(br)
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // OutputValue's step is listed before Calc, which reads OutputValue.res.
            return new[] { OutputValue.GetCalc(), Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            if (ec.scr.Output != null) { ec.scr.Output(OutputValue.res); }
        }

        public override string ToString()
        {
            string res = "";
            res = $"Output {OutputValue}";
            return res;
        }
    }
}

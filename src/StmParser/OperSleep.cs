/*
 * Pauses for a number of milliseconds given by a numeric value that may depend on variables.
 * Optimizing the value can make it static. Simplify then converts and checks the duration and
 * swaps in an OperConstSleep, so a negative constant fails during optimization rather than at run
 * time. Otherwise the value's step is listed before Calc, which converts the value, checks it and
 * sleeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperSleep : OperStmBase
    {
        public InputNValue Duration;

        public OperSleep(StmBlock sb, string[] par)
        {
            if (par.Length < 2)
            {
                throw new InsufficientStmParamCount(sb.scr, 2, par);
            }
            this.Duration = new DInputNValue(par[1]);
        }

        public OperSleep(InputNValue l, StmBlock bl)
        {
            this.Duration = l;
            this.bl = bl;
            this.scr = bl.scr;
        }

        protected internal OperSleep()
        {
        }

        /// <summary>
        /// For a static 250 this yields OperConstSleep(250). A static -5 throws
        /// InvalidSleepLengthException with no script attached. An unchanged value keeps this
        /// instance.
        /// </summary>
        public StmBase Simplify(InputNValue nl)
        {
            if (nl is SInputNValue)
            {
                int ml = NumToInt(null, nl.res);
                if (ml < 0)
                {
                    throw new InvalidSleepLengthException(null, ml);
                }
                return new OperConstSleep(ml, this.bl);
            }
            else if (nl == Duration)
            {
                return this;
            }
            return new OperSleep(nl, this.bl);
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(Duration.Optimize(nvn, svn));
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(Duration.FinalOptimize(nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return Duration.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.Sleep);
            bw.Write((byte)StmSubT.Sleep);

            // Written after the StmT.Sleep group tag and the Sleep sub-tag; Load reads only the
            // value.
            Duration.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new OperSleep()
            {
                Duration = InputNValue.Load(br)
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new[] { Duration.GetCalc(), Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            // Applies the same non-negative rule as Simplify, but here the error is reported
            // against the running script.
            int l = NumToInt(null, Duration.res);
            if (l < 0)
            {
                throw new InvalidSleepLengthException(ec.scr, l);
            }
            Sleep(l);
        }

        public override string ToString()
        {
            string res = "";
            res = $"Sleep {Duration}";
            return res;
        }
    }
}

/*
 * Base of all statements, giving no-op defaults for optimization, saving, run-time actions and
 * variable checks. FromString picks a statement by its first word, and Load rebuilds one from the
 * two tag bytes that each statement's Save writes. ObjToStr and NumToInt are shared conversions
 * used when values are shown or used as whole numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
    public abstract class StmBase
    {
        public StmBlock bl;
        public Script scr;

        public static StmBase FromString(StmBlock bl, string first_word, string[] parts)
        {
            StmBase res;
            // Matching ignores case, and any other first word is parsed as an assignment, which
            // throws InvalidStmNameException if the line is not one.
            switch (first_word.ToLower())
            {
                case "output": res = new OperOutput(bl, parts); break;
                case "sleep": res = new OperSleep(bl, parts); break;
                case "random": res = new OperRandom(bl, parts); break;
                case "call": res = new OperCall(bl, parts); break;
                case "callif": res = new OperCallIf(bl, parts); break;
                case "return": res = new OperReturn(); break;
                case "halt": res = new OperHalt(); break;
                case "susp": res = new OperSusp(); break;
                // Directives register their effect and return null, so the caller gets no
                // statement to add.
                case "!fref": DrctFRef.Create(bl, parts); return null;
                case "!sngdef": DrctSngDef.Create(bl, parts); return null;
                default: res = new ExprStm(bl, parts); break;
            }
            // Owner block and script are set here for every statement the switch builds, including
            // those constructed without a block.
            res.bl = bl;
            res.scr = bl.scr;
            return res;
        }

        public static string ObjToStr(object o)
        {
            string res = "";
            // Doubles use Script.NumberFormat, null becomes the empty string, and other objects
            // use their own ToString.
            if (o is double d) res = d.ToString(Script.NumberFormat);
            else if (o != null) res = o.ToString();
            return res;
        }

        public static int NumToInt(Script scr, double n)
        {
            // Rejects fractions, NaN (which never equals its floor), infinities and values outside
            // int range; for example 3.0 returns 3 and 2.5 throws.
            if (n != Math.Floor(n) || n < int.MinValue || n > int.MaxValue)
                throw new NotIntegerValueException(scr, n);
            return (int)n;
        }

        public static StmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            // Both tag bytes are always read, even for types that ignore the subtype.
            var t = (StmT)br.ReadByte();
            var st = br.ReadByte();
            if (t == StmT.Expr) return ExprStm.Load(br);
            if (t == StmT.CxtJmp)
                switch ((CxtJmpT)st)
                {
                    case CxtJmpT.Call: return OperCall.Load(br, sbs);
                    case CxtJmpT.CallIf: return OperCallIf.Load(br, sbs);
                    case CxtJmpT.Return: return new OperReturn();
                    case CxtJmpT.Halt: return new OperHalt();
                    case CxtJmpT.Susp: return new OperSusp();
                }
            // Any type other than Expr, and a CxtJmp with an unknown subtype, is decided by the
            // subtype here; an unrecognized subtype is read as a random statement.
            switch ((StmSubT)st)
            {
                case StmSubT.Output: return OperOutput.Load(br);
                case StmSubT.ConstOutput: return OperConstOutput.Load(br);
                case StmSubT.Sleep: return OperSleep.Load(br);
                case StmSubT.ConstSleep: return OperConstSleep.Load(br);
                default: return OperRandom.Load(br);
            }
        }

        public virtual StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public virtual StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // Statements with no special final handling reuse the plain pass and ignore ovn.
            return Optimize(nvn, svn);
        }

        public virtual IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }

        public virtual void Save(BinaryWriter bw)
        {
        }

        public virtual IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[0];
        }

        public virtual bool DoesRewriteVar(string vn)
        {
            return false;
        }

        public virtual IEnumerable<OptExprWrapper> FindVarUsages(string vn)
        {
            // A statement uses a variable when any of its expressions lists the name among its
            // numeric, string or other variable names.
            return GetAllExprs().Where(a => a.n_vars_names.Concat(a.s_vars_names).Concat(a.o_vars_names).Contains(vn));
        }

        public virtual void CheckSngDef()
        {
        }
    }
}

/*
 * Assignment statement that parses "name=expression" and folds its expression during optimization.
 * While folding it records which variables hold a known literal value. It saves in the tagged form
 * that StmBase.Load reads back, and at run time it writes the result into the executing context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
    public sealed class ExprStm : OperStmBase
    {
        public string vname = "";
        public OptExprWrapper e;

        public ExprStm(StmBlock sb, string[] par)
        {
            // The parameters are rejoined and split only at the first "=" outside quotes and
            // parentheses, so "X1 = f(a=b)" gives the name "x1" and the expression " f(a=b)".
            var name_e = string.Join(" ", par).SmartSplit("=", 2);
            vname = name_e[0].Trim().ToLower();
            // A name must be non-empty, must not start with a digit and may contain only letters,
            // digits or underscores. A line with no top-level "=" also fails here and is reported
            // as an unknown statement under its first word.
            if (name_e.Length != 2 || vname == "" || char.IsDigit(vname[0]) || !vname.All(a => char.IsLetterOrDigit(a) || a == '_'))
            {
                throw new InvalidStmNameException(sb, par[0]);
            }
            e = OptExprWrapper.FromExpr(Expr.FromString(name_e[1]), null);
        }

        public ExprStm(string vname, OptExprWrapper e, StmBlock bl)
        {
            this.vname = vname;
            this.e = e;
            this.bl = bl;
            this.scr = bl.scr;
        }

        /// <summary>
        /// Used by Load, which fills the fields; StmBlock.Load sets bl and scr afterwards.
        /// </summary>
        protected internal ExprStm()
        {
        }

        public override void CheckSngDef()
        {
            this.scr.CheckCanOverride(vname, this.bl.fname);
        }

        /// <summary>
        /// nvn, svn and ovn hold the names whose current value is a known number, a known string
        /// or, in the final pass only, some other value. The assigned name first leaves all three
        /// sets, because the assignment replaces its old value. It is added back by the kind of the
        /// new expression, so after x=5 later calls receive x in nvn, while a null literal leaves x
        /// untracked.
        /// </summary>
        public StmBase Simplify(OptExprWrapper ne, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            var m = ne.GetMain();
            nvn.Remove(vname);
            svn.Remove(vname);
            if (ovn != null)
            {
                ovn.Remove(vname);
            }
            if (m is OptNLiteralExpr) nvn.Add(vname);
            else if (m is OptSLiteralExpr) svn.Add(vname);
            else if (!(m is OptNullLiteralExpr) && ovn != null) ovn.Add(vname);
            return new ExprStm(vname, ne, bl);
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            // The plain pass gives no ovn, so values that are neither number nor string are not
            // tracked.
            return Simplify(e.Optimize(nvn, svn), nvn, svn, null);
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new[] { e };
        }

        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            // Two tag bytes, the statement type and a zero subtype, come before the name and
            // expression; StmBase.Load reads both before calling Load.
            bw.Write((byte)StmT.Expr);
            bw.Write((byte)0);

            bw.Write(vname);
            e.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new ExprStm()
            {
                vname = br.ReadString(),
                e = OptExprWrapper.Load(br)
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            ec.SetVar(vname, e.Calc(ec.nvs, ec.svs));
        }

        public override string ToString()
        {
            string res = "";
            res = $"{vname}={e}";
            return res;
        }
    }
}

/*
 * Declares a script-wide variable from one parameter shaped like name=type or name=type:access,
 * where type is num or str and access is readonly or const=expression. The name is lower-cased and
 * the access part picks the access mode. The result is registered with the script together with
 * the defining file name.
 */
using System.Collections.Generic;
using ExprParser;

namespace StmParser
{
    public sealed class DrctSngDef : DrctStmBase
    {
        public static void Create(StmBlock bl, string[] par)
        {
            if (par.Length < 2)
            {
                throw new InsufficientStmParamCount(bl.scr, 2, par);
            }

            // For "x=num:const=2*3" the first split gives "x=num" and "const=2*3", and the second
            // split gives "x" and "num".
            string[] name_type_rest = par[1].SmartSplit(":", 2);
            string[] name_type = name_type_rest[0].SmartSplit("=", 2);
            string vname = name_type[0].ToLower();
            bool isnum;
            if (name_type[1].ToLower() == "num")
            {
                isnum = true;
            }
            else if (name_type[1].ToLower() == "str")
            {
                isnum = false;
            }
            else
            {
                throw new InvalidVarTypeException(null, name_type[1]);
            }

            object val = default;
            var acct = default(VarAccessT);
            if (name_type_rest.Length == 1)
            {
                acct = VarAccessT.none;
            }
            else if (name_type_rest[1].ToLower() == "readonly")
            {
                acct = VarAccessT.read_only;
            }
            else if (name_type_rest[1].ToLower().StartsWith("const"))
            {
                var vc_spl = name_type_rest[1].SmartSplit("=", 2);
                if (vc_spl[0].ToLower() != "const")
                {
                    throw new InvalidUseOfConstDefException(null);
                }
                if (vc_spl.Length != 2)
                {
                    throw new InvalidUseOfConstDefException(null);
                }
                var e = Expr.FromString(vc_spl[1]);
                var oe = OptExprWrapper.FromExpr(e, null);
                // Known constants are substituted before optimizing with empty name sets. Anything
                // that is still not a literal after that is rejected below.
                bl.scr.ReplaceAllConstsFor(oe);
                var oev = oe.Optimize(new HashSet<string>(), new HashSet<string>()).GetMain();
                if (!(oev is IOptLiteralExpr))
                {
                    throw new ConstExprExpectedException(vc_spl[1], oev);
                }
                val = oev.GetRes();
                // A constant's kind follows its value rather than the declared type: a double
                // makes it numeric, and anything else makes it a string.
                isnum = val is double;
                acct = VarAccessT.init_only;
            }
            else
            {
                throw new InvalidVarAccessTypeException(null, name_type_rest[1]);
            }

            bl.scr.AddSngDef(vname, isnum, val, acct, bl.fname);
        }
    }
}

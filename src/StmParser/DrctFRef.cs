/*
 * Pulls further script files into the current script: each argument after the directive name is
 * parsed and optimized, must reduce to a literal, and is then read as a file path.
 */
using System.Linq;
using ExprParser;

namespace StmParser
{
    public sealed class DrctFRef : DrctStmBase
    {
        public static void Create(StmBlock bl, string[] par)
        {
            foreach (string txt in par.Skip(1))
            {
                var e = OptExprWrapper.FromExpr(Expr.FromString(txt), null).GetMain();
                e = e.Optimize() as OptExprBase;
                if (!(e is IOptLiteralExpr))
                {
                    throw new ConstExprExpectedException(txt, e);
                }
                // Relative paths resolve against the directory of the including file.
                bl.scr.ReadFile(null, System.IO.Path.GetFullPath(Script.CombinePaths(System.IO.Path.GetDirectoryName(bl.fname), StmBase.ObjToStr(e.GetRes()))));
            }
        }
    }
}

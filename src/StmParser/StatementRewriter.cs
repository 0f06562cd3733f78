/*
 * Wraps one StmBase statement, asks it whether it rewrites a named variable, and pairs it with an
 * optional expression in a tuple.
 */
using System;

using ExprParser;

namespace StmParser
{
    public class StatementRewriter
    {
        public StmBase Statement;
        public void InitState() {
        }
        
        public bool IsVarRewritten(string name)
        {
            bool result;
            // Delegates to the statement, so Statement must be set first; InitState leaves it
            // unassigned.
            result = Statement.DoesRewriteVar(name);
            return result;
        }
        public Tuple<StmBase, OptExprWrapper> PairWithOptExpr(OptExprWrapper expr)
        {
            Tuple<StmBase,OptExprWrapper> result;
            result = Tuple.Create(Statement, expr);
            return result;
        }
        public StatementRewriter() : base() 
        {InitState();
        }
    }
}

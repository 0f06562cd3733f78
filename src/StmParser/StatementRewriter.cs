using System;

using ExprParser;

namespace StmParser
{
    public class StatementRewriter
    {
        public StmParser.StmBase Statement;
        public void InitState() {{
        }}
        
        public bool IsVarRewritten(string name)
        {
            bool result;
            string varName = name;
            result = Statement.DoesRewriteVar(varName);
            return result;
        }
        public bool IsVarRewrittenAlt(string name)
        {
            bool result;
            string varName = name;
            result = Statement.DoesRewriteVar(varName);
            return result;
        }
        public bool IsVarRewrittenCheck(string name)
        {
            bool result;
            string varName = name;
            result = Statement.DoesRewriteVar(varName);
            return result;
        }
        public Tuple<StmParser.StmBase, ExprParser.OptExprWrapper> PairWithOptExpr(ExprParser.OptExprWrapper expr)
        {
            Tuple<StmParser.StmBase,ExprParser.OptExprWrapper> result;
            OptExprWrapper optExpr = expr;
            result = Tuple.Create(Statement, optExpr);
            return result;
        }
        public StatementRewriter() : base() 
        {InitState();
        }
    }
};

/*
 * Small helpers that carry optimization state. The two optimizer classes hold name sets so that a
 * statement's optimize method can be passed as a one-argument function, as OperCallIf.Simplify
 * does. The filter selects every statement other than a chosen one.
 */
using System.Collections.Generic;

namespace StmParser
{
    public class ExprStmFilter
    {
        public ExprStm ExprStatement;

        public bool IsNotExprStatement(StmBase a)
        {
            bool res;
            res = a != ExprStatement;
            return res;
        }
    }

    public class StmOptimizer
    {
        public HashSet<string> NumVarNames;
        public HashSet<string> StrVarNames;

        /// <summary>
        /// Stores the given sets, not copies, so optimizing through this object updates the
        /// caller's sets.
        /// </summary>
        public StmOptimizer(HashSet<string> _nvn, HashSet<string> _svn)
        {
            NumVarNames = _nvn;
            StrVarNames = _svn;
        }

        public StmBase OptimizeStm(StmBase a)
        {
            StmBase res;
            res = a.Optimize(NumVarNames, StrVarNames);
            return res;
        }
    }

    public class FinalStmOptimizer
    {
        public HashSet<string> NumVarNames;
        public HashSet<string> StrVarNames;
        public HashSet<string> OwnedVarNames;

        /// <summary>
        /// Holds the caller's sets as given, including the owned names.
        /// </summary>
        public FinalStmOptimizer(HashSet<string> _nvn, HashSet<string> _svn, HashSet<string> _ovn)
        {
            NumVarNames = _nvn;
            StrVarNames = _svn;
            OwnedVarNames = _ovn;
        }

        public StmBase FinalOptimizeStm(StmBase a)
        {
            StmBase res;
            res = a.FinalOptimize(NumVarNames, StrVarNames, OwnedVarNames);
            return res;
        }
    }
}

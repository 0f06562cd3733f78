/*
 * Ends the current block. It has no run-time step, and optimizing it clears the block's successor.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    public sealed class OperReturn : OperStmBase, IContextJumpOper
    {
        public OperReturn()
        {
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.CxtJmp);
            bw.Write((byte)CxtJmpT.Return);
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            // Clearing next leaves the block with no successor, and null is returned in place of a
            // statement.
            bl.next = null;
            StmBase res = null;
            return res;
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { };
        }

        public override string ToString()
        {
            string res = "";
            res = "Return //Const";
            return res;
        }
    }
}

/*
 * Call statement with a fixed target block. At run time it records the block after the caller as
 * the return point and jumps to the target. It saves with the same tags as a call, so StmBase.Load
 * restores it through OperCall.Load.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    public sealed class OperConstCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlock CalledBlock;

        public OperConstCall(StmBlock called, StmBlock bl)
        {
            this.CalledBlock = called;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new[] { GetRef() };
        }

        /// <summary>
        /// The reference is made relative to the calling block's file, and that file decides
        /// whether Save writes an index or a path.
        /// </summary>
        internal StaticStmBlockRef GetRef()
        {
            return new StaticStmBlockRef(CalledBlock, bl.fname);
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.CxtJmp);
            bw.Write((byte)CxtJmpT.Call);

            GetRef().Save(bw);
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            // Push runs first, so a call that is nested too deep throws before the jump;
            // ExecuteNext pops bl.next once the called chain has no successor.
            ec.Push(bl.next);
            ec.next = CalledBlock;
        }

        public override string ToString()
        {
            string res = "";
            res = $"Call {GetRef()}";
            return res;
        }
    }
}

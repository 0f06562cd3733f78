/*
 * A call statement: when run, it pushes the block that follows the current one and makes the
 * called block the next to execute. The target starts as a dynamic reference built from the
 * parameter text. Optimize and FinalOptimize refine that reference, and Simplify turns the call
 * into an OperConstCall once the reference is static. Save writes the context-jump tag, the Call
 * sub-tag and the reference; Load reads only the reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperCall : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        public StmBlockRef CalledBlock;

        public OperCall(StmBlock sb, string[] par)
        {
            if (par.Length < 2)
            {
                throw new InsufficientStmParamCount(sb.scr, 2, par);
            }
            CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1]));
        }

        public OperCall(StmBlockRef CalledBlock, StmBlock bl)
        {
            this.CalledBlock = CalledBlock;
            this.bl = bl;
            this.scr = bl.scr;
        }

        protected internal OperCall()
        {
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new[] { CalledBlock };
        }

        /// <summary>
        /// A static reference yields an OperConstCall. An unchanged reference (the same object)
        /// keeps this instance; otherwise a new call wraps the new reference.
        /// </summary>
        public StmBase Simplify(StmBlockRef nCalledBlock)
        {
            if (nCalledBlock is StaticStmBlockRef { bl: var bl })
            {
                return new OperConstCall(bl, this.bl);
            }
            else if (CalledBlock == nCalledBlock)
            {
                return this;
            }
            return new OperCall(nCalledBlock, this.bl);
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(CalledBlock.Optimize(bl, nvn, svn));
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(CalledBlock.FinalOptimize(bl, nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.CxtJmp);
            bw.Write((byte)CxtJmpT.Call);

            CalledBlock.Save(bw);
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            return new OperCall()
            {
                CalledBlock = StmBlockRef.Load(br, sbs),
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // The reference's own step is listed before Calc, which then asks that reference for
            // the block.
            return new[] { CalledBlock.GetCalc(), Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            // Pushed first so a later return resumes after the calling block.
            ec.Push(bl.next);
            ec.next = CalledBlock.GetBlock(ec.curr);
        }

        public override string ToString()
        {
            string res = "";
            res = $"Call {CalledBlock}";
            return res;
        }
    }
}

/*
 * A block is a run of statements with a label, a source file and a link to the next block, and
 * unlabeled blocks carry on from the block before them. Seal turns the statements into the action
 * array that ExecutingContext runs, so it must be called again whenever stms changes.
 * GetBlockChain merges a chain of blocks into one optimized statement list. Save and Load write
 * the chain with unlabeled successors inline and labeled ones as references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StmParser
{
    public sealed class StmBlock
    {
        public Script scr;
        public string lbl = "";
        public string fname = "";
        public List<StmBase> stms = new List<StmBase>();
        public StmBlock next;
        public bool StartPos;
        /// <summary>
        /// Stays empty until Seal runs, so a block that is never sealed runs no actions.
        /// </summary>
        internal Action<ExecutingContext>[] calc = new Action<ExecutingContext>[0];

        public StmBlock(Script scr)
        {
            this.scr = scr;
        }

        public void Seal()
        {
            // Each statement may give zero or more actions, and they are kept in statement order.
            calc = stms.SelectMany(a => a.GetCalc()).ToArray();
        }

        public IEnumerable<StmBlockRef> GetAllFRefs()
        {
            var res = new List<StmBlockRef>();
            var passed = new HashSet<StmBlock>();
            // Walks this block and its unlabeled successors and stops at a labeled block or at a
            // block already seen, so a cycle ends the walk.
            for (var b = this; b != null && (b == this || b.lbl == "") && passed.Add(b); b = b.next)
                res.AddRange(b.stms.OfType<IFileRefStm>().SelectMany(a => a.GetRefs()));
            return res;
        }

        public IEnumerable<StmBase> EnumrNextStms()
        {
            var passed = new HashSet<StmBlock>();
            for (var b = this; b != null; b = b.next)
            {
                if (!passed.Add(b)) yield break;
                foreach (var s in b.stms)
                {
                    yield return s;
                    // A null is yielded after each call statement and once at the end of the
                    // sequence.
                    if (s is ICallOper) yield return null;
                }
            }
            yield return null;
        }

        /// <summary>
        /// Appends optimized statements from this block and its successors to stms and records in
        /// starts the index where each block's statements begin. It also sets this block's next to
        /// where the merged run continues, and the sets of known values carry across merged blocks.
        /// It returns EndlessNeeded when the chain loops back to this block and AlreadyPassed when
        /// it reaches another visited block. It returns NeededBlock when it stops at a call or at a
        /// block a reference may target, and EmptyNext at the end of the chain.
        /// </summary>
        public BlockGetResult GetBlockChain(List<StmBlock> passed, List<StmBase> stms, List<int> starts, bool final)
        {
            var nvn = new HashSet<string>();
            var svn = new HashSet<string>();
            var ovn = final ? new HashSet<string>() : null;
            // A dynamic reference could name any block, so if one exists the merge stops at every
            // successor, as checked below.
            var frefs = scr.Blocks.Values.SelectMany(a => a.GetAllFRefs()).ToList();
            var b = this;
            while (true)
            {
                if (passed.Contains(b))
                {
                    next = b == this ? this : null;
                    return b == this ? BlockGetResult.EndlessNeeded : BlockGetResult.AlreadyPassed;
                }
                passed.Add(b);
                starts.Add(stms.Count);
                foreach (var s in b.stms)
                {
                    var o = final ? s.FinalOptimize(nvn, svn, ovn) : s.Optimize(nvn, svn);
                    // An optimizer that returns null drops the statement.
                    if (o == null) continue;
                    // Merged statements now belong to this block.
                    o.bl = this;
                    o.scr = scr;
                    stms.Add(o);
                    if (o is ICallOper)
                    {
                        // The block after the call becomes the return point. It is optimized on
                        // its own with fresh sets, so values known before the call are not assumed
                        // after it, and then its statements are replaced and it is sealed.
                        next = b.next;
                        var rst = new List<StmBase>();
                        next.GetBlockChain(new List<StmBlock>(), rst, new List<int>(), false);
                        next.stms = rst;
                        next.Seal();
                        return BlockGetResult.NeededBlock;
                    }
                }
                if (b.next == null)
                {
                    next = null;
                    return BlockGetResult.EmptyNext;
                }
                // A successor that is this block is left for the visited check. Otherwise a block
                // named by a static reference, or any successor at all once a dynamic reference
                // exists, must stay a separate target.
                if (b.next != this && frefs.Any(a => !(a is StaticStmBlockRef s) || s.bl == b.next))
                {
                    next = b.next;
                    return BlockGetResult.NeededBlock;
                }
                b = b.next;
            }
        }

        public void Save(BinaryWriter bw)
        {
            bw.Write(StartPos);
            bw.Write(stms.Count);
            foreach (var s in stms)
                s.Save(bw);
            // Tag 0 means no successor, tag 1 an unlabeled successor written inline and
            // recursively, and tag 2 a labeled successor written as a reference.
            if (next == null) bw.Write((byte)0);
            else if (next.lbl == "")
            {
                bw.Write((byte)1);
                next.Save(bw);
            }
            else
            {
                bw.Write((byte)2);
                new StaticStmBlockRef(next, fname).Save(bw);
            }
        }

        public void Load(BinaryReader br, StmBlock[] sbs)
        {
            StartPos = br.ReadBoolean();
            int k = br.ReadInt32();
            for (int i = 0; i < k; i++)
            {
                var s = StmBase.Load(br, sbs);
                s.bl = this;
                s.scr = scr;
                stms.Add(s);
            }
            // Mirrors Save, and an inline successor takes this block's file.
            switch (br.ReadByte())
            {
                case 1:
                    next = new StmBlock(scr) { fname = fname };
                    next.Load(br, sbs);
                    break;
                case 2:
                    next = StmBlockRef.Load(br, sbs).GetBlock(this);
                    break;
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            var passed = new HashSet<StmBlock>();
            var b = this;
            for (; b != null && (b == this || b.lbl == "") && passed.Add(b); b = b.next)
                foreach (var s in b.stms)
                    sb.Append(s).Append("\n");
            // Reports where the printed chain continues: the label, or ^ when it comes back to an
            // unlabeled block already printed.
            if (b != null) sb.Append($"//Next {(b.lbl == "" ? "^" : b.lbl)}\n");
            return sb.ToString().TrimEnd('\n');
        }
    }
}

/*
 * References from statements to blocks. A static reference holds the block itself, and a dynamic
 * one holds a string value that names it and is resolved when needed. Optimization turns a dynamic
 * reference whose string becomes a literal into a static one. Save writes tag 1 and an index for a
 * block in the same file and otherwise tag 2 with a string, which Load reads back as a dynamic
 * reference resolved by FindBlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
    public abstract class StmBlockRef
    {
        public abstract StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn);

        public abstract StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);

        public abstract IEnumerable<OptExprWrapper> GetAllExprs();

        public abstract void Save(BinaryWriter bw);

        public static StmBlockRef Load(BinaryReader br, StmBlock[] sbs)
        {
            // sbs holds the blocks of the file being loaded, indexed as StaticStmBlockRef.Save
            // wrote them, and the first block's file becomes the reference's file.
            if (br.ReadByte() == 1) return new StaticStmBlockRef(sbs[br.ReadInt32()], sbs[0].fname);
            return new DynamicStmBlockRef(InputSValue.Load(br));
        }

        public abstract Action<ExecutingContext> GetCalc();

        public abstract StmBlock GetBlock(StmBlock curr);
    }

    public sealed class StaticStmBlockRef : StmBlockRef
    {
        public StmBlock bl;
        public string fname;

        public StaticStmBlockRef(StmBlock bl, string fname)
        {
            this.bl = bl;
            this.fname = fname;
        }

        public override StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public override StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }

        public override void Save(BinaryWriter bw)
        {
            if (bl.fname == fname)
            {
                bw.Write((byte)1);
                // The index is the block's position among this file's blocks in scr.Blocks
                // enumeration order, so loading must build sbs in that same order.
                bw.Write(bl.scr.Blocks.Values.Where(a => a.fname == fname).ToList().IndexOf(bl));
            }
            else
            {
                bw.Write((byte)2);
                // A block in another file is written as a fixed string, the path relative to the
                // referring file's directory followed by the label, and it loads back as a dynamic
                // reference.
                var path = Script.GetRelativePath(System.IO.Path.GetDirectoryName(fname), bl.fname);
                new SInputSValue() { res = path + bl.lbl }.Save(bw);
            }
        }

        public override Action<ExecutingContext> GetCalc()
        {
            return ec => { };
        }

        /// <summary>
        /// curr is not needed, because the block is already known.
        /// </summary>
        public override StmBlock GetBlock(StmBlock curr)
        {
            return bl;
        }

        public override string ToString()
        {
            string res = "";
            // Shows the path relative to the main script path, followed by the label.
            res = $"\"{Script.GetRelativePath(bl.scr.main_path, bl.fname)}{bl.lbl}\"";
            return res;
        }
    }

    public sealed class DynamicStmBlockRef : StmBlockRef
    {
        public InputSValue s;

        public DynamicStmBlockRef(InputSValue s)
        {
            this.s = s;
        }

        public StmBlockRef Simplify(StmBlock bl, InputSValue ns)
        {
            if (ns is SInputSValue)
            {
                // A constant target is resolved now against the block holding the statement, which
                // may load another file.
                return new StaticStmBlockRef(FindBlock(bl, ns.res), bl.fname);
            }
            return new DynamicStmBlockRef(ns);
        }

        public override StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(bl, s.Optimize(nvn, svn));
        }

        public override StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(bl, s.FinalOptimize(nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return s.GetAllExprs();
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            s.Save(bw);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            // Returns the action that refreshes s.res, which must run before GetBlock reads that
            // value.
            return s.GetCalc();
        }

        public override StmBlock GetBlock(StmBlock curr)
        {
            return FindBlock(curr, s.res);
        }

        internal static StmBlock FindBlock(StmBlock curr, string lbl)
        {
            // Splits at the first '#', and the part before it is a path, with an empty part
            // meaning the current file. So "#loop" looks up the current file's path plus "#loop",
            // while "lib.txt" with no '#' looks up the full path of lib.txt plus "#", the block
            // with an empty label.
            var parts = lbl.Split(new[] { '#' }, 2);
            var fname = parts[0] == "" ? curr.fname : Path.GetFullPath(Script.CombinePaths(Path.GetDirectoryName(curr.fname), parts[0]));
            var key = fname + "#" + (parts.Length == 2 ? parts[1] : "");
            if (!curr.scr.Blocks.ContainsKey(key) && curr.scr.LoadedFiles != null)
            {
                curr.scr.ReadFile(null, fname);
                curr.scr.AllCheckSngDef();
            }
            if (!curr.scr.Blocks.ContainsKey(key)) throw new EntryPointNotFoundException(curr, lbl);
            return curr.scr.Blocks[key];
        }

        public override bool Equals(object obj)
        {
            // Two dynamic references are equal when their values print the same, and the hash uses
            // the same text so that it agrees with Equals.
            return obj is DynamicStmBlockRef d && d.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return s.ToString();
        }
    }
}

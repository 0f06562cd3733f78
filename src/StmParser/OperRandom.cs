/*
 * Stores a random number in a named variable. During optimization the variable is recorded as
 * numeric and dropped from the string set; in the final pass it is also dropped from the owned
 * set. Later statements therefore treat it as a number. CheckSngDef asks the script whether this
 * file may overwrite the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperRandom : OperStmBase
    {
        public string vname = "";

        public OperRandom(StmBlock sb, string[] par)
        {
            if (par.Length < 2)
            {
                throw new InsufficientStmParamCount(sb.scr, 2, par);
            }
            // The name is lower-cased, in the same way that declared variable names are.
            this.vname = par[1].ToLower();
        }

        protected internal OperRandom()
        {
        }

        public override void CheckSngDef()
        {
            this.scr.CheckCanOverride(vname, this.bl.fname);
        }

        /// <summary>
        /// Mutates the given sets in place and always returns this statement unchanged. ovn is null
        /// during the non-final pass.
        /// </summary>
        public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            nvn.Add(vname);
            svn.Remove(vname);
            if (ovn != null)
            {
                ovn.Remove(vname);
            }
            return this;
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(nvn, svn, null);
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(nvn, svn, ovn);
        }

        /// <summary>
        /// Uses ordinal string equality, so vn must already be lower-case to match.
        /// </summary>
        public override bool DoesRewriteVar(string vn)
        {
            return vname == vn;
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.Sleep);
            bw.Write((byte)StmSubT.Random);

            bw.Write(vname);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new OperRandom()
            {
                vname = br.ReadString()
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            ec.SetVar(vname, Random());
        }

        public override string ToString()
        {
            string res = "";
            res = $"Random {vname} //Const";
            return res;
        }
    }
}

/*
 * Pauses for a fixed number of milliseconds, which is the form OperSleep becomes when its duration
 * is a constant. Save writes the group tag and sub-tag, then the count, and Load reads the count
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperConstSleep : OperStmBase
    {
        /// <summary>
        /// Not checked here; OperSleep.Simplify rejects negative values before building this
        /// statement.
        /// </summary>
        public int Milliseconds;

        public OperConstSleep(int l, StmBlock bl)
        {
            this.Milliseconds = l;
            this.bl = bl;
            this.scr = bl.scr;
        }

        protected internal OperConstSleep()
        {
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.Sleep);
            bw.Write((byte)StmSubT.ConstSleep);

            // Written as a 32-bit integer so that ReadInt32 in Load reads it back.
            bw.Write(Milliseconds);
        }

        public static OperStmBase Load(BinaryReader br)
        {
            return new OperConstSleep()
            {
                Milliseconds = br.ReadInt32()
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[] { Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            Sleep(Milliseconds);
        }

        public override string ToString()
        {
            string res = "";
            res = $"Sleep {Milliseconds} //Const";
            return res;
        }
    }
}

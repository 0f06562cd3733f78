/*
 * Run-time state of one script execution: the current block, the block to run next, numeric and
 * string variables, and a stack of return blocks. ExecuteNext runs every action of the current
 * block and then moves on. Call actions change next and store a return point through Push.
 */
using System;
using System.Collections.Generic;

namespace StmParser
{
    public sealed class ExecutingContext
    {
        public Script scr;
        public StmBlock curr;
        public StmBlock next;
        public Dictionary<string, double> nvs = new Dictionary<string, double>();
        public Dictionary<string, string> svs = new Dictionary<string, string>();
        internal Stack<StmBlock> stack = new Stack<StmBlock>();
        internal int max_depth;

        public ExecutingContext(Script scr, StmBlock curr, int max_depth)
        {
            this.scr = scr;
            this.curr = curr;
            this.max_depth = max_depth;
        }

        public void Push(StmBlock bl)
        {
            // The check comes before the push, so at most max_depth return points are stored; with
            // max_depth 2 a third nested call throws.
            if (stack.Count >= max_depth) throw new InsufficientExecutionStackException($"More than {max_depth} nested calls");
            stack.Push(bl);
        }

        public bool ExecuteNext()
        {
            // By default execution falls through to the linked block; the actions run below may
            // replace next, as a call does.
            next = curr.next;
            foreach (var a in curr.calc)
                a(this);
            if (next == null)
            {
                // When there is no successor and nothing to return to, execution ends; otherwise
                // it resumes at the block pushed by the latest call.
                if (stack.Count == 0) return false;
                next = stack.Pop();
            }
            curr = next;
            return true;
        }

        public void SetVar(string vname, object val)
        {
            // Clearing both maps keeps each name in at most one of them; a value that is neither a
            // double nor a string, such as null, leaves the variable unset.
            nvs.Remove(vname);
            svs.Remove(vname);
            if (val is double d) nvs[vname] = d;
            else if (val is string s) svs[vname] = s;
        }
    }
}

/*
 * Shared types for the statement parser: callback delegates, enums whose numbers serve as byte
 * tags in saved scripts, and marker interfaces that classify statements. It also holds SmartSplit,
 * the quote- and parenthesis-aware splitter used when parsing statement text.
 */
using System.Collections.Generic;
using System.Text;

namespace StmParser
{
    public delegate void OutputHandler(string s);
    public delegate void SuspendedCallSet();
    public delegate void StopCallback();

    public sealed class SuppressedIOData
    {
    }

    public enum VarAccessT { none, read_only, init_only }
    public enum BlockGetResult { NeededBlock, EndlessNeeded, Endless, EmptyNext, AlreadyPassed }
    public enum comprT { equ = 1, less = 2, more = 3 }
    /// <summary>
    /// These numbers are written to and read from saved files, so changing them breaks loading of
    /// files saved with the old values.
    /// </summary>
    public enum StmT { Expr = 1, CxtJmp = 2, Sleep = 3 }
    public enum CxtJmpT { Call = 1, CallIf = 2, Return = 3, Halt = 4, Susp = 5 }
    public enum StmSubT { Output = 1, ConstOutput = 2, Sleep = 3, ConstSleep = 4, Random = 5 }

    /// <summary>
    /// Marks a statement that calls another block; GetBlockChain stops merging at it and
    /// EnumrNextStms yields a null after it.
    /// </summary>
    public interface ICallOper
    {
    }

    public interface IJumpCallOper
    {
    }

    public interface IContextJumpOper
    {
    }

    /// <summary>
    /// Implemented by statements whose block references GetAllFRefs collects.
    /// </summary>
    public interface IFileRefStm
    {
        IEnumerable<StmBlockRef> GetRefs();
    }

    public abstract class OperStmBase : StmBase
    {
    }

    public abstract class DrctStmBase : StmBase
    {
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Splits s at separator only outside double quotes and parentheses, into at most count
        /// pieces, and keeps the quotes in the output. For example a=f(b=c)="x=y" with count 3
        /// gives a, f(b=c) and "x=y", and a count of zero or less never stops splitting.
        /// </summary>
        public static string[] SmartSplit(this string s, string separator, int count)
        {
            var res = new List<string>();
            var sb = new StringBuilder();
            bool in_str = false;
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (!in_str && depth == 0 && res.Count + 1 != count && string.CompareOrdinal(s, i, separator, 0, separator.Length) == 0)
                {
                    res.Add(sb.ToString());
                    sb.Clear();
                    i += separator.Length - 1;
                    continue;
                }
                var c = s[i];
                if (c == '"') in_str = !in_str;
                else if (!in_str && c == '(') depth++;
                else if (!in_str && c == ')') depth--;
                sb.Append(c);
            }
            res.Add(sb.ToString());
            return res.ToArray();
        }
    }
}

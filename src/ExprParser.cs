/*
 * Parses arithmetic and text expressions into a tree of nodes, folds constant parts, evaluates the
 * tree against variable tables and stores it in a binary form. ExprReader is a recursive-descent
 * parser that turns a string into nodes, and Expr only holds its result. Each node kind implements
 * four operations: Opt rebuilds the subtree while a callback decides what each variable becomes,
 * Calc evaluates it, Save writes tag bytes that Load reads back, and ToString prints it with just
 * enough parentheses to keep its grouping. OptExprWrapper drives Opt with substitution rules and
 * sorts the surviving variable names into numeric, text and other lists that travel with the tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ExprParser
{
    public sealed class Expr
    {
        /// <summary>
        /// Parsed tree, not yet folded; OptExprWrapper.FromExpr reads it.
        /// </summary>
        internal OptExprBase main;

        public static Expr FromString(string text)
        {
            return new Expr() { main = new ExprReader(text).ReadAll() };
        }
    }

    public interface IOptSimpleExpr
    {
    }

    public interface IOptLiteralExpr : IOptSimpleExpr
    {
    }

    public abstract class OptExprBase
    {
        /// <summary>
        /// Rebuilds the tree with constant subtrees folded, keeping each variable as it is.
        /// </summary>
        public OptExprBase Optimize()
        {
            return Opt(n => new OptVarExpr(n));
        }

        /// <summary>
        /// Only literal nodes override this; OptBinExpr.Opt checks for IOptLiteralExpr before
        /// calling it.
        /// </summary>
        public virtual object GetRes()
        {
            throw new InvalidOperationException($"Expression {this} is not a constant");
        }

        /// <summary>
        /// Binding strength used by Wrap: 1 for + and -, 2 for * and /, 3 for negation and 4 for
        /// leaves. Leaves are never put in parentheses, since no caller asks for more than 3.
        /// </summary>
        internal virtual int Prec
        {
            get { return 4; }
        }

        /// <summary>
        /// Returns a new tree; f receives each variable name and returns the node to put in its
        /// place.
        /// </summary>
        internal abstract OptExprBase Opt(Func<string, OptExprBase> f);

        /// <summary>
        /// Evaluates to a double, a string or null; nvs holds numeric variables and svs text ones.
        /// </summary>
        internal abstract object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs);

        internal abstract void Save(BinaryWriter bw);

        internal string Wrap(int prec)
        {
            // Parenthesizes when this node binds more loosely than its context requires: in
            // a-(b+c) the right operand has Prec 1 but is asked for 2, so it prints as (b+c).
            return Prec < prec ? $"({this})" : ToString();
        }

        internal static OptExprBase Lit(object o)
        {
            OptExprBase res;
            // Turns a computed value back into a node: a double or a string gives the matching
            // literal, and anything else, including null, gives a null literal.
            if (o is double d) res = new OptNLiteralExpr(d);
            else if (o is string s) res = new OptSLiteralExpr(s);
            else res = new OptNullLiteralExpr();
            return res;
        }

        internal static OptExprBase Load(BinaryReader br)
        {
            // Tag bytes 1 to 6 match those written by the Save overrides. A binary node reads its
            // operator, then its left and right subtrees in argument order, which is the order
            // Save writes them.
            var t = br.ReadByte();
            switch (t)
            {
                case 1: return new OptNLiteralExpr(br.ReadDouble());
                case 2: return new OptSLiteralExpr(br.ReadString());
                case 3: return new OptNullLiteralExpr();
                case 4: return new OptVarExpr(br.ReadString());
                case 5: return new OptBinExpr((char)br.ReadByte(), Load(br), Load(br));
                case 6: return new OptNegExpr(Load(br));
                default: throw new InvalidDataException($"Unknown expression node type {t}");
            }
        }
    }

    public abstract class OptLiteralExpr : OptExprBase, IOptLiteralExpr
    {
        /// <summary>
        /// Holds a double, a string, or null for OptNullLiteralExpr, which never sets it.
        /// </summary>
        internal object val;

        public override object GetRes()
        {
            return val;
        }

        internal override OptExprBase Opt(Func<string, OptExprBase> f)
        {
            // A literal contains no variables, so f is not called; Lit gives a fresh node of the
            // same kind.
            return Lit(val);
        }

        internal override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
        {
            return val;
        }

        internal override void Save(BinaryWriter bw)
        {
            if (val is double d)
            {
                bw.Write((byte)1);
                bw.Write(d);
            }
            else if (val is string s)
            {
                bw.Write((byte)2);
                bw.Write(s);
            }
            else bw.Write((byte)3);
        }

        public override string ToString()
        {
            // NaN and the infinities print as divisions by zero, which evaluate back to them, and
            // "R" keeps enough digits to round-trip the double. Text is put in quotes as it is,
            // and a null literal prints as null.
            string res = "null";
            if (val is string) res = $"\"{val}\"";
            else if (val is double d)
            {
                if (double.IsNaN(d)) res = "(0/0)";
                else if (double.IsInfinity(d)) res = d > 0 ? "(1/0)" : "(-1/0)";
                else res = d.ToString("R", StmParser.Script.NumberFormat);
            }
            return res;
        }
    }

    public sealed class OptNLiteralExpr : OptLiteralExpr
    {
        public OptNLiteralExpr(double val)
        {
            this.val = val;
        }
    }

    public sealed class OptSLiteralExpr : OptLiteralExpr
    {
        public OptSLiteralExpr(string val)
        {
            this.val = val;
        }
    }

    public sealed class OptNullLiteralExpr : OptLiteralExpr
    {
    }

    internal sealed class OptVarExpr : OptExprBase, IOptSimpleExpr
    {
        internal readonly string name;

        internal OptVarExpr(string name)
        {
            this.name = name;
        }

        internal override OptExprBase Opt(Func<string, OptExprBase> f)
        {
            // The callback decides the replacement; returning a new OptVarExpr keeps the variable.
            return f(name);
        }

        internal override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
        {
            object res = null;
            // A name present in both tables yields the number. A name in neither yields null,
            // which joins as empty text next to text and is rejected by every other operation.
            if (nvs.TryGetValue(name, out var d)) res = d;
            else if (svs.TryGetValue(name, out var s)) res = s;
            return res;
        }

        internal override void Save(BinaryWriter bw)
        {
            bw.Write((byte)4);
            bw.Write(name);
        }

        public override string ToString()
        {
            return name;
        }
    }

    internal sealed class OptBinExpr : OptExprBase
    {
        internal readonly char op;
        internal readonly OptExprBase l, r;

        internal OptBinExpr(char op, OptExprBase l, OptExprBase r)
        {
            this.op = op;
            this.l = l;
            this.r = r;
        }

        internal override int Prec
        {
            get { return op == '+' || op == '-' ? 1 : 2; }
        }

        private static string Str(object o)
        {
            // Formats a double with the script number format for joining, and null becomes an
            // empty string.
            return o is double d ? d.ToString(StmParser.Script.NumberFormat) : (string)o ?? "";
        }

        internal static object Apply(char op, object a, object b)
        {
            object res = null;
            // Two numbers use IEEE arithmetic, so 1/0 gives infinity rather than an error.
            if (a is double x && b is double y)
            {
                switch (op)
                {
                    case '+': res = x + y; break;
                    case '-': res = x - y; break;
                    case '*': res = x * y; break;
                    case '/': res = x / y; break;
                }
            }
            else if (op == '+' && (a is string || b is string))
            {
                // + with at least one text operand joins the two, turning a number into its text
                // and null into nothing: "a"+1 gives "a1". Every other mix, such as 1+null or
                // "a"-1, leaves null, which callers treat as not applicable.
                res = Str(a) + Str(b);
            }
            return res;
        }

        internal static InvalidOperationException Error(char op, object a)
        {
            // Names the kind of the operand that is not a number, as chosen by the caller.
            return new InvalidOperationException($"Cannot apply '{op}' to {(a == null ? "null" : "text")}");
        }

        internal override OptExprBase Opt(Func<string, OptExprBase> f)
        {
            OptExprBase a = l.Opt(f), b = r.Opt(f);
            // Folds only when both children became literals and Apply succeeds. null+"a" folds to
            // "a", while null+1 stays a node so that Calc raises the error when the expression
            // runs.
            var res = a is IOptLiteralExpr && b is IOptLiteralExpr ? Apply(op, a.GetRes(), b.GetRes()) : null;
            return res == null ? new OptBinExpr(op, a, b) : Lit(res);
        }

        internal override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
        {
            object a = l.Calc(nvs, svs), b = r.Calc(nvs, svs);
            // If a is a number, then b is the operand Apply could not use, so b is the one
            // described.
            return Apply(op, a, b) ?? throw Error(op, a is double ? b : a);
        }

        internal override void Save(BinaryWriter bw)
        {
            bw.Write((byte)5);
            bw.Write((byte)op);
            l.Save(bw);
            r.Save(bw);
        }

        public override string ToString()
        {
            // The right operand needs one level more, which keeps left associativity: (10-4)-3
            // prints as 10-4-3, while 10-(4-3) keeps its parentheses.
            return l.Wrap(Prec) + op + r.Wrap(Prec + 1);
        }
    }

    internal sealed class OptNegExpr : OptExprBase
    {
        internal readonly OptExprBase e;

        internal OptNegExpr(OptExprBase e)
        {
            this.e = e;
        }

        internal override int Prec
        {
            get { return 3; }
        }

        internal override OptExprBase Opt(Func<string, OptExprBase> f)
        {
            var a = e.Opt(f);
            // Only a number literal is folded; negating text or a null literal stays a node so
            // that Calc reports it.
            return a is OptNLiteralExpr ? Lit(-(double)a.GetRes()) : new OptNegExpr(a);
        }

        internal override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
        {
            var a = e.Calc(nvs, svs);
            return a is double d ? -d : throw OptBinExpr.Error('-', a);
        }

        internal override void Save(BinaryWriter bw)
        {
            bw.Write((byte)6);
            e.Save(bw);
        }

        public override string ToString()
        {
            // A binary child gets parentheses, and a nested negation prints as --x, which parses
            // back as two negations.
            return "-" + e.Wrap(Prec);
        }
    }

    public sealed class OptExprWrapper
    {
        /// <summary>
        /// Variable names left in the tree after Make, in first-seen order, split into numeric,
        /// text and other; a name in both sets counts as numeric.
        /// </summary>
        public string[] n_vars_names;
        public string[] s_vars_names;
        public string[] o_vars_names;
        private OptExprBase main;

        /// <summary>
        /// Rebuilds src once, with f deciding each variable. A non-null replacement is itself
        /// rebuilt with keep so that its own variables are recorded, and null keeps the variable.
        /// keep lists each remaining name once, left operand before right. The names are then split
        /// by membership in nvn and svn, and every name in neither goes to o_vars_names.
        /// </summary>
        private static OptExprWrapper Make(OptExprBase src, Func<string, OptExprBase> f, ICollection<string> nvn, ICollection<string> svn)
        {
            var res = new OptExprWrapper();
            var vs = new List<string>();
            Func<string, OptExprBase> keep = n =>
            {
                if (!vs.Contains(n)) vs.Add(n);
                return new OptVarExpr(n);
            };
            res.main = src.Opt(n => f(n)?.Opt(keep) ?? keep(n));
            res.n_vars_names = vs.Where(a => nvn.Contains(a)).ToArray();
            res.s_vars_names = vs.Where(a => !nvn.Contains(a) && svn.Contains(a)).ToArray();
            res.o_vars_names = vs.Where(a => !nvn.Contains(a) && !svn.Contains(a)).ToArray();
            return res;
        }

        public static OptExprWrapper FromExpr(Expr e, object x)
        {
            // Folds constants only; with both sets empty, every variable is listed in
            // o_vars_names.
            return Make(e.main, n => null, new string[0], new string[0]);
        }

        public OptExprBase GetMain()
        {
            return main;
        }

        public OptExprWrapper Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            // Returns a new wrapper; the current lists play no part, and only the given sets
            // classify the names.
            return Make(main, n => null, nvn, svn);
        }

        public OptExprWrapper FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // A variable in none of the three sets is replaced by a null literal, which then
            // folds: x+"a" with x unknown becomes "a", while x+1 stays for Calc to reject.
            return Make(main, n => nvn.Contains(n) || svn.Contains(n) || ovn.Contains(n) ? null : new OptNullLiteralExpr(), nvn, svn);
        }

        public void ReplaceVar(string vname, OptExprBase e, string[] n_names, string[] s_names, string[] o_names)
        {
            // The parser lowercases every variable name, so N matches n.
            vname = vname.ToLower();
            // Substitutes e for vname and reclassifies using the previous numeric and text lists,
            // minus vname, plus those of the replacement. Names in neither, including the previous
            // other names, end up in o_vars_names. Unlike Optimize, this changes the wrapper in
            // place.
            var res = Make(main, n => n == vname ? e : null,
                n_vars_names.Where(a => a != vname).Concat(n_names).ToList(),
                s_vars_names.Where(a => a != vname).Concat(s_names).ToList());
            main = res.main;
            n_vars_names = res.n_vars_names;
            s_vars_names = res.s_vars_names;
            o_vars_names = res.o_vars_names;
        }

        public void ReplaceVar(string vname, OptExprWrapper e)
        {
            ReplaceVar(vname, e.main, e.n_vars_names, e.s_vars_names, e.o_vars_names);
        }

        public object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
        {
            return main.Calc(nvs, svs);
        }

        public void Save(BinaryWriter bw)
        {
            main.Save(bw);
            // After the tree, each list is written as an Int32 count followed by its names, in the
            // order Load reads them.
            foreach (var names in new[] { n_vars_names, s_vars_names, o_vars_names })
            {
                bw.Write(names.Length);
                foreach (var s in names) bw.Write(s);
            }
        }

        private static string[] LoadNames(BinaryReader br)
        {
            var res = new string[br.ReadInt32()];
            for (int i = 0; i < res.Length; i++) res[i] = br.ReadString();
            return res;
        }

        public static OptExprWrapper Load(BinaryReader br)
        {
            var res = new OptExprWrapper() { main = OptExprBase.Load(br) };
            res.n_vars_names = LoadNames(br);
            res.s_vars_names = LoadNames(br);
            res.o_vars_names = LoadNames(br);
            return res;
        }

        public override string ToString()
        {
            return main.ToString();
        }
    }

    internal sealed class ExprReader
    {
        private readonly string text;
        /// <summary>
        /// Index of the next unread character; Peek moves it past whitespace.
        /// </summary>
        private int pos;

        internal ExprReader(string text)
        {
            this.text = text;
        }

        private FormatException Error(string what)
        {
            // Reports pos as a 1-based position.
            return new FormatException($"Invalid expression \"{text}\": {what} at position {pos + 1}");
        }

        /// <summary>
        /// Skips whitespace as a side effect and returns '\0' at the end of the text, which every
        /// caller treats as the end of input.
        /// </summary>
        private char Peek()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            return pos < text.Length ? text[pos] : '\0';
        }

        private bool IsDigitAt(int i)
        {
            return i < text.Length && text[i] >= '0' && text[i] <= '9';
        }

        internal OptExprBase ReadAll()
        {
            var res = ReadSum();
            // Anything left after a full sum is an error, so "1 2" fails at the 2.
            if (Peek() != '\0') throw Error($"unexpected '{text[pos]}'");
            return res;
        }

        /// <summary>
        /// Reads one operand with next, then, while the next character is one of ops, consumes it
        /// and adds another operand, nesting leftwards: 10-4-3 becomes (10-4)-3, which is 3.
        /// </summary>
        private OptExprBase ReadOps(string ops, Func<OptExprBase> next)
        {
            var res = next();
            for (char c = Peek(); c != '\0' && ops.IndexOf(c) != -1; c = Peek())
            {
                pos++;
                res = new OptBinExpr(c, res, next());
            }
            return res;
        }

        private OptExprBase ReadSum()
        {
            // Sums are built from products and products from unary terms, so * and / bind tighter
            // than + and -.
            return ReadOps("+-", () => ReadOps("*/", ReadUnary));
        }

        private OptExprBase ReadUnary()
        {
            OptExprBase res;
            char c = Peek();
            int start = pos;
            // Unary minus recurses into ReadUnary, so it binds tighter than * and /: -2*3 is
            // (-2)*3, and 3/-(1+2) parses.
            if (c == '-')
            {
                pos++;
                res = new OptNegExpr(ReadUnary());
            }
            else if (c == '(')
            {
                pos++;
                res = ReadSum();
                if (Peek() != ')') throw Error("missing ')'");
                pos++;
            }
            else if (c == '"')
            {
                // Text runs to the next quote and has no escape, so it cannot contain a quote.
                pos = text.IndexOf('"', start + 1);
                if (pos == -1)
                {
                    // Moves back so that the error points at the opening quote.
                    pos = start;
                    throw Error("unterminated text");
                }
                res = new OptSLiteralExpr(text.Substring(start + 1, pos - start - 1));
                pos++;
            }
            else if (IsDigitAt(pos))
            {
                while (IsDigitAt(pos)) pos++;
                // A dot belongs to the number only when a digit follows, so "1." stops before the
                // dot and ReadAll then reports it. A number must start with a digit, so ".5" is
                // rejected as well.
                if (pos < text.Length && text[pos] == '.' && IsDigitAt(pos + 1)) pos++;
                while (IsDigitAt(pos)) pos++;
                // An exponent is taken only if digits follow the e and its optional sign;
                // otherwise pos stays after the mantissa and the e is left unread.
                int e = pos < text.Length && (text[pos] == 'e' || text[pos] == 'E') ? pos + 1 : -1;
                if (e != -1 && e < text.Length && (text[e] == '+' || text[e] == '-')) e++;
                if (e != -1 && IsDigitAt(e))
                {
                    pos = e;
                    while (IsDigitAt(pos)) pos++;
                }
                res = new OptNLiteralExpr(double.Parse(text.Substring(start, pos - start), NumberStyles.Float, StmParser.Script.NumberFormat));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
                // Names are lowercased, so N and n are the same variable.
                res = new OptVarExpr(text.Substring(start, pos - start).ToLower());
            }
            else throw Error(c == '\0' ? "value expected" : $"unexpected '{c}'");
            return res;
        }
    }
}

/*
 * Operand values for statements that take a string or a number. The S variants hold a fixed result
 * and the D variants hold an expression evaluated at run time. Optimization turns a D value whose
 * expression reduces to a literal into an S value. At run time the action from GetCalc stores the
 * result in res, so res must be read only after that action has run. Each value saves as a tag
 * byte, 1 for fixed and 2 for expression, followed by its data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser
{
    public abstract class InputSValue
    {
        /// <summary>
        /// The string result: fixed for SInputSValue, and overwritten on every run for
        /// DInputSValue.
        /// </summary>
        public string res = "";

        public abstract InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn);

        public abstract InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);

        public abstract IEnumerable<OptExprWrapper> GetAllExprs();

        public abstract void Save(BinaryWriter bw);

        public static InputSValue Load(BinaryReader br)
        {
            // Any tag other than 1 is read as an expression.
            if (br.ReadByte() == 1) return new SInputSValue() { res = br.ReadString() };
            return new DInputSValue() { e = OptExprWrapper.Load(br) };
        }

        public abstract Action<ExecutingContext> GetCalc();
    }

    public sealed class SInputSValue : InputSValue
    {
        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(res);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            // Nothing to compute, because res already holds the value.
            return ec => { };
        }

        public override string ToString()
        {
            // Shown in quotes, as a string literal in script text.
            return $"\"{res}\"";
        }
    }

    public sealed class DInputSValue : InputSValue
    {
        public OptExprWrapper e;

        public DInputSValue(string text)
        {
            e = OptExprWrapper.FromExpr(Expr.FromString(text), null);
        }

        protected internal DInputSValue()
        {
        }

        /// <summary>
        /// A literal becomes a fixed value through ObjToStr, so a numeric literal becomes its text
        /// in Script.NumberFormat and a null literal becomes the empty string.
        /// </summary>
        public static InputSValue Simplify(OptExprWrapper ne)
        {
            if (ne.GetMain() is IOptLiteralExpr)
            {
                return new SInputSValue() { res = StmBase.ObjToStr(ne.GetMain().GetRes()) };
            }
            return new DInputSValue() { e = ne };
        }

        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.Optimize(nvn, svn));
        }

        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new[] { e };
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            e.Save(bw);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            // The lambda writes this instance's res, so one field is shared by every run through
            // this operand and is replaced each time.
            return ec => res = StmBase.ObjToStr(e.Calc(ec.nvs, ec.svs));
        }

        public override string ToString()
        {
            return e.ToString();
        }
    }

    public abstract class InputNValue
    {
        /// <summary>
        /// The numeric result: fixed for SInputNValue, and overwritten on every run for
        /// DInputNValue.
        /// </summary>
        public double res;

        public abstract InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn);

        public abstract InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);

        public abstract IEnumerable<OptExprWrapper> GetAllExprs();

        public abstract void Save(BinaryWriter bw);

        public static InputNValue Load(BinaryReader br)
        {
            // Tag 1 is followed by a raw double and any other tag by a saved expression.
            if (br.ReadByte() == 1) return new SInputNValue() { res = br.ReadDouble() };
            return new DInputNValue() { e = OptExprWrapper.Load(br) };
        }

        public abstract Action<ExecutingContext> GetCalc();
    }

    public sealed class SInputNValue : InputNValue
    {
        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }

        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            // Written as a raw 8-byte double, matching ReadDouble in Load.
            bw.Write(res);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            return ec => { };
        }

        public override string ToString()
        {
            return StmBase.ObjToStr(res);
        }
    }

    public sealed class DInputNValue : InputNValue
    {
        public OptExprWrapper e;

        public DInputNValue(string text)
        {
            e = OptExprWrapper.FromExpr(Expr.FromString(text), null);
        }

        protected internal DInputNValue()
        {
        }

        public static InputNValue Simplify(OptExprWrapper ne)
        {
            if (ne.GetMain() is IOptLiteralExpr)
            {
                // Folds a literal expression into a fixed number by casting its result to double.
                return new SInputNValue() { res = (double)ne.GetMain().GetRes() };
            }
            return new DInputNValue() { e = ne };
        }

        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(e.Optimize(nvn, svn));
        }

        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(e.FinalOptimize(nvn, svn, ovn));
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new[] { e };
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            e.Save(bw);
        }

        public override Action<ExecutingContext> GetCalc()
        {
            // Casts the evaluated result to double and keeps it in res for the statement that
            // reads it after this action.
            return ec => res = (double)e.Calc(ec.nvs, ec.svs);
        }

        public override string ToString()
        {
            return e.ToString();
        }
    }
}

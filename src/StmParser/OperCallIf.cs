/*
 * A conditional call: two expressions are compared with =, < or >, and the block named for the
 * true or the false outcome is called, after the block following the current one is pushed as the
 * return point. Two numbers compare numerically; any other pair compares as strings. Optimization
 * refines both expressions and both block references through shared name sets. When both sides
 * become literals, the comparison is decided then and the statement becomes a plain call, which is
 * optimized again. Save and Load keep one fixed field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;
using static PABCSystem.PABCSystem;

namespace StmParser
{
    public sealed class OperCallIf : OperStmBase, ICallOper, IJumpCallOper, IContextJumpOper, IFileRefStm
    {
        /// <summary>
        /// Compared with RightExpr using compr. CalledBlock1 is called when the comparison holds,
        /// and CalledBlock2 otherwise.
        /// </summary>
        public OptExprWrapper LeftExpr;
        public OptExprWrapper RightExpr;
        public comprT compr;
        public StmBlockRef CalledBlock1;
        public StmBlockRef CalledBlock2;

        public OperCallIf(StmBlock sb, string[] par)
        {
            // After the statement name it expects a left expression, a one-character comparator, a
            // right expression, a true block and a false block.
            if (par.Length < 6)
            {
                throw new InsufficientStmParamCount(sb.scr, 6, par);
            }
            // Only a single '=', '<' or '>' is accepted, so two-character forms such as "<=" are
            // rejected here.
            if (par[2].Length != 1)
            {
                throw new InvalidCompNameException(sb.scr, par[2]);
            }
            switch (par[2][0])
            {
                case '=':
                    compr = comprT.equ;
                    break;
                case '<':
                    compr = comprT.less;
                    break;
                case '>':
                    compr = comprT.more;
                    break;
                default:
                    throw new InvalidCompNameException(sb.scr, par[2]);
            }
            LeftExpr = OptExprWrapper.FromExpr(Expr.FromString(par[1]), null);
            RightExpr = OptExprWrapper.FromExpr(Expr.FromString(par[3]), null);
            CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4]));
            CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5]));
        }

        protected internal OperCallIf()
        {
        }

        public IEnumerable<StmBlockRef> GetRefs()
        {
            return new[] { CalledBlock1, CalledBlock2 };
        }

        /// <summary>
        /// The comparison is numeric only when both values are doubles. A double against a string,
        /// or two strings, falls back to comparing ObjToStr text.
        /// </summary>
        internal bool comp_obj(object o1, object o2)
        {
            bool res = default;
            if (o1 is double && o2 is double)
            {
                switch (compr)
                {
                    case comprT.equ:
                        res = (double)o1 == (double)o2;
                        break;
                    case comprT.less:
                        res = (double)o1 < (double)o2;
                        break;
                    case comprT.more:
                        res = (double)o1 > (double)o2;
                        break;
                    // An unknown compr leaves res false.
                    default:
                        break;
                }
            }
            else
            {
                switch (compr)
                {
                    case comprT.equ:
                        res = ObjToStr(o1) == ObjToStr(o2);
                        break;
                    case comprT.less:
                        // CompareTo gives culture-aware text order, not numeric order. For "2"
                        // against "10", '2' is compared with '1' first, so "2" is not less than
                        // "10" here, although 2.0 < 10.0 is true.
                        res = 0 > ObjToStr(o1).CompareTo(ObjToStr(o2));
                        break;
                    case comprT.more:
                        res = 0 < ObjToStr(o1).CompareTo(ObjToStr(o2));
                        break;
                }
            }
            return res;
        }

        public OperCallIf(OptExprWrapper e1, OptExprWrapper e2, comprT compr, StmBlockRef CalledBlock1, StmBlockRef CalledBlock2, StmBlock bl)
        {
            this.LeftExpr = e1;
            this.RightExpr = e2;
            this.compr = compr;
            this.CalledBlock1 = CalledBlock1;
            this.CalledBlock2 = CalledBlock2;
            this.bl = bl;
            this.scr = bl.scr;
        }

        public StmBase Simplify(OptExprWrapper ne1, OptExprWrapper ne2, StmBlockRef nCalledBlock1, StmBlockRef nCalledBlock2, Func<StmBase, StmBase> optf)
        {
            // With both sides literal, the branch is fixed now: for example, 1 < 2 picks
            // nCalledBlock1. The resulting OperCall is passed through optf so it can reduce
            // further, for example to a constant call.
            if (ne1.GetMain() is IOptLiteralExpr && ne2.GetMain() is IOptLiteralExpr)
            {
                return optf(new OperCall(comp_obj(ne1.GetMain().GetRes(), ne2.GetMain().GetRes()) ? nCalledBlock1 : nCalledBlock2,
                    this.bl));
            }
            else if (LeftExpr == ne1 && RightExpr == ne2 && CalledBlock1 == nCalledBlock1 && CalledBlock2 == nCalledBlock2)
            {
                return this;
            }
            return new OperCallIf(ne1, ne2, this.compr, nCalledBlock1, nCalledBlock2, bl);
        }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            // The optimizer wraps nvn and svn themselves, not copies. Each expression and
            // reference below therefore updates the same sets, in argument order from left to
            // right.
            var optimizer = new StmOptimizer(nvn, svn);
            return Simplify(LeftExpr.Optimize(optimizer.NumVarNames, optimizer.StrVarNames), RightExpr.Optimize(optimizer.NumVarNames, optimizer.StrVarNames), CalledBlock1.Optimize(bl, optimizer.NumVarNames, optimizer.StrVarNames), CalledBlock2.Optimize(bl, optimizer.NumVarNames, optimizer.StrVarNames), optimizer.OptimizeStm);
        }

        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // Works the same as Optimize, but adds the owned-name set and uses the final passes.
            var optimizer = new FinalStmOptimizer(nvn, svn, ovn);
            return Simplify(LeftExpr.FinalOptimize(optimizer.NumVarNames, optimizer.StrVarNames, optimizer.OwnedVarNames), RightExpr.FinalOptimize(optimizer.NumVarNames, optimizer.StrVarNames, optimizer.OwnedVarNames), CalledBlock1.FinalOptimize(bl, optimizer.NumVarNames, optimizer.StrVarNames, optimizer.OwnedVarNames), CalledBlock2.FinalOptimize(bl, optimizer.NumVarNames, optimizer.StrVarNames, optimizer.OwnedVarNames), optimizer.FinalOptimizeStm);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return CalledBlock1.GetAllExprs().Concat(CalledBlock2.GetAllExprs()).Concat(new[] { LeftExpr }).Concat(new[] { RightExpr });
        }

        public override void Save(BinaryWriter bw)
        {
            base.Save(bw);

            bw.Write((byte)StmT.CxtJmp);
            bw.Write((byte)CxtJmpT.CallIf);

            // The field order here must match Load: left expression, comparator byte, right
            // expression, then both references.
            LeftExpr.Save(bw);
            bw.Write((byte)compr);
            RightExpr.Save(bw);

            CalledBlock1.Save(bw);
            CalledBlock2.Save(bw);
        }

        /// <summary>
        /// Reads the fields that follow the tags. An unknown comparator byte throws
        /// InvalidComprTException.
        /// </summary>
        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            return new OperCallIf()
            {
                LeftExpr = OptExprWrapper.Load(br),
                compr = br.ReadByte() switch
                {
                    (byte)comprT.equ => comprT.equ,
                    (byte)comprT.less => comprT.less,
                    (byte)comprT.more => comprT.more,
                    var b => throw new InvalidComprTException(b)
                },
                RightExpr = OptExprWrapper.Load(br),
                CalledBlock1 = StmBlockRef.Load(br, sbs),
                CalledBlock2 = StmBlockRef.Load(br, sbs)
            };
        }

        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            // Steps for both references are listed, not only for the one the comparison will pick.
            return new[] { CalledBlock1.GetCalc(), CalledBlock2.GetCalc(), Calc };
        }

        internal void Calc(ExecutingContext ec)
        {
            // The return point is pushed before either expression is evaluated.
            ec.Push(bl.next);
            // Both sides are evaluated against the context's numeric and string variables, left
            // side first.
            object o1 = LeftExpr.Calc(ec.nvs, ec.svs);
            object o2 = RightExpr.Calc(ec.nvs, ec.svs);
            ec.next = comp_obj(o1, o2) ? CalledBlock1.GetBlock(ec.curr) : CalledBlock2.GetBlock(ec.curr);
        }

        public string GetComprStr()
        {
            string res;

            res = "";
            switch (compr)
            {
                case comprT.less:
                    res = "<";
                    break;
                case comprT.equ:
                    res = "=";
                    break;
                case comprT.more:
                    res = ">";
                    break;
            }

            return res;
        }

        public override string ToString()
        {
            string res = "";
            res = $"CallIf {LeftExpr} {GetComprStr()} {RightExpr} {CalledBlock1} {CalledBlock2}";
            return res;
        }
    }
}

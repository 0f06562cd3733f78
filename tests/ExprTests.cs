/*
 * Checks the expression parser against the fixed variables n=4 and s="t": evaluation and
 * precedence, folding and substitution through OptExprWrapper, syntax and run-time errors, and the
 * binary save and load round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using Xunit;

public class ExprTests
{
    static readonly Dictionary<string, double> nvs = new Dictionary<string, double> { { "n", 4 } };
    static readonly Dictionary<string, string> svs = new Dictionary<string, string> { { "s", "t" } };

    static OptExprWrapper Parse(string text)
    {
        return OptExprWrapper.FromExpr(Expr.FromString(text), null);
    }

    /// <summary>
    /// The first case traces as -2+(3*(4-1))/-(1+2), that is -2+9/-3, giving -5. In "1+2+s" the
    /// addition happens before the join, giving "3t", and the unbound x in "s+x" joins as nothing.
    /// </summary>
    [Theory]
    [InlineData("-2+3*(N-1)/-(1+2)", -5.0)]
    [InlineData("10-4-3", 3.0)]
    [InlineData("\"a\"+1+2", "a12")]
    [InlineData("1+2+s", "3t")]
    [InlineData("s+x", "t")]
    public void CalcFollowsPrecedenceAndJoinsText(string text, object expected)
    {
        var e = Parse(text);
        Assert.Equal(expected, e.Calc(nvs, svs));
        // Printing and reparsing must give the same value, so ToString has to keep enough
        // parentheses.
        Assert.Equal(expected, Parse(e.ToString()).Calc(nvs, svs));
    }

    [Fact]
    public void OptimizeFoldsConstantsAndFinalOptimizeFoldsUnassigned()
    {
        var e = Parse("2*21+n");
        var o = e.Optimize(new HashSet<string> { "n" }, new HashSet<string>());
        Assert.Equal(new[] { "n" }, o.n_vars_names);
        Assert.Equal("42+n", o.ToString());
        // x is in no set, so it becomes a null literal, and null+"a" folds to "a".
        var f = Parse("x+\"a\"").FinalOptimize(new HashSet<string>(), new HashSet<string>(), new HashSet<string>());
        Assert.Equal("a", f.GetMain().GetRes());
        // ReplaceVar lowercases N to match n and folds 42+1 into a literal.
        e.ReplaceVar("N", new OptNLiteralExpr(1), new string[0], new string[0], new string[0]);
        Assert.Equal(43.0, e.Optimize(new HashSet<string>(), new HashSet<string>()).GetMain().GetRes());
    }

    [Theory]
    [InlineData("1+")]
    [InlineData("(1")]
    [InlineData("\"abc")]
    [InlineData("1 2")]
    public void SyntaxErrorIsReported(string text)
    {
        Assert.Throws<FormatException>(() => Expr.FromString(text));
    }

    [Theory]
    [InlineData("s-1")]
    [InlineData("x+1")]
    [InlineData("-s")]
    public void ArithmeticOnTextOrNullFailsAtRunTime(string text)
    {
        // s is kept as text and x becomes a null literal, so each case survives folding and fails
        // only in Calc.
        var e = Parse(text).FinalOptimize(new HashSet<string>(), new HashSet<string> { "s" }, new HashSet<string>());
        Assert.Throws<InvalidOperationException>(() => e.Calc(nvs, svs));
    }

    [Fact]
    public void SaveLoadRoundTrip()
    {
        var e = Parse("-(n+0.5)*2-s+\"q\"").Optimize(new HashSet<string> { "n" }, new HashSet<string> { "s" });
        var ms = new MemoryStream();
        e.Save(new BinaryWriter(ms));
        ms.Position = 0;
        var l = OptExprWrapper.Load(new BinaryReader(ms));
        Assert.Equal(e.ToString(), l.ToString());
        Assert.Equal(e.s_vars_names, l.s_vars_names);
        Assert.Equal(Parse("n*3").Calc(nvs, svs), Parse("n*3").Optimize(new HashSet<string>(), new HashSet<string>()).Calc(nvs, svs));
    }
}

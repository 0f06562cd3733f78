/*
 * Compiles small scripts written into temporary folders and checks their printed compiled form,
 * their output through the Script hooks, and the exceptions raised at compile and run time. Script
 * bodies are written on one line with | for each line break, and Dir turns them back into
 * newlines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MiscData;
using StmParser;
using Xunit;

public class ScriptTests
{
    /// <summary>
    /// Arguments come in pairs of file name and content; with none, an empty fresh folder is
    /// returned.
    /// </summary>
    internal static string Dir(params string[] files)
    {
        var d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        for (int i = 0; i < files.Length; i += 2)
            File.WriteAllText(Path.Combine(d, files[i]), files[i + 1].Replace('|', '\n'));
        return d;
    }

    static Script Compile(string dir, bool lib_mode = false, string fname = "Main.sac")
    {
        return new Script(Path.Combine(dir, fname), new ExecParams { SupprIO = true, lib_mode = lib_mode });
    }

    /// <summary>
    /// Collects every Output line in order, adding %susp and %stoped when the matching hooks fire.
    /// entry names a file#label to start from.
    /// </summary>
    static List<string> Run(Script s, string entry = null)
    {
        var res = new List<string>();
        s.Output = res.Add;
        s.susp_called = () => res.Add("%susp");
        s.stoped = () => res.Add("%stoped");
        if (entry == null) s.Execute();
        else s.Execute(entry);
        return res;
    }

    /// <summary>
    /// Library with a text constant greeting, a read-only number n, and a label #twice that sets n
    /// to 42.
    /// </summary>
    const string lib = "!SngDef greeting=str:const=\"hi\"|!SngDef n=num:readonly|#twice|n=2*21|Return";

    /// <summary>
    /// Assignments take the value at the time they run: in the fourth case x keeps the random value
    /// y had, and in the fifth x stays 1 after v=5. In the last case execution runs on past Output
    /// x into #show, printing 1 again, and that Return ends the run.
    /// </summary>
    [Theory]
    [InlineData("x=5|Call \"#show\"|Output x|Halt|#show|Output x|x=x+1|Return", "5|6|%halted|%stoped")]
    [InlineData("i=0|#loop|Output i|i=i+1|CallIf i < 3 \"#loop\" \"#end\"|Return|#end|Output \"end\"|Return", "0|1|2|end|%stoped")]
    [InlineData("Call \"#set\"|Output x|Halt|#set|x=7|Return", "7|%halted|%stoped")]
    [InlineData("Random y|x=y|y=5|CallIf x = 5 \"#bad\" \"#good\"|Halt|#bad|Output \"bad\"|Return|#good|Output \"good\"|Return", "good|%halted|%stoped")]
    [InlineData("Random r|v=r*0|x=v+1|Output v|v=5|Output x", "0|1|%stoped")]
    [InlineData("x=5|Call \"#show\"|x=1|Output x|#show|Output x|Return", "5|1|1|%stoped")]
    public void ExamplesRunAsWrittenAndStayOptimized(string main, string expected)
    {
        var s = Compile(Dir("Main.sac", main));
        var code = s.ToString();
        s.Optimize();
        // The compiled code must already be fully folded, so optimizing again changes nothing.
        Assert.Equal(code, s.ToString());
        Assert.Equal(expected.Split('|'), Run(s));
    }

    [Fact]
    public void LibraryConstantsReadonlyAndScreenSize()
    {
        var dir = Dir("Main.sac", "!FRef \"lib.sac\"|Call \"lib.sac#twice\"|Output n|Output greeting+\"!\"|Output WW", "lib.sac", lib);
        var s = Compile(dir);
        var code = s.ToString();
        s.Optimize();
        Assert.Equal(code, s.ToString());
        // WW is the width of the primary screen's working area.
        var ww = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width.ToString();
        Assert.Equal(new[] { "42", "hi!", ww, "%stoped" }, Run(s));

        // These files use real newlines. Assigning the read-only n or the constant greeting must
        // fail at compile time.
        File.WriteAllText(Path.Combine(dir, "Ro.sac"), "!FRef \"lib.sac\"\nCall \"#a\"\n#a\nn=1\n");
        File.WriteAllText(Path.Combine(dir, "Co.sac"), "!FRef \"lib.sac\"\nCall \"#a\"\ngreeting=\"x\"\n");
        Assert.Throws<CannotOverrideReadonlyException>(() => Compile(dir, fname: "Ro.sac"));
        Assert.Throws<CannotOverrideConstException>(() => Compile(dir, fname: "Co.sac"));
    }

    [Fact]
    public void CompiledCodeIsPrintedFolded()
    {
        var s = Compile(Dir("Main.sac", "x=2*21|Output x+1|Output \"a\"+\"b\"|Random r|y=r*WW|Sleep x-42|Output y|Call \"#b\"|#b|Output y"));
        var ww = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
        // The expected listing shows x=42 carried into later statements, WW replaced by the screen
        // width, and the call target qualified with its file name.
        Assert.Equal($" (file Main.sac)\n#\nx=42\nOutput \"43\" //Const\nOutput \"ab\" //Const\nRandom r //Const\nSleep 0 //Const\ny=r*{ww}\nOutput y\nCall \"Main.sac#b\"\n//Next #b\n#b\nOutput y\n", s.ToString());
    }

    [Fact]
    public void RunCallsHooksAndStartsAtALabel()
    {
        var dir = Dir("Main.sac", "Random r|Output r|Susp|Sleep 50|Output \"a b\"|Call \"#b\"|Output \"back\"|Return|#b|Output \"in b\"|Return");
        var s = Compile(dir);
        var sw = Stopwatch.StartNew();
        var res = Run(s);
        Assert.True(sw.ElapsedMilliseconds >= 50);
        var r = double.Parse(res[0], System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(r, 0, 1);
        Assert.Equal(new[] { "%susp", "a b", "in b", "back", "%stoped" }, res.GetRange(1, 5));
        // Starting at Main.sac#b runs only that label's body.
        Assert.Equal(new[] { "in b", "%stoped" }, Run(s, Path.Combine(dir, "Main.sac#b")));
        Assert.Throws<StmParser.EntryPointNotFoundException>(() => s.Execute(Path.Combine(dir, "Main.sac#none")));
    }

    [Fact]
    public void ComputedLabelIsFoundWhenTheCallRuns()
    {
        // name is set only in the #a branch, so the Call target other.sac#x is known only at run
        // time.
        var dir = Dir("Main.sac", "Random r|CallIf r < 2 \"#a\" \"#b\"|Call \"other.sac#\"+name|Output \"back\"|#a|name=\"x\"|Return|#b|Return", "other.sac", "#x|Output \"in x\"|Return");
        Assert.Equal(new[] { "in x", "back", "%stoped" }, Run(Compile(dir)));
    }

    [Theory]
    [InlineData("Sleep", typeof(InsufficientStmParamCount))]
    [InlineData("CallIf 1 ! 2 \"#a\" \"#b\"", typeof(InvalidCompNameException))]
    [InlineData("#a|#a", typeof(DuplicateLabelNameException))]
    [InlineData("Call \"#nowhere\"", typeof(StmParser.EntryPointNotFoundException))]
    [InlineData("Call \"none.sac\"", typeof(RefFileNotFound))]
    [InlineData("Foo 5", typeof(InvalidStmNameException))]
    [InlineData("Sleep -5", typeof(InvalidSleepLengthException))]
    [InlineData("Sleep 1.5", typeof(NotIntegerValueException))]
    [InlineData("!SngDef v=int", typeof(InvalidVarTypeException))]
    [InlineData("!SngDef v=num:const=x", typeof(ConstExprExpectedException))]
    [InlineData("!SngDef v=num|!SngDef v=str", typeof(ConflictingVarTypesException))]
    [InlineData("ww=1", typeof(CannotOverrideConstException))]
    [InlineData("x=1+", typeof(FormatException))]
    public void MistakesGiveTheirException(string main, Type expected)
    {
        // Each script must fail while the Script is being constructed, before any run.
        Assert.Throws(expected, () => Compile(Dir("Main.sac", main)));
    }

    [Fact]
    public void RunTimeMistakesGiveTheirException()
    {
        // r*0-5 is -5, but it depends on r, so the bad Sleep is caught only at run time; #f calls
        // itself until the stack runs short.
        var s = Compile(Dir("Main.sac", "Random r|Sleep r*0-5|#f|Call \"#f\""));
        Assert.Throws<InvalidSleepLengthException>(() => Run(s));
        Assert.Throws<InsufficientExecutionStackException>(() => Run(s, Path.Combine(Path.GetDirectoryName(s.read_start_lbl_name), "Main.sac#f")));
    }

    [Fact]
    public void PrecompiledScriptRunsAndPrintsTheSame()
    {
        var dir = Dir("Main.sac", "!FRef \"lib.sac\"|Call \"lib.sac#twice\"|Output n|Output greeting+\"!\"|Output WW|CallIf n > 40 \"#a\" \"lib.sac\"|#a|Output \"a\"", "lib.sac", lib);
        var src = Compile(dir);
        var lib_scr = Compile(dir, true);
        var dir2 = Dir();
        // A script compiled in library mode is saved as Main.sac in another folder and compiled
        // again from there.
        lib_scr.Save(File.Create(Path.Combine(dir2, "Main.sac")));
        var pre = Compile(dir2);
        Assert.Equal(src.ToString(), pre.ToString());
        Assert.Equal(Run(src), Run(pre));
        // A library-mode script cannot run, and an execution-mode script cannot be saved.
        Assert.Throws<CannotExecInLibModeException>(() => lib_scr.Execute());
        Assert.Throws<CannotSerializeInExecModeException>(() => src.Save(new MemoryStream()));
    }
}

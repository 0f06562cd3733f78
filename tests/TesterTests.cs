/*
 * Builds a test suite of three case folders, each holding a Main.sac and an expectation file
 * 0.sactd. It then runs ExecTester over the suite and checks what the tester writes back.
 */
using System.IO;
using Test;
using Xunit;

public class TesterTests
{
    [Fact]
    public void ExecTesterRecordsCodeOutputAndAbort()
    {
        var suite = ScriptTests.Dir();
        var ok = Path.Combine(suite, "ok");
        var slow = Path.Combine(suite, "slow");
        var cerr = Path.Combine(suite, "cerr");
        Directory.CreateDirectory(ok);
        Directory.CreateDirectory(slow);
        Directory.CreateDirectory(cerr);
        File.WriteAllText(Path.Combine(ok, "Main.sac"), "Output \"hi\"\n");
        File.WriteAllText(Path.Combine(ok, "0.sactd"), "");
        File.WriteAllText(Path.Combine(slow, "Main.sac"), "Sleep 6000\n");
        File.WriteAllText(Path.Combine(slow, "0.sactd"), "");
        File.WriteAllText(Path.Combine(cerr, "Main.sac"), "Foo 1\n");
        File.WriteAllText(Path.Combine(cerr, "0.sactd"), "#ExpCompErr\nUnknown statement \"Foo\"\n#ExpExecErr\n");
        new ExecTester().Test(suite);
        // The passing case's file is filled with the optimized code and the output. The start
        // label line is written with a backslash, unlike the # section headers.
        Assert.Equal("\n #ExpOptCode\n (file Main.sac)\n\\#\nOutput \"hi\" //Const\n\n #ExpOtp\nhi\n%stoped\n", File.ReadAllText(Path.Combine(ok, "0.sactd")));
        // The six-second Sleep is cut off, and its output is recorded as %aborted.
        Assert.EndsWith("\n #ExpOtp\n%aborted\n", File.ReadAllText(Path.Combine(slow, "0.sactd")));
        // An expected compile error that matches leaves the file exactly as written.
        Assert.Equal("#ExpCompErr\nUnknown statement \"Foo\"\n#ExpExecErr\n", File.ReadAllText(Path.Combine(cerr, "0.sactd")));
    }
}

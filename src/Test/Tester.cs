/*
 * Regression harness for the script compiler and interpreter. A test folder holds a 0.sactd
 * settings file and a main source file. A tester compiles that file, compares the printed script,
 * runs it, and compares the recorded output or error text with sections of 0.sactd. A folder
 * without 0.sactd is a group: StartTesting runs one fresh tester copy per subfolder on its own
 * thread and polls a shared counter until all report back. Where a result differs from its stored
 * expectation, a message box offers to append the new result, with Cancel calling Halt. Some
 * missing expectations are appended without asking.
 */
using StmParser;
using PABCSystem;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Test
{
    /// <summary>
    /// Bundles work to run with the millisecond limit that WaitAndAbort sleeps for.
    /// </summary>
    public class ExecutionJob
    {
        public dt Work;
        
        public int TimeoutMs;
            
        public void InitJob() 
{            
        }
        
        public ExecutionJob(dt _p, int _t) : base()
{ InitJob();
                Work = _p;
                TimeoutMs = _t;
}
    }
    
    /// <summary>
    /// Runs a job on one thread while WaitAndAbort, on another, sleeps out the job's limit and then
    /// aborts that thread; exec_thr must hold the thread running RunJob before WaitAndAbort is
    /// called.
    /// </summary>
    public class ExecutionWatcher
    {
        public ExecutionJob Job;
        
        /// <summary>
        /// Only WaitAndAbort sets this, to true, once its sleep and the abort call complete.
        /// </summary>
        public bool res;
        
        /// <summary>
        /// Holds any exception from the job other than a thread abort; stays null when the work
        /// finishes or is aborted.
        /// </summary>
        public Exception err;
        
        public Thread exec_thr;
        
        public void InitWatcher() 
{            
        }
        
        public void RunJob()
        {
            try
            {    
                // An abort from WaitAndAbort arrives as ThreadAbortException and is swallowed so
                // it is not kept as a job failure; any other exception is stored in err.
                Job.Work();
            }
            catch(ThreadAbortException)
            {
                
            }
            catch(Exception e)
            {    
                err = e;
            }
            
        }
        
        public void WaitAndAbort()
        {
            // Sleeps the full limit even if the job ends early, and only then aborts.
            PABCSystem.PABCSystem.Sleep(Job.TimeoutMs);
            exec_thr.Abort();
            res = true;
        }
        
        public ExecutionWatcher() : base()
{ InitWatcher();
}
}
        /// <summary>
        /// Signals a harness failure such as a timeout or a missing expected error;
        /// TemplatedCompile and TemplatedExecute rethrow it past their generic catch, and Test
        /// prints its message.
        /// </summary>
        public class TesterException : Exception
        {
            public void InitException() 
{            
}
            
            internal TesterException(string text) : base(text)
{ InitException();
}
        }
        
        /// <summary>
        /// Shared by every runner started from one group folder: each finished test increments done
        /// under done_lock, and StartTesting polls done.
        /// </summary>
        public class CompletionCounter
        {
            public int done;
            
            /// <summary>
            /// RunTest locks on this, so it must hold an object before any runner finishes;
            /// StartTesting supplies one.
            /// </summary>
            public object done_lock;
                
            public void InitCounter() 
{                
            }
            
            public CompletionCounter() : base()
{ InitCounter();
}
        }
        
        public class TestDirectoryInfo
        {
            public CompletionCounter Counter;
            
            public string dir;
                
            /// <summary>
            /// Runs from the constructor, before any object initializer, so dir is "" only until
            /// the initializer assigns the real path.
            /// </summary>
            public void EnsureDirectoryPath() 
{                
                if (String.IsNullOrEmpty(dir)) {
                    dir = "";
                }
            }
            
            public TestDirectoryInfo() : base()
{ EnsureDirectoryPath();
}
        }
        
        public class TestRunner
        {
            public TestDirectoryInfo Info;
            
            public Tester tester;
            
            public void InitRunner() 
{                
            }
            
            /// <summary>
            /// Runs one subfolder's test on the current thread and then counts it; the lock keeps
            /// concurrent increments from being lost, and counting after Test means StartTesting
            /// stops waiting only once the work is over.
            /// </summary>
            public void RunTest()
            {
                tester.Test(Info.dir);
                
                lock(Info.Counter.done_lock)
                {
                    Info.Counter.done ++;
                }
            }
            
            public TestRunner() : base()
{ InitRunner();
}
        }
        
        /// <summary>
        /// Holds the tester and the compiled script so compiling and optimizing can be passed to
        /// Program.TimedExecute as parameterless lambdas, with the result read back from
        /// CompiledScript.
        /// </summary>
        public class ScriptCompiler
        {
            public Tester ParentTester;
            
            public StmParser.Script CompiledScript;
                
            public void InitCompiler() 
{                
            }
            
            public void CompileScript()
            {
                
                var exec_params = new MiscData.ExecParams() { SupprIO = true };
                
                // Builds the script from the folder's main file, e.g.
                // TestSuite/TestComp/t1/Main.sac when main_fname keeps its default.
                CompiledScript = new Script(ParentTester.curr_dir+Path.DirectorySeparatorChar+ParentTester.main_fname, exec_params);
            }
            
            public void OptimizeScript()
            {
                // Ten passes, i from 1 through 10; TemplatedCompile expects the printed script to
                // be the same before and after them.
                for (int i = 1; i <= 10; i++)
                {
                    CompiledScript.Optimize();
                }
            }
            
            public ScriptCompiler() : base()
{ InitCompiler();
}
        }
        
        /// <summary>
        /// Per-folder test state filled by StartTesting and LoadSettings, which is why concurrent
        /// folders each get their own instance through Copy.
        /// </summary>
        public abstract class Tester
        {
            internal string curr_dir;
            
            /// <summary>
            /// Path of the folder's 0.sactd; new result sections are appended to it.
            /// </summary>
            internal string sfn;
            
            internal string main_fname;
            
            /// <summary>
            /// After LoadSettings, null means 0.sactd has no #ExpOptCode section; otherwise it is
            /// the expected printed script with each # escaped as \#.
            /// </summary>
            internal string exp_opt_code;
            
            /// <summary>
            /// After LoadSettings, null means no compile error is expected, "" means an empty
            /// #ExpCompErr section whose message is recorded on the first failure, and other text
            /// must equal the innermost exception message.
            /// </summary>
            internal string exp_comp_err;
            
            /// <summary>
            /// Milliseconds allowed for compiling, and separately for optimizing, in
            /// TemplatedCompile.
            /// </summary>
            public const int TimeToComp = 2000;
                
            public void InitDefaults() 
{                
                // At construction every field is null, so each becomes ""; LoadSettings later sets
                // the expectations to null when their sections are missing.
                if (String.IsNullOrEmpty(curr_dir)) {
                    curr_dir = "";
                }
                if (String.IsNullOrEmpty(sfn)) {
                    sfn = "";
                }
                if (String.IsNullOrEmpty(main_fname)) {
                    main_fname = "";
                }
                if (String.IsNullOrEmpty(exp_opt_code)) {
                    exp_opt_code = "";
                }
                if (String.IsNullOrEmpty(exp_comp_err)) {
                    exp_comp_err = "";
                }
            }
            
            /// <summary>
            /// Gives a subfolder's thread a fresh tester of the same kind; the subclasses construct
            /// a new instance, so no state is carried over.
            /// </summary>
            internal abstract Tester Copy();
            
            //beware! vars of this class are not avalible in threads!
            internal abstract void Test(string dir);
            
            internal bool StartTesting(string test_dir)
            {
                // Returns true when test_dir has no 0.sactd: the folder is then a group, all its
                // subfolders have been tested by the time this returns, and the caller should
                // stop. False means a single test, with sfn pointing at its settings.
                curr_dir = test_dir;
                
                sfn = curr_dir + Path.DirectorySeparatorChar + "0.sactd";
                var no_settings = !File.Exists(sfn);
                if (no_settings)
                {
                    var threads_cnt = 0;
                    var start_threads_cnt = new CompletionCounter()
                    {
                        done = 0,
                        done_lock = new object(),
                    };
                    
                    // One thread per subfolder, each with its own copy, so the threads share only
                    // the counter. With three subfolders threads_cnt reaches 3 and the loop below
                    // polls every 10 ms until done is 3; with none the loop is skipped. A
                    // subfolder that is itself a group recurses the same way.
                    foreach (var dir in Directory.EnumerateDirectories(curr_dir))
                    {
                        var dir_info = new TestDirectoryInfo()
                        {
                            Counter = start_threads_cnt,
                            dir = dir
                        };
                        
                        var runner = new TestRunner()
                        {
                            Info = dir_info,
                            tester = Copy()
                        };
                        
                        threads_cnt += 1;
                        new Thread(runner.RunTest).Start();
                    }
                    
                    while (start_threads_cnt.done < threads_cnt)
                    {
                        PABCSystem.PABCSystem.Sleep(10);
                    }
                }
                
                return no_settings;
            }
            
            internal Dictionary<string, string> GetSettingsDict()
            {
                var return_empty = false;
                
                Dictionary<string, string> settings = new Dictionary<string, string>();
                
                // Splits 0.sactd into sections: a line starting with # is a key, and the lines
                // after it, up to the next line starting with # or " #" or the end of file, are
                // its value. The lines "#MainFName", "Prog.sac", "#ExpOtp", "1", "2" give
                // {#MainFName: "Prog.sac", #ExpOtp: "1\n2"}.
                var code_lines = PABCSystem.PABCSystem.ReadAllLines(this.sfn);
                for (int i = 0; i < code_lines.Length; i++)
                {
                    var curr_line = code_lines[i];
                    if (!curr_line.StartsWith("#"))
                    {
                        continue;
                    }
                    
                    var entry = new StringBuilder();
                    
                    var key = curr_line;
                    
                    while(true)
                    {
                        // The inner loop advances i itself; stepping back one on a header lets the
                        // outer loop's i++ land on that header.
                        i += 1;
                        
                        if (i == code_lines.Length)
                        {
                            break;
                        }
                        curr_line = code_lines[i];
                        
                        // Lines starting with " #", as written by the appends in this file, end
                        // the current value but are not keys, so the outer loop skips them and
                        // every line after them up to the next # line.
                        if (curr_line.StartsWith("#") || return_empty || curr_line.StartsWith(" #"))
                        {
                            i -= 1;
                            break;
                        }
                        
                        entry.Append(curr_line + "\n");
                    }
                    
                    if (!key.StartsWith(" "))
                    {
                        // TrimEnd drops the newline added after the last line, so a header with
                        // nothing under it yields ""; Add throws on a repeated key.
                        settings.Add(key,entry.ToString().TrimEnd('\n'));
                    }
                }
                
                return settings;
            }
            
            internal virtual Dictionary<string, string> LoadSettings()
            {
                var settings = GetSettingsDict();
                
                // TryGetValue sets the field to null on a miss, so each missing section gets its
                // fallback here: Main.sac for the file name, null for the expectations.
                if (!settings.TryGetValue("#MainFName", out main_fname))
                {
                    main_fname = "Main.sac";
                }
                
                if (!settings.TryGetValue("#ExpOptCode", out exp_opt_code))
                {
                    exp_opt_code = null;
                }
                
                if (!settings.TryGetValue("#ExpCompErr", out exp_comp_err))
                {
                    exp_comp_err = null;
                }
                
                return settings;
            }
            
            /// <summary>
            /// Null comes back when compiling or optimizing threw anything but TesterException;
            /// that exception goes to HandleCompileError instead.
            /// </summary>
            internal Script TemplatedCompile()
            {
            // returns opt Script
                Script s = null;
                
                try
                {
                    var compiler = new ScriptCompiler()
                    {
                        ParentTester = this
                    };
                    
                    // A true result from TimedExecute is taken as the limit running out.
                    if (Program.TimedExecute(() => compiler.CompileScript(), TimeToComp))
                    {throw new TesterException($"{curr_dir}: Error, compiling took too long!\n");}
                    
                    // Escaping # as \# keeps any line of the printed script from starting with #
                    // and being read back by GetSettingsDict as a header; trailing newlines are
                    // trimmed to match stored values.
                    var e = (compiler.CompiledScript.ToString()).Replace("#", "\\#").TrimEnd('\n');
                    if (this.exp_opt_code == null)
                    {
                        // With no expectation yet, the result is appended and adopted without
                        // asking.
                        File.AppendAllText(sfn, $"\n #ExpOptCode\n{e}\n");
                        PABCSystem.PABCSystem.Writeln($"Warning! .sactd updated for {curr_dir}");
                        this.exp_opt_code = e;
                    }
                    else if (e != this.exp_opt_code)
                    {
                        // Yes appends the new code and uses it for the check after optimizing; No
                        // keeps the old expectation; Cancel calls Halt.
                        switch(MessageBox.Show($"{curr_dir}:\n\nsrc:\n{PABCSystem.PABCSystem.ReadAllText($"{curr_dir}{Path.DirectorySeparatorChar}{this.main_fname}").Trim('\n')}\n\n\nexp:\n{this.exp_opt_code}\n\n\ngot:\n{e}\n\n\nUpdate expected code?","Wrong code", MessageBoxButtons.YesNoCancel))
                        {
                            case DialogResult.Yes:
                            File.AppendAllText(sfn, $"\n #ExpOptCode\n{e}\n");
                            PABCSystem.PABCSystem.Writeln($"%Warning! .sactd updated for {curr_dir}");
                            this.exp_opt_code = e;
                            break;
                            
                            case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                        }
                    }
                    
                    // Optimizing gets its own TimeToComp budget.
                    if (Program.TimedExecute(() => compiler.OptimizeScript(), TimeToComp))
                    {throw new TesterException($"{curr_dir}: Error, optimizing took too long!\n");}
                    
                    e = (compiler.CompiledScript.ToString()).Replace("#", "\\#").TrimEnd('\n');
                    // The same expected text is checked after optimizing, so the extra passes must
                    // leave the printed script unchanged; this dialog only offers to continue or
                    // halt.
                    if (e != this.exp_opt_code)
                    {
                        switch(MessageBox.Show($"{curr_dir}:\n\nsrc:\n{PABCSystem.PABCSystem.ReadAllText($"{curr_dir}{Path.DirectorySeparatorChar}{this.main_fname}").Trim('\n')}\n\n\nexp:\n{this.exp_opt_code}\n\n\ngot:\n{e}\n","Wrong code after optimizing", MessageBoxButtons.OKCancel))
                        {
                            case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                        }
                    }
                    
                    
                    // The expected-error check below throws for any non-null value, even "", so
                    // the script is returned only when no compile error was expected.
                    s = compiler.CompiledScript;
                    
                    if (this.exp_comp_err != null)
                    {
                        throw new TesterException($"{curr_dir}: Error, expected error not found\n");
                    }
                }
                catch (TesterException e)
                {
                    // Caught apart from the general catch below, so harness failures reach the
                    // caller instead of being judged as compile errors.
                    throw new TesterException(e.Message);
                }
                catch (Exception e)
                {
                    HandleCompileError(e);
                }
                
                return s;
            }
            
            public Tester() : base()
{ InitDefaults();
}
            
            /// <summary>
            /// These properties read and write the fields directly, with no checks.
            /// </summary>
            public string CurrentDir
            {
                get
                {
                    return curr_dir;
                }
                
                set
                {
                    curr_dir = value;
                }
            }
            
            public string SettingsFile
            {
                get
                {
                    return sfn;
                }
                
                set
                {
                    sfn = value;
                }
            }
            
            public string ExpectedOptCode
            {
                get
                {
                    return exp_opt_code;
                }
                
                set
                {
                    exp_opt_code = value;
                }
            }
            
            public string MainFileName
            {
                get
                {
                    return main_fname;
                }
                
                set
                {
                    main_fname = value;
                }
            }
            
            public string ExpectedCompileError
            {
                get
                {
                    return exp_comp_err;
                }
                
                set
                {
                    exp_comp_err = value;
                }
            }
            
            /// <summary>
            /// Compares the innermost exception's message with the expectation. Without an
            /// #ExpCompErr section the user is asked whether to record it; an empty section records
            /// it without asking; different text asks again, showing both; a match does nothing. An
            /// exception wrapping one whose message is "x" gives err_msg "x".
            /// </summary>
            public void HandleCompileError(Exception e)
            {
                    var start_e = e;
                    while(start_e.InnerException != null)
                    {
                        start_e = start_e.InnerException;
                    }
                    
                    var err_msg = start_e.Message;
                    
                    if (this.exp_comp_err == null)
                    {
                        // The dialog shows the full exception, but only the innermost message is
                        // written to the file.
                        switch(MessageBox.Show($"{curr_dir}:\n\nsrc:\n{PABCSystem.PABCSystem.ReadAllText($"{curr_dir}{Path.DirectorySeparatorChar}{this.main_fname}").Trim('\n')}\n\n\ncode:\n{this.exp_opt_code}\n\n\nerror:\n{e}\n\n\nAdd this to expected errors?","Unexpected Exception", MessageBoxButtons.YesNoCancel))
                        {
                            case DialogResult.Yes:
                            File.AppendAllText(sfn, $"\n #ExpCompErr\n{err_msg}\n");
                            PABCSystem.PABCSystem.Writeln($"%Warning! .sactd updated for {curr_dir}\n");
                            break;
                            
                            case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                        }
                    }
                    else if (this.exp_comp_err == "")
                    {
                        File.AppendAllText(sfn, $"\n #ExpCompErr\n{err_msg}\n");
                        PABCSystem.PABCSystem.Writeln($"Warning! .sactd updated for {curr_dir}\n");
                    }
                    else if (this.exp_comp_err != err_msg)
                    {
                        switch(MessageBox.Show($"{curr_dir}:\n\nsrc:\n{PABCSystem.PABCSystem.ReadAllText($"{curr_dir}{Path.DirectorySeparatorChar}{this.main_fname}").Trim('\n')}\n\n\ncode:\n{this.exp_opt_code}\n\n\nexp:\n{this.exp_comp_err}\n\n\ngot:\n{err_msg}\n\n\nerror:\n{e}\n\n\nAdd this to expected errors?","Wrong error text", MessageBoxButtons.YesNoCancel))
                        {
                            case DialogResult.Yes:
                            File.AppendAllText(sfn, $"\n #ExpCompErr\n{err_msg}\n");
                            PABCSystem.PABCSystem.Writeln($"%Warning! .sactd updated for {curr_dir}\n");
                            break;
                            
                            case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                        }

                    }
            }
            
        }
    
        
        /// <summary>
        /// Checks compilation only: each test folder is compiled and its printed script and compile
        /// error compared, without running the script.
        /// </summary>
        public class CompTester : Tester
        {
            public void InitComp() 
{            
}
            
            internal override Tester Copy()
            {
                return new CompTester();
            }
            
            internal void Test()
            {
                // Default root, relative to the working directory; group folders under it are
                // expanded by StartTesting.
                Test(Path.Combine("TestSuite", "TestComp"));
            }
            
            internal override void Test(string dir)
            {
                //beware! in parallel execution, the more compact variant is not aloved!
                var s_ = this;
                
                try
                {
                    // True means dir was a group folder whose subfolders were already tested on
                    // other threads.
                    if(s_.StartTesting(dir))
                    {
                        return;
                    }
                    
                    // Must come before compiling, since TemplatedCompile reads main_fname and the
                    // expectations.
                    LoadSettings();
        
                    s_.TemplatedCompile();
                }
                catch (TesterException e)
                {
                    // Harness failures print their message only; other exceptions, such as a
                    // repeated settings key, print in full with the folder.
                    PABCSystem.PABCSystem.Writeln(e.Message);
                }
                catch (Exception e)
                {
                    PABCSystem.PABCSystem.Writeln($"Exception in {dir}: {e.ToString()}");
                }
            }
            
            public CompTester() : base()
{ InitComp();
}
        }
        
        /// <summary>
        /// Applies HandleCompileError's three-way rule to runtime errors, reading and appending the
        /// #ExpExecErr expectation of ExecOwner, which must be set before HandleExecError runs.
        /// </summary>
        public class ExecutionErrorHandler
        {
            public ExecTester ExecOwner;
            
            public StmParser.Script ScriptToRun;
                
            public void InitHandler() 
{                
            }
            
            public ExecutionErrorHandler(StmParser.Script _s) : base()
{ InitHandler();
                ScriptToRun = _s;
}
            
            public void HandleExecError(Exception e)
            {
                // Only the innermost message is compared and stored; the dialogs show the full
                // exception.
                var start_e = e;
                while(start_e.InnerException != null)
                {
                    start_e = start_e.InnerException;
                }
                
                var err_msg = start_e.Message;
                
                if (this.ExecOwner.exp_exec_err == null)
                {
                    switch(MessageBox.Show($"{this.ExecOwner.curr_dir}:\n\nsrc:\n{PABCSystem.PABCSystem.ReadAllText($"{this.ExecOwner.curr_dir}{Path.DirectorySeparatorChar}{this.ExecOwner.main_fname}").Trim('\n')}\n\n\ncode:\n{this.ExecOwner.exp_opt_code}\n\n\nerror:\n{e}\n\n\nAdd this to expected errors?","Unexpected Exception when executing", MessageBoxButtons.YesNoCancel))
                    {
                        case DialogResult.Yes:
                        File.AppendAllText(ExecOwner.sfn, $"\n #ExpExecErr\n{err_msg}\n");
                        PABCSystem.PABCSystem.Writeln($"%Warning! .sactd updated for {this.ExecOwner.curr_dir}\n");
                        break;
                        
                        case DialogResult.Cancel:
                        PABCSystem.PABCSystem.Halt();
                        break;
                    }
                }
                else if (this.ExecOwner.exp_exec_err == "")
                {
                    File.AppendAllText(ExecOwner.sfn, $"\n #ExpExecErr\n{err_msg}\n");
                    PABCSystem.PABCSystem.Writeln($"Warning! .sactd updated for {this.ExecOwner.curr_dir}");
                }
                else if (this.ExecOwner.exp_exec_err != err_msg)
                {
                    switch(MessageBox.Show($"{this.ExecOwner.curr_dir}:\n\nsrc:\n{PABCSystem.PABCSystem.ReadAllText($"{this.ExecOwner.curr_dir}{Path.DirectorySeparatorChar}{this.ExecOwner.main_fname}").Trim('\n')}\n\n\ncode:\n{this.ExecOwner.exp_opt_code}\n\n\nexp:\n{this.ExecOwner.exp_exec_err}\n\n\ngot:\n{err_msg}\n\n\nerror:\n{e}\n\n\nAdd this to expected errors?","Wrong error text", MessageBoxButtons.YesNoCancel))
                    {
                        case DialogResult.Yes:
                        File.AppendAllText(ExecOwner.sfn, $"\n #ExpExecErr\n{err_msg}\n");
                        PABCSystem.PABCSystem.Writeln($"%Warning! .sactd updated for {this.ExecOwner.curr_dir}\n");
                        break;
                        
                        case DialogResult.Cancel:
                        PABCSystem.PABCSystem.Halt();
                        break;
                    }

                }
            
            
            }
        }
        
        /// <summary>
        /// Collects everything a running script reports into one text, one entry per line in call
        /// order: output messages as given, plus %stoped and %susp_called markers when the stop and
        /// suspend hooks fire.
        /// </summary>
        public class OutputRecorder
        {
            public ExecutionErrorHandler Handler;
            
            public System.Text.StringBuilder OutputBuffer;
                
            public void InitRecorder() 
{                
            }
            
            public void ExecuteScript()
            {
                // Reads the script through Handler, so Handler must be set first.
                Handler.ScriptToRun.Execute();
            }
            
            public void RecordStopped(){OutputBuffer.Append("%stoped\n");}
            public void RecordSuspended(){OutputBuffer.Append("%susp_called\n");}
            public void RecordOutput(string message)
            {
                OutputBuffer.Append(message);
                OutputBuffer.Append('\n');
            }
            
            public OutputRecorder() : base()
{ InitRecorder();
}
        }
        
        /// <summary>
        /// Extends the compile check by running the compiled script and comparing its recorded
        /// output and runtime error with #ExpOtp and #ExpExecErr.
        /// </summary>
        public class ExecTester : Tester
        {
            /// <summary>
            /// After LoadSettings, null means no #ExpOtp section; otherwise it is the expected
            /// output with lines joined by \n.
            /// </summary>
            internal string exp_otp;
            
            internal string exp_exec_err;
            
            /// <summary>
            /// Milliseconds the script may run before the timeout is taken and %aborted is
            /// recorded.
            /// </summary>
            public const int TimeToExec = 5000;
                
            public void InitExec() 
{                
                // Runs after the base constructor's InitDefaults; LoadSettings later overwrites
                // both fields.
                if (String.IsNullOrEmpty(exp_otp)) {
                    this.exp_otp = "";
                }
                if (String.IsNullOrEmpty(exp_exec_err)) {
                    this.exp_exec_err = "";
                }
            }
            
            internal override Tester Copy()
            {
                return new ExecTester();
            }
            
            internal override Dictionary<string, string> LoadSettings()
            {
                // Calls the base first so main_fname and the compile expectations are set, then
                // reads the two execution sections from the same dictionary.
                var settings = base.LoadSettings();
                
                if (!settings.TryGetValue("#ExpOtp", out exp_otp))
                {
                    exp_otp = null;
                }
                
                if (!settings.TryGetValue("#ExpExecErr", out exp_exec_err))
                {
                    exp_exec_err = null;
                }
                
                return settings;
            }
            
            internal void TemplatedExecute(Script s)
            {
                var err_handler = new ExecutionErrorHandler(s) { ExecOwner = this };
                
                try
                {
                    var recorder = new OutputRecorder()
                    {
                        Handler = err_handler,
                        OutputBuffer = new System.Text.StringBuilder(),
                    }
                    ;
                    
                    // The script's output, suspend and stop hooks are pointed at the recorder
                    // before it runs, so everything it reports lands in OutputBuffer.
                    recorder.Handler.ScriptToRun.Output = recorder.RecordOutput;
                    recorder.Handler.ScriptToRun.susp_called = recorder.RecordSuspended;
                    recorder.Handler.ScriptToRun.stoped = recorder.RecordStopped;
                    
                    // On timeout %aborted follows whatever was recorded. Output "1" and "2"
                    // followed by a stop gives "1\n2\n%stoped\n", compared as "1\n2\n%stoped".
                    if (Program.TimedExecute(() => recorder.ExecuteScript(), TimeToExec))
                    {recorder.OutputBuffer.Append("%aborted\n");}
                    
                    
                    var e = (recorder.OutputBuffer.ToString()).TrimEnd('\n');
                    // With no expectation, the output is appended without asking.
                    if (this.exp_otp == null)
                    {
                        File.AppendAllText(sfn, $"\n #ExpOtp\n{e}\n");
                        PABCSystem.PABCSystem.Writeln($"Warning! .sactd updated for {curr_dir}");
                    }
                    else if (e != this.exp_otp)
                    {
                        switch(MessageBox.Show($"{curr_dir}:\n\nsrc:\n{PABCSystem.PABCSystem.ReadAllText($"{curr_dir}{Path.DirectorySeparatorChar}{this.main_fname}").Trim('\n')}\n\n\ncode:\n{this.exp_opt_code}\n\n\nexp:\n{this.exp_otp}\n\n\ngot:\n{e}\n\n\nUpdate expected output?","Wrong output", MessageBoxButtons.YesNoCancel))
                        {
                            case DialogResult.Yes:
                            File.AppendAllText(sfn, $"\n #ExpOtp\n{e}\n");
                            PABCSystem.PABCSystem.Writeln($"%Warning! .sactd updated for {curr_dir}");
                            break;
                            
                            case DialogResult.Cancel:
                            PABCSystem.PABCSystem.Halt();
                            break;
                        }
                    }
                    
                    
                    // Any non-null expectation, even "", means an error should have been thrown,
                    // so reaching here fails the test.
                    if (this.exp_exec_err != null)
                    {
                        throw new TesterException($"{curr_dir}: Error, expected error not found\n");
                    }
                }
                catch (TesterException e)
                {
                    // Keeps harness failures away from HandleExecError.
                    throw new TesterException(e.Message);
                }
                catch (Exception e)
                {
                    // Any other exception is judged against #ExpExecErr.
                    err_handler.HandleExecError(e);
                }
            }
            
            internal void Test()
            {
                // Default root for execution tests, relative to the working directory.
                Test(Path.Combine("TestSuite", "TestExec"));
            }
                
            internal override void Test(string dir)
            {
                //beware! in parallel execution, the more compact variant is not aloved!
                var s_ = this;
                
                try
                {
                    if(s_.StartTesting(dir))
                    {
                        return;
                    }
                    
                    LoadSettings();
                    
                    
                    // Execution is skipped when compiling ended in an error and TemplatedCompile
                    // returned null.
                    var s = s_.TemplatedCompile();
                    
                    if (s != null) s_.TemplatedExecute(s);
                }
                catch (TesterException e)
                {
                    PABCSystem.PABCSystem.Writeln(e.Message);
                }
                catch (Exception e)
                {
                    PABCSystem.PABCSystem.Writeln($"Exception in {dir}: {PABCSystem.PABCSystem._ObjectToString(e)}");
                }
            }
            public ExecTester() : base()
{ InitExec();
}
            
            public string ExpectedOutput
            {
                get
                {
                    return exp_otp;
                }
                
                set
                {
                    exp_otp = value;
                }
            }
            
            public string ExpectedExecError
            {
                get
                {
                    return exp_exec_err;
                }
                
                set
                {
                    exp_exec_err = value;
                }
            }
        }
}

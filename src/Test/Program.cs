/*
 * Runs a delegate on a background thread under a time limit kept by a second watcher thread, and
 * the entry point runs the compile tester and then the execution tester.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Test
{
    public delegate void dt();
    
    public static class Program
    {
        public static bool TimedExecute(dt work, int ms)
        {
            var done = false;
            var w = new ExecutionWatcher() { Job = new ExecutionJob(() => { work(); done = true; }, ms) };
            w.exec_thr = new Thread(w.RunJob) { IsBackground = true };
            var watch = new Thread(w.WaitAndAbort) { IsBackground = true };
            w.exec_thr.Start();
            watch.Start();
            w.exec_thr.Join();
            watch.Abort();
            watch.Join();
            if (w.err != null)
            {
                ExceptionDispatchInfo.Capture(w.err).Throw();
            }
            // True means the work never reached its end. An exception recorded in err is rethrown
            // first, with its original stack trace.
            return !done;
        }
        
        public static void Main()
        {
            new CompTester().Test();
            new ExecTester().Test();
        }
    }
}

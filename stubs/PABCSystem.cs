// Stand-in for PascalABC.NET's runtime class PABCSystem.PABCSystem: only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PABCSystem
{
    public static class PABCSystem
    {
        static readonly System.Random rnd = new System.Random();

        public static void Sleep(int ms) => Thread.Sleep(ms);

        public static void Halt() => Environment.Exit(0);

        public static double Random() { lock (rnd) return rnd.NextDouble(); }

        public static string[] ReadAllLines(string path) => File.ReadAllLines(path);

        public static string ReadAllText(string path) => File.ReadAllText(path);

        public static void Writeln(string s) => Console.WriteLine(s);

        public static string _ObjectToString(object o) => o?.ToString() ?? "nil";

        public static IEnumerable<Tuple<T, U>> ZipTuple<T, U>(this IEnumerable<T> a, IEnumerable<U> b) =>
            a.Zip(b, (x, y) => Tuple.Create(x, y));
    }
}

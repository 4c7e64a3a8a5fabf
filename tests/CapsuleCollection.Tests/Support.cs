using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one X display and each thread's message queue; tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CapsuleCollection.Tests
{
    /// <summary>
    /// Reaches the program's private members, and pumps this thread's messages while a test waits
    /// for a form or a post.
    /// </summary>
    internal static class Support
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static readonly Type Program = typeof(CapsuleContext).Assembly.GetType("CapsuleCollection.Program")!;

        public static object? Call(object target, string name, params object?[] args)
        {
            return target.GetType().GetMethod(name, Members)!.Invoke(target, args);
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Members)!.GetValue(target)!;
        }

        public static bool PumpUntil(Func<bool> done, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }
    }
}

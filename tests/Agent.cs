using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Main keeps its state in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneVik.NativeAgent.Tests
{
    /// <summary>
    /// A new temporary install folder, with Program's private Main called on it through reflection
    /// and WINDIR pointed at the Windows PowerShell stand-in.
    /// </summary>
    internal sealed class Agent
    {
        private static readonly MethodInfo MainMethod = Assembly.Load("TorneVik.NativeAgent")
            .GetType("TorneVik.NativeAgent.Program")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

        private static readonly string Stubs =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        static Agent()
        {
            Environment.SetEnvironmentVariable("WINDIR", Path.Combine(Stubs, "windows"));
        }

        internal readonly string Directory =
            Path.Combine(Path.GetTempPath(), "tornevik-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>Copies a stand-in script from stubs/ into the install folder.</summary>
        internal Agent With(string script)
        {
            string target = Path.Combine(Directory, script);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(Stubs, script), target);
            return this;
        }

        /// <summary>Writes a file under the install folder.</summary>
        internal Agent Write(string path, string text)
        {
            string target = Path.Combine(Directory, path);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, text);
            return this;
        }

        internal int Run(params string[] args)
        {
            var all = new List<string>(args) { "--install-dir", Directory };
            return (int)MainMethod.Invoke(null, new object[] { all.ToArray() });
        }

        /// <summary>Calls Main on a thread; the returned call waits for it and gives its exit code.</summary>
        internal Func<int> Start(params string[] args)
        {
            int exit = -1;
            var thread = new Thread(() => exit = Run(args));
            thread.Start();
            return () =>
            {
                Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "agent did not return");
                return exit;
            };
        }

        internal Dictionary<string, object> Status()
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(Directory, "data", "agent-status.json")));
        }

        /// <summary>How many entries logs/agent.log holds for an event.</summary>
        internal int Count(string logEvent)
        {
            string path = Path.Combine(Directory, "logs", "agent.log");
            return File.Exists(path) ? Regex.Matches(File.ReadAllText(path), "\"event\":\"" + logEvent + "\"").Count : 0;
        }

        /// <summary>Waits until the log holds the given number of entries for an event.</summary>
        internal void WaitFor(string logEvent, int count)
        {
            DateTime deadline = DateTime.UtcNow.AddMinutes(1);
            while (Count(logEvent) < count)
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + logEvent);
                Thread.Sleep(50);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

// Main keeps its state in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneVik.NativeAgent.Tests
{
    /// <summary>
    /// A new temporary install folder, with Program's private Main called on it through reflection.
    /// </summary>
    internal sealed class Agent
    {
        private static readonly MethodInfo MainMethod = Assembly.Load("TorneVik.NativeAgent")
            .GetType("TorneVik.NativeAgent.Program")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

        internal readonly string Directory =
            Path.Combine(Path.GetTempPath(), "tornevik-test-" + Guid.NewGuid().ToString("N"));

        internal int Run(params string[] args)
        {
            var all = new List<string>(args) { "--install-dir", Directory };
            return (int)MainMethod.Invoke(null, new object[] { all.ToArray() });
        }

        internal Dictionary<string, object> Status()
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(Directory, "data", "agent-status.json")));
        }

        internal string Log()
        {
            return File.ReadAllText(Path.Combine(Directory, "logs", "agent.log"));
        }
    }
}
